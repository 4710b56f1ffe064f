/*
 * Drives the DataServer program's serial analyser interfaces end to end. Each test starts a
 * ProgramRun for one machine class and writes a raw instrument message to it. It may wait for a
 * reply such as ACK, then compares the stored observations with expected "LabNo|Param|Reading"
 * rows prefixed with the machine name. DataServerEToU builds the messages: ASTM frames with
 * checksums, blocked haematology printouts, ESC-prefixed electrolyte printouts and hex-encoded
 * text. Its Job method wraps the send, reply and compare steps. Some tests seed database tables
 * through ProgramRun.Exec first, or check frames the program sends back, such as orders, resends
 * after NAK and batch orders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>Helpers of the serial interfaces of the DataServer namespace from EVOLIS_BIORAD to URI200:
/// messages of each analyser kind.</summary>
static class DataServerEToU
{
    /// <summary>
    /// Three-character prefix ESC, '!', NUL that the electrolyte printouts below put before every
    /// line; the PSR message also puts it in the middle of lines.
    /// </summary>
    public const string E = "\u001b!\0";

    /// <summary>"LabNo|Param|Reading" rows with the machine's prefix put before each Param.</summary>
    public static string[] Rows(string machineClass, params string[] rows) =>
        rows.Select(r => r.Split('|')).Select(f => f[0] + "|" + machineClass.Replace('.', '_') + "_" + f[1] + "|" + f[2]).ToArray();

    /// <summary>One job: message in, reply (null: none checked), then rows; the mapping window is
    /// saved with the sample number it shows when mapWindow is set.</summary>
    public static void Job(string machineClass, string message, string[] rows, string reply = null, bool mapWindow = false)
    {
        // The machine name is the class with dots turned into underscores, e.g. "DataServer.NX500"
        // becomes "DataServer_NX500"; disposing the run ends it when the job is done.
        using (var run = new ProgramRun(machineClass, machineClass.Replace('.', '_')))
        {
            run.Send(message);
            // With a null reply no reply is waited for, so analysers that answer nothing, or whose
            // answer is not under test, go straight on to the rows.
            if (reply != null) Assert.Contains(reply, run.WaitReply(reply));
            // The mapping window must be saved before the rows can appear, so this comes before
            // Observations.
            if (mapWindow) SaveMap(run, rows.Length);
            // Observations waits for exactly this many rows; Assert.Equal on arrays compares
            // element by element, so the expected rows must also be in the stored order.
            Assert.Equal(Rows(machineClass, rows), run.Observations(rows.Length).ToArray());
        }
    }

    /// <summary>Presses Save in the mapping window, again while a click came before the window was
    /// laid out.</summary>
    public static void SaveMap(ProgramRun run, int rows)
    {
        // First press of Save in the mapping window.
        run.SaveMapBarcode(null);
        // Up to three more presses, each made only while fewer than the expected rows have
        // appeared within a 4000 ms wait; a retry passes "Map Barcode" and a 2000 ms limit, and
        // any exception is swallowed so a press that finds nothing does not fail the test.
        for (int i = 0; i < 3 && run.Observations(rows, 4000).Count < rows; i++)
            try { run.SaveMapBarcode(null, "Map Barcode", 2000); } catch (Exception) { }
    }

    /// <summary>An ASTM frame: STX, frame number, text, ETX, checksum, CR LF.</summary>
    public static string Astm(int fn, string text)
    {
        // The checksum covers the frame number, the text and ETX, but not the leading STX.
        string body = fn + text + "\u0003";
        // The checksum is the byte sum modulo 256 as two uppercase hex digits: Astm(1, "A") sums
        // 0x31 + 0x41 + 0x03 = 0x75 and gives STX "1A" ETX "75" CR LF.
        return "\u0002" + body + (Encoding.ASCII.GetBytes(body).Sum(b => b) & 0xFF).ToString("X2") + "\r\n";
    }

    /// <summary>Sends and waits for one more ACK.</summary>
    public static void SendAcked(ProgramRun run, string text)
    {
        // Counts the ACKs already received, so the wait below needs a new one and is not satisfied
        // by the answer to an earlier send.
        int acks = run.Replies.Count(c => c == '\u0006');
        run.Send(text);
        // Fails after 10 s; the message names the text that went unanswered.
        Assert.True(ProgramRun.Until(() => run.Replies.Count(c => c == '\u0006') > acks, 10000), "no ACK for " + text);
    }

    /// <summary>One ASTM session: ENQ, each frame, EOT, every one answered with ACK.</summary>
    public static void Session(ProgramRun run, params string[] frames)
    {
        // ENQ opens the session; each frame and the closing EOT are sent only after the previous
        // step was acknowledged.
        SendAcked(run, "\u0005");
        foreach (string f in frames) SendAcked(run, f);
        SendAcked(run, "\u0004");
    }

    /// <summary>
    /// Converts each character through Latin-1 (code page 28591) to one byte and writes it as two
    /// uppercase hex digits, so "H|" becomes "487C".
    /// </summary>
    public static string Hex(string text) => string.Concat(Encoding.GetEncoding(28591).GetBytes(text).Select(b => b.ToString("X2")));

    // Haematology printout in CR lines, cut in blocks "0n" text cs ETX (STX before every block but
    // the first, whose STX comes alone).
    public static readonly string[] Lh750Wbc = { "WBC 7.5", "LY% 30.1", "MO% 6.2", "NE% 60.3", "EO% 2.8", "BA% 0.6", "RBC 4.60", "HGB 13.5", "HCT 40.1", "MCV 87.2", "MCH 29.3", "MCHC 33.6" };
    /// <summary>
    /// "R1" and "R2" at positions 5 and 6 carry no value; no expected row list below selects them.
    /// </summary>
    public static readonly string[] Lh750Y = { "LY# 2.2", "MO# 0.40", "NE# 4.50", "EO# 0.20", "BA# 0.05", "R1", "R2", "RDW 13.1", "PLT 250", "MPV 8.40", "PCT 0.21", "PDW 16.2", "RET 1.10", "MRV 98.3" };

    /// <summary>
    /// Builds the printout: 14 header lines "H00" to "H13", each padded with 40 X, then "ID1 " with
    /// the lab number, the result lines and END, E1, E2, all joined with CR.
    /// </summary>
    public static string Lh750(string labNo)
    {
        var lines = Enumerable.Range(0, 14).Select(i => "H" + i.ToString("00") + new string('X', 40)).ToList();
        lines.Add("ID1 " + labNo);
        lines.AddRange(Lh750Wbc);
        lines.AddRange(Lh750Y);
        lines.AddRange(new[] { "END", "E1", "E2" });
        // Every line, the last one included, ends with CR.
        string text = string.Join("\r", lines) + "\r";
        var sb = new StringBuilder();
        // Cuts the text into 250-character blocks, each as "0", block number, text, "0000", ETX,
        // with STX before every block but the first; for "LAB50" the text is 853 characters,
        // giving blocks of 250, 250, 250 and 103.
        for (int k = 0; k * 250 < text.Length; k++)
            sb.Append((k == 0 ? "" : "\u0002") + "0" + (k + 1) + text.Substring(k * 250, Math.Min(250, text.Length - k * 250)) + "0000\u0003");
        return sb.ToString();
    }

    /// <summary>
    /// Takes the first wbcLines result lines and the chosen Lh750Y positions, and turns the space
    /// into "|", so "WBC 7.5" becomes "LAB50|WBC|7.5".
    /// </summary>
    public static string[] Lh750Rows(string labNo, int wbcLines, IEnumerable<int> yLines) =>
        Lh750Wbc.Take(wbcLines).Concat(yLines.Select(i => Lh750Y[i])).Select(l => labNo + "|" + l.Replace(' ', '|')).ToArray();

    /// <summary>Electrolyte printout with ESC ! NUL before each line; the results follow the line
    /// after ANALYZE SAMPLE.</summary>
    public static string Sensacore(string labNo, string end) =>
        E + "   ELECTROLYTE ANALYZER\n" + E + "  OPERATOR: ADMIN\n" + E + "  SAMPLE TYPE: SERUM\n" + E + "  SAMPLE NO: 12\n" +
        E + " PATIENT ID:" + labNo + "\n" + E + "----------------------\n" + E + "ANALYZE SAMPLE\n" + E + "----------------------\n" +
        E + "Na  = 135.8 mmol/L\n" + E + "K   = 4.96 mmol/L\n" + E + "iCa = 1.15 mmol/L\n" + E + "Cl  = 101.2 mmol/L\n" +
        E + "Jan-05-17   13:52:35\n" + E + "  NORMAL RANGES PRINTED ON REQUEST ONLY\n" + end;

    /// <summary>
    /// Rows without a lab number; callers put it in front, giving e.g. "LAB53|Na|135.8".
    /// </summary>
    public static readonly string[] SensacoreRows = { "|Na|135.8", "|K|4.96", "|iCa|1.15", "|Cl|101.2" };
}

public class EvolisToNx500Tests
{
    /// <summary>
    /// Each case is machine class, message, expected rows and expected reply, all sent through
    /// DataServerEToU.Job.
    /// </summary>
    public static IEnumerable<object[]> Jobs()
    {
        // The result "----" of HBS is expected to leave no row, so only HIV is stored.
        yield return new object[] { "DataServer.EVOLIS_BIORAD", "\u0005H|\\^&\r\nP|1||LAB41\r\nR|1|^^^HIV|0.12|S/CO\r\nR|2|^^^HBS|----\r\nL|1\r\n\u0004", new[] { "LAB41|HIV|0.12" }, "\u0006" };
        // two samples in one session: each result goes under its own order's barcode
        yield return new object[] { "DataServer.H500", "\u0005H|\\^&\nP|1\nO|1|BC501||\nR|1|^^^WBC^1|7.5|\nP|2\nO|1|BC502||\nR|1|^^^WBC^1|8.1|\nR|2|^^^RBC^2|----|\nL|1\n\u0004", new[] { "BC501|WBC|7.5", "BC502|WBC|8.1" }, "\u0006" };
        // Seventeen filler fields, then the lab number and "7.5H", which is expected to store as
        // WBC 7.5, then eight more fillers and the remaining values separated by CR.
        string koden = string.Join("\r", Enumerable.Range(0, 17).Select(i => "F" + i)) + "\rLAB43\r7.5H\r" + string.Join("\r", Enumerable.Range(19, 8).Select(i => "F" + i))
            + "\r4.60\r13.5\r40.1\r87.2\r29.3\r33.6\r13.1\r250\r0.21\r8.4\r16.2\r30.1\r6.2\r60.3\r2.3\r0.5\r4.5\r";
        // The expected order lists the percentage and absolute counts right after WBC, not in the
        // order the values appear in the message.
        yield return new object[] { "DataServer.Koden3Part", "\u0002" + koden + "\u0003", new[] { "LAB43|WBC|7.5", "LAB43|LY_PER|30.1", "LAB43|MO_PER|6.2", "LAB43|NE_PER|60.3", "LAB43|LY_ABS|2.3", "LAB43|MO_ABS|0.5", "LAB43|NE_ABS|4.5",
            "LAB43|RBC|4.60", "LAB43|HGB|13.5", "LAB43|HCT|40.1", "LAB43|MCV|87.2", "LAB43|MCH|29.3", "LAB43|MCHC|33.6", "LAB43|RDW_CV|13.1", "LAB43|PLT|250", "LAB43|PCT|0.21", "LAB43|MPV|8.4", "LAB43|PDW|16.2" }, "\u0006" };
        // Fixed-width record: "RES01", lab number padded to 15, 236 spaces, a date field, five
        // fraction names of 10 characters, 50 spaces, then five 5-character values; "055.3" is
        // expected as 55.3.
        string minicap = "\u0002RES01" + "LAB44".PadRight(15) + new string(' ', 236) + "05012017  " + string.Concat(new[] { "Albumin", "Alpha1", "Alpha2", "Beta", "Gamma" }.Select(n => n.PadRight(10))) + new string(' ', 50)
            + "055.3004.1009.8012.2019.6" + new string('0', 75) + "\u0003\u0004";
        yield return new object[] { "DataServer.MINICAP", minicap, new[] { "LAB44|Albumin|55.3", "LAB44|Alpha1|4.1", "LAB44|Alpha2|9.8", "LAB44|Beta|12.2", "LAB44|Gamma|19.6" }, "\u0006" };
        // Backslash-separated records, each behind STX and "1"; the header carries 120 filler
        // fields, and the C record for nCa is expected to be stored like the R records.
        string nova = "\u00021H\\NOVA CRT\\" + string.Join("\\", Enumerable.Range(0, 120).Select(i => "S" + i)) + "\r\n\u00021P\\1\\\\LAB45\\\r\n\u00021R\\Na\\140.1\\mmol/L\r\n\u00021R\\K\\4.12\\mmol/L\r\n\u00021C\\nCa\\1.15\\mmol/L\r\n\u00021L\\1\r\n";
        yield return new object[] { "DataServer.NOVACRT", nova, new[] { "LAB45|Na|140.1", "LAB45|K|4.12", "LAB45|nCa|1.15" }, "\u0006" };
        // A 23-character header and a 24-character lab number field come before the results;
        // "GLU-P" is expected to be stored as GLU.
        yield return new object[] { "DataServer.NX500", "\u0002" + "NX500 05/01/17 10:20 S1".PadRight(23) + "LAB46".PadRight(24) + "GLU-P 95 mg/dl 1 BUN-P 14 mg/dl 1 ALP-P 88 U/l 1 END\u0003", new[] { "LAB46|GLU|95", "LAB46|BUN|14", "LAB46|ALP|88" }, "\u0006" };
    }

    [Theory]
    [MemberData(nameof(Jobs))]
    public void StoresWhatArrives(string machineClass, string message, string[] rows, string reply)
    {
        DataServerEToU.Job(machineClass, message, rows, reply);
    }

    [Fact]
    public void Irsis1test_StoresHexEncodedXml()
    {
        // The Key attributes "GLU1" and "PH2" are expected as GLU and PH in the rows.
        string xml = "H|1\r\nP|10\r\n<SM ID=\"1\" SampleID=\"LAB42\" Ty=\"x\"><AR ID=\"1\" Key=\"GLU1\" U=\"mg\" F=\"N\" R=\"x\">95</AR><AR ID=\"2\" Key=\"PH2\" U=\"-\" F=\"N\" R=\"x\">6.5</AR></SM>";
        // The message is ENQ, "1", the XML as hex, CR LF, "99", CR LF and EOT.
        DataServerEToU.Job("DataServer.Irsis1test", "\u00051" + DataServerEToU.Hex(xml) + "\r\n99\r\n\u0004", new[] { "LAB42|GLU|95", "LAB42|PH|6.5" }, "\u0006");
    }
}

public class Lh750AndAllMacTests
{
    public static IEnumerable<object[]> Jobs()
    {
        // LH750CRL2 and LH750janak store all twelve first-block lines and Lh750Y positions 0 to 4
        // and 7 to 12; the max variants also store MRV (position 13), and maxdrd stores only the
        // first ten first-block lines, without MCH and MCHC.
        yield return new object[] { "DataServer.MODEL.LH750CRL2", DataServerEToU.Lh750Rows("LAB50", 12, new[] { 0, 1, 2, 3, 4, 7, 8, 9, 10, 11, 12 }) };
        yield return new object[] { "DataServer.MODEL.LH750janak", DataServerEToU.Lh750Rows("LAB50", 12, new[] { 0, 1, 2, 3, 4, 7, 8, 9, 10, 11, 12 }) };
        yield return new object[] { "DataServer.MODEL.LH750max", DataServerEToU.Lh750Rows("LAB50", 12, new[] { 0, 1, 2, 3, 4, 7, 8, 9, 10, 11, 12, 13 }) };
        yield return new object[] { "DataServer.MODEL.LH750maxdrd", DataServerEToU.Lh750Rows("LAB50", 10, new[] { 0, 1, 2, 3, 4, 7, 8, 9, 10, 11, 12, 13 }) };
    }

    /// <summary>The analyser's STX comes alone; the blocks follow.</summary>
    [Theory]
    [MemberData(nameof(Jobs))]
    public void LH750_StoresPrintout(string machineClass, string[] rows)
    {
        using (var run = new ProgramRun(machineClass, machineClass.Replace('.', '_')))
        {
            // The lone STX is sent first, and the 300 ms pause lets it arrive apart from the
            // blocks; Lh750 omits the STX of its first block, which matches this order.
            run.Send("\u0002");
            Thread.Sleep(300);
            run.Send(DataServerEToU.Lh750("LAB50"));
            Assert.Equal(DataServerEToU.Rows(machineClass, rows), run.Observations(rows.Length).ToArray());
        }
    }

    [Fact]
    public void LH750_DDN_StoresEveryNamedLine()
    {
        // LH750_DDN also stores the ID1 line itself, with the lab number as its reading.
        var rows = new[] { "LAB51|ID1|LAB51" }.Concat(DataServerEToU.Lh750Rows("LAB51", 12, new[] { 0, 1, 2, 3, 4, 7, 8, 9, 10, 11, 12, 13 })).ToArray();
        // First pass: the whole printout without a handshake.
        DataServerEToU.Job("DataServer.MODEL.LH750_DDN", DataServerEToU.Lh750("LAB51"), rows, "\u0006");
        // The session may start with the 0x16 handshake byte alone.
        using (var run = new ProgramRun("DataServer.MODEL.LH750_DDN", "DataServer_MODEL_LH750_DDN"))
        {
            // Second pass starts with the handshake byte; the program is expected to echo it
            // before the printout is sent.
            run.Send("\u0016");
            run.WaitReply("\u0016");
            run.Send(DataServerEToU.Lh750("LAB51"));
            Assert.Equal(DataServerEToU.Rows("DataServer.MODEL.LH750_DDN", rows), run.Observations(rows.Length).ToArray());
        }
    }

    [Fact]
    public void All_Mac_BridgesSerialAndTcp()
    {
        // rp is the port of a listener the program connects out to; lp is the port the program
        // itself listens on.
        int rp = ProgramRun.FreePort(), lp = ProgramRun.FreePort();
        var remote = new TcpListener(IPAddress.Loopback, rp);
        remote.Start();
        try
        {
            using (var run = new ProgramRun("Dataserver.Machine.All_Mac", "ALLMAC", "Remote_IPAddress=127.0.0.1", "RemotePort=" + rp, "Local_ipAddress=127.0.0.1", "Local_Port=" + lp))
            {
                // Text from the serial side is expected at the remote listener as the hex of each
                // byte separated by spaces: "ABC" arrives as "41 42 43".
                run.Send("ABC");
                // Waits up to 10 s for the program to connect to the remote listener.
                var accept = remote.AcceptTcpClientAsync();
                Assert.True(accept.Wait(10000));
                using (var c = accept.Result)
                {
                    var buf = new byte[256];
                    int n = c.GetStream().Read(buf, 0, buf.Length);
                    Assert.Equal("41 42 43", Encoding.ASCII.GetString(buf, 0, n));
                    // The remote side sends six bytes back before closing its connection.
                    c.GetStream().Write(Encoding.ASCII.GetBytes("MSA|AA"), 0, 6);
                }
                TcpClient host = null;
                // Retries for up to 10 s until the program accepts a connection on its local port.
                Assert.True(ProgramRun.Until(() => (host = new TcpClient("127.0.0.1", lp)) != null, 10000));
                using (host)
                {
                    // A VT-started, FS-ended frame whose hex text "3132330D" is expected to come
                    // out on the serial side as "123" CR.
                    byte[] frame = Encoding.ASCII.GetBytes("\u000b3132330D\u001c\r\n\r");
                    host.GetStream().Write(frame, 0, frame.Length);
                }
                Assert.Contains("123\r", run.WaitReply("123\r"));
            }
        }
        finally { remote.Stop(); }
    }
}

public class ElectrolyteAndKx21Tests
{
    /// <summary>
    /// Each line names a parameter, its start index, length and divisor; in the KX21 message WBC
    /// "0075" divided by 10 gives 7.5, RBC "0452" divided by 100 gives 4.52, and HGB "*135" is
    /// expected as 13.5.
    /// </summary>
    const string Kx21Params = "Machine_Param:labno,strIndex:3,strLength:12,strDecimal:1\nMachine_Param:WBC,strIndex:15,strLength:4,strDecimal:10\nMachine_Param:RBC,strIndex:19,strLength:4,strDecimal:100\nMachine_Param:HGB,strIndex:23,strLength:4,strDecimal:10\n";

    public static IEnumerable<object[]> MapJobs()
    {
        // The lab number comes from "Sample number: 15" and the readings from the "name = value
        // unit" lines.
        yield return new object[] { "DataServer.Electrolytes_welneto", "2017-01-05 10:20\nWELNETO\nSample number: 15\nNa = 140.2 mmol/L\nK  = 4.1 mmol/L\nCl = 101 mmol/L\n", new[] { "15|Na|140.2", "15|K|4.1", "15|Cl|101" } };
        // A space-separated line: sample number, date, time, sample type, one more field, then Na,
        // K and Cl in that order.
        yield return new object[] { "DataServer.Ions", "0012 05/01/17 10:20 SER 1 140.1 4.12 101.3\r\n", new[] { "0012|Na|140.1", "0012|K|4.12", "0012|Cl|101.3" } };
        yield return new object[] { "DataServer.Lisascan", "01/02/24 1000" + "LAB52".PadRight(7) + "HBsAg".PadRight(12) + "0.45".PadRight(8) + "IU/ml NEG\r\n", new[] { "LAB52|HBsAg|0.45" } };
        // NuLYTE, PSR_Electrolize and PSR_kc share the Sensacore printout and differ only in the
        // trailing lines that end it.
        yield return new object[] { "DataServer.NuLYTE", DataServerEToU.Sensacore("LAB53", DataServerEToU.E + "00056\n"), DataServerEToU.SensacoreRows.Select(r => "LAB53" + r).ToArray() };
        yield return new object[] { "DataServer.PSR_Electrolize", DataServerEToU.Sensacore("LAB54", string.Concat(Enumerable.Repeat(DataServerEToU.E + "  .\n", 12)) + DataServerEToU.E + "\t\t\t\t\t\t\n"), DataServerEToU.SensacoreRows.Select(r => "LAB54" + r).ToArray() };
        yield return new object[] { "DataServer.PSR_kc", DataServerEToU.Sensacore("LAB55", DataServerEToU.E + string.Concat(Enumerable.Repeat(" _", 14)) + " \n" + DataServerEToU.E), DataServerEToU.SensacoreRows.Select(r => "LAB55" + r).ToArray() };
        // Values are split by ESC prefixes in mid-line; only Na, K and iCa are expected, iCa
        // stored as Ca, and "Cl = 0.00" leaves no row.
        yield return new object[] { "DataServer.PSR", DataServerEToU.E + "PATIENT ID:LAB56\n" + DataServerEToU.E + "Na = 135.84" + DataServerEToU.E + "  mmol/L\n" + DataServerEToU.E + "K  = 4.96\u00004" + DataServerEToU.E + "  mmol/L\n" + DataServerEToU.E + "iCa= 3.89\u00004" + DataServerEToU.E + "  mmol/L\n"
            + DataServerEToU.E + "Cl = 0.00\u00004" + DataServerEToU.E + "  mmol/L\n" + DataServerEToU.E + "Date: " + DataServerEToU.E + "Jan-05-17   13:52:16\n" + DataServerEToU.E + "\t\t\t\t\t\t\n", new[] { "LAB56|Na|135.84", "LAB56|K|4.96", "LAB56|Ca|3.89" } };
    }

    [Theory]
    [MemberData(nameof(MapJobs))]
    public void StoresThroughMappingWindow(string machineClass, string message, string[] rows)
    {
        // No reply is checked; the mapping window is saved before the rows are compared.
        DataServerEToU.Job(machineClass, message, rows, null, true);
    }

    [Fact]
    public void KX21_CutsFieldsByParamFile()
    {
        using (var run = new ProgramRun("DataServer.KX21", "DataServer_KX21"))
        {
            // The parameter file is written into the run's folder before any message is sent.
            File.WriteAllText(Path.Combine(run.Dir, "MachineParam.txt"), Kx21Params);
            run.Send("\u0002D1U0000000120490075" + "0452*135\u0003");
            Assert.Contains("\u0006", run.WaitReply("\u0006"));
            // Three rows are expected, one for each of WBC, RBC and HGB.
            DataServerEToU.SaveMap(run, 3);
            Assert.Equal(DataServerEToU.Rows("DataServer.KX21", "000000012049|WBC|7.5", "000000012049|RBC|4.52", "000000012049|HGB|13.5"), run.Observations(3).ToArray());
        }
    }
}

public class PrimeHbA1cToUri200Tests
{
    public static IEnumerable<object[]> Jobs()
    {
        // Comma-separated record; the lab number follows the "I" prefix, and "06.5" is expected as
        // 6.5.
        yield return new object[] { "DataServer.PrimeHbA1c9120", "\u0002R,0001,05/01/2017,10:20,1,2,3,4,5,6,ILAB57,06.5,48\u0003", new[] { "LAB57|HBA1C|6.5" }, "\u0006" };
        // Urine words are expected in full: norm as Normal, neg as Negative, pos as Positive; the
        // unit after the CRE value is dropped.
        yield return new object[] { "DataServer.ProDocreader2", "\u0002 ProDoc Reader\n 05-01-2017 10:20\n No. 0012\nPatient: LAB58\n ----------------\n Operator: 1\n ----------------\n"
            + string.Concat(new[] { " GLU norm", " PRO neg", " BIL pos", " CRE 4.4umol/L" }.Select(l => l.PadRight(16) + "\n")) + "\n\n\u0003", new[] { "LAB58|GLU|Normal", "LAB58|PRO|Negative", "LAB58|BIL|Positive", "LAB58|CRE|4.4" }, null };
        // An empty line between results must not stop the reading of the lines after it.
        yield return new object[] { "DataServer.ProDocreader2", "\u0002 ProDoc Reader\n 05-01-2017 10:20\n No. 0013\nPatient: LAB67\n ----------------\n Operator: 1\n ----------------\n"
            + string.Concat(new[] { " GLU norm", "", " CRE 4.4umol/L" }.Select(l => (l == "" ? l : l.PadRight(16)) + "\n")) + "\n\n\u0003", new[] { "LAB67|GLU|Normal", "LAB67|CRE|4.4" }, null };
        // Header lines padded to 100 characters; "2+  (50 Ery/ul)" is expected as "50 / 2+".
        yield return new object[] { "DataServer.ProDocreader2new", "\u0002" + string.Concat(new[] { " ProDoc Reader", " 05-01-2017 10:20", " No. 0012", "Patient: LAB59", " ----", " Operator: 1", " ----" }.Select(l => l.PadRight(100) + "\n"))
            + " GLU norm\n PRO neg\n ERY 2+  (50 Ery/ul)\n CRE 4.4 mmol/L\n\n\n\n\n\n", new[] { "LAB59|GLU|Normal", "LAB59|PRO|Negative", "LAB59|ERY|50 / 2+", "LAB59|CRE|4.4" }, null };
        // After 35 zeros, the lab number in 10 characters and 22 spaces come 6-character values
        // each followed by "+"; "001234" gives 12.34, "000560" 5.6 and "M00789" 7.89, stored as
        // parameters 1, 2 and 3.
        yield return new object[] { "DataServer.Prolight", "\u0002" + new string('0', 35) + "LAB60".PadRight(10) + new string(' ', 22) + "001234+000560+M00789+\u0003", new[] { "LAB60|1|12.34", "LAB60|2|5.6", "LAB60|3|7.89" }, null };
        // One ASTM frame holds all records separated by CR, inside ENQ and EOT.
        yield return new object[] { "DataServer.TreanningMachineApplication", "\u0005\u00021H|\\^&\rP|1\rO|1|LAB65||^^^PT|R|\rR|1|^^^PT|12.5|s\rR|2|^^^INR|1.10|\rL|1|N\r\u0003A5\r\n\u0004", new[] { "LAB65|PT|12.5", "LAB65|INR|1.10" }, "\u0006" };
        // The lab number is read from "ID(LAB66)", and "25 Ery/uL" is expected as 25.
        yield return new object[] { "DataServer.URO120", "~DE URO120\r\nNo.0012\r\n05-01-2017 10:20\r\nID(LAB66)\r\nLEU     neg\r\nBLD     25 Ery/uL\r\nGLU     5.5mmol/L\r\nPRO     pos\r\nURO     norm\r\nSG      1.015\r\nPH      6.0\r\n",
            new[] { "LAB66|LEU|Negative", "LAB66|BLD|25", "LAB66|GLU|5.5", "LAB66|PRO|Positive", "LAB66|URO|Normal", "LAB66|SG|1.015", "LAB66|PH|6.0" }, "\u0006" };
        // The sample number comes from "(SN=12)" at the end; "+-" is expected as TRACE, "-" and
        // neg as NEGATIVE, while VC and COL keep the text sent.
        yield return new object[] { "DataServer.UROMeter720", "~URIT 720\r\nNo.0012\r\n05-01-2017 10:20\r\n----\r\nLEU    neg\r\nBLD    +-  10 Ery/uL\r\nBIL    -\r\nURO    norm\r\nPRO    pos\r\npH     6.5\r\nS.G    1.015\r\nKET    neg\r\nNIT    neg\r\nVC     neg\r\nCOL    Yellow\r\n(SN=12)\r\n",
            new[] { "12|LEU|NEGATIVE", "12|BLD|TRACE", "12|BIL|NEGATIVE", "12|URO|NORMAL", "12|PRO|POSITIVE", "12|pH|6.5", "12|S.G|1.015", "12|KET|NEGATIVE", "12|NIT|NEGATIVE", "12|VC|neg", "12|COL|Yellow" }, "\u0006" };
        // Same printout with PRO "1+", which is expected as "POSITIVE 1+".
        yield return new object[] { "DataServer.UROMeter720", "~URIT 720\r\nNo.0013\r\n05-01-2017 10:20\r\n----\r\nLEU    neg\r\nBLD    +-  10 Ery/uL\r\nBIL    -\r\nURO    norm\r\nPRO    1+\r\npH     6.5\r\nS.G    1.015\r\nKET    neg\r\nNIT    neg\r\nVC     neg\r\nCOL    Yellow\r\n(SN=13)\r\n",
            new[] { "13|LEU|NEGATIVE", "13|BLD|TRACE", "13|BIL|NEGATIVE", "13|URO|NORMAL", "13|PRO|POSITIVE 1+", "13|pH|6.5", "13|S.G|1.015", "13|KET|NEGATIVE", "13|NIT|NEGATIVE", "13|VC|neg", "13|COL|Yellow" }, "\u0006" };
    }

    [Theory]
    [MemberData(nameof(Jobs))]
    public void StoresWhatArrives(string machineClass, string message, string[] rows, string reply)
    {
        DataServerEToU.Job(machineClass, message, rows, reply);
    }

    [Fact]
    public void URI200_StoresThroughMappingWindow()
    {
        // The lab number comes from "No.0012", not from "ID: 1".
        DataServerEToU.Job("DataServer.URI200", "\u0002 URI200\r\n 05-01-2017 10:20\r\n No.0012\r\n ID: 1\r\n LEU neg\r\n BLD 25 Ery/uL\r\n SG  1.020\r\n PH  6.5\r\n\u0003",
            new[] { "0012|LEU|neg", "0012|BLD|25", "0012|SG|1.020", "0012|PH|6.5" }, "\u0006", true);
    }
}

public class Sys400AndUnicellTests
{
    /// <summary>Two ASTM sessions: each stores its own results once.</summary>
    [Theory]
    [InlineData("DataServer.SYS400")]
    [InlineData("DataServer.Unicell_DXC_Batch")]
    public void AstmSessions_StoreEachResultOnce(string machineClass)
    {
        using (var run = new ProgramRun(machineClass, machineClass.Replace('.', '_')))
        {
            if (machineClass == "DataServer.SYS400")
            {
                // The lab number is the part of the O record's specimen field before "^"; the
                // "----" UREA result leaves no row.
                DataServerEToU.Session(run, DataServerEToU.Astm(1, "H|\\^&|||SYS400\rP|1\rO|1|LAB61^1||\rR|1|^^^GLU|95|mg/dL\rR|2|^^^UREA|----|\rL|1|N\r"));
                DataServerEToU.Session(run, DataServerEToU.Astm(1, "H|\\^&|||SYS400\rP|1\rO|1|LAB62^1||\rR|1|^^^ALT|31|U/L\rL|1|N\r"));
                // Two sessions give exactly two rows, one for each session's results.
                Assert.Equal(DataServerEToU.Rows(machineClass, "LAB61|GLU|95", "LAB62|ALT|31"), run.Observations(2).ToArray());
            }
            else
            {
                // Six numbered frames; assay "05A" is expected to store two rows, "05ABUN" and
                // "05A", with the same reading.
                DataServerEToU.Session(run, DataServerEToU.Astm(1, "H|\\^&|||DxC^123\r"), DataServerEToU.Astm(2, "P|1\r"), DataServerEToU.Astm(3, "O|1|LAB68^1||^^^GLU\r"), DataServerEToU.Astm(4, "R|1|^^^GLU|95|mg/dL\r"), DataServerEToU.Astm(5, "R|2|^^^05A|14|mg/dL\r"), DataServerEToU.Astm(6, "L|1|N\r"));
                DataServerEToU.Session(run, DataServerEToU.Astm(1, "H|\\^&|||DxC^123\r"), DataServerEToU.Astm(2, "P|1\r"), DataServerEToU.Astm(3, "O|1|LAB72^1||^^^ALT\r"), DataServerEToU.Astm(4, "R|1|^^^ALT|31|U/L\r"), DataServerEToU.Astm(5, "L|1|N\r"));
                Assert.Equal(DataServerEToU.Rows(machineClass, "LAB68|GLU|95", "LAB68|05ABUN|14", "LAB68|05A|14", "LAB72|ALT|31"), run.Observations(4).ToArray());
            }
        }
    }

    [Fact]
    public void Unicell_DXC_Batch_SendsBatchOrder()
    {
        const string M = "DataServer_Unicell_DXC_Batch";
        // Clears this machine's batch rows and adds one pending order, so the run starts with
        // exactly one row to offer.
        ProgramRun.Exec("delete from mac_batch_list where Machine_ID=@p0", M);
        ProgramRun.Exec("insert into mac_batch_list(Machine_ID,LabNo,MacNo,PName,Age,Gender,Machine_Param) values(@p0,'LAB73','LAB73','JOHN DOE','1980-04-20','Male','GLU')", M);
        using (var run = new ProgramRun("DataServer.Unicell_DXC_Batch", M, "SyncInterval=500"))
        {
            // Waits for the ENQ that opens the order transfer.
            run.WaitReply("\u0005");
            // A NAK aborts the transfer; the timer offers the order again.
            run.Send("\u0015");
            // After the NAK, a second ENQ within 10 s shows the order being offered again.
            Assert.True(ProgramRun.Until(() => run.Replies.Count(c => c == '\u0005') >= 2, 10000));
            // Each ACK is expected to bring the next frame in turn: header, patient (name, and
            // date of birth 1980-04-20 as 19800420), order, terminator and EOT.
            foreach (string frame in new[] { "\u00021H|\\^&|||DxC^123||||||||1394-97|", "\u00022P|1||'LAB73'||JOHN^^||19800420^", "\u00023O|1|LAB73||^^^GLU|R|", "\u00024L|1|N\r\u0003", "\u0004" })
            {
                run.Send("\u0006");
                Assert.Contains(frame, run.WaitReply(frame));
            }
            // Text after the patient frame prefix, ending in the gender "M", ETX-closed, is
            // checked in the whole reply buffer.
            Assert.Contains("^Y|M||||U\r\u0003", run.Replies);
            // The row's IsSent must read "1" within 10 s once the transfer has finished.
            Assert.True(ProgramRun.Until(() => ProgramRun.Query("select IsSent from mac_batch_list where Machine_ID=@p0", M).Rows[0][0].ToString() == "1", 10000));
        }
        // A row with no date of birth is offered too.
        ProgramRun.Exec("insert into mac_batch_list(Machine_ID,LabNo,MacNo,PName,Age,Gender,Machine_Param) values(@p0,'LAB74','LAB74','JANE DOE','','Female','GLU')", M);
        // The row with an empty date of birth still leads the new run to open a transfer with ENQ.
        using (var run = new ProgramRun("DataServer.Unicell_DXC_Batch", M, "SyncInterval=500"))
            Assert.Contains("\u0005", run.WaitReply("\u0005"));
    }
}

public class ToshibaTests
{
    /// <summary>
    /// STX, "R ", "0001", the lab number in 10 characters and 32 spaces, then the results, ETB and
    /// ETX; the results are expected as 01 = 123.4, 02 = 45.6 and 03 = 5.2.
    /// </summary>
    static string Tosh(string labNo) => "\u0002R " + "0001" + labNo.PadRight(10) + new string(' ', 32) + "01 123.41A02  45.61A03 5.2EXP1\u0017\u0003";

    [Theory]
    [InlineData("DataServer.Toshiba_daldadex_bi", "\u0006")]
    [InlineData("DataServer.Toshiba_pop", "\u0006")]
    public void Toshiba_StoresResultFrame(string machineClass, string reply)
    {
        DataServerEToU.Job(machineClass, Tosh("LAB63"), new[] { "LAB63|01|123.4", "LAB63|02|45.6", "LAB63|03|5.2" }, reply);
    }

    [Fact]
    public void Toshiba_pop_StoresFrameAfterLoneStx()
    {
        using (var run = new ProgramRun("DataServer.Toshiba_pop", "DataServer_Toshiba_pop"))
        {
            // The lone STX must be acknowledged before the rest of the frame is sent.
            run.Send("\u0002");
            run.WaitReply("\u0006");
            // The same frame without its STX.
            run.Send(Tosh("LAB63").Substring(1));
            Assert.Equal(DataServerEToU.Rows("DataServer.Toshiba_pop", "LAB63|01|123.4", "LAB63|02|45.6", "LAB63|03|5.2"), run.Observations(3).ToArray());
        }
    }

    [Fact]
    public void Toshiba_daldadex_bi_AnswersQuery_ResendsOnNak()
    {
        using (var run = new ProgramRun("DataServer.Toshiba_daldadex_bi", "TOSHQ"))
        {
            // The order frame the query is expected to bring back: "O 0001", the lab number padded
            // to 20, then "  1   21".
            string order = "O 0001" + "LAB64".PadRight(20) + "  1   21";
            // Query frame with the lab number padded to 20.
            run.Send("\u0002Q 0001" + "LAB64".PadRight(20) + "\u0003");
            // The first reply carries two ETB before ETX.
            Assert.Equal("\u0002" + order + "\u0017\u0017\u0003", run.WaitReply("\u0003"));
            // After a NAK the order is expected again, ending in ETX without the ETBs.
            run.Send("\u0015");
            Assert.EndsWith("\u0002" + order + "\u0003", run.WaitReply("\u0003\u0002" + order + "\u0003"));
            // An ACK is expected to close the exchange with the frame "SE".
            run.Send("\u0006");
            Assert.EndsWith("\u0002SE\u0003", run.WaitReply("SE"));
        }
    }

    [Fact]
    public void ToshibaBid_StoresResultFrame()
    {
        // Each result block: a 3-digit assay code, the value right-aligned in 6 characters, and
        // two spaces.
        string blocks = "005" + "95.0".PadLeft(6) + "  " + "012" + "140.1".PadLeft(6) + "  ";
        DataServerEToU.Job("DataServer.ToshibaBid", "\u0002D 0001" + "LAB70".PadRight(10) + new string(' ', 29) + blocks + "\u0003", new[] { "LAB70|005|95.0", "LAB70|012|140.1" }, "\u0006");
    }

    [Fact]
    public void ToshibaBid_AnswersOrderQuery_ResendsOnNak()
    {
        const string M = "DataServer_ToshibaBid";
        // Clears and rebuilds a chain: the machine TBID with its name, parameter TBID_GLU with
        // assay number 5, observation TBID-LO1 linked to it, and a LAB71 request for that
        // observation.
        ProgramRun.Exec("delete from mac_machinemaster where MACHINEID='TBID'");
        ProgramRun.Exec("delete from mac_machineparam where MACHINEID='TBID'");
        ProgramRun.Exec("delete from mac_param_master where LabObservation_ID='TBID-LO1'");
        ProgramRun.Exec("delete from mac_data where LabNo='LAB71'");
        ProgramRun.Exec("insert into mac_machinemaster(MACHINEID,MachineName) values('TBID',@p0)", M);
        ProgramRun.Exec("insert into mac_machineparam(Machine_ParamID,MACHINEID,AssayNo) values('TBID_GLU','TBID','5')");
        ProgramRun.Exec("insert into mac_param_master(LabObservation_ID,Machine_ParamID) values('TBID-LO1','TBID_GLU')");
        ProgramRun.Exec("insert into mac_data(LabNo,LabObservation_ID,PName,PatientID) values('LAB71','TBID-LO1','JOHN','P71')");
        using (var run = new ProgramRun("DataServer.ToshibaBid", M))
        {
            // Order query for LAB71, padded to 20 characters.
            run.Send("\u0002R  0001" + "LAB71".PadRight(20) + "\u0003");
            // The expected order: "S  0001", the lab number, the patient name and the patient ID
            // each right-aligned in 20 characters, the fixed "    EM00000", 20 spaces, and assay
            // number 5 as "005".
            string order = "S  0001" + "LAB71".PadLeft(20) + "    EM00000" + "JOHN".PadLeft(20) + "P71".PadLeft(20) + new string(' ', 20) + "005";
            Assert.Equal("\u0002" + order + "\u0003", run.WaitReply("\u0003"));
            run.Send("\u0015");
            // After the NAK, the whole reply buffer holds the same order twice.
            Assert.Equal("\u0002" + order + "\u0003\u0002" + order + "\u0003", run.WaitReply("\u0003\u0002" + order + "\u0003"));
            run.Send("\u0006");
            // ACK closes the exchange with the frame "SE".
            Assert.EndsWith("\u0002SE\u0003", run.WaitReply("SE"));
        }
    }
}
