using System.Linq;
using Xunit;

/// <summary>Order halves of serial interfaces: the analyser's query -> the order frames the class
/// sends. Each runs under a machine name of its own ("Q" added), apart from the result jobs.</summary>
static class OrderQuery
{
    public const string STX = "\u0002", ETX = "\u0003", EOT = "\u0004", ENQ = "\u0005", ACK = "\u0006";

    /// <summary>Answers each ENQ or frame (ETX/ETB) of the program with ACK until it sends EOT; returns all replies.</summary>
    public static string AckUntilEot(ProgramRun run, int from, int ms = 15000)
    {
        int sent = 0;
        ProgramRun.Until(() =>
        {
            string r = run.Replies.Substring(from);
            if (r.Contains(EOT)) return true;
            int acks = r.Count(c => c == '\u0005' || c == '\u0003' || c == '\u0017');
            if (acks > sent) { sent++; run.Send(ACK); }
            return false;
        }, ms);
        return run.Replies.Substring(from);
    }

    /// <summary>Sends the analyser's query records for the lab number (GLU booked under the class's
    /// "Q" machine) and checks the PowerLink order it gets, frame per ACK, then EOT.</summary>
    public static void AnswersPowerLinkQuery(string machineClass, string labNo, params string[] records)
    {
        TcpListenTests.SeedOrder(machineClass + "Q", labNo, "JANE", "GLU");
        using (var run = new ProgramRun(machineClass, machineClass + "Q"))
        {
            SerialAToC.Steps(run, SerialAToC.Astm(records));
            string r = AckUntilEot(run, run.WaitReply(ENQ).IndexOf(ENQ));
            Assert.Contains("O|1|" + labNo.PadLeft(22) + "|0^50001^003^^S1^SC|^^^GLU^|R||||||A||||1||||||||||O|||||\rC|1|L|JANE^PID9^^^|G\rL|1|N\r" + ETX, r);
            Assert.EndsWith(EOT, r);
        }
    }
}

public class CobasC311ImmunoTests
{
    const string ENQ = OrderQuery.ENQ, ACK = OrderQuery.ACK, EOT = OrderQuery.EOT;

    /// <summary>A Roche query session (TSREQ): the lab number after the first '/' of field 2,
    /// rack and position in its '^' components 4 and 5; answered with ENQ, then the order per ACK.</summary>
    [Fact]
    public void CobasC311_Immuno_AnswersQuery() => OrderQuery.AnswersPowerLinkQuery("CobasC311_Immuno", "QC3I",
        "H|\\^&|||H7600^1|||||host|TSREQ^REAL|P|1", "P|1", "Q|1|^^0/QC3I/0^^50001^003||||||||||O", "L|1|N");
}

public class Cst240Tests
{
    const string ENQ = OrderQuery.ENQ, EOT = OrderQuery.EOT;

    /// <summary>CST240: a query record (sample, rack, position in '^' components 2, 4, 5) gets the
    /// PowerLink order, one frame per ACK, then EOT.</summary>
    [Fact]
    public void CST240_AnswersQuery() => OrderQuery.AnswersPowerLinkQuery("CST240", "QCST",
        "H|\\^&|||host|||||host|TSREQ^REAL|P|1", "Q|1|^^QCST^0^50001^003^^S1^SC||||||||||O", "L|1|N");
}

public class Dxh500Tests
{
    const string ENQ = OrderQuery.ENQ, EOT = OrderQuery.EOT, STX = OrderQuery.STX;

    /// <summary>DXH500: a query (lab number in '!' component 1 of field 2) gets the LIS2-A order,
    /// one record a frame per ACK, then EOT; again whole after an order cut short by a NAK.</summary>
    [Fact]
    public void DXH500_AnswersQuery()
    {
        TcpListenTests.SeedOrder("DataServer_DXH500Q", "QDX5", "JANE", "CBC");
        using (var run = new ProgramRun("DataServer.DXH500", "DataServer_DXH500Q"))
        {
            SerialAToC.Steps(run, SerialAToC.Astm("H|\\!~|||DXH", "Q|1|!QDX5", "L|1|N"));
            run.WaitReply(ENQ);
            SerialAToC.Steps(run, OrderQuery.ACK, "\u0015");
            int n = run.WaitReply(EOT).Length;
            SerialAToC.Steps(run, SerialAToC.Astm("H|\\!~|||DXH", "Q|1|!QDX5", "L|1|N"));
            Assert.True(ProgramRun.Until(() => run.Replies.LastIndexOf(ENQ) >= n, 10000));
            string r = OrderQuery.AckUntilEot(run, run.Replies.LastIndexOf(ENQ));
            Assert.Contains(STX + "2P|1||PID9||JANE!!||", r);
            Assert.Contains("!Y|U|||||\r", r);
            Assert.Contains(STX + "3O|1|QDX5||!!!CBC|R|", r);
            Assert.Contains(STX + "5L|1|N\r" + OrderQuery.ETX, r);
            Assert.EndsWith(EOT, r);
        }
    }
}

public class DiruiCs400Tests
{
    const string ENQ = OrderQuery.ENQ, EOT = OrderQuery.EOT;

    /// <summary>DIRUI_CS400 (CST240's code, records split on LF): a query gets the PowerLink order.</summary>
    [Fact]
    public void DIRUI_CS400_AnswersQuery() => OrderQuery.AnswersPowerLinkQuery("DIRUI_CS400", "QCS4",
        "H|\\^&|||CS-400", "Q|1|^^QCS4^0^50001^003^^S1^SC||||||||||O", "L|1|N");
}

public class Au480NewTests
{
    const string STX = OrderQuery.STX, ETX = OrderQuery.ETX;

    /// <summary>AU480_New: a query frame ('R ') is answered with 'S ' + the query + EM00000 + name +
    /// 3-digit assays, the sample number cut from the query itself, before and after a result frame ('D ').</summary>
    [Fact]
    public void AU480_New_AnswersQueryBeforeAndAfterResult()
    {
        string machine = "DataServer_Classes_AU480_NewQ";
        TcpListenTests.SeedOrder(machine, "QAU", "JANE", "7");
        using (var run = new ProgramRun("DataServer.Classes.AU480_New", machine))
        {
            string query = STX + "R 0101002 0002 QAU      E" + ETX, reply = STX + "S 0101002 0002 QAU      E    EM00000" + "JANE".PadLeft(20) + "007" + ETX;
            run.Send(query);
            Assert.EndsWith(reply, run.WaitReply(reply));
            run.Send(STX + "D 0101001 0001 AU2      E" + "01   5.40 02  12.30 " + ETX);
            Assert.Equal(new[] { "AU2|" + machine + "_01|5.4", "AU2|" + machine + "_02|12.3" }, run.Observations(2));
            run.Send(query);
            Assert.True(ProgramRun.Until(() => run.Replies.Split(new[] { reply }, System.StringSplitOptions.None).Length == 3, 10000));
        }
    }
}

public class CobasC111Tests
{
    const string ENQ = OrderQuery.ENQ, EOT = OrderQuery.EOT, STX = OrderQuery.STX;

    /// <summary>Cobas_C111: every O record of a session sends that sample's order, as one frame
    /// after the analyser's ACK, then EOT; the session's results are stored as before.</summary>
    [Fact]
    public void Cobas_C111_SendsOrderOfSampleInSession()
    {
        string machine = "DataServer_Cobas_C111Q";
        TcpListenTests.SeedOrder(machine, "QC11", "JANE", "7");
        using (var run = new ProgramRun("DataServer.Cobas_C111", machine))
        {
            SerialAToC.Steps(run, SerialAToC.Astm("H|\\^&|||c111", "P|1", "O|1|QC11^1||^^^GLU", "R|1|^^^GLU^1|5.4|mmol/L||N", "L|1|N"));
            string r = OrderQuery.AckUntilEot(run, run.WaitReply(ENQ).IndexOf(ENQ));
            Assert.Contains(STX + "1H|\\^&|||Operator|||||c111|TSDWN^BATCH|P|1|20050720003527\r\nP|1\r\nO|1|QC11||^^^7^|R||||||A||||||||||||||Q\r\nL|1|N\r\n" + OrderQuery.ETX, r);
            Assert.EndsWith(EOT, r);
            Assert.Equal(new[] { "QC11|" + machine + "_GLU|5.4" }, run.Observations(1));
        }
    }
}

public class Kx21Apllo2Tests
{
    /// <summary>KX21_Apllo2: the field with Z (from field 8 on) is the sample number; the short
    /// fields after it are readings numbered 1, 2, ...</summary>
    [Fact]
    public void KX21_Apllo2_StoresNumberedReadings()
    {
        const string m = "DataServer_KX21_Apllo2";
        ProgramRun.SerialJob("DataServer.KX21_Apllo2", OrderQuery.STX + "19/ 5/22 9:42        12345Z  9.3 4.93 13.4 " + OrderQuery.ETX,
            new[] { "12345|" + m + "_1|9.3", "12345|" + m + "_2|4.93", "12345|" + m + "_3|13.4" }, OrderQuery.ACK);
    }
}

public class Ecl105rTests
{
    const string ENQ = OrderQuery.ENQ, EOT = OrderQuery.EOT, STX = OrderQuery.STX;

    /// <summary>ECL105R: a query (sample in '^' part 1 of field 2) gets H, P, one O record a test, L,
    /// a frame per ACK, then EOT.</summary>
    [Fact]
    public void ECL105R_AnswersQuery()
    {
        TcpListenTests.SeedOrder("ECL105RQ", "QECL", "JANE", "PT", "APTT");
        using (var run = new ProgramRun("ECL105R", "ECL105RQ"))
        {
            SerialAToC.Steps(run, SerialAToC.Astm("H|\\^&|||ECL", "Q|1|^QECL||^^^ALL", "L|1|N"));
            string r = OrderQuery.AckUntilEot(run, run.WaitReply(ENQ).IndexOf(ENQ));
            Assert.Contains(STX + "3O|1|QECL||^^^PT|||||||||||^||||||||||O||||||\r" + OrderQuery.ETX, r);
            Assert.Contains(STX + "4O|2|QECL||^^^APTT|||||||||||^||||||||||O||||||\r" + OrderQuery.ETX, r);
            Assert.Contains(STX + "5L|1|N\r" + OrderQuery.ETX, r);
            Assert.DoesNotContain(STX + "6", r);
            Assert.EndsWith(EOT, r);
        }
    }
}
