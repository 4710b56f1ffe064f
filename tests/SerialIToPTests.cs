/*
 * Drives serial-analyser classes through ProgramRun and checks the rows they store or the messages
 * they send back. SerialIToP builds the input streams: checksummed ASTM frames, whole ENQ-to-EOT
 * transfers, and fixed-field or line-based reports. It also plays the analyser's side of the link:
 * Handshake sends each piece after the program's ACK, and TakeOrder ACKs the program's own
 * transfer and returns it. Book, Exec and Query seed and read the tables the program looks up.
 * Each test either hands a stream and its expected rows to ProgramRun.SerialJob, or starts a
 * ProgramRun itself when it must answer, pace its writes or supply a MachineParam file.
 */
using System;
using System.Linq;
using Xunit;

/// <summary>Messages of the serial analysers from Imola to ProDocreader_old (with Galranix, Randox_Modern,
/// XS800i_serial, Xt1800iSerialReceiver and YumizenH550), and the steps they are sent in.</summary>
public static class SerialIToP
{
    /// <summary>
    /// ASCII control characters kept as one-character strings so they concatenate with record text
    /// and can be searched for in Replies.
    /// </summary>
    public const string ENQ = "\u0005", ACK = "\u0006", NAK = "\u0015", EOT = "\u0004", STX = "\u0002", ETX = "\u0003", CR = "\r", LF = "\n";

    /// <summary>One ASTM frame: STX, frame number, the record and CR, ETX, checksum, CR LF.</summary>
    public static string Frame(int n, string record)
    {
        // The frame number is taken modulo 8, so frames 8 and 9 are numbered 0 and 1. The body
        // runs from that digit through ETX and is exactly what the checksum covers.
        string body = (n % 8) + record + CR + ETX;
        // The checksum is the sum of the body's char codes, with STX left out, modulo 256, written
        // as two uppercase hex digits. Example Frame(1, "L|1|N"): 49+76+124+49+124+78+13+3 = 516,
        // and 516 % 256 = 4, giving "04".
        return STX + body + (body.Sum(c => (int)c) % 256).ToString("X2") + CR + LF;
    }

    /// <summary>The records as frames numbered from 1.</summary>
    public static string[] Frames(params string[] records) => records.Select((r, i) => Frame(i + 1, r)).ToArray();

    /// <summary>ENQ, the records as frames, EOT, in one write.</summary>
    public static string Astm(params string[] records) => ENQ + string.Concat(Frames(records)) + EOT;

    /// <summary>ENQ, all records in one frame (CR between records), EOT.</summary>
    public static string One(params string[] records) => ENQ + Frame(1, string.Join(CR, records)) + EOT;

    /// <summary>Fields of a fixed-position report, CR after each; fields not given are empty.</summary>
    public static string Fields(int count, params (int i, string v)[] values)
    {
        var f = new string[count];
        for (int i = 0; i < count; i++) f[i] = "";
        // A later value for the same index overwrites an earlier one, and an index at or past
        // count throws IndexOutOfRangeException.
        foreach (var v in values) f[v.i] = v.v;
        // Example: Fields(3, (1, "X")) gives CR, X, CR, CR, so the last field is followed by its
        // own CR.
        return string.Join(CR, f) + CR;
    }

    /// <summary>A Coulter LH report: block number 01, lines (CR) with the kind at line 9, lines 15 and
    /// 16 giving the sample, readings from line 25, a 4-byte trailer and ETX.</summary>
    public static string Coulter(string kind, params string[] readings)
    {
        // Filler lines L0 to L24 hold the fixed positions, and the lines set below overwrite
        // fillers, so readings always begin at index 25.
        var lines = Enumerable.Range(0, 25).Select(i => "L" + i).ToArray();
        lines[9] = kind; lines[15] = "ID2 LAB15"; lines[16] = "ID1 LAB16";
        // The CR after END closes the last line before the trailer. The trailer "1234" is the same
        // for every report, whatever its content, and no STX is added.
        return "01" + string.Join(CR, lines.Concat(readings).Concat(new[] { "END" })) + CR + "1234" + ETX;
    }

    /// <summary>
    /// Each entry is name, value and a flag, split by single spaces. Tests read token 1 as the
    /// value, so an empty flag as in "WBC 8.9 " still yields "8.9".
    /// </summary>
    public static readonly string[] LhCbc = { "WBC 8.9 ", "RBC 3.54 L", "HGB 7.6 aL", "HCT 25.8 aL", "MCV 73.0 aL", "MCH 21.6 aL", "MCHC 29.6 aL", "RDW 19.5 aH", "PLT 187 R", "PCT 0.285 R" };
    /// <summary>
    /// NRBC# comes sixth, so Take(5) leaves it out for classes not expected to store it.
    /// </summary>
    public static readonly string[] LhCounts = { "LY# 1.21 L", "MO# 0.89 aH", "NE# 6.20 H", "EO# 0.53 H", "BA# 0.05 ", "NRBC# 0.95 RcH" };
    public static readonly string[] LhPercents = { "LY% 13.6 L", "MO% 10.0 aH", "NE% 69.9 H", "EO% 5.9 H", "BA% 0.6 ", "NRBC% 10.7 RcH" };

    /// <summary>A Coulter LH 750/780 DIFF report in one block: "05", STX, block 01, the report's lines
    /// (sample ID1 on line 16), spaces, a 4-character checksum and ETX.</summary>
    public static string Lh750(string labNo) => "05" + STX + "01" + string.Concat(Enumerable.Repeat("\r\n", 6))
        + string.Join("\r\n", new[] { "--------------", "S02", "CBC", "DIFF", "TCBC", "08", "G01", "0A", "DATE 01/23/17", "TIME 14:55:46", "ID1 " + labNo, "CASSPOS A000703", "ID1STATUS P", "G02", "0C" }
            .Concat(LhCbc).Concat(new[] { "G03", "06" }).Concat(LhCounts).Concat(new[] { "G04", "06" }).Concat(LhPercents).Concat(new[] { "", "", "--------------", new string(' ', 600) }))
        + "8E4D" + ETX;

    /// <summary>Sends ENQ, each frame and EOT one at a time, each after the program's ACK of the one before.</summary>
    public static void Handshake(ProgramRun run, params string[] records)
    {
        // ENQ is the first piece, so the first ACK wait covers the link request. EOT stays out of
        // this list and is sent after the loop with no wait.
        var pieces = new[] { ENQ }.Concat(Frames(records)).ToArray();
        foreach (string p in pieces)
        {
            // ACKs are counted before the send, so an ACK already in Replies cannot satisfy the
            // wait for this piece.
            int acks = run.Replies.Count(c => c == '\u0006');
            run.Send(p);
            // The result of Until is not checked. A piece that draws no ACK holds the loop for the
            // full 30 s, the next piece then goes out anyway, and the outcome shows only in the
            // test's later asserts.
            ProgramRun.Until(() => run.Replies.Count(c => c == '\u0006') > acks, 30000);
        }
        run.Send(EOT);
    }

    /// <summary>Plays the analyser while the host sends an order: waits for its ENQ (the first one
    /// sent after the reply text's position from), ACKs it and each frame, and returns what the host
    /// sent from its ENQ on, up to EOT.</summary>
    public static string TakeOrder(ProgramRun run, int ms = 30000, int from = 0)
    {
        int start = -1;
        // The lambda stores the ENQ position in start as a side effect. If no ENQ appears within
        // ms, start stays -1, the loop below is skipped and "" is returned.
        ProgramRun.Until(() => (start = run.Replies.IndexOf(ENQ, from)) >= 0, ms);
        // Each round sends one ACK: the first answers the ENQ and later ones answer frames. The
        // loop stops once EOT appears after start, or after at most 20 ACKs.
        for (int i = 0; i < 20 && start >= 0 && !run.Replies.Substring(start).Contains(EOT); i++)
        {
            int before = run.Replies.Length;
            run.Send(ACK);
            // Any growth of Replies counts as the host's answer, even part of a frame. The wait
            // gives up after 15 s without failing.
            ProgramRun.Until(() => run.Replies.Length > before, 15000);
            // The pause lets the rest of a frame that arrives in pieces come in before the next
            // ACK is sent.
            System.Threading.Thread.Sleep(300);
        }
        // Text before the ENQ is excluded, such as the program's ACKs to the analyser's own
        // transfer. Anything after EOT is included.
        return start < 0 ? "" : run.Replies.Substring(start);
    }

    /// <summary>A booked test: the machine (by name; its MACHINEID is id), its assay codes, and the
    /// lab number's order in mac_data.</summary>
    public static void Book(string machine, string labNo, string[] assays, string id = null)
    {
        // With no id, MACHINEID is "M-" plus the machine name. Tests that pass the class name as
        // id make MACHINEID equal the machine name.
        id = id ?? "M-" + machine;
        ProgramRun.Exec("delete from mac_machinemaster where MACHINEID=@p0", id);
        ProgramRun.Exec("insert into mac_machinemaster(MACHINEID,MachineName) values(@p0,@p1)", id, machine);
        foreach (string a in assays)
        {
            // Keys are built from machine and assay. For Book("MAGLUMI", ..., {"TSH"}) they are
            // Machine_ParamID "MAGLUMI_TSH" and LabObservation_ID "LO-MAGLUMITSH", which chain
            // mac_data to mac_param_master to mac_machineparam.
            ProgramRun.Exec("delete from mac_machineparam where Machine_ParamID=@p0", machine + "_" + a);
            ProgramRun.Exec("insert into mac_machineparam(Machine_ParamID,MACHINEID,AssayNo) values(@p0,@p1,@p2)", machine + "_" + a, id, a);
            ProgramRun.Exec("delete from mac_param_master where LabObservation_ID=@p0", "LO-" + machine + a);
            ProgramRun.Exec("insert into mac_param_master(LabObservation_ID,Machine_ParamID) values(@p0,@p1)", "LO-" + machine + a, machine + "_" + a);
            // Patient fields are fixed, which is where JOHN DOE and PID9 in the expected order
            // records come from.
            ProgramRun.Exec("insert into mac_data(LabNo,LabObservation_ID,PName,PatientID,Age,Gender) values(@p0,@p1,'JOHN DOE','PID9','40','M')", labNo, "LO-" + machine + a);
        }
    }

    /// <summary>Saves the barcode-mapping window as the user does, and presses Save again while the
    /// window still shows and the rows have not come (a click before the window is ready is lost).</summary>
    public static void SaveMap(ProgramRun run, string sampleId, int rows)
    {
        run.SaveMapBarcode(sampleId);
        // Conditions run left to right. Observations waits up to 5 s for the row count, and only
        // when rows are missing is the window looked for, for up to 1 s. At most two extra saves
        // are made, three in all.
        for (int i = 0; i < 2 && run.Observations(rows, 5000).Count < rows && run.WaitWindow("Map Barcode", 1000) != null; i++)
            run.SaveMapBarcode(sampleId);
    }

    /// <summary>Rows the microbiology classes stored for the machine, as "LabNo|Param|Reading|Type|ParamName|Interpretation".</summary>
    public static string[] Vitek(string machine, int atLeast)
    {
        // concat_ws skips NULL values, so a NULL column would drop its slot. Empty slots in
        // expected rows such as "LAB1|PhoinexBD_ORG|E.COLI|1||" therefore come from empty strings.
        const string sql = "select concat_ws('|',LabNo,Machine_ParamID,Reading,Type,ParamName,Interpretation) from mac_observation_vitek where Machine_ID=@p0 order by ID";
        // Polls until enough rows exist, then queries again for the full list. Rows beyond atLeast
        // are returned too, so callers may use Contains.
        ProgramRun.Until(() => ProgramRun.Query(sql, machine).Rows.Count >= atLeast, 15000);
        return ProgramRun.Query(sql, machine).Rows.Cast<System.Data.DataRow>().Select(r => r[0].ToString()).ToArray();
    }

    /// <summary>The class started, its analyser's records sent in the ASTM handshake, and the rows it stored.</summary>
    public static void AstmJob(string machineClass, string[] rows, params string[] records)
    {
        // The second argument turns dots into underscores. For example, "Machine.Randox_Modern"
        // becomes "Machine_Randox_Modern", the prefix of stored params such as
        // "Machine_Randox_Modern_GLU".
        using (var run = new ProgramRun(machineClass, machineClass.Replace('.', '_')))
        {
            Handshake(run, records);
            // Exactly as many rows as expected are asked for, and their order must match.
            Assert.Equal(rows, run.Observations(rows.Length).ToArray());
        }
    }
}

/// <summary>ASTM analysers answered frame by frame.</summary>
public class AstmFrameByFrameTests
{
    /// <summary>
    /// Yumizen's R record carries units, flag, status and a timestamp, while the other carries a
    /// bare value. Both must store only the value.
    /// </summary>
    [Theory]
    [InlineData("YumizenH550", "LAB1|YumizenH550_WBC|7.5")]
    [InlineData("Machine.Randox_Modern", "LAB1|Machine_Randox_Modern_GLU|5.5")]
    public void AstmHandshake_Stored(string machineClass, string row) => SerialIToP.AstmJob(machineClass, new[] { row },
        "H|\\^&|||Analyser", "P|1|LAB1||", "O|1|LAB1||^^^WBC", machineClass == "YumizenH550" ? "R|1|^^^WBC|7.5|10*3/uL||N||F||||20260105101010" : "R|1|GLU|5.5|mmol/l", "L|1|N");

    [Fact]
    public void Randox_Modern_AnswersOrderQuery()
    {
        // The machine name given to Book matches the name the run is started with below.
        SerialIToP.Book("Machine_Randox_Modern", "ORD3", new[] { "GLU" });
        using (var run = new ProgramRun("Machine.Randox_Modern", "Machine_Randox_Modern"))
        {
            SerialIToP.Handshake(run, "H|\\^&|||Analyser", "Q|1|ORD3||ALL", "L|1|N");
            string sent = SerialIToP.TakeOrder(run);
            // Only frames 2 to 4 are checked. They hold the patient, the order with the booked
            // assay GLU, and a C record carrying the PName that Book inserted.
            Assert.Contains(SerialIToP.STX + "2P|1|ORD3|||^^|||||||||\r" + SerialIToP.ETX, sent);
            Assert.Contains(SerialIToP.STX + "3O|1|ORD3||GLU\r" + SerialIToP.ETX, sent);
            Assert.Contains(SerialIToP.STX + "4C|1|I|JOHN DOE|G\r" + SerialIToP.ETX, sent);
            Assert.EndsWith(SerialIToP.EOT, sent);
        }
    }

    [Fact]
    public void Maglumi_BI_StoresResultAndAnswersQuery()
    {
        SerialIToP.Book("Maglumi_BI", "ORD4", new[] { "TSH" });
        using (var run = new ProgramRun("Maglumi_BI", "Maglumi_BI"))
        {
            // Raw writes instead of Handshake: ENQ, STX, records with a CR after each, ETX and EOT
            // as five sends 300 ms apart, with no frame number or checksum.
            foreach (string p in new[] { SerialIToP.ENQ, SerialIToP.STX, "H|\\^&||PSWD|Maglumi 1000\rP|1\rO|1|LAB1||^^^TSH\rR|1|^^^TSH|2.5|uIU/mL\rL|1|N\r", SerialIToP.ETX, SerialIToP.EOT })
            {
                run.Send(p);
                System.Threading.Thread.Sleep(300);
            }
            Assert.Equal(new[] { "LAB1|Maglumi_BI_TSH|2.5" }, run.Observations(1).ToArray());
            // Counted after the first transfer only. The query transfer below adds more ACKs, so
            // this check must stay before it.
            Assert.Equal(4, run.Replies.Count(c => c == '\u0006'));
            foreach (string p in new[] { SerialIToP.ENQ, SerialIToP.STX, "H|\\^&||PSWD|Maglumi 1000\rQ|1|^ORD4||ALL\rL|1|N\r", SerialIToP.ETX, SerialIToP.EOT })
            {
                run.Send(p);
                System.Threading.Thread.Sleep(300);
            }
            string sent = SerialIToP.TakeOrder(run);
            Assert.Contains(SerialIToP.ENQ + SerialIToP.STX + "H|", sent);
            // The answer is one unnumbered block whose records end in CR LF, with ETX followed
            // directly by EOT. The H record is checked only for its start after ENQ and STX.
            Assert.Contains("P|1\r\nO|1|ORD4||^^^TSH|R\r\nL|1|N\r\n" + SerialIToP.ETX + SerialIToP.EOT, sent);
        }
    }

    [Theory]
    [InlineData(29, false)]
    [InlineData(0, false)]
    [InlineData(29, true)]
    public void Xt1800iSerialReceiver_StoresResults(int blanks, bool neut)
    {
        // Dashed results are numbered from 2 upward, so with neut the list holds two R|2 records.
        // blanks = 0 adds none, and 29 adds R|2 to R|30.
        var records = new[] { "H|\\^&|||XT-1800i", "P|1", "C|1", "O|1||^^LAB1^B|^^^^WBC|||||||N", "R|1|^^^^WBC^1|7.80|10*3/uL||N" }
            .Concat(neut ? new[] { "R|2|^^^^NEUT%^1|61.4|%||N" } : new string[0])
            .Concat(Enumerable.Range(2, blanks).Select(i => "R|" + i + "|^^^^T" + i + "^1|----|")).Concat(new[] { "L|1|N" }).ToArray();
        // Only WBC, and NEUT% when present, must be stored. The dashed readings are expected to
        // give no rows.
        ProgramRun.SerialJob("Xt1800iSerialReceiver", SerialIToP.Astm(records), new[] { "LAB1|Xt1800iSerialReceiver_WBC|7.80" }
            .Concat(neut ? new[] { "LAB1|Xt1800iSerialReceiver_NEUT%|61.4" } : new string[0]).ToArray(), SerialIToP.ACK);
    }

    [Theory]
    [InlineData("Koni", "LAB1|Koni_TSH|2.5")]
    // a second sample's order record comes in another frame number
    [InlineData("Koni", "LAB1|Koni_TSH|2.5", "LAB2|Koni_FT4|1.1")]
    [InlineData("KX21_New", "10037697|KX21_New_WBC|3.344")]
    [InlineData("KX21sigma", "10037697|KX21sigma_WBC|3.344")]
    [InlineData("KX21sigma", "LAB7|KX21sigma_WBC|3.344")]
    [InlineData("LH500", "10037697|TSH|2.5")]
    // every result of a lab number with a suffix keeps that suffix
    [InlineData("LH500", "10037697|TSH|2.5|2", "10037697|FT4|1.1|2")]
    public void AstmMessage_Stored(string machineClass, params string[] rows)
    {
        // Koni sends one frame per record through Astm, and its second sample restarts at P|2 and
        // O|1. The other classes send all records in one frame through One. The KX21 variants take
        // the lab number from the expected row's first field, and their dashed NEU result is not
        // expected.
        string msg = machineClass == "Koni" ? SerialIToP.Astm(new[] { "H|\\^&|||KONI", "P|1||", "O|1|LAB1||^^^TSH", "R|1|^^^TSH|2.5|uIU/mL||N||F" }
                .Concat(rows.Length > 1 ? new[] { "P|2||", "O|1|LAB2||^^^FT4", "R|1|^^^FT4|1.1|ng/dL||N||F" } : new string[0]).Concat(new[] { "L|1|N" }).ToArray())
            : machineClass == "LH500" ? SerialIToP.One(new[] { "H|\\^&|||LH500", "P|1||", "O|1|10037697" + (rows.Length > 1 ? "-2" : "") + "||^^^TSH", "R|1|^^^TSH|2.5|uIU/mL||N||F||" }
                .Concat(rows.Length > 1 ? new[] { "R|2|^^^FT4|1.1|ng/dL||N||F||" } : new string[0]).Concat(new[] { "L|1|N" }).ToArray())
            : SerialIToP.One("H|\\^&|||CDRuby", "P|1||", "O|1|" + rows[0].Split('|')[0] + "|0124|^^^CBC^1^1", "R|1|^^^CBC^^^WBC|3.344|||||F", "R|2|^^^CBC^^^NEU|----|||||F", "L|1|N");
        // For LH500, "10037697-2" is expected as lab 10037697 with suffix 2 as a fourth field, and
        // its param IDs have no machine prefix.
        ProgramRun.SerialJob(machineClass, msg, rows, SerialIToP.ACK);
    }

    /// <summary>
    /// "LAB1-2" is stored as LAB1 with suffix 2 on every result of the order, and the param IDs
    /// lack a machine prefix.
    /// </summary>
    [Fact]
    public void Imola_StoresResults() => ProgramRun.SerialJob("Imola",
        SerialIToP.Astm("H|\\^&|||Imola", "P|1|LAB1-2||", "O|1|LAB1-2||^^^TSH", "R|1|^^^TSH|2.5|uIU/mL", "R|2|^^^FT4|1.1|ng/dL", "L|1|N"),
        new[] { "LAB1|TSH|2.5|2", "LAB1|FT4|1.1|2" }, SerialIToP.ACK);

    [Fact]
    public void Imola_SendsPendingBatch()
    {
        // The machine master is seeded as IMOLAB, the name the run is started with below.
        ProgramRun.Exec("delete from mac_machinemaster where MACHINEID='M-IMOLAB'");
        ProgramRun.Exec("insert into mac_machinemaster(MACHINEID,MachineName) values('M-IMOLAB','IMOLAB')");
        ProgramRun.Exec("delete from mac_batch_list where LabNo='LAB8'");
        // IsSent 0 marks the row as pending. The run must send it unasked and then set IsSent to
        // 1.
        ProgramRun.Exec("insert into mac_batch_list(Machine_ID,LabNo,MacNo,Machine_Param,IsSent) values('M-IMOLAB','LAB8','B8','TSH',0)");
        using (var run = new ProgramRun("Imola", "IMOLAB", "SyncInterval=3000"))
        {
            string sent = SerialIToP.TakeOrder(run);
            // The order record is frame 3 and carries MacNo B8 as its sample ID, not the lab
            // number LAB8.
            string o = "3O|0|B8||^^^TSH|N|20040528|||||||||S||||||||||O|\r";
            // The expected checksum is the sum of o modulo 256, covering frame number, record and
            // CR but not ETX, unlike Frame. Frame 4 with the terminator must follow it directly.
            Assert.Contains(SerialIToP.STX + o + SerialIToP.ETX + (o.Sum(c => (int)c) % 256).ToString("X2") + "\r\n" + SerialIToP.STX + "4L|1|F\r" + SerialIToP.ETX, sent);
            Assert.Contains(SerialIToP.EOT, sent);
            Assert.Equal("1", ProgramRun.Query("select IsSent from mac_batch_list where LabNo='LAB8'").Rows[0][0].ToString());
            // 7 s is more than two 3 s sync intervals, so a batch row already marked sent must not
            // go out again.
            run.SendsNothingFor(7000);
        }
    }

    [Fact]
    public void Imulite200_StoresResults() => SerialIToP.AstmJob("Imulite200", new[] { "LAB1|Imulite200_TSH|2.5" },
        "H|\\^&|||IMMULITE", "P|1", "O|1|LAB1||^^^TSH", "R|1|^^^TSH|2.5|uIU/mL", "L|1|N");

    [Fact]
    public void Imulite200_AnswersOrderQuery()
    {
        SerialIToP.Book("Imulite200", "ORD1", new[] { "TSH" });
        using (var run = new ProgramRun("Imulite200", "Imulite200"))
        {
            SerialIToP.Handshake(run, "H|\\^&|||IMMULITE", "Q|1|^ORD1||ALL", "L|1|N");
            // The answer is taken by hand: wait for the host's ENQ, ACK once, and read up to the
            // first ETX, so only frame 1 is checked.
            run.WaitReply(SerialIToP.ENQ);
            run.Send(SerialIToP.ACK);
            // Frame adds number, CR, ETX and checksum, so the whole first frame must match byte
            // for byte, not just the record.
            Assert.Contains(SerialIToP.Frame(1, "O|1|ORD1||^^^TSH^|R|19931011091233|19931011091233"), run.WaitReply(SerialIToP.ETX));
        }
    }
}

/// <summary>Fixed-layout reports: fields at set places, lines, or positions from the MachineParam file.</summary>
public class FixedLayoutReportTests
{
    /// <summary>
    /// One CR LF-ended line. The token after "NO." is the lab number, ISE is skipped, and the five
    /// values map in order to K, Na, Cl, Cal and pH.
    /// </summary>
    [Fact]
    public void KTM_iris_StoresLine() => ProgramRun.SerialJob("KTM_iris", "NO. LAB1 ISE 4.1 140 101 1.20 7.40\r\n",
        new[] { "LAB1|KTM_iris_K|4.1", "LAB1|KTM_iris_Na|140", "LAB1|KTM_iris_Cl|101", "LAB1|KTM_iris_Cal|1.20", "LAB1|KTM_iris_pH|7.40" }, SerialIToP.ACK);

    /// <summary>
    /// Space-separated fields between STX and ETX. 123456 is the lab number, and 7.5 and 12.345 are
    /// readings 1 and 2, with 12.345 expected as 12.3. The 23 "--" fields are expected to give no
    /// rows.
    /// </summary>
    [Fact]
    public void KX21_Apllo_StoresFields() => ProgramRun.SerialJob("KX21_Apllo",
        SerialIToP.STX + "D1 U 0 0 0 0 0 0 123456 0 0 7.5 12.345 " + string.Join(" ", Enumerable.Repeat("--", 23)) + SerialIToP.ETX,
        new[] { "123456|KX21_Apllo_1|7.5", "123456|KX21_Apllo_2|12.3" }, SerialIToP.ACK);

    /// <summary>
    /// Two STX-to-ETX reports of 46 CR-ended fields are sent in one write. The classes differ only
    /// in field positions, for example the lab number at 17 versus 16. The flag letter in "7.5H" is
    /// expected to be dropped.
    /// </summary>
    [Theory]
    [InlineData("Koden3Part_privedex", 17, 18, 30)]
    [InlineData("Koden5Part", 16, 17, 29)]
    public void Koden_StoresFields(string machineClass, int lab, int wbc, int hgb) => ProgramRun.SerialJob(machineClass,
        SerialIToP.STX + SerialIToP.Fields(46, (0, "MEK"), (lab, "LAB17"), (wbc, "7.5H"), (hgb, "12.3")) + SerialIToP.ETX + SerialIToP.STX + SerialIToP.Fields(46, (0, "MEK"), (lab, "LAB18"), (wbc, "8.1"), (hgb, "13.0")) + SerialIToP.ETX,
        new[] { "LAB17|" + machineClass + "_WBC|7.5", "LAB17|" + machineClass + "_HGB|12.3", "LAB18|" + machineClass + "_WBC|8.1", "LAB18|" + machineClass + "_HGB|13.0" }, SerialIToP.ACK);

    [Theory]
    [InlineData("LH250_New", "RETIC", "LAB16|LH250_New_WBC|7.5")]
    [InlineData("LH750_CRL", "DIFF", "LAB16|WBC|7.5")]
    [InlineData("LH750_CRL", "CBC", "LAB15|WBC|7.5")]
    [InlineData("LH750_TELTAVAN", "DIFF", "LAB16|LH750_TELTAVAN_WBC|7.5")]
    public void Coulter_StoresReport(string machineClass, string kind, string row) =>
        ProgramRun.SerialJob(machineClass, SerialIToP.Coulter(kind, "WBC 7.5"), new[] { row }, SerialIToP.ACK);

    /// <summary>
    /// The AREA and TIME parts of one A1c result become two params, _Area and _Time. The lab number
    /// is 410108 from the O record, not the 410108-01 beside it.
    /// </summary>
    [Fact]
    public void Galranix_StoresAreasAndTimes() => ProgramRun.SerialJob("Machine.Galranix",
        SerialIToP.Astm("H|\\^&|||D10^01^3.00", "P|1", "O||410108|410108-01|^^^4", "R|1|^^^A1c^AREA|13.0|||||||||20160229152412", "R|2|^^^A1c^TIME|0.88|||||||||20160229152412", "L|1|N"),
        new[] { "410108|Machine_Galranix_A1c_Area|13.0", "410108|Machine_Galranix_A1c_Time|0.88" }, SerialIToP.ACK);

    [Fact]
    public void XS800i_serial_StoresPositions()
    {
        using (var run = new ProgramRun("XS800i_serial", "XS800i_serial", "MachineParam=param.txt"))
        {
            // The param file is written after the run starts and before any data is sent. Expected
            // values match the text after STX: "LAB001" as the lab number, and "0075" for WBC,
            // which with strDecimal 10 gives 75 / 10 = 7.5.
            System.IO.File.WriteAllText(System.IO.Path.Combine(run.Dir, "param.txt"),
                "Machine_Param:labno,strIndex:0,strLength:6,strDecimal:1\nMachine_Param:WBC,strIndex:6,strLength:4,strDecimal:10\n");
            run.Send(SerialIToP.STX + "LAB0010075 0000" + SerialIToP.ETX);
            Assert.Equal(new[] { "LAB001|XS800i_serial_WBC|7.5" }, run.Observations(1).ToArray());
        }
    }

    [Theory]
    [InlineData(82, 21)]
    [InlineData(60, 5)]
    public void MaydonicBM800_StoresReport(int at, int count)
    {
        var lines = Enumerable.Range(0, 120).Select(i => "<p><n>X" + i + "</n><v>0.0</v></p>").ToArray();
        lines[0] = ""; lines[1] = "<smpinfo>"; lines[2] = "<p><n>ID</n><v>LAB1</v></p>"; lines[at] = "<smpresults>"; lines[at + count + 1] = "</smpresults>";
        for (int i = at + 1; i <= at + count; i++) lines[i] = "<p><n>P" + i + "</n><v>" + i + ".5</v></p>";
        using (var run = new ProgramRun("MaydonicBM800", "MaydonicBM800"))
        {
            run.Send(string.Join("\r\n", lines));
            // Only the P elements inside smpresults are expected, in line order. The X filler
            // elements outside it must not be stored.
            Assert.Equal(Enumerable.Range(at + 1, count).Select(i => "LAB1|MaydonicBM800_P" + i + "|" + i + ".5").ToArray(), run.Observations(count).ToArray());
        }
    }

    [Fact]
    public void KX21_prime_MapsThroughWindow()
    {
        using (var run = new ProgramRun("KX21_prime", "KX21_prime", "MachineParam=param.txt"))
        {
            // The same positions as in XS800i_serial are used here. The "**" after the digits lies
            // outside both positions.
            System.IO.File.WriteAllText(System.IO.Path.Combine(run.Dir, "param.txt"),
                "Machine_Param:labno,strIndex:0,strLength:6,strDecimal:1\nMachine_Param:WBC,strIndex:6,strLength:4,strDecimal:10\n");
            run.Send(SerialIToP.STX + "LAB0010075**" + SerialIToP.ETX);
            // The rows are checked only after the mapping window is saved with no sample ID.
            SerialIToP.SaveMap(run, null, 1);
            Assert.Equal(new[] { "LAB001|KX21_prime_WBC|7.5" }, run.Observations(1).ToArray());
        }
    }
}

/// <summary>Hosts that answer order queries or send batches, and their results.</summary>
public class LiasionAndMaglumiTests
{
    [Theory]
    [InlineData("LIASION2")]
    [InlineData("LIASION_bi")]
    [InlineData("LIASION_batch")]
    // a second session from the analyser stores only its own result
    [InlineData("LIASION_batch", 2)]
    public void Liaison_StoresResults(string machineClass, int sessions = 1)
    {
        // One run serves every session, so stored rows accumulate. After session n,
        // Observations(n) must list LAB1 to LABn, each once.
        using (var run = new ProgramRun(machineClass, machineClass))
        {
            for (int n = 1; n <= sessions; n++)
            {
                SerialIToP.Handshake(run, "H|\\^&|||LIAISON", "P|1||", "O|1|LAB" + n + "||^^^TSH", "R|1|^^^TSH|2.5|uIU/mL||N||F||||20260105101010", "L|1|N");
                Assert.Equal(Enumerable.Range(1, n).Select(i => "LAB" + i + "|" + machineClass + "_TSH|2.5").ToArray(), run.Observations(n).ToArray());
            }
        }
    }

    [Theory]
    [InlineData("LIASION2", "P|1|ORD2|||||||||||", "O|1|ORD2||^^^TSH||{0}|||||||||||||||||||Q")]
    [InlineData("LIASION_bi", "P|1||||DUMMY||35|F", "O|1|ORD2||^^^TSH|||||||||||||||||||||")]
    public void Liaison_AnswersOrderQuery(string machineClass, string patient, string order)
    {
        // The id is the class name here, so MACHINEID equals the machine name.
        SerialIToP.Book(machineClass, "ORD2", new[] { "TSH" }, machineClass);
        using (var run = new ProgramRun(machineClass, machineClass))
        {
            SerialIToP.Handshake(run, "H|\\^&|||LIAISON", "Q|1|ORD2||^^^ALL", "L|1|N");
            string sent = SerialIToP.TakeOrder(run);
            // For LIASION2, {0} becomes today's date as yyyyMMdd. LIASION_bi's order has no
            // placeholder, so Format leaves it unchanged. Frames 2 to 4 and EOT must follow each
            // other with nothing between them.
            Assert.Contains(SerialIToP.Frame(2, patient) + SerialIToP.Frame(3, string.Format(order, DateTime.Now.ToString("yyyyMMdd"))) + SerialIToP.Frame(4, "L|1|N") + SerialIToP.EOT, sent);
        }
    }

    [Theory]
    [InlineData(false)]
    // the analyser answers the first frame with NAK; the host ends that transfer and sends the order again whole
    [InlineData(true)]
    public void LIASION_batch_SendsPendingBatch(bool nakFirstFrame)
    {
        // Clears every batch row of the machine, so B7 is the only one pending.
        ProgramRun.Exec("delete from mac_batch_list where Machine_ID='LIASION_batch'");
        ProgramRun.Exec("insert into mac_batch_list(Machine_ID,LabNo,MacNo,Machine_Param,IsSent) values('LIASION_batch','LAB7','B7','TSH',0)");
        using (var run = new ProgramRun("LIASION_batch", "LIASION_batch", "SyncInterval=1000"))
        {
            if (nakFirstFrame)
            {
                // NAK case: take the first transfer by hand, wait for the LF ending its first
                // frame, answer NAK, and wait for the EOT that closes that transfer.
                run.WaitReply(SerialIToP.ENQ, 30000);
                run.Send(SerialIToP.ACK);
                run.WaitReply(SerialIToP.LF, 15000);
                run.Send(SerialIToP.NAK);
                run.WaitReply(SerialIToP.EOT, 15000);
            }
            // TakeOrder looks for ENQ only after that EOT, so the resent transfer is checked, not
            // the refused one.
            string sent = SerialIToP.TakeOrder(run, from: nakFirstFrame ? run.Replies.IndexOf(SerialIToP.EOT) + 1 : 0);
            // The P record has only empty fields, and the O record uses MacNo B7, not LAB7,
            // together with today's date.
            Assert.Contains(SerialIToP.Frame(2, "P|1|||||||||||||||||||||||||") + SerialIToP.Frame(3, "O|1|B7||^^^TSH|N|" + DateTime.Now.ToString("yyyyMMdd") + "|||||||||S||||||||||O|") + SerialIToP.Frame(4, "L|1|N") + SerialIToP.EOT, sent);
            // IsSent is polled for up to 15 s rather than read once.
            Assert.True(ProgramRun.Until(() => ProgramRun.Query("select IsSent from mac_batch_list where MacNo='B7'").Rows[0][0].ToString() == "1", 15000));
        }
    }

    [Theory]
    [InlineData("ORD9", "")]
    // the order carries the sample number the analyser asked for, hyphen and all
    [InlineData("ORD9-2", "2")]
    public void MAGLUMI_AnswersOrderQuery(string sampleNo, string suffix)
    {
        SerialIToP.Book("MAGLUMI", "ORD9", new[] { "TSH" });
        // Sets SampleType and Suffix on the param that Book created under Machine_ParamID
        // MAGLUMI_TSH.
        ProgramRun.Exec("update mac_machineparam set SampleType='S1', Suffix=@p0 where Machine_ParamID='MAGLUMI_TSH'", suffix);
        using (var run = new ProgramRun("MAGLUMI", "MAGLUMI"))
        {
            // The query goes out as one write built by One, with no waiting for ACKs.
            run.Send(SerialIToP.One("H|\\^&||PSWD|Maglumi 1000", "Q|1|^" + sampleNo + "||ALL", "L|1|N"));
            string sent = SerialIToP.TakeOrder(run);
            // Records end in CR and then CR LF, and the O record's sequence is 0. The sample
            // number is echoed exactly, suffix included.
            Assert.Contains("P|1\r\r\nO|0|" + sampleNo + "||^^^TSH|R\r\r\nL|1|N\r\r\n" + SerialIToP.EOT, sent);
        }
    }

    /// <summary>
    /// 2.456 is expected as 2.46, and LAB1-2 as LAB1 with suffix 2 on both results.
    /// </summary>
    [Fact]
    public void MAGLUMI_StoresResults() => ProgramRun.SerialJob("MAGLUMI",
        SerialIToP.One("H|\\^&||PSWD|Maglumi 1000", "P|1", "O|1|LAB1-2||^^^TSH", "R|1|^^^TSH|2.456|uIU/mL", "R|2|^^^FT4|1.1|ng/dL", "L|1|N"),
        new[] { "LAB1|TSH|2.46|2", "LAB1|FT4|1.1|2" }, SerialIToP.ACK);
}

/// <summary>Printed reports and short strings.</summary>
public class LauraToLabLifeTests
{
    /// <summary>
    /// A printed strip: a date line with {0} for the day, a time line, two lab-number lines, then
    /// one tab-separated result per line and an empty line.
    /// </summary>
    const string Urine = "{0}/04/2017\r\n14:10:24\r\nLAB1\r\nLAB1R\r\n BLD\tneg.\r\n BIL\tneg.\r\n URO\tnorm.\r\n KET\tneg.\r\n GLU\tpos.\r\n PRO\t30\r\n PH \t6\r\n NIT\tneg.\r\n LEU\tneg.\r\n SG \t1.025\r\n\r\n";

    [Theory]
    [InlineData("Laura_M", "23", "Negative", "Normal", "Positive")]
    [InlineData("LauraUrine", "14", "Negative", "Normal", "Positive")]
    [InlineData("LauraM_Cylevan", "14", "neg.", "norm.", "pos.")]
    public void Laura_StoresStrip(string machineClass, string day, string neg, string norm, string pos)
    {
        string[] rows = { "BLD|" + neg, "BIL|" + neg, "URO|" + norm, "KET|" + neg, "GLU|" + pos, "PRO|30", "PH|6", "NIT|" + neg, "LEU|" + neg, "SG|1.025" };
        // LauraUrine takes the lab number from the second ID line (LAB1R) and the others from the
        // first (LAB1). Laura_M and LauraUrine spell out neg., norm. and pos.; LauraM_Cylevan
        // keeps them as sent.
        ProgramRun.SerialJob(machineClass, string.Format(Urine, day), rows.Select(r => (machineClass == "LauraUrine" ? "LAB1R" : "LAB1") + "|" + machineClass + "_" + r).ToArray(), SerialIToP.ACK);
    }

    [Theory]
    [InlineData("MINIVIDAS", "2.5 uUI/ml", "2.5")]
    [InlineData("MINIVIDAS", "<0.05 uUI/ml", "<0.05")]
    [InlineData("MINIVIDAS_Evmeria", "2.5 uUI/ml", "2.5")]
    [InlineData("MINIVIDAS_Evmeria", "<0.05 uUI/ml", "<0.05")]
    [InlineData("MINIVIDAS_VALLAVEX", "2.5 uUI/ml", "2.5")]
    [InlineData("MINIVIDAS_VALLAVEX", "<0.05 uUI/ml", "<0.05")]
    public void Vidas_StoresResult(string machineClass, string qn, string reading) => ProgramRun.SerialJob(machineClass,
        SerialIToP.ENQ + SerialIToP.STX + "mtmpr|pi1|ciLAB1|rtTSH|rnTSH|qn" + qn + "|\u001e" + SerialIToP.ETX + SerialIToP.EOT, new[] { "LAB1|" + machineClass + "_TSH|" + reading }, SerialIToP.ACK);

    /// <summary>
    /// The test name comes from the "Test :" line, and the sample number and value from the line
    /// under the header. The unit is dropped.
    /// </summary>
    [Fact]
    public void MISPA_StoresResult() => ProgramRun.SerialJob("MISPA", "Test : CRP\nSample   Result\nLAB1     12.5 mg/L\n", new[] { "LAB1|MISPA_CRP|12.5" }, SerialIToP.ACK);

    [Fact]
    public void MISPA_StoresResultSentLineByLine()
    {
        using (var run = new ProgramRun("MISPA", "MISPA"))
        {
            // The same text sent in three writes 300 ms apart must give the same single row, so
            // the class has to join lines across reads.
            foreach (string line in new[] { "Test : CRP\n", "Sample   Result\n", "LAB1     12.5 mg/L\n" }) { run.Send(line); System.Threading.Thread.Sleep(300); }
            Assert.Equal(new[] { "LAB1|MISPA_CRP|12.5" }, run.Observations(1).ToArray());
        }
    }

    /// <summary>
    /// The lab number follows "R0001", and the value sits right after the padded block. "0005.6" is
    /// expected without its leading zeros.
    /// </summary>
    [Fact]
    public void MINCAP_old_StoresHbA1c() => ProgramRun.SerialJob("MINCAP_old",
        SerialIToP.STX + "R0001LAB1      ".PadRight(365, ' ') + "0005.6" + SerialIToP.ETX + SerialIToP.EOT, new[] { "LAB1|MINCAP_old_HBA1C|5.6" }, SerialIToP.ACK);

    [Fact]
    public void LabuReader_StoresStrip()
    {
        using (var run = new ProgramRun("LabuReader", "LabuReader"))
        {
            // Lines end in CR only, and the report closes with a dashed line between asterisks and
            // blank lines.
            run.Send("\rUrilyzer\rNo.0001\rPat.ID:LAB1\r GLU neg\r PRO  1+  30 mg/dl\r\r*" + new string('-', 22) + "*\r\r\r\r");
            // "neg" becomes "Negative", and "1+  30 mg/dl" becomes "30 / 1+", with the value first
            // and the grade after.
            Assert.Equal(new[] { "LAB1|LabuReader_GLU|Negative", "LAB1|LabuReader_PRO|30 / 1+" }, run.Observations(2).ToArray());
        }
    }

    [Theory]
    [InlineData("LabLife")]
    [InlineData("LabLifepopup")]
    // a lab number that is no whole number loses all its leading zeros, the same for every reading
    [InlineData("LabLife", "00A123", "A123")]
    public void LabLife_StoresPositions(string machineClass, string labField = "001234", string labNo = "1234")
    {
        using (var run = new ProgramRun(machineClass, machineClass, "MachineParam=param.txt"))
        {
            // Expected values match positions counted with STX as index 0: index 1 length 6 is the
            // lab field, followed by two 4-digit readings divided by 10, "0075" giving 7.5 and
            // "0042" giving 4.2.
            System.IO.File.WriteAllText(System.IO.Path.Combine(run.Dir, "param.txt"),
                "Machine_Param:labno,strIndex:1,strLength:6,strMul:1,strDecimal:1\nMachine_Param:WBC,strIndex:7,strLength:4,strMul:1,strDecimal:10\nMachine_Param:RBC,strIndex:11,strLength:4,strMul:1,strDecimal:10\n");
            run.Send(SerialIToP.STX + labField + "0075" + "0042" + "\u001a");
            // Only the popup class goes through the mapping window, and both readings are expected
            // for it as well.
            if (machineClass == "LabLifepopup") SerialIToP.SaveMap(run, null, 2);
            Assert.Equal(new[] { labNo + "|" + machineClass + "_WBC|7.5", labNo + "|" + machineClass + "_RBC|4.2" }, run.Observations(2).ToArray());
        }
    }
}

/// <summary>Immunoassay and protein hosts: results, and the orders they send back for a query.</summary>
public class ImmunoassayHostTests
{
    /// <summary>
    /// Fields differ per class. PHDIA reads LAB1 after SPL and the value before "^0". PHDIA_Max
    /// uses '!' as the component separator. Pentra400 keeps the part before "/". Phadia_Healdiance
    /// joins the result's test with the O record's, giving "f1^U1".
    /// </summary>
    [Theory]
    [InlineData("NEPH630", "O|1|LAB1||^^^^IGG", "R|1|^^^^IGG|12.5|g/L||N||F||||20260105101010", "LAB1|NEPH630_IGG|12.5")]
    [InlineData("PHDIA", "O|1|SPL|LAB1||", "R|1|^^^f1^sIgE^1|0.35^0|kUA/l||N||F", "LAB1|PHDIA_f1|0.35")]
    [InlineData("PHDIA_Max", "O|1|LAB1||!!!f1", "R|1|!!!f1!sIgE|0.35!0|kUA/l||N||F", "LAB1|PHDIA_Max_f1|0.35")]
    [InlineData("Pentra400", "O|1|LAB1||^^^GLU", "R|1|^^^GLU|5.5/1|mmol/l||N||F", "LAB1|Pentra400_GLU|5.5")]
    [InlineData("Phadia_Healdiance", "O|1|SPL|LAB1|^^^^U1", "R|1|^^^f1^sIgE|0.35^0|kU/l||N||F", "LAB1|Phadia_Healdiance_f1^U1|0.35")]
    public void Astm_StoresResults(string machineClass, string order, string result, string row) =>
        SerialIToP.AstmJob(machineClass, new[] { row }, "H|\\^&|||Analyser", "P|1||", order, result, "L|1|N");

    /// <summary>
    /// The first three classes' expected strings carry frame numbers. Phadia_Healdiance's do not,
    /// so its records may sit in any frame.
    /// </summary>
    [Theory]
    [InlineData("PHDIA", "Q|1|^ORD5||ALL", "f1", "2P|1|ORD5|ORD5\r", "3O|1|ORD5^N^01^5||^^^f1^sIgE^1|||")]
    [InlineData("PHDIA_Max", "Q|1|!ORD5||ALL", "f1", "2P|1|PID9|ORD5\r", "3O|1|ORD5||!!!f1|R|")]
    [InlineData("Pentra400", "Q|1|^ORD5||ALL", "GLU", "2P|1||ORD5||JOHN DOE||19641223||||||||||||||||||\r", "3O|1|ORD5||^^^GLU|||")]
    [InlineData("Phadia_Healdiance", "Q|1|^ORD5||ALL", "f1", "P|1|ORD5|ORD5\r", "O|1|ORD5||^^^f1^1|||")]
    public void Astm_AnswersOrderQuery(string machineClass, string query, string assay, string patient, string order)
    {
        // Booked under the default MACHINEID. PHDIA_Max's patient record is expected to carry PID9
        // and Pentra400's the name, both from the mac_data row.
        SerialIToP.Book(machineClass, "ORD5", new[] { assay });
        using (var run = new ProgramRun(machineClass, machineClass))
        {
            SerialIToP.Handshake(run, "H|\\^&|||Analyser", query, "L|1|N");
            string sent = SerialIToP.TakeOrder(run);
            Assert.Contains(patient, sent);
            Assert.Contains(order, sent);
            Assert.EndsWith(SerialIToP.EOT, sent);
        }
    }

    /// <summary>
    /// Each header is the whole first record of that class's answer, expected again after the first
    /// answer is refused.
    /// </summary>
    [Theory]
    [InlineData("LIASION2", "Q|1|ORD6||^^^ALL", "H|\\^&||||||||||||")]
    [InlineData("LIASION_bi", "Q|1|ORD6||^^^ALL", "H|\\^&|||Host|||||Liaison||P|1|")]
    [InlineData("PHDIA", "Q|1|^ORD6||ALL", "H|\\^&|||Host|||||||P|1|")]
    [InlineData("PHDIA_Max", "Q|1|!ORD6||ALL", "H|\\^&|||Host|||||||P|1|")]
    [InlineData("Pentra400", "Q|1|^ORD6||ALL", "H|\\^&|||GPP_100|||||||P|E1394-97|")]
    public void Astm_OrderAfterNakStartsAtHeader(string machineClass, string query, string header)
    {
        // Every class here is booked for TSH under MACHINEID equal to its class name.
        SerialIToP.Book(machineClass, "ORD6", new[] { "TSH" }, machineClass);
        using (var run = new ProgramRun(machineClass, machineClass))
        {
            SerialIToP.Handshake(run, "H|\\^&|||Analyser", query, "L|1|N");
            // First answer: ACK its ENQ, wait until frame 1 starts with "1H|", refuse it with NAK,
            // and wait for the EOT that closes the transfer.
            run.WaitReply(SerialIToP.ENQ);
            run.Send(SerialIToP.ACK);
            run.WaitReply("1H|");
            run.Send(SerialIToP.NAK);
            run.WaitReply(SerialIToP.EOT);
            // Marks where the second exchange starts, so ENQ, ETX and header text from the first
            // cannot satisfy the waits below.
            int before = run.Replies.Length;
            SerialIToP.Handshake(run, "H|\\^&|||Analyser", query, "L|1|N");
            ProgramRun.Until(() => run.Replies.Substring(before).Contains(SerialIToP.ENQ), 10000);
            run.Send(SerialIToP.ACK);
            ProgramRun.Until(() => run.Replies.Substring(before).Contains(SerialIToP.ETX), 5000);
            // After the repeated query, the answer must start again at frame 1 with the full
            // header record.
            Assert.Contains(SerialIToP.STX + "1" + header, run.Replies.Substring(before));
        }
    }

    [Fact]
    public void PCI20_StoresPositions()
    {
        using (var run = new ProgramRun("PCI20", "PCI20", "MachineParam=param.txt"))
        {
            // Expected values match "001234" after the '@', with its leading zeros dropped, and
            // "0075" after the space, giving 7.5. strIndex 2 and 9 point at them when positions
            // are counted from 1.
            System.IO.File.WriteAllText(System.IO.Path.Combine(run.Dir, "param.txt"),
                "Machine_Param:labno,strIndex:2,strLength:6,strDecimal:1,strMul:1\nMachine_Param:WBC,strIndex:9,strLength:4,strDecimal:10,strMul:1\n");
            run.Send("@001234 0075h&");
            Assert.Equal(new[] { "1234|PCI20_WBC|7.5" }, run.Observations(1).ToArray());
        }
    }
}

/// <summary>Haematology and microbiology reports of the Pentra, Phoenix and PSR kinds.</summary>
public class PentraPhoenixPsrTests
{
    /// <summary>
    /// Only the XL classes are expected to store the dashed RBC result as a row. The others store
    /// WBC alone.
    /// </summary>
    [Theory]
    [InlineData("Pentar_AbxMicro", false)]
    [InlineData("Pentra80", false)]
    [InlineData("Pentra80NRL", false)]
    [InlineData("PentraXL80", true)]
    [InlineData("PentraXLabx", true)]
    public void Pentra_StoresResults(string machineClass, bool keepsDashes) => SerialIToP.AstmJob(machineClass,
        new[] { "LAB1|" + machineClass + "_WBC|7.5", "LAB1|" + machineClass + "_RBC|----" }.Take(keepsDashes ? 2 : 1).ToArray(),
        "H|\\^&|||ABX", "P|1||", "O|1|LAB1||^^^CBC", "R|1|^^^WBC|7.5|10^3/uL||N||F||||20260105101010", "R|2|^^^RBC|----|10^6/uL||N||F", "L|1|N");

    /// <summary>
    /// Semicolon-separated fields in one line that starts with a quote. Both classes store 7.52 as
    /// 7.5, but 4.567 becomes 4.57 for PentraDx120 and 4.6 for PentraDF120. No ACK argument is
    /// passed to SerialJob.
    /// </summary>
    [Theory]
    [InlineData("PentraDx120", "4.57")]
    [InlineData("PentraDF120", "4.6")]
    public void PentraDx120_StoresFields(string machineClass, string second) => ProgramRun.SerialJob(machineClass,
        "\"" + "DX;1;2;3;LAB1;".PadRight(104, 'x') + ";7.52;4.567" + ";" + new string('0', 1596) + "\n",
        new[] { "LAB1|" + machineClass + "_1|7.5", "LAB1|" + machineClass + "_2|" + second });

    [Fact]
    public void PentraDx120_arch_StoresLines()
    {
        var lines = Enumerable.Range(0, 53).Select(i => "L      ").ToArray();
        lines[2] = "W 7.52 x"; lines[3] = "R 4.56 x"; lines[51] = "IDLAB1      x";
        ProgramRun.SerialJob("PentraDx120_arch", SerialIToP.STX + string.Join("\r", lines) + SerialIToP.ETX,
            new[] { "LAB1|PentraDx120_arch_1|7.5", "LAB1|PentraDx120_arch_2|4.6" });
    }

    /// <summary>
    /// The lab number is the first component of "LAB1^1^ENTAER", the param AM is the last part of
    /// the test ID, and the MIC is the middle of "I^&gt;=8^R" with "&gt;=" removed.
    /// </summary>
    [Fact]
    public void PHOENIX_100_StoresMic() => ProgramRun.SerialJob("PHOENIX_100",
        SerialIToP.Astm("H|\\^&|||BD", "P|1", "O1|LAB1^1^ENTAER||^^^MIC/ID|R", "R|1|^^^MIC^X^AM^|I^>=8^R|||||F", "L|1|N"),
        new[] { "LAB1|PHOENIX_100_AM|8" }, SerialIToP.ACK);

    [Theory]
    [InlineData("PSR_Daldadex")]
    [InlineData("PSR_Daldadex_new")]
    public void PSR_MapsThroughWindow(string machineClass)
    {
        // E opens every line and B comes before each value. Neither may appear in the stored
        // readings, and the patient ID 014234 keeps its leading zero.
        const string E = "\u001b!\0", B = "\u001b!";
        using (var run = new ProgramRun(machineClass, machineClass))
        {
            run.Send(E + "PATIENT ID: 014234\n" + E + "ANALYZE SAMPLE\n" + E + "Feb-17-17 10:06\n" + E + "Na = " + B + " 140.1" + E + " \n" + E + "K  = " + B + " 4.25" + E + " \n"
                + E + "iCa= " + B + " 1.20" + E + " \n" + E + "Cl = " + B + " 101.0" + E + " \n" + E + " \n");
            SerialIToP.SaveMap(run, null, 4);
            Assert.Equal(new[] { "Na|140.1", "K|4.25", "iCa|1.20", "Cl|101.0" }.Select(r => "014234|" + machineClass + "_" + r).ToArray(), run.Observations(4).ToArray());
        }
    }
}

/// <summary>Microbiology and strip readers.</summary>
public class MicrobiologyAndStripTests
{
    [Fact]
    public void PhoinexBD_StoresOrganismAndMic()
    {
        ProgramRun.Exec("delete from mac_observation_vitek where Machine_ID='PhoinexBD'");
        // The antibiotic table supplies the name Ampicillin for code AM, which is stored with the
        // MIC row.
        ProgramRun.Exec("delete from antibiotic where code='AM'");
        ProgramRun.Exec("insert into antibiotic(code,Name) values('AM','Ampicillin')");
        using (var run = new ProgramRun("PhoinexBD", "PhoinexBD"))
        {
            run.Send(SerialIToP.Astm("H|\\^&|||BD", "P|1", "O|1|LAB1^1^E.COLI", "R|1|^^^AST_MIC^123^AM|^>=32^R|||||F", "L|1|N"));
            // Two rows are expected: the organism as type 1 with an empty name and interpretation,
            // and the MIC as type 2 with the antibiotic's name and R.
            Assert.Equal(new[] { "LAB1|PhoinexBD_ORG|E.COLI|1||", "LAB1|AM|>=32|2|Ampicillin|R" }, SerialIToP.Vitek("PhoinexBD", 2));
        }
    }

    [Theory]
    [InlineData("")]
    [InlineData("\r\n")]
    public void MicroScan_StoresMic(string end)
    {
        ProgramRun.Exec("delete from mac_observation_vitek where Machine_ID='MicroScan'");
        using (var run = new ProgramRun("MicroScan", "MicroScan"))
        {
            // An R header line, then one line per two-character code. The test runs with and
            // without a CR LF before ETX.
            run.Send(SerialIToP.ENQ + SerialIToP.STX + "R,1,2,LAB1,4,5,6,7,8,9,10,11,URINE\r\nad\r\na1AM\r\na2Ampicillin\r\na3>=32\r\na4R\r\na5R" + end + SerialIToP.ETX + SerialIToP.EOT);
            // The stored name carries a leading "+". Contains is used because at least three rows
            // are stored for the machine.
            Assert.Contains("LAB1|AM|>=32|2|+Ampicillin|R", SerialIToP.Vitek("MicroScan", 3));
        }
    }

    /// <summary>
    /// Result lines are padded with spaces. "neg" becomes "Negative" and "30 umol/L" becomes 30.
    /// The report starts with STX but has no ETX, closing with five lines of 150 dashes, and no ACK
    /// argument is passed.
    /// </summary>
    [Fact]
    public void ProDocreader_old_StoresStrip() => ProgramRun.SerialJob("ProDocreader_old",
        SerialIToP.STX + "ProDoc\n\nNo. 12\nPatient: LAB1\n\n\n\n GLU neg        \n PRO 30 umol/L  \n" + string.Concat(Enumerable.Repeat(new string('-', 150) + "\n", 5)),
        new[] { "LAB1|ProDocreader_old_GLU|Negative", "LAB1|ProDocreader_old_PRO|30" });
}

/// <summary>Coulter LH 750/780 reports.</summary>
public class Lh750Tests
{
    [Theory]
    [InlineData("LH750", false)]
    [InlineData("LH750_New", false)]
    [InlineData("LH780", true)]
    public void Lh750_StoresNumberedReadings(string machineClass, bool keepsNrbc)
    {
        // Readings are numbered from 1 in report order: 10 CBC, then 5 or 6 counts (NRBC# only for
        // LH780), then 5 percents, so LH780 has 21 and the others 20. The value is the second
        // space token, for example "RBC 3.54 L" gives "3.54".
        var readings = SerialIToP.LhCbc.Concat(SerialIToP.LhCounts.Take(keepsNrbc ? 6 : 5)).Concat(SerialIToP.LhPercents.Take(5)).Select(l => l.Split(' ')[1]).ToArray();
        ProgramRun.SerialJob(machineClass, SerialIToP.Lh750("LAB751"), readings.Select((r, i) => "LAB751|" + machineClass + "_" + (i + 1) + "|" + r).ToArray());
    }

    /// <summary>
    /// LH750apollo names rows by the first token instead of numbering them. It stores all six
    /// percents but only five counts.
    /// </summary>
    [Theory]
    [InlineData(true)]
    // without the PCT line the tenth line from WBC is "G03", which has no space
    [InlineData(false)]
    public void LH750apollo_StoresNamedReadings(bool withPct) => ProgramRun.SerialJob("LH750apollo", withPct ? SerialIToP.Lh750("LAB751") : SerialIToP.Lh750("LAB751").Replace("\r\nPCT 0.285 R", ""),
        SerialIToP.LhCbc.Where(l => withPct || !l.StartsWith("PCT")).Concat(SerialIToP.LhCounts.Take(5)).Concat(SerialIToP.LhPercents).Select(l => "LAB751|LH750apollo_" + l.Split(' ')[0] + "|" + l.Split(' ')[1]).ToArray());
}
