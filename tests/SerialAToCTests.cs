/*
 * Drives the serial interface classes with scripted analyser traffic and checks what each one
 * stores in the database and sends back. SerialAToC builds ASTM frames and sessions, writes them
 * to a ProgramRun piece by piece, and compares the stored observations, seen as
 * "LabNo|ParamID|Reading" strings, with the expected rows. For order queries, Order books a
 * patient and assay first, and Answer then plays the analyser's side of the host's reply by ACKing
 * its ENQ and each frame, checking every frame's checksum. The test classes group machine classes
 * and pass each class's own message format to these helpers; a few read tables directly. The
 * machine name given to ProgramRun keys the stored rows, and Order and Culture delete earlier rows
 * first so that reruns start from the same data.
 */
using System.IO;
using System.Linq;
using Xunit;

/// <summary>Serial interfaces from Arkray to Cobasu411: each class stores what its analyser sends.</summary>
static class SerialAToC
{
    /// <summary>
    /// ASTM control characters, shared by every test class through same-named constants so that
    /// messages read as in the protocol.
    /// </summary>
    public const string STX = "\u0002", ETX = "\u0003", EOT = "\u0004", ENQ = "\u0005", ACK = "\u0006";

    /// <summary>An ASTM frame: STX, frame number, text, ETX, checksum, CR LF.</summary>
    public static string Frame(int n, string text)
    {
        // The frame number is taken mod 8, so frame 9 is written as "1" and frame 8 as "0"; the
        // CS400batch test depends on this wrap.
        string f = (n % 8) + text + ETX;
        // The checksum is the sum of the character codes from the frame number through ETX, taken
        // mod 256 and written as two upper-case hex digits. For Frame(4, "L|1|N\r") the codes add
        // up to 519, 519 % 256 = 7, giving "07", the value BACTALERT_AnswersQuery expects at the
        // end.
        return STX + f + (f.Sum(c => (int)c) % 256).ToString("X2") + "\r\n";
    }

    /// <summary>An ASTM session: ENQ, one frame per record, EOT, as separate writes.</summary>
    public static string[] Astm(params string[] records) =>
        new[] { ENQ }.Concat(records.Select((r, i) => Frame(i + 1, r + "\r"))).Concat(new[] { EOT }).ToArray();

    /// <summary>Writes each piece and waits briefly for the program's answer to it.</summary>
    public static void Steps(ProgramRun run, params string[] pieces)
    {
        // Each piece is a separate write, so a class that must answer ENQ before it gets the
        // frames is tested the way it runs.
        foreach (string p in pieces)
        {
            // The reply length is taken before the write, so only text that arrives after this
            // piece counts as its answer.
            int n = run.Replies.Length;
            run.Send(p);
            // The result is ignored: a piece that draws no answer only delays the next write until
            // the 3000 limit runs out, and the test goes on.
            ProgramRun.Until(() => run.Replies.Length > n, 3000);
        }
    }

    /// <summary>
    /// Runs one result session for a machine class and checks the rows it stores. The machine name
    /// is the class name with dots replaced by underscores, which is the prefix of the expected
    /// Machine_ParamID values such as "Arkray_GLU". Settings are passed on to ProgramRun unchanged.
    /// </summary>
    public static void Job(string machineClass, string[] pieces, string[] rows, string reply = null, params string[] settings)
    {
        using (var run = new ProgramRun(machineClass, machineClass.Replace('.', '_'), settings))
        {
            Steps(run, pieces);
            // A null reply skips the handshake check; otherwise the given text must appear in what
            // the program sent back.
            if (reply != null) Assert.Contains(reply, run.WaitReply(reply));
            // Observations is asked for exactly as many rows as expected, and the order of the
            // rows must match too.
            Assert.Equal(rows, run.Observations(rows.Length).ToArray());
        }
    }

    /// <summary>
    /// A job of a fixed-position reader: its layout file (MachineParam.txt) holds
    /// "name:index:length:divisor" items.
    /// </summary>
    public static void LayoutJob(string machineClass, string[] layout, string message, string[] rows)
    {
        using (var run = new ProgramRun(machineClass, machineClass.Replace('.', '_')))
        {
            // The layout file is written after ProgramRun is created, because its folder comes
            // from run.Dir, and before the message is sent, because the reader needs it to split
            // the message.
            File.WriteAllLines(Path.Combine(run.Dir, "MachineParam.txt"), layout.Select(i =>
            {
                // Each item must have at least four colon-separated parts; a shorter item throws
                // IndexOutOfRangeException here, before anything is sent.
                string[] p = i.Split(':');
                // "WBC:6:4:10" becomes
                // "Machine_Param:WBC,strIndex:6,strLength:4,strDecimal:10,strMul:1"; strMul is
                // always 1.
                return "Machine_Param:" + p[0] + ",strIndex:" + p[1] + ",strLength:" + p[2] + ",strDecimal:" + p[3] + ",strMul:1";
            }));
            // The whole message goes as a single piece.
            Steps(run, message);
            Assert.Equal(rows, run.Observations(rows.Length).ToArray());
        }
    }

    /// <summary>A job whose readings go through the barcode-mapping window, saved as shown.</summary>
    public static void MapJob(string machineClass, string message, string[] rows) => MapJob(machineClass, new[] { message }, rows);

    /// <summary>The same, with the message written in pieces a moment apart.</summary>
    public static void MapJob(string machineClass, string[] pieces, string[] rows)
    {
        // Same machine naming as Job: dots in the class name become underscores.
        using (var run = new ProgramRun(machineClass, machineClass.Replace('.', '_')))
        {
            // The 200 ms pause between pieces makes the reader see them as separate arrivals
            // rather than one buffer.
            foreach (string p in pieces) { run.Send(p); System.Threading.Thread.Sleep(200); }
            // Under load a click can reach the window before it is drawn; the window then stays
            // open and is saved again.
            for (int i = 0; i < 3; i++)
            {
                // The first attempt allows 20000 ms for the window to appear, later ones 3000; a
                // throw means there is no window left to save, so the loop stops.
                try { run.SaveMapBarcode(null, ms: i == 0 ? 20000 : 3000); } catch (System.Exception) { break; }
                // The loop stops once at least as many rows as expected are stored, or after three
                // saves; the row check below then decides the test.
                if (ProgramRun.Until(() => ProgramRun.Query("select ID from mac_observation where Machine_ID=@p0", run.Machine).Rows.Count >= rows.Length, 5000)) break;
            }
            Assert.Equal(rows, run.Observations(rows.Length).ToArray());
        }
    }

    /// <summary>
    /// An order query: the order booked for the barcode, the analyser's query session sent, and
    /// the host's order session taken as the analyser does (ACK to its ENQ and to each frame).
    /// Returns all the host sent.
    /// </summary>
    public static string QueryJob(string machineClass, string lab, string assay, string[] query, params string[] settings)
    {
        // The order is booked under the class name plus "Q", and the same name is used as the
        // run's machine name so that the host finds the booking.
        Order(machineClass + "Q", lab, assay);
        // Settings go to ProgramRun as in Job.
        using (var run = new ProgramRun(machineClass, machineClass + "Q", settings))
        {
            Steps(run, query);
            return Answer(run);
        }
    }

    /// <summary>
    /// Acts as the analyser while the host sends an order session and returns all the reply text,
    /// handshake bytes included. If no ENQ arrives within 10000 the text received so far is
    /// returned unchecked; callers then fail on their own Contains checks.
    /// </summary>
    public static string Answer(ProgramRun run)
    {
        if (!ProgramRun.Until(() => run.Replies.Contains(ENQ), 10000)) return run.Replies;
        // The scan starts after the first ENQ, so ACKs the host sent earlier to the query session
        // don't count.
        int pos = run.Replies.IndexOf(ENQ) + 1;
        // The ACK to the host's ENQ lets it start sending frames.
        run.Send(ACK);
        // A frame ends in CR LF, so each LF found from pos on is one finished frame; EOT ends the
        // session. If neither shows up within 5000 the loop just ends.
        while (ProgramRun.Until(() => run.Replies.IndexOfAny(new[] { '\n', '\u0004' }, pos) >= 0, 5000))
        {
            int i = run.Replies.IndexOfAny(new[] { '\n', '\u0004' }, pos);
            // pos moves past the terminator just found, so each LF is ACKed only once.
            pos = i + 1;
            if (run.Replies[i] == '\u0004') break;
            // One ACK per frame, sent only after the frame is complete, as a real analyser would.
            run.Send(ACK);
        }
        // The text is read again after the loop, so it includes the EOT and everything before it.
        string sent = run.Replies;
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(sent, "\u0002([^\u0002]*?[\u0003\u0017])(..)\r\n"))
            Assert.Equal((m.Groups[1].Value.Sum(c => (int)c) % 256).ToString("X2"), m.Groups[2].Value);
        return sent;
    }

    /// <summary>An order booked for a machine: barcode, assay code, patient.</summary>
    public static void Order(string machine, string labNo, string assay, string name = "JOHN", string age = "30", string gender = "Male")
    {
        // The IDs come from the machine name: for "BX3010Q" and "GLU" they are "BX3010Q-ID",
        // "BX3010Q_GLU" and "BX3010Q-LO".
        string id = machine + "-ID", param = machine + "_" + assay, lo = machine + "-LO";
        // Earlier rows for this machine are deleted by ID and by name before inserting, so a rerun
        // doesn't leave a second master row or stale patient data.
        ProgramRun.Exec("delete from mac_machinemaster where MACHINEID=@p0 or MachineName=@p1", id, machine);
        ProgramRun.Exec("delete from mac_machineparam where MACHINEID=@p0", id);
        ProgramRun.Exec("delete from mac_param_master where LabObservation_ID=@p0", lo);
        ProgramRun.Exec("delete from mac_data where LabObservation_ID=@p0", lo);
        // The inserts chain the tables: master to param through MACHINEID, param to param master
        // through Machine_ParamID, and param master to the patient row through LabObservation_ID.
        ProgramRun.Exec("insert into mac_machinemaster(MACHINEID,MachineName) values(@p0,@p1)", id, machine);
        ProgramRun.Exec("insert into mac_machineparam(Machine_ParamID,MACHINEID,AssayNo) values(@p0,@p1,@p2)", param, id, assay);
        ProgramRun.Exec("insert into mac_param_master(LabObservation_ID,Machine_ParamID) values(@p0,@p1)", lo, param);
        // The patient ID is always 'P1'; the query tests look for it in the host's P and C
        // records.
        ProgramRun.Exec("insert into mac_data(LabNo,LabObservation_ID,PName,PatientID,Age,Gender) values(@p0,@p1,@p2,'P1',@p3,@p4)", labNo, lo, name, age, gender);
    }
}

/// <summary>
/// Result sessions for one group of machine classes, each as that class's analyser sends them, with
/// the stored rows expected.
/// </summary>
public class ArkrayToBactalertTests
{
    /// <summary>
    /// Local copies of the control characters, so message strings stay short.
    /// </summary>
    const string STX = SerialAToC.STX, ETX = SerialAToC.ETX, EOT = SerialAToC.EOT, ENQ = SerialAToC.ENQ, ACK = SerialAToC.ACK;

    [Fact]
    public void Arkray() => SerialAToC.Job("Arkray", new[] { ENQ + "H|\\^&\nP|1\nO|1|ARK0001|\nR|1|^^^GLU|95|mg/dL\nR|2|^^^PRO|30|mg/dL\nL|1\n" + EOT },
        new[] { "ARK0001|Arkray_GLU|95", "ARK0001|Arkray_PRO|30" }, ACK);

    /// <summary>
    /// The header fields are padded to fixed widths, 13 + 20 + 7 + 24 = 64 characters, before the
    /// result blocks start.
    /// </summary>
    static string Au480(string lab, string blocks) => STX + ("D 0101").PadRight(13) + lab.PadRight(20) + "".PadRight(7) + ("0000").PadRight(24) + blocks + ETX;

    /// <summary>
    /// The second block is built inline with a 13 + 25 = 38 character header and is still expected
    /// to give rows AU2|03 and AU2|04.
    /// </summary>
    [Fact]
    public void Au480_sigma() => SerialAToC.Job("Au480_sigma", new[] { Au480("AU1", "01  95.0  02   180  ") + STX + "D 0101".PadRight(13) + "AU2".PadRight(25) + "03  4.10  04   120  " + ETX },
        new[] { "AU1|01|95.0", "AU1|02|180", "AU2|03|4.10", "AU2|04|120" }, ACK);

    [Fact]
    public void AutQuant400() => SerialAToC.Job("AutQuant400", SerialAToC.Astm("H|\\^&", "P|1", "O|1|AQ4^1||^^^GLU", "R|1|^^^GLU|95|mg/dL", "L|1|N"),
        new[] { "AQ4|AutQuant400_GLU|95" }, ACK);

    /// <summary>
    /// The second message starts with CR LF in its own write; the reading "2.35F" is expected to be
    /// stored as 2.35.
    /// </summary>
    [Fact]
    public void AutoLumo2000() => SerialAToC.Job("AutoLumo2000", new[] { "{1,0,LUMO5,TSH,BC5,1,2.35F,mIU/L,20261213,120000,NORMAL}", "\r\n{1,0,LUMO6,FT4,BC6,1,1.10,ng/dL,20261213,120000,NORMAL}" },
        new[] { "LUMO5|AutoLumo2000_TSH|2.35", "LUMO6|AutoLumo2000_FT4|1.10" }, "{5,0,BC5,LUMO5,[S],TSH}");

    /// <summary>
    /// The first case has its sample ID only in the header's fourth field and no O record; the
    /// second has an O record and an H flag on the result.
    /// </summary>
    [Theory]
    [InlineData(new[] { "H|\\^&|||^^AQ1", "R|1|^GLU|95|mg/dL", "L|1" }, new[] { "AQ1|AutoQuant100_GLU|95" })]
    [InlineData(new[] { "H|\\^&|||^^AQ3", "O|1|AQ3||^^^GLU|R||20261213100000", "R|1|^GLU|250|mg/dL||H||F", "L|1" }, new[] { "AQ3|AutoQuant100_GLU|250" })]
    public void AutoQuant100(string[] records, string[] rows) => SerialAToC.Job("AutoQuant100", SerialAToC.Astm(records), rows, ACK);

    [Fact]
    public void AutoQuant200i() => SerialAToC.Job("AutoQuant200i", SerialAToC.Astm("H|\\^&", "P|1", "O|1|AQ2^1", "R|1|^^^GLU|95|mg/dL", "L|1"),
        new[] { "AQ2|AutoQuant200i_GLU|95" }, ACK);

    [Fact]
    public void Autora() => SerialAToC.Job("Autora", new[] { ENQ + STX + "H|\\^&|||Autora\rP|1\rO|1|AUT9^1|\rR|1|^^^GLU|95|mg/dL||N||F||||Autora\rL|1|M|\r" },
        new[] { "AUT9|Autora_^^^GLU|95" }, ACK);

    /// <summary>
    /// The report goes in one write, lines joined with CR LF and followed by four LFs; only lines
    /// with a name and value give rows, including the HCO3 line after the Calculated heading.
    /// </summary>
    [Fact]
    public void Avg() => SerialAToC.Job("Avg", new[] { string.Join("\r\n", "--- SAMPLE REPORT ---", "13.12.2026", "", "Operator ID  AVG7", "", "", "", "", "",
            "pCO2       40.0 mmHg", "pO2        95.0 mmHg", "", "", "Na         140 mmol/L", "", "", "", "", "", "", "", "Calculated",
            "HCO3       24.1 mmol/L", "", "") + "\n\n\n\n" },
        new[] { "AVG7|Avg_pCO2|40.0", "AVG7|Avg_pO2|95.0", "AVG7|Avg_Na|140", "AVG7|Avg_HCO3|24.1" }, ACK);

    /// <summary>
    /// The Na result with value "-" gives no row; only pH is expected.
    /// </summary>
    [Fact]
    public void B121omni() => SerialAToC.Job("B121omni", SerialAToC.Astm("H|\\^&", "P|1||B121", "R|1|^^^pH|7.40|", "R|2|^^^Na|-|", "L|1"),
        new[] { "B121|B121omni_pH|7.40" }, ACK);

    /// <summary>
    /// A "-" result is expected to be stored as NEGATIVE.
    /// </summary>
    [Fact]
    public void BACTALERT() => SerialAToC.Job("BACTALERT", SerialAToC.Astm("H|\\^&", "P|1", "O|1|BA1||^^^BC", "R|1|^^^1^^BCULT|-|", "L|1|N"),
        new[] { "BA1|BACTALERT_BCULT|NEGATIVE" }, ACK);
}

/// <summary>
/// Result sessions for a further group of classes, mostly fixed-position readers set up through
/// LayoutJob.
/// </summary>
public class Bc1800ToBioLis24iNewTests
{
    const string STX = SerialAToC.STX, ETX = SerialAToC.ETX, EOT = SerialAToC.EOT, ENQ = SerialAToC.ENQ, ACK = SerialAToC.ACK;
    /// <summary>
    /// In the expected rows, 8.6 and 45.0 are the four-digit groups 0086 and 0450 divided by the
    /// divisor 10, and the lab number is the six characters in front of them.
    /// </summary>
    static readonly string[] Wbc = { "labno:0:6:1", "WBC:6:4:10", "HGB:10:4:10" };

    [Fact]
    public void BC1800() => SerialAToC.LayoutJob("BC1800", new[] { "labno:1:5:1", "WBC:6:4:10" }, STX + "001810*86" + "\u001a", new[] { "181|BC1800_WBC|8.6" });

    /// <summary>
    /// The message repeats an empty PLT block 18 times with value "----"; only WBC and HGB are
    /// expected, and HGB 102 is stored even though it is under its Low of 110.
    /// </summary>
    [Fact]
    public void BC2800() => SerialAToC.MapJob("BC2800", "\u0010" + ENQ + "CTR" + ETX + "SampleInfo\fSampleID\u0016BC28\bMode\u00160\b"
            + "\u0004WBC\fVal\u00168.6\bLow\u00164.0\b\u0004HGB\fVal\u0016102\bLow\u0016110\b"
            + string.Concat(Enumerable.Repeat("\u0004PLT\fVal\u0016----\bLow\u0016100\b", 18)) + "\u0004\n\u000f",
        new[] { "BC28|BC2800_WBC|8.6", "BC28|BC2800_HGB|102" });

    [Fact]
    public void BC2800_New() => SerialAToC.LayoutJob("BC2800_New", Wbc, STX + "LAB00100860450\u001a", new[] { "LAB001|BC2800_New_WBC|8.6", "LAB001|BC2800_New_HGB|45.0" });

    /// <summary>
    /// The lab number "000123" is expected as 123 and HGB as 45, without the ".0" that BC2800_New
    /// keeps.
    /// </summary>
    [Fact]
    public void BC3000() => SerialAToC.LayoutJob("BC3000", Wbc, ENQ + "00012300860450" + EOT + ETX, new[] { "123|BC3000_WBC|8.6", "123|BC3000_HGB|45" });

    [Fact]
    public void BC3000_22() => SerialAToC.LayoutJob("BC3000_22", Wbc, ENQ + "B3022A00860450" + ETX, new[] { "B3022A|BC3000_22_WBC|8.6", "B3022A|BC3000_22_HGB|45" });

    [Fact]
    public void BC3000_National() => SerialAToC.LayoutJob("BC3000_National", new[] { "labno:1:5:1", "WBC:6:4:10" }, STX + "NAT010086\u001a", new[] { "NAT01|BC3000_National_WBC|8.6" });

    [Fact]
    public void BIOLIS() => SerialAToC.Job("BIOLIS", SerialAToC.Astm("H|\\^&", "P|1", "O|1|BIO1||^^^^GLU^0", "R|1|^^^GLU|95|mg/dL", "L|1|N"),
        new[] { "BIO1|BIOLIS_GLU|95" }, ACK);

    [Fact]
    public void BIOLIS50i() => SerialAToC.Job("BIOLIS50i", SerialAToC.Astm("H|\\^&", "P|1", "O|1|B50||^^^^GLU^0", "R|1|^^^^GLU^0|95|mg/dL", "L|1|N"),
        new[] { "B50|BIOLIS50i_GLU|95" }, ACK);

    /// <summary>
    /// The test name and the next component are joined without a separator, so "A1c^AREA" becomes
    /// the parameter A1cAREA.
    /// </summary>
    [Fact]
    public void BIORADVARIANTTURBO() => SerialAToC.Job("BIORADVARIANTTURBO", SerialAToC.Astm("H|\\^&|||^|||||||P||20261213061800", "P|1", "O|1|BRV1^001^01^0003||^^^4",
            "R|1|^^^A1c^AREA|6.2|NGSP", "R|2|^^^TOTAL^AREA|1.31", "L|1|N"),
        new[] { "BRV1|BIORADVARIANTTURBO_A1cAREA|6.2", "BRV1|BIORADVARIANTTURBO_TOTALAREA|1.31" }, ACK);

    [Fact]
    public void BX3010() => SerialAToC.Job("BX3010", SerialAToC.Astm("H|\\^&", "P|1", "O|1|BX1||^^^GLU", "R|1|^^^GLU|95|mg/dL", "L|1|N"),
        new[] { "BX1|BX3010_GLU|95" }, ACK);

    /// <summary>
    /// The value "95/1" and the test "GLU/1" are expected to lose their "/1" suffixes.
    /// </summary>
    [Fact]
    public void BioLis24i_New() => SerialAToC.Job("BioLis24i_New", SerialAToC.Astm("H|\\^&", "P|1|BL24", "O|1|1", "R|1|^^^GLU/1|95/1|mg/dL", "L|1|N"),
        new[] { "BL24|BioLis24i_New_GLU|95" }, ACK);

    /// <summary>A result record without its test components can't be read: the failure is written
    /// to the exception log.</summary>
    [Theory]
    [InlineData("BIOLIS")]
    [InlineData("BioLis24i_New")]
    public void LogsSessionItCannotRead(string machineClass)
    {
        // Machine name and class name are the same here, so no rows from other tests get mixed in.
        using (var run = new ProgramRun(machineClass, machineClass))
        {
            // The R record's test field "GLU" has no ^ components, which is what makes the session
            // unreadable.
            SerialAToC.Steps(run, SerialAToC.Astm("H|\\^&", "P|1|BL25", "O|1|BL25", "R|1|GLU|95|mg/dL", "L|1|N"));
            // The check passes once the exception log mentions IndexOutOfRangeException; it fails
            // if that doesn't happen within 10000.
            Assert.True(ProgramRun.Until(() => run.Log("Exception").Contains("IndexOutOfRangeException"), 10000));
        }
    }
}

/// <summary>
/// Result sessions for another group of classes, several with their own non-ASTM text formats.
/// </summary>
public class Biolis24iBiToClinicAdventosTests
{
    const string STX = SerialAToC.STX, ETX = SerialAToC.ETX, EOT = SerialAToC.EOT, ENQ = SerialAToC.ENQ, ACK = SerialAToC.ACK;

    [Fact]
    public void Biolis24i_BI() => SerialAToC.Job("Biolis24i_BI", SerialAToC.Astm("H|\\^&", "P|1|BI24||DOE^JOHN", "O|1|1", "R|1|^^^GLU|95|mg/dL", "L|1|N"),
        new[] { "BI24|Biolis24i_BI_GLU|95" }, ACK);

    [Fact]
    public void Biolis24i_test() => SerialAToC.Job("Biolis24i_test", SerialAToC.Astm("H|\\^&", "P|1|BT24||DOE^JOHN", "O|1|1", "R|1|^^^GLU|95|mg/dL", "L|1|N"),
        new[] { "BT24|Biolis24i_test_GLU|95" }, ACK);

    [Fact]
    public void Bactec_TORBENIA() => SerialAToC.Job("Bactec_TORBENIA", new[] { "\u0001H|\\^&\rP|1\rO|1|BT1\rR|1|^^^^BACT|POS\rR|2|^^^^GROWTH|12\rL|1\r" + EOT },
        new[] { "BT1|Bactec_TORBENIA_BACT|Positive" }, ACK);

    /// <summary>
    /// Two records run together in one STX/ETX block; the first value carries a unit, and its 2.35
    /// is expected without it.
    /// </summary>
    [Fact]
    public void BiomEriuxvidas() => SerialAToC.Job("BiomEriuxvidas", new[] { ENQ + STX + "mtrsl|ci1|piBV1|pnDOE|pb19800101|psM|so|si|ci|rnTSH|tt|td|ql|qn2.35 uUI/ml%"
            + "mtrsl|ci1|piBV1|pnDOE|pb19800101|psM|so|si|ci|rnIGE|tt|td|ql|qn125 IU/ml" + ETX + EOT },
        new[] { "BV1|BiomEriuxvidas_TSH|2.35", "BV1|BiomEriuxvidas_IGE|125" }, ACK);

    /// <summary>
    /// The header is padded to 30 characters and the lab number to 20, then the results follow as
    /// test code and value pairs.
    /// </summary>
    [Fact]
    public void CA500() => SerialAToC.Job("CA500", new[] { STX + "D1UM^6".PadRight(30) + "CA5001".PadRight(20) + "040 12.3 050  2.5 " + ETX },
        new[] { "CA5001|CA500_040|12.3", "CA5001|CA500_050|2.5" }, ACK);

    [Fact]
    public void CA500_Astm() => SerialAToC.Job("CA500_Astm", SerialAToC.Astm("H|\\^&", "P|1", "O|1||^^CA5A^B", "R|1|^^^040^100^6|12.3|sec", "R|2|^^^041^100^6|1.02|INR", "L|1|N"),
        new[] { "CA5A|CA500_Astm_040|12.3", "CA5A|CA500_Astm_041|1.02" }, ACK);

    [Fact]
    public void CHOLESTROL() => SerialAToC.Job("CHOLESTROL", new[] { STX + "{R;N; ; ;CH001;1; 1;GLUCOSE ;0.0056;95.2;mg/dl ; N;}\r\n" + ETX },
        new[] { "CH001|CHOLESTROL_GLUCOSE|95.2" }, ACK);

    /// <summary>
    /// The fields are separated by backticks, and the lab number sits on the first result line
    /// only; both rows are expected to use it.
    /// </summary>
    [Fact]
    public void CKK200() => SerialAToC.Job("CKK200", new[] { "~1`R`Na`140.2`mmol/L`CK1\n2`R`K`4.10`mmol/L\n@" },
        new[] { "CK1|CKK200_Na|140.2", "CK1|CKK200_K|4.10" }, ACK);

    /// <summary>
    /// The K line is split across the two writes, so the reader has to join pieces before it
    /// parses; "iCa" is expected as parameter Ca.
    /// </summary>
    [Fact]
    public void CkkElectrolyte() => SerialAToC.MapJob("CkkElectrolyte", new[] { "\u001b!\0\u0006P\u0006A\u0006TIENT ID:  CKE1\0DATE\0TIME\0-\0-\0"
            + "Na = 140.2 mmol/L\0K  = ", "4.10 mmol/L\0iCa= 1.20 mmol/L\0Cl = 101 mmol/L\0END\0" },
        new[] { "CKE1|CkkElectrolyte_Na|140.2", "CKE1|CkkElectrolyte_K|4.10", "CKE1|CkkElectrolyte_Ca|1.20", "CKE1|CkkElectrolyte_Cl|101" });

    /// <summary>
    /// The header is padded to 60 characters before the first comma-separated result.
    /// </summary>
    [Fact]
    public void ClinetakStalus() => SerialAToC.Job("ClinetakStalus", new[] { "0,20261213,1200,A,B,CS1,".PadRight(60) + ",Na,140,mmol/L,K,4.1,mmol/L,\r" },
        new[] { "CS1|ClinetakStalus_Na|140", "CS1|ClinetakStalus_K|4.1" }, ACK);

    /// <summary>
    /// The lab number is read from "ID=CA1)" without the bracket; "neg" and "pos" are expected as
    /// Negative and Positive.
    /// </summary>
    [Fact]
    public void ClinicAdventos_Evmeria() => SerialAToC.Job("ClinicAdventos_Evmeria", new[] { STX + "CLINITEK\r\n13.12.2026\r\nID=CA1)\r\nTEST RESULT\r\nGLU        neg\r\npH         6.0\r\nNITR       pos\r\n" + ETX },
        new[] { "CA1|ClinicAdventos_Evmeria_GLU|Negative", "CA1|ClinicAdventos_Evmeria_pH|6.0", "CA1|ClinicAdventos_Evmeria_NITR|Positive" }, ACK);
}

/// <summary>
/// Result sessions for the cell counter and for Roche serial classes, most built with the Roche
/// helper.
/// </summary>
public class CellCounterToCobas6000Tests
{
    const string STX = SerialAToC.STX, ETX = SerialAToC.ETX, EOT = SerialAToC.EOT, ENQ = SerialAToC.ENQ, ACK = SerialAToC.ACK;

    /// <summary>A result session of the Roche serial family: one sample, one result.</summary>
    static string[] Roche(string lab, string result = "R|1|^^^GLU/1|95|mg/dL||N||F") =>
        SerialAToC.Astm("H|\\^&|||host", "P|1", "O|1|" + lab + "|0^50001^1^^S1^SC|^^^GLU^0|R", result, "L|1|N");

    /// <summary>
    /// Twenty C records come before L. The setting names the differential parameters: the sent 61.4
    /// and 37.2 add up to 98.6, while the expected 63 and 37 add up to 100. WBC 8.567 is expected
    /// rounded to 8.57.
    /// </summary>
    [Fact]
    public void Cell_Counter() => SerialAToC.Job("Cell_Counter", new[] { STX + "H|\\^&\rP|1\rO|1|CC1^1\rR|1|^^^CBC^^^WBC|8.567\rR|2|^^^CBC^^^%N|61.4\rR|3|^^^CBC^^^%L|37.2\r"
            + string.Concat(Enumerable.Repeat("C|1|I|flag\r", 20)) + "L|1\r" + EOT },
        new[] { "CC1|Cell_Counter_WBC|8.57", "CC1|Cell_Counter_%N|63", "CC1|Cell_Counter_%L|37" }, ACK, "DLC=Cell_Counter_%N,Cell_Counter_%L");

    [Fact]
    public void COBASE411_Elecsys() => SerialAToC.Job("COBASE411_Elecsys", Roche("E41", "R|1|^^^TSH|2.35|mIU/L||N||F"), new[] { "E41|COBASE411_Elecsys_TSH|2.35" }, ACK);

    [Fact]
    public void CS400batch() => SerialAToC.Job("CS400batch", Roche("CS4^1", "R|1|^^^GLU|95|mg/dL||N||F"), new[] { "CS4|CS400batch_GLU|95" }, ACK);

    [Fact]
    public void CST240() => SerialAToC.Job("CST240", Roche("CST1^1", "R|1|^^^GLU|95|mg/dL||N||F"), new[] { "CST1|CST240_GLU|95" }, ACK);

    [Fact]
    public void Cobas6000_Elecsis() => SerialAToC.Job("Cobas6000_Elecsis", Roche("C6E"), new[] { "C6E|Cobas6000_Elecsis_GLU|95" }, ACK);

    [Fact]
    public void CobasC311_Immuno() => SerialAToC.Job("CobasC311_Immuno", Roche("C3I"), new[] { "C3I|CobasC311_Immuno_GLU|95" }, ACK);

    [Fact]
    public void CobasC311_Sampletype() => SerialAToC.Job("CobasC311_Sampletype", Roche("C3S"), new[] { "C3S|CobasC311_Sampletype_GLU|95" }, ACK);

    /// <summary>
    /// Each case is checked against six columns. A "-1^0.250" value is expected as Reading 0.250
    /// and ResultMsg -1, and "2.22^^^137" as 2.22 in both.
    /// </summary>
    [Theory]
    [InlineData("R|1|^^^110|-1^0.250|COI||N||F", "E4R|CobasE411_Report_110|0.250|-1|1|N")]
    [InlineData("R|1|^^^SMA_Ca|2.22^^^137|mg/dL||N||F", "E4R|CobasE411_Report_SMA_Ca|2.22|2.22|1|N")]
    [InlineData("R|1|^^^10|2.35|mIU/L||N||F", "E4R|CobasE411_Report_10|2.35|2.35|1|N")]
    public void CobasE411_Report(string result, string expected)
    {
        using (var run = new ProgramRun("CobasE411_Report", "CobasE411_Report"))
        {
            SerialAToC.Steps(run, Roche("E4R", result));
            // Waits up to 10000 for the first row of this machine, then reads the first row the
            // query returns.
            Assert.True(ProgramRun.Until(() => ProgramRun.Query("select * from mac_observation where Machine_ID='CobasE411_Report'").Rows.Count > 0, 10000));
            var r = ProgramRun.Query("select LabNo, Machine_ParamID, Reading, ResultMsg, SamplePosition, Flag from mac_observation where Machine_ID='CobasE411_Report'").Rows[0];
            Assert.Equal(expected, string.Join("|", r.ItemArray));
        }
    }

    [Fact]
    public void CobasE411_Star() => SerialAToC.Job("CobasE411_Star", Roche("E4S"), new[] { "E4S|CobasE411_Star_GLU|95" }, ACK);

    [Fact]
    public void Cobas_6000() => SerialAToC.Job("Cobas_6000", Roche("C60"), new[] { "C60|Cobas_6000_GLU|95" }, ACK);
}

/// <summary>
/// Result sessions for more Roche serial classes and for Cobasu411.
/// </summary>
public class Cobas6000DormevoToCobasu411Tests
{
    const string STX = SerialAToC.STX, ETX = SerialAToC.ETX, EOT = SerialAToC.EOT, ENQ = SerialAToC.ENQ, ACK = SerialAToC.ACK;

    static string[] Roche(string lab, string result = "R|1|^^^GLU/1|95|mg/dL||N||F") =>
        SerialAToC.Astm("H|\\^&|||host", "P|1", "O|1|" + lab + "|0^50001^1^^S1^SC|^^^GLU^0|R", result, "L|1|N");

    [Fact]
    public void Cobas_6000DORMEVO() => SerialAToC.Job("Cobas_6000DORMEVO", Roche("C6D"), new[] { "C6D|Cobas_6000DORMEVO_GLU|95" }, ACK);

    /// <summary>
    /// The HH flag is expected to turn 950 into "&gt;950".
    /// </summary>
    [Fact]
    public void Cobas_6000_Accprobe() => SerialAToC.Job("Cobas_6000_Accprobe", Roche("C6A", "R|1|^^^GLU/1|950|mg/dL||HH||F"), new[] { "C6A|Cobas_6000_Accprobe_GLU|>950" }, ACK);

    [Fact]
    public void Cobas_6000_batch() => SerialAToC.Job("Cobas_6000_batch", Roche("C6B"), new[] { "C6B|Cobas_6000_batch_GLU|95" }, ACK);

    [Fact]
    public void Cobas_6000_sample() => SerialAToC.Job("Cobas_6000_sample", Roche("C6S"), new[] { "C6S|Cobas_6000_sample_GLU|95" }, ACK);

    [Fact]
    public void Cobas_6000_zalvera() => SerialAToC.Job("Cobas_6000_zalvera", Roche("C6Z"), new[] { "C6Z|Cobas_6000_zalvera_GLU|95" }, ACK);

    [Fact]
    public void Cobas_B221() => SerialAToC.Job("Cobas_B221", SerialAToC.Astm("H|\\^&|||b221", "P|1||B221", "O|1|B221||^^^pH|R||||||N", "R|1|^^^pH|7.40|", "L|1|N"), new[] { "B221|Cobas_B221_pH|7.40" }, ACK);

    [Fact]
    public void Cobasc311_BI() => SerialAToC.Job("Cobasc311_BI", Roche("C3B"), new[] { "C3B|Cobasc311_BI_GLU|95" }, ACK);

    [Fact]
    public void Cobase411() => SerialAToC.Job("Cobase411", Roche("CE4"), new[] { "CE4|Cobase411_GLU|95" }, ACK);

    /// <summary>
    /// The lab number is in the O record's third field ("C11-2^1"), and only "C11" is expected;
    /// suffix: true gives rows without the machine prefix and with a trailing 2.
    /// </summary>
    [Fact]
    public void Cobase_C111()
    {
        using (var run = new ProgramRun("Cobase_C111", "Cobase_C111"))
        {
            SerialAToC.Steps(run, SerialAToC.Astm("H|\\^&|||c111", "P|1", "O|1||C11-2^1|^^^GLU", "R|1|^^^GLU|95|mg/dL||N||F", "R|2|^^^ALB|4.1|g/dL||N||F", "L|1|N"));
            Assert.Contains(ACK, run.WaitReply(ACK));
            Assert.Equal(new[] { "C11|GLU|95|2", "C11|ALB|4.1|2" }, run.Observations(2, suffix: true).ToArray());
        }
    }

    /// <summary>
    /// An unsolicited ACK comes before the ENQ, so the class must skip it and still read the
    /// session.
    /// </summary>
    [Fact]
    public void Cobasu411() => SerialAToC.Job("Cobasu411", new[] { ACK }.Concat(SerialAToC.Astm("H|\\^&|||u411", "P|1", "O|1|U41^1", "R|1|^GLU|neg|", "R|2|^PH|6.0|", "L|1|N")).ToArray(),
        new[] { "U41|Cobasu411_GLU|NEGATIVE", "U41|Cobasu411_PH|6.0" }, ACK);
}

/// <summary>
/// Culture sessions whose rows go into their own tables with organism, antibiotic and
/// interpretation columns.
/// </summary>
public class BdTests
{
    const string STX = SerialAToC.STX, ETX = SerialAToC.ETX, EOT = SerialAToC.EOT, ENQ = SerialAToC.ENQ, ACK = SerialAToC.ACK;

    /// <summary>
    /// One table's rows for a machine, in ID order, columns joined with "|" and rows with ";", so a
    /// whole result is compared as one string.
    /// </summary>
    static string Rows(string table, string cols, string machine) => string.Join(";", ProgramRun.Query("select " + cols + " from " + table + " where Machine_ID=@p0 order by ID", machine)
        .Rows.Cast<System.Data.DataRow>().Select(r => string.Join("|", r.ItemArray)));

    static void Culture(string machineClass, string[] pieces, string table, string cols, string expected)
    {
        // Earlier rows are deleted first, so the string compared holds only this run's rows.
        ProgramRun.Exec("delete from " + table + " where Machine_ID=@p0", machineClass);
        using (var run = new ProgramRun(machineClass, machineClass))
        {
            SerialAToC.Steps(run, pieces);
            // Waits up to 10000 for the rows to match; the assert after it reports the difference
            // if they never do.
            ProgramRun.Until(() => Rows(table, cols, machineClass) == expected, 10000);
            Assert.Equal(expected, Rows(table, cols, machineClass));
        }
    }

    /// <summary>
    /// Each field of the mtrsl record gives a Type 1 row carrying the organism; the antibiotic
    /// fields a1 to a5 together give one Type 2 row.
    /// </summary>
    [Fact]
    public void BDBA() => Culture("BDBA", new[] { ENQ + STX + "mtrsl|piBD7|o1ECOLI|a1AM|a2Ampicillin|a38|a4S|a5S" + ETX + EOT }, "mac_observation_vitek",
        "LabNo, Machine_ParamID, Reading, ParamName, Interpretation, Type, ObservationName",
        "BD7|mt|rsl|||1|ECOLI;BD7|pi|BD7|||1|ECOLI;BD7|o1|ECOLI|||1|ECOLI;BD7|AM|8|Ampicillin|S|2|ECOLI");

    /// <summary>
    /// The "^S^8" value is expected as interpretation S with MIC 8, plus a separate organism row.
    /// </summary>
    [Fact]
    public void BDBactec() => Culture("BDBactec", SerialAToC.Astm("H|\\^&", "P|1", "O|1|BDB1^^ECOLI", "R|1|^^^MIC^^AMP|^S^8|", "L|1|N"), "mac_observation_bd",
        "LabNo, Machine_ParamID, Reading, mic, Type, ParamName", "BDB1|BDBactec_ORG|ECOLI||1|ECOLI;BDB1|BDBactec_AMP|S|8|2|ECOLI");

    /// <summary>
    /// Unlike BDBactec, the MIC comes one component later ("^S^^8"), and the organism row is named
    /// after the organism rather than ORG.
    /// </summary>
    [Fact]
    public void BectonDicinson() => Culture("BectonDicinson", SerialAToC.Astm("H|\\^&", "P|1", "O|1|BEC1^^ECOLI", "R|1|^^^MIC^^AMP|^S^^8|", "L|1|N"), "mac_observation_bd",
        "LabNo, Machine_ParamID, Reading, mic, Type, ParamName", "BEC1|BectonDicinson_ECOLI|ECOLI||1|ECOLI;BEC1|BectonDicinson_AMP|S|8|2|ECOLI");
}

/// <summary>
/// Host answers to order queries from Biolis, BX3010 and BACTALERT classes.
/// </summary>
public class BiolisQueryTests
{
    const string STX = SerialAToC.STX, ETX = SerialAToC.ETX, EOT = SerialAToC.EOT, ENQ = SerialAToC.ENQ, ACK = SerialAToC.ACK;

    /// <summary>
    /// A query session: header, the given Q record and a terminator.
    /// </summary>
    static string[] Q(string q) => SerialAToC.Astm("H|\\^&", q, "L|1|N");

    [Fact]
    public void BIOLIS_AnswersQuery() => Assert.Contains("O|1|BQ1|^1^1|^^^^GLU^0|R||||||N||||Serum||||||||||O\rL|1|N\r" + ETX,
        SerialAToC.QueryJob("BIOLIS", "BQ1", "GLU", Q("Q|1|^BQ1||^^^ALL||||||||O")));

    [Fact]
    public void BIOLIS50i_AnswersQuery() => Assert.Contains("O|1|B5Q|0^1^1|^^^BIOLIS50iQ_GLU^^0|R||||||N||||Serum||||||||||O\r" + ETX,
        SerialAToC.QueryJob("BIOLIS50i", "B5Q", "GLU", Q("Q|1|^B5Q||^^^ALL||||||||O")));

    [Fact]
    public void BIOLIS50i_AnswersUnbookedSampleWithNoOrder()
    {
        // Deleting the lab number's patient rows makes sure the sample is unbooked.
        ProgramRun.Exec("delete from mac_data where LabNo='B5N'");
        using (var run = new ProgramRun("BIOLIS50i", "BIOLIS50iQ"))
        {
            SerialAToC.Steps(run, Q("Q|1|^B5N||^^^ALL||||||||O"));
            string sent = SerialAToC.Answer(run);
            // The reply must be, in full, some ACKs, then ENQ, a header frame 1 and a terminator
            // frame 2, then EOT, with no P or O record between them.
            Assert.Matches("^" + ACK + "+" + ENQ + STX + "1H\\|[^\r]*\r" + ETX + "..\r\n" + STX + "2L\\|1\\|N\r" + ETX + "..\r\n" + EOT + "$", sent);
        }
    }

    [Fact]
    public void BioLis24i_New_AnswersQuery() => Assert.Contains("O|1|BNQ|^1^1|^^^GLU^^0|R||||||N||||Serum||||||||||O\rL|1|N\r" + ETX,
        SerialAToC.QueryJob("BioLis24i_New", "BNQ", "GLU", Q("Q|1|^BNQ||^^^ALL||||||||O")));

    [Fact]
    public void Biolis24i_BI_AnswersQuery() => Assert.Contains("O|1|BIQ||^^^^GLU^0|R||||||N||||Serum||||||||||O\r" + ETX,
        SerialAToC.QueryJob("Biolis24i_BI", "BIQ", "GLU", Q("Q|1|^BIQ||^^^ALL||||||||O")));

    [Fact]
    public void Biolis24i_test_AnswersQuery() => Assert.Contains("O|1|BTQ||^^^^GLU^0|R||||||N||||Serum||||||||||O\r" + ETX,
        SerialAToC.QueryJob("Biolis24i_test", "BTQ", "GLU", Q("Q|1|^BTQ||^^^ALL||||||||O")));

    /// <summary>A patient booked with no sex is sent as unknown (U), not as female.</summary>
    [Theory]
    [InlineData("Male", "M")]
    [InlineData("", "U")]
    public void BX3010_AnswersQuery(string gender, string sex)
    {
        // The order is rebooked for each case, and only the gender differs.
        SerialAToC.Order("BX3010Q", "BXQ", "GLU", gender: gender);
        using (var run = new ProgramRun("BX3010", "BX3010Q"))
        {
            SerialAToC.Steps(run, Q("Q|1|BXQ||^^^ALL||||||||O"));
            string sent = SerialAToC.Answer(run);
            // The patient record carries the booked name, age and sex code; "Rac1" follows the
            // sex.
            Assert.Contains("P|1|P1||JOHN||30|" + sex + "|Rac1|", sent);
            Assert.Contains("O|1|BXQ||^^^GLU||||||||||||01\r" + ETX, sent);
        }
    }

    [Fact]
    public void BACTALERT_AnswersQuery()
    {
        // The O record is expected in frame 3, after frames 1 and 2 for the header and patient,
        // and the terminator in frame 4.
        string sent = SerialAToC.QueryJob("BACTALERT", "BAQ", "BC", Q("Q|1|BAQ||^^^ALL||||||||O"));
        Assert.Contains(STX + "3O|1|BAQ||^^^BC|||||||||||^||||||||||O||||||\r" + ETX, sent);
        // The last frame's checksum 07 is the one worked out in Frame.
        Assert.EndsWith(STX + "4L|1|N\r" + ETX + "07\r\n" + EOT, sent);
    }
}

/// <summary>
/// Host answers of the Roche serial classes to a query for a sample in rack 50001, position 2.
/// </summary>
public class CobasQueryTests
{
    const string STX = SerialAToC.STX, ETX = SerialAToC.ETX, EOT = SerialAToC.EOT, ENQ = SerialAToC.ENQ, ACK = SerialAToC.ACK;

    /// <summary>A Roche host query for a sample in rack 50001, position 2; returns what the host sent.</summary>
    static string RocheQuery(string machineClass, string id) =>
        SerialAToC.QueryJob(machineClass, id, "GLU", SerialAToC.Astm("H|\\^&", "Q|1|^^" + id + "^0^50001^2^^S1^SC||ALL||||||||O", "L|1|N"));

    /// <summary>
    /// The lab number is padded on the left to 22 characters: "70011" gets 17 spaces in front. Rack
    /// defaults to "50001^2", and type is the sample-type field.
    /// </summary>
    static string O(string id, string rack = "50001^2", string type = "1") =>
        "O|1|" + id.PadLeft(22) + "|0^" + rack + "^^S1^SC|^^^GLU^|R||||||A||||" + type + "||||||||||O|||||\r";

    /// <summary>
    /// The comment record built from Order's default patient: name JOHN, patient ID P1, age 30,
    /// Male.
    /// </summary>
    const string C = "C|1|L|JOHN^P1^30^Male^|G\r";

    [Fact]
    public void Cobas6000_Elecsis_AnswersQuery()
    {
        string sent = RocheQuery("Cobas6000_Elecsis", "70011");
        Assert.Contains(O("70011") + "C|1|L|", sent);
        Assert.EndsWith("\r\n" + EOT, sent);
    }

    [Fact]
    public void CobasC311_Sampletype_AnswersQuery() => Assert.Contains(O("70012") + C, RocheQuery("CobasC311_Sampletype", "70012"));

    /// <summary>
    /// This class is expected to send an empty rack and position ("^").
    /// </summary>
    [Fact]
    public void Cobas_6000_AnswersQuery() => Assert.Contains(O("70013", "^") + C, RocheQuery("Cobas_6000", "70013"));

    [Fact]
    public void Cobas_6000DORMEVO_AnswersQuery() => Assert.Contains(O("70014") + C, RocheQuery("Cobas_6000DORMEVO", "70014"));

    [Fact]
    public void Cobas_6000_Accprobe_AnswersQuery() => Assert.Contains(O("70015") + "C|1|L|JOHN^", RocheQuery("Cobas_6000_Accprobe", "70015"));

    /// <summary>
    /// This class is expected to send sample type 0 instead of 1.
    /// </summary>
    [Fact]
    public void Cobas_6000_sample_AnswersQuery() => Assert.Contains(O("70016").Replace("||||1|||", "||||0|||") + "C|1|L|JOHN^", RocheQuery("Cobas_6000_sample", "70016"));

    [Fact]
    public void Cobas_6000_zalvera_AnswersQuery() => Assert.Contains(O("70017") + C, RocheQuery("Cobas_6000_zalvera", "70017"));

    [Fact]
    public void Cobasc311_BI_AnswersQuery() => Assert.Contains(O("70018") + C, RocheQuery("Cobasc311_BI", "70018"));
}

/// <summary>
/// Host answers to order queries from more classes, including Au480's own format and the CS400batch
/// timer.
/// </summary>
public class QueryAToCTests
{
    const string STX = SerialAToC.STX, ETX = SerialAToC.ETX, EOT = SerialAToC.EOT, ENQ = SerialAToC.ENQ, ACK = SerialAToC.ACK;

    static string[] Q(string q) => SerialAToC.Astm("H|\\^&", q, "L|1|N");

    [Fact]
    public void AutQuant400_AnswersQuery()
    {
        string sent = SerialAToC.QueryJob("AutQuant400", "AQQ", "GLU", Q("Q|1|AQQ||^^^ALL||||||||O"));
        Assert.Contains(STX + "3O|1|AQQ||^^^GLU|R|", sent);
        Assert.Contains(STX + "4L|1\r" + ETX, sent);
    }

    [Fact]
    public void Au480_sigma_AnswersQuery()
    {
        SerialAToC.Order("Au480_sigmaQ", "AUQ1", "01");
        using (var run = new ProgramRun("Au480_sigma", "Au480_sigmaQ"))
        {
            // The query is a single STX/ETX block, not an ASTM session.
            run.Send(STX + "R 0101       AUQ1" + ETX);
            // The answer names the sample, adds the patient name padded to 20 and the booked assay
            // code 01.
            Assert.Equal(STX + "S 0101       AUQ1    EM00000" + "JOHN".PadRight(20) + "01" + ETX, run.WaitReply(ETX));
            run.Send(ACK);
            // After the ACK the host is expected to close with the SE block.
            Assert.EndsWith(STX + "SE" + ETX, run.WaitReply("SE"));
        }
    }

    [Fact]
    public void CobasE411_Star_AnswersQuery() => Assert.Contains("O|1|70024|0^0^2^^S1^SC|^^^GLU^|R||||||A||||1||||||||||O\r",
        SerialAToC.QueryJob("CobasE411_Star", "70024", "GLU", Q("Q|1|^^70024^0^50001^2^^S1^SC||ALL||||||||O")));

    /// <summary>
    /// The query's "7^50001^2" is expected back in the O record with "SAMPLE^NORMAL" added, and the
    /// action code Q.
    /// </summary>
    [Fact]
    public void COBASE411_Elecsys_AnswersQuery() => Assert.Contains(STX + "3O|1|70022|7^50001^2^^SAMPLE^NORMAL|^^^GLU^|R||||||A||||||||||||||Q\r" + ETX,
        SerialAToC.QueryJob("COBASE411_Elecsys", "70022", "GLU", Q("Q|1|^70022^7^50001^2||ALL||||||||O")));

    [Fact]
    public void CobasE411_Report_AnswersQuery() => Assert.Contains(STX + "3O|1|70023|7^50001^^^SAMPLE^NORMAL|^^^GLU^|R||||||A||||||||||||||Q\r" + ETX,
        SerialAToC.QueryJob("CobasE411_Report", "70023", "GLU", Q("Q|1|^70023^7^50001^2||ALL||||||||O")));

    [Fact]
    public void Cobase411_AnswersQuery()
    {
        // Here the rack comes before the zero ("50001^0^2"), and the O record is expected to
        // repeat it in that order.
        string sent = SerialAToC.QueryJob("Cobase411", "70021", "GLU", Q("Q|1|^70021^50001^0^2||ALL||||||||O"));
        Assert.Contains(STX + "1H|\\^&||||||||||P||\r" + ETX, sent);
        Assert.Contains(STX + "3O|1|70021|50001^0^2^^SAMPLE^NORMAL|^^^GLU^|R||||||N||||||||||||||Q\r" + ETX, sent);
    }

    [Fact]
    public void Cobase_C111_AnswersQuery() => Assert.Contains(STX + "3O|1|70025||^^^GLU^|R||||||A||||||||||||||Q\r" + ETX,
        SerialAToC.QueryJob("Cobase_C111", "70025", "GLU", Q("Q|1|^70025||ALL||||||||O")));

    [Fact]
    public void BectonDicinson_AnswersQuery()
    {
        string sent = SerialAToC.QueryJob("BectonDicinson", "BDQ", "BC", Q("Q|1|^BDQ||^^^ALL||||||||O"));
        Assert.Contains(STX + "2P|1||BDQ||JOHN||30|Male||", sent);
        Assert.Contains(STX + "3O|1|BDQ^BDQ|||||", sent);
    }

    [Fact]
    public void Bactec_TORBENIA_AnswersQuery()
    {
        string sent = SerialAToC.QueryJob("Bactec_TORBENIA", "BTQ", "BC", new[] { "\u0001H|\\^&\rQ|1|^BTQ\rL|1\r" + EOT });
        Assert.Contains("P|1||BTQ||^JOHN|", sent);
        Assert.Contains("\rO|1|BTQ|||||", sent);
    }

    [Fact]
    public void CS400batch_SendsBatchOrder()
    {
        SerialAToC.Order("CS400batchQ", "CSB1", "GLU");
        // After this update the master row and the batch rows both carry CS400batchQ as the
        // machine ID.
        ProgramRun.Exec("update mac_machinemaster set MACHINEID='CS400batchQ' where MachineName='CS400batchQ'");
        ProgramRun.Exec("delete from mac_batch_list where Machine_ID='CS400batchQ'");
        // Six assays give six O records in frames 3 to 8; frame 8 is written as 0 because of
        // Frame's mod 8, and the terminator lands in frame 9, written as 1.
        foreach (string assay in new[] { "GLU", "UREA", "CREA", "CHOL", "TG", "ALT" })
            ProgramRun.Exec("insert into mac_batch_list(Machine_ID,LabNo,AssayNo) values('CS400batchQ','CSB1',@p0)", assay);
        // No query is sent: with SyncInterval=1000 the program starts the batch order on its own,
        // and Answer handles it.
        using (var run = new ProgramRun("CS400batch", "CS400batchQ", "SyncInterval=1000"))
        {
            string sent = SerialAToC.Answer(run);
            Assert.Contains(STX + "3O|1|CSB1^^^^N||^^^GLU|R|", sent);
            Assert.Contains(STX + "0O|6|CSB1^^^^N||^^^ALT|R|", sent);
            Assert.Contains(STX + "1L|1|N\r" + ETX, sent);
            // Every batch row for CSB1 is expected to be marked IsSent = 1 once the order is out.
            Assert.True(ProgramRun.Until(() => ProgramRun.Query("select IsSent from mac_batch_list where LabNo='CSB1'").Rows[0][0].ToString() == "1", 5000));
        }
    }

    /// <summary>A NAK ends the batch order with EOT; the next tick sends it again from its H record.</summary>
    [Fact]
    public void CS400batch_RestartsBatchOrderAfterNak()
    {
        // The batch rows and master row are set by hand, with MACHINEID equal to the name, without
        // booking a patient.
        ProgramRun.Exec("delete from mac_machinemaster where MachineName='CS400batchN'");
        ProgramRun.Exec("insert into mac_machinemaster(MACHINEID,MachineName) values('CS400batchN','CS400batchN')");
        ProgramRun.Exec("delete from mac_batch_list where Machine_ID='CS400batchN'");
        ProgramRun.Exec("insert into mac_batch_list(Machine_ID,LabNo,AssayNo) values('CS400batchN','CSB2','GLU')");
        using (var run = new ProgramRun("CS400batch", "CS400batchN", "SyncInterval=1000"))
        {
            // Waits for the ENQ, ACKs it, then waits for the end of the first frame.
            run.WaitReply(ENQ);
            run.Send(ACK);
            run.WaitReply("\n");
            run.Send("\u0015");
            // Everything after this EOT belongs to the retry.
            int at = run.WaitReply(EOT).IndexOf(EOT) + 1;
            Assert.True(ProgramRun.Until(() => run.Replies.IndexOf(ENQ, at) >= 0, 10000));
            run.Send(ACK);
            Assert.True(ProgramRun.Until(() => run.Replies.IndexOf("\n", at) >= 0, 5000));
            // The retry must start again from ENQ and frame 1 with the H record, not resume after
            // the refused frame.
            Assert.StartsWith(ENQ + STX + "1H|", run.Replies.Substring(at));
        }
    }
}

/// <summary>Sessions that follow one another: each stores only its own readings.</summary>
public class SecondSessionTests
{
    /// <summary>
    /// Local copies of the control characters.
    /// </summary>
    const string STX = SerialAToC.STX, ETX = SerialAToC.ETX, EOT = SerialAToC.EOT, ENQ = SerialAToC.ENQ, ACK = SerialAToC.ACK;

    [Fact]
    public void BACTALERT_SecondSession_StoresOnlyItsReadings()
    {
        using (var run = new ProgramRun("BACTALERT", "BACTALERT2"))
        {
            SerialAToC.Steps(run, SerialAToC.Astm("H|\\^&", "P|1", "O|1|BA1||^^^BC", "R|1|^^^1^^BCULT|+|", "L|1|N"));
            // Waits for the first session's row to be stored before the second session is sent.
            run.Observations(1);
            SerialAToC.Steps(run, SerialAToC.Astm("H|\\^&", "P|1", "O|1|BA2||^^^BC", "R|1|^^^1^^BCULT|-|", "L|1|N"));
            // Exactly two rows: the second session must not store BA1's reading again.
            Assert.Equal(new[] { "BA1|BACTALERT2_BCULT|POSITIVE", "BA2|BACTALERT2_BCULT|NEGATIVE" }, run.Observations(2));
        }
    }

    [Fact]
    public void BectonDicinson_SecondSession_StoresOnlyItsReadings()
    {
        ProgramRun.Exec("delete from mac_observation_bd where Machine_ID='BectonDicinson2'");
        using (var run = new ProgramRun("BectonDicinson", "BectonDicinson2"))
        {
            // The sessions have no R records, so each stores just its organism.
            SerialAToC.Steps(run, SerialAToC.Astm("H|\\^&", "P|1", "O|1|BEC1^^ECOLI", "L|1|N"));
            SerialAToC.Steps(run, SerialAToC.Astm("H|\\^&", "P|1", "O|1|BEC2^^KPNEU", "L|1|N"));
            ProgramRun.Until(() => ProgramRun.Query("select ID from mac_observation_bd where Machine_ID='BectonDicinson2'").Rows.Count >= 2, 10000);
            // After two rows appear, the short wait gives any duplicate row time to show up before
            // the check.
            System.Threading.Thread.Sleep(500);
            Assert.Equal(new[] { "BEC1|ECOLI", "BEC2|KPNEU" }, ProgramRun.Query("select LabNo, Reading from mac_observation_bd where Machine_ID='BectonDicinson2' order by ID")
                .Rows.Cast<System.Data.DataRow>().Select(d => d[0] + "|" + d[1]).ToArray());
        }
    }

    [Fact]
    public void Bactec_TORBENIA_SecondMessage_StoresOnlyItsReadings()
    {
        using (var run = new ProgramRun("Bactec_TORBENIA", "Bactec_TORBENIA2"))
        {
            // Written in one piece with no wait for a reply; Observations(1) then waits for the
            // stored row.
            run.Send("\u0001H|\\^&\rP|1\rO|1|BT1\rR|1|^^^^BACT|POS\rL|1\r" + EOT);
            run.Observations(1);
            run.Send("\u0001H|\\^&\rP|1\rO|1|BT2\rR|1|^^^^BACT|NEG\rL|1\r" + EOT);
            Assert.Equal(new[] { "BT1|Bactec_TORBENIA2_BACT|Positive", "BT2|Bactec_TORBENIA2_BACT|Negative" }, run.Observations(2));
        }
    }
}
