/*
 * A timer and a single background worker repeatedly find lab transactions whose tests are ready,
 * send an SMS for each through an HTTP gateway, and sometimes queue email records. load runs one
 * pass at once and then on every timer tick, but a tick is skipped while a pass is still running.
 * Tests are marked isSms=-2 before sending and 1 afterwards, and the query only picks rows with
 * isSms=0.
 */
using DataServer;
using System;
using System.Windows.Forms;
using System.Data;
using MySql.Data.MySqlClient;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
public class Auto_SMS
 {
    /// <summary>
    /// The startup run and the timer ticks share this one worker, so checking IsBusy keeps passes
    /// from overlapping.
    /// </summary>
    System.ComponentModel.BackgroundWorker bwWork = new System.ComponentModel.BackgroundWorker();
    public void load() {
        System.Timers.Timer JobTimer = new System.Timers.Timer();
        // System.Timers.Timer reads Interval in milliseconds, so SyncInterval is a millisecond
        // value.
        JobTimer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        JobTimer.Elapsed += new System.Timers.ElapsedEventHandler(time_Elapsed);
        JobTimer.Enabled = true;
        JobTimer.Start();
        // Sync one  Time
       bwWork.DoWork += new System.ComponentModel.DoWorkEventHandler(bwWork_DoWork);
        bwWork.RunWorkerAsync();                
    }
    void bwWork_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e) {
        sendMail();
    }
    private void sendMail() {
        DataLog DefaultDataLog = new DataLog();
        try {
            StringBuilder sb = new StringBuilder();
            sb.Append(" SELECT PLO.LedgerTransactionNo,lt.AgainstPONo web_password,GROUP_CONCAT(PLO.Test_ID)Test_ID,pm.Mobile,pm.Email,lt.AllowPrint, ");
            sb.Append(" (SELECT COUNT(*) FROM patient_labinvestigation_opd pli WHERE pli.LedgerTransactionNo=plo.LedgerTransactionNo ");
            sb.Append(" AND pli.Special_Flag=1 AND pli.SampleCentre_Flag<>2)Pending_Slide FROM patient_labinvestigation_opd plo  ");
            sb.Append(" INNER JOIN f_ledgertransaction lt ON lt.LedgerTransactionNo=plo.LedgerTransactionNo  ");
            sb.Append(" INNER JOIN patient_master PM ON pm.Patient_ID=plo.Patient_ID AND LENGTH(pm.Mobile)=10 ");
            sb.Append(" WHERE (DATE(plo.DeliveryDate)<=CURRENT_DATE OR DATE(plo.dtSampleReceivedByCentre)=CURRENT_DATE) AND plo.isSms=0  AND plo.isPrint=0 ");
            // A group passes only when every test counts toward the sum: with Approved as 1, three
            // approved ordinary tests give 3=3, but one special test still pending adds 0 and
            // gives 2≠3.
            sb.Append(" GROUP BY plo.LedgerTransactionNo HAVING COUNT(*)=SUM(plo.Approved*IF(plo.Special_Flag=1 AND plo.SampleCentre_Flag<>2,0,1))  ");
            DataTable dt = Util_local.getDT(sb.ToString());
            foreach (DataRow R in dt.Rows) {
               
                prcocessRecord(R);
            }
        }
        catch (Exception ex)
        {
            // A failed query ends the whole pass; the next tick runs the query again.
            DefaultDataLog.GeneralLog(ex.Message);
        }
    }
    private void prcocessRecord(DataRow dr) {
        DataLog DefaultDataLog = new DataLog();
        DefaultDataLog.strPrefix = "SMS";
        if (dr["Pending_Slide"].ToString() == "0")
        {
            try
            {
                // Marking the tests first takes them out of later isSms=0 queries, so a failure
                // further on leaves them at -2 and they are not sent again. The list "12,15"
                // becomes '12','15'.
                Util_local.exeQuery("update Patient_labinvestigation_opd set isSms=-2 where Test_ID in ('" + MySqlHelper.EscapeString(dr["Test_ID"].ToString()).Replace(",", "','") + "')");
                // The transaction number and the web_password value become the template fields F1
                // and F2.
                string path = "http://" + Util.getApp("SmsGateway") + "/esms/templatemessaging.asp?userid=YOUR_USER_ID&password=YOUR_PASSWORD&F1=" + dr["LedgerTransactionNo"].ToString() + "&F2=" + dr["web_password"].ToString() + "&TempId=2742&phonenumber=" + dr["Mobile"].ToString();
                if (dr["Email"].ToString() != "") {
                    if (dr["AllowPrint"].ToString() == "Y") {
                        // Email rows are queued only for a non-empty address with AllowPrint "Y",
                        // and the "1"/"0" result is ignored.
                        SendMailNow(dr["Test_ID"].ToString(), dr["Email"].ToString());
                    }
                }
                DefaultDataLog.GeneralLog("SMS request for " + dr["LedgerTransactionNo"].ToString() + " to " + dr["Mobile"].ToString());
                // The logged value is the numeric code at the start of the gateway's reply; if it
                // can't be read, the catch below leaves the tests at -2.
                DefaultDataLog.GeneralLog(SendSMS(path).ToString());
                Util_local.exeQuery("update Patient_labinvestigation_opd set isSms=1 where Test_ID in ('" + MySqlHelper.EscapeString(dr["Test_ID"].ToString()).Replace(",", "','") + "')");
            }
            catch (Exception ex)
            {
                DataLog DefaultDataLogError = new DataLog();
                DefaultDataLogError.GeneralLog(ex.Message);
            }
        }
    }
    /// <summary>
    /// Inserts one email_record row per non-empty test ID in one serializable transaction, so
    /// "5,,6" gives two rows. All rows share one hash in the LedgerTransactionNo column. Returns
    /// "1" on commit and "0" after a rollback.
    /// </summary>
    public string SendMailNow(string TestID, string EmailID)
    {
        MySqlConnection Mycon = Util_local.GetMySqlCon();
        Mycon.Open();
        MySqlTransaction Mytran = Mycon.BeginTransaction(IsolationLevel.Serializable);

        try
        {
                    string[] arrTestID = TestID.Split(',');
                    string Hashh = Util.getHash();

                    for (int i = 0; i < arrTestID.Length; i++)
                        {
                            if (arrTestID[i].Trim() != "") {
                                string str = "insert into email_record(LedgerTransactionNo,Test_ID,EmployeeID,EmailAddress,isPanel,isHeader) values('" + MySqlHelper.EscapeString(Hashh) + "','" + MySqlHelper.EscapeString(arrTestID[i].ToString()) + "','EMP001','" + MySqlHelper.EscapeString(EmailID) + "','0',0)";
                                 Util_local.exeTnx(Mytran, str);
                            }
                        }
                    
                    Mytran.Commit();
                    Mytran.Dispose();
                    Mycon.Close();
                    Mycon.Dispose();
                    return "1";
        }
        catch (Exception ex)
        {
            // Errors are not logged here; the caller sees only "0".
            Mytran.Rollback();
            Mycon.Close();
            Mycon.Dispose();
            return "0";
        }
    }
  public  int SendSMS(string Path)
    {
        System.Net.WebClient Client = new System.Net.WebClient();
        string getUrl = Path;
        String strPost = "";
        byte[] postArray = System.Text.Encoding.ASCII.GetBytes(strPost);
        // UploadData sends a POST with an empty body, and the query string carries all the fields.
        byte[] responseArray = Client.UploadData(getUrl, postArray);
        string myStringWebResource = System.Text.Encoding.ASCII.GetString(responseArray);
        // A reply shorter than four characters or not numeric throws, and the exception goes up to
        // the caller.
        return Convert.ToInt32(myStringWebResource.Substring(0, 4));
    }
    private void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
        // A tick that arrives while a pass is running is dropped, not queued.
        if (!bwWork.IsBusy) bwWork.RunWorkerAsync();
    }
}
