using System;
using System.Data;
using System.Linq;
using System.Text;
using Xunit;

/// <summary>
/// The hospital SQL Server jobs: the hospital side lives in the test database (db/hospital.sql),
/// reached through the SqlClient stand-in with a SQL Server connection string.
/// </summary>
[Collection("LabSync")]
public class SqlServerTests
{
    public const char STX = '\u0002', ETX = '\u0003', EOT = '\u0004', ENQ = '\u0005', ACK = '\u0006', CR = '\r';
    public static readonly string Hospital = "Server=127.0.0.1,3306;Database=" + ProgramRun.Database + ";User ID=dataserver;Password=dataserver";
    static readonly string[] SqlSettings = { "SqlConnectionString=" + Hospital, "SqlConnectionString_local=" + Hospital, "SyncInterval=1000" };

    /// <summary>Rows of a query as "a|b|c", waiting until there are at least that many.</summary>
    public static string[] Rows(int atLeast, string sql, params object[] args)
    {
        string[] rows = null;
        ProgramRun.Until(() => (rows = ProgramRun.Query(sql, args).Rows.Cast<DataRow>()
            .Select(r => string.Join("|", r.ItemArray.Select(Convert.ToString))).ToArray()).Length >= atLeast, 20000);
        return rows;
    }

    /// <summary>One ASTM frame: STX, frame number, record, CR, ETX, checksum, CR LF.</summary>
    static string Frame(int fn, string record)
    {
        string body = fn + record + CR + ETX;
        return STX + body + (body.Sum(c => c) % 256).ToString("X2") + "\r\n";
    }

    /// <summary>Sends ENQ, each record as a frame and EOT, each after the ACK of the one before.</summary>
    static void Session(ProgramRun run, params string[] records)
    {
        Say(run, ENQ.ToString());
        for (int i = 0; i < records.Length; i++) Say(run, Frame((i + 1) % 8, records[i]));
        run.Send(EOT.ToString());
    }

    static void Say(ProgramRun run, string text)
    {
        int acks = run.Replies.Count(c => c == ACK);
        run.Send(text);
        ProgramRun.Until(() => run.Replies.Count(c => c == ACK) > acks, 10000);
    }

    /// <summary>Plays the analyser's side of the host's order: ACKs the ENQ and every frame.</summary>
    static string TakeOrder(ProgramRun run)
    {
        run.WaitReply(ENQ.ToString());
        run.Send(ACK.ToString());
        run.WaitReply(ETX.ToString());
        run.Send(ACK.ToString());
        return run.WaitReply(EOT.ToString());
    }

    static void Hospital_Order(string reqNo, string name, int testCode, string paramCode, string machine, string assay)
    {
        ProgramRun.Exec("insert into TestDetail_CallaRo(ReqNo,PatName,Age,PatSex,IPOP,TestCode,TestName,ParamCode,ParamName) values(@p0,@p1,'45','M','OP',@p2,'KFT',@p3,'Creatinine')", reqNo, name, testCode, paramCode);
        ProgramRun.Exec("insert ignore into mac_machinemaster(MACHINEID,MachineName) values(@p0,@p0)", machine);
        ProgramRun.Exec("insert ignore into mac_machineparam(Machine_ParamID,MACHINEID,AssayNo) values(@p0,@p1,@p2)", machine + "_" + assay, machine, assay);
        ProgramRun.Exec("insert into mac_param_master(LabObservation_ID,Machine_ParamID) values(@p0,@p1)", paramCode, machine + "_" + assay);
    }

    [Fact]
    public void ACLTOP300MIVOTOR_StoresResults()
    {
        using (var run = new ProgramRun("ACLTOP300MIVOTOR", "ACLTOP300MIVOTOR", SqlSettings))
        {
            Session(run, "H|@^\\|||ACL-TOP|||||LIS||P|1394-97|", "P|1", "O|1|ACL1||^^^PT|R", "R|1|^^^PT|12.5|s||||F", "L|1|N");
            Assert.Equal(new[] { "ACL1|ACLTOP300MIVOTOR_PT_s|12.5" }, run.Observations(1));
        }
    }

    [Fact]
    public void ACLTOP300MIVOTOR_AnswersQueryFromHospital()
    {
        Hospital_Order("ACLQ1", "JOHN DOE", 12, "801", "ACLTOP300MIVOTOR", "020");
        using (var run = new ProgramRun("ACLTOP300MIVOTOR", "ACLTOP300MIVOTOR", SqlSettings))
        {
            Session(run, "H|@^\\|||ACL-TOP|||||LIS||P|1394-97|", "Q|1|^ACLQ1||ALL||||||||O", "L|1|N");
            string order = TakeOrder(run);
            Assert.Contains("P|1||||^JOHNDOE||||||||\rO|1|ACLQ1||^^^020|R||||||||||P||||||||||Q\rL|1|F\r" + ETX, order);
            Assert.Equal(new[] { "ACLQ1|801|12|OP" }, Rows(1, "select LabNo, LabObservation_ID, TestCode, IPOP from mac_data where LabNo='ACLQ1'"));
        }
    }

    [Fact]
    public void CobaseC311mivotor_StoresResults()
    {
        using (var run = new ProgramRun("CobaseC311mivotor", "CobaseC311mivotor", SqlSettings))
        {
            Session(run, "H|\\^&|||c311^1|||||host|RSUPL^BATCH|P|1", "P|1|", "O|1|COB1|0^5001^1^^S1^SC|^^^989^|R", "R|1|^^^989/|12.3|mg/dL||N||F||||20261213", "L|1|N");
            Assert.Equal(new[] { "COB1|CobaseC311mivotor_989|12.3" }, run.Observations(1));
        }
    }

    [Fact]
    public void CobaseC311mivotor_AnswersQueryFromHospital()
    {
        Hospital_Order("COBQ1", "JANE ROE", 13, "802", "CobaseC311mivotor", "989");
        using (var run = new ProgramRun("CobaseC311mivotor", "CobaseC311mivotor", SqlSettings))
        {
            Session(run, "H|\\^&|||c311^1|||||host|TSREQ^REAL|P|1", "Q|1|^^COBQ1^0050^50001^001^^S1^SC||ALL||||||||O", "L|1|N");
            string order = TakeOrder(run);
            Assert.Contains("O|1|" + "COBQ1".PadLeft(22) + "|0^50001^001^^S1^SC|^^^989^|R||||||A||||1||||||||||O|||||\rC|1|L|JANE ROE^^45^M^|G\rL|1|N\r" + ETX, order);
        }
    }
}
