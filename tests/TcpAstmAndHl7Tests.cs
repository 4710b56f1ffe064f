/*
 * End-to-end tests that start the program with one machine class listening on a loopback port,
 * then play the analyser, the hospital or the stainer over TCP and check the replies and stored
 * rows. TcpAstmAndHl7 builds the settings, the ASTM frames and the MLLP blocks, and seeds the
 * database. It must be called before Start so the program sees the seeded rows. TcpPeer holds one
 * connection. A background thread gathers every byte that arrives, so the tests poll Replies
 * instead of blocking on reads. Tests where the program dials out use TcpPeer.Accept on their own
 * listener instead of Connect.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>Helpers of the TCP interfaces with ASTM or HL7 sessions: the analyser or peer on loopback TCP.</summary>
static class TcpAstmAndHl7
{
    public const string ENQ = "\u0005", ACK = "\u0006", EOT = "\u0004", VT = "\u000b", FS = "\u001c";

    /// <summary>The program started with the class listening on a free loopback port.</summary>
    public static ProgramRun Start(string machineClass, out int port, params string[] settings)
    {
        // The port is only known to be free when FreePort runs, so the program and the peer are
        // given this same value straight away.
        port = ProgramRun.FreePort();
        // The settings start with PortNo and IPAddress, followed by any extra ones. Dots in the
        // class name become underscores, so "Hl7Server.HL7Server_Vitros" becomes
        // "Hl7Server_HL7Server_Vitros"; Rows applies the same change to the parameter prefix.
        return new ProgramRun(machineClass, machineClass.Replace('.', '_'),
            new[] { "PortNo=" + port, "IPAddress=127.0.0.1" }.Concat(settings).ToArray());
    }

    /// <summary>"LabNo|Param|Reading" rows (';' between rows) with the machine's prefix put
    /// before each Param.</summary>
    public static string[] Rows(string machineClass, string rows) =>
        rows.Split(';').Select(r => r.Split('|')).Select(f => f[0] + "|" + machineClass.Replace('.', '_') + "_" + f[1] + "|" + f[2]).ToArray();

    /// <summary>An ASTM frame: STX, frame number, record, CR, ETX, checksum, CR LF.</summary>
    public static string Astm(int fn, string record)
    {
        // The checksum covers the frame number, the record, the CR and the ETX, but not the STX.
        string body = fn + record + "\r\u0003";
        // The checksum is the low byte of the byte sum, in two upper-case hex digits. For fn 1 and
        // "L|1|N", the bytes 49+76+124+49+124+78+13+3 add to 516, and 516 & 0xFF = 4 gives "04".
        // Encoding.ASCII turns any non-ASCII character into '?' before summing.
        return "\u0002" + body + (Encoding.ASCII.GetBytes(body).Sum(b => b) & 0xFF).ToString("X2") + "\r\n";
    }

    /// <summary>An HL7 message (segments separated by '\n' in the text) wrapped in MLLP.</summary>
    public static string Mllp(string segments) => VT + segments.Replace("\n", "\r") + "\r" + FS + "\r";

    /// <summary>The hospital's web services (stubs/HisHl7Services.py) on a free loopback port;
    /// the settings that point the class at them are returned in "settings".</summary>
    public static System.Diagnostics.Process WebServices(string log, out string[] settings)
    {
        int port = ProgramRun.FreePort();
        // UseShellExecute is false, so python3 is started directly with the port and the log path
        // as its two arguments. The caller owns the process and must kill it, because disposing a
        // Process object does not end the process.
        var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3", Path.Combine(ProgramRun.Repo, "stubs", "HisHl7Services.py") + " " + port + " " + log) { UseShellExecute = false });
        // Both service URLs point at the same port and differ only in their path.
        // SyncInterval=1000 is returned so the services are called about once a second during the
        // test.
        settings = new[] { "HL7WebService=http://127.0.0.1:" + port + "/HL7WebService", "BookingService=http://127.0.0.1:" + port + "/BookingService", "ServiceID=LAB1", "SyncInterval=1000" };
        return p;
    }

    /// <summary>One unsent sample of the batch list of the machine, its only row.</summary>
    public static void Batch(string machineId, string macNo, string assay)
    {
        // All batch rows of the machine are deleted first, so the order sent is the only one
        // pending for that machine.
        ProgramRun.Exec("delete from mac_batch_list where Machine_ID=@p0", machineId);
        // Machine_Param is machineId and assay joined by '_'. For example, ("Stream_Lab_RXL",
        // "12") gives "Stream_Lab_RXL_12", which SendsBatchOrder then expects inside the order
        // record.
        ProgramRun.Exec("insert into mac_batch_list(Machine_ID,LabNo,MacNo,AssayNo,Machine_Param,PName,Patient_id,Age,DOB,Gender) values(@p0,'LABB',@p1,@p2,@p3,'JOHN SMITH','PT1','45Y','1980-05-06','Male')",
            machineId, macNo, assay, machineId + "_" + assay);
    }

    /// <summary>Books the tests (assay numbers) of a lab number on a machine, as
    /// select_MachineOrder reads them.</summary>
    public static void Seed(string machineId, string machineName, string labNo, params string[] assays)
    {
        // "insert ignore" keeps reruns from failing on the machine and parameter rows that already
        // exist.
        ProgramRun.Exec("insert ignore into mac_machinemaster(MACHINEID,MachineName) values(@p0,@p1)", machineId, machineName);
        foreach (string a in assays)
        {
            // The observation key is machine, lab number and assay joined by '-'. For example,
            // Seed("QSysmexTcp", "SysmexTcp", "ORD5", "TSH") uses "QSysmexTcp-ORD5-TSH" and the
            // parameter "QSysmexTcp_TSH".
            string lo = machineId + "-" + labNo + "-" + a;
            ProgramRun.Exec("insert ignore into mac_machineparam(Machine_ParamID,MACHINEID,AssayNo) values(@p0,@p1,@p2)", machineId + "_" + a, machineId, a);
            // The old parameter and data rows of the key are deleted before new ones are inserted,
            // so each assay has exactly one fresh row per run, with the gender reset to "Male".
            ProgramRun.Exec("delete from mac_param_master where LabObservation_ID=@p0", lo);
            ProgramRun.Exec("delete from mac_data where LabObservation_ID=@p0", lo);
            ProgramRun.Exec("insert into mac_param_master(LabObservation_ID,Machine_ParamID) values(@p0,@p1)", lo, machineId + "_" + a);
            ProgramRun.Exec("insert into mac_data(LabNo,LabObservation_ID,PName,PatientID,Age,Gender) values(@p0,@p1,'JOHN SMITH','PT1','40','Male')", labNo, lo);
        }
    }
}

/// <summary>The analyser's or peer's end of a TCP connection.</summary>
sealed class TcpPeer : IDisposable
{
    readonly TcpClient client;
    readonly NetworkStream stream;
    /// <summary>
    /// This buffer holds every byte received on the connection. It only grows, and it is shared
    /// between the reader thread and the test thread under a lock on itself.
    /// </summary>
    readonly MemoryStream received = new MemoryStream();

    TcpPeer(TcpClient c)
    {
        client = c;
        stream = c.GetStream();
        // The reader thread appends each chunk that arrives until Read returns 0 when the peer
        // closes. Any exception, such as the one raised when Dispose closes the socket, simply
        // ends the thread.
        var reader = new Thread(() =>
        {
            byte[] buf = new byte[8192];
            try
            {
                int n;
                while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                    lock (received) received.Write(buf, 0, n);
            }
            catch (Exception) { }
        });
        // As a background thread it does not keep the test process alive after the tests finish.
        reader.IsBackground = true;
        reader.Start();
    }

    /// <summary>Connects to the program's listener, again until it listens.</summary>
    public static TcpPeer Connect(int port, int ms = 20000)
    {
        TcpClient c = null;
        // The program may not be listening yet, so a refused connection returns false and the
        // attempt is repeated. c is only assigned when a connection succeeds.
        ProgramRun.Until(() => { try { c = new TcpClient("127.0.0.1", port); return true; } catch (SocketException) { return false; } }, ms);
        // If no attempt succeeded within ms, c is still null.
        if (c == null) throw new Exception("nothing listens on " + port);
        return new TcpPeer(c);
    }

    /// <summary>Waits for the program's connection on the listener.</summary>
    public static TcpPeer Accept(TcpListener l, int ms = 20000)
    {
        // If nothing connects within ms, the test fails with "no connection". Otherwise t.Result
        // is the accepted client.
        var t = l.AcceptTcpClientAsync();
        if (!t.Wait(ms)) throw new Exception("no connection");
        return new TcpPeer(t.Result);
    }

    public void Send(string text)
    {
        // Code page 28591 maps each character from 0 to 255 to exactly one byte. Control
        // characters and text therefore go out byte for byte, and Replies decodes them back the
        // same way.
        byte[] b = Encoding.GetEncoding(28591).GetBytes(text);
        stream.Write(b, 0, b.Length);
        stream.Flush();
    }

    /// <summary>
    /// Each read copies the whole buffer under the lock. It returns everything received since the
    /// connection opened, not just the newest reply.
    /// </summary>
    public string Replies { get { lock (received) return Encoding.GetEncoding(28591).GetString(received.ToArray()); } }

    public string WaitReply(string contains, int ms = 10000)
    {
        ProgramRun.Until(() => Replies.Contains(contains), ms);
        return Replies;
    }

    /// <summary>
    /// The count is the length lost when every copy is removed, divided by the length of s. For
    /// Replies of ACK "x" ACK, (3 − 1) / 1 = 2. Matches never overlap.
    /// </summary>
    public int Count(string s) => (Replies.Length - Replies.Replace(s, "").Length) / s.Length;

    /// <summary>Sends and waits for one more ACK.</summary>
    public void SendAcked(string text)
    {
        // Because the count is taken before sending, only an ACK that arrives after this send can
        // satisfy the wait. Any ACK byte counts, wherever it appears in the replies.
        int acks = Count(TcpAstmAndHl7.ACK);
        Send(text);
        Assert.True(ProgramRun.Until(() => Count(TcpAstmAndHl7.ACK) > acks, 10000), "no ACK for " + text + ": " + Replies);
    }

    /// <summary>One ASTM session: ENQ, each record in a frame, every one answered with ACK, EOT.</summary>
    public void Session(params string[] records)
    {
        SendAcked(TcpAstmAndHl7.ENQ);
        // Frame numbers run 1 to 7 and then wrap to 0, so the eighth record goes in frame 0.
        for (int i = 0; i < records.Length; i++) SendAcked(TcpAstmAndHl7.Astm((i + 1) % 8, records[i]));
        // The EOT gets no ACK, so it is sent without waiting.
        Send(TcpAstmAndHl7.EOT);
    }

    /// <summary>Takes the order's ENQ and refuses its first frame with a NAK; returns the replies
    /// up to the EOT that ends the transfer.</summary>
    public string RefuseFirstFrame()
    {
        // WaitReply searches all the replies, so an ENQ that arrived earlier also satisfies this
        // wait.
        WaitReply(TcpAstmAndHl7.ENQ);
        Send(TcpAstmAndHl7.ACK);
        // Every frame built like Astm ends in CR LF, so the first "\n" marks the end of the first
        // frame.
        WaitReply("\n");
        // This sends the NAK that refuses the frame.
        Send("\u0015");
        // The return value is all replies up to and past the EOT. Its length can be passed to
        // ReceiveOrder as the from position for the next transfer.
        return WaitReply(TcpAstmAndHl7.EOT);
    }

    /// <summary>Takes the analyser's side of an order transfer: after the ENQ (the first one sent
    /// from the given point of the replies on), ACKs each thing that comes until the EOT, and
    /// returns what came from the ENQ on.</summary>
    public string ReceiveOrder(int ms = 15000, int from = 0)
    {
        // Only an ENQ at or after the from position counts, so an earlier transfer in the same
        // buffer is skipped.
        Assert.True(ProgramRun.Until(() => Replies.IndexOf(TcpAstmAndHl7.ENQ, from) >= 0, ms), "no ENQ: " + Replies);
        // acked holds the reply length at which the last ACK was sent. -1 lets the first quiet
        // moment be answered.
        int acked = -1;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            string r = Replies;
            // The text is cut at the first ENQ from the from position on, so the EOT test and the
            // returned text cover only this transfer.
            string after = r.Substring(r.IndexOf(TcpAstmAndHl7.ENQ, from));
            if (after.Contains(TcpAstmAndHl7.EOT)) return after;
            Thread.Sleep(300);
            // An ACK is sent only after 300 ms with no new bytes and only once per reply length.
            // For example: the ENQ arrives (length 1) and goes quiet, so an ACK is sent and acked
            // becomes 1; then a frame raises the length to 40, it goes quiet, and a second ACK is
            // sent.
            if (Replies.Length == r.Length && r.Length > acked) { acked = r.Length; Send(TcpAstmAndHl7.ACK); }
        }
        throw new Exception("no EOT after the order: " + Replies);
    }

    public void Dispose()
    {
        // Closing the client also makes the reader thread's pending Read end.
        try { client.Close(); } catch (Exception) { }
    }
}

/// <summary>ASTM interfaces on TCP: each stores the readings of one session.</summary>
public class TcpAstmTests
{
    /// <summary>
    /// Each case sends its records as one ASTM session and expects exactly the listed rows. R
    /// records with "----" or "NoResult" readings have no expected row. Readings such as "7.5^N"
    /// and "4.52/x" are expected as 7.5 and 4.52.
    /// </summary>
    [Theory]
    [InlineData("GlobalCentralLink", "H|\\^&|||Analyser\nP|1\nO|1|LAB1||^^^CBC\nR|1|^^^WBC|7.5^N|10^3/uL\nR|2|^^^HGB|----|g/dL\nL|1|N", "LAB1|WBC|7.5")]
    [InlineData("Machine.Responce910_Net", "H|\\^&|||R910\nP|1\nO|1|LAB2||^^^GLU\nR|1|^^^GLU|95|mg/dL\nL|1|N", "LAB2|GLU|95")]
    [InlineData("IFlush1800_ASTM", "H|\\^&|||IFlash\nP|1\nO|1|1|LAB3|^^^TSH\nR|1|TSH^1|2.5^N|uIU/mL\nL|1|N", "LAB3|TSH|2.5")]
    [InlineData("HL7Server_Vitros", "H|\\^&|||VITROS\nP|1\nO|1|LAB4^1||^^^1.0+GLU+1.0\nR|1|^^^1.0+GLU+1.0|95|mg/dL\nR|2|^^^1.0+NA+1.0|NoResult|\nL|1|N", "LAB4|GLU|95")]
    [InlineData("Hl7Server.HL7Server_Vitros", "H|\\^&|||VITROS\nP|1\nO|1|LAB5^1||^^^1.0+CREA+1.0\nR|1|^^^1.0+CREA+1.0|1.1|mg/dL\nL|1|N", "LAB5|CREA|1.1")]
    [InlineData("Pentraxl_80_BI_Tcp", "H|\\^&|||ABX\nP|1\nO|1|LAB10^1||^^^CBC\nR|1|^^^WBC^804-5|7.5|10^3/uL||||||||20260101120000\nL|1|N", "LAB10|WBC|7.5")]
    [InlineData("SysmexTcp", "H|\\^&|||XN\nP|1\nO|1||^^LAB11^B|^^^^WBC\nR|1|^^^^WBC^1|7.5|10*3/uL\nR|2|^^^^HGB^1|----|g/dL\nL|1|N", "LAB11|WBC|7.5")]
    [InlineData("Xn350BI_TCP", "H|\\^&|||XN\nP|1\nO|1||^^LAB12^B|^^^^RBC\nR|1|^^^^RBC^1|4.52/x|10*6/uL\nL|1|N", "LAB12|RBC|4.52")]
    [InlineData("Streamlab_Bidrectional", "H|\\^&|||RXL\nP|1\nO|1|LAB17||^^^GLU\nR|1|^^^GLU|95|mg/dL\nL|1|N", "LAB17|GLU|95")]
    [InlineData("vitrso5600network", "H|\\^&|||VITROS5600\nP|1\nO|1|LAB18^1||^^^1.0+GLU+1.0\nR|1|^^^1.0+GLU+1.0|95|mg/dL\nL|1|N", "LAB18|GLU|95")]
    public void StoresSession(string machineClass, string records, string rows)
    {
        using (var run = TcpAstmAndHl7.Start(machineClass, out int port))
        using (var peer = TcpPeer.Connect(port))
        {
            // The record text uses '\n' only to separate records, and each record is sent in its
            // own frame.
            peer.Session(records.Split('\n'));
            // Observations(1) is compared in order with the expected rows, which carry the
            // machine's parameter prefix.
            Assert.Equal(TcpAstmAndHl7.Rows(machineClass, rows), run.Observations(1).ToArray());
        }
    }

    /// <summary>A second analyser connects and sends a whole session while the first is between
    /// its ENQ and its frames; each is answered and stored on its own connection.</summary>
    [Theory]
    [InlineData("Xn350BI_TCP", "H|\\^&|||XN\nP|1\nO|1||^^LAB12^B|^^^^RBC\nR|1|^^^^RBC^1|4.52/x|10*6/uL\nL|1|N", "LAB12|RBC|4.52")]
    [InlineData("SysmexTcp", "H|\\^&|||XN\nP|1\nO|1||^^LAB11^B|^^^^WBC\nR|1|^^^^WBC^1|7.5|10*3/uL\nL|1|N", "LAB11|WBC|7.5")]
    [InlineData("Pentraxl_80_BI_Tcp", "H|\\^&|||ABX\nP|1\nO|1|LAB10^1||^^^CBC\nR|1|^^^WBC^804-5|7.5|10^3/uL||||||||20260101120000\nL|1|N", "LAB10|WBC|7.5")]
    public void StoresSessionsOfTwoAnalysersAtOnce(string machineClass, string records, string row)
    {
        using (var run = TcpAstmAndHl7.Start(machineClass, out int port))
        using (var first = TcpPeer.Connect(port))
        {
            // The first connection stops right after its ENQ is acknowledged, so its session is
            // open while the second connection runs.
            first.SendAcked(TcpAstmAndHl7.ENQ);
            using (var other = TcpPeer.Connect(port))
            {
                // Replacing "LAB1" with "LAB2" changes "LAB12" to "LAB22", so the second
                // connection's row can be told apart from the first's.
                other.Session(records.Replace("LAB1", "LAB2").Split('\n'));
                // Observations(1) is read before the first connection sends its frames, matching
                // the expected list, where the second connection's row comes first.
                run.Observations(1);
                string[] frames = records.Split('\n');
                // Numbering here is i + 1 without wrapping. That is enough because every case has
                // fewer than eight records.
                for (int i = 0; i < frames.Length; i++) first.SendAcked(TcpAstmAndHl7.Astm(i + 1, frames[i]));
                first.Send(TcpAstmAndHl7.EOT);
                // For example, with row "LAB12|RBC|4.52" the expected list is
                // "LAB22|Xn350BI_TCP_RBC|4.52" followed by "LAB12|Xn350BI_TCP_RBC|4.52".
                Assert.Equal(TcpAstmAndHl7.Rows(machineClass, row.Replace("LAB1", "LAB2") + ";" + row), run.Observations(2).ToArray());
            }
        }
    }

    [Theory]
    [InlineData("IFlush1800_ASTM", "Q|1|^ORD1||^^^ALL", "\u00021H|\\^&|||\nO|1|1^1|ORD1|TSH^TSH^1.000000^|R|")]
    [InlineData("HL7Server_Vitros", "Q|1|^ORD2||^^^ALL\nL|1|N", "O|1|ORD2||^^^1.0+TSH+1.0|R||")]
    [InlineData("Hl7Server.HL7Server_Vitros", "Q|1|^ORD3||^^^ALL\nL|1|N", "O|1|ORD3||^^^1.0+TSH+1.0|R||")]
    [InlineData("Machine.Responce910_Net", "Q|1|^ORD4||^^^ALL", "O|1|ORD4||^^^TSH\\|||")]
    [InlineData("SysmexTcp", "Q|1|1^2^ORD5^B||^^^ALL", "O|1|1^2^ORD5^B||^^^^TSH||")]
    // no gender on the order: the sex field is left empty
    [InlineData("SysmexTcp", "Q|1|1^2^ORDG^B||^^^ALL", "P|1|||PT1|^JOHN SMITH^||40||||||^\nO|1|1^2^ORDG^B||^^^^TSH||", "")]
    [InlineData("Xn350BI_TCP", "Q|1|1^2^ORD6^B||^^^ALL", "O|1|1^2^ORD6^B||^^^^TSH||")]
    [InlineData("Pentraxl_80_BI_Tcp", "Q|1|^ORD8||^^^ALL", "O|1|ORD8||^^^CBC+DIF|R||")]
    [InlineData("Pentraxl_80_BI_Tcp", "Q|1|^ORDG||^^^ALL", "P|1||ORDG||^JOHNSMITH||19900830||||||Prescriptor\nO|1|ORDG||^^^CBC+DIF|R||", "")]
    [InlineData("vitrso5600network", "Q|1|^ORDA||^^^ALL\nL|1|N", "O|1|ORDA||^^^1.0+TSH+1.0|R||")]
    public void AnswersOrderQuery(string machineClass, string records, string order, string gender = "Male")
    {
        // The machine ID is "Q" plus the class name with dots made underscores. It is seeded under
        // that ID with the class's own name as MachineName.
        string machine = machineClass.Replace('.', '_');
        // The lab number is "ORD" plus the one word character that follows it. For example,
        // "Q|1|1^2^ORD5^B||^^^ALL" gives "ORD5".
        string labNo = System.Text.RegularExpressions.Regex.Match(records, "ORD\\w").Value;
        TcpAstmAndHl7.Seed("Q" + machine, machine, labNo, "TSH");
        // This overwrites the gender set by Seed. Cases without a gender argument keep "Male", and
        // the two cases that pass "" check the order with an empty sex field.
        ProgramRun.Exec("update mac_data set Gender=@p0 where LabNo=@p1", gender, labNo);
        using (var run = TcpAstmAndHl7.Start(machineClass, out int port))
        using (var peer = TcpPeer.Connect(port))
        {
            // A header record is put in front of the query records so the session is a full ASTM
            // message.
            peer.Session(("H|\\^&|||A\n" + records).Split('\n'));
            string transfer = peer.ReceiveOrder();
            // The expected order is split on '\n', so each record is checked on its own inside the
            // frames, whatever comes between them.
            foreach (string part in order.Split('\n')) Assert.Contains(part, transfer);
        }
    }

    [Fact]
    public void Maglumi800TcpBI_StoresAndAnswersQuery()
    {
        // This seeds a TSH order for ORD9 before the program starts, for the query later in the
        // test.
        TcpAstmAndHl7.Seed("QMaglumi800TcpBI", "Maglumi800TcpBI", "ORD9", "TSH");
        using (var run = TcpAstmAndHl7.Start("Maglumi800TcpBI", out int port))
        using (var peer = TcpPeer.Connect(port))
        {
            foreach (string part in new[] { TcpAstmAndHl7.ENQ, "\u0002", "H|\\^&||PSWD|Maglumi\rP|1\rO|1|LAB13||^^^TSH\rR|1|^^^TSH|2.5|uIU/mL\rL|1|N\r", "\u0003", TcpAstmAndHl7.EOT })
            {
                // Single characters (ENQ, STX, ETX, EOT) must each draw an ACK. The record text is
                // sent without waiting for one, followed by a 300 ms pause so it arrives as its
                // own read.
                if (part.Length == 1) peer.SendAcked(part); else { peer.Send(part); Thread.Sleep(300); }
            }
            Assert.Equal(TcpAstmAndHl7.Rows("Maglumi800TcpBI", "LAB13|TSH|2.5"), run.Observations(1).ToArray());
            foreach (string part in new[] { TcpAstmAndHl7.ENQ, "\u0002", "H|\\^&||PSWD|Maglumi\rQ|1|^ORD9||^^^ALL\rL|1|N\r", "\u0003", TcpAstmAndHl7.EOT })
            {
                if (part.Length == 1) peer.SendAcked(part); else { peer.Send(part); Thread.Sleep(300); }
            }
            // ReceiveOrder starts at the first ENQ the program sent on this connection. That is
            // this order, because the program only sent ACKs before it.
            Assert.Contains("\u0002H|\\^&||PSWD|Maglumi User|||||Lis||P|E1394-97", peer.ReceiveOrder());
            Assert.Contains("O|1|ORD9||^^^TSH|R\r\n", peer.Replies);
            // A second analyser connects and sends a whole message while the first is between its
            // ENQ and its data; each is answered and stored on its own connection.
            peer.SendAcked(TcpAstmAndHl7.ENQ);
            using (var other = TcpPeer.Connect(port))
            {
                foreach (string part in new[] { TcpAstmAndHl7.ENQ, "\u0002", "H|\\^&||PSWD|Maglumi\rP|1\rO|1|LAB14||^^^TSH\rR|1|^^^TSH|2.6|uIU/mL\rL|1|N\r", "\u0003", TcpAstmAndHl7.EOT })
                {
                    if (part.Length == 1) other.SendAcked(part); else { other.Send(part); Thread.Sleep(300); }
                }
                // Observations(2) counts the stored rows so far: LAB13 from before, plus LAB14
                // from the second connection.
                run.Observations(2);
                // The first connection goes on from its open ENQ with STX and no new ENQ, so its
                // session state had to survive the other connection's whole message.
                foreach (string part in new[] { "\u0002", "H|\\^&||PSWD|Maglumi\rP|1\rO|1|LAB15||^^^TSH\rR|1|^^^TSH|2.7|uIU/mL\rL|1|N\r", "\u0003", TcpAstmAndHl7.EOT })
                {
                    if (part.Length == 1) peer.SendAcked(part); else { peer.Send(part); Thread.Sleep(300); }
                }
                // The three rows appear in the order the messages were completed.
                Assert.Equal(TcpAstmAndHl7.Rows("Maglumi800TcpBI", "LAB13|TSH|2.5;LAB14|TSH|2.6;LAB15|TSH|2.7"), run.Observations(3).ToArray());
            }
        }
    }

    /// <summary>
    /// Each case's message is cut at '\n' into the chunks that are sent, and every chunk must draw
    /// an ACK. The first cases send the whole STX-to-ETX block at once. The "\n\r" cases split
    /// inside a record boundary, and the last one sends ENQ as its own chunk first.
    /// </summary>
    [Theory]
    [InlineData("XT2000i_server_dia", "\u0002H|\\^&|||XT-2000i\rP|1\rO|1||^^LAB14^B|^^^^WBC\rR|1|^^^^WBC^1|7.5|10*3/uL||||||||20260101120000\rL|1|N\r\u0003")]
    [InlineData("XT2000i_server_dia", "\u0002H|\\^&|||XT-2000i\rP|1\rO|1||^^LAB14^B|^^^^WBC\r\nR|1|^^^^WBC^1|7.5|10*3/uL||||||||20260101120000\rL|1|N\r\u0003")]
    [InlineData("XS800i_Brirerel", "H|\\^&|||XS-800i\rP|1\rO|1||^^LAB14^B|^^^^WBC\n\rR|1|^^^^WBC^1|7.5|10*3/uL\rL|1|N\r")]
    [InlineData("XS800i_Brirerel", "\u0005\nH|\\^&|||XS-800i\rP|1\rO|1||^^LAB14^B|^^^^WBC\n\rR|1|^^^^WBC^1|7.5|10*3/uL\rL|1|N\r")]
    public void StoresRecords(string machineClass, string message)
    {
        using (var run = TcpAstmAndHl7.Start(machineClass, out int port))
        using (var peer = TcpPeer.Connect(port))
        {
            foreach (string read in message.Split('\n')) peer.SendAcked(read);
            Assert.Equal(TcpAstmAndHl7.Rows(machineClass, "LAB14|WBC|7.5"), run.Observations(1).ToArray());
        }
    }

    [Theory]
    [InlineData("OrderWrite_old", "OrderWrite_old", "GLU", "MAC1", "O|1|MAC1||^^^GLU^|R|")]
    [InlineData("OrderWrite_tallara", "OrderWrite_tallara", "GLU", "MAC2", "P|1||PT1||JOHNSMITH^JOHNSMITH||19800506|Male||")]
    [InlineData("Streamlab_Bidrectional", "Stream_Lab_RXL", "12", "MAC3", "O|1|MAC3||^^^0012^0401^Stream_Lab_RXL_12|R||")]
    public void SendsBatchOrder(string machineClass, string machineId, string assay, string macNo, string order)
    {
        // The sample is the only pending batch row of the machine, so the first order the program
        // sends must be this one.
        TcpAstmAndHl7.Batch(machineId, macNo, assay);
        // SyncInterval=1000 makes the batch list be read about once a second.
        using (var run = TcpAstmAndHl7.Start(machineClass, out int port, "SyncInterval=1000"))
        using (var peer = TcpPeer.Connect(port))
        {
            Assert.Contains(order, peer.ReceiveOrder());
            // IsSent is read by MacNo, which is unique to each case. The value must become "1"
            // within 10 s after the analyser has ACKed the transfer.
            Assert.True(ProgramRun.Until(() => ProgramRun.Query("select IsSent from mac_batch_list where MacNo=@p0", macNo).Rows[0][0].ToString() == "1", 10000));
        }
    }

    /// <summary>A NAK ends the transfer with EOT; once the analyser has ended a transfer of its
    /// own, the whole order goes again from its first frame and the sample is marked sent.</summary>
    [Theory]
    [InlineData("OrderWrite_old", "MAC4")]
    [InlineData("OrderWrite_tallara", "MAC5")]
    public void ResendsBatchOrderAfterNak(string machineClass, string macNo)
    {
        // The class name itself is used as the machine ID for the batch row.
        TcpAstmAndHl7.Batch(machineClass, macNo, "GLU");
        using (var run = TcpAstmAndHl7.Start(machineClass, out int port, "SyncInterval=1000"))
        using (var peer = TcpPeer.Connect(port))
        {
            // The NAK on the first frame must end the transfer with EOT.
            peer.RefuseFirstFrame();
            // The analyser's own short session, header and terminator only, ends a transfer on the
            // line before the order is tried again.
            peer.Session("H|\\^&", "L|1|N");
            // Only an ENQ received after this point counts, so the refused transfer is not taken
            // for the resent one.
            string transfer = peer.ReceiveOrder(from: peer.Replies.Length);
            // Splitting on STX and skipping the part before the first frame leaves one piece per
            // frame. Each piece starts with its frame number and record letter, so the resent
            // order must be frames 1 to 4 with H, P, O and L records.
            Assert.Equal(new[] { "1H", "2P", "3O", "4L" }, transfer.Split('\u0002').Skip(1).Select(f => f.Substring(0, 2)).ToArray());
            Assert.True(ProgramRun.Until(() => ProgramRun.Query("select IsSent from mac_batch_list where MacNo=@p0", macNo).Rows[0][0].ToString() == "1", 10000));
        }
    }

    /// <summary>The analyser goes away in the middle of a transfer; once it connects again, a
    /// later tick sends it the whole order.</summary>
    [Theory]
    [InlineData("OrderWrite_old", "OrderWrite_old")]
    [InlineData("OrderWrite_tallara", "OrderWrite_tallara")]
    [InlineData("Streamlab_Bidrectional", "Stream_Lab_RXL")]
    [InlineData("DataServer.OrderWrite1", "DataServer_OrderWrite1")]
    public void SendsBatchOrderAgainAfterReconnect(string machineClass, string machineId)
    {
        TcpAstmAndHl7.Batch(machineId, "MAC6", "GLU");
        using (var run = TcpAstmAndHl7.Start(machineClass, out int port, "SyncInterval=1000"))
        {
            // The first connection is closed right after the ENQ arrives, without an ACK, which
            // leaves the transfer unfinished.
            using (var gone = TcpPeer.Connect(port)) Assert.Contains(TcpAstmAndHl7.ENQ, gone.WaitReply(TcpAstmAndHl7.ENQ));
            using (var peer = TcpPeer.Connect(port))
            {
                // The whole order, including its O record for MAC6, must come on the new
                // connection.
                Assert.Contains("O|1|MAC6|", peer.ReceiveOrder());
            }
        }
    }

    /// <summary>A NAK on the first frame ends the order with EOT; when the analyser asks again,
    /// the new transfer starts with frame 1 and the H record.</summary>
    [Theory]
    [InlineData("SysmexTcp", "Q|1|1^2^ORDN^B||^^^ALL")]
    [InlineData("Xn350BI_TCP", "Q|1|1^2^ORDN^B||^^^ALL")]
    [InlineData("Alinity_Astm", "Q|1|^ORDN")]
    [InlineData("Pentraxl_80_BI_Tcp", "Q|1|^ORDN||^^^ALL")]
    public void RestartsOrderAfterNak(string machineClass, string query)
    {
        string machine = machineClass.Replace('.', '_');
        // The query sessions below use "ORDN", so its TSH test is seeded under machine ID "Q" plus
        // the class name.
        TcpAstmAndHl7.Seed("Q" + machine, machine, "ORDN", "TSH");
        using (var run = TcpAstmAndHl7.Start(machineClass, out int port))
        using (var peer = TcpPeer.Connect(port))
        {
            peer.Session("H|\\^&|||A", query);
            // at is the reply length up to the EOT that ended the refused transfer.
            int at = peer.RefuseFirstFrame().Length;
            peer.Session("H|\\^&|||A", query);
            // ReceiveOrder's text always starts at the ENQ, so what this really checks is that the
            // next frame is numbered 1 and holds the H record.
            Assert.StartsWith(TcpAstmAndHl7.ENQ + "\u00021H|", peer.ReceiveOrder(from: at));
        }
    }

    [Fact]
    public void GlobalCentralLink_RoundsDifferentialToHundred()
    {
        // The DLC setting names the two differential parameters, with their machine prefix, that
        // are adjusted together.
        using (var run = TcpAstmAndHl7.Start("GlobalCentralLink", out int port, "DLC=GlobalCentralLink_%NEUTF,GlobalCentralLink_%LYMF"))
        using (var peer = TcpPeer.Connect(port))
        {
            peer.Session("H|\\^&|||Analyser", "O|1|LAB25||^^^CBC", "R|1|^^^%NEUTF|60.4^N|%", "R|2|^^^%LYMF|38.2^N|%", "R|3|^^^WBC|7.5^N|10^3/uL", "L|1|N");
            // The readings 60.4 and 38.2 add up to 98.6, while the expected 62 and 38 add up to
            // 100. WBC is not in the DLC list and keeps 7.5.
            Assert.Equal(TcpAstmAndHl7.Rows("GlobalCentralLink", "LAB25|%NEUTF|62;LAB25|%LYMF|38;LAB25|WBC|7.5"), run.Observations(3).ToArray());
        }
    }

    [Fact]
    public void GENEXPERT_StoresFrames()
    {
        using (var run = TcpAstmAndHl7.Start("GENEXPERT", out int port))
        using (var peer = TcpPeer.Connect(port))
        {
            foreach (string lab in new[] { "LAB6", "LAB8" })
            {
                // Each lab number goes through a full session of its own on the same connection.
                peer.SendAcked(TcpAstmAndHl7.ENQ);
                peer.SendAcked(TcpAstmAndHl7.Astm(1, "H|\\^&|||GX"));
                peer.SendAcked(TcpAstmAndHl7.Astm(2, "P|1||" + lab));
                peer.SendAcked(TcpAstmAndHl7.Astm(3, "O|1|" + lab + "||^^^MTB-RIF|R|"));
                peer.SendAcked(TcpAstmAndHl7.Astm(4, "R|1|^MTB^|DETECTED|"));
                // The last frame and the EOT go out in one write, and that write must still draw
                // an ACK.
                peer.SendAcked(TcpAstmAndHl7.Astm(5, "L|1|N") + TcpAstmAndHl7.EOT);
            }
            Assert.Equal(TcpAstmAndHl7.Rows("GENEXPERT", "LAB6|MTB|DETECTED;LAB8|MTB|DETECTED"), run.Observations(3, 5000).ToArray());
        }
    }
}

/// <summary>HL7 interfaces on TCP (MLLP).</summary>
public class Hl7ServerTests
{
    [Fact]
    public void FUS1000_StoresResultAndAcks()
    {
        using (var run = TcpAstmAndHl7.Start("FUS1000", out int port))
        using (var peer = TcpPeer.Connect(port))
        {
            // The reading "GLU^Glucose^Neg" is expected to be stored as "Negative", "0" as "NIL",
            // and "10-20" unchanged.
            peer.Send(TcpAstmAndHl7.Mllp("MSH|^~\\&|FUS-1000||||20260101||ORU^R01|M17|P|2.3.1\nPID|1|||LAB7\nOBR|1|||||20260101120000\nOBX|1|ST|GLU|Chemistry|GLU^Glucose^Neg||\nOBX|2|ST|RBC|Sediment|10-20||\nOBX|3|ST|WBC|Sediment|0||"));
            // The MSA echoes the control ID "M17" from MSH-10 of the message.
            Assert.Contains("MSA|AA|M17\r", peer.WaitReply("MSA|AA|M17"));
            Assert.Equal(TcpAstmAndHl7.Rows("FUS1000", "LAB7|GLU|Negative;LAB7|RBC|10-20;LAB7|WBC|NIL"), run.Observations(3).ToArray());
        }
    }

    [Fact]
    public void FUS1000_AnswersOrderQuery()
    {
        TcpAstmAndHl7.Seed("FUSQ", "FUS1000", "ORD7", "GLU");
        using (var run = TcpAstmAndHl7.Start("FUS1000", out int port))
        using (var peer = TcpPeer.Connect(port))
        {
            // The lab number "ORD7" is in ORC-3, and it was seeded for the GLU test before the
            // program started.
            peer.Send(TcpAstmAndHl7.Mllp("MSH|^~\\&|FUS-1000||||20260101||ORM^O01|M18|P|2.3.1\nORC|NW||ORD7"));
            string reply = peer.WaitReply("ORC|AF|ORD7");
            // The PID of the reply carries the seeded patient ID "PT1" and the seeded name split
            // at its space into family and given name.
            Assert.Contains("MSA|AA|4\rPID|1||PT1^^^^MR||JOHN^SMITH||", reply);
        }
    }

    [Fact]
    public void HL7Server_ShowsMessageAndAcks()
    {
        using (var run = TcpAstmAndHl7.Start("HL7Server", out int port))
        using (var peer = TcpPeer.Connect(port))
        {
            peer.Send(TcpAstmAndHl7.Mllp("MSH|^~\\&|HIS||||20260101||ORM^O01|M19|P|2.5\nPID|1||PT9"));
            Assert.Contains("MSA|AA|", peer.WaitReply("MSA|AA|"));
            // Traffic must contain the received PID segment within 10 s. Its text is the assertion
            // message when this fails.
            Assert.True(ProgramRun.Until(() => run.Traffic.Contains("PID|1||PT9"), 10000), run.Traffic);
            // A second peer connects and is answered; the first one's next message is still
            // answered on its own connection.
            using (var other = TcpPeer.Connect(port))
            {
                other.Send(TcpAstmAndHl7.Mllp("MSH|^~\\&|HIS||||20260101||ORM^O01|M20|P|2.5\nPID|1||PT10"));
                Assert.Contains("MSA|AA|", other.WaitReply("MSA|AA|"));
                peer.Send(TcpAstmAndHl7.Mllp("MSH|^~\\&|HIS||||20260101||ORM^O01|M21|P|2.5\nPID|1||PT11"));
                // Each reply starts with VT, so splitting on VT gives more than two parts once the
                // first connection holds two replies. For example, VT "A" VT "B" splits into "",
                // "A" and "B".
                Assert.True(ProgramRun.Until(() => peer.Replies.Split('\u000b').Length > 2, 10000), peer.Replies);
            }
        }
    }
}

/// <summary>HL7 analysers on TCP (MLLP): results stored and acknowledged, order queries answered.</summary>
public class Hl7AnalyserTests
{
    /// <summary>
    /// The ack column is a piece of each class's reply. Readings with three decimals are expected
    /// rounded to two, as in 95.456 to 95.46 and 4.256 to 4.26, and OBR-2 "LAB.22" is expected as
    /// lab number "LAB22".
    /// </summary>
    [Theory]
    [InlineData("Star150", "MSH|^~\\&|STAR150||||20260101||ORU^R01|S1|P|2.3.1\nOBR|1||LAB19\nOBX|1|NM|GLU||95.456|mg/dL", "\u0006", "LAB19|GLU|95.46")]
    [InlineData("VISIONPRO_LH7", "MSH|^~\\&|VP|LAB|||20260101||ORU^R01|V1|P|2.3.1\nOBR|1||LAB20\nOBX|1|NM|GLU^Glucose|GLU|95|mg/dL", "\u000bMSH|^~\\&|VP|LAB|||", "LAB20|GLU|95")]
    [InlineData("YumizenP8000", "MSH|^~\\&|P8000||||20260101||OUL^R22^OUL_R22|Y1|P|2.5\nPID|1||LAB21^^^\nOBR|1||||S1\nOBX|1|NM|WBC^White||7.5|", "\rMSA|AA|Y1\r", "LAB21|WBC|7.5")]
    [InlineData("bs380_Trust", "MSH|^~\\&|Mindray|BS-380|||20260101||ORU^R01|B1|P|2.3.1\nOBR|1|LAB.22\nOBX|1|NM|ALT|ALT|25.3|U/L|-|N|||F||25.3|20260101", "|ACK^R01|B1|", "LAB22|ALT|25.3")]
    [InlineData("mispanano", "MSH|^~\\&|Mindray|BS-400|||20260101||ORU^R01|M1|P|2.3.1\nOBR|1|LAB23\nOBX|1|NM|ALB|ALB|4.256|g/dL", "|ACK^R01|M1|", "LAB23|ALB|4.26")]
    public void StoresResultAndAcks(string machineClass, string message, string ack, string rows)
    {
        using (var run = TcpAstmAndHl7.Start(machineClass, out int port))
        using (var peer = TcpPeer.Connect(port))
        {
            peer.Send(TcpAstmAndHl7.Mllp(message));
            Assert.Contains(ack, peer.WaitReply(ack));
            Assert.Equal(TcpAstmAndHl7.Rows(machineClass, rows), run.Observations(1).ToArray());
        }
    }

    [Theory]
    [InlineData("bs380_Trust", "MSH|^~\\&|Mindray|BS-380|||20260101||QRY^Q02|Q1|P|2.3.1\nQRD|20260101120000|R|D|1|||RD|ORDB|OTH|||T", "QAK|SR|OK|\rQRD|", "DSP|29||TSH^^^|||\rDSC||")]
    [InlineData("mispanano", "MSH|^~\\&|Mindray|BS-400|||20260101||QRY^Q02|Q2|P|2.3.1\nQRD|20260101120000|R|D|1|||RD|ORDC|OTH|||T", "QAK|SR|OK|\rQRD|", "DSP|29||TSH^^^|||")]
    [InlineData("reponse5h_Hl7", "MSH|^~\\&|cobas||host||20260101||TSREQ|R1|P|2.5\nQPD|1|TSREQ|ORDD", "|QCK^Q02|R1|", "OBR|1|||TSH^|||||||A\r")]
    public void AnswersOrderQuery(string machineClass, string message, string first, string order)
    {
        // The lab number is "ORD" plus one capital letter, such as "ORDB".
        string labNo = System.Text.RegularExpressions.Regex.Match(message, "ORD[A-Z]").Value;
        TcpAstmAndHl7.Seed("Q" + machineClass, machineClass, labNo, "TSH");
        using (var run = TcpAstmAndHl7.Start(machineClass, out int port))
        using (var peer = TcpPeer.Connect(port))
        {
            peer.Send(TcpAstmAndHl7.Mllp(message));
            // The wait is for the order text, which comes last. The earlier acknowledgement part
            // must then be in the same replies.
            Assert.Contains(first, peer.WaitReply(order));
            Assert.Contains(order, peer.Replies);
        }
    }

    [Fact]
    public void reponse5h_Hl7_SavesResultFile()
    {
        // The setting points the file location at "{dir}/". The test then reads its files from
        // run.Dir.
        using (var run = TcpAstmAndHl7.Start("reponse5h_Hl7", out int port, "FileWriteLOCATION={dir}/"))
        using (var peer = TcpPeer.Connect(port))
        {
            peer.Send(TcpAstmAndHl7.Mllp("MSH|^~\\&|cobas||host||20260101||ORU^R01|R2|P|2.5\nOBX|1|NM|GLU||95|mg/dL"));
            // The MSA carries the fixed control ID "6259" rather than "R2" from MSH-10.
            Assert.Contains("MSA|AA|6259||\r", peer.WaitReply("MSA|AA|"));
            // Single() fails unless exactly one .hl7 file was written.
            string file = Directory.GetFiles(run.Dir, "*.hl7").Single();
            // The file holds the segments joined by CR, without the MLLP VT and FS and without a
            // final CR.
            Assert.Equal("MSH|^~\\&|cobas||host||20260101||ORU^R01|R2|P|2.5\rOBX|1|NM|GLU||95|mg/dL", File.ReadAllText(file));
        }
    }

    /// <summary>Two analysers connected at once, their messages arriving in turns: each is ACKed on
    /// its own connection and stored under its own lab number.</summary>
    [Fact]
    public void Star150_StoresTwoConnectionsApart()
    {
        using (var run = TcpAstmAndHl7.Start("Star150", out int port))
        using (var a = TcpPeer.Connect(port))
        using (var b = TcpPeer.Connect(port))
        {
            // Each message is sent in two halves, with the two connections taking turns. Every
            // half must draw an ACK on its own connection.
            a.SendAcked(TcpAstmAndHl7.VT + "MSH|^~\\&|STAR150||||20260101||ORU^R01|S2|P|2.3.1\r");
            b.SendAcked(TcpAstmAndHl7.VT + "MSH|^~\\&|STAR150||||20260101||ORU^R01|S3|P|2.3.1\r");
            // The second half closes the block with FS CR. It holds the OBR with the lab number,
            // so each connection must keep its own half-received message.
            a.SendAcked("OBR|1||LAB25\rOBX|1|NM|GLU||95|mg/dL\r" + TcpAstmAndHl7.FS + "\r");
            b.SendAcked("OBR|1||LAB26\rOBX|1|NM|GLU||96|mg/dL\r" + TcpAstmAndHl7.FS + "\r");
            Assert.Equal(TcpAstmAndHl7.Rows("Star150", "LAB25|GLU|95;LAB26|GLU|96"), run.Observations(2).ToArray());
        }
    }

    [Fact]
    public void SEBIA_StoresFixedRecord()
    {
        // The record is fixed-width. STX is at index 0 and "00001" at 1–5. The lab number is
        // padded to 15 at 6–20, followed by 246 spaces. The names are padded to 10 at 267–276 and
        // 277–286, followed by 80 spaces. The values are 5 characters each at 367–371 and 372–376,
        // followed by 40 spaces and ETX, 418 characters in all.
        string record = "\u0002" + "00001" + "LAB24".PadRight(15) + new string(' ', 246) + "ALBUMIN".PadRight(10) + "ALPHA1".PadRight(10) + new string(' ', 80)
            + "060.1" + "004.2" + new string(' ', 40) + "\u0003";
        using (var run = TcpAstmAndHl7.Start("SEBIA", out int port))
        using (var peer = TcpPeer.Connect(port))
        {
            peer.Send(record);
            // The acknowledgement is ACK wrapped in STX and ETX.
            Assert.Contains("\u0002\u0006\u0003", peer.WaitReply("\u0002\u0006\u0003"));
            // These rows are written out without Rows, so they carry no machine prefix. "060.1"
            // and "004.2" are expected as 60.1 and 4.2.
            Assert.Equal(new[] { "LAB24|ALBUMIN|60.1", "LAB24|ALPHA1|4.2" }, run.Observations(2).ToArray());
        }
    }
}

/// <summary>The hospital HL7 links: orders kept from the hospital, messages sent back, web services
/// called each tick.</summary>
public class HospitalHl7Tests
{
    /// <summary>
    /// {0} fills MSH-10, the control ID echoed in the MSA. {1} fills ORC-2, the work order ID.
    /// OBR-13 is "SER#OPD-12", whose part after '#' is expected in OPInfo or Gender.
    /// </summary>
    const string Order = "MSH|^~\\&|HIS|HOSP|LIS|LAB|20260101120000||ORM^O01|{0}|P|2.3\nPID|1||PT77||DOE^JANE\nORC|NW|{1}\nOBR|1|||GLU|||||||||SER#OPD-12";

    [Theory]
    [InlineData("HL7_JalvaNia")]
    [InlineData("HL7_Metro")]
    public void KeepsOrderAndCallsServices(string machineClass)
    {
        string log = Path.GetTempFileName();
        // Rows left by an earlier run are deleted by this run's work order ID. For HL7_Metro that
        // ID is booked into mac_data.Age, which is why mac_data is cleaned by Age.
        ProgramRun.Exec("delete from hl7_incomming where WorkOrderID=@p0", "WO-" + machineClass);
        ProgramRun.Exec("delete from mac_data where Age=@p0", "WO-" + machineClass);
        // The web services are started first so their settings can be passed to Start.
        using (var web = TcpAstmAndHl7.WebServices(log, out string[] settings))
        using (var run = TcpAstmAndHl7.Start(machineClass, out int port, settings))
        using (var peer = TcpPeer.Connect(port))
        {
            try
            {
                peer.Send(TcpAstmAndHl7.Mllp(string.Format(Order, "C-" + machineClass, "WO-" + machineClass)));
                Assert.Contains("MSA|AA|C-" + machineClass, peer.WaitReply("MSA|AA|C-" + machineClass));
                // The log written by the stub must show both services posted to, the HL7 one with
                // ServiceID LAB1. Each poll reads the whole file again.
                Assert.True(ProgramRun.Until(() => File.ReadAllText(log).Contains("POST /HL7WebService ServiceID=LAB1") && File.ReadAllText(log).Contains("POST /BookingService"), 10000), File.ReadAllText(log));
                if (machineClass == "HL7_JalvaNia")
                {
                    Assert.True(ProgramRun.Until(() => ProgramRun.Query("select 1 from hl7_incomming where WorkOrderID=@p0", "WO-" + machineClass).Rows.Count == 1, 10000));
                    var row = ProgramRun.Query("select Type, OPInfo, dtOrder, HL7Message from hl7_incomming where WorkOrderID=@p0", "WO-" + machineClass).Rows[0];
                    // Type is ORC-1 "NW", OPInfo is "OPD-12", and dtOrder is MSH-7
                    // "20260101120000" read as a date and time.
                    Assert.Equal(new object[] { "NW", "OPD-12", new DateTime(2026, 1, 1, 12, 0, 0) }, new[] { row[0], row[1], row[2] });
                    Assert.StartsWith("MSH|^~\\&|HIS|HOSP|", (string)row[3]);
                }
                else
                {
                    // HL7_Metro books ORC-1 as LabNo, ORC-2 as Age, OBR-13 after '#' as Gender and MSH-7 as dtEntry.
                    Assert.True(ProgramRun.Until(() => ProgramRun.Query("select 1 from mac_data where Age=@p0", "WO-" + machineClass).Rows.Count == 1, 10000));
                    var row = ProgramRun.Query("select LabNo, Gender, dtEntry, LabObservationName, PName, LabObservation_ID from mac_data where Age=@p0", "WO-" + machineClass).Rows[0];
                    // LabObservationName is expected to hold the MSH-7 text, and PName is expected
                    // to be NULL.
                    Assert.Equal(new object[] { "NW", "OPD-12", new DateTime(2026, 1, 1, 12, 0, 0), "20260101120000", DBNull.Value }, new[] { row[0], row[1], row[2], row[3], row[4] });
                    Assert.StartsWith("MSH|^~\\&|HIS|HOSP|", (string)row[5]);
                }
                // The Incoming folder under run.Dir must be empty within 5 s of the message being
                // handled.
                Assert.True(ProgramRun.Until(() => Directory.GetFiles(Path.Combine(run.Dir, "Incoming")).Length == 0, 5000));
            }
            finally { web.Kill(); }
        }
    }

    /// <summary>A pending message goes out through its status's template; an approved one
    /// carries one OBX a report value of its test.</summary>
    [Theory]
    [InlineData("Received", "\rPID|1||PT77\rOBR|1|B123|\r")]
    [InlineData("Approved", "\rOBR|1|B123|\rOBX|1|SN|GLU||95|mg/dL|70-110|N\rOBX|2|SN|UREA||60|mg/dL|15-45|H\r")]
    public void HL7_JalvaNia_SendsPendingMessage(string status, string expected)
    {
        // The test's rows are keyed by TestSource 'T1' and Test_ID 'TA1'. They are deleted first
        // so the query below reads exactly one row.
        ProgramRun.Exec("delete from hl7_outgoing where TestSource='T1'");
        ProgramRun.Exec("insert into hl7_outgoing(Interface_companyName,Status,TestSource,Test_ID,BarcodeNo) values('ACME',@p0,'T1','TA1','B123')", status);
        ProgramRun.Exec("delete from hl7_obxdata where Test_ID='TA1'");
        // The two OBX rows give value, unit (ReadingFormat), range (DisplayReading) and flag. The
        // Approved case expects them as OBX 1 and 2 in this order.
        ProgramRun.Exec("insert into hl7_obxdata(Test_ID,LabObservation_ID,Value,ReadingFormat,DisplayReading,Flag) values('TA1','GLU','95','mg/dL','70-110','N'),('TA1','UREA','60','mg/dL','15-45','H')");
        // Port 0 lets the system choose a free port. The program is pointed at it through
        // OutboundPort and connects here as the client.
        var his = new TcpListener(System.Net.IPAddress.Loopback, 0);
        his.Start();
        try
        {
            using (var run = TcpAstmAndHl7.Start("HL7_JalvaNia", out int port, "SyncInterval=1000", "OutboundIP=127.0.0.1", "OutboundPort=" + ((System.Net.IPEndPoint)his.LocalEndpoint).Port))
            {
                Directory.CreateDirectory(Path.Combine(run.Dir, "Order"));
                // The order file is named after TestSource. Its PID-3 "PT77" is expected in the
                // PID of the Received message.
                File.WriteAllText(Path.Combine(run.Dir, "Order", "T1.txt"), "MSH|^~\\&|HIS|HOSP|LIS|LAB|20260101||ORM^O01|55|P|2.3\rPID|1||PT77||DOE^JANE\rORC|NW|WO1\rOBR|1|||GLU\r");
                Directory.CreateDirectory(Path.Combine(run.Dir, "templates"));
                // The template file is named from Interface_companyName and Status. Its
                // {BarcodeNo} is expected to become "B123" in OBR-2.
                File.WriteAllText(Path.Combine(run.Dir, "templates", "ACME_" + status + ".txt"), "MSH|^~\\&|LIS|LAB|||{DateTime}||ORR^O02|1|P|2.3\rPID|1||\rOBR|1|{BarcodeNo}|\r");
                using (var hospital = TcpPeer.Accept(his))
                {
                    // FS closes the outgoing MLLP block, so waiting for it means the whole message
                    // has arrived.
                    string got = hospital.WaitReply(TcpAstmAndHl7.FS);
                    Assert.Contains(expected, got);
                    // The hospital's ACK must lead to isSent becoming "1" for the row.
                    hospital.Send(TcpAstmAndHl7.Mllp("MSH|^~\\&|HIS||LIS||20260101||ACK|9|P|2.3\nMSA|AA|1"));
                    Assert.True(ProgramRun.Until(() => ProgramRun.Query("select isSent from hl7_outgoing where TestSource='T1'").Rows[0][0].ToString() == "1", 10000));
                }
            }
        }
        finally { his.Stop(); }
    }
}

/// <summary>TELTAVANSyncApp: histology slides ordered on the staining system.</summary>
public class StainerTests
{
    [Fact]
    public void TELTAVANSyncApp_AcksOrder()
    {
        // The sender port is free but nothing listens on it. Only the inbound ACK is checked here.
        using (var run = TcpAstmAndHl7.Start("TELTAVANSyncApp", out int port, "SenderPortNo=" + ProgramRun.FreePort()))
        using (var peer = TcpPeer.Connect(port))
        {
            peer.Send(TcpAstmAndHl7.Mllp("MSH|^~\\&|HIS||LIS||20260101||ORM^O01|T7|P|2.3.1\nPID|1||PT7\nORC|NW|HIS7\nOBR|1||HIS7|T01^HER2"));
            // The ACK repeats "T7" from MSH-10 in its MSH, while its MSA carries "1".
            Assert.Contains("||ACK^R01|T7|P|2.3.1||||0||ASCII|||\rMSA|AA|1|", peer.WaitReply("MSA|AA|"));
        }
    }

    [Fact]
    public void TELTAVANSyncApp_SendsSlideOrder()
    {
        ProgramRun.Exec("delete from patient_labinvestigation_opd where Test_ID='TST9'");
        ProgramRun.Exec("delete from patient_labhisto_slides where testid='TST9'");
        // The message, sample and second sample counters are all reset to 1. With that, the
        // control ID is expected as "00000001" and the sample as "VEN-0001".
        ProgramRun.Exec("update Ventana_Send_Status set messageid=1, SampleID=1, Sampleid1=1");
        // Subcategory 'LSHHI18' with TypeName 'Biopsy' puts "Biopsy" into the OBR of the order
        // sent.
        ProgramRun.Exec("replace into f_itemmaster(ItemID,SubCategoryID,TypeName) values('IT1','LSHHI18','Biopsy')");
        ProgramRun.Exec("replace into patient_master(Patient_ID,Title,PName,Gender,AgeYear,TotalAgeInDays) values('P9','Mr','JOHN SMITH','Male','40',14600)");
        ProgramRun.Exec("replace into f_ledgertransaction(LedgerTransactionNo,Patient_ID) values('LT9','P9')");
        // The investigation is dated curdate() and curtime(), and its histosecno "HS-9" is
        // expected as PID-3.
        ProgramRun.Exec("insert into patient_labinvestigation_opd(LedgerTransactionNo,Test_ID,ItemId,`Date`,`Time`,histosecno) values('LT9','TST9','IT1',curdate(),curtime(),'HS-9')");
        // The slide row (block B1, slide 1) gives the "001B1-1" part of OBR-2 and the
        // "VEN-0001;001;B1;1" placer text.
        ProgramRun.Exec("insert into patient_labhisto_slides(testid,labno,blockid,slideno) values('TST9','LAB9','B1',1)");
        // The stainer's listener takes port 0, and its real port becomes SenderPortNo, so the
        // program connects out to it.
        var stainer = new TcpListener(System.Net.IPAddress.Loopback, 0);
        stainer.Start();
        try
        {
            using (var run = TcpAstmAndHl7.Start("TELTAVANSyncApp", out int port, "SyncInterval=1000", "senderIPAddress=127.0.0.1", "SenderPortNo=" + ((System.Net.IPEndPoint)stainer.LocalEndpoint).Port))
            using (var peer = TcpPeer.Accept(stainer))
            {
                string got = peer.WaitReply(TcpAstmAndHl7.FS);
                Assert.Contains("||OML^O21|00000001|P|2.4\rPID|||HS-9||Mr^JOHN SMITH^||", got);
                Assert.Contains("\rORC|NW|VEN-0001|||||||||||||||||||VMSI^Ventana Medical Systems|\rOBR|1|VEN-0001 001B1-1||123^HER2^STAIN|||||||||||Biopsy||||VEN-0001;001;B1;1^1|", got);
                peer.Send(TcpAstmAndHl7.Mllp("MSH|^~\\&|Ventana||LIS||20260101||ACK|1|P|2.4\nMSA|AA|00000001"));
                // After the ACK naming "00000001", the investigation is marked IsVentanaSend 1.
                Assert.True(ProgramRun.Until(() => ProgramRun.Query("select IsVentanaSend from patient_labinvestigation_opd where Test_ID='TST9'").Rows[0][0].ToString() == "1", 10000));
                // The slide's Barcode must then equal the "VEN-0001;001;B1;1" text sent in the
                // OBR.
                Assert.True(ProgramRun.Until(() => ProgramRun.Query("select Barcode from patient_labhisto_slides where testid='TST9'").Rows[0][0].ToString() == "VEN-0001;001;B1;1", 5000));
            }
        }
        finally { stainer.Stop(); }
    }
}
