using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// The analyser's (or peer's) end of a TCP link to the program on loopback: connects to the
/// class's listener, or is accepted by a listener of the test, and keeps what the program sends.
/// </summary>
public sealed class Peer : IDisposable
{
    public const string ENQ = "\u0005", ACK = "\u0006", STX = "\u0002", ETX = "\u0003", EOT = "\u0004", VT = "\u000b", FS = "\u001c", CR = "\r", LF = "\n";
    static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
    readonly TcpClient client;
    readonly MemoryStream received = new MemoryStream();

    public Peer(TcpClient client)
    {
        this.client = client;
        var reader = new Thread(() =>
        {
            byte[] buf = new byte[4096];
            try
            {
                int n;
                while ((n = client.GetStream().Read(buf, 0, buf.Length)) > 0)
                    lock (received) received.Write(buf, 0, n);
            }
            catch (Exception) { }
        });
        reader.IsBackground = true;
        reader.Start();
    }

    /// <summary>Connects to the program's listener on the loopback port, once it listens.</summary>
    public static Peer Connect(int port, int ms = 60000)
    {
        TcpClient c = null;
        if (!ProgramRun.Until(() => { c = new TcpClient(); c.Connect(IPAddress.Loopback, port); return true; }, ms))
            throw new Exception("nothing listens on " + port);
        return new Peer(c);
    }

    /// <summary>Waits for the program to connect to the test's listener.</summary>
    public static Peer Accept(TcpListener listener, int ms = 60000)
    {
        var task = listener.AcceptTcpClientAsync();
        if (!task.Wait(ms)) throw new Exception("the program did not connect");
        return new Peer(task.Result);
    }

    public void Send(string text)
    {
        byte[] b = Latin1.GetBytes(text);
        client.GetStream().Write(b, 0, b.Length);
    }

    public string Replies
    {
        get { lock (received) return Latin1.GetString(received.ToArray()); }
    }

    public string WaitReply(string contains, int ms = 30000)
    {
        ProgramRun.Until(() => Replies.Contains(contains), ms);
        return Replies;
    }

    /// <summary>An ASTM frame: STX, frame number, record, CR, ETX, checksum, CR LF.</summary>
    public static string Frame(int no, string record)
    {
        string body = (no % 8) + record + CR + ETX;
        return STX + body + CheckSum(body) + CR + LF;
    }

    /// <summary>Sum of the frame's characters after STX up to ETX, modulo 256, in hex.</summary>
    public static string CheckSum(string body)
    {
        int sum = 0;
        foreach (char c in body) { sum += c; if (c == '\u0003' || c == '\u0017') break; }
        return (sum % 256).ToString("X2");
    }

    /// <summary>An ASTM transfer as an analyser sends it: ENQ, then each record in its own frame
    /// once the last was acknowledged, then EOT. Returns how much the program had sent before
    /// the EOT.</summary>
    public int Astm(params string[] records)
    {
        int acks = Acks;
        Send(ENQ);
        WaitAcks(++acks);
        for (int i = 0; i < records.Length; i++)
        {
            Send(Frame(i + 1, records[i]));
            WaitAcks(++acks);
        }
        int sent = Replies.Length;
        Send(EOT);
        return sent;
    }

    /// <summary>Takes an ASTM transfer the program sends after the given point of its replies:
    /// waits for its ENQ, acknowledges it and each frame until EOT; returns the transfer.</summary>
    public string TakeAstm(int from, int ms = 30000)
    {
        if (!ProgramRun.Until(() => Replies.IndexOf(ENQ, from) >= 0, ms)) return Replies.Substring(from);
        int at = Replies.IndexOf(ENQ, from);
        for (int i = 0; i < 50 && !Replies.Substring(at).Contains(EOT); i++)
        {
            int seen = Replies.Length;
            Send(ACK);
            ProgramRun.Until(() => Replies.Length > seen && (Replies.EndsWith(LF) || Replies.EndsWith(EOT)), 20000);
        }
        return Replies.Substring(at);
    }

    public int Acks => Replies.Count(c => c == '\u0006');

    public bool WaitAcks(int n, int ms = 20000) => ProgramRun.Until(() => Acks >= n, ms);

    /// <summary>An HL7 message of CR-ended segments in its MLLP envelope.</summary>
    public static string Mllp(params string[] segments) => VT + string.Join(CR, segments) + CR + FS + CR;

    public void Dispose()
    {
        try { client.Close(); } catch (Exception) { }
    }
}

/// <summary>TCP interfaces that listen on PortNo: one message from the analyser, the rows stored.</summary>
public class TcpListenTests
{
    /// <summary>One job: the program started with the class listening on a free loopback port, the
    /// analyser connects and sends its message; the reply must contain the given text (each of its
    /// LF-parted pieces) and the rows "LabNo|Param|Reading" must be stored.</summary>
    internal static void TcpJob(string machineClass, string message, string[] rows, string reply = null, params string[] settings)
    {
        int port = ProgramRun.FreePort();
        using (var run = new ProgramRun(machineClass, machineClass.Replace('.', '_'), settings.Concat(new[] { "PortNo=" + port }).ToArray()))
        using (var peer = Peer.Connect(port))
        {
            peer.Send(message);
            if (reply != null) foreach (string part in reply.Split('\n')) Assert.Contains(part, peer.WaitReply(part));
            Assert.Equal(rows, run.Observations(rows.Length).ToArray());
        }
    }

    [Theory]
    [InlineData("ABL80_Network", "\u0005H|\\^&|||ABL80\rP|1||LAB1\rR|1|^^^pH|7.40\rR|1|^^^pO2|----\rR|2|^^^pCO2|41.0\rL|1|N\r\u0004", "\u0006", "LAB1|ABL80_Network_pH|7.40", "LAB1|ABL80_Network_pCO2|41.0")]
    [InlineData("Advia360", "\u000bMSH|^~\\&|ADVIA360||||20240101||ORU^R01|LAB2|P|2.5.1\rPID|1\rPV1|1\rORC|RE\rOBR|1\rSPM|1\rOBX|1|NM|WBC||6.5|\rOBX|2|NM|RBC||4.9|\r\u001c\r", "MSA|AA|", "LAB2|Advia360_WBC|6.5", "LAB2|Advia360_RBC|4.9")]
    [InlineData("Advia360", "\u000bMSH|^~\\&|ADVIA360||||20240101||ORU^R01|LAB3|P|2.5.1\rPID|1\rOBX|1|NM|WBC||6.5|\r\u001c\r", "MSA|AA|", "LAB3|Advia360_WBC|6.5")]
    [InlineData("ARCHITECT_Network", "\u000bMSH|^~\\&|ARCHITECT|LAB|||20240101||OUL^R22^OUL_R22|CTRL7|P|2.5.1\rSPM|1|LAB7\rOBX|1|NM|TSH&1&F^TSH|1|2.5|mIU/L\rOBX|2|NM|FT4&1&P^FT4|1|1.1|ng/dL\r\u001c\r", "\u000bMSH|^~\\&|ARCHITECT|LAB|||\n\rMSA|AA|CTRL7\r", "LAB7|ARCHITECT_Network_TSH|2.5")]
    [InlineData("AutoLumo2000Tcp", "\u0005H|\\^&\rO|1||^LAB8\rR|1|^^^1|^12.5||HCG\rR|2|^^^2|^----||FSH\rL|1|N\r\u0004", "\u0006", "LAB8|AutoLumo2000Tcp_HCG|12.5")]
    public void StoresMessage(string machineClass, string message, string reply, params string[] rows)
    {
        TcpJob(machineClass, message, rows, reply);
    }

    [Fact]
    public void ABL80_Network_KeepsTwoAnalysersApart()
    {
        int port = ProgramRun.FreePort();
        using (var run = new ProgramRun("ABL80_Network", "ABL80_Network2", "PortNo=" + port))
        using (Peer a = Peer.Connect(port), b = Peer.Connect(port))
        {
            a.Send("\u0005H|\\^&|||ABL80\rP|1||LAB1\r");
            a.WaitReply(Peer.ACK);
            b.Send("\u0005H|\\^&|||ABL80\rP|1||LAB2\rR|1|^^^pH|7.30\rL|1|N\r\u0004");
            b.WaitReply(Peer.ACK);
            a.Send("R|1|^^^pH|7.40\rL|1|N\r\u0004");
            Assert.Equal(new[] { "LAB2|ABL80_Network2_pH|7.30", "LAB1|ABL80_Network2_pH|7.40" }, run.Observations(2));
        }
    }

    /// <summary>Orders of a barcode for a machine (its MachineName), as select_MachineOrder joins them.</summary>
    internal static void SeedOrder(string machine, string labNo, string pname, params string[] assays) =>
        DataServerAToE.Order(machine, labNo, pname, "PID9", assays);

    [Fact]
    public void ARCHITECT_Network_AnswersOrderQuery()
    {
        SeedOrder("ARCHITECT_Network", "QRY7", "JANE", "TSH");
        int port = ProgramRun.FreePort();
        using (var run = new ProgramRun("ARCHITECT_Network", "ARCHITECT_Network", "PortNo=" + port))
        using (var peer = Peer.Connect(port))
        {
            peer.Send(Peer.Mllp("MSH|^~\\&|ARCHITECT|LAB|||20240101||QBP^ZOS^QBP_Q11|CTRL8|P|2.5.1", "QPD|ZOS^Order for Specimen^ARCHITECT|QT1|QRY7"));
            string reply = peer.WaitReply("NTE|1");
            Assert.Contains("MSA|AA|CTRL8\rQAK|QT1|OK|", reply);
            Assert.Contains("PID|1||QRY7||^JANE^|||\rPV1|1|N|||||\rORC|NW\rTQ1|1||||||||S\rOBR|1|||TSH^^ARCHITECT|", reply);
        }
    }

    /// <summary>BC-6800 HL7: results of ORU^R01, and an ORM^O01 query
    /// answered with ORR^O02 and the test mode. WBC is multiplied by the WBC setting (shipped as 1).</summary>
    [Theory]
    [InlineData("BC6800", "CBC")]
    [InlineData("BC6800_Bidrectional", "CBC+DIFF")]
    public void BC6800_StoresResultsAndAnswersQuery(string machineClass, string mode)
    {
        SeedOrder(machineClass, "QRYC2", "JANE DOE", mode);
        int port = ProgramRun.FreePort();
        using (var run = new ProgramRun(machineClass, machineClass, "PortNo=" + port))
        using (var peer = Peer.Connect(port))
        {
            peer.Send(Peer.Mllp("MSH|^~\\&|BC-6800|Mindray|||20240101||ORU^R01|1|P|2.3.1", "PID|1", "OBR|1||LABC1", "OBX|1|NM|6690-2^WBC^LN||5.678|10*9/L", "OBX|2|NM|789-8^RBC^LN||4.5|10*12/L", "OBX|3|ST|1^Flag^99MRC||Abn|"));
            Assert.Contains("ACK^R01", peer.WaitReply("MSA|AA|1"));
            Assert.Equal(new[] { "LABC1|" + machineClass + "_WBC|5.68", "LABC1|" + machineClass + "_RBC|4.5", "LABC1|" + machineClass + "_Flag|Abn" }, run.Observations(3).ToArray());
            peer.Send(Peer.Mllp("MSH|^~\\&|BC-6800|Mindray|||20240101||ORM^O01|2|P|2.3.1", "ORC|RF||QRYC2"));
            string reply = peer.WaitReply("Remark");
            Assert.Contains("ORR^O02", reply);
            Assert.Contains("MSA|AA|4\rPID|1||PID9^^^^MR||JANE^DOE||19810506|NT\r", reply);
            Assert.Contains("ORC|AF|QRYC2|||\rOBR|1|QRYC2|", reply);
            Assert.Contains("08003^Test Mode^99MRC||" + mode + "|", reply);
        }
    }

    /// <summary>Mindray HL7 (BS and CL series): an ORU^R01 result stored and acknowledged, then a
    /// QRY^Q02 answered with QCK^Q02 and a DSR^Q03 carrying the sample's tests.</summary>
    [Theory]
    [InlineData("BS120", "7.3")]
    [InlineData("BS200", "7.3")]
    [InlineData("CL1000", "7.3")]
    [InlineData("CL1200", "7.301")]
    [InlineData("CL2000i", "7.300575")]
    public void Mindray_StoresResultsAndAnswersQuery(string machineClass, string reading)
    {
        SeedOrder(machineClass, "QRYF2", "JANE", "CHOL");
        int port = ProgramRun.FreePort();
        using (var run = new ProgramRun(machineClass, machineClass, "PortNo=" + port))
        using (var peer = Peer.Connect(port))
        {
            // The result message arrives in two reads.
            string oru = Peer.Mllp("MSH|^~\\&|Mindray|BS|||20171025144603||ORU^R01|29|P|2.3.1||||0||ASCII|||", "PID|29||||jane sample||19391026144603|F", "OBR|1|LABF1|1|Mindray^BS|N||20171013123315", "OBX|1|NM|CHOL|CHOL|7.300575|mmol/L|||||F||7.300575|20171013123315");
            peer.Send(oru.Substring(0, 100));
            Thread.Sleep(300);
            peer.Send(oru.Substring(100));
            Assert.Contains("ACK^R01|29|", peer.WaitReply("MSA|AA|"));
            Assert.Equal(new[] { "LABF1|" + machineClass + "_CHOL|" + reading }, run.Observations(1).ToArray());
            peer.Send(Peer.Mllp("MSH|^~\\&|Mindray|BS|||20240101||QRY^Q02|30|P|2.3.1||||0||ASCII|||", "QRD|20240101|R|D|1|||RD|QRYF2|OTH|||T", "QRF|BS|||||RCT|COR|ALL||"));
            string reply = peer.WaitReply("DSC||");
            Assert.Contains("QCK^Q02|30|", reply);
            Assert.Contains("QAK|SR|OK|\r", reply);
            Assert.Contains("DSP|21||QRYF2|||\r", reply);
            Assert.Contains("DSP|29||CHOL^^^|||\rDSC||", reply);
        }
    }

    [Fact]
    public void BIOLIS30i_StoresResultsAndAnswersQuery()
    {
        SeedOrder("BIOLIS30i", "QRYD2", "JANE", "GLU");
        int port = ProgramRun.FreePort();
        using (var run = new ProgramRun("BIOLIS30i", "BIOLIS30i", "PortNo=" + port, "SyncInterval=60000"))
        using (var peer = Peer.Connect(port))
        {
            // The result message arrives in two reads.
            string oul = Peer.Mllp("MSH|^~\\&|BiOLiS30i||LIS||20240101||OUL^R23^OUL_R23|1|P|2.5", "SPM|1", "SAC|||LABD1^1", "OBX|1|NM|GLU^Glucose||95.5^mg/dL|");
            peer.Send(oul.Substring(0, 60));
            Thread.Sleep(300);
            peer.Send(oul.Substring(60));
            Assert.Contains("ACK^A08", peer.WaitReply("MSA|AA|"));
            Assert.Equal(new[] { "LABD1|BIOLIS30i_GLU|95.5" }, run.Observations(1).ToArray());
            peer.Send(Peer.Mllp("MSH|^~\\&|BiOLiS30i||LIS||20240101||QBP^WOS^QBP_Q11|Q77|P|2.5", "QPD|WOS^Work Order^HL7|Q1||QRYD2^1"));
            string reply = peer.WaitReply("OBX|1|");
            Assert.Contains("RSP^WOS^RSP_K11", reply);
            Assert.Contains("MSA|AA|Q77|||\r", reply);
            Assert.Contains("QPD|^^^^^^^^|||QRYD2||\r", reply);
            Assert.Contains("OBX|1||GLU^BIOLIS30i_GLU||||||||\r", reply);
        }
    }

    /// <summary>The batch timer sends each unsent sample of mac_batch_list to the other system
    /// (senderIPAddress/SenderPortNo) as OML^O35 and marks its rows sent.</summary>
    [Fact]
    public void BIOLIS30i_PushesBatchOrders()
    {
        ProgramRun.Exec("delete from mac_batch_list where Machine_ID='BIOLIS30i'");
        ProgramRun.Exec("insert into mac_batch_list(Machine_ID,LabNo,PName,AssayNo) values('BIOLIS30i','PUSHD3','JANE','GLU'),('BIOLIS30i','PUSHD3','JANE','UREA')");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            using (var run = new ProgramRun("BIOLIS30i", "BIOLIS30i", "PortNo=" + ProgramRun.FreePort(), "senderIPAddress=127.0.0.1", "SenderPortNo=" + ((IPEndPoint)listener.LocalEndpoint).Port, "SyncInterval=1000"))
            using (var peer = Peer.Accept(listener))
            {
                string order = peer.WaitReply(Peer.FS);
                Assert.StartsWith(Peer.VT + "MSH|^~\\&|^Laboratory Information System||^BiOLiS30i||", order);
                Assert.Contains("OML^o35^OML_o35", order);
                Assert.Contains("\rPID|||JANE|", order);
                Assert.Contains("\rSAC|||PUSHD3|", order);
                Assert.Contains("\rOBX|1||GLU|", order);
                Assert.Contains("\rOBX|2||UREA|", order);
                peer.Send(Peer.Mllp("MSH|^~\\&|BiOLiS30i||LIS||20240101||ACK|1|P|2.5", "MSA|AA|1"));
                Assert.True(ProgramRun.Until(() => ProgramRun.Query("select count(*) from mac_batch_list where LabNo='PUSHD3' and IsSent=1").Rows[0][0].ToString() == "2", 10000));
            }
        }
        finally { listener.Stop(); }
    }

    /// <summary>Results are the R records (an O record's routine priority "R|" is not one), the
    /// sample is the P record's (a result "ALP|" is not one), and each transfer is stored once.</summary>
    [Fact]
    public void BIOLISNET_StoresEachTransferOnce()
    {
        int port = ProgramRun.FreePort();
        using (var run = new ProgramRun("BIOLISNET", "BIOLISNET", "PortNo=" + port))
        using (var peer = Peer.Connect(port))
        {
            peer.Astm("H|\\^&|||BioLis", "P|1||LABE1|", "O|1|LABE1||^^^GLU|R|", "R|1|^^^ALP|118|U/L", "R|2|^^^GLU|95|mg/dL", "L|1|N");
            Assert.Equal(new[] { "LABE1|BIOLISNET_ALP|118", "LABE1|BIOLISNET_GLU|95" }, run.Observations(2).ToArray());
            peer.Astm("H|\\^&|||BioLis", "P|1||LABE2|", "O|1|LABE2||^^^UREA|R|", "R|1|^^^UREA|30|mg/dL", "L|1|N");
            Assert.Equal(new[] { "LABE1|BIOLISNET_ALP|118", "LABE1|BIOLISNET_GLU|95", "LABE2|BIOLISNET_UREA|30" }, run.Observations(4, 3000).ToArray());
        }
    }

    /// <summary>Central link receivers: results and QC records of several analysers, each stored
    /// under the MACHINEID that mac_machinemaster gives its machine code (none for an unknown code).</summary>
    [Theory]
    [InlineData("CentreLinkResultTallara", "R|1|^^^GLU|95^N|mg/dL", "CentreLinkResultTallara|LABJ1|CentreLinkResultTallara_GLU|95")]
    [InlineData("CentreLinktTallara", "R|1|^^^GLU|95^N|mg/dL||N||F|||||DXC7", "CLT_DXC7|LABJ1|CLT_DXC7_GLU|95")]
    public void CentreLink_StoresResultsAndQcByMachineCode(string machineClass, string result, string row)
    {
        ProgramRun.Exec("delete from mac_machinemaster where MACHINEID in ('CLT_DXC7','CLT_QC9')");
        ProgramRun.Exec("insert into mac_machinemaster(MACHINEID,MachineName,MachineCode) values('CLT_DXC7','CLT_DXC7','DXC7'),('CLT_QC9','CLT_QC9','QC9')");
        ProgramRun.Exec("delete from mac_observation where Machine_ID in ('CLT_DXC7','CLT_QC9')");
        int port = ProgramRun.FreePort();
        using (var run = new ProgramRun(machineClass, machineClass, "PortNo=" + port))
        using (var peer = Peer.Connect(port))
        {
            peer.Astm("H|\\^&|||CentreLink", "P|1", "O|1|LABJ1||^^^GLU", result, "M|1|QC|QCLOT^QC9|CHOL|180^mg/dL", "M|2|QC|QCLOT2^NOQC|CHOL|200^mg/dL", "L|1|N");
            string sql = "select concat(Machine_ID,'|',LabNo,'|',Machine_ParamID,'|',Reading) from mac_observation where Machine_ID in (@p0,'CLT_DXC7','CLT_QC9') order by ID";
            Assert.True(ProgramRun.Until(() => ProgramRun.Query(sql, machineClass).Rows.Count >= 2, 15000));
            Assert.Equal(new[] { row, "CLT_QC9|QCLOT|CLT_QC9_CHOL|180" }, ProgramRun.Query(sql, machineClass).Rows.Cast<System.Data.DataRow>().Select(r => r[0].ToString()).ToArray());
        }
    }
}

/// <summary>ASTM interfaces that listen on PortNo: transfers with the ENQ/ACK handshake, and
/// order queries answered frame by frame.</summary>
public class TcpAstmListenTests
{
    /// <summary>A transfer is stored whether it opens with EOT ENQ in one piece or with an ENQ
    /// of its own followed by the frames.</summary>
    [Fact]
    public void AutoQuant_TCP_StoresTransferOpenedByEotEnqOrEnq()
    {
        int port = ProgramRun.FreePort();
        using (var run = new ProgramRun("AutoQuant_TCP", "AutoQuant_TCP", "PortNo=" + port))
        using (var peer = Peer.Connect(port))
        {
            peer.Send("\u0004\u0005" + Peer.Frame(1, "H|\\^&|||AutoQuant") + Peer.Frame(2, "P|1||LAB9|") + Peer.Frame(3, "R|1|^^^GLU|95|mg/dL") + Peer.Frame(4, "L|1|N") + "\u0004");
            Assert.Equal(new[] { "LAB9|AutoQuant_TCP_GLU|95" }, run.Observations(1).ToArray());
            Assert.Contains(Peer.ACK, peer.Replies);
            peer.Astm("H|\\^&|||AutoQuant", "P|1||LAB10|", "R|1|^^^GLU|96|mg/dL", "L|1|N");
            Assert.Equal(new[] { "LAB9|AutoQuant_TCP_GLU|95", "LAB10|AutoQuant_TCP_GLU|96" }, run.Observations(2).ToArray());
        }
    }

    [Theory]
    [InlineData("Afinion", new[] { "H|\\^&|||Afinion|||||||P|1|20240102030405", "P|1||LAB3", "O|1|LAB3", "R|1|^^^HbA1c|6.1|%", "R|2|^^^CRP|----", "L|1|N" }, new[] { "LAB3|Afinion_HbA1c|6.1" })]
    [InlineData("Alinity_Astm", new[] { "H|\\^&|||ALINITY", "P|1", "O|1|LAB4||^^^TSH", "R|1|^^^TSH^^UNDILUTED^F|2.5|mIU/L", "R|2|^^^TRIG^^UNDILUTED^F|142|mg/dL", "R|3|^^^HDL^^UNDILUTED^P|55|mg/dL", "L|1|N" }, new[] { "LAB4|Alinity_Astm_TSH|2.5", "LAB4|Alinity_Astm_TRIG|142" })]
    [InlineData("Atelica_Astm", new[] { "H|\\^&|||UIW_LIS|||||||P|1|20240102030405", "P|1", "O|1|LAB5^1||^^^TSH", "R|1|^^^TSH^DOSE|3.1|mIU/L", "R|2|^^^TSH^INDX|9|", "L|1|N" }, new[] { "LAB5|Atelica_Astm_TSH|3.1" })]
    [InlineData("Biored_patholine", new[] { "H|\\^&|||D-10", "P|1", "O|1||LABH1", "R|1|^^^^A1c|5.9|%", "L|1|N" }, new[] { "LABH1|Biored_patholine_A1c|5.9" })]
    [InlineData("AutoDelfiya", new[] { "H|\\^&|||AD3", "P|1", "O|1|LAB6||^^^HCG", "R|1|^^^HCG|12.5|IU/L", "L|1|N" }, new[] { "LAB6|AutoDelfiya_HCG|12.5" })]
    public void StoresAstmTransfer(string machineClass, string[] records, string[] rows)
    {
        int port = ProgramRun.FreePort();
        using (var run = new ProgramRun(machineClass, machineClass, "PortNo=" + port))
        using (var peer = Peer.Connect(port))
        {
            peer.Astm(records);
            Assert.Equal(rows, run.Observations(rows.Length).ToArray());
        }
    }

    /// <summary>The BA400 family sends the whole message as one frame; readings are rounded to
    /// two places (BA400 stores the test number without the machine prefix).</summary>
    [Theory]
    [InlineData("BA400", "LABB1|GLU|95.46")]
    [InlineData("BA400_Modern", "LABB1|BA400_Modern_GLU|95.46")]
    [InlineData("BA400_gallarel", "LABB1|BA400_gallarel_GLU|95.46")]
    public void BA400_StoresResultFrame(string machineClass, string row)
    {
        int port = ProgramRun.FreePort();
        using (var run = new ProgramRun(machineClass, machineClass, "PortNo=" + port))
        using (var peer = Peer.Connect(port))
        {
            peer.Astm("H|\\^&|||BA400\rP|1\rO|1|LABB1||^^^GLU\rR|1|^^^GLU|95.456|mg/dL||||||||20240102030405\rL|1|N");
            Assert.Equal(new[] { row }, run.Observations(1).ToArray());
            // A second analyser connects and sends a whole transfer while the first is between
            // its ENQ and its frame; each is answered and stored on its own connection.
            int acks = peer.Acks;
            peer.Send(Peer.ENQ);
            peer.WaitAcks(acks + 1);
            using (var other = Peer.Connect(port))
            {
                other.Astm("H|\\^&|||BA400\rP|1\rO|1|LABB2||^^^GLU\rR|1|^^^GLU|95.456|mg/dL||||||||20240102030405\rL|1|N");
                run.Observations(2);
                peer.Send(Peer.Frame(1, "H|\\^&|||BA400\rP|1\rO|1|LABB3||^^^GLU\rR|1|^^^GLU|95.456|mg/dL||||||||20240102030405\rL|1|N") + Peer.EOT);
                Assert.Equal(new[] { row, row.Replace("LABB1", "LABB2"), row.Replace("LABB1", "LABB3") }, run.Observations(3).ToArray());
                Assert.True(peer.WaitAcks(acks + 2, 10000));
            }
        }
    }

    [Theory]
    [InlineData("BA400")]
    [InlineData("BA400_Modern")]
    [InlineData("BA400_gallarel")]
    public void BA400_AnswersQuery(string machineClass)
    {
        TcpListenTests.SeedOrder(machineClass, "QRYB2", "JANE", "GLU");
        int port = ProgramRun.FreePort();
        using (var run = new ProgramRun(machineClass, machineClass, "PortNo=" + port))
        using (var peer = Peer.Connect(port))
        {
            string transfer = peer.TakeAstm(peer.Astm("H|\\^&|||BA400\rQ|1|QRYB2||^^^ALL\rL|1|N"));
            Assert.Contains("\rP|1||QRYB2||^|||M\rO|1|QRYB2||^^^GLU|R|", transfer);
            Assert.Contains("\rL|1|N\r\u0003", transfer);
            Assert.EndsWith(Peer.EOT, transfer);
        }
    }

    [Theory]
    [InlineData("Alinity_Astm", "Q|1|^QRY4", "O|1|QRY4||^^^TSH|||||||N||||||||||||||O\r\u0003")]
    [InlineData("Atelica_Astm", "Q|1|^QRY5", "O|1|QRY5||^^^TSH|R|")]
    [InlineData("AutoDelfiya", "Q|1|^QRY6", "P|1|JANE\rO|1|QRY6||^^^TSH\rL|1\r\u0003")]
    public void AnswersAstmQuery(string machineClass, string query, string order)
    {
        string labNo = query.Substring(query.LastIndexOf('^') + 1);
        TcpListenTests.SeedOrder(machineClass, labNo, "JANE", "TSH");
        int port = ProgramRun.FreePort();
        using (var run = new ProgramRun(machineClass, machineClass, "PortNo=" + port))
        using (var peer = Peer.Connect(port))
        {
            string transfer = peer.TakeAstm(peer.Astm("H|\\^&", query, "L|1|N"));
            Assert.Contains(order, transfer);
            Assert.EndsWith(Peer.EOT, transfer);
            // A second analyser connects and sends a whole transfer while the first is between
            // its ENQ and its frame; each is answered and stored on its own connection.
            string records = "H|\\^&|||UIW_LIS|||||||P|1|20240102030405\rP|1\rO|1|LABQ{0}||^^^TSH\rR|1|^^^TSH^DOSE^^F|2.{0}|mIU/L\rL|1|N";
            int acks = peer.Acks;
            peer.Send(Peer.ENQ);
            peer.WaitAcks(acks + 1);
            using (var other = Peer.Connect(port))
            {
                other.Astm(string.Format(records, 2));
                run.Observations(1);
                peer.Send(Peer.Frame(1, string.Format(records, 1)));
                Assert.True(peer.WaitAcks(acks + 2, 10000));
                peer.Send(Peer.EOT);
                Assert.Equal(new[] { "LABQ2|" + machineClass + "_TSH|2.2", "LABQ1|" + machineClass + "_TSH|2.1" }, run.Observations(2).ToArray());
            }
        }
    }
}

/// <summary>TCP interfaces, second part: ASTM hosts with queries, HL7 to files, a client of a
/// central link, an order writer and fixed-width results.</summary>
public class TcpHostTests
{
    /// <summary>One frame carries the whole message; results are stored and a query is answered
    /// with the sample's order, frame by frame on the analyser's ACKs.</summary>
    [Theory]
    [InlineData("ChemistryXPT_Net", "Q|1|^QRYK2^^|", "P|1|PID9|||^JANE^||", "O|1|QRYK2||^^^GLU|R|")]
    [InlineData("EM200_Network", "Q|1|^QRYK2", "P|1|0|||QRYK2|||U|", "O|1|QRYK2||^^^GLU|R||||||A||||SERUM||||||||||O|||||\rC|1|L|JANE^PID9^^^|G\r")]
    public void AstmHost_StoresResultsAndAnswersQuery(string machineClass, string query, string patient, string order)
    {
        TcpListenTests.SeedOrder(machineClass, "QRYK2", "JANE", "GLU");
        int port = ProgramRun.FreePort();
        using (var run = new ProgramRun(machineClass, machineClass, "PortNo=" + port))
        using (var peer = Peer.Connect(port))
        {
            peer.Astm("H|\\^&|||XPT\rP|1\rO|1|LABK1^1||^^^GLU\rR|1|^^^GLU|95|mg/dL\rR|2|^^^UREA|----|\rL|1|N");
            Assert.Equal(new[] { "LABK1|" + machineClass + "_GLU|95" }, run.Observations(1).ToArray());
            string transfer = peer.TakeAstm(peer.Astm("H|\\^&|||XPT\r" + query + "\rL|1|N"));
            Assert.Contains(patient, transfer);
            Assert.Contains(order, transfer);
            Assert.EndsWith(Peer.EOT, transfer);
            // A second analyser connects and sends a whole transfer while the first is between
            // its ENQ and its frame; each is answered and stored on its own connection.
            int acks = peer.Acks;
            peer.Send(Peer.ENQ);
            peer.WaitAcks(acks + 1);
            using (var other = Peer.Connect(port))
            {
                other.Astm("H|\\^&|||XPT\rP|1\rO|1|LABK2^1||^^^GLU\rR|1|^^^GLU|96|mg/dL\rL|1|N");
                run.Observations(2);
                peer.Send(Peer.Frame(1, "H|\\^&|||XPT\rP|1\rO|1|LABK3^1||^^^GLU\rR|1|^^^GLU|97|mg/dL\rL|1|N"));
                Assert.True(peer.WaitAcks(acks + 2, 10000));
                peer.Send(Peer.EOT);
                Assert.Equal(new[] { "LABK1|" + machineClass + "_GLU|95", "LABK2|" + machineClass + "_GLU|96", "LABK3|" + machineClass + "_GLU|97" }, run.Observations(3).ToArray());
            }
        }
    }

    /// <summary>Result messages are written to the export folder for the file importer; queries
    /// get QCK^Q02 and an OML^O33 with one OBR per test.</summary>
    [Fact]
    public void Cobas800_WritesResultFileAndAnswersQuery()
    {
        TcpListenTests.SeedOrder("Cobas800", "QRYN2", "JANE", "GLU");
        int port = ProgramRun.FreePort();
        using (var run = new ProgramRun("Cobas800", "Cobas800", "PortNo=" + port, "FileWriteLOCATION={dir}/Out_"))
        using (var peer = Peer.Connect(port))
        {
            peer.Send(Peer.Mllp("MSH|^~\\&|cobas 8000||host||20240101||OUL^R22|77|P|2.5", "SPM|1|LABN1", "OBX|1|NM|GLU||95|mg/dL"));
            Assert.Contains("MSA|AA|6259||", peer.WaitReply("MSA|AA|"));
            string file = Directory.GetFiles(run.Dir, "Out_*.txt").Single();
            Assert.EndsWith("SPM|1|LABN1\rOBX|1|NM|GLU||95|mg/dL\r", File.ReadAllText(file));
            peer.Send(Peer.Mllp("MSH|^~\\&|cobas 8000||host||20240101||TSREQ|78|P|2.5", "QPD|TSREQ|Q1|QRYN2"));
            string reply = peer.WaitReply("OBR|1|");
            Assert.Contains("QCK^Q02|78|", reply);
            Assert.Contains("OML^O33|", reply);
            Assert.Contains("PID|1|QRYN2||||||\rSPM||QRYN2||S1|", reply);
            Assert.Contains("TQ1|1||||||||R\rOBR|1|||GLU^|||||||A\r", reply);
        }
    }

    /// <summary>The class connects to the central link (IPAddress/PortNo); each OBX is stored under
    /// the machine whose MachineCode is in OBX-18, and the message is acknowledged.</summary>
    [Fact]
    public void ADM_Reciver_StoresResultsFromCentralLink()
    {
        ProgramRun.Exec("delete from mac_machinemaster where MACHINEID='ADM_M1'");
        ProgramRun.Exec("insert into mac_machinemaster(MACHINEID,MachineName,MachineCode) values('ADM_M1','ADM_M1','ADMC1')");
        ProgramRun.Exec("delete from mac_observation where Machine_ID='ADM_M1'");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            using (var run = new ProgramRun("DataServer.ADM_Reciver", "ADM_Reciver", "IPAddress=127.0.0.1", "PortNo=" + ((IPEndPoint)listener.LocalEndpoint).Port))
            using (var peer = Peer.Accept(listener))
            {
                peer.Send(Peer.Mllp("MSH|^~\\&|CentraLink|ResultExport|LIMS|ResultImport|20240101||OUL^R22|CTL5|P|2.5", "PID|1||LABP1", "OBX|1|NM|GLU||95|mg/dL|||||F|||||||ADMC1"));
                Assert.Contains("ACK^R22^ACK|CTL5|", peer.WaitReply("MSA|AA|CTL5||"));
                string sql = "select concat(Machine_ID,'|',LabNo,'|',Machine_ParamID,'|',Reading) from mac_observation where Machine_ID='ADM_M1'";
                Assert.True(ProgramRun.Until(() => ProgramRun.Query(sql).Rows.Count > 0, 15000));
                Assert.Equal("ADM_M1|LABP1|ADM_M1_GLU|95", ProgramRun.Query(sql).Rows[0][0]);
                // A message that arrives in two reads is stored whole and acknowledged once.
                string split = Peer.Mllp("MSH|^~\\&|CentraLink|ResultExport|LIMS|ResultImport|20240101||OUL^R22|CTL6|P|2.5", "PID|1||LABP2", "OBX|1|NM|GLU||96|mg/dL|||||F|||||||ADMC1");
                peer.Send(split.Substring(0, 110));
                Thread.Sleep(1000);
                peer.Send(split.Substring(110));
                peer.WaitReply("MSA|AA|CTL6||");
                Assert.True(ProgramRun.Until(() => ProgramRun.Query(sql).Rows.Count > 1, 15000));
                Assert.Equal("ADM_M1|LABP2|ADM_M1_GLU|96", ProgramRun.Query(sql).Rows[1][0]);
            }
        }
        finally { listener.Stop(); }
    }

    /// <summary>The timer sends the next unsent sample of mac_batch_list to the connected analyser
    /// (ENQ, a frame per record on each ACK, EOT) and marks its rows sent.</summary>
    [Fact]
    public void OrderWrite1_SendsBatchOrder()
    {
        ProgramRun.Exec("delete from mac_batch_list where Machine_ID='OrderWrite1'");
        ProgramRun.Exec("insert into mac_batch_list(Machine_ID,LabNo,MacNo,PName,DOB,Gender,AssayNo) values('OrderWrite1','LABQ1','MACQ1','JANE DOE','1980-05-06','Female','GLU')");
        int port = ProgramRun.FreePort();
        using (var run = new ProgramRun("DataServer.OrderWrite1", "OrderWrite1", "PortNo=" + port, "SyncInterval=1000"))
        using (var peer = Peer.Connect(port))
        {
            string transfer = peer.TakeAstm(0);
            Assert.Contains(Peer.STX + "2P|1||MACQ1||^JANEDOE||19800506|F|", transfer);
            Assert.Contains(Peer.STX + "3O|1|MACQ1||^^^GLU^|R||", transfer);
            Assert.Contains(Peer.STX + "4L|1\r" + Peer.ETX, transfer);
            Assert.EndsWith(Peer.EOT, transfer);
            Assert.True(ProgramRun.Until(() => ProgramRun.Query("select IsSent from mac_batch_list where MacNo='MACQ1'").Rows[0][0].ToString() == "1", 10000));
        }
    }

    /// <summary>A NAK during the transfer ends it with EOT; once the analyser has ended a
    /// transfer of its own, the same order goes again from its first frame.</summary>
    [Fact]
    public void OrderWrite1_ResendsOrderAfterNak()
    {
        ProgramRun.Exec("delete from mac_batch_list where Machine_ID='OrderWrite1N'");
        ProgramRun.Exec("insert into mac_batch_list(Machine_ID,LabNo,MacNo,PName,DOB,Gender,AssayNo) values('OrderWrite1N','LABQ2','MACQ2','JOHN','1970-01-02','Male','UREA')");
        int port = ProgramRun.FreePort();
        using (var run = new ProgramRun("DataServer.OrderWrite1", "OrderWrite1N", "PortNo=" + port, "SyncInterval=1000"))
        using (var peer = Peer.Connect(port))
        {
            peer.WaitReply(Peer.ENQ);
            peer.Send(Peer.ACK);
            peer.WaitReply(Peer.LF);
            peer.Send("\u0015");
            peer.WaitReply(Peer.EOT);
            string transfer = peer.TakeAstm(peer.Astm("H|\\^&", "L|1|N"));
            Assert.Equal(new[] { "1H", "2P", "3O", "4L" }, transfer.Split('\u0002').Skip(1).Select(f => f.Substring(0, 2)).ToArray());
            Assert.EndsWith(Peer.EOT, transfer);
        }
    }

    [Fact]
    public void ELite580_StoresResults()
    {
        TcpListenTests.TcpJob("ELite580", Peer.Mllp("MSH|^~\\&|H560|Erba|||20240101||ORU^R01|5|P|2.3.1", "PID|1", "OBR|1||LABR1|", "OBX|1|NM|6690-2^WBC^LN||7.2|10*9/L", "OBX|2|NM|789-8^RBC^LN||4.6|10*12/L"),
            new[] { "LABR1|ELite580_WBC|7.2", "LABR1|ELite580_RBC|4.6" }, "|UNICODE\rMSA|AA|1\r");
    }

    /// <summary>Fixed-width result: a 40-character header, the sample part (its number in comma
    /// field 1) and 54-character test blocks; BUN is stored again as BUNUREA.</summary>
    [Fact]
    public void FUJI_Network_StoresFixedWidthResult()
    {
        string block(string name, string value) => (name.PadRight(8) + "," + value.PadLeft(8) + ",").PadRight(54);
        string message = "\u0002" + "R,NX500,2024-01-02 03:04".PadRight(40) + "S,LABS1,".PadRight(44) + block("GLU-P", "95") + block("BUN", "14") + "\u0003";
        TcpListenTests.TcpJob("FUJI_Network", message, new[] { "LABS1|FUJI_Network_GLU-P|95", "LABS1|FUJI_Network_BUN|14", "LABS1|FUJI_Network_BUNUREA|14" }, "\u0005");
    }
}
