/*
 * Runs the program's serial-analyser interface classes end to end and checks what they write back
 * or store. Each test starts a ProgramRun for a class and a machine ID and writes the bytes an
 * analyser would send. It then checks either the replies or the observation rows. SerialA builds
 * those bytes (checksummed ASTM frames, whole ENQ-to-EOT sessions, fixed-column text frames) and
 * paces a conversation by waiting for the reply text to grow before sending the next part. Query
 * tests first call Order, which books assays in the database, and then use TakeOrder to play the
 * analyser's side of the program's own outgoing session.
 */
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>Frames an analyser sends, built as its interface class reads them, and its orders.</summary>
static class SerialA
{
    /// <summary>
    /// The ASCII control characters of the link layer: ENQ opens a session, STX and ETX (or ETB,
    /// used later) bound a frame's text, CR LF close a frame, EOT ends the session and ACK accepts
    /// the last message.
    /// </summary>
    public const string ENQ = "\u0005", STX = "\u0002", ETX = "\u0003", EOT = "\u0004", ACK = "\u0006", CR = "\r", LF = "\n";

    /// <summary>One ASTM frame: STX n text ETX checksum CR LF.</summary>
    public static string Frame(int n, string text)
    {
        // The frame number is written as n mod 8, so frames 8 and 9 go out as 0 and 1. The
        // checksummed body is that digit, the text and ETX, but not STX.
        string body = (n % 8) + text + ETX;
        // The checksum is the sum of the body's character codes mod 256, as two uppercase hex
        // digits. For a body of "1A" plus ETX: 49 + 65 + 3 = 117, which is "75".
        return STX + body + (body.Sum(c => (int)c) % 256).ToString("X2") + CR + LF;
    }

    /// <summary>ASTM frames, one record (ending CR) a frame.</summary>
    public static string Frames(params string[] records) =>
        string.Concat(records.Select((r, i) => Frame(i + 1, r + CR)));

    /// <summary>A whole ASTM session in one write: ENQ, the frames, EOT.</summary>
    public static string Astm(params string[] records) => ENQ + Frames(records) + EOT;

    /// <summary>Sends the parts one at a time, each after the program's answer to the one before.</summary>
    public static void Handshake(ProgramRun run, params string[] parts)
    {
        // Each part waits for its own answer, so a frame is never written before the program has
        // replied to the one before it.
        foreach (string p in parts)
        {
            // The reply length is taken before sending, so any growth after the send counts as the
            // answer to this part.
            int n = run.Replies.Length;
            run.Send(p);
            // The result of Until is not checked. A silent program does not fail here; the failure
            // shows in the test's later asserts instead.
            ProgramRun.Until(() => run.Replies.Length > n, 3000);
        }
    }

    /// <summary>After the program's ENQ, ACKs each frame it sends until its EOT; returns what it sent.</summary>
    public static string TakeOrder(ProgramRun run)
    {
        // The program must open its own session with ENQ first. On timeout, the exception carries
        // the traffic and window text so the failure can be read.
        if (!ProgramRun.Until(() => run.Replies.Contains(ENQ), 30000))
            throw new System.Exception("no ENQ; traffic: " + run.Traffic + " window: " + run.Window);
        // Only text from the first ENQ on is searched for EOT, and at most 12 ACKs are sent. For
        // example, a header, patient, order and terminator in four frames takes one ACK for the
        // ENQ and four for the frames, five in all, before the EOT shows up.
        for (int i = 0; i < 12 && !run.Replies.Substring(run.Replies.IndexOf(ENQ)).Contains(EOT); i++)
        {
            int n = run.Replies.Length;
            run.Send(ACK);
            // Each ACK waits for the next frame, just as Handshake does; a missing answer only
            // uses up the wait.
            ProgramRun.Until(() => run.Replies.Length > n, 3000);
            // The pause comes after each answer and before the loop checks again for EOT.
            Thread.Sleep(100);
        }
        // The result runs from the program's ENQ through its EOT. Callers search it with Contains
        // and BadChecksums, so earlier replies such as the ACKs to the query are left out.
        return run.Replies.Substring(run.Replies.IndexOf(ENQ));
    }

    /// <summary>A Beckman AU text frame: STX, kind ("D ", "R "...), the sample number at labAt, blocks at blocksAt, ETX.</summary>
    public static string Au(string kind, string labNo, int labAt, int blocksAt, string blocks) =>
        STX + (kind.PadRight(labAt) + labNo).PadRight(blocksAt) + blocks + ETX;

    /// <summary>A batch of AU frames: DB, the frame, DE, each written after a pause.</summary>
    public static void AuBatch(ProgramRun run, string frame)
    {
        // The three frames are written 400 apart with no wait for replies, so callers read replies
        // or rows only after the whole batch has gone out.
        foreach (string f in new[] { STX + "DB" + ETX, frame, STX + "DE" + ETX })
        {
            run.Send(f);
            Thread.Sleep(400);
        }
    }

    /// <summary>The frames in what was sent whose checksum (the sum after STX up to ETX or ETB) is wrong.</summary>
    public static string[] BadChecksums(string sent) =>
        System.Text.RegularExpressions.Regex.Matches(sent, "\u0002([^\u0002\u0003\u0017]*[\u0003\u0017])(..)")
            .Cast<System.Text.RegularExpressions.Match>()
            .Where(m => (m.Groups[1].Value.Sum(c => (int)c) % 256).ToString("X2") != m.Groups[2].Value)
            .Select(m => m.Value).ToArray();

    /// <summary>An order for the lab number on the analyser named machine, as select_MachineOrder reads it.</summary>
    public static void Order(string machine, string labNo, string pname, params string[] assays)
    {
        // Deleting first lets a test run again against the same database without duplicate machine
        // and parameter rows.
        ProgramRun.Exec("delete from mac_machinemaster where MACHINEID=@p0", machine);
        ProgramRun.Exec("delete from mac_machineparam where MACHINEID=@p0", machine);
        ProgramRun.Exec("insert into mac_machinemaster(MACHINEID,MachineName) values(@p0,@p0)", machine);
        // Each assay gets one parameter row, one parameter-master row and one mac_data row, all
        // tied to this lab number.
        foreach (string a in assays)
        {
            // Machine_ParamID is machine + "_" + assay and LabObservation_ID is machine + "-" +
            // assay. For Order("MQ", "LAB6", name, "PT") these are "MQ_PT" and "MQ-PT".
            ProgramRun.Exec("insert into mac_machineparam(Machine_ParamID,MACHINEID,AssayNo) values(@p0,@p1,@p2)", machine + "_" + a, machine, a);
            // Old rows are cleared only for the assays named in this call; other observations of
            // the machine stay.
            ProgramRun.Exec("delete from mac_param_master where LabObservation_ID=@p0", machine + "-" + a);
            ProgramRun.Exec("delete from mac_data where LabObservation_ID=@p0", machine + "-" + a);
            ProgramRun.Exec("insert into mac_param_master(LabObservation_ID,Machine_ParamID) values(@p0,@p1)", machine + "-" + a, machine + "_" + a);
            // Patient ID, age and gender are fixed here. The AU query test later overwrites Age
            // and Gender through the "-" in LabObservation_ID.
            ProgramRun.Exec("insert into mac_data(LabNo,LabObservation_ID,PName,PatientID,Age,Gender) values(@p0,@p1,@p2,'PID9','40','Male')", labNo, machine + "-" + a, pname);
        }
    }
}

/// <summary>ASTM analysers that send a whole session, ENQ to EOT, and get ACKs.</summary>
public class AstmSessionAbToAiTests
{
    /// <summary>
    /// Each case is one session's records and the rows the class should store. Not every result
    /// becomes a row: the "----" PLT value and the second coagulation result have none, and the
    /// first case also stores the O record's specimen field as a sample-type row.
    /// </summary>
    [Theory]
    [InlineData("ABL80", new[] { "H|\\^&|||ABL80", "P|1||LAB1", "O|1|LAB1||^^^ALL|R||||||||||Blood|||", "R|1|^^^pH|7.40|", "R|2|^^^pO2|95.0|mmHg", "L|1|N" },
        new[] { "LAB1|ABL80_sampletype|Blood", "LAB1|ABL80_pH|7.40", "LAB1|ABL80_pO2|95.0" })]
    [InlineData("ABX_CS_60", new[] { "H|\\^&|||CS60", "P|1", "O|1|LAB2||^^^CBC", "R|1|^^^WBC|7.5|10^3/uL", "R|2|^^^RBC|4.50|10^6/uL", "R|3|^^^PLT|----|", "L|1|N" },
        new[] { "LAB2|ABX_CS_60_WBC|7.5", "LAB2|ABX_CS_60_RBC|4.50" })]
    [InlineData("ACL10000", new[] { "H|\\^&|||ACL", "P|1", "O|1|LAB3||^^^PT", "R|1|^^^PT|12.5|s", "R|2|^^^INR|1.10|INR", "L|1|N" },
        new[] { "LAB3|ACL10000_PT|12.5" })]
    [InlineData("AIA360", new[] { "H|\\^&|||AIA", "P|1", "O|1|LAB4||^^^CEA", "R|1|^^^CEA|2.5|ng/mL", "R|2|^^^AFP|8.1|ng/mL", "L|1|N" },
        new[] { "LAB4|AIA360_CEA|2.5", "LAB4|AIA360_AFP|8.1" })]
    public void AstmSession_StoresReadings(string cls, string[] records, string[] rows)
    {
        // Astm puts the whole session in a single write, so the class has to split ENQ, frames and
        // EOT out of one chunk rather than answering each in turn. ACK is passed to SerialJob as
        // the reply.
        ProgramRun.SerialJob(cls, SerialA.Astm(records), rows, SerialA.ACK);
    }

    /// <summary>
    /// This message has no framing at all: comma-separated lines whose "#" test code and "Conc"
    /// value become the stored parameter and reading.
    /// </summary>
    [Theory]
    [InlineData("AIA360_NotASTM", "SampleID=,LAB5,Test,#AFP,Conc,12.3\r\nSampleID=,LAB5,Test,#CEA,Conc,1.4\r\n", new[] { "LAB5|AIA360_NotASTM_AFP|12.3", "LAB5|AIA360_NotASTM_CEA|1.4" })]
    public void TextMessage_StoresReadings(string cls, string message, string[] rows)
    {
        ProgramRun.SerialJob(cls, message, rows);
    }

    /// <summary>
    /// The query asks for LAB6. The host must answer with an order record in its own checksummed
    /// session, and then still store a result session the analyser starts while the host wants the
    /// line.
    /// </summary>
    [Theory]
    [InlineData("ACL10000", "Q|1|^LAB6^1^2^3", "O|1|LAB6|1^2^3^^SAMPLE^NORMAL|^^^PT^|R")]
    public void AstmQuery_SendsOrder(string cls, string query, string order)
    {
        // Bookings go to the machine ID cls + "Q", which Order resets, and not to the ID the
        // readings tests store under.
        SerialA.Order(cls + "Q", "LAB6", "JOHN SMITH", "PT");
        using (var run = new ProgramRun(cls, cls + "Q"))
        {
            // The query session is written in one piece, as in the readings test.
            run.Send(SerialA.Astm("H|\\^&", query, "L|1|N"));
            string sent = SerialA.TakeOrder(run);
            Assert.True(sent.Contains(order), sent);
            // BadChecksums takes the text after each STX up to ETX or ETB, then the two characters
            // after it. It keeps the frames whose sum mod 256 differs, so an empty result means
            // every frame sent checks.
            Assert.Empty(SerialA.BadChecksums(sent));
            // The analyser answers the host's next ENQ with its own: its session goes first and is stored.
            run.Send(SerialA.Astm("H|\\^&", query, "L|1|N"));
            // Splitting on ENQ gives more than two pieces once the replies hold at least two ENQs,
            // that is once the program has opened its second session after this repeated query.
            ProgramRun.Until(() => run.Replies.Split(SerialA.ENQ[0]).Length > 2, 30000);
            // The analyser answers with an ENQ of its own instead of an ACK, then sends a result
            // session one part per reply.
            SerialA.Handshake(run, SerialA.ENQ, SerialA.Frames("H|\\^&", "P|1", "O|1|LAB6||^^^PT", "R|1|^^^PT|12.5|s", "L|1|N"), SerialA.EOT);
            // Only the one PT row from this session is expected under the query machine ID.
            Assert.Equal(new[] { "LAB6|" + cls + "Q_PT|12.5" }, run.Observations(1));
        }
    }
}

/// <summary>Beckman AU analysers: STX/ETX text frames, results in fixed-width blocks, orders on "R " frames.</summary>
public class AuTests
{
    /// <summary>
    /// RQ is the order request for sample 1001 and SQ is the head of the reply to it, with the same
    /// fields after the "R " or "S " kind. UQ is that head for sample 1002, which is never booked.
    /// NoName is twenty blanks where a booked order carries the patient name.
    /// </summary>
    const string RQ = "R 01010001   1001                ", SQ = "S 01010001   1001                ";
    const string UQ = "S 01010001   1002                ", NoName = "                    ";

    /// <summary>
    /// Each case gives the class, the columns of the lab number and of the blocks, one result pair
    /// in that class's block layout, and the two parameter IDs expected. The first case's blocks
    /// carry no code, and its IDs are numbered by position. In the Polo case the stored ID is the
    /// code with its padding, and the LIFE case stores the bare code.
    /// </summary>
    [Theory]
    [InlineData("AU400", 13, 110, "    95.0 r     180 r", "AU400_1", "AU400_2")]
    [InlineData("AU400_LIFE", 13, 64, "01  95.0  02   180  ", "01", "02")]
    [InlineData("AU400_Latest", 13, 104, "001 95.0  002  180  ", "AU400_Latest_001", "AU400_Latest_002")]
    [InlineData("AU400_Polo", 13, 64, "097   95.0098    180", "097  ", "098  ")]
    [InlineData("AU480_DNA", 13, 64, "01  95.0  02   180  ", "AU480_DNA_01", "AU480_DNA_02")]
    [InlineData("AU480_MAXGalrerel", 13, 64, "001  95.0  002   180  ", "AU480_MAXGalrerel_001", "AU480_MAXGalrerel_002")]
    [InlineData("AU480_MAXGalrerel_1", 13, 64, "001  95.0  002   180  ", "AU480_MAXGalrerel_1_001", "AU480_MAXGalrerel_1_002")]
    [InlineData("AU480_evmeria_3", 13, 64, "001  95.0  002   180  ", "AU480_evmeria_3_001", "AU480_evmeria_3_002")]
    [InlineData("AU5800", 13, 64, "001  95.0  002   180  ", "AU5800_001", "AU5800_002")]
    [InlineData("AU680", 13, 64, "01  95.0  02   180  ", "AU680_01", "AU680_02")]
    [InlineData("AU680_CRL", 13, 64, "01  95.0  02   180  ", "AU680_CRL_01", "AU680_CRL_02")]
    [InlineData("AU680_CrlUni", 27, 64, "01  95.0  02   180  ", "AU680_CrlUni_01", "AU680_CrlUni_02")]
    [InlineData("AU680_Max", 13, 64, "001  95.0  002   180  ", "AU680_Max_001", "AU680_Max_002")]
    [InlineData("AU700", 13, 64, "001  95.0  002   180  ", "AU700_001", "AU700_002")]
    public void AuResults_StoresReadings(string cls, int labAt, int blocksAt, string blocks, string param1, string param2)
    {
        // The machine ID equals the class name, so the expected parameter IDs start with the class
        // name where a prefix is used.
        using (var run = new ProgramRun(cls, cls))
        {
            // With labAt 13 and blocksAt 64, the 12-character kind "D 0101000100" is padded to 13,
            // so "1001" sits at columns 13 to 16 after STX; spaces then fill to column 64, where
            // the blocks begin.
            SerialA.AuBatch(run, SerialA.Au("D 0101000100", "1001", labAt, blocksAt, blocks));
            // Rows come back in block order: the first block's value 95.0, then the second's 180.
            Assert.Equal(new[] { "1001|" + param1 + "|95.0", "1001|" + param2 + "|180" }, run.Observations(2));
        }
    }

    /// <summary>A result text and an order query are acknowledged, as the texts before and after
    /// them are, before anything else goes back.</summary>
    [Theory]
    [InlineData("AU400_Latest", "R  0101" + "1001                ")]
    [InlineData("AU5800", RQ)]
    [InlineData("AU680", RQ)]
    [InlineData("AU680_Max", RQ)]
    public void AuAcksResultAndQuery(string cls, string request)
    {
        using (var run = new ProgramRun(cls, cls))
        {
            // DB, the result frame and DE are three texts, and the request is the fourth, hence
            // four ACKs.
            SerialA.AuBatch(run, SerialA.Au("D 0101000100", "1001", 13, 64, "001  95.0  002   180  "));
            run.Send(SerialA.STX + request + SerialA.ETX);
            // StartsWith demands that the four ACKs are the first replies, so an order frame
            // written before the fourth ACK fails the test.
            Assert.True(ProgramRun.Until(() => run.Replies.StartsWith(SerialA.ACK + SerialA.ACK + SerialA.ACK + SerialA.ACK), 5000), run.Replies);
        }
    }

    /// <param name="head">{age}: the age of one born 1980-05-20, as booked.</param>
    /// <param name="unbooked">The reply to the unbooked sample 1002 asked next (null: not asked).</param>
    /// <param name="gender">The patient's sex as booked; none booked goes out as a blank.</param>
    [Theory]
    [InlineData("AU400_LIFE", RQ, SQ + "    EM00000", "          JOHN SMITH0102")]
    [InlineData("AU400_Latest", "R  0101" + "1001                ", "S  0101                1001    EM00000", "          JOHN SMITH                PID9                    001002")]
    [InlineData("AU400_Polo", RQ, SQ + "    EM00000", "                PID90102")]
    [InlineData("AU480_DNA", RQ, SQ + "    EM00000", "JOHN SMITH          0102")]
    [InlineData("AU480_MAXGalrerel", RQ, SQ + "    EM00000", "JOHN SMITH            1  2", UQ + "    EM00000" + NoName)]
    [InlineData("AU480_MAXGalrerel_1", RQ, "S 01010001   1001       1001    EM{age}00", "JOHN SMITH            1  2", "S 01010001   1002       1002    E00000" + NoName)]
    [InlineData("AU480_MAXGalrerel_1", RQ, "S 01010001   1001       1001    E {age}00", "JOHN SMITH            1  2", null, "")]
    [InlineData("AU480_evmeria_3", RQ, SQ + "    EM00000", "JOHN SMITH            1  2", UQ + "    EM00000" + NoName)]
    [InlineData("AU5800", RQ, SQ + "    EM{age}00", "JOHN SMITH            1  2", UQ + "    E00000" + NoName)]
    [InlineData("AU5800", RQ, SQ + "    E {age}00", "JOHN SMITH            1  2", null, "")]
    [InlineData("AU680", RQ, SQ + "    E      PID9", "0102")]
    [InlineData("AU680_CRL", RQ, SQ + "    EM00000PID9", "0102")]
    [InlineData("AU680_Max", RQ, SQ + "    EM", "JOHN SMITH            1  2", UQ + "    E00000" + NoName)]
    [InlineData("AU680_Max", RQ, SQ + "    E {age}00", "JOHN SMITH            1  2", null, "")]
    [InlineData("AU700", RQ, SQ + "    EM00000", "JOHN SMITH            1  2", UQ + "    EM00000" + NoName)]
    public void AuQuery_SendsOrder(string cls, string request, string head, string tail, string unbooked = null, string gender = "Male")
    {
        // The tail ends with the test codes in the class's own width. "1  2" or "001002" marks
        // classes booked with codes "1" and "2"; the rest use "01" and "02".
        bool three = tail.EndsWith("1  2") || tail.EndsWith("001002");
        SerialA.Order(cls + "Q", "1001", "JOHN SMITH", three ? new[] { "1", "2" } : new[] { "01", "02" });
        // Age holds a birth date and Gender the case's value, set on every observation of this
        // machine through the "Q-" prefix. An empty gender is how the blank-sex cases are booked.
        ProgramRun.Exec("update mac_data set Age='1980-05-20', Gender=@p1 where LabObservation_ID like @p0", cls + "Q-%", gender);
        // The age is whole years to today: yyyyMMdd as a number minus 19800520, divided by 10000.
        // The day before the 46th birthday gives 459999 and so 45, written "045"; the birthday
        // itself gives 460000 and "046".
        head = head.Replace("{age}", ((int.Parse(System.DateTime.Now.ToString("yyyyMMdd")) - 19800520) / 10000).ToString("000"));
        // The third argument passes a setting to the run; the expected heads do not show the
        // sample type.
        using (var run = new ProgramRun(cls, cls + "Q", "SampleType=URINE"))
        {
            // An RB frame goes first with a pause, so the request arrives as a separate write.
            run.Send(SerialA.STX + "RB" + SerialA.ETX);
            Thread.Sleep(400);
            run.Send(SerialA.STX + request + SerialA.ETX);
            // WaitReply returns the replies once the given text appears. Waiting for the tail with
            // ETX means the whole order frame has arrived.
            string reply = run.WaitReply(tail + SerialA.ETX);
            // The head must follow STX directly, so a field shifted by even one column fails here.
            Assert.Contains(SerialA.STX + head, reply);
            Assert.Contains(tail + SerialA.ETX, reply);
            // Cases without an unbooked reply end after the order; the rest go on to a second,
            // unbooked sample.
            if (unbooked == null) return;
            // The ACK accepts the order. The program then ends its batch with an SE frame, which
            // must come before the next request is sent.
            run.Send(SerialA.ACK);
            run.WaitReply("SE" + SerialA.ETX);
            // The same request with 1002 asks for a sample that has no booking.
            run.Send(SerialA.STX + request.Replace("1001", "1002") + SerialA.ETX);
            // The reply to the unbooked sample uses the UQ head, and its name field is blank.
            Assert.Contains(SerialA.STX + unbooked + SerialA.ETX, run.WaitReply(unbooked + SerialA.ETX));
        }
    }

    [Fact]
    public void AuQuery_ResendsOrderOnNakAndEndsOnAck()
    {
        // Only code 01 is booked, so the order ends in "01" after the name field.
        SerialA.Order("AU480_DNAN", "1001", "JOHN SMITH", "01");
        using (var run = new ProgramRun("AU480_DNA", "AU480_DNAN"))
        {
            run.Send(SerialA.STX + RQ + SerialA.ETX);
            // This is the whole order frame expected for 1001: SQ, the sex and other fixed fields,
            // the name padded to its width, and the one code.
            string order = SerialA.STX + SQ + "    EM00000JOHN SMITH          01" + SerialA.ETX;
            run.WaitReply(order);
            // U+0015 is NAK, the rejection of the frame just sent.
            run.Send("\u0015");
            // Splitting on the order text gives three pieces only when the order appears exactly
            // twice: the first send and one resend after the NAK.
            Assert.True(ProgramRun.Until(() => run.Replies.Split(new[] { order }, System.StringSplitOptions.None).Length == 3, 5000), run.Replies);
            run.Send(SerialA.ACK);
            // After the ACK, the SE frame must follow the last order directly, with no third copy
            // in between.
            Assert.EndsWith(order + SerialA.STX + "SE" + SerialA.ETX, run.WaitReply("SE" + SerialA.ETX));
        }
    }
}

/// <summary>Printed reports and other plain-text messages.</summary>
public class AvghisToAccurexTests
{
    static string Lines(int count, params string[] at)
    {
        // Starts with count empty lines. The pairs in at are a line index as text, then that
        // line's text. An index at or past count throws.
        var l = Enumerable.Range(0, count).Select(i => "").ToArray();
        for (int i = 0; i < at.Length; i += 2) l[int.Parse(at[i])] = at[i + 1];
        // Lines are joined with CRLF and get no break at the end. For example, Lines(3, "1", "x")
        // is CRLF, "x", CRLF.
        return string.Join("\r\n", l);
    }

    /// <param name="firstPart">The length of a first piece sent alone (0: none).</param>
    [Theory]
    [InlineData("AVGHIS", 0)]
    [InlineData("AVGHIS2", 2)]
    public void AVGHIS_StoresReport(string machine, int firstPart)
    {
        string report = Lines(17, "0", "--- Sample Report ---", "3", "Operator ID  LAB11", "8", "pH         7.400", "9", "pCO2       40.0 mmHg",
            "10", "pO2        95.0 mmHg", "14", "Reference Ranges", "15", "pH         7.350 7.450") + "\r\n\n\n\n\n";
        using (var run = new ProgramRun("AVGHIS", machine))
        {
            // With firstPart 2, the first two characters go alone and the rest of the report
            // follows after the program's reply or the wait, so the class must join a report that
            // arrives in pieces.
            if (firstPart > 0) SerialA.Handshake(run, report.Substring(0, firstPart));
            run.Send(report.Substring(firstPart));
            // The report is answered with an ACK.
            Assert.Contains(SerialA.ACK, run.WaitReply(SerialA.ACK));
            Assert.Equal(new[] { "LAB11|" + machine + "_pH|7.400", "LAB11|" + machine + "_pCO2|40.0", "LAB11|" + machine + "_pO2|95.0" }, run.Observations(3));
        }
    }

    /// <summary>
    /// Each case gives the line that names the sample and its index, the three reading lines in
    /// that class's spacing, and the values expected. The last case has no space before "=" and
    /// keeps decimals such as "101.0".
    /// </summary>
    [Theory]
    [InlineData("AVL9180", "Sample ID LAB12", 9, new[] { "Na =140 mmol/L", "K  =4.12 mmol/L", "Cl =101 mmol/L" }, "140", "4.12", "101")]
    [InlineData("AVL9180_g", "Sample ID LAB12", 9, new[] { "Na =140 mmol/L", "K  =4.12 mmol/L", "Cl =101 mmol/L" }, "140", "4.12", "101")]
    [InlineData("AVL9180_max", "Sample ID LAB12", 10, new[] { "Na=140.2 mmol/L", "K =4.12 mmol/L", "Cl=101.0 mmol/L" }, "140.2", "4.12", "101.0")]
    public void AvlReport_SavedThroughMapBarcode(string cls, string idLine, int idAt, string[] readings, string na, string k, string cl)
    {
        string report = Lines(idAt + 6, idAt.ToString(), idLine, "11", readings[0], "12", readings[1], "13", readings[2]);
        using (var run = new ProgramRun(cls, cls))
        {
            run.Send(SerialA.STX + report + SerialA.ETX);
            // The rows are expected under LAB12 once SaveMapBarcode has been given that lab
            // number, not under the sample line's text.
            run.SaveMapBarcode("LAB12");
            // This only waits for the first three rows, so that the error page below comes after
            // them.
            run.Observations(3);
            // A short printout (an error page) stores nothing, and the next report only its own rows.
            run.Send(SerialA.STX + "Error\r\n" + SerialA.ETX);
            // The pause gives the short error printout time to be taken before the next report
            // arrives.
            Thread.Sleep(1000);
            run.Send(SerialA.STX + report + SerialA.ETX);
            run.SaveMapBarcode("LAB16");
            // There are six rows in all: the first report's three under LAB12, then the same three
            // under LAB16. The error page adds none, and the first report's rows are not stored
            // again.
            Assert.Equal(new[] { "LAB12", "LAB16" }.SelectMany(l => new[] { l + "|" + cls + "_Na|" + na, l + "|" + cls + "_K|" + k, l + "|" + cls + "_Cl|" + cl }), run.Observations(6));
        }
    }

    [Fact]
    public void AVLNEW_vallavex_StoresIdentifiedSample()
    {
        // The lab number travels in the P record's third field, and the O record has no specimen
        // ID, so the rows are stored under LAB13 with no barcode step.
        ProgramRun.SerialJob("AVLNEW_vallavex", SerialA.Astm("H|\\^&", "P|1||LAB13|", "O|1|||^^^LYTE|R||||||||", "R|1|^^^Na|140|mmol/L", "R|2|^^^K|4.1|mmol/L", "L|1|N"),
            new[] { "LAB13|AVLNEW_vallavex_Na|140", "LAB13|AVLNEW_vallavex_K|4.1" }, SerialA.ACK);
    }

    /// <summary>
    /// These P records carry no lab number: one has only a name. The sample then has to be given
    /// one through SaveMapBarcode, and each case uses its own machine ID.
    /// </summary>
    [Theory]
    [InlineData("P|1", "AVLNEW_vallavexU")]
    [InlineData("P|1||||JOHN SMITH", "AVLNEW_vallavexP")]
    public void AVLNEW_vallavex_UnidentifiedSampleGoesThroughMapBarcode(string pRecord, string machine)
    {
        using (var run = new ProgramRun("AVLNEW_vallavex", machine))
        {
            run.Send(SerialA.Astm("H|\\^&", pRecord, "O|1|||^^^LYTE|R||||||||", "R|1|^^^Na|140|mmol/L", "R|2|^^^K|4.1|mmol/L", "L|1|N"));
            // The pause lets the whole one-write session be taken before the lab number is
            // supplied.
            Thread.Sleep(1500);
            run.SaveMapBarcode("LAB13U");
            Assert.Equal(new[] { "LAB13U|" + machine + "_Na|140", "LAB13U|" + machine + "_K|4.1" }, run.Observations(2));
        }
    }

    [Fact]
    public void Abacus_StoresReport()
    {
        string[] tests = { "WBC", "RBC", "HGB", "HCT", "MCV", "MCH", "MCHC", "PLT" };
        // The report is 31 lines of filler, each long enough that the class's line layout is
        // filled out.
        var lines = Enumerable.Range(0, 31).Select(i => "Abacus report line " + i + " ......................").ToArray();
        // The first line begins with U+0001 before the report name.
        lines[0] = "\u0001Abacus";
        lines[9] = "Patient ID\tLAB14";
        for (int i = 0; i < 8; i++) lines[21 + i] = tests[i] + "\t\t" + (i + 1) + ".5\tunit";
        // The lines are joined with LF, and the report ends with LF and then EOT. The expected
        // rows are built from the same test list and values.
        ProgramRun.SerialJob("Abacus", string.Join("\n", lines) + "\n\u0004", tests.Select((t, i) => "LAB14|Abacus_" + t + "|" + (i + 1) + ".5").ToArray(), SerialA.ACK);
    }

    [Fact]
    public void Accurex_Talnovan_SavedThroughMapBarcode()
    {
        // The lab number is alone on the third LF-separated line and the readings follow "name=".
        // The space in "GLU= 95" does not reach the stored value "95".
        string report = "2026-12-13 10:00\nAccurex chemistry analyser report, printed result sheet\nLAB15\n"
            + "Operator: lab technician on duty, morning shift, bench 3\nGLU= 95 mg/dL\nUREA=30 mg/dL\n"
            + "End of report, please verify the results before release\n";
        using (var run = new ProgramRun("Accurex_Talnovan", "Accurex_Talnovan"))
        {
            run.Send(report);
            // The report's own lab number line is used only through SaveMapBarcode; the rows are
            // checked after LAB15 is given.
            run.SaveMapBarcode("LAB15");
            Assert.Equal(new[] { "LAB15|Accurex_Talnovan_GLU|95", "LAB15|Accurex_Talnovan_UREA|30" }, run.Observations(2));
        }
    }
}

/// <summary>ASTM analysers that send one record a frame and answer order queries.</summary>
public class Access2ToAdagioTests
{
    /// <summary>
    /// Each case gives the text the program's order session must contain. The heal class sends a P
    /// record with the booked sex: "M" for Male, "U" when the gender is empty. The last case checks
    /// frame-level text: the O record is frame 1 and ends with CR and ETX.
    /// </summary>
    [Theory]
    [InlineData("Access2", "O|1|LAB8||^^^APTT\\^^^PT|R||||||A||||Serum")]
    [InlineData("Access2_evmeria", "O|1|LAB8||^^^APTT\\^^^PT|R||||||A||||Serum")]
    [InlineData("Access2_heal", "P|1|LAB8|||JOHN SMITH^^^^||40|M|||||")]
    [InlineData("Access2_heal", "P|1|LAB8|||JOHN SMITH^^^^||40|U|||||", "")]
    [InlineData("AceElite_Bi", "O|2|LAB8||^^^PT|||||||||||^||||||||||O||||||")]
    [InlineData("AdviaCentaurXP", "O|1|LAB8||^^^APTT^\\^^^PT^|R")]
    [InlineData("AdviaCentaurXPT", "O|1|LAB8||^^^APTT^\\^^^PT^|R")]
    [InlineData("AdviaCentaurXP_New", "O|1|LAB8||^^^APTT^\\^^^PT^|R")]
    [InlineData("AdviaCentaurXP_TORBENIA", "O|1|LAB8||^^^APTT^\\^^^PT^|R")]
    [InlineData("Advia_CenturaCP", "O|2|LAB8||^^^PT^^|||")]
    [InlineData("Advia_CenturaCP_New", "O|2|LAB8||^^^PT^^|||")]
    [InlineData("Advia_CenturaCP_tellevik", "O|2|LAB8||^^^PT^^|||")]
    [InlineData("Advia_CenturaCpNew", "O|2|LAB8||^^^PT^^|||")]
    [InlineData("ArchitectCi800", "O|1|LAB8||^^^APTT")]
    [InlineData("Architect_i1000SR", "O|1|LAB8||^^^APTT")]
    [InlineData("Architect_i1000Sig", "O|1|LAB8||^^^APTT")]
    [InlineData("AdviaImmulite", "1O|1|LAB8||^^^APTT^\\^^^PT^|R|19931011091233|19931011091233\r\u0003")]
    public void FramedQuery_SendsOrder(string cls, string order, string gender = "Male")
    {
        // APTT and PT are booked for LAB8, so multi-test orders can list both with the class's
        // repeat delimiter.
        SerialA.Order(cls + "Q", "LAB8", "JOHN SMITH", "APTT", "PT");
        // The booked gender is changed only for the cases that pass one; the rest keep "Male".
        ProgramRun.Exec("update mac_data set Gender=@p1 where LabObservation_ID like @p0", cls + "Q-%", gender);
        using (var run = new ProgramRun(cls, cls + "Q"))
        {
            // One class gets the query in a single write; the rest get it one frame per reply, the
            // way an analyser waiting for ACKs sends it.
            if (cls == "AceElite_Bi") run.Send(SerialA.Astm("H|\\^&", "Q|1|^LAB8||||", "L|1|N"));
            else SerialA.Handshake(run, SerialA.ENQ, SerialA.Frame(1, "H|\\^&\r"), SerialA.Frame(2, "Q|1|^LAB8||||\r"), SerialA.Frame(3, "L|1|N\r"), SerialA.EOT);
            // The order session must follow the query, and it is read up to the program's EOT.
            string sent = SerialA.TakeOrder(run);
            Assert.True(sent.Contains(order), sent);
            Assert.Empty(SerialA.BadChecksums(sent));
        }
    }

    [Fact]
    public void Advia_CenturaCP_tellevik_SendsBatchOnTimer()
    {
        // Two batch rows for LAB21-2 are queued for this machine, one for TSH and one for FT4.
        ProgramRun.Exec("delete from mac_batch_list where Machine_ID='CPBATCH'");
        ProgramRun.Exec("insert into mac_batch_list(Machine_ID,LabNo,AssayNo) values('CPBATCH','LAB21-2','TSH'),('CPBATCH','LAB21-2','FT4')");
        // SyncInterval=1000 sets the batch timer, so more than one tick fits inside the waits
        // below.
        using (var run = new ProgramRun("Advia_CenturaCP_tellevik", "CPBATCH", "SyncInterval=1000"))
        {
            // The analyser takes the first frame, then waits past a tick before its next ACK.
            Assert.True(ProgramRun.Until(() => run.Replies.Contains(SerialA.ENQ), 30000));
            // Only the ENQ is ACKed; the program's first frame is then left unanswered.
            SerialA.Handshake(run, SerialA.ACK);
            // 2500 is more than two ticks of the 1000 interval, so the timer gets its chance to
            // start another session.
            Thread.Sleep(2500);
            // Exactly one ENQ means the ticks that came during the open session did not start a
            // second one.
            Assert.Equal(1, run.Replies.Count(c => c == SerialA.ENQ[0]));
            // TakeOrder now ACKs the rest of the session through its EOT.
            string sent = SerialA.TakeOrder(run);
            // The order carries LAB21, not "LAB21-2", and the two assays get O sequence numbers 1
            // and 2.
            Assert.Contains("O|1|LAB21||^^^TSH^^|||", sent);
            Assert.Contains("O|2|LAB21||^^^FT4^^|||", sent);
            Assert.Empty(SerialA.BadChecksums(sent));
            // Both batch rows must be marked IsSent once the session has gone out.
            Assert.True(ProgramRun.Until(() => ProgramRun.Query("select 1 from mac_batch_list where Machine_ID='CPBATCH' and IsSent=1").Rows.Count == 2, 5000));
            // Nothing is sent for 3000 after that, so rows already marked sent do not go out again
            // on later ticks.
            run.SendsNothingFor(3000);
        }
    }

    /// <summary>
    /// In the first case, results of the same test with different units are told apart by a unit
    /// suffix, PT_s and PT_INR. In the second, the specimen ID "17-42^1" is stored as "1742",
    /// without the hyphen or the part after "^".
    /// </summary>
    [Theory]
    [InlineData("AceElite_Bi", new[] { "H|\\^&", "P|1", "O|1|LAB17||^^^PT", "R|1|^^^PT|12.5|s||N||F", "R|2|^^^PT|1.10|INR||N||F", "L|1|N" }, new[] { "LAB17|AceElite_Bi_PT_s|12.5", "LAB17|AceElite_Bi_PT_INR|1.10" })]
    [InlineData("AclEliteAstm", new[] { "H|\\^&", "P|1", "O|1|17-42^1||^^^PT", "R|1|^^^PT|12.5|s", "R|2|^^^INR|1.10|", "L|1|N" }, new[] { "1742|AclEliteAstm_PT|12.5", "1742|AclEliteAstm_INR|1.10" })]
    public void AstmSession_StoresReadings(string cls, string[] records, string[] rows)
    {
        ProgramRun.SerialJob(cls, SerialA.Astm(records), rows, SerialA.ACK);
    }

    [Fact]
    public void Acl_Elite_StoresElectrolytes()
    {
        // A 69-character line of spaces, with the lab number at column 22 and Na, K and Cl at
        // columns 44, 54 and 62.
        char[] line = new string(' ', 69).ToCharArray();
        foreach (var (at, text) in new[] { (22, "LAB18"), (44, "140.2"), (54, "4.12"), (62, "101.5") }) text.CopyTo(0, line, at, text.Length);
        // The one line goes between ENQ and EOT with CRLF, in a single write.
        ProgramRun.SerialJob("Acl_Elite", SerialA.ENQ + new string(line) + "\r\n" + SerialA.EOT,
            new[] { "LAB18|Acl_Elite_Na|140.2", "LAB18|Acl_Elite_K|4.12", "LAB18|Acl_Elite_Cl|101.5" }, SerialA.ACK);
    }

    [Fact]
    public void Adagio_Micro_StoresSusceptibility()
    {
        // Clearing this machine's susceptibility rows lets the single-row assert below hold across
        // runs.
        ProgramRun.Exec("delete from mac_observation_adagio where Machine_ID='Adagio_Micro'");
        // No mac observation rows are expected. The result goes to mac_observation_adagio, which
        // the next lines read.
        ProgramRun.SerialJob("Adagio_Micro", SerialA.Astm("H|\\^&|||AdagioMicro", "P|1|LAB19|||DOE^JANE", "O|1|LAB19^1^A^Escherichia coli||",
            "R|1|^^^AMP^NOR^RIS|S|", "R|2|^^^AMP^NOR^MIC|<=2|", "R|3|^^^AMP^NOR^DIA|Susceptible|", "L|1|N"), new string[0], SerialA.ACK);
        // The wait's result is not checked; the assert below fails if no row arrives.
        ProgramRun.Until(() => ProgramRun.Query("select 1 from mac_observation_adagio where Machine_ID='Adagio_Micro'").Rows.Count > 0, 10000);
        var row = ProgramRun.Query("select LabNo, Machine_ParamID, ParamName, Reading, RIS, Interpretation from mac_observation_adagio where Machine_ID='Adagio_Micro'").Rows.Cast<System.Data.DataRow>()
            .Select(r => string.Join("|", r.ItemArray)).ToArray();
        // The three R records for one antibiotic make one row. It holds the organism from the O
        // record's fourth component, the antibiotic code, the MIC as the reading, the RIS letter
        // and the interpretation text.
        Assert.Equal(new[] { "LAB19|Escherichia coli|AMP|<=2|S|Susceptible" }, row);
    }
}

/// <summary>Analysers with protocols of their own: polls, sequence characters, FS-separated fields.</summary>
public class AdviaXPandPlusToAdvia2120Tests
{
    /// <summary>
    /// FS (U+001C) separates fields inside an STX/ETX frame.
    /// </summary>
    const char FS = '\u001c';

    /// <summary>
    /// FsFrame has no checksum and no frame number: just STX, the fields joined by FS, and ETX.
    /// </summary>
    static string FsFrame(params string[] fields) => SerialA.STX + string.Join(FS.ToString(), fields) + SerialA.ETX;

    [Fact]
    public void Advia_XPandPlus_StoresResultMessage()
    {
        // The lab number is the fourth field. Each test then takes four fields (code, value, unit,
        // empty), and "CS" is the last field. The expected reply is an ACK and then an "M" frame
        // whose fields are "A" and empty.
        ProgramRun.SerialJob("Advia_XPandPlus", FsFrame("R", "1", "2", "LAB24", "4", "5", "6", "7", "8", "9", "10", "GLU", "95", "mg/dl", "", "CHOL", "180", "mg/dl", "", "CS"),
            new[] { "LAB24|Advia_XPandPlus_GLU|95", "LAB24|Advia_XPandPlus_CHOL|180" }, SerialA.ACK + SerialA.STX + "M" + FS + "A" + FS + FS);
    }

    [Fact]
    public void Advia_XPandPlus_AnswersPollWithBatchAndMarksItSent()
    {
        // The batch below needs a master row for machine XPB.
        ProgramRun.Exec("delete from mac_machinemaster where MACHINEID='XPB'");
        ProgramRun.Exec("insert into mac_machinemaster(MACHINEID,MachineName) values('XPB','XPB')");
        ProgramRun.Exec("delete from mac_batch_list where Machine_ID='XPB'");
        // Both rows carry MacNo M77, and the order below identifies the sample by that MacNo
        // rather than by LAB25.
        ProgramRun.Exec("insert into mac_batch_list(Machine_ID,LabNo,MacNo,AssayNo) values('XPB','LAB25','M77','GLU'),('XPB','LAB25','M77','CHOL')");
        using (var run = new ProgramRun("Advia_XPandPlus", "XPB"))
        {
            // The poll frame is "P" with one field.
            run.Send(FsFrame("P", "1"));
            // The order lists the MacNo, then the assay count 2, then GLU and CHOL, each field
            // ended by FS.
            string order = "D" + FS + "0" + FS + "0" + FS + "A" + FS + FS + "M77" + FS + "2" + FS + FS + "0" + FS + "1" + FS + "**" + FS + "1" + FS + "2" + FS + "GLU" + FS + "CHOL" + FS;
            Assert.Contains(SerialA.STX + order, run.WaitReply("CHOL" + FS));
            // The "M" frame with "A" accepts the order, and only then are the two batch rows
            // marked IsSent.
            run.Send(FsFrame("M", "A", ""));
            Assert.True(ProgramRun.Until(() => ProgramRun.Query("select 1 from mac_batch_list where MacNo='M77' and IsSent=1").Rows.Count == 2, 5000));
        }
    }

    /// <summary>An Advia 1800 record: the text after STX and frame digit, fields at their columns.</summary>
    static string Columns(int length, params object[] at)
    {
        // Builds the record from a line of spaces with each text written at its column. A text
        // running past length throws.
        char[] line = new string(' ', length).ToCharArray();
        for (int i = 0; i < at.Length; i += 2) ((string)at[i + 1]).CopyTo(0, line, (int)at[i], ((string)at[i + 1]).Length);
        return new string(line);
    }

    [Theory]
    [InlineData("Advia1800")]
    [InlineData("Advia1800_bi")]
    public void Advia1800_StoresResultRecord(string cls)
    {
        // This 83-column record has its kind "R" at column 0, the lab number at column 25, and two
        // result blocks at columns 45 and 64, each a code then a value.
        string record = Columns(83, 0, "R", 4, "02", 17, "1", 25, "LAB26", 45, "001     95.00      ", 64, "002    180.00H     ");
        using (var run = new ProgramRun(cls, cls))
        {
            SerialA.Handshake(run, SerialA.ENQ, SerialA.Frame(1, record + SerialA.CR), SerialA.EOT);
            // The second value "180.00H" is stored as "180.00", so a trailing flag is not part of
            // the reading.
            Assert.Equal(new[] { "LAB26|" + cls + "_001|95.00", "LAB26|" + cls + "_002|180.00" }, run.Observations(2));
        }
    }

    /// <summary>
    /// Head is the start of the order text after STX. Tail is its end, where the codes are written
    /// zero-filled or space-filled by class.
    /// </summary>
    [Theory]
    [InlineData("Advia1800", "1O 0101002N0LAB1800Q     ", "001M002M \u0003")]
    [InlineData("Advia1800_bi", "1O 0101002N0LAB1800Q     ", "  1M  2M \u0003")]
    public void Advia1800_AnswersQuery(string cls, string head, string tail)
    {
        SerialA.Order(cls + "Q", "LAB1800Q", "JOHN SMITH", "1", "2");
        using (var run = new ProgramRun(cls, cls + "Q"))
        {
            // The query record has "Q", spaces, and the lab number at column 9.
            SerialA.Handshake(run, SerialA.ENQ, SerialA.Frame(1, "Q        LAB1800Q  " + SerialA.CR), SerialA.EOT);
            string sent = SerialA.TakeOrder(run);
            Assert.True(sent.Contains(SerialA.STX + head) && sent.Contains(tail), sent);
        }
    }

    [Fact]
    public void Alliphax_StoresReading()
    {
        // The value after "RESULT=" is stored to one decimal with the "%" dropped: 6.54% becomes
        // 6.5, under code 1.
        ProgramRun.SerialJob("Alliphax", SerialA.STX + "R01LAB22 A1C 01 02 03 04 05 RESULT=6.54% END" + SerialA.ETX, new[] { "LAB22|Alliphax_1|6.5" }, SerialA.ACK);
    }

    /// <summary>
    /// The check character is the XOR of every character of text, placed before ETX. For "0I " CR
    /// LF: 0x30 ^ 0x49 ^ 0x20 ^ 0x0D ^ 0x0A = 0x5E, the character "^".
    /// </summary>
    static string Lrc(string text) => SerialA.STX + text + (char)text.Aggregate(0, (x, c) => x ^ c) + SerialA.ETX;

    [Fact]
    public void Advia2120_PollsAtStartAndAfterEachEcho()
    {
        using (var run = new ProgramRun("Advia2120", "Advia2120P"))
        {
            // The program polls on its own right after starting, with the sequence digit 0.
            Assert.Contains(Lrc("0I \r\n"), run.WaitReply(Lrc("0I \r\n")));
            // The echo is the bare digit "0", without a frame.
            run.Send("0");
            // The next poll carries sequence digit 1 and must come directly after the first.
            Assert.EndsWith(Lrc("0I \r\n") + Lrc("1S \r\n"), run.WaitReply(Lrc("1S \r\n")));
        }
    }

    /// <summary>
    /// Each frame holds "1R" and the lab number on one line, then code-value blocks, "|F|", CRLF
    /// and U+007F before ETX. The expected reply is the digit "1" and then a "1Z" frame.
    /// </summary>
    [Theory]
    [InlineData("LAB23", "001  250 002 7.50 003 4.50 ", new[] { "LAB23|Advia2120_001|250", "LAB23|Advia2120_002|7.50", "LAB23|Advia2120_003|4.50" })]
    [InlineData("LAB24", "002 7.05 ", new[] { "LAB24|Advia2120_002|7.05" })]
    public void Advia2120_StoresResultFrameAndAnswersZ(string labNo, string blocks, string[] rows)
    {
        // Code 001 is multiplied by the shipped PLT setting.
        ProgramRun.SerialJob("Advia2120", SerialA.STX + "1R 000000000" + labNo + "\r\n" + blocks + "|F|\r\n" + "\u007f" + SerialA.ETX,
            rows, "1" + SerialA.STX + "1Z                 0\r\n");
    }
}

/// <summary>ACL analysers: ENQ, frames and EOT each wait for the ACK; records share frames.</summary>
public class AclTests
{
    static readonly string[] Acls = { "ACL500", "ACLTOP300", "ACLTOP300vsh", "ACLTOP700" };

    [Theory]
    [InlineData("ACL500")]
    [InlineData("ACLTOP300")]
    [InlineData("ACLTOP300vsh")]
    [InlineData("ACLTOP700")]
    public void AclSession_StoresReadings(string cls)
    {
        // Machine ID and class are the same, so the parameter IDs start with the class name.
        using (var run = new ProgramRun(cls, cls))
        {
            // Two sessions: the second stores its own rows only; its R record is split over two
            // frames (ETB, then the next frame).
            SerialA.Handshake(run, SerialA.ENQ, SerialA.Frame(1, "H|@^\\|||ACL\rP|1\rO|1|LAB7||^^^PT\rR|1|^^^PT|12.5|s\rR|2|^^^FIB|310|mg/dL\rL|1|N\r"), SerialA.EOT);
            // This only waits for the first session's two rows, so that the second session starts
            // after they are stored.
            run.Observations(2);
            // The first frame of the second session ends with ETB (U+0017) in the middle of the R
            // record, after "^^^P".
            string etb = "1H|@^\\|||ACL\rP|1\rO|1|LAB7B||^^^PT\rR|1|^^^P\u0017";
            // The ETB frame's checksum is computed by hand over its text including ETB. Frame 2
            // carries the rest, "T|13.0|s", so joined the record reads "R|1|^^^PT|13.0|s".
            SerialA.Handshake(run, SerialA.ENQ, SerialA.STX + etb + (etb.Sum(c => (int)c) % 256).ToString("X2") + SerialA.CR + SerialA.LF, SerialA.Frame(2, "T|13.0|s\rL|1|N\r"), SerialA.EOT);
            Thread.Sleep(1000);
            // Three rows in all: the two from the first session and 13.0 for LAB7B. The first
            // session's rows are not stored again.
            Assert.Equal(new[] { "LAB7|" + cls + "_PT_s|12.5", "LAB7|" + cls + "_FIB_mg/dL|310", "LAB7B|" + cls + "_PT_s|13.0" }, run.Observations(3));
        }
    }

    /// <summary>
    /// A component after the test code, such as "^1" or "^DOSE", is not part of the stored ID, and
    /// values such as "2.45^N" or "1.10/2" keep only the number. For "LAB21-2", the "-2" comes out
    /// as a fourth field "|2" of each row.
    /// </summary>
    [Theory]
    [InlineData("ARBAXL640", new[] { "H|\\^&", "P|1", "O|1|LAB9^1||^^^MIC", "R|1|^^^CEF/30^MIC|4|", "R|2|^^^AMP^MIC|16|", "L|1|N" }, new[] { "LAB9|ARBAXL640_CEF|4", "LAB9|ARBAXL640_AMP|16" })]
    [InlineData("Access2", new[] { "H|\\^&", "P|1", "O|1|LAB16||^^^TSH", "R|1|^^^TSH^1|2.45|uIU/mL", "R|2|^^^FT4^1|1.10|ng/dL", "L|1|N" }, new[] { "LAB16|Access2_TSH|2.45", "LAB16|Access2_FT4|1.10" })]
    [InlineData("Access2_evmeria", new[] { "H|\\^&", "P|1", "O|1|LAB16||^^^TSH", "R|1|^^^TSH^1|2.45^N|uIU/mL||N||F||||20261213100000", "L|1|N" }, new[] { "LAB16|Access2_evmeria_TSH|2.45" })]
    [InlineData("Access2_heal", new[] { "H|\\^&", "P|1", "O|1|LAB16||^^^TSH", "R|1|^^^TSH^1|2.45|uIU/mL||N||F||||20261213100000", "L|1|N" }, new[] { "LAB16|Access2_heal_TSH|2.45" })]
    [InlineData("AdviaCentaurXP", new[] { "H|\\^&", "P|1", "O|1|LAB20^1||^^^TSH", "R|1|^^^TSH^DOSE|2.45|uIU/mL||N||F||||20261213100000", "R|2|^^^FT4^DOSE|1.10|ng/dL||N||F||||20261213100000", "L|1|N" }, new[] { "LAB20|AdviaCentaurXP_TSH|2.45", "LAB20|AdviaCentaurXP_FT4|1.10" })]
    [InlineData("AdviaCentaurXPT", new[] { "H|\\^&", "P|1", "O|1|LAB20^1||^^^TSH", "R|1|^^^TSH^DOSE|2.45|uIU/mL||N||F||||20261213100000", "R|2|^^^FT4^DOSE|1.10|ng/dL||N||F||||20261213100000", "L|1|N" }, new[] { "LAB20|AdviaCentaurXPT_TSH|2.45", "LAB20|AdviaCentaurXPT_FT4|1.10" })]
    [InlineData("AdviaCentaurXP_New", new[] { "H|\\^&", "P|1", "O|1|LAB20^1||^^^TSH", "R|1|^^^TSH^DOSE|2.45|uIU/mL||N||F||||20261213100000", "R|2|^^^FT4^DOSE|1.10|ng/dL||N||F||||20261213100000", "L|1|N" }, new[] { "LAB20|AdviaCentaurXP_New_TSH|2.45", "LAB20|AdviaCentaurXP_New_FT4|1.10" })]
    [InlineData("AdviaCentaurXP_TORBENIA", new[] { "H|\\^&", "P|1", "O|1|LAB20^1||^^^TSH", "R|1|^^^TSH^DOSE|2.45|uIU/mL||N||F||||20261213100000", "R|2|^^^FT4^DOSE|1.10|ng/dL||N||F||||20261213100000", "L|1|N" }, new[] { "LAB20|AdviaCentaurXP_TORBENIA_TSH|2.45", "LAB20|AdviaCentaurXP_TORBENIA_FT4|1.10" })]
    [InlineData("Advia_CenturaCP", new[] { "H|\\^&", "P|1", "O|1|LAB20||^^^TSH", "R|1|^^^TSH^DOSE|2.45|uIU/mL||N||F||||20261213100000", "R|2|^^^FT4^DOSE|1.10|ng/dL||N||F||||20261213100000", "L|1|N" }, new[] { "LAB20|Advia_CenturaCP_TSH|2.45", "LAB20|Advia_CenturaCP_FT4|1.10" })]
    [InlineData("Advia_CenturaCP_New", new[] { "H|\\^&", "P|1", "O|1|LAB20||^^^TSH", "R|1|^^^TSH^DOSE|2.45|uIU/mL||N||F||||20261213100000", "R|2|^^^FT4^DOSE|1.10|ng/dL||N||F||||20261213100000", "L|1|N" }, new[] { "LAB20|Advia_CenturaCP_New_TSH|2.45", "LAB20|Advia_CenturaCP_New_FT4|1.10" })]
    [InlineData("Advia_CenturaCP_New", new[] { "H|\\^&", "P|1", "O|1|LAB21-2||^^^TSH", "R|1|^^^TSH^DOSE|2.45|uIU/mL||N||F||||20261213100000", "R|2|^^^FT4^DOSE|1.10|ng/dL||N||F||||20261213100000", "L|1|N" }, new[] { "LAB21|Advia_CenturaCP_New_TSH|2.45|2", "LAB21|Advia_CenturaCP_New_FT4|1.10|2" })]
    [InlineData("Advia_CenturaCP_tellevik", new[] { "H|\\^&", "P|1", "O|1|LAB20||^^^TSH", "R|1|^^^TSH^DOSE|2.45|uIU/mL||N||F||||20261213100000", "R|2|^^^FT4^DOSE|1.10|ng/dL||N||F||||20261213100000", "L|1|N" }, new[] { "LAB20|Advia_CenturaCP_tellevik_TSH|2.45", "LAB20|Advia_CenturaCP_tellevik_FT4|1.10" })]
    [InlineData("Advia_CenturaCpNew", new[] { "H|\\^&", "P|1", "O|1|LAB20||^^^TSH", "R|1|^^^TSH^DOSE|2.45|uIU/mL||N||F||||20261213100000", "R|2|^^^FT4^DOSE|1.10|ng/dL||N||F||||20261213100000", "L|1|N" }, new[] { "LAB20|Advia_CenturaCpNew_TSH|2.45", "LAB20|Advia_CenturaCpNew_FT4|1.10" })]
    [InlineData("ArchitectCi800", new[] { "H|\\^&", "P|1", "O|1|LAB20||^^^TSH", "R|1|^^^TSH^UNDILUTED^1^F|2.45|uIU/mL||N||F||||20261213100000", "R|2|^^^FT4^UNDILUTED^1^F|1.10|ng/dL||N||F||||20261213100000", "L|1|N" }, new[] { "LAB20|ArchitectCi800_TSH|2.45", "LAB20|ArchitectCi800_FT4|1.10" })]
    [InlineData("Architect_i1000SR", new[] { "H|\\^&", "P|1", "O|1|LAB20||^^^TSH", "R|1|^^^TSH^UNDILUTED^1^F|2.45|uIU/mL||N||F||||20261213100000", "R|2|^^^FT4^UNDILUTED^1^F|1.10|ng/dL||N||F||||20261213100000", "L|1|N" }, new[] { "LAB20|Architect_i1000SR_TSH|2.45", "LAB20|Architect_i1000SR_FT4|1.10" })]
    [InlineData("Architect_i1000Sig", new[] { "H|\\^&", "P|1", "O|1|LAB20||^^^TSH", "R|1|^^^TSH^UNDILUTED^1^F|2.45|uIU/mL||N||F||||20261213100000", "R|2|^^^FT4^UNDILUTED^1^F|1.10|ng/dL||N||F||||20261213100000", "L|1|N" }, new[] { "LAB20|Architect_i1000Sig_TSH|2.45", "LAB20|Architect_i1000Sig_FT4|1.10" })]
    [InlineData("AdviaImmulite", new[] { "H|\\^&", "P|1", "O|1|LAB20^1||^^^TSH", "R|1|^^^TSH|2.45|uIU/mL", "R|2|^^^FT4|1.10/2|ng/dL", "L|1|N" }, new[] { "LAB20|AdviaImmulite_TSH|2.45", "LAB20|AdviaImmulite_FT4|1.10" })]
    public void FramedSession_StoresReadings(string cls, string[] records, string[] rows)
    {
        using (var run = new ProgramRun(cls, cls))
        {
            // ENQ, one frame per record numbered from 1, and EOT go out one at a time, each after
            // the program's reply.
            SerialA.Handshake(run, new[] { SerialA.ENQ }.Concat(records.Select((r, i) => SerialA.Frame(i + 1, r + SerialA.CR))).Concat(new[] { SerialA.EOT }).ToArray());
            // WithSuffix(rows) is passed to Observations, so the rows can be compared with the
            // trailing "|2" of the suffix case.
            Assert.Equal(rows, run.Observations(rows.Length, suffix: ProgramRun.WithSuffix(rows)).ToArray());
        }
    }

    /// <param name="unbooked">The records for a second, unbooked sample LAB8X asked in the same query (null: not asked).</param>
    [Theory]
    [InlineData("ARBAXL640", "O|1|LAB8||^^^APTT^\\^^^PT^|R|")]
    [InlineData("ACL500", "P|1||||^JOHN-SMITH||||||||\rO|1|LAB8||^^^APTT@^^^PT|||||||||||P||||||||||Q\r", "P|2||||^||||||||\rO|1|LAB8X|||||||||||||P||||||||||Q\rL|1|F\r")]
    [InlineData("ACLTOP300", "O|1|LAB8||^^^APTT@^^^PT|")]
    [InlineData("ACLTOP300vsh", "O|1|LAB8||^^^APTT@^^^PT|R|", "P|2||||^||||||||\rO|1|LAB8X||")]
    [InlineData("ACLTOP700", "O|1|LAB8||^^^APTT@^^^PT|", "P|2||||^||||||||\rO|1|LAB8X||")]
    public void AclQuery_SendsOrder(string cls, string order, string unbooked = null)
    {
        SerialA.Order(cls + "Q", "LAB8", "JOHN SMITH", "APTT", "PT");
        using (var run = new ProgramRun(cls, cls + "Q"))
        {
            // The H record declares "@" as the repeat delimiter, so a second sample is asked in
            // the same Q record as "@^LAB8X".
            SerialA.Handshake(run, SerialA.ENQ, SerialA.Frame(1, "H|@^\\|||ACL\rQ|1|^LAB8" + (unbooked == null ? "" : "@^LAB8X") + "||||\rL|1|N\r"), SerialA.EOT);
            string sent = SerialA.TakeOrder(run);
            // With no unbooked sample, the second check is Contains(""), which always holds.
            // Otherwise the unbooked sample's P and O records must also appear in the order.
            Assert.True(sent.Contains(order) && sent.Contains(unbooked ?? ""), sent);
            Assert.Empty(SerialA.BadChecksums(sent));
        }
    }
}
