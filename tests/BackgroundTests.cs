/*
 * Runs each background program of the project as its own process against the test database and a
 * second MariaDB database, then polls both databases, a local mailbox, a gateway log, a report
 * page's query log or the program's output until the expected copies, flags and messages appear.
 * The second database is dropped and rebuilt from the repository's db scripts once per test
 * process, the first time LocalExec runs. Each test seeds rows, starts the program through
 * ProgramRun with Settings, and asserts inside the using block, so the program is still running
 * while its results are polled.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using MySql.Data.MySqlClient;
using Xunit;

/// <summary>
/// The background jobs: the main database is the test database, the local one (ConnectionString_local)
/// a second database loaded from the same db/*.sql; mail goes to aiosmtpd on loopback, SMS to the
/// gateway stand-in (stubs/SmsGateway.py).
/// </summary>
[Collection("LabSync")]
public class BackgroundTests
{
    static readonly string LocalDb = ProgramRun.Database + "_local";
    /// <summary>
    /// Only the exact text "database=&lt;name&gt;;" is swapped, so "server=h;database=lab;..."
    /// becomes "server=h;database=lab_local;..."; a connection string without that piece is left
    /// unchanged and still names the main database.
    /// </summary>
    static readonly string LocalCon = ProgramRun.ConString.Replace("database=" + ProgramRun.Database + ";", "database=" + LocalDb + ";");
    /// <summary>
    /// Lazy runs the drop, create and load once per test process, however many tests call
    /// LocalExec.
    /// </summary>
    static readonly Lazy<bool> LocalLoaded = new Lazy<bool>(() =>
    {
        Mariadb("", "DROP DATABASE IF EXISTS `" + LocalDb + "`; CREATE DATABASE `" + LocalDb + "`;");
        // schema.sql sorts first because its key is the empty string; the remaining scripts follow
        // in ordinal file-name order, so upper-case names come before lower-case ones.
        foreach (string f in Directory.GetFiles(Path.Combine(ProgramRun.Repo, "db"), "*.sql").OrderBy(f => Path.GetFileName(f) == "schema.sql" ? "" : Path.GetFileName(f), StringComparer.Ordinal))
            Mariadb(LocalDb, File.ReadAllText(f));
        return true;
    });

    static void Mariadb(string db, string sql)
    {
        var p = Process.Start(new ProcessStartInfo("mariadb", db) { UseShellExecute = false, RedirectStandardInput = true });
        p.StandardInput.Write(sql);
        p.StandardInput.Close();
        // Waiting for the client keeps the scripts in order, so each one finishes before the next
        // begins.
        p.WaitForExit();
    }

    static string[] Settings(params string[] more) =>
        new[] { "ConnectionString_local=" + LocalCon, "SyncInterval=1000" }.Concat(more).ToArray();

    static void LocalExec(string sql, params object[] args)
    {
        // Forces the one-time load of the local database before any statement is run against it.
        Assert.True(LocalLoaded.Value);
        using (var con = new MySqlConnection(LocalCon))
        using (var cmd = new MySqlCommand(sql, con))
        {
            // Arguments are bound by position as @p0, @p1 and so on; one argument can fill several
            // places, as @p0 does twice in the email insert.
            for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i]);
            con.Open();
            cmd.ExecuteNonQuery();
        }
    }

    static string[] LocalRows(int atLeast, string sql)
    {
        string[] rows = null;
        // The result of Until is not checked: the last rows read are returned even if there are
        // fewer than atLeast, so the caller's Assert.Equal shows what was actually there.
        ProgramRun.Until(() =>
        {
            var dt = new DataTable();
            new MySqlDataAdapter(sql, LocalCon).Fill(dt);
            // Each row becomes its column values joined by "|", for example
            // "DSA1|OPD7|501|CBC|ASHA|2|3"; a database null turns into an empty string.
            rows = dt.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray.Select(Convert.ToString))).ToArray();
            return rows.Length >= atLeast;
        }, 20000);
        return rows;
    }

    static string[] MainRows(int atLeast, string sql) => SqlServerTests.Rows(atLeast, sql);

    /// <summary>A program of this machine run for the test (SMTP server, SMS gateway), ended with it.</summary>
    sealed class Server : IDisposable
    {
        readonly Process p;
        public Server(string file, string args)
        {
            p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Both output streams are drained asynchronously, so the child cannot stall on a full
            // pipe.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // There is no readiness check; the fixed pause is the only wait before the test
            // connects.
            Thread.Sleep(1500);
        }
        /// <summary>
        /// Errors are swallowed so that a server which has already exited does not fail the test on
        /// disposal.
        /// </summary>
        public void Dispose() { try { p.Kill(); p.WaitForExit(5000); } catch (Exception) { } }
    }

    static string Python => File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3";

    [Fact]
    public void DataSyncApp_CopiesBookingsToLocal()
    {
        ProgramRun.Exec("insert into main_table_booking(LedgerTransactionNo,OPDNo,ItemID,ItemName,PName,Age,Gender,CentreID,Panel_ID) values('DSA1','OPD7','501','CBC','ASHA','30','F',2,3)");
        // Clearing the local row first stops a copy left by an earlier run from satisfying the
        // check below.
        LocalExec("delete from main_table_booking where LedgerTransactionNo='DSA1'");
        using (var run = new ProgramRun("DataSyncApp", "DSA", Settings()))
        {
            Assert.Equal(new[] { "DSA1|OPD7|501|CBC|ASHA|2|3" }, LocalRows(1, "select LedgerTransactionNo,OPDNo,ItemID,ItemName,PName,CentreID,Panel_ID from main_table_booking where LedgerTransactionNo='DSA1'"));
            Assert.Equal(new[] { "1" }, MainRows(1, "select IsSync from main_table_booking where LedgerTransactionNo='DSA1' and IsSync=1"));
        }
    }

    [Fact]
    public void EveintSedulear_RunsBothSyncProcedures()
    {
        // The mapping links machine parameter EV_GLU to observation 901; the reading is inserted
        // only after the program has started, so the test expects it to reach mac_data in the main
        // database, while local booking EVB1 is expected to appear in local mac_data.
        ProgramRun.Exec("insert into mac_param_master(LabObservation_ID,Machine_ParamID) values('901','EV_GLU')");
        ProgramRun.Exec("insert into mac_data(LabNo,LabObservation_ID) values('EV1','901')");
        LocalExec("insert into main_table_booking(LedgerTransactionNo,ItemID,ItemName,PName) values('EVB1','902','Lipid','RAVI')");
        using (var run = new ProgramRun("EveintSedulear", "EV", Settings()))
        {
            ProgramRun.Exec("insert into mac_observation(LabNo,Machine_ID,Machine_ParamID,Reading) values('EV1','EV','EV_GLU','6.6')");
            Assert.Equal(new[] { "6.6" }, MainRows(1, "select Reading from mac_data where LabNo='EV1' and Reading<>''"));
            Assert.Equal(new[] { "EVB1|902|Lipid|RAVI" }, LocalRows(1, "select LabNo,LabObservation_ID,InvestigationName,PName from mac_data where LabNo='EVB1'"));
        }
    }

    [Fact]
    public void WinMacData_CopiesMacDataBothWays()
    {
        ProgramRun.Exec("insert into mac_data(LabNo,LabObservation_ID,PName,LabObservationName,STATUS) values('WM1','903','GITA','Urea','Receive')");
        // WM2 is already marked as synced in the main database but has a reading only locally, so
        // the test expects the reading to travel from local to main, while WM1 travels from main
        // to local.
        ProgramRun.Exec("insert into mac_data(LabNo,LabObservation_ID,STATUS,IsSync) values('WM2','904','Receive',1)");
        LocalExec("insert into mac_data(LIS,LabNo,LabObservation_ID,Reading,MacDate) values('6','WM2','904','4.4',now())");
        using (var run = new ProgramRun("WinMacData", "WM", Settings()))
        {
            Assert.Equal(new[] { "6|WM1|903|GITA|Urea|0" }, LocalRows(1, "select LIS,LabNo,LabObservation_ID,PName,LabObservationName,IsSync from mac_data where LabNo='WM1'"));
            Assert.Equal(new[] { "1" }, MainRows(1, "select IsSync from mac_data where LabNo='WM1' and IsSync=1"));
            Assert.Equal(new[] { "4.4" }, MainRows(1, "select Reading from mac_data where LabNo='WM2' and Reading<>''"));
            Assert.Equal(new[] { "1" }, LocalRows(1, "select IsSyncNew from mac_data where LabNo='WM2' and IsSyncNew=1"));
        }
    }

    [Fact]
    public void syncMacObservation_CopiesTodaysReadingsToLocal()
    {
        using (var run = new ProgramRun("syncMacObservation", "SMO", Settings()))
        {
            // Inserted after start-up, so the test covers a reading that appears while the program
            // is already running.
            ProgramRun.Exec("insert into mac_observation(LabNo,Machine_ID,Machine_ParamID,Reading) values('SMO1','SMO','SMO_HB','13.2')");
            Assert.Equal(new[] { "SMO1|SMO_HB|13.2" }, LocalRows(1, "select LabNo,Machine_ParamID,Reading from mac_observation where Machine_ID='SMO'"));
            Assert.Equal(new[] { "1" }, MainRows(1, "select isSync from mac_observation where LabNo='SMO1' and isSync=1"));
        }
    }

    /// <summary>The report page that WebPath names, served on loopback; records the queries it got.</summary>
    static HttpListener ReportPage(int port, StringBuilder asked)
    {
        var web = new HttpListener();
        web.Prefixes.Add("http://127.0.0.1:" + port + "/");
        web.Start();
        // GetContext throws once the listener is disposed at the end of the using block, which the
        // catch absorbs to end the loop; IsBackground keeps the thread from holding the test
        // process open.
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var ctx = web.GetContext();
                    // Each request's query string is recorded with a trailing newline, for example
                    // "?id=1&TestID=11,12\n", so whole requests can be matched.
                    lock (asked) asked.Append(ctx.Request.Url.Query + "\n");
                    byte[] page = Encoding.UTF8.GetBytes("<html><body><h1>Lab Report</h1><p>" + WebUtility.HtmlEncode(ctx.Request.Url.Query) + "</p></body></html>");
                    ctx.Response.ContentType = "text/html";
                    ctx.Response.OutputStream.Write(page, 0, page.Length);
                    ctx.Response.Close();
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
        return web;
    }

    [Theory]
    [InlineData("EmailProcess")]
    [InlineData("EmailProcess1")]
    public void EmailProcess_MailsReportPdf(string machineClass)
    {
        // A record number built from the class name keeps the two theory cases from sharing rows.
        string ltn = "EM-" + machineClass;
        // Two tests under one ledger number are expected to yield a single report request carrying
        // TestID=11,12.
        LocalExec("insert into email_record(LedgerTransactionNo,Test_ID,EmailAddress) values(@p0,'11','pat@example.test'),(@p0,'12','pat@example.test')", ltn);
        int smtpPort = ProgramRun.FreePort(), webPort = ProgramRun.FreePort();
        string mailDir = Path.Combine(Path.GetTempPath(), "mail-" + Guid.NewGuid().ToString("N"));
        var asked = new StringBuilder();
        // The aiosmtpd Mailbox handler stores every received message as a file in the new folder
        // of mailDir.
        using (var smtp = new Server(Python, "-m aiosmtpd -n -l 127.0.0.1:" + smtpPort + " -c aiosmtpd.handlers.Mailbox " + mailDir))
        using (var web = ReportPage(webPort, asked))
        using (var run = new ProgramRun(machineClass, "EMAIL", Settings("smtp_Host=127.0.0.1", "smtpPort=" + smtpPort, "WebPath=http://127.0.0.1:" + webPort + "/report?id=1", "pdfPath={dir}/Pdf", "wkHtmlToPdf=wkhtmltopdf")))
        {
            Assert.Equal(new[] { "1" }, LocalRows(1, "select distinct isSent from email_record where LedgerTransactionNo='" + ltn + "' and isSent<>0"));
            // Single fails the test if no message, or more than one, is addressed to the patient.
            string mail = Directory.GetFiles(Path.Combine(mailDir, "new")).Select(File.ReadAllText).Single(m => m.Contains("To: pat@example.test"));
            Assert.Contains("Subject: Report", mail);
            Assert.Matches("filename=\"?pat@example.test_\\d{14}.pdf", mail);
            Assert.Contains("JVBERi0", mail);
            lock (asked) Assert.Contains("?id=1&TestID=11,12\n", asked.ToString());
        }
    }

    [Fact]
    public void EmailProcess_MarksFailedSendAndKeepsRunning()
    {
        LocalExec("insert into email_record(LedgerTransactionNo,Test_ID,EmailAddress) values('EM-DOWN','13','down@example.test')");
        int webPort = ProgramRun.FreePort();
        // The SMTP port comes from a separate FreePort call with no server started on it, so the
        // send is expected to fail, leaving isSent at -1 while the program keeps running.
        using (var web = ReportPage(webPort, new StringBuilder()))
        using (var run = new ProgramRun("EmailProcess", "EMAIL", Settings("smtp_Host=127.0.0.1", "smtpPort=" + ProgramRun.FreePort(), "WebPath=http://127.0.0.1:" + webPort + "/report?id=1", "pdfPath={dir}/Pdf", "wkHtmlToPdf=wkhtmltopdf")))
        {
            Assert.Equal(new[] { "-1" }, LocalRows(1, "select isSent from email_record where LedgerTransactionNo='EM-DOWN' and isSent<>0"));
            Assert.True(run.Running);
        }
    }

    [Fact]
    public void Auto_SMS_SendsSmsThroughGatewayAndQueuesMail()
    {
        // Seeds a patient with mobile and email, a ledger entry with AgainstPONo WEBPW and
        // AllowPrint Y, and two approved tests due now, which together should trigger the SMS.
        LocalExec("insert into patient_master(Patient_ID,Mobile,Email) values('PAT1','9876543210','sms@example.test')");
        LocalExec("insert into f_ledgertransaction(LedgerTransactionNo,AgainstPONo,AllowPrint) values('LT100','WEBPW','Y')");
        LocalExec("insert into patient_labinvestigation_opd(LedgerTransactionNo,Test_ID,Patient_ID,DeliveryDate,Approved) values('LT100','21','PAT1',now(),1),('LT100','22','PAT1',now(),1)");
        int port = ProgramRun.FreePort();
        string log = Path.Combine(Path.GetTempPath(), "sms-" + Guid.NewGuid().ToString("N") + ".log");
        using (var gateway = new Server(Python, Path.Combine(ProgramRun.Repo, "stubs", "SmsGateway.py") + " " + port + " " + log))
        using (var run = new ProgramRun("Auto_SMS", "SMS", Settings("SmsGateway=127.0.0.1:" + port)))
        {
            Assert.Equal(new[] { "1", "1" }, LocalRows(2, "select isSms from patient_labinvestigation_opd where LedgerTransactionNo='LT100' and isSms=1"));
            // The log is compared as a whole, so exactly one gateway request is expected for the
            // two tests of LT100.
            Assert.Equal("POST /esms/templatemessaging.asp?userid=YOUR_USER_ID&password=YOUR_PASSWORD&F1=LT100&F2=WEBPW&TempId=2742&phonenumber=9876543210\n", File.ReadAllText(log));
            // The mail queued for the patient should be one email_record row per test, both still
            // unsent.
            Assert.Equal(new[] { "21|sms@example.test|0", "22|sms@example.test|0" }, LocalRows(2, "select Test_ID,EmailAddress,isSent from email_record where EmailAddress='sms@example.test' order by Test_ID"));
        }
    }

    [Fact]
    public void PingExample_LogsReplyOfAddress()
    {
        using (var run = new ProgramRun("PingExample", "PING", Settings("IPAddress=127.0.0.1")))
        {
            string log = "";
            // Polls every DataLog file whose name holds IpPingStatus until a second ping has been
            // logged.
            ProgramRun.Until(() => (log = string.Concat(Directory.GetFiles(Path.Combine(run.Dir, "DataLog")).Where(f => Path.GetFileName(f).Contains("IpPingStatus")).Select(File.ReadAllText))).Contains("icmp_seq= 2"), 15000);
            Assert.Contains("from 127.0.0.1: icmp_seq= 1 status= Success", log);
            Assert.Contains("Status: Success IP: 127.0.0.1", run.Traffic);
        }
        // An address that cannot be resolved shows the error.
        using (var run = new ProgramRun("PingExample", "PING", Settings("IPAddress=nohost.invalid")))
            Assert.True(ProgramRun.Until(() => run.Traffic.Contains("Error: You have Some TimeOut issue"), 15000), run.Traffic);
    }

    /// <summary>myurl opens its address nine times in the registry's browser, in iexplore and in
    /// chrome (the browser stand-in answers to all three).</summary>
    [Fact]
    public void myurl_OpensAddressInBrowsers()
    {
        using (var key = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(@"htmlfile\shell\open\command"))
            key.SetValue(null, "\"" + Path.Combine(ProgramRun.Repo, "stubs", "browser", "browser") + "\" %1");
        using (var run = new ProgramRun("myurl", "MYURL"))
        {
            Assert.True(ProgramRun.Until(() => run.Window.Contains("count = > 10"), 15000), run.Window);
            string log = Path.Combine(run.Dir, "browser.log");
            // Three browsers times nine openings gives the 27 log lines waited for here.
            ProgramRun.Until(() => File.ReadAllLines(log).Length >= 27, 10000);
            // Ordinal sorting puts the lines in the order browser, chrome, iexplore, and each
            // group's nine lines are identical, so the sorted log must equal this sequence
            // exactly.
            Assert.Equal(new[] { "browser", "chrome", "iexplore" }.SelectMany(b => Enumerable.Repeat(b + " http://www.google.co.in", 9)),
                File.ReadAllLines(log).OrderBy(l => l, StringComparer.Ordinal));
        }
    }
}
