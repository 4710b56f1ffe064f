/*
 * Drives the program under test over a serial link for many analyser interfaces, and checks that
 * readings end up as stored observation rows and that pending orders are sent back in the expected
 * records. The Astm helper plays the analyser's side of an ASTM exchange. Send opens with ENQ,
 * sends one checksummed frame per record and waits for an ACK after each. Receive acknowledges the
 * program's frames until its EOT, and Order seeds the four tables a pending test is read from.
 * Tests that seed rows do so before creating their ProgramRun, and all waits read the run's
 * growing Replies text, which holds every byte the program has sent.
 */
using System.Linq;
using Xunit;

/// <summary>The analyser's side of an ASTM serial session (ENQ, frames, EOT), and order seeds.</summary>
static class Astm
{
    /// <summary>
    /// ASTM low-level control characters: ENQ opens a session, ACK accepts a step, EOT closes the
    /// session, and STX and ETX bracket the text of one frame.
    /// </summary>
    public const string ENQ = "\u0005", ACK = "\u0006", EOT = "\u0004", STX = "\u0002", ETX = "\u0003";

    /// <summary>STX, frame number, text, ETX, checksum (number to ETX, mod 256), CR LF.</summary>
    public static string Frame(int n, string text)
    {
        // The checksum covers the frame number, the text and ETX but not STX. Example: Frame(1,
        // "A") gives a body "1A" + ETX with codes 49 + 65 + 3 = 117, which is checksum "75".
        string body = n + text + ETX;
        // Sums the character codes, keeps the low byte with mod 256, and writes it as two
        // uppercase hex digits, followed by the CR LF frame trailer.
        return STX + body + (body.Sum(c => c) % 256).ToString("X2") + "\r\n";
    }

    /// <summary>
    /// Counts ACKs over the whole reply history, so n must be the cumulative total wanted, not the
    /// number still to come. The bool that Until returns is not checked here.
    /// </summary>
    static void WaitAcks(ProgramRun run, int n) => ProgramRun.Until(() => run.Replies.Count(c => c == '\u0006') >= n, 5000);

    /// <summary>Sends the records (CR-separated) as an analyser does: ENQ, one acknowledged frame
    /// per record, EOT.</summary>
    public static void Send(ProgramRun run, string records)
    {
        // ACKs that are already in Replies are counted first, so a second session on the same run
        // waits for new ACKs instead of being satisfied by old ones.
        int acks = run.Replies.Count(c => c == '\u0006');
        run.Send(ENQ);
        // The program must accept the ENQ before the first frame goes out.
        WaitAcks(run, ++acks);
        // Frame numbers start at 1 and wrap modulo 8, so an eighth record would be numbered 0.
        int n = 1;
        // Each CR-separated record gets its own frame, with its CR put back, and every frame ends
        // in ETX.
        foreach (string r in records.Split('\r'))
        {
            run.Send(Frame(n++ % 8, r + "\r"));
            WaitAcks(run, ++acks);
        }
        // EOT is sent without waiting for an ACK; a program that answers a query then opens its
        // own session with ENQ.
        run.Send(EOT);
    }

    /// <summary>Waits for the program's ENQ and acknowledges each frame until its EOT; returns
    /// what it sent from the ENQ on.</summary>
    public static string Receive(ProgramRun run, int from = 0)
    {
        // Waits up to 15 s for the program's ENQ at or after position from, so a caller can skip
        // over earlier sessions in Replies.
        ProgramRun.Until(() => run.Replies.IndexOf(ENQ, from) >= 0, 15000);
        int at = run.Replies.IndexOf(ENQ, from);
        // The first ACK answers the ENQ and each later ACK answers one frame. The loop stops once
        // the text from the ENQ ends in EOT, or after 20 ACKs.
        for (int i = 0; i < 20 && !run.Replies.Substring(at).EndsWith(EOT); i++)
        {
            // The length is taken before the ACK so that the wait below needs new output and is
            // not satisfied by the previous frame's trailing LF.
            int len = run.Replies.Length;
            run.Send(ACK);
            // A frame ends in CR LF, so a trailing LF marks a complete frame, and EOT marks the
            // end of the session.
            ProgramRun.Until(() => run.Replies.Length > len && (run.Replies.EndsWith("\n") || run.Replies.EndsWith(EOT)), 5000);
        }
        // Returns everything from the ENQ on, including the EOT if it arrived before the loop gave
        // up.
        return run.Replies.Substring(at);
    }

    /// <summary>Asserts that every frame in the text carries the right checksum.</summary>
    public static void AssertChecksums(string sent)
    {
        // Matches STX, then the lazily taken text up to ETX or ETB with no STX inside, then two
        // checksum characters and CR LF. Group 1 is the same span that Frame sums, and text that
        // does not fit this shape is not checked.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(sent, "\u0002([^\u0002]*?[\u0003\u0017])(..)\r\n"))
            Assert.Equal((m.Groups[1].Value.Sum(c => c) % 256).ToString("X2"), m.Groups[2].Value);
    }

    /// <summary>One pending test of a barcode on a machine, as select_MachineOrder joins it.</summary>
    public static void Order(string machine, string labNo, string assay, string pname = "JOHN")
    {
        // For machine "Randox" and assay "GLU", lo is "Randox-GLU" and the parameter ID is
        // "Randox_GLU".
        string lo = machine + "-" + assay;
        // Old rows under the same keys are deleted first, so repeated runs leave one row per
        // table.
        ProgramRun.Exec("delete from mac_machinemaster where MACHINEID=@p0", machine);
        ProgramRun.Exec("delete from mac_machineparam where Machine_ParamID=@p0", machine + "_" + assay);
        ProgramRun.Exec("delete from mac_param_master where LabObservation_ID=@p0", lo);
        ProgramRun.Exec("delete from mac_data where LabObservation_ID=@p0", lo);
        // Chain read by the join: machine, then its parameter with the assay number, then the link
        // from observation to parameter, then the pending sample with its lab number and patient
        // name.
        ProgramRun.Exec("insert into mac_machinemaster(MACHINEID,MachineName) values(@p0,@p0)", machine);
        ProgramRun.Exec("insert into mac_machineparam(Machine_ParamID,MACHINEID,AssayNo) values(@p0,@p1,@p2)", machine + "_" + assay, machine, assay);
        ProgramRun.Exec("insert into mac_param_master(LabObservation_ID,Machine_ParamID) values(@p0,@p1)", lo, machine + "_" + assay);
        ProgramRun.Exec("insert into mac_data(LabNo,LabObservation_ID,PName) values(@p0,@p1,@p2)", labNo, lo, pname);
    }
}

/// <summary>ASTM serial interfaces of Randox and others: results stored, order queries answered.</summary>
public class RandoxTests
{
    /// <summary>
    /// Expected rows are comma-separated "LabNo|parameter|reading" strings. For AdviaCentura the
    /// sample "AC5512-2" is expected as lab number AC5512 with a trailing suffix field 2, with bare
    /// test names and values to two places (2.456 as 2.46, 1.234 as 1.23).
    /// </summary>
    [Theory]
    [InlineData("XP_tellevik", "H|\\^&\rP|1\rO|1|LAB1^1||^^^TSH\rR|1|^^^TSH^DOSE|2.5|uIU/mL\rL|1|N", "LAB1|XP_tellevik_TSH|2.5")]
    [InlineData("AdviaCentura", "H|\\^&\rP|1\rO|1|AC5512-2^1||^^^TSH\\^^^FT4|R||||||||||||||||||||F\rR|1|^^^TSH^DOSE|2.456|uIU/mL\rR|2|^^^FT4^DOSE|1.234|ng/dL\rL|1|N", "AC5512|TSH|2.46|2,AC5512|FT4|1.23|2")]
    [InlineData("Randox", "H|\\^&|||RX\rP|1|LAB1||^^|||M\rO|1|LAB1||^^^GLU\\^^^UREA|R||||||N\rR|1|GLU|5.4/x|mmol/l\rR|2|UREA|30|mg/dl\rL|1|N", "LAB1|Randox_GLU|5.4,LAB1|Randox_UREA|30")]
    [InlineData("RandoxDaldadex", "H|\\^&|||RX\rP|1|LAB1||^^|||M\rR|1|^^^GLU|5.4|mmol/l\rL|1|N", "LAB1|RandoxDaldadex_GLU|5.4")]
    [InlineData("RandoxDytona", "H|\\^&|||RX\rP|1|LAB1||^^|||M\rO|1|LAB1||^^^GLU\\^^^UREA|R||||||N\rR|1|^^^GLU|5.4|mmol/l\rR|2|^^^UREA|30|mg/dl\rL|1|N", "LAB1|RandoxDytona_GLU|5.4,LAB1|RandoxDytona_UREA|30")]
    [InlineData("RandoxImmolla", "H|\\^&|||RX\rP|1|LAB1||^^|||M\rR|1|^^^GLU|5.4|mmol/l\rL|1|N", "LAB1|RandoxImmolla_GLU|5.4")]
    [InlineData("RandoxMonaco", "H|\\^&|||RX\rP|1\rO|1|LAB1^2||^^^GLU\rR|1|^^^GLU|5.4|mmol/l\rL|1|N", "LAB1|RandoxMonaco_GLU|5.4")]
    public void StoresAstmResults(string machineClass, string records, string row)
    {
        using (var run = new ProgramRun(machineClass, machineClass))
        {
            // The whole session runs before any rows are awaited, and each record becomes one
            // acknowledged frame.
            Astm.Send(run, records);
            string[] rows = row.Split(',');
            // Observations waits for as many rows as are expected. The comparison keeps order, so
            // rows must be stored in record order.
            Assert.Equal(rows, run.Observations(rows.Length, suffix: ProgramRun.WithSuffix(rows)).ToArray());
        }
    }

    /// <summary>
    /// Each query is expected to be answered with an order record for the seeded GLU test. A
    /// leading STX "3" places it in frame 3; expectations that start with CR are matched anywhere
    /// in the reply instead.
    /// </summary>
    [Theory]
    [InlineData("AdviaCentura", "H|\\^&\rQ|1|^ORD1||^^^ALL\rL|1|N", "O|1|ORD1||^^^GLU| R | | | | | | | | | | | | | | | | | | | | O\r")]
    [InlineData("AdviaCentura", "H|\\^&\rQ|1|^ORD2-2||^^^ALL\rL|1|N", "O|1|ORD2-2||^^^GLU| R | | | | | | | | | | | | | | | | | | | | O\r")]
    [InlineData("XP_tellevik", "H|\\^&\rQ|1|^ORD1||^^^ALL\rL|1|N", "\rO|1|ORD1||^^^GLU^|R||")]
    [InlineData("Randox", "H|\\^&\rQ|1|ORD1||^^^ALL\rL|1|N", "O|1|ORD1||^^^GLU\r")]
    [InlineData("RandoxDaldadex", "H|\\^&\rQ|1|ORD1||^^^ALL\rL|1|N", "O|1|ORD1||^^^GLU\r")]
    [InlineData("RandoxDytona", "H|\\^&\rQ|1|ORD1||^^^ALL\rL|1|N", "O|1|ORD1||^^^GLU\r")]
    [InlineData("RandoxImmolla", "H|\\^&\rQ|1|ORD1||^^^ALL\rL|1|N", "O|1|ORD1||^^^GLU\r")]
    [InlineData("RandoxMonaco", "H|\\^&\rQ|1|ORD1||^^^ALL\rL|1|N", "O|1|ORD1||^^^GLU\r")]
    public void AnswersAstmQuery(string machineClass, string records, string orderRecord)
    {
        Astm.Order(machineClass, "ORD1", "GLU");
        // AdviaCentura also gets a second GLU parameter with Suffix 2 on the same observation,
        // plus a pending sample ORD2, so that the query "ORD2-2" is expected to find it.
        if (machineClass == "AdviaCentura")
        {
            ProgramRun.Exec("delete from mac_machineparam where Machine_ParamID='AdviaCentura_GLU2'");
            ProgramRun.Exec("insert into mac_machineparam(Machine_ParamID,MACHINEID,AssayNo,Suffix) values('AdviaCentura_GLU2','AdviaCentura','GLU','2')");
            ProgramRun.Exec("insert into mac_param_master(LabObservation_ID,Machine_ParamID) values('AdviaCentura-GLU','AdviaCentura_GLU2')");
            ProgramRun.Exec("insert into mac_data(LabNo,LabObservation_ID) values('ORD2','AdviaCentura-GLU')");
        }
        using (var run = new ProgramRun(machineClass, machineClass))
        {
            Astm.Send(run, records);
            string sent = Astm.Receive(run);
            // Expectations that start with CR are searched for as given; the others are prefixed
            // with STX and frame number 3.
            Assert.Contains(orderRecord.StartsWith("\r") ? orderRecord : Astm.STX + "3" + orderRecord, sent);
            // Every frame the program sends must carry a correct checksum, and the session must
            // close with EOT.
            Astm.AssertChecksums(sent);
            Assert.EndsWith(Astm.EOT, sent);
        }
    }
}

/// <summary>Printed reports from RADEANCE to SWELAB: the readings of each report stored.</summary>
public class St200ToRadeanceReportTests
{
    /// <summary>
    /// GLUCOSE is expected as parameter GLU with the reading kept as printed, trailing zero
    /// included (98.50).
    /// </summary>
    const string Radeance = "\0RADEANCE\r\nCalibrated\r\n--\r\n--\r\n1) GLUCOSE\r\nPATIENT ID: LAB1\r\nCONC.: 98.50 mg/dl\r\n\r\n\r\n\r\n";

    /// <summary>
    /// Header shared by both Ex printouts. The caret after 46.5 is a range flag printed by the
    /// analyser, and the expected reading drops it.
    /// </summary>
    const string RapidLabExHead = "--- Siemens Diagnostics  348 ---\r\nBlood Gas Report\r\n348-B738  09:37    20 Dec 2016\r\nSample No.   3644      Syringe\r\nOperator ID    \r\nPatient  ID    18904\r\n\r\n"
        + "Measured      37 'C\r\n  pH          7.373      \r\n  pCO2        46.5^   mmHg\r\n^ ,v  = outside ref. range\r\n\r\nReference Ranges\r\n  pCO2         32.0 -  45.0\r\n\r\n";
    /// <summary>
    /// pO2(a/A)(T) has no unit and is still expected as a row with 0.85.
    /// </summary>
    const string RapidLabEx = RapidLabExHead + "Calculated Data\r\n  HCO3act      26.4    mmol/L\r\n  pO2(a/A)(T)      0.85\r\n\r\n\r\n\n\n\n";
    // a calculated row printed with no value, and the printout's closing line of dashes
    const string RapidLabExNoValue = RapidLabExHead + "Calculated Data\r\n  HCO3act      26.4    mmol/L\r\n  pO2/FIO2\r\n\r\n\r\n--------------------------------\r\n\r\n\n\n\n";
    /// <summary>
    /// Shorter header without the "Operator ID" and reference-range legend lines, with an extra Na+
    /// reading after blank lines.
    /// </summary>
    const string RapidLabHead = "--- Siemens 348\r\nBlood Gas\r\n20 Dec 2016\r\nSample 3644\r\nOperator\r\nPatient  ID 123\r\n\r\nMeasured 37 C\r\n\r\n"
        + "  pH          7.373\r\n  pCO2        46.5^   mmHg\r\n\r\n\r\n  Na+          137    mmol/L\r\n\r\nReference Ranges\r\n  pCO2         32.0 -  45.0\r\n\r\n\r\n\r\n\r\n";
    /// <summary>
    /// Both RapidLab and RapidLabLevel are expected to give the same four rows.
    /// </summary>
    const string RapidLab = RapidLabHead + "Calculated Data\r\n  HCO3act      26.4    mmol/L\r\n\r\n\r\n\r\n\r\n\r\n\n\n\n";
    // a "Level" line after line 9
    const string RapidLabLevel = RapidLabHead + "Calculated Data\r\n  HCO3act      26.4    mmol/L\r\nLevel 2\r\n\r\n\r\n\r\n\r\n\n\n\n";

    /// <summary>
    /// Each line starts with ESC and NUL; twelve dashed separator lines come before the patient
    /// line, and the last two lines hold no readings.
    /// </summary>
    static readonly string St200 = "\u001b\0Sample test: 27\n\u001b\0Date  time: 2017-12-14 11:05:49\n" + string.Concat(Enumerable.Repeat("\u001b\0 - - - - - - - - - - - - - - \n", 12))
        + "\u001b\0Patient ID : LAB1\n\u001b\0Na  = 143.4 mmol/L \n\u001b\0K   = 4.12  mmol/L \n\u001b\0Cl  = 99.2  mmol/L \n\u001b\0 _ _ _ _ _ _ _ \n\u001b\0 \n";

    [Theory]
    [InlineData("ST200PRO")]
    [InlineData("ST200PRO_2")]
    [InlineData("ST200PRO_Beng")]
    public void StoresSt200Printout(string machineClass)
    {
        // Every variant is expected to store Na, K and Cl under its own machine prefix, in printed
        // order.
        ProgramRun.SerialJob(machineClass, St200, new[] { "LAB1|" + machineClass + "_Na|143.4", "LAB1|" + machineClass + "_K|4.12", "LAB1|" + machineClass + "_Cl|99.2" });
    }

    [Fact]
    public void SWELAB_StoresHl7Result()
    {
        // The HL7 message is wrapped in the minimal-LLP VT start byte and the FS CR end bytes.
        // Only OBX reading 7.5 for WBC is expected, keyed by the OBR field LAB1.
        ProgramRun.SerialJob("SWELAB", "\u000bMSH|^~\\&|SWELAB|||||20240101||ORU^R01|1|P|2.3.1\rPID|1||P1\rOBR|1||7|LAB1\rOBX|1|NM|WBC||7.5|10^9/L\r\u001c\r",
            new[] { "LAB1|SWELAB_WBC|7.5" }, "\u0006");
    }

    [Theory]
    [InlineData("RapidLab348Ex", RapidLabEx, "18904|RapidLab348Ex_pH|7.373,18904|RapidLab348Ex_pCO2|46.5,18904|RapidLab348Ex_HCO3act|26.4,18904|RapidLab348Ex_pO2(a/A)(T)|0.85")]
    [InlineData("RapidLab348Ex", RapidLabExNoValue, "18904|RapidLab348Ex_pH|7.373,18904|RapidLab348Ex_pCO2|46.5,18904|RapidLab348Ex_HCO3act|26.4")]
    [InlineData("RapidLab_348", RapidLab, "123|RapidLab_348_pH|7.373,123|RapidLab_348_pCO2|46.5,123|RapidLab_348_Na+|137,123|RapidLab_348_HCO3act|26.4")]
    [InlineData("RapidLab_348", RapidLabLevel, "123|RapidLab_348_pH|7.373,123|RapidLab_348_pCO2|46.5,123|RapidLab_348_Na+|137,123|RapidLab_348_HCO3act|26.4")]
    [InlineData("RapidLab_348_his", RapidLab, "123|RapidLab_348_his_pH|7.373,123|RapidLab_348_his_pCO2|46.5,123|RapidLab_348_his_Na+|137,123|RapidLab_348_his_HCO3act|26.4")]
    [InlineData("RapidLab_348_his", RapidLabLevel, "123|RapidLab_348_his_pH|7.373,123|RapidLab_348_his_pCO2|46.5,123|RapidLab_348_his_Na+|137,123|RapidLab_348_his_HCO3act|26.4")]
    [InlineData("RADEANCE", Radeance, "LAB1|RADEANCE_GLU|98.50")]
    [InlineData("RADEANCEarogya", Radeance, "LAB1|RADEANCEarogya_GLU|98.50")]
    public void StoresReport(string machineClass, string report, string rows)
    {
        // The same printout is run against several machine classes, and each must give the listed
        // rows in order.
        ProgramRun.SerialJob(machineClass, report, rows.Split(','));
    }
}

/// <summary>ASTM serial interfaces of Vitros and others: results stored, order queries answered.</summary>
public class VitrosAstmTests
{
    /// <summary>
    /// Vitros test codes look like "1.0+GLU+1.0", and the stored parameter is only the middle part,
    /// GLU.
    /// </summary>
    const string VitrosResult = "H|\\^&|||VITROS\rP|1\rO|1|LAB1^1||^^^1.0+GLU+1.0\rR|1|^^^1.0+GLU+1.0|98|mg/dL||N^mg/dL||F||||20240101120000\rL|1|N";
    public const string VitrosQuery = "H|\\^&|||VITROS\rQ|1|^ORD1||^^^ALL\rL|1|N";

    [Theory]
    [InlineData("Vitros5600_RALLEVIO", VitrosResult, "LAB1|Vitros5600_RALLEVIO_GLU|98")]
    [InlineData("Vitros5600_met", VitrosResult, "LAB1|Vitros5600_met_GLU|98")]
    [InlineData("Vitros5600_met", "H|\\^&|||VITROS\rP|1\rO|1|LAB1^1||^^^1.0+NA+1.0\rR|1|^^^1.0+NA+1.0|138.6|mmol/L||N||F\rL|1|N", "LAB1|Vitros5600_met_NA|138.6")]
    [InlineData("VitrosFusion", VitrosResult, "LAB1|VitrosFusion_GLU|98")]
    [InlineData("VITROS4600NRL", VitrosResult, "LAB1|VITROS4600NRL_GLU|98")]
    [InlineData("VersaCell_New", "H|\\^&\rP|1\rO|1|LAB1|1^2|^^^CRP\rR|1||^^1^CRP^CRP|7.12|mg/dL||||F\rL|1|N", "LAB1|VersaCell_New_CRP|7.12")]
    [InlineData("Vasmetic80", "H|\\^&\rP|1\rO|1|LAB1|1^2|^^^^ESR\rR|1|^^^^ESR|12|mm/h||N\rL|1|N", "LAB1|Vasmetic80_ESR|12")]
    [InlineData("STAT_Compact", "H|\\^&\rP|1\rO|1|LAB1|0^1^2|^^^GLU^\rR|1|^^^GLU|5.4|mmol/l\rL|1|N", "LAB1|STAT_Compact_GLU|5.4")]
    public void StoresAstmResults(string machineClass, string records, string row)
    {
        // Each case expects exactly one stored row.
        using (var run = new ProgramRun(machineClass, machineClass))
        {
            Astm.Send(run, records);
            Assert.Equal(new[] { row }, run.Observations(1).ToArray());
        }
    }

    /// <summary>
    /// The Vitros replies must echo the full "1.0+GLU+1.0" code. STAT_Compact is expected to send
    /// the sample ID padded with 18 spaces to 22 characters, with the container field
    /// "0^1^2^^S1^SC".
    /// </summary>
    [Theory]
    [InlineData("Vitros5600_RALLEVIO", VitrosQuery, "\u00023O|1|ORD1||^^^1.0+GLU+1.0|R||")]
    [InlineData("Vitros5600_met", VitrosQuery, "\u00023O|1|ORD1||^^^1.0+GLU+1.0|R||")]
    [InlineData("VitrosFusion", VitrosQuery, "\u00023O|1|ORD1||^^^1.0+GLU+1.0|R||")]
    [InlineData("VITROS4600NRL", VitrosQuery, "\u00023O|1|ORD1||^^^1.0+GLU+1.0|R||")]
    [InlineData("VersaCell_New", "H|\\^&\rQ|1|^ORD1||^^^ALL\rL|1|N", "\u00023O|1|ORD1||^^^GLU|R|")]
    [InlineData("STAT_Compact", "H|\\^&\rQ|1|^^ORD1^^1^2||^^^ALL\rL|1|N", "\rO|1|                  ORD1|0^1^2^^S1^SC|^^^GLU^|R||")]
    // the sample type follows the sample number's letters: AF is 7, CSF is 2
    [InlineData("Vitros5600_RALLEVIO", "H|\\^&|||VITROS\rQ|1|^ORD1AF||^^^ALL\rL|1|N", "||||N||||7||", "ORD1AF")]
    [InlineData("Vitros5600_RALLEVIO", "H|\\^&|||VITROS\rQ|1|^ORD1CSF||^^^ALL\rL|1|N", "||||N||||2||", "ORD1CSF")]
    public void AnswersAstmQuery(string machineClass, string records, string orderRecord, string labNo = "ORD1")
    {
        // labNo defaults to ORD1 and is set only by the sample-type cases, so the seeded sample
        // matches the queried ID.
        Astm.Order(machineClass, labNo, "GLU");
        using (var run = new ProgramRun(machineClass, machineClass))
        {
            Astm.Send(run, records);
            string sent = Astm.Receive(run);
            // Only the expected fragment is searched for, so fields around it are not checked.
            Assert.Contains(orderRecord, sent);
            // No frame is numbered 5, so the whole reply fits in frames 1 to 4.
            Assert.DoesNotContain(Astm.STX + "5", sent);
            Astm.AssertChecksums(sent);
        }
    }
}

/// <summary>Printed and line reports from SamsungLABGEOHC10 to Sysaro_Vitros250: the readings of each stored.</summary>
public class SamsungToSysaroTests
{
    [Theory]
    [InlineData(29)]
    [InlineData(2)] // a frame of fewer than 41 lines
    public void SamsungLABGEOHC10_StoresReport(int blankLines)
    {
        // The report is framed by SOH and EOT. The 29- and 2-line cases vary the gap between the
        // sample ID and the table, and both must give the same three rows, with the H flag kept
        // out of the RBC value.
        string report = "\u0001LABGEO HC10\n\n\n\n\n\n\nSample ID:\tLAB1\n" + string.Concat(Enumerable.Repeat("\n", blankLines)) + "Param\tFlag\tValue\nWBC\t\t7.5\nRBC\tH\t4.8\nHGB\t\t14.2\n\u0004";
        ProgramRun.SerialJob("SamsungLABGEOHC10", report, new[] { "LAB1|SamsungLABGEOHC10_WBC|7.5", "LAB1|SamsungLABGEOHC10_RBC|4.8", "LAB1|SamsungLABGEOHC10_HGB|14.2" }, "\u0006");
    }

    [Theory]
    [InlineData("@LAB001 *123 0456&", "LAB001|SefiBio_GLU|12.3,LAB001|SefiBio_UREA|456")]
    [InlineData("@LAB001 ---- 0456&", "LAB001|SefiBio_UREA|456")] // a field that is no number
    public void SefiBio_StoresFixedPositions(string message, string rows)
    {
        // The fixed-position reader takes its layout from MachineParam.txt in the run's directory,
        // written before any data is sent.
        using (var run = new ProgramRun("SefiBio", "SefiBio"))
        {
            // Each line gives a parameter with its start index, length, decimal divisor and
            // multiplier. With the first message, index 1, length 6 gives LAB001; index 8, length
            // 4 gives "*123", expected as 12.3 with divisor 10; index 13, length 4 gives "0456",
            // expected as 456.
            System.IO.File.WriteAllText(System.IO.Path.Combine(run.Dir, "MachineParam.txt"),
                "Machine_Param:labno,strIndex:1,strLength:6,strDecimal:1,strMul:1\nMachine_Param:GLU,strIndex:8,strLength:4,strDecimal:10,strMul:1\nMachine_Param:UREA,strIndex:13,strLength:4,strDecimal:1,strMul:1\n");
            run.Send(message);
            // With "----" in the GLU field, only the UREA row may appear.
            Assert.Equal(rows.Split(','), run.Observations(rows.Split(',').Length).ToArray());
        }
    }

    [Theory]
    [InlineData("")]
    [InlineData("5001 URIC a b c d e f g h i j k l 5.1\r\n")] // a line whose lab number starts with a digit the reader does not take
    public void Spectralab_StoresThroughMapWindow(string before)
    {
        using (var run = new ProgramRun("Spectralab", "Spectralab"))
        {
            // The earlier line is sent a second ahead and must not produce a row of its own.
            if (before != "") { run.Send(before); System.Threading.Thread.Sleep(1000); }
            run.Send("1001 URIC a b c d e f g h i j k l 6.2\r\n");
            // SaveMapBarcode is called with null after the line is sent, and only the 1001 row is
            // expected afterwards.
            run.SaveMapBarcode(null);
            Assert.Equal(new[] { "1001|Spectralab_URIC|6.2" }, run.Observations(1).ToArray());
        }
    }

    /// <summary>
    /// SPT is expected as PT and S1001 as lab number 1001, with the reading kept as printed (12.30
    /// and 9.8).
    /// </summary>
    [Theory]
    [InlineData("Stago", "\u0002H01 H02 H03 H04 H05 H06 SPT H07 H08 H09 S1001 N 12.30 sec\u0003\0", "1001|Stago_PT|12.30")]
    [InlineData("Stago", "\u0002H01 H02 H03 H04 H05 H06 SPT H07 H08 H09 S1001 N 9.8 sec\u0003\0", "1001|Stago_PT|9.8")]
    [InlineData("Star_Fax_3300", "0,1,2,3,4,2.35 uUI/ml,6,LAB1,12)TSH\r\n", "LAB1|Star_Fax_3300_TSH|2.35")]
    public void StoresLine(string machineClass, string message, string row)
    {
        ProgramRun.SerialJob(machineClass, message, new[] { row }, "\u0006");
    }

    [Fact]
    public void Sysaro_Vitros250_StoresEciResult()
    {
        // Fixed-width payload: 16 zeros, LAB1 padded to 19 characters, 14 zeros, then the results.
        // ".5" is expected to be stored as 0.5.
        string payload = "0000000000000000" + "LAB1".PadRight(19) + "00000000000000" + "A 12.5   }B .5     }]";
        // The payload is wrapped in the given start and end bytes, and the two results are
        // expected as parameters 65 and 66.
        ProgramRun.SerialJob("Sysaro_Vitros250", "\u0001?0D" + payload + "X\r", new[] { "LAB1|Sysaro_Vitros250_65|12.5", "LAB1|Sysaro_Vitros250_66|0.5" }, "\u0001#0Y");
    }
}

/// <summary>ASTM serial interfaces from Selectra_Bach to Spaplus_batchHCG: results, queries and batch orders.</summary>
public class SelectraAndSpaplusTests
{
    [Theory]
    [InlineData("Selectra_Bach", "H|\\^&\rP|1\rO|1|LAB1|1^2|^^^GLU\rR|1|^^^GLU|5.4|mg/dl||N||F\rL|1|N", "LAB1|Selectra_Bach_GLU|5.4")]
    [InlineData("Spaplus_batchHCG", "H|\\^&\rP|1\rO|1|LAB1|1^2|^^^^HCG\rR|1|^^^^HCG|25.4|mIU/ml||N||F\rL|1|N", "LAB1|Spaplus_batchHCG_HCG|25.4")]
    public void StoresAstmResults(string machineClass, string records, string row)
    {
        // Both machines are expected to store one row, with test names taken from the third and
        // the fourth component of the test field.
        using (var run = new ProgramRun(machineClass, machineClass))
        {
            Astm.Send(run, records);
            Assert.Equal(new[] { row }, run.Observations(1).ToArray());
        }
    }

    [Fact]
    public void Selectra_Bach_AnswersQuery()
    {
        Astm.Order("Selectra_Bach", "ORD1", "GLU");
        using (var run = new ProgramRun("Selectra_Bach", "Selectra_Bach"))
        {
            Astm.Send(run, "H|\\^&\rQ|1|^ORD1||^^^ALL\rL|1|N");
            string sent = Astm.Receive(run);
            // The order record may sit anywhere after a CR inside the reply frames.
            Assert.Contains("\rO|1|ORD1||^^^GLU|R|", sent);
            Astm.AssertChecksums(sent);
        }
    }

    [Fact]
    public void Spaplus_batchHCG_SendsBatchOrder()
    {
        // Clears any earlier batch rows for this machine so that only LAB9 is pending.
        ProgramRun.Exec("delete from mac_batch_list where Machine_ID='Spaplus_batchHCG'");
        ProgramRun.Exec("insert into mac_batch_list(Machine_ID,LabNo,MacNo,Machine_Param) values('Spaplus_batchHCG','LAB9','B9','HCG')");
        // SyncInterval=1000 is passed as an extra setting, and the order is expected without any
        // query being sent.
        using (var run = new ProgramRun("Spaplus_batchHCG", "Spaplus_batchHCG", "SyncInterval=1000"))
        {
            string sent = Astm.Receive(run);
            // The order must carry the MacNo B9 as the specimen ID rather than the lab number
            // LAB9, as one complete frame numbered 3 and closed by ETX.
            Assert.Contains(Astm.STX + "3O|1|B9|^1^4|^^^HCG|R||||||N||||Serum||||||||||O\r" + Astm.ETX, sent);
            Astm.AssertChecksums(sent);
            // After sending, the program must mark the batch row as sent within 5 s.
            Assert.True(ProgramRun.Until(() => ProgramRun.Query("select IsSent from mac_batch_list where MacNo='B9'").Rows[0][0].ToString() == "1", 5000));
        }
    }
}

/// <summary>Urine strip and ESR/HbA1c line reports: the readings of each stored.</summary>
public class UrineStripAndEsrTests
{
    [Fact]
    public void URIT_StoresStripReport()
    {
        // A "-" reading is expected as Negative for most tests, but BLD and VC keep "-". UBG keeps
        // only its number.
        string report = "\u0002ID: 1001\r\nNO.0012\r\n2024-01-01 10:00\r\n\r\n LEU -\r\n NIT -\r\n UBG 3.2 umol/L\r\n BIL -\r\n BLD -\r\n KET -\r\n GLU -\r\n SG  1.020\r\n PH  6.0\r\n VC  -\r\n\u0003";
        ProgramRun.SerialJob("URIT", report, new[] { "1001|URIT_LEU|Negative", "1001|URIT_NIT|Negative", "1001|URIT_UBG|3.2", "1001|URIT_BIL|Negative", "1001|URIT_BLD|-",
            "1001|URIT_KET|Negative", "1001|URIT_GLU|Negative", "1001|URIT_SG|1.020", "1001|URIT_PH|6.0", "1001|URIT_VC|-" }, "\u0006");
    }

    /// <summary>
    /// Each dialect maps its strip words differently: "ne" becomes Negative and "small" becomes 1+
    /// for URIT500B, URITRuby keeps NEG and +1, and UroErba expands NEG and NORM.
    /// </summary>
    [Theory]
    [InlineData("URIT500B", "\u0002URIT-500B\r\nID: 1001\r\nDate\r\nTime\r\n LEU   ne      \r\n UBG 3.2 umol/L\r\n GLU   small   \r\n SG    1.020   \r\n\u0003",
        "1001|URIT500B_LEU|Negative,1001|URIT500B_UBG|3.2,1001|URIT500B_GLU|1+,1001|URIT500B_SG|1.020")]
    [InlineData("URITRuby", "\u0002\r\nNO.001\r\nID:1001\r\n2024-01-01\r\n10:00\r\n-----\r\n*LEU      NEG   Leu/uL\r\n GLU      +1    mmol/L\r\n SG       1.020   \r\n\r\n\u0003",
        "1001|URITRuby_LEU|NEG,1001|URITRuby_GLU|+1,1001|URITRuby_SG|1.020")]
    [InlineData("UroErba", "\u0002\r\nNO.001\r\nID:1001\r\n2024-01-01\r\n10:00\r\n-----\r\n*LEU  NEG  Leu/uL\r\n GLU  NORM mg/dL\r\n SG   1.020      \r\n\u0003",
        "1001|UroErba_LEU|NEGATIVE,1001|UroErba_GLU|NORMAL,1001|UroErba_SG|1.020")]
    // test names with the letter R keep it
    [InlineData("URIT", "\u0002ID: 1002\r\nNO.0013\r\n2024-01-01 10:00\r\n\r\n URO 3.2 umol/L\r\n PRO -\r\n ERY -\r\n LEU -\r\n NIT -\r\n BIL -\r\n KET -\r\n GLU -\r\n SG  1.020\r\n PH  6.0\r\n\u0003",
        "1002|URIT_URO|3.2,1002|URIT_PRO|Negative,1002|URIT_ERY|Negative,1002|URIT_LEU|Negative,1002|URIT_NIT|-,1002|URIT_BIL|Negative,1002|URIT_KET|Negative,1002|URIT_GLU|Negative,1002|URIT_SG|1.020,1002|URIT_PH|6.0")]
    // a blank line among the results
    [InlineData("UroErba", "\u0002\r\nNO.002\r\nID:1002\r\n2024-01-01\r\n10:00\r\n-----\r\n*LEU  NEG  Leu/uL\r\n\r\n GLU  NORM mg/dL\r\n SG   1.020      \r\n\u0003",
        "1002|UroErba_LEU|NEGATIVE,1002|UroErba_GLU|NORMAL,1002|UroErba_SG|1.020")]
    [InlineData("Uro720Pune", "~240101\r\nID(1001)\r\nLEU    -\r\nGLU    norm mg/dl\r\nPRO    +\r\npH     6.0\r\nS.G    1.020\r\nOP1 LOT\r\n~\r\n",
        "1001|Uro720Pune_LEU|NEGATIVE,1001|Uro720Pune_GLU|NORMAL,1001|Uro720Pune_PRO|POSITIVE +,1001|Uro720Pune_pH|6.0,1001|Uro720Pune_S.G|1.020")]
    [InlineData("Vasmetic80Max", "N=1001_________    12\n", "1001|Vasmetic80Max_ESR|12")]
    [InlineData("Vasmetic_Evmeria", "ID = 1001.........  6.50\r", "1001|Vasmetic_Evmeria_A1c|6.50")]
    [InlineData("Vasmetic_Evmeria1", "ID = 1001.........  6.50\r", "1001|Vasmetic_Evmeria1_A1c|6.50")]
    [InlineData("VectorVa5", "\u0001VA5\r\n\r\n\r\n\r\n\r\n\r\n\r\n\r\n\r\nSample ID: 1001\r\n\r\n\r\n\r\n\r\n\r\n\r\n\r\n\r\nParam\tFlag\tValue\r\nWBC\t\t7.5\r\nRBC\tH\t4.8\r\nHGB\t\t14.2\r\n"
        + "Differential\r\n-\t\t\r\n-\t\t\r\n-\t\t\r\n-\t\t\r\n-\t\t\r\n-\t\t\r\n-\t\t\r\n-\t\t\r\n-\t\t\r\n-\t\t\r\n-\t\t\r\n-\t\t\r\n-\t\t\r\n-\t\t\r\n-\t\t\r\n-\t\t\r\n-\t\t\r\n-\t\t\r\n-\t\t\r\n-\t\t\r\n\u0004",
        "1001|VectorVa5_WBC|7.5,1001|VectorVa5_RBC|4.8,1001|VectorVa5_HGB|14.2")]
    public void StoresReport(string machineClass, string report, string rows)
    {
        // The report is sent whole, and the rows must come back in printed order.
        ProgramRun.SerialJob(machineClass, report, rows.Split(','));
    }

    [Fact]
    public void Vasmetic_20_daldadex_StoresEachLine()
    {
        using (var run = new ProgramRun("Vasmetic_20_daldadex", "Vasmetic_20_daldadex"))
        {
            // The first row is awaited before the second line is sent, so each line is stored as
            // its own result.
            run.Send("ID = 1001_________ 6.5\r");
            run.Observations(1);
            run.Send("ID = 1002_________ 7.1\r");
            // The expected parameter is A1c without the machine prefix.
            Assert.Equal(new[] { "1001|A1c|6.5", "1002|A1c|7.1" }, run.Observations(2).ToArray());
        }
    }
}

/// <summary>Haematology reports (Velrara_BS) and Vitros ECI results.</summary>
public class CelltexAndVitrosEciTests
{
    /// <summary>
    /// STX, 17 filler lines, lab number 1001, three readings, 26 blank lines and ETX.
    /// </summary>
    static readonly string Celltex = "\u0002" + string.Concat(Enumerable.Repeat("--\r\n", 17)) + "1001\r\n7.5 L\r\n4.8\r\n14.2H\r\n" + string.Concat(Enumerable.Repeat("\r\n", 26)) + "\u0003";

    [Theory]
    [InlineData("Velrara_BS.CELLTEX", "7.5")]
    [InlineData("Velrara_BS.celltex_wellness", "7.5")]
    public void StoresCelltexReport(string machineClass, string first)
    {
        // Dots in the class name become underscores in the expected parameter prefix.
        string m = machineClass.Replace('.', '_');
        // "7.5 L" is expected as 7.5. The H flag on 14.2 is kept except by the wellness variant.
        ProgramRun.SerialJob(machineClass, Celltex, new[] { "1001|" + m + "_18|" + first, "1001|" + m + "_19|4.8", "1001|" + m + "_20|" + (m.EndsWith("wellness") ? "14.2" : "14.2H") }, "\u0006");
    }

    [Fact]
    public void Celltek_StoresReport()
    {
        // Twenty-two tab-separated rows, P1 to P22, each with its own number as the reading.
        var rows = Enumerable.Range(1, 22);
        string report = "\u0001CELLTEK\r\n" + string.Concat(Enumerable.Repeat("--\r\n", 7)) + "Patient ID: 1001\r\n" + string.Concat(Enumerable.Repeat("--\r\n", 12))
            + string.Concat(rows.Select(n => "P" + n + "\t\t" + n + "\r\n")) + "\u0004";
        ProgramRun.SerialJob("Velrara_BS.celltek", report, rows.Select(n => "1001|Velrara_BS_celltek_P" + n + "|" + n).ToArray());
    }

    /// <summary>
    /// 67 digit characters for the CelleniumNEW frame.
    /// </summary>
    const string Digits = "1234567890123456789012345678901234567890123456789012345678901234567";
    /// <summary>
    /// 57 digit characters that follow the first fields of the Cellenium frame.
    /// </summary>
    const string Digits10 = "123456789012345678901234567890123456789012345678901234567";

    /// <summary>
    /// Readings are cut from fixed positions with implied decimals. In the NEW frame "1234" at
    /// position 0 is expected as 12.34 and "5678" at 4 as 56.78, and the Cellenium "****" field is
    /// kept as printed.
    /// </summary>
    [Theory]
    [InlineData("Velrara_BS.Cellenium", "XXXXXXXXXXXXX00001001YYYYYYYYYYYYY1234****90" + Digits10, "1001",
        "1|123400,2|****,3|901.2,4|345.6,5|78.9,6|1.2,7|34.5,8|6.78,9|90.1,10|234.5,11|678.9,12|12.3,13|45.6,14|78.9,15|1.23,16|45.6,17|78.9,18|0.012,19|345")]
    [InlineData("Velrara_BS.CelleniumNEW", "XLAB01001YYYYYYYYYYYYYY" + Digits, "LAB01001",
        "0|12.34,4|56.78,8|90.12,12|34.5,15|67.8,18|90.1,21|23.4,24|5.67,27|89,30|123.4,34|567.8,38|901.2,42|34.5,45|67.8,48|9012,52|34.5,55|67.8,58|0.901,61|234")]
    public void StoresCelleniumFrame(string machineClass, string frame, string labNo, string readings)
    {
        string m = machineClass.Replace('.', '_');
        ProgramRun.SerialJob(machineClass, "\u0002" + frame + "\u001a", readings.Split(',').Select(r => labNo + "|" + m + "_" + r).ToArray());
    }

    [Theory]
    [InlineData("BectonDicinson", "H|\\^&\rQ|1|^ORD1||^^^ALL\rL|1|N")]
    [InlineData("Randox", "H|\\^&\rQ|1|ORD1||^^^ALL\rL|1|N")]
    [InlineData("RandoxDaldadex", "H|\\^&\rQ|1|ORD1||^^^ALL\rL|1|N")]
    [InlineData("Vitros5600_RALLEVIO", VitrosAstmTests.VitrosQuery)]
    [InlineData("Vitros5600_met", VitrosAstmTests.VitrosQuery)]
    [InlineData("VitrosFusion", VitrosAstmTests.VitrosQuery)]
    [InlineData("VITROS4600NRL", VitrosAstmTests.VitrosQuery)]
    [InlineData("VersaCell_New", "H|\\^&\rQ|1|^ORD1||^^^ALL\rL|1|N")]
    [InlineData("Vitros4600", VitrosAstmTests.VitrosQuery)]
    [InlineData("Vitros5600", VitrosAstmTests.VitrosQuery)]
    [InlineData("Vitros_astm", VitrosAstmTests.VitrosQuery)]
    [InlineData("Vitros5600_Hod", VitrosAstmTests.VitrosQuery)]
    [InlineData("Vitros5600_sample", VitrosAstmTests.VitrosQuery)]
    [InlineData("Vitros3600_Max", VitrosAstmTests.VitrosQuery)]
    [InlineData("imulite2000", "H|\\^&\rQ|1|^ORD1||^^^ALL\rL|1|N")]
    [InlineData("Access2_Max", "H|\\^&\rQ|1|^ORD1||^^^ALL\rL|1|N")]
    [InlineData("BIOLIS50i", "H|\\^&\rQ|1|^ORD1||^^^ALL||||||||O\rL|1|N")]
    [InlineData("Cobase411", "H|\\^&\rQ|1|^ORD1^50001^0^2||ALL||||||||O\rL|1|N")]
    [InlineData("XN1000_Bi", "H|\\^&\rQ|1|2^1^ORD1^B||||20170327160040\rL|1|N")]
    [InlineData("BACTALERT", "H|\\^&\rQ|1|ORD1||^^^ALL||||||||O\rL|1|N")]
    public void RestartsOrderAfterNak(string machineClass, string query)
    {
        Astm.Order(machineClass, "ORD1", "GLU");
        using (var run = new ProgramRun(machineClass, machineClass))
        {
            Astm.Send(run, query);
            // Waits for the program's answer session, then acknowledges its ENQ.
            ProgramRun.Until(() => run.Replies.Contains(Astm.ENQ), 15000);
            // The length is taken before the ACK so that only the first new frame ends the wait.
            int len = run.Replies.Length;
            run.Send(Astm.ACK);
            ProgramRun.Until(() => run.Replies.Length > len && run.Replies.EndsWith("\n"), 5000);
            // Answers the first frame with NAK, after which the program must end the session with
            // EOT within 5 s.
            run.Send("\u0015");
            Assert.True(ProgramRun.Until(() => run.Replies.EndsWith(Astm.EOT), 5000));
            // Output from the aborted session is skipped by starting Receive at this position.
            int at = run.Replies.Length;
            Astm.Send(run, query);
            // The repeated query must start a fresh session with the header record in frame 1,
            // rather than resuming where the NAK stopped it.
            Assert.StartsWith(Astm.ENQ + Astm.STX + "1H|", Astm.Receive(run, at));
        }
    }

    /// <summary>
    /// Both orders of the closing characters must give the same two rows.
    /// </summary>
    [Theory]
    [InlineData("A 12.5   }B .5     ]}")]
    [InlineData("A 12.5   }B .5     }]")]
    public void Vitros250_StoresEciResult(string results)
    {
        string payload = "0000000000000000" + "LAB1".PadRight(19) + "00000000000000" + results;
        ProgramRun.SerialJob("Vitros250", "\u0001?0D" + payload + "X\r", new[] { "LAB1|Vitros250_65|12.5", "LAB1|Vitros250_66|0.5" }, "\u0001#0Y");
    }

    [Theory]
    [InlineData("Vitros250", "LAB5")]
    [InlineData("Vitros250Elite", "LAB5")]
    [InlineData("Sysaro_Vitros250", "M5")]
    [InlineData("Vitros250", "LAB5", "7")]
    public void SendsEciBatchOrder(string machineClass, string sampleId, string machineId = null)
    {
        // The machine class, LAB5, M5 and 65 are passed to SerialVToX.Batch. When machineId is
        // given, the machine and its batch rows are then renamed to that ID, so the class and the
        // stored ID differ.
        SerialVToX.Batch(machineClass, "LAB5", "M5", "65");
        if (machineId != null)
        {
            ProgramRun.Exec("update mac_machinemaster set MACHINEID=@p0 where MACHINEID=@p1", machineId, machineClass);
            ProgramRun.Exec("update mac_batch_list set Machine_ID=@p0 where Machine_ID=@p1", machineId, machineClass);
        }
        using (var run = new ProgramRun(machineClass, machineClass, "SyncInterval=1000"))
        {
            // Waits up to 15 s for the program's opening message.
            Assert.Contains("\u0001, S~R @-#N1 ", run.WaitReply("S~R", 15000));
            // Sends four replies numbered 0 to 3, 700 ms apart, so that the program can take each
            // step of the order.
            for (int k = 0; k < 4; k++)
            {
                run.Send("\u0001?" + k + "YX\r");
                System.Threading.Thread.Sleep(700);
            }
            // The sample ID is expected right-aligned in 15 characters: LAB5 for both Vitros250
            // classes and M5 for Sysaro_Vitros250.
            Assert.Contains("\"D" + sampleId.PadLeft(15) + "10 1.000A]", run.Replies);
            Assert.Contains("\u0001#$B", run.Replies);
            // Splitting on "S~R" gives two parts only when it appears exactly once, so the opening
            // message must not be repeated.
            Assert.Equal(2, run.Replies.Split(new[] { "S~R" }, System.StringSplitOptions.None).Length);
            // The batch row is looked up under the renamed ID when one was given.
            Assert.True(ProgramRun.Until(() => ProgramRun.Query("select IsSent from mac_batch_list where Machine_ID=@p0", machineId ?? machineClass).Rows[0][0].ToString() == "1", 5000));
            // Once the order is done, the program must stay silent for 3 s.
            run.SendsNothingFor(3000);
        }
    }

    [Theory]
    [InlineData("A     12.5 0}B       .5 4]}")]
    [InlineData("A     12.5 0}B       .5 4}]")]
    public void Vitros250Elite_StoresEciResult(string results)
    {
        // The Elite layout pads the lab number to 22 characters and has 11 zeros. Its ".5 4"
        // result is expected as ">0.5".
        string payload = "0000000000000000" + "LAB1".PadRight(22) + "00000000000" + results;
        ProgramRun.SerialJob("Vitros250Elite", "\u0001?0D" + payload + "X\r", new[] { "LAB1|Vitros250Elite_65|12.5", "LAB1|Vitros250Elite_66|>0.5" }, "\u0001#0Y");
    }
}

/// <summary>Vitek identification and susceptibility results, stored in mac_observation_vitek.</summary>
public class VitekTests
{
    [Fact]
    public void Vitek2c_Bid_SendsPendingOrder()
    {
        ProgramRun.Exec("delete from batch_list_vitek where machine_ID='Vitek2c_Bid'");
        // The replace keeps one master row for this machine however often the test runs.
        ProgramRun.Exec("replace into mac_machinemaster(MACHINEID,MachineName) values('Vitek2c_Bid','Vitek2c_Bid')");
        // The entry time is expected to be reformatted into the s1 to s4 fields of the sent
        // record.
        ProgramRun.Exec("insert into batch_list_vitek(machine_ID,LabNo,macNo,Pname,Age,Gender,dtEntry) values('Vitek2c_Bid','V55','M55','DOE, JANE','1994-21-02','F','21-02-2026 08:40')");
        // RemoveChar=~ and SyncInterval=1000 are passed as settings. The pending row is expected
        // to be sent without any prompt from the analyser.
        using (var run = new ProgramRun("Vitek2c_Bid", "Vitek2c_Bid", "SyncInterval=1000", "RemoveChar=~"))
        {
            // Waits for the program's ENQ and accepts it before the record is expected.
            run.WaitReply("\u0005", 15000);
            run.Send("\u0006");
            // The comma-space in the patient name must come out as a bare comma, and the record
            // must end with "zz|", CR, CR LF and a GS byte.
            Assert.Contains("\u0002\r\n\u001emtmpr|piV55|pnDOE,JANE|pl4|ppsu|pda|w1475|uaf|si|ssu|slzer|spsor|s102/21/2026|s208:40|s302/21/26|s411:04|ci77150|ctr|zz|\r\r\n\u001d", run.WaitReply("zz|"));
            Assert.True(ProgramRun.Until(() => ProgramRun.Query("select isSent from batch_list_vitek where LabNo='V55'").Rows[0][0].ToString() == "1", 5000));
            // Two further ACKs let the program finish, and it is expected to close with ETX, a
            // space and EOT.
            for (int k = 0; k < 2; k++)
            {
                run.Send("\u0006");
                System.Threading.Thread.Sleep(700);
            }
            Assert.Contains("\u0003 \u0004", run.WaitReply("\u0003 \u0004"));
        }
    }

    /// <summary>
    /// Every class must store the same five rows. The two cases with an empty RemoveChar check that
    /// nothing else changes when there is nothing to remove.
    /// </summary>
    [Theory]
    [InlineData("Vitek2c")]
    [InlineData("Vitek2cASTM")]
    [InlineData("Vitek2cNRL")]
    [InlineData("Vitek2c_Bid")]
    [InlineData("Vitek3D")]
    // nothing to remove from readings
    [InlineData("Vitek2c", "")]
    [InlineData("Vitek2c_Bid", "")]
    public void StoresVitekResult(string machineClass, string removeChar = "~")
    {
        ProgramRun.Exec("delete from mac_observation_vitek where Machine_ID=@p0", machineClass);
        using (var run = new ProgramRun(machineClass, machineClass, "RemoveChar=" + removeChar))
        {
            // One session: ENQ, STX, pipe-separated fields each led by a two-letter code, a GS
            // byte with two checksum characters, ETX, CR LF and EOT.
            run.Send("\u0005\u0002mtrsl|pi1001|o1esccol|o2Escherichia coli|a1AM|anAmpicillin|am>=32|aiR|atR|zz|\u001d5c\u0003\r\n\u0004");
            // Rows are ordered by ID, so they must be stored in field order, and concat_ws joins
            // the columns with pipes.
            string sql = "select concat_ws('|',LabNo,Machine_ParamID,Reading,ParamName,Interpretation) from mac_observation_vitek where Machine_ID=@p0 order by ID";
            // Up to 15 s for all five rows, because the row count is only checked afterwards.
            ProgramRun.Until(() => ProgramRun.Query(sql, machineClass).Rows.Count >= 5, 15000);
            // Each two-letter code becomes the parameter ID with the rest of the field as the
            // reading. The antibiotic fields are expected to fold into one row keyed by the a1
            // code, with the name and the interpretation filled in.
            Assert.Equal(new[] { "1001|mt|rsl||", "1001|pi|1001||", "1001|o1|esccol||", "1001|o2|Escherichia coli||", "1001|AM|>=32|Ampicillin|R" },
                ProgramRun.Query(sql, machineClass).Rows.Cast<System.Data.DataRow>().Select(r => r[0].ToString()).ToArray());
        }
    }
}

