/*
 * Integration tests that start each analyser interface as a ProgramRun, write instrument messages
 * to it, and check the rows it stores or the replies it sends back. SerialVToX builds these
 * messages: dry-chemistry SOH blocks with their one-character checksum, ASTM sessions and frames,
 * FS-separated frames and fixed-field texts. It also seeds the database tables that order queries
 * and batch sends read from. The query and batch tests call Order or Batch before starting the
 * run, and call Take after their own session to collect the host's ENQ-to-EOT answer. Expected
 * rows are written as "labno|code|value" and compared, in order, with run.Observations through
 * DataServerEToU.Rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>Helpers of the serial interfaces from Vitros to XS800i and of those whose source files have
/// lower-case names: messages of each analyser kind.</summary>
static class SerialVToX
{
    /// <summary>A block of the dry-chemistry analyser: SOH, length, sequence, type, text, checksum, CR.</summary>
    public static string Soh(char seq, char type, string text)
    {
        string body = "!" + seq + type + text;
        return "\u0001" + body + Eci(body) + "\r";
    }

    /// <summary>The reply to a block: SOH, text, checksum, CR.</summary>
    public static string SohReply(string text) => "\u0001" + text + Eci(text) + "\r";

    /// <summary>The one-character checksum of the dry-chemistry blocks.</summary>
    public static string Eci(string frame)
    {
        // Adds the character codes of the whole frame; for "!1D" that is 33 + 49 + 68 = 150.
        int sum = frame.Sum(c => (int)c);
        // sum & 192 keeps bits 6 and 7, so the division gives a whole number from 0 to 3. That
        // number is added to the sum, then the low six bits are kept and moved up by 32 into
        // printable ASCII. Tracing 150: 150 & 192 = 128, 128 / 64 = 2, 152 & 63 = 24, and 24 + 32
        // = 56, the character '8'.
        return ((char)((((long)Math.Round(sum + (sum & 192) / 64.0)) & 63) + 32)).ToString();
    }

    /// <summary>Result block text: lab number at 16, "]" in the header, then results of one
    /// character test code and a reading, each ended by "}".</summary>
    public static string Vitros250(string labNo, params string[] results) =>
        new string('0', 16) + labNo.PadRight(19) + new string(' ', 11) + "]  " + string.Concat(results.Select(r => r[0] + " " + r.Substring(1).PadRight(8) + "}"));

    /// <summary>An order for the lab number on this machine (name), one test per assay number.</summary>
    public static void Order(string machine, string labNo, params string[] assays)
    {
        // The machine id is "S8" followed by the name's hash in hex, so every row below for one
        // machine shares one id. The deletes clear rows under that id, and rows for the lab
        // number, before anything is inserted again.
        string id = "S8" + machine.GetHashCode().ToString("X");
        ProgramRun.Exec("delete from mac_machinemaster where MACHINEID=@p0", id);
        ProgramRun.Exec("delete from mac_machineparam where MACHINEID=@p0", id);
        // Lab observation ids have the form "<id>-<assay>", so this LIKE pattern removes all of
        // the machine's observation mappings at once.
        ProgramRun.Exec("delete from mac_param_master where LabObservation_ID like @p0", id + "-%");
        ProgramRun.Exec("delete from mac_data where LabNo=@p0", labNo);
        ProgramRun.Exec("insert into mac_machinemaster(MACHINEID,MachineName) values(@p0,@p1)", id, machine);
        // Each assay becomes a chain: a machine parameter "<id>_<assay>" holding the assay number,
        // a lab observation "<id>-<assay>" pointing at it, and a mac_data row for the lab number.
        // With assay "301", the Vitros query tests expect test 301 back for their lab number.
        foreach (string a in assays)
        {
            ProgramRun.Exec("insert into mac_machineparam(Machine_ParamID,MACHINEID,AssayNo) values(@p0,@p1,@p2)", id + "_" + a, id, a);
            ProgramRun.Exec("insert into mac_param_master(LabObservation_ID,Machine_ParamID) values(@p0,@p1)", id + "-" + a, id + "_" + a);
            // The fixed patient fields come back in the answers; the Access2_Max query expects
            // "P|1|P1|||JOHN^^^^".
            ProgramRun.Exec("insert into mac_data(LabNo,LabObservation_ID,PName,PatientID) values(@p0,@p1,'JOHN DOE','P1')", labNo, id + "-" + a);
        }
    }

    /// <summary>One ASTM session: ENQ and each frame answered with ACK, then EOT.</summary>
    public static void Session(ProgramRun run, params string[] records)
    {
        // ENQ is sent first and is acknowledged like any frame.
        DataServerEToU.SendAcked(run, "\u0005");
        // Frame numbers run 1 to 7 and then wrap to 0, so the eighth record goes out as frame 0
        // and the ninth as frame 1.
        for (int i = 0; i < records.Length; i++) DataServerEToU.SendAcked(run, DataServerEToU.Astm((i + 1) % 8, records[i]));
        // EOT closes the session without waiting for a reply.
        run.Send("\u0004");
    }

    /// <summary>A batch order of one test booked for the machine (its id is its name), pending
    /// until it is marked sent.</summary>
    public static void Batch(string machine, string labNo, string macNo, string assay)
    {
        // Here the machine id is the name itself, so rows stored under either value are removed
        // before the single master row is inserted.
        ProgramRun.Exec("delete from mac_machinemaster where MACHINEID=@p0 or MachineName=@p0", machine);
        ProgramRun.Exec("insert into mac_machinemaster(MACHINEID,MachineName) values(@p0,@p0)", machine);
        // Clears earlier batch rows of this machine and of this lab number, so the row inserted
        // next is the only one the tests look at; IsSent is not set here.
        ProgramRun.Exec("delete from mac_batch_list where Machine_ID=@p0 or LabNo=@p1", machine, labNo);
        ProgramRun.Exec("insert into mac_batch_list(Machine_ID,LabNo,MacNo,AssayNo,PName,LabObservation_ID) values(@p0,@p1,@p2,@p3,'JOHN DOE','LO-" + labNo + "')", machine, labNo, macNo, assay);
    }

    /// <summary>
    /// Reads IsSent from the first batch row of the lab number as text, so at least one such row
    /// must exist. The tests poll it through ProgramRun.Until until it reads "1".
    /// </summary>
    public static string IsSent(string labNo) => ProgramRun.Query("select IsSent from mac_batch_list where LabNo=@p0", labNo).Rows[0][0].ToString();

    /// <summary>Takes the host's session: waits for its ENQ and answers each frame with ACK until EOT.</summary>
    public static string Take(ProgramRun run, int ms = 20000)
    {
        // Fails the test unless the host opens its own session with ENQ within the given time.
        Assert.Contains("\u0005", run.WaitReply("\u0005", ms));
        // Anything before the first ENQ, such as the ACKs to the test's own session, is left out
        // of the returned text.
        int start = run.Replies.IndexOf('\u0005');
        // Each pass sends ACK for what came last (the first pass answers the ENQ) and waits up to
        // 3 seconds for the reply buffer to grow. The loop stops once an EOT follows the ENQ, or
        // after 20 ACKs; in that case a longer session is returned cut short.
        for (int i = 0; i < 20 && run.Replies.IndexOf('\u0004', start) < 0; i++)
        {
            int n = run.Replies.Length;
            run.Send("\u0006");
            ProgramRun.Until(() => run.Replies.Length > n, 3000);
        }
        // Returns the text from the ENQ through whatever has arrived, which includes the EOT when
        // the host has finished.
        return run.Replies.Substring(start);
    }

    /// <summary>A job of a class that cuts its fields by the MachineParam file ("name,index,length,decimal"
    /// lines), which is in place when the program starts; "more" are written one second apart after
    /// the message.</summary>
    public static void ParamJob(string machineClass, string[] fields, string message, string[] rows, params string[] more)
    {
        // The field file sits in the temp folder under a name built from the class, so a later job
        // for the same class rewrites the same file.
        string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "s8-" + machineClass + ".txt");
        // Each "name,index,length,decimal" entry becomes a line such as
        // "Machine_Param:WBC,strIndex:12,strLength:5,strDecimal:10". The tests show the fourth
        // value acting as a divisor: "00075" with 10 is stored as 7.5, and "00460" with 100 as
        // 4.6.
        System.IO.File.WriteAllLines(file, fields.Select(f => f.Split(',')).Select(f => "Machine_Param:" + f[0] + ",strIndex:" + f[1] + ",strLength:" + f[2] + ",strDecimal:" + f[3]));
        // The setting names the file as "../" followed by its file name.
        using (var run = new ProgramRun(machineClass, machineClass, "MachineParam=../" + System.IO.Path.GetFileName(file)))
        {
            run.Send(message);
            // Each later part goes out one second after the one before it.
            foreach (string m in more) { Thread.Sleep(1000); run.Send(m); }
            // Waits for as many observations as rows are expected and compares them in order.
            Assert.Equal(DataServerEToU.Rows(machineClass, rows), run.Observations(rows.Length).ToArray());
        }
    }

    /// <summary>A frame of FS-separated fields: STX, fields, ETX.</summary>
    public static string Fs(params string[] fields) => "\u0002" + string.Join("\u001c", fields) + "\u0003";

    /// <summary>An ASTM frame ended by ETB: the record goes on in the next frame.</summary>
    public static string AstmEtb(int fn, string text)
    {
        // The frame number and the ETB are part of the checksummed body; the STX and the trailing
        // CR LF are not.
        string body = fn + text + "\u0017";
        // The low byte of the ASCII byte sum is written as two upper-case hex digits, so a sum of
        // 0x1A3 gives "A3".
        return "\u0002" + body + (Encoding.ASCII.GetBytes(body).Sum(b => b) & 0xFF).ToString("X2") + "\r\n";
    }

    /// <summary>
    /// The 24 haematology names. Their order sets each result's sequence number and value: WBC is R
    /// record 1 with 1.1, and PCT is record 24 with 24.1.
    /// </summary>
    public static readonly string[] XsParams = { "WBC", "RBC", "HGB", "HCT", "MCV", "MCH", "MCHC", "PLT", "NEUT%", "LYMPH%", "MONO%", "EO%", "BASO%", "NEUT#", "LYMPH#", "MONO#", "EO#", "BASO#", "RDW-SD", "RDW-CV", "PDW", "MPV", "P-LCR", "PCT" };

    /// <summary>The frames of a haematology session: H, P, C, the O record over two frames, C,
    /// 24 results, L.</summary>
    public static List<string> XsFrames(string sampleNo)
    {
        // H, P and C go out as frames 1 to 3.
        var frames = new List<string> { "H|\\^&|||XS^00-22||||||||E1394-97\r", "P|1|||076|^P JONES^CBC|||U\r", "C|1\r" };
        // "PCT|||..." is the second half of the split O record; a C record follows it, and the
        // results and the closing L record are added after that.
        var rest = new List<string> { "PCT|||||||N||||||||||||||F\r", "C|1\r" };
        // Results are numbered 1 to 24 and carry "<n>.1", for example
        // "R|3|^^^^HGB^1|3.1|u||N||||||20161105144130".
        rest.AddRange(XsParams.Select((p, i) => "R|" + (i + 1) + "|^^^^" + p + "^1|" + (i + 1) + ".1|u||N||||||20161105144130\r"));
        rest.Add("L|1|N\r");
        var all = frames.Select((f, i) => DataServerEToU.Astm(i + 1, f)).ToList();
        // Frame 4 ends with ETB in the middle of the O record's test list, so frame 5's text must
        // be joined to it before the record is parsed; seven spaces come before the sample number.
        all.Add(AstmEtb(4, "O|1||^^       " + sampleNo + "^M|^^^^WBC\\^^^^PL"));
        // The remaining 27 frames are numbered from 5 modulo 8: 5, 6, 7, 0, 1 and so on.
        all.AddRange(rest.Select((f, i) => DataServerEToU.Astm((i + 5) % 8, f)));
        return all;
    }

    /// <summary>The session as one write, ENQ to EOT.</summary>
    public static string Xs(string sampleNo) => "\u0005" + string.Concat(XsFrames(sampleNo)) + "\u0004";

    /// <summary>
    /// The rows the XS frames should produce, from "LAB870|WBC|1.1" to "LAB870|PCT|24.1".
    /// </summary>
    public static string[] XsRows(string labNo) => XsParams.Select((p, i) => labNo + "|" + p + "|" + (i + 1) + ".1").ToArray();

    /// <summary>Results in ASTM records: the sample's order and its results.</summary>
    public static string[] AstmResults(string o, params string[] r) =>
        new[] { "H|\\^&|||V51\r", "P|1\r", o + "\r" }.Concat(r.Select((x, i) => "R|" + (i + 1) + "|" + x + "\r")).Concat(new[] { "L|1|N\r" }).ToArray();

    /// <summary>
    /// Runs a full ASTM result session and checks the stored rows; the machine name given to the
    /// run is the class with each dot turned into an underscore.
    /// </summary>
    public static void AstmJob(string machineClass, string[] records, string[] rows, params string[] settings)
    {
        using (var run = new ProgramRun(machineClass, machineClass.Replace('.', '_'), settings))
        {
            Session(run, records);
            Assert.Equal(DataServerEToU.Rows(machineClass, rows), run.Observations(rows.Length).ToArray());
        }
    }

    /// <summary>An order query in one ASTM session, and the host's answer.</summary>
    public static string AstmQuery(string machineClass, string labNo, string[] assays, params string[] records)
    {
        // Order and the run get the same underscored name, so the seeded order and the run share
        // one machine.
        string machine = machineClass.Replace('.', '_');
        Order(machine, labNo, assays);
        using (var run = new ProgramRun(machineClass, machine))
        {
            Session(run, records);
            // The host's answer is collected only after the test's own session has ended with EOT.
            return Take(run);
        }
    }
}

/// <summary>
/// Covers the dry-chemistry block classes, Arba, Alliphax and the XS800i classes.
/// </summary>
public class Vitros250ToXs800iTests
{
    public static IEnumerable<object[]> Jobs()
    {
        // Two results, "A140.5" and "B4.12", are expected under the code character's number: 'A'
        // as 65 and 'B' as 66.
        string v250 = SerialVToX.Soh('1', 'D', SerialVToX.Vitros250("LAB801", "A140.5", "B4.12"));
        string[] v250Rows = { "LAB801|65|140.5", "LAB801|66|4.12" };
        yield return new object[] { "Vitros250_HOD", v250, v250Rows, SerialVToX.SohReply("#1Y") };
        yield return new object[] { "Vitros250_evmeria", v250, v250Rows, SerialVToX.SohReply("#1Y") };
        yield return new object[] { "Vitros250_rallevio", v250, v250Rows, SerialVToX.SohReply("#1Y") };
        // The same block with one more "]" at the end of its text must give the same two rows.
        yield return new object[] { "Vitros250_evmeria", SerialVToX.Soh('1', 'D', SerialVToX.Vitros250("LAB801", "A140.5", "B4.12") + "]"), v250Rows, SerialVToX.SohReply("#1Y") };
        // A line-based printout: a "!" header line, the lab number padded to 13, then "f" lines of
        // code and reading. The reading 4.123 is expected as 4.12.
        yield return new object[] { "Vitros250_ni", "!" + "VITROS 250 05/01/17 10:20 S1" + "LAB802".PadRight(13) + "fGLU   140.5" + "fK     4.123" + "\r\n", new[] { "LAB802|GLU|140.5", "LAB802|K|4.12" }, "\u0006" };
        yield return new object[] { "Alliphax_talvitia", "\u0002R01LAB901 1 2 ESR0000045 END\u0003", new[] { "LAB901|1|45" }, "\u0006" };
        // Newline-separated lines between "!000a" and "END". The lab number is padded to 10 after
        // a 28-character field, and values keep their written decimals, such as 140.50.
        yield return new object[] { "Vitros250_rentelor", "!000a" + "\n" + "FF01.000".PadRight(28) + "LAB803".PadRight(10) + "\n0000GLU   140.50 mg/dL\n0000K      4.12 mmol/L\nEND\nh0000000\n", new[] { "LAB803|GLU|140.50", "LAB803|K|4.12" }, null };
    }

    [Theory]
    [MemberData(nameof(Jobs))]
    public void StoresWhatArrives(string machineClass, string message, string[] rows, string reply)
    {
        DataServerEToU.Job(machineClass, message, rows, reply);
    }

    /// <summary>Vitros250_rentelor keeps a block whose first read holds only part of its "!000a" start.</summary>
    [Fact]
    public void Vitros250_rentelor_StoresBlockWhoseStartIsSplit()
    {
        using (var run = new ProgramRun("Vitros250_rentelor", "Vitros250_rentelor"))
        {
            // Only the first three characters of "!000a" go in this write.
            run.Send("!00");
            // The pause makes the rest arrive as a separate read.
            Thread.Sleep(500);
            run.Send("0a" + "\n" + "FF01.000".PadRight(28) + "LAB804".PadRight(10) + "\n0000GLU   140.50 mg/dL\nEND\nh0000000\n");
            Assert.Equal(DataServerEToU.Rows("Vitros250_rentelor", "LAB804|GLU|140.50"), run.Observations(1).ToArray());
        }
    }

    /// <summary>A message ends at FS: a short one is stored before the next arrives.</summary>
    [Fact]
    public void Arba_5_StoresEachMessage()
    {
        using (var run = new ProgramRun("Arba_5", "Arba_5"))
        {
            // "*7 K 4" is expected as sample 7, test K, value 4.
            run.Send("*7 K 4 \u001c");
            // Waiting for the first row shows it was stored at its FS before the second message is
            // written.
            run.Observations(1);
            run.Send("*0000LAB902 GLU 95 \u001c");
            Assert.Equal(DataServerEToU.Rows("Arba_5", "7|K|4", "LAB902|GLU|95"), run.Observations(2).ToArray());
        }
    }

    /// <summary>STX may come alone in a read: the frame is kept from it.</summary>
    [Theory]
    [InlineData("Alliphax_talvitia", "R01LAB901 1 2 ESR0000045 END", "LAB901|1|45")]
    [InlineData("Alliphax", "R01LAB22 A1C 01 02 03 04 05 RESULT=6.54% END", "LAB22|1|6.5")]
    public void Alliphax_KeepsFrameAfterLoneStx(string machineClass, string text, string row)
    {
        using (var run = new ProgramRun(machineClass, machineClass))
        {
            // STX goes alone, and the test waits for an ACK before writing the rest of the frame.
            run.Send("\u0002");
            run.WaitReply("\u0006");
            // For Alliphax, "RESULT=6.54%" is expected as 6.5.
            run.Send(text + "\u0003");
            Assert.Equal(DataServerEToU.Rows(machineClass, row), run.Observations(1).ToArray());
        }
    }

    /// <summary>Each line's result is saved from its own window; Arba_Camp5 also ends a line at FF,
    /// and drops stray bytes before a record.</summary>
    [Theory]
    [InlineData("Arba_Camp5", new[] { "10092ci 1 rnTSH 1 qn4.40\u00ff", "1903ci 1 rnTSH 1 qn2.35 uUI/ml\n\r" }, new[] { "10092|TSH|4.40", "1903|TSH|2.35" })]
    [InlineData("Arba_Camp5", new[] { "x1903ci 1 rnTSH 1 qn2.35 uUI/ml\n\r" }, new[] { "1903|TSH|2.35" })]
    [InlineData("Arba_Camp7", new[] { "1903ci 1 rnTSH 1 qn2.35 uUI/ml\n\r" }, new[] { "1903|TSH|2.35" })]
    public void ArbaCamp_StoresThroughMappingWindow(string machineClass, string[] lines, string[] rows)
    {
        using (var run = new ProgramRun(machineClass, machineClass))
        {
            // SaveMap is called after each line with that line's 1-based number.
            for (int i = 0; i < lines.Length; i++) { run.Send(lines[i]); DataServerEToU.SaveMap(run, i + 1); }
            Assert.Equal(DataServerEToU.Rows(machineClass, rows), run.Observations(rows.Length).ToArray());
        }
    }

    [Fact]
    public void XS800i_ASTM_StoresSession()
    {
        using (var run = new ProgramRun("XS800i_ASTM", "XS800i_ASTM"))
        {
            // Unlike XS800i_StoresSession, each frame here is written only after the one before it
            // is acknowledged.
            DataServerEToU.SendAcked(run, "\u0005");
            foreach (string f in SerialVToX.XsFrames("LAB870")) DataServerEToU.SendAcked(run, f);
            run.Send("\u0004");
            Assert.Equal(DataServerEToU.Rows("XS800i_ASTM", SerialVToX.XsRows("LAB870")), run.Observations(24).ToArray());
        }
    }

    [Theory]
    [InlineData("XS800i_Daldadex")]
    [InlineData("XS800i_Lordania")]
    public void XS800i_StoresSession(string machineClass)
    {
        // The whole ENQ-to-EOT session goes out in one write, and the expected reply is ACK.
        DataServerEToU.Job(machineClass, SerialVToX.Xs("LAB870"), SerialVToX.XsRows("LAB870"), "\u0006");
    }
}

public class VitrosTests
{
    /// <summary>
    /// The six Vitros classes shared by the result test and the order query test.
    /// </summary>
    static readonly string[] Vitros = { "Vitros3600_Max", "Vitros4600", "Vitros5600", "Vitros5600_Hod", "Vitros5600_sample", "Vitros_astm" };
    public static IEnumerable<object[]> VitrosClasses() => Vitros.Select(c => new object[] { c });

    [Theory]
    [MemberData(nameof(VitrosClasses))]
    public void Vitros_StoresResults(string machineClass)
    {
        // The test number is the middle part of "1.0+301+1.0", so the two results are expected as
        // tests 301 and 302.
        SerialVToX.AstmJob(machineClass, SerialVToX.AstmResults("O|1|LAB810^1||^^^1.0+301+1.0", "^^^1.0+301+1.0|140.5|mg/dL", "^^^1.0+302+1.0|4.12|mmol/L"), new[] { "LAB810|301|140.5", "LAB810|302|4.12" });
    }

    /// <summary>A sample without tests still gets an order, with an empty test.</summary>
    [Fact]
    public void Vitros3600_Max_AnswersQueryWithoutTests()
    {
        // With no mac_data rows for LAB813, no tests are mapped to that sample.
        ProgramRun.Exec("delete from mac_data where LabNo='LAB813'");
        using (var run = new ProgramRun("Vitros3600_Max", "Vitros3600_Max"))
        {
            SerialVToX.Session(run, "H|\\^&|||V51\r", "Q|1|^LAB813||^^^ALL\r", "L|1|N\r");
            Assert.Contains("O|1|LAB813||^^^1.0+0.0+1.0|R||", SerialVToX.Take(run));
        }
    }

    [Theory]
    [InlineData("VitrosECI")]
    [InlineData("VitrosECI_Max")]
    [InlineData("Vitros_ECI")]
    [InlineData("Vitros_ECI_max")]
    public void VitrosECI_StoresResults(string machineClass)
    {
        // The readings are expected as written, 1.25 and 40.5.
        SerialVToX.AstmJob(machineClass, SerialVToX.AstmResults("O|1|LAB812^1||^^^1.0+301+1.0", "^^^1.0+301+1.0|1.25|S/CO", "^^^1.0+302+1.0|40.5|IU/L"), new[] { "LAB812|301|1.25", "LAB812|302|40.5" });
    }

    /// <summary>Vitros5600_sample takes the sample type from the sample number: AF is 7, CSF is 2.</summary>
    [Theory]
    [MemberData(nameof(VitrosClasses))]
    [InlineData("Vitros5600_sample", "LAB811AF", "20130415110157||||N||||7||")]
    [InlineData("Vitros5600_sample", "LAB811CSF", "20130415110157||||N||||2||")]
    public void Vitros_AnswersOrderQuery(string machineClass, string labNo = "LAB811", string rest = "")
    {
        // The MemberData rows pass only the class, so labNo falls back to "LAB811" and rest to
        // empty, and only the order's test part is checked.
        string reply = SerialVToX.AstmQuery(machineClass, labNo, new[] { "301" }, "H|\\^&|||V51\r", "Q|1|^" + labNo + "||^^^ALL\r", "L|1|N\r");
        // The seeded assay 301 must come back as "1.0+301+1.0" with priority R.
        Assert.Contains("|" + labNo + "||^^^1.0+301+1.0|R||" + rest, reply);
        // No frame may hold only its frame number between STX and ETX.
        Assert.DoesNotMatch("\u0002[0-7]\u0003", reply);
        // The returned text must reach the host's EOT.
        Assert.EndsWith("\u0004", reply);
    }
}

public class XlTests
{
    /// <summary>
    /// An XL session with GLU 95 and UREA 30 for LAB820.
    /// </summary>
    static readonly string[] Xl = { "H|\\^&|||XL\r", "P|1\r", "O|1|LAB820||^^^GLU\r", "R|1|^^^GLU|95|mg/dl\r", "R|2|^^^UREA|30|mg/dl\r", "L|1|N\r" };
    static readonly string[] XlRows = { "LAB820|GLU|95", "LAB820|UREA|30" };

    public static IEnumerable<object[]> Jobs()
    {
        // The XL1000 classes get the same records with '~' in place of every '|', including in the
        // H record's delimiter field.
        yield return new object[] { "XL1000_Uni", Xl.Select(r => r.Replace('|', '~')).ToArray(), XlRows };
        yield return new object[] { "XL1000_ixnonix", Xl.Select(r => r.Replace('|', '~')).ToArray(), XlRows };
        yield return new object[] { "XL640", Xl, XlRows };
        // XL_640 also stores a third row, UREABUN, next to UREA's 30.
        yield return new object[] { "XL_640", Xl, XlRows.Concat(new[] { "LAB820|UREABUN|14.02" }).ToArray() };
        yield return new object[] { "XL_640_evmeria", Xl, XlRows };
    }

    [Theory]
    [MemberData(nameof(Jobs))]
    public void XL_StoresResults(string machineClass, string[] records, string[] rows)
    {
        SerialVToX.AstmJob(machineClass, records, rows);
    }

    [Theory]
    [InlineData("XL1000_ixnonix", "~")]
    [InlineData("XL640", "|")]
    [InlineData("XL_640", "|")]
    [InlineData("XL_640_evmeria", "|")]
    public void XL_AnswersOrderQuery(string machineClass, string sep)
    {
        // The query is written with each class's separator; XL1000_ixnonix gets '~'.
        string[] query = { "H|\\^&|||XL\r", "Q|1|^LAB821||^^^ALL\r", "L|1|N\r" };
        string reply = SerialVToX.AstmQuery(machineClass, "LAB821", new[] { "GLU" }, query.Select(r => r.Replace("|", sep)).ToArray());
        // The answer is checked with '|' as the delimiter for every class, the '~' class included.
        Assert.Contains("O|1|LAB821|", reply);
        Assert.Contains("|^^^GLU|", reply);
    }
}

public class Xn1000Tests
{
    /// <summary>
    /// One XN sample: "^^LAB830^B" in the order's fourth field, with WBC 7.5 and RBC 4.60.
    /// </summary>
    static readonly string[] Xn = SerialVToX.AstmResults("O|1||^^LAB830^B|^^^^WBC\\^^^^RBC|", "^^^^WBC^1|7.5|10*3/uL", "^^^^RBC^1|4.60|10*6/uL");

    /// <summary>WBC is scaled by the WBC setting.</summary>
    [Fact]
    public void XN1000_ASTM_StoresResults()
    {
        // With WBC=1000, 7.5 is expected as 7500, and RBC as written.
        SerialVToX.AstmJob("XN1000_ASTM", Xn, new[] { "LAB830|WBC|7500", "LAB830|RBC|4.60" }, "WBC=1000");
    }

    [Fact]
    public void XN1000_Bi_StoresResults()
    {
        // XN1000_Bi runs without settings and is expected to store WBC as 7.5.
        SerialVToX.AstmJob("XN1000_Bi", Xn, new[] { "LAB830|WBC|7.5", "LAB830|RBC|4.60" });
    }

    [Fact]
    public void XN1000_ASTM_AnswersOrderQuery()
    {
        // The answer must repeat the parts after the lab number in the query, "0^50001^1^^S1^SC".
        string reply = SerialVToX.AstmQuery("XN1000_ASTM", "LAB831", new[] { "WBC" }, "H|\\^&\r", "Q|1|^^LAB831^0^50001^1^^S1^SC||^^^ALL\r", "L|1|N\r");
        Assert.Contains("LAB831|0^50001^1^^S1^SC|^^^WBC^|R|", reply);
    }

    [Fact]
    public void XN1000_Bi_AnswersOrderQuery()
    {
        // Here the answer's sample field repeats the query's "2^1^LAB832^B" as it came.
        string reply = SerialVToX.AstmQuery("XN1000_Bi", "LAB832", new[] { "WBC" }, "H|\\^&\r", "Q|1|2^1^LAB832^B||||20170327160040\r", "L|1|N\r");
        Assert.Contains("O|1|2^1^LAB832^B||^^^^WBC||", reply);
    }
}

public class Xp100AndXs1000iTests
{
    /// <summary>
    /// The 19 XP names; result n gets the value "&lt;n&gt;.5".
    /// </summary>
    static readonly string[] XpRows = { "WBC", "RBC", "HGB", "HCT", "MCV", "MCH", "MCHC", "PLT", "W-SCR", "W-MCR", "W-LCR", "W-SCC", "W-MCC", "W-LCC", "RDW-SD", "RDW-CV", "PDW", "MPV", "P-LCR" };

    /// <summary>Sysmex records: H, P, O with the 15-digit sample number, 19 results, L.</summary>
    static string[] Xp(string sampleNo) => SerialVToX.AstmResults("O|1||^^" + sampleNo + "^B|^^^^WBC\\^^^^RBC|", XpRows.Select((p, i) => "^^^^" + p + "^1|" + (i + 1) + ".5|u").ToArray());

    public static IEnumerable<object[]> Jobs()
    {
        // Every class is sent the same 15-digit sample number, "000000084000123". The expected lab
        // number shows how each class trims it: XP100_Daldadex to "84000123", XP100_NewApp to
        // "4000123", and XP100_Real not at all.
        yield return new object[] { "XP100_Daldadex", "84000123", new string[0] };
        yield return new object[] { "XP100_NewApp", "4000123", new string[0] };
        yield return new object[] { "XP100_Real", "000000084000123", new string[0] };
        // WBC is scaled by the WBC setting, the sample number loses its leading zeros
        yield return new object[] { "XP100_ASTM", "84000123", new[] { "WBC=1000" } };
    }

    [Theory]
    [MemberData(nameof(Jobs))]
    public void XP100_StoresResults(string machineClass, string labNo, string[] settings)
    {
        var rows = XpRows.Select((p, i) => labNo + "|" + p + "|" + (i + 1) + ".5").ToArray();
        // WBC is the first name in XpRows and is sent as 1.5, so with WBC=1000 XP100_ASTM is
        // expected to store 1500.
        if (machineClass == "XP100_ASTM") rows[0] = labNo + "|WBC|1500";
        SerialVToX.AstmJob(machineClass, Xp("000000084000123"), rows, settings);
    }

    /// <summary>
    /// Layout from index 0: "D1U" at 0-2, the lab number at 3-8, "D2U" at 9-11, WBC "00075" at
    /// 12-16, RBC "00460" at 17-21, then 420 zeros, 442 characters in all.
    /// </summary>
    static readonly string Fixed = "D1U" + "LAB850" + "D2U" + "00075" + "00460" + new string('0', 420);

    public static IEnumerable<object[]> ParamJobs()
    {
        // The number is added to each field index. With 1, the STX in front of the text moves the
        // lab number to 4 and WBC to 13; XS1000i_Belbera uses the bare indexes.
        yield return new object[] { "XP100_Galnolia", 1 };
        yield return new object[] { "XS1000i_arg", 1 };
        yield return new object[] { "XS1000i_Belbera", 0 };
    }

    [Theory]
    [MemberData(nameof(ParamJobs))]
    public void StoresFixedFields(string machineClass, int stx)
    {
        // With 1, labno at 4 for 6 characters reads "LAB850", and WBC at 13 reads "00075", which
        // divided by 10 gives 7.5.
        SerialVToX.ParamJob(machineClass, new[] { "labno," + (3 + stx) + ",6,1", "WBC," + (12 + stx) + ",5,10", "RBC," + (17 + stx) + ",5,100" }, "\u0002" + Fixed + "\u0003", new[] { "LAB850|WBC|7.5", "LAB850|RBC|4.6" });
    }

    /// <summary>A message read past its first 400 bytes before its last part arrives: the part
    /// left over is dropped and the next message is stored.</summary>
    [Fact]
    public void XS1000i_Belbera_StoresMessageAfterTail()
    {
        // The framed message is 444 characters long.
        string m = "\u0002" + Fixed + "\u0003";
        // The first write holds 420 of the 444 characters. The last 23 zeros and the ETX follow a
        // second later, and after another second a full message for LAB851.
        SerialVToX.ParamJob("XS1000i_Belbera", new[] { "labno,3,6,1", "WBC,12,5,10", "RBC,17,5,100" }, m.Substring(0, 420),
            new[] { "LAB850|WBC|7.5", "LAB850|RBC|4.6", "LAB851|WBC|7.5", "LAB851|RBC|4.6" }, m.Substring(420), m.Replace("LAB850", "LAB851"));
    }

    /// <summary>The readings are cut from the text after the second 'D'.</summary>
    [Fact]
    public void bc1800_StoresFixedFields()
    {
        // The text lies between ENQ and EOT-ETX, with the same indexes as XS1000i_Belbera.
        SerialVToX.ParamJob("bc1800", new[] { "labno,3,6,1", "WBC,12,5,10", "RBC,17,5,100" }, "\u0005" + Fixed + "\u0004\u0003", new[] { "LAB850|WBC|7.5", "LAB850|RBC|4.6" });
    }

    [Fact]
    public void xs800i_StoresFixedFields()
    {
        // Counted from the 'D' of "D2U", indexes 2 and 7 fall on "00075" and "00460", the same
        // readings the other classes cut.
        SerialVToX.ParamJob("xs800i", new[] { "labno,4,6,1", "WBC,2,5,10", "RBC,7,5,100" }, "\u0002" + Fixed + "\u0003", new[] { "LAB850|WBC|7.5", "LAB850|RBC|4.6" });
    }
}

public class XPandTests
{
    [Theory]
    [InlineData("XPandPlus_1Mg", new[] { "LAB860|GLU|95", "LAB860|BUN|14" })]
    [InlineData("XPandPlustellevik", new[] { "LAB860|GLU|95", "LAB860|BUN|14", "LAB860|BUNOFUREA1|14" })]
    public void XPand_StoresResults(string machineClass, string[] rows)
    {
        // Record type R, the lab number in the fourth field, a timestamp, then code, value, unit
        // and an empty field for each test, with "CS" last.
        string message = SerialVToX.Fs("R", "1", "2", "LAB860", "4", "5", "6", "201510050117", "8", "9", "10", "GLU", "95", "mg/dl", "", "BUN", "14", "mg/dl", "", "CS");
        using (var run = new ProgramRun(machineClass, machineClass))
        {
            run.Send(message);
            // The answer must start with ACK, then an STX frame whose fields begin "M", "A" and an
            // empty one.
            Assert.StartsWith("\u0006\u0002M\u001cA\u001c\u001c", run.WaitReply("\u0003"));
            // XPandPlustellevik is expected to store one more row, BUNOFUREA1, with BUN's 14.
            Assert.Equal(DataServerEToU.Rows(machineClass, rows), run.Observations(rows.Length).ToArray());
        }
    }

    [Theory]
    [InlineData("XPandPlus_1Mg", "1")]
    [InlineData("XPandPlustellevik", "2")]
    public void XPand_AnswersOrderQuery(string machineClass, string sampleType)
    {
        // Maps GLU for the class before the batch row below is written.
        SerialVToX.Order(machineClass, "LAB861", "GLU");
        ProgramRun.Exec("delete from mac_batch_list where LabNo='LAB861'");
        // MacNo equals the lab number, and only Machine_ID, LabNo and MacNo are set.
        ProgramRun.Exec("insert into mac_batch_list(Machine_ID,LabNo,MacNo) values(@p0,'LAB861','LAB861')", machineClass);
        using (var run = new ProgramRun(machineClass, machineClass))
        {
            // The query is an "I" frame naming the lab number, followed by one empty field.
            run.Send(SerialVToX.Fs("I", "LAB861", ""));
            // The expected order frame: "D", the seeded patient name and lab number, the class's
            // sample type, and GLU as the test.
            string body = string.Join("\u001c", "D", "0", "0", "A", "JOHN DOE", "LAB861", sampleType, "", "0", "1", "**", "1", "1", "GLU", "");
            // Waits until "GLU" and its FS have arrived, then looks for the whole frame from its
            // STX.
            Assert.Contains("\u0002" + body, run.WaitReply("GLU\u001c"));
            // the analyser's acceptance marks the queried sample's batch rows sent
            run.Send(SerialVToX.Fs("M", "A", "", "CS"));
            // IsSent must read "1" within 5 seconds.
            Assert.True(ProgramRun.Until(() => SerialVToX.IsSent("LAB861") == "1", 5000));
        }
    }
}

/// <summary>
/// Covers printout analysers plus the backmanblal and Access2_Max ASTM classes.
/// </summary>
public class AbxToAccess2MaxTests
{
    /// <summary>Printout lines (CR-separated unless told); the readings' lines are numbered from 1
    /// in the parameter names.</summary>
    static string Lines(int count, Func<int, string> line, string separator = "\r") => string.Join(separator, Enumerable.Range(0, count).Select(line));

    [Fact]
    public void abx_micro60_old_StoresPrintout()
    {
        // the fourth reading is missing ("--.--"): the ones after it keep their numbers
        string text = Lines(30, i => i == 5 ? "P5 --.--" : i >= 2 && i < 28 ? "P" + i + " " + (10 + i) + ".25 H" : i == 28 ? "uLAB891" : "ABX" + i);
        DataServerEToU.Job("abx_micro60_old", "\u0002" + text + "\u0003", Enumerable.Range(2, 26).Where(i => i != 5).Select(i => "LAB891|" + (i - 1) + "|" + (10 + i) + ".25").ToArray());
    }

    [Fact]
    public void backman_cbc_StoresPrintout()
    {
        // the fourth value is blank: the ones after it keep their numbers
        string text = Lines(47, i => i == 5 ? "P      " : i >= 2 && i < 22 ? "P " + (10 + i) + ".25" : i == 45 ? "ID" + "LAB892".PadRight(10) : "HD" + i);
        DataServerEToU.Job("backman_cbc", "\u0001" + text + "\u0004", Enumerable.Range(2, 20).Where(i => i != 5).Select(i => "LAB892|" + (i - 1) + "|" + (10 + i) + ".25").ToArray());
    }

    [Fact]
    public void alera380_StoresPrintout()
    {
        // 13 readings, each padded to 12 characters on its own line.
        string[] results = { "WBC 7.50", "RBC 4.60", "HGB 13.5", "HCT 40.1", "MCV 87.2", "MCH 29.3", "PLT 250", "LYM% 30.1", "MID% 6.20", "GRA% 63.7", "LYM# 2.20", "MID# 0.40", "GRA# 4.90" };
        string text = Lines(30, i => i == 5 ? "Patient ID: LAB900" : "ALERA " + i, "\n") + "\n" + string.Join("\n", results.Select(r => r.PadRight(12))) + "\nEND\n";
        // Each row is the reading with its space turned into '|'; "WBC 7.50" is expected as
        // "LAB900|WBC|7.50", trailing zero kept.
        DataServerEToU.Job("alera380", "\u0001" + text + "\u0004", results.Select(r => "LAB900|" + r.Replace(" ", "|")).ToArray(), "\u0006");
    }

    /// <summary>Two samples in one session: each result goes under its own O line's sample; NE# is
    /// cut to two decimals.</summary>
    [Fact]
    public void backmanblal_StoresEachSample()
    {
        // '!' is the component separator, and the flags after a value ("7.5!H", "4.60!") do not
        // reach the rows. NE#'s 4.567 is expected as 4.56 rather than 4.57.
        SerialVToX.AstmJob("backmanblal", new[] { "H|\\^&\r", "P|1\r", "O|1|LAB893||!!!CBC\r", "R|1|!!!WBC!1|7.5!H|\r", "R|2|!!!NE#!1|4.567|\r", "P|2\r", "O|1|LAB894||!!!CBC\r", "R|1|!!!WBC!1|8.1|\r", "R|2|!!!RBC!1|4.60!|\r", "L|1|N\r" },
            new[] { "LAB893|WBC|7.5", "LAB893|NE#|4.56", "LAB894|WBC|8.1", "LAB894|RBC|4.60" });
    }

    [Fact]
    public void Access2_Max_StoresResults()
    {
        SerialVToX.AstmJob("Access2_Max", SerialVToX.AstmResults("O|1|LAB880||^^^TSH", "^^^TSH^1|2.35|uIU/mL", "^^^FT4^1|1.10|ng/dL"), new[] { "LAB880|TSH|2.35", "LAB880|FT4|1.10" });
    }

    [Fact]
    public void Access2_Max_AnswersOrderQuery()
    {
        string reply = SerialVToX.AstmQuery("Access2_Max", "LAB881", new[] { "TSH" }, "H|\\^&\r", "Q|1|^LAB881||^^^ALL\r", "L|1|N\r");
        // The patient record carries the seeded id P1 and only the first word of the seeded name.
        Assert.Contains("P|1|P1|||JOHN^^^^|||U|||||", reply);
        // The order carries TSH, priority R, action code A and "Serum" as the specimen.
        Assert.Contains("O|1|LAB881||^^^TSH|R||||||A||||Serum", reply);
        Assert.EndsWith("\u0004", reply);
    }
}

/// <summary>
/// Covers further ASTM classes, Horiba and LH750 printouts, medonic, Randox, irsis1 and the HL7
/// classes.
/// </summary>
public class HStalliteToHs30Tests
{
    public static IEnumerable<object[]> Jobs()
    {
        // H_stallite takes the lab number from the O record's third field.
        yield return new object[] { "H_stallite", SerialVToX.AstmResults("O|1|LAB904||^^^GLU", "^^^GLU|95|mg/dl", "^^^UREA|30|mg/dl"), new[] { "LAB904|GLU|95", "LAB904|UREA|30" } };
        // "response" reads the sample from the fourth field, with or without a "^B" part; the
        // zeros inside "LAB000905" are kept.
        yield return new object[] { "response", SerialVToX.AstmResults("O|1||LAB000905^B|^^^^WBC", "^^^^WBC^1|7.5|10*3/uL", "^^^^RBC^1|4.60|10*6/uL"), new[] { "LAB000905|WBC|7.5", "LAB000905|RBC|4.60" } };
        yield return new object[] { "response", SerialVToX.AstmResults("O|1||LAB905|^^^^WBC", "^^^^WBC^1|7.5|10*3/uL"), new[] { "LAB905|WBC|7.5" } };
        // HORIBA_H550 gets "LAB906^1" in the third field and is expected to store "LAB906".
        yield return new object[] { "HORIBA_H550", SerialVToX.AstmResults("O|1|LAB906^1||^^^WBC", "^^^WBC^1|7.5|10*3/uL", "^^^RBC^1|4.60|10*6/uL"), new[] { "LAB906|WBC|7.5", "LAB906|RBC|4.60" } };
        yield return new object[] { "imulite2000", SerialVToX.AstmResults("O|1|LAB907||^^^TSH", "^^^TSH^1|2.35|uIU/mL", "^^^FT4^1|1.10|ng/dL"), new[] { "LAB907|TSH|2.35", "LAB907|FT4|1.10" } };
    }

    [Theory]
    [MemberData(nameof(Jobs))]
    public void StoresSession(string machineClass, string[] records, string[] rows)
    {
        SerialVToX.AstmJob(machineClass, records, rows);
    }

    [Fact]
    public void imulite2000_AnswersOrderQuery()
    {
        string reply = SerialVToX.AstmQuery("imulite2000", "LAB908", new[] { "TSH" }, "H|\\^&\r", "Q|1|^LAB908||^^^ALL\r", "L|1|N\r");
        Assert.Contains("O|1|LAB908||^^^TSH|R|", reply);
        Assert.EndsWith("\u0004", reply);
    }

    [Fact]
    public void lh750_maxdd_StoresPrintout()
    {
        using (var run = new ProgramRun("lh750_maxdd", "lh750_maxdd"))
        {
            // STX goes alone, and after 300 ms the printout from DataServerEToU.Lh750 follows.
            run.Send("\u0002");
            Thread.Sleep(300);
            run.Send(DataServerEToU.Lh750("LAB911"));
            // Result indexes 5 and 6 are not among the expected rows.
            var rows = DataServerEToU.Lh750Rows("LAB911", 10, new[] { 0, 1, 2, 3, 4, 7, 8, 9, 10, 11, 12, 13 });
            Assert.Equal(DataServerEToU.Rows("lh750_maxdd", rows), run.Observations(rows.Length).ToArray());
        }
    }

    /// <summary>"25OH" is cut from the test code; the order's priority R makes it no result.</summary>
    [Theory]
    [InlineData("O|1|LAB913||^^^25OHVITD")]
    [InlineData("O|1|LAB913||^^^25OHVITD|R||||||N")]
    public void liaison_Gallarel_StoresResults(string order)
    {
        // Both order forms must give the same two rows.
        SerialVToX.AstmJob("liaison_Gallarel", SerialVToX.AstmResults(order, "^^^25OHVITD^1|32.5|ng/mL", "^^^FERR^1|120|ng/mL"), new[] { "LAB913|VITD|32.5", "LAB913|FERR|120" });
    }

    /// <summary>The sample number follows the smpinfo line; the results follow the smpresults line. The
    /// report comes between ENQ and EOT or between two "&lt;!".</summary>
    [Theory]
    [InlineData("\u0005", "\u0004")]
    [InlineData("<!", "<!")]
    public void medonic_StoresResults(string start, string end)
    {
        var lines = Enumerable.Range(0, 82).Select(i => i == 10 ? "<smpinfo>" : i == 11 ? "<p><n>ID</n><v>LAB912</v></p>" : "<l" + i + ">").ToList();
        lines.Add("<smpresults>");
        // The first 21 names, WBC through PDW, with values 1.1 to 21.1.
        lines.AddRange(SerialVToX.XsParams.Take(21).Select((p, i) => "<p><n>" + p + "</n><v>" + (i + 1) + ".1</v></p>"));
        lines.Add("</smpresults>");
        // The same text is framed by ENQ and EOT, or by "<!" on both sides.
        DataServerEToU.Job("medonic", start + string.Join("\n", lines) + "\n" + end, SerialVToX.XsRows("LAB912").Take(21).ToArray(), "\u0006");
    }

    [Fact]
    public void Randox_sampletype_StoresResults()
    {
        // The "/1" and "/2" endings are expected to be dropped from code and value, so "GLU/1"
        // with "95/1" becomes GLU 95.
        SerialVToX.AstmJob("Randox_sampletype", new[] { "H|\\^&\r", "P|1|LAB914\r", "O|1|LAB914||^^^GLU\r", "R|1|^^^GLU/1|95/1|mg/dl\r", "R|2|^^^CHOL/2|180|mg/dl\r", "L|1|N\r" }, new[] { "LAB914|GLU|95", "LAB914|CHOL|180" });
    }

    [Fact]
    public void Randox_sampletype_AnswersOrderQuery()
    {
        // The query's sample field is the bare "LAB915", with "ALL" as the test.
        string reply = SerialVToX.AstmQuery("Randox_sampletype", "LAB915", new[] { "GLU" }, "H|\\^&\r", "Q|1|LAB915||ALL\r", "L|1|N\r");
        // The GLU order must carry "04" after twelve empty fields.
        Assert.Contains("O|1|LAB915||^^^GLU||||||||||||04|", reply);
        Assert.EndsWith("\u0004", reply);
    }

    /// <summary>The XML comes as hex text; each AR element holds Key as its third attribute.
    /// Every attribute's '="' is 3D22 in that text. The next sample gets its own results only.</summary>
    [Fact]
    public void irsis1_StoresHexEncodedXml()
    {
        string xml = "H|1\r\nP|1\r\n<SM ID=\"1\" SampleID=\"LAB916\" Ty=\"x\"><AR ID=\"1\" Ty=\"x\" Key=\"GLU\" U=\"mg\" F=\"N\">95</AR><AR ID=\"2\" Ty=\"x\" Key=\"PH\" U=\"-\" F=\"N\">6.0</AR>\r\n</SM>\r\n";
        using (var run = new ProgramRun("irsis1", "irsis1"))
        {
            // The hex text follows ENQ and a "1", and is followed by "99" on its own line and EOT.
            run.Send("\u00051" + DataServerEToU.Hex(xml) + "\r\n99\r\n\u0004");
            Assert.Contains("\u0006", run.WaitReply("\u0006"));
            Assert.Equal(DataServerEToU.Rows("irsis1", "LAB916|GLU|95", "LAB916|PH|6.0"), run.Observations(2).ToArray());
            // The second sample is the same XML under LAB917, with its PH result removed.
            run.Send("\u00051" + DataServerEToU.Hex(xml.Replace("LAB916", "LAB917").Replace("<AR ID=\"2\" Ty=\"x\" Key=\"PH\" U=\"-\" F=\"N\">6.0</AR>", "")) + "\r\n99\r\n\u0004");
            // Three rows are expected in all, so LAB917 must gain no PH row.
            Assert.Equal(DataServerEToU.Rows("irsis1", "LAB916|GLU|95", "LAB916|PH|6.0", "LAB917|GLU|95"), run.Observations(3).ToArray());
        }
    }

    /// <summary>HL7: the sample number in the second segment, OBX segments from the third on.</summary>
    [Theory]
    [InlineData("HS30", 22)]
    [InlineData("HS301", 22)]
    [InlineData("HS30", 3)]
    [InlineData("HS301", 3)]
    public void HS30_StoresHl7(string machineClass, int count)
    {
        // OBX n carries the parameter name in field 3 and "<n>.1" in field 5.
        var obx = SerialVToX.XsParams.Take(count).Select((p, i) => "OBX|" + (i + 1) + "|NM|" + p + "||" + (i + 1) + ".1|u");
        // The message is framed by VT before MSH, CR between segments, and FS CR at the end; PID's
        // fifth field holds LAB909.
        string message = "\u000bMSH|^~\\&|HS30|||||ORU^R01|1|P|2.3.1\rPID|1|||P1|LAB909\r" + string.Join("\r", obx) + "\r\u001c\r";
        DataServerEToU.Job(machineClass, message, SerialVToX.XsRows("LAB909").Take(count).ToArray(), "\u0006");
    }
}

/// <summary>
/// Checks orders the host sends on its own from mac_batch_list.
/// </summary>
public class VitrosBatchOrderTests
{
    /// <summary>The timer sends the pending batch as an ASTM order and marks it sent with the L record.</summary>
    [Theory]
    [InlineData("Vitros_ECI", "LAB920")]
    [InlineData("VitrosECI_Max", "LAB921")]
    [InlineData("Vitros_ECI_max", "LAB922")]
    public void VitrosECI_SendsBatchOrder(string machineClass, string labNo)
    {
        // Books assay 301 with MacNo "M" plus the lab number.
        SerialVToX.Batch(machineClass, labNo, "M" + labNo, "301");
        // No order query is written, so the session Take collects comes from the batch alone.
        using (var run = new ProgramRun(machineClass, machineClass, "SyncInterval=2000"))
        {
            // The order must carry the MacNo rather than the lab number, with the test as
            // "1.000000+301+1.0".
            Assert.Contains("|M" + labNo + "||^^^1.000000+301+1.0|R||", SerialVToX.Take(run));
            Assert.True(ProgramRun.Until(() => SerialVToX.IsSent(labNo) == "1", 5000));
            // Once the row is marked sent, nothing more may arrive for 5 seconds, so the batch
            // must not go out again.
            run.SendsNothingFor(5000);
        }
    }

    /// <summary>The timer asks the analyser to get ready; each of its Y blocks takes the next order
    /// block (the test's number as a character), and the last one marks the batch sent.</summary>
    [Theory]
    [InlineData("Vitros250_HOD", "LAB923")]
    [InlineData("Vitros250_evmeria", "LAB924")]
    [InlineData("Vitros250_rallevio", "LAB925")]
    public void Vitros250_SendsBatchOrder(string machineClass, string labNo)
    {
        // Assay "65" is expected in the order block as the character 'A'.
        SerialVToX.Batch(machineClass, labNo, "M" + labNo, "65");
        using (var run = new ProgramRun(machineClass, machineClass, "SyncInterval=2000"))
        {
            // The host's first block must be the reply block with this fixed text.
            Assert.Contains(SerialVToX.SohReply(", S~R @-#N1 "), run.WaitReply(", S~R @-#N1 "));
            // Four Y blocks with sequence characters '1' to '4', each waited on until the host
            // writes back.
            for (int i = 0; i < 4; i++)
            {
                int n = run.Replies.Length;
                run.Send(SerialVToX.Soh((char)('1' + i), 'Y', ""));
                Assert.True(ProgramRun.Until(() => run.Replies.Length > n, 5000));
            }
            // Vitros250_rallevio puts the MacNo in the order and the other two the lab number,
            // right-aligned in 15 characters.
            string id = (machineClass == "Vitros250_rallevio" ? "M" + labNo : labNo).PadLeft(15);
            // For Vitros250_HOD this is "\"D" plus nine spaces, "LAB923" and "10 1.000A]".
            Assert.Contains("\"D" + id + "10 1.000A]", run.Replies);
            Assert.True(ProgramRun.Until(() => SerialVToX.IsSent(labNo) == "1", 5000));
            run.SendsNothingFor(5000);
        }
    }
}
