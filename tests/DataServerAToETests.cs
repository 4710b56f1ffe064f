/*
 * Drives analyser interface classes through ProgramRun: each test writes what an analyser would
 * send over its serial line, piece by piece, then checks the program's replies and the
 * "LabNo|Param|Reading" rows it stored. DataServerAToE builds that traffic: ASTM frames with frame
 * numbers and checksums, ENQ and EOT around them, and machine-prefixed expected rows. Order books
 * a barcode's assays in the mac_ tables, and the query tests call it before starting a run so the
 * program finds the booking. SendAndWait holds every piece back until the program has answered the
 * one before; Job and Acks rely on it.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

/// <summary>Serial interfaces of the DataServer namespace from AU480 to EM200_New, with Cube_30_M, D10, DIRUI,
/// DS100, PE6000 and Pentra60: each class stores what its analyser sends.</summary>
static class DataServerAToE
{
    /// <summary>
    /// ASCII control characters of the serial protocols: ENQ 5, STX 2, ETX 3, EOT 4, ACK 6, then CR
    /// and LF.
    /// </summary>
    public const string ENQ = "\u0005", STX = "\u0002", ETX = "\u0003", EOT = "\u0004", ACK = "\u0006", CR = "\r", LF = "\n";

    /// <summary>One ASTM frame per record: STX, frame number, record, CR, ETX, checksum, CR LF.</summary>
    public static string[] Frames(params string[] records) => records.Select((r, i) => Frame(i + 1, r + CR)).ToArray();

    /// <summary>
    /// Builds one frame around text that already ends in CR; the caller picks the number, so an
    /// order transfer can start from any frame.
    /// </summary>
    public static string Frame(int number, string text)
    {
        // The frame number is kept modulo 8, and the checksum covers it, the text and ETX but not
        // STX. For Frame(9, "L|1\r") the body is "1L|1\r" plus ETX, whose codes 49+76+124+49+13+3
        // sum to 314, and 314 % 256 = 58 gives "3A".
        string body = (number % 8) + text + ETX;
        // The checksum is written as two uppercase hex digits, so values under 16 keep a leading
        // zero.
        return STX + body + (body.Sum(c => (int)c) % 256).ToString("X2") + CR + LF;
    }

    /// <summary>The analyser's ACKs to an order transfer, one after each frame; returns all replies.</summary>
    public static string Acks(ProgramRun run, int count)
    {
        // The program opens its transfer with ENQ, and the ACKs go out only after that has been
        // seen.
        run.WaitReply(ENQ);
        // Each ACK waits for the next frame, so count must reach past the last frame before the
        // EOT comes; the returned text holds every reply of the run, including those to the query.
        for (int i = 0; i < count; i++) SendAndWait(run, ACK);
        return run.Replies;
    }

    /// <summary>ENQ, one frame per record and EOT, each written on its own as an analyser does.</summary>
    public static string[] Astm(params string[] records) => new[] { ENQ }.Concat(Frames(records)).Concat(new[] { EOT }).ToArray();

    /// <summary>"LabNo|Param|Reading" rows with the machine's prefix put before each Param.</summary>
    public static string[] Rows(string machineClass, string[] rows) =>
        rows.Select(r => r.Substring(0, r.IndexOf('|') + 1) + machineClass.Replace('.', '_') + "_" + r.Substring(r.IndexOf('|') + 1)).ToArray();

    /// <summary>Books the assays for a barcode on a machine, as select_MachineOrder reads them.</summary>
    public static void Order(string machine, string labNo, string name, string patientId, params string[] assays)
    {
        // Clears the machine's rows first, so a rerun books the same assays instead of adding to
        // old ones.
        ProgramRun.Exec("delete from mac_machinemaster where MACHINEID=@p0", machine);
        ProgramRun.Exec("delete from mac_machineparam where MACHINEID=@p0", machine);
        ProgramRun.Exec("insert into mac_machinemaster(MACHINEID,MachineName) values(@p0,@p0)", machine);
        foreach (string a in assays)
        {
            // The ids are built from machine and assay: machine "M" with assay "7" gives
            // Machine_ParamID "M_7" and LabObservation_ID "M-7", and mac_data links that
            // observation to the barcode, name and patient id.
            ProgramRun.Exec("delete from mac_param_master where LabObservation_ID=@p0", machine + "-" + a);
            ProgramRun.Exec("delete from mac_data where LabObservation_ID=@p0", machine + "-" + a);
            ProgramRun.Exec("insert into mac_machineparam(Machine_ParamID,MACHINEID,AssayNo) values(@p0,@p1,@p2)", machine + "_" + a, machine, a);
            ProgramRun.Exec("insert into mac_param_master(LabObservation_ID,Machine_ParamID) values(@p0,@p1)", machine + "-" + a, machine + "_" + a);
            ProgramRun.Exec("insert into mac_data(LabNo,LabObservation_ID,PName,PatientID) values(@p0,@p1,@p2,@p3)", labNo, machine + "-" + a, name, patientId);
        }
    }

    /// <summary>Writes one piece and waits for the program's answer to it (at most 2 s), as an analyser waits before its next piece.</summary>
    public static void SendAndWait(ProgramRun run, string piece)
    {
        // Replies keeps growing for the whole run, so the length before sending is what marks a
        // new reply.
        int before = run.Replies.Length;
        run.Send(piece);
        // The result of Until is not checked, so a piece that gets no answer only costs the 2 s
        // wait, and the next piece is still sent.
        ProgramRun.Until(() => run.Replies.Length > before, 2000);
        // Waits 100 ms more after the answer, so the next write does not follow it at once.
        Thread.Sleep(100);
    }

    /// <summary>One job: the pieces written one after another, the reply that must come back and the rows stored.</summary>
    public static void Job(string machineClass, string[] pieces, string[] rows, string reply = null, params string[] settings)
    {
        // The run's machine name is the class name with dots turned into underscores, the same
        // prefix the expected rows carry; "DataServer.AU480" gives "DataServer_AU480".
        using (var run = new ProgramRun(machineClass, machineClass.Replace('.', '_'), settings))
        {
            foreach (string p in pieces) SendAndWait(run, p);
            // The reply is checked only after every piece has gone, so a reply to any of the
            // pieces counts.
            if (reply != null) Assert.Contains(reply, run.WaitReply(reply));
            // The stored rows must match the expected ones both in number and in order.
            Assert.Equal(rows, run.Observations(rows.Length, suffix: ProgramRun.WithSuffix(rows)).ToArray());
        }
    }
}

/// <summary>
/// Message tests for analysers from Cube 30 to Pentra 60; classes without a namespace keep their
/// bare name as the row prefix.
/// </summary>
public class Cube30ToPentra60Tests
{
    /// <summary>
    /// Each Cube message is one CR-ended record after '&gt;'. The stored row takes the sample id
    /// from it and files the last number under ESR, with or without a QC prefix.
    /// </summary>
    [Theory]
    [InlineData("Cube_30_M", ">0101202401LAB1\u00100503241530  15\r", new[] { "LAB1|Cube_30_M_ESR|15" })]
    [InlineData("Cube_30_M", ">QC01012024010101202401QCLOT7\u00100503241530  31\r", new[] { "QCLOT7|Cube_30_M_ESR|31" })]
    [InlineData("DataServer.Cube_30", ">0101202401LAB00002\u00100503241530  22\r", new[] { "LAB00002|DataServer_Cube_30_ESR|22" })]
    public void StoresReadings(string machineClass, string message, string[] rows)
    {
        ProgramRun.SerialJob(machineClass, message, rows);
    }

    /// <summary>
    /// ENQ, five frames and EOT, shared by all D10 variants.
    /// </summary>
    static readonly string[] D10Message = DataServerAToE.Astm("H|\\^&|||D-10|||||||P|1", "P|1", "O|1|10A23||^^^A1c|R",
        "R|1|^^^A1c^AREA|5.6|%|||N||F||||20240305101500", "L|1|N");

    /// <summary>
    /// The variants differ in the parameter name: D10 and D10_New1 store AREA, while D10_New and
    /// D10_evmeria join assay and field into A1cAREA.
    /// </summary>
    [Theory]
    [InlineData("D10", "10A23|D10_AREA|5.6")]
    [InlineData("D10_New", "10A23|D10_New_A1cAREA|5.6")]
    [InlineData("DataServer.D10_New1", "10A23|DataServer_D10_New1_AREA|5.6")]
    [InlineData("D10_evmeria", "10A23|D10_evmeria_A1cAREA|5.6")]
    public void D10Family_StoresA1c(string machineClass, string row)
    {
        DataServerAToE.Job(machineClass, D10Message, new[] { row }, DataServerAToE.ACK);
    }

    [Fact]
    public void DIRUI_CS400_StoresResults()
    {
        // The sample id comes from the first component of "S123^1^2".
        DataServerAToE.Job("DIRUI_CS400", DataServerAToE.Astm("H|\\^&|||CS-400", "P|1", "O|1|S123^1^2||^^^GLU", "R|1|^^^GLU|5.4|mmol/L||N", "L|1|N"),
            new[] { "S123|DIRUI_CS400_GLU|5.4" }, DataServerAToE.ACK);
    }

    /// <summary>
    /// Printouts sit between STX and ETX, one field per line. DIRUI_H_100 turns "Neg" into
    /// "Negative". DS100 turns "+-" into TRACE and "+" into POSITIVE, stores the "No." line as a
    /// row of its own, and gives no row for the blank line, the date or the operator.
    /// </summary>
    [Theory]
    [InlineData("DIRUI_H_100", "\u0002No.0012\r\nID: LAB5\r\nDate:2024-03-05\r\nTime:10:15\r\n LEU Neg\r\n GLU 5.6 mmol/L\r\nOperator\r\n\u0003",
        new[] { "LAB5|DIRUI_H_100_LEU|Negative", "LAB5|DIRUI_H_100_GLU|5.6" })]
    [InlineData("DS100", "\u0002DS100\r\n2024/03/05 10:15\r\nNo.  LAB7\r\nGLU +-\r\nPRO +\r\n\r\nSG 1.020\r\nOperator\r\n\u0003",
        new[] { "LAB7|DS100_No.|LAB7", "LAB7|DS100_GLU|TRACE", "LAB7|DS100_PRO|POSITIVE", "LAB7|DS100_SG|1.020" })]
    public void UrinePrintouts_StoreResults(string machineClass, string message, string[] rows)
    {
        ProgramRun.SerialJob(machineClass, message, rows, DataServerAToE.ACK);
    }

    [Fact]
    public void PE6000_StoresFieldsAtConfiguredPositions()
    {
        // PE6000 cuts its fields from fixed positions that it reads from MachineParam.txt in the
        // run directory.
        using (var run = new ProgramRun("PE6000", "PE6000"))
        {
            // Each line gives a zero-based index and a length into the joined text, plus a
            // divisor. With both pieces joined, index 2 length 9 gives "LAB000061", index 25
            // length 3 gives "072" and 72/10 = 7.2, and index 29 gives "315", stored as 31.5.
            File.WriteAllText(Path.Combine(run.Dir, "MachineParam.txt"), "Machine_Param:labno,strIndex:2,strLength:9,strDecimal:1\n"
                + "Machine_Param:WBC,strIndex:25,strLength:3,strDecimal:10\nMachine_Param:LYM,strIndex:29,strLength:3,strDecimal:10\n");
            run.Send("@aLAB00006120240305");
            // The pause makes the second piece a separate read, so the rows come out right only
            // when both reads are joined.
            Thread.Sleep(1000);
            run.Send("101500072#315#057#&\0\0\0");
            Assert.Equal(new[] { "LAB000061|PE6000_WBC|7.2", "LAB000061|PE6000_LYM|31.5" }, run.Observations(2));
            Assert.Contains(DataServerAToE.ACK, run.Replies);
        }
    }

    [Fact]
    public void Pentra60_StoresResults()
    {
        // The header declares '!' as its component separator, while the results still use the
        // "^^^WBC^6690-2" form and the sample id comes from the order record.
        DataServerAToE.Job("Pentra60", DataServerAToE.Astm("H|\\!~|||ABX|||||||P|LIS2-A|20240305101500", "P|1||PID1|LAB60|DOE", "O|1|LAB60||!!!DIF|R",
            "R|1|^^^WBC^6690-2|7.2|10*3/uL||N", "R|2|^^^HGB^718-7|13.5|g/dL||N", "L|1|N"),
            new[] { "LAB60|Pentra60_WBC|7.2", "LAB60|Pentra60_HGB|13.5" }, DataServerAToE.ACK);
    }
}

/// <summary>
/// Beckman AU family: fixed-column result texts and the order query exchange.
/// </summary>
public class Au480Tests
{
    /// <summary>A Beckman AU text: type, rack and cup (chars 2-12), sample id at 13 (20 chars), results from the given column.</summary>
    static string Au(string type, string sampleId, int resultsAt, string results) =>
        DataServerAToE.STX + (type + " 0101001 001") + sampleId.PadRight(20) + "".PadRight(resultsAt - 33) + results + DataServerAToE.ETX;

    /// <summary>
    /// Column and test-number width differ by class: AU480 reads 3-digit numbers from column 70,
    /// AU480NEW and AU480_LIFE read 2-digit ones from column 64, and AU480_LIFE stores bare test
    /// numbers. Au pads the id to 20 after 13 leading chars, then adds resultsAt - 33 spaces, so
    /// resultsAt 70 adds 37. The last case shows that a flag after the value ("5.40r") is left out
    /// of the reading.
    /// </summary>
    [Theory]
    [InlineData("DataServer.AU480", 70, "001  5.40  002 12.30  ", new[] { "AU1|DataServer_AU480_001|5.40", "AU1|DataServer_AU480_002|12.30" })]
    [InlineData("DataServer.AU480NEW", 64, "01  5.40  02 12.30  ", new[] { "AU1|DataServer_AU480NEW_01|5.40", "AU1|DataServer_AU480NEW_02|12.30" })]
    [InlineData("DataServer.AU480_LIFE", 64, "01  5.40  02 12.30  ", new[] { "AU1|01|5.40", "AU1|02|12.30" })]
    [InlineData("DataServer.Au480_max", 64, "01  5.40  02 12.30  03  0.81  04 140.0  ",
        new[] { "AU1|DataServer_Au480_max_01|5.40", "AU1|DataServer_Au480_max_02|12.30", "AU1|DataServer_Au480_max_03|0.81", "AU1|DataServer_Au480_max_04|140.0" })]
    [InlineData("DataServer.Au480_max", 64, "001 5.40r ", new[] { "AU1|DataServer_Au480_max_001|5.40" })]
    public void AuFamily_StoresResultText(string machineClass, int resultsAt, string results, string[] rows)
    {
        ProgramRun.SerialJob(machineClass, Au("D", "AU1", resultsAt, results), rows, DataServerAToE.ACK);
    }

    [Fact]
    public void AU480_New_StoresResultsAfterE()
    {
        // Results start after the 'E'. The readings come back as 5.4 and 12.3, so this class drops
        // trailing zeros, unlike the other AU classes, which keep the text.
        ProgramRun.SerialJob("DataServer.Classes.AU480_New", DataServerAToE.STX + "D 0101001 0001 AU2      E" + "01   5.40 02  12.30 " + DataServerAToE.ETX,
            new[] { "AU2|DataServer_Classes_AU480_New_01|5.4", "AU2|DataServer_Classes_AU480_New_02|12.3" }, DataServerAToE.ACK);
    }

    /// <summary>
    /// The order text differs by class in where the patient id, the name and the test number sit;
    /// AU480 sends the name and a 3-digit test number.
    /// </summary>
    [Theory]
    [InlineData("DataServer.AU480", "S 0101001 001AQ1                           EM00000           MAX  JOHN007")]
    [InlineData("DataServer.AU480NEW", "S 0101001 001AQ1    EM00000                PID7 7")]
    [InlineData("DataServer.AU480_LIFE", "S 0101001 001AQ1    EM00000                PID7 7")]
    [InlineData("DataServer.Au480_max", "S 0101001 001AQ1    EM00000PID7                 7")]
    public void AuFamily_AnswersOrderQuery(string machineClass, string order)
    {
        string machine = machineClass.Replace('.', '_');
        // Books assay 7 for sample AQ1, with a double space inside the name.
        DataServerAToE.Order(machine, "AQ1", "MAX  JOHN", "PID7", "7");
        // AU480 gets the full padded query: the sample id padded to 20, then 6 spaces (39 - 33).
        // The others get a short query ending right after the sample id.
        string query = machineClass == "DataServer.AU480" ? Au("R", "AQ1", 39, "") : DataServerAToE.STX + "R 0101001 001AQ1" + DataServerAToE.ETX;
        using (var run = new ProgramRun(machineClass, machine))
        {
            run.Send(query);
            // The order comes back as one STX ... ETX text.
            Assert.Equal(DataServerAToE.STX + order + DataServerAToE.ETX, run.WaitReply(DataServerAToE.ETX));
            // NAK (0x15) must make the program send the same text again, so Replies becomes
            // exactly two copies.
            run.Send("\u0015");
            Assert.True(ProgramRun.Until(() => run.Replies == DataServerAToE.STX + order + DataServerAToE.ETX + DataServerAToE.STX + order + DataServerAToE.ETX, 5000), "resent after NAK");
            // ACK closes the exchange with an "SE" text.
            run.Send(DataServerAToE.ACK);
            Assert.Contains(DataServerAToE.STX + "SE" + DataServerAToE.ETX, run.WaitReply("SE"));
        }
    }
}

public class ClinitekAndCombilineTests
{
    [Fact]
    public void CLNITEKUrineAnalyzer_StoresLines()
    {
        // A comma-separated record: sample id in field 5, then colour and clarity, then name and
        // value pairs; the expected rows drop the unit from "0.2E.U./dL".
        string record = "39,0001,05/03/24,10:15,LAB39,,x,x,x,YELLOW,CLEAR,GLU,NEG,x,BIL,1+,,"
            + "KET,NEG,,SG,1.015,,BLO,NEG,,PH,6.0,,PRO,NEG,x,URO,0.2E.U./dL\r";
        string[] rows = new[] { "Color|YELLOW", "Clarity|CLEAR", "GLU|NEG", "BIL|1+", "KET|NEG", "SG|1.015", "BLO|NEG", "PH|6.0", "PRO|NEG", "URO|0.2" }
            .Select(r => "LAB39|DataServer_CLNITEKUrineAnalyzer_" + r).ToArray();
        // First the whole record goes out in one write.
        ProgramRun.SerialJob("DataServer.CLNITEKUrineAnalyzer", record, rows, DataServerAToE.ACK);
        // The record's first byte read on its own, the rest after its ACK.
        DataServerAToE.Job("DataServer.CLNITEKUrineAnalyzer", new[] { record.Substring(0, 1), record.Substring(1) }, rows, DataServerAToE.ACK);
    }

    [Fact]
    public void CLNITEK_DALDADEX_SavesThroughMapBarcode()
    {
        using (var run = new ProgramRun("DataServer.CLNITEK_DALDADEX", "DALDADEX"))
        {
            // The sample id is in field 4, and colour and clarity follow six ignored fields. After
            // them come name,value,unit triples, and triples with an empty name give no row.
            run.Send("01,05/03/24,10:15,LABD1,4,5,6,7,8,9,YELLOW,CLEAR,GLU,NEG,u,,,u,,,u,,,u,,,u,,,u,,,u,URO,0.2E.U./dL,u,,,u,,\r");
            // Waits for the record to be read before SaveMapBarcode stores it.
            Thread.Sleep(1500);
            run.SaveMapBarcode(null);
            var first = new[] { "Color|YELLOW", "Clarity|CLEAR", "GLU|NEG", "URO|0.2" }.Select(r => "LABD1|DALDADEX_" + r).ToArray();
            Assert.Equal(first, run.Observations(4));
            // The next sample's window holds that sample alone.
            run.Send("01,05/03/24,10:20,LABD2,4,5,6,7,8,9,AMBER,CLOUDY,GLU,1+,u,,,u,,,u,,,u,,,u,,,u,,,u,URO,1.0E.U./dL,u,,,u,,\r");
            Thread.Sleep(1500);
            run.SaveMapBarcode(null);
            // The list must hold LABD1's four rows once plus LABD2's four, so the second save adds
            // only the second sample.
            Assert.Equal(first.Concat(new[] { "Color|AMBER", "Clarity|CLOUDY", "GLU|1+", "URO|1.0" }.Select(r => "LABD2|DALDADEX_" + r)), run.Observations(8, 4000));
        }
    }

    [Fact]
    public void Combiline_SavesThroughMapBarcode()
    {
        using (var run = new ProgramRun("DataServer.Combiline", "COMBILINE"))
        {
            // Lines take the form "code,value". Code 81 carries lab number 25, and codes 80 and 82
            // give no row. The expected rows stop at code 6, so "7,0.40" stores nothing.
            run.Send("\u000280,CL3000\r81,25\r82,10:15,05.03.24\r0,0.0\r1,4.1\r2,7.400\r3,4.7\r4,136\r5,1.15\r6,0\r7,0.40\r\u0003");
            Thread.Sleep(1500);
            run.SaveMapBarcode(null);
            Assert.Equal(new[] { "0|0.0", "1|4.1", "2|7.400", "3|4.7", "4|136", "5|1.15", "6|0" }.Select(r => "25|COMBILINE_" + r), run.Observations(7));
        }
    }
}

/// <summary>
/// ASTM result records for the Cobas, Coulter, Elvimex and DxH variants, where the sample id sits
/// in a different order field per class.
/// </summary>
public class Cs400ToEm200NewTests
{
    /// <summary>
    /// Cobas_C111_New reads "C11N-2^1" from the fourth field, splits it at '-' into the lab number
    /// and a fourth column, and stores bare parameter names. c311 and C501 store test "717/" as
    /// 717.
    /// </summary>
    [Theory]
    [InlineData("DataServer.CS400", "O|1|LAB400^1||^^^GLU", "R|1|^^^GLU^1|5.4|mmol/L||N", "LAB400|DataServer_CS400_GLU|5.4")]
    [InlineData("DataServer.Cobas_C111", "O|1|LAB111^1||^^^GLU", "R|1|^^^GLU^1|5.4|mmol/L||N", "LAB111|DataServer_Cobas_C111_GLU|5.4")]
    [InlineData("DataServer.Cobas_C111_New", "O|1||C11N-2^1|^^^GLU", "R|1|^^^GLU^1|5.4|mmol/L||N\nR|2|^^^ALB^1|40|g/L||N", "C11N|GLU|5.4|2", "C11N|ALB|40|2")]
    [InlineData("DataServer.Cobasc311_BI1", "O|1|LAB311|0^50001^3^^S1^SC|^^^717^", "R|1|^^^717/|5.4|mmol/L||N", "LAB311|DataServer_Cobasc311_BI1_717|5.4")]
    [InlineData("DataServer.CobasC501", "O|1|LAB501^1|0^50001^3^^S1^SC|^^^717^", "R|1|^^^717/|5.4|mmol/L||N", "LAB501|DataServer_CobasC501_717|5.4")]
    public void Cobas_StoresResults(string machineClass, string order, string results, params string[] rows)
    {
        // Results are split on '\n', so each R record gets its own frame.
        DataServerAToE.Job(machineClass, DataServerAToE.Astm(new[] { "H|\\^&|||Analyzer", "P|1", order }.Concat(results.Split('\n')).Concat(new[] { "L|1|N" }).ToArray()), rows, DataServerAToE.ACK);
    }

    /// <summary>
    /// The component separator goes into the header's delimiter field. DSH500 drops the flag in
    /// "7.2!N", E411 takes its id from the fourth field, and EM200_New cuts "ALT/1" and "35/" at
    /// '/'.
    /// </summary>
    [Theory]
    [InlineData("DataServer.CoulterAc_T", "^", "O|1|LABAC^1", "R|1|^^^WBC^26464-8|7.2|10*3/uL", "LABAC|DataServer_CoulterAc_T_WBC|7.2")]
    [InlineData("DataServer.E411_Elvimex", "^", "O|1|x|E4110001^5", "R|1|^^^TSH|2.5|mIU/L", "E4110001|DataServer_E411_Elvimex_TSH|2.5")]
    [InlineData("DataServer.DSH500", "!", "O|1|LABDS!1", "R|1|!!!WBC!6690-2|7.2!N|10*3/uL", "LABDS|DataServer_DSH500_WBC|7.2")]
    [InlineData("DataServer.DXH500", "!", "O|1|LABDX5||!!!CD", "R|1|!!!WBC!6690-2|7.2!N|10*3/uL", "LABDX5|DataServer_DXH500_WBC|7.2")]
    [InlineData("DataServer.DXH800_RS232", "!", "O|1|LABDX8||!!!CD", "R|1|!!!WBC!6690-2|7.2!N|10*3/uL", "LABDX8|DataServer_DXH800_RS232_WBC|7.2")]
    [InlineData("DataServer.DXH_800GARVENIX", "!", "O|1|LABDXG||!!!CD", "R|1|!!!WBC!6690-2|7.2!N|10*3/uL", "LABDXG|DataServer_DXH_800GARVENIX_WBC|7.2")]
    [InlineData("DataServer.EM200_New", "^", "O|1|LABEM^1", "R|1|^^^ALT/1|35/|U/L", "LABEM|DataServer_EM200_New_ALT|35")]
    public void Astm_StoresResults(string machineClass, string component, string order, string result, string row)
    {
        DataServerAToE.Job(machineClass, DataServerAToE.Astm("H|\\" + component + "&|||Analyzer", "P|1", order, result, "L|1|N"), new[] { row }, DataServerAToE.ACK);
    }

    /// <summary>DXH800_RS232: the EOT of one message and the ENQ of the next come in one read.</summary>
    [Fact]
    public void DXH800_RS232_StoresMessageEndingWithNextEnq()
    {
        string[] first = DataServerAToE.Astm("H|\\!&|||Analyzer", "P|1", "O|1|LABDX8||!!!CD", "R|1|!!!WBC!6690-2|7.2!N|10*3/uL", "L|1|N");
        string[] next = DataServerAToE.Astm("H|\\!&|||Analyzer", "P|1", "O|1|LABDX9||!!!CD", "R|1|!!!WBC!6690-2|7.3!N|10*3/uL", "L|1|N");
        // The first message loses its EOT and the second its ENQ, with "EOT ENQ" sent as one piece
        // between them. No reply is checked, but both samples' rows must be stored.
        DataServerAToE.Job("DataServer.DXH800_RS232", first.Take(first.Length - 1).Concat(new[] { DataServerAToE.EOT + DataServerAToE.ENQ }).Concat(next.Skip(1)).ToArray(),
            new[] { "LABDX8|DataServer_DXH800_RS232_WBC|7.2", "LABDX9|DataServer_DXH800_RS232_WBC|7.3" });
    }
}

/// <summary>Order queries run under a machine name of their own ("Q" added), apart from the result jobs that run at the same time.</summary>
public class Cs400ToEm200NewQueryTests
{
    /// <summary>
    /// acks is how many ACKs the analyser sends. With frameNo above 0, each expected record is
    /// wrapped by Frame with numbers frameNo, frameNo + 1 and so on, checksum included; with 0 the
    /// raw text is checked.
    /// </summary>
    [Theory]
    [InlineData("DataServer.CS400", "Q|1|LABQ4||^^^ALL", 5, 0, "\u00023O|1|LABQ4||^^^7|R|")]
    [InlineData("DataServer.Cobas_C111_New", "Q|1|^LABQ5||^^^ALL", 5, 3, "O|1|LABQ5||^^^7^|R||||||A||||||||||||||Q\r")]
    [InlineData("DataServer.Cobasc311_BI1", "Q|1|^^LABQ6^0^50001^3^^S1^SC||ALL", 2, 0, "\rO|1|                 LABQ6|0^50001^3^^S1^SC|^^^7^|R||||||A||||1||||||||||O|||||\r")]
    [InlineData("DataServer.Cobasc311_BI1", "Q|1|^^LABQU^0^50001^3^^S1^SC||ALL", 2, 0, "\rO|1|                 LABQU|0^50001^3^^S2^SC|^^^7^|R||||||A||||2||||||||||O|||||\r")]
    [InlineData("DataServer.CobasC501", "Q|1|^^LABQ7^0^50001^3^^S1^SC||ALL", 2, 0, "\rO|1|                 LABQ7|0^50001^3^^S1^SC|^^^7^|R||||||A||||1||||||||||O|||||\r")]
    [InlineData("DataServer.DXH800_RS232", "Q|1|!LABQ8", 5, 2, "P|1||PID7||!JOHN!||52!Y|U|W||||||||||||||||\r", "O|1|LABQ8||!!!7|R||||||N||||Whole blood\r")]
    [InlineData("DataServer.DXH_800GARVENIX", "Q|1|!LABQ9", 6, 0, "\u00022P|1||LABQ9|||||U|||||\r", "\u00023O|1|LABQ9||!!!7|R|")]
    [InlineData("DataServer.EM200_New", "Q|1|^LABQA", 2, 0, "\rO|1|LABQA||^^^7|R||||||A||||1||||||||||O|||||\rC|1|L|JOHN^PID7^52^^|G\rL|1|N\r\u0003")]
    public void AnswersOrderQuery(string machineClass, string query, int acks, int frameNo, params string[] expected)
    {
        // The lab number is "LABQ" plus the one character after it in the query:
        // "Q|1|^LABQ5||^^^ALL" gives "LABQ5".
        string machine = machineClass.Replace('.', '_') + "Q", labNo = "LABQ" + query.Split(new[] { "LABQ" }, System.StringSplitOptions.None)[1][0];
        DataServerAToE.Order(machine, labNo, "JOHN", "PID7", "7");
        // Age 52 shows up in the DXH800_RS232 and EM200_New orders.
        ProgramRun.Exec("update mac_data set Age='52' where LabNo=@p0", labNo);
        using (var run = new ProgramRun(machineClass, machine))
        {
            foreach (string p in DataServerAToE.Astm("H|\\^&|||Analyzer", query, "L|1|N")) DataServerAToE.SendAndWait(run, p);
            string replies = DataServerAToE.Acks(run, acks);
            for (int i = 0; i < expected.Length; i++)
                Assert.Contains(frameNo > 0 ? DataServerAToE.Frame(frameNo + i, expected[i]) : expected[i], replies);
            // Replies must end with EOT after the last ACK.
            Assert.EndsWith(DataServerAToE.EOT, replies);
        }
    }

    [Fact]
    public void CS400_NumbersOrderFramesModuloEight()
    {
        // Books six assays. The checks look for an order record in a frame numbered 0 and for the
        // terminator in one numbered 1, which come from the frame counter wrapping modulo 8 past
        // frame 7.
        DataServerAToE.Order("DataServer_CS400Q", "LABQC", "JOHN", "PID7", "1", "2", "3", "4", "5", "6");
        using (var run = new ProgramRun("DataServer.CS400", "DataServer_CS400Q"))
        {
            foreach (string p in DataServerAToE.Astm("H|\\^&|||Analyzer", "Q|1|LABQC||^^^ALL", "L|1|N")) DataServerAToE.SendAndWait(run, p);
            string replies = DataServerAToE.Acks(run, 10);
            Assert.Contains(DataServerAToE.STX + "0O|1|LABQC||^^^", replies);
            Assert.Contains(DataServerAToE.STX + "1L|1\r" + DataServerAToE.ETX, replies);
            Assert.EndsWith(DataServerAToE.EOT, replies);
        }
    }

    [Fact]
    public void DXH800_RS232_AnswersUnknownSampleWithNoOrder()
    {
        // With no mac_data rows for LABQN, the answer holds no order: the terminator, flagged F,
        // follows the header as frame 2.
        ProgramRun.Exec("delete from mac_data where LabNo='LABQN'");
        using (var run = new ProgramRun("DataServer.DXH800_RS232", "DataServer_DXH800_RS232Q"))
        {
            foreach (string p in DataServerAToE.Astm("H|\\!~|||DXH", "Q|1|!LABQN", "L|1|N")) DataServerAToE.SendAndWait(run, p);
            Assert.Contains(DataServerAToE.Frame(2, "L|1|F\r"), DataServerAToE.Acks(run, 3));
        }
    }
}

/// <summary>
/// Cobas Integra 400 host-polled link, where the program speaks first and the analyser answers each
/// block.
/// </summary>
public class Cobas400Tests
{
    /// <summary>A block of the host-polled link: SOH, header, STX, lines, ETX, EOT, each followed by LF.</summary>
    static string Block(string header, params string[] lines) =>
        "\u0001\n" + header + "\n\u0002\n" + string.Concat(lines.Select(l => l + "\n")) + "\u0003\n\u0004\n";

    [Theory]
    [InlineData("DataServer.Cobas400sampletype")]
    [InlineData("DataServer.Cobas400plus")]
    public void Cobas400_TimerPollsAgain(string machineClass)
    {
        // SyncInterval=700 makes the program resend its sync block on a timer; three identical
        // blocks must open the replies within 10 s.
        using (var run = new ProgramRun(machineClass, machineClass.Replace('.', '_'), "SyncInterval=700"))
        {
            string sync = Block("14 COSIM-Host       00");
            Assert.True(ProgramRun.Until(() => run.Replies.Length >= 3 * sync.Length, 10000), "polled on the timer");
            Assert.Equal(string.Concat(Enumerable.Repeat(sync, 3)), run.Replies.Substring(0, 3 * sync.Length));
        }
    }

    [Theory]
    [InlineData("DataServer.Cobas400sampletype")]
    [InlineData("DataServer.Cobas400plus")]
    public void Cobas400_PollCycle_OrdersAndStores(string machineClass)
    {
        string machine = machineClass.Replace('.', '_');
        DataServerAToE.Order(machine, "C4001", "JOHN", "PID7", "7");
        // A long SyncInterval keeps the timer from sending a second sync during the cycle.
        using (var run = new ProgramRun(machineClass, machine, "SyncInterval=600000"))
        {
            // The cycle runs: host sync "00", analyser answer "00", host request "60" with "40 1",
            // analyser sample line "42 ... C4001", then the host's order block "10" and a closing
            // "09" block with "10 05".
            Assert.Contains(Block("14 COSIM-Host       00"), run.WaitReply("00\n"));
            run.Send(Block("09 COBAS INTEGRA400 00"));
            Assert.Contains(Block("14 COSIM-Host       60", "40 1"), run.WaitReply("40 1"));
            run.Send(Block("09 COBAS INTEGRA400 60", "42 1 01 001 C4001"));
            string replies = run.WaitReply("10 05");
            // The order block carries the sample id padded with spaces, a zero date, SER, and the
            // assay as "55 007".
            Assert.Contains(Block("14 COSIM-Host       10", "53 C4001           00/00/0000 SER", "54 000 00 A                      ", "55 007"), replies);
            Assert.EndsWith(Block("14 COSIM-Host       09", "10 05"), replies);
            // Each result comes as a "55" line with the assay, then a "00" line with the value;
            // 5.432 is stored as 5.43 and ">50.0" as text.
            run.Send(Block("09 COBAS INTEGRA400 09", "53 C4001 00/00/0000 SER", "55 007", "00 5.432 mmol/L", "55 008", "00 >50.0 mmol/L"));
            Assert.Equal(new[] { "C4001|" + machine + "_007|5.43", "C4001|" + machine + "_008|>50.0" }, run.Observations(2));
        }
    }
}

public class ClinitekAdvantusTests
{
    /// <summary>
    /// Two samples in one message, each with its own P and O records.
    /// </summary>
    static readonly string[] AdvantusMessage = DataServerAToE.Astm("H|\\^&|||Clinitek", "P|1|||LABCA|", "O|1|LABCA", "R|1||GLU||NEGATIVE^mg/dL|",
        "R|2||URO||0.2^E.U./dL|", "P|2|||LABCB|", "O|1|LABCB", "R|1||SG||<=1.005|", "L|1|N");

    /// <summary>
    /// Beas maps readings to words ("NEGATIVE" to "Not Detected", 0.2 to "Normal") and drops
    /// "&lt;=" from 1.005, while onemg keeps the value before '^'. The exact lists mean no result
    /// may be stored twice.
    /// </summary>
    [Theory]
    [InlineData("DataServer.ClientikAdvantus_Beas", new[] { "LABCA|GLU|Not Detected", "LABCA|URO|Normal", "LABCB|SG|1.005" })]
    [InlineData("DataServer.ClinitekAdvantusonemg", new[] { "LABCA|GLU|NEGATIVE", "LABCA|URO|0.2", "LABCB|SG|<=1.005" })]
    public void ClinitekAdvantus_StoresEachResultOnce(string machineClass, string[] rows)
    {
        DataServerAToE.Job(machineClass, AdvantusMessage, DataServerAToE.Rows(machineClass, rows), DataServerAToE.ACK);
    }

    /// <summary>
    /// ClinitekAdvantus gets the whole ASTM exchange in one write, with the sample id in the H
    /// record's 17th field and a result inside the O record. The Status lines take the id from
    /// field 5 or 6 and drop units ("30 mg/dL" becomes 30).
    /// </summary>
    [Theory]
    [InlineData("DataServer.ClinitekAdvantus", "\u0005\u00021H|a|b|c|d|e|f|g|h|i|j|k|l|m|n|o|LABCK\rO|1|2|3|4|5|6|GLU|8|NEGATIVE\rC|1\rR|1|2|PRO|4|TRACE\r\u0003A5\r\n\u0004",
        new[] { "LABCK|GLU|NEGATIVE", "LABCK|PRO|TRACE" })]
    [InlineData("DataServer.ClinetakStalus1", "1,05/03/24,10:15,x,LABS1,a,b,c,d,GLU,NEG,u,PRO,30 mg/dL,u,URO,0.2 E.U./dL,u,\r", new[] { "LABS1|GLU|NEG", "LABS1|PRO|30", "LABS1|URO|0.2" })]
    [InlineData("DataServer.ClinetakStalus1", "5,05/03/24,10:20,x,LABS5,a,b,c,d,GLU,1+,u,\r", new[] { "LABS5|GLU|1+" })]
    [InlineData("DataServer.ClinetakStalus20", "4,05/03/24,10:15,x,LABS2,a,b,c,d,GLU,NEG,u,PRO,30 mg/dL,u,\r", new[] { "LABS2|GLU|NEG", "LABS2|PRO|30" })]
    [InlineData("DataServer.ClinetakStalus_", "0001,05/03/24,10:15,A,B,LABSX,------------------------------,GLU,NEG,u,PRO,30,u,URE,5.1umol/L,u,\r", new[] { "LABSX|GLU|NEG", "LABSX|PRO|30", "LABSX|URE|5.1" })]
    public void ClinitekLines_StoreResults(string machineClass, string message, string[] rows)
    {
        // Rows adds the machine prefix to each expected parameter.
        ProgramRun.SerialJob(machineClass, message, DataServerAToE.Rows(machineClass, rows), DataServerAToE.ACK);
    }
}
