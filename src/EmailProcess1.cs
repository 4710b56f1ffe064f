/*
 * Emails lab reports as PDF attachments. On a timer set by SyncInterval, a background worker reads
 * the unsent email_record rows grouped by LedgerTransactionNo. For each group it renders the
 * report URL to a PDF with an external converter, mails the PDF over SMTP and marks those rows
 * sent. If sending fails, the transaction's rows are marked -1 and the rethrown exception ends
 * that run of sendMail.
 */
using DataServer;
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Timers;

public class EmailProcess1
{
    BackgroundWorker bwWork = new BackgroundWorker();
    public void load()
    {
        System.Timers.Timer t = new System.Timers.Timer();
        t.Interval = Util.GetInt(Util.getApp("SyncInterval")); // In milliseconds   
        t.Elapsed += new ElapsedEventHandler(time_Elapsed);
        t.Enabled = true; // Enable it   
        t.Start();
        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
        // The worker runs once at load; after that the timer restarts it each interval.
        bwWork.RunWorkerAsync();

    }
    private void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
        sendMail();
    }

    private void sendMail()
    {
        DataLog dl = new DataLog();
        try
        {
            // One row per LedgerTransactionNo, with its test IDs joined by commas; for example,
            // tests 4 and 9 give 4,9, which FIND_IN_SET matches later.
            DataTable dtSend = Util_local.getDT(" SELECT LedgerTransactionNo,LOWER(EmailAddress) EmailAddress,GROUP_CONCAT(Test_ID) TestID FROM email_record WHERE isSent=0 GROUP BY LedgerTransactionNo");
            foreach (DataRow dr in dtSend.Rows)
            {
                dl.GeneralLog(DateTime.Now.ToString()+" PDF Created for "+Util.GetString(dr["EmailAddress"])+","+ Util.GetString(dr["TestID"]) +","+Util.GetString(dr["LedgerTransactionNo"]));
                CreatePDF(Util.GetString(dr["EmailAddress"]), Util.GetString(dr["TestID"]),Util.GetString(dr["LedgerTransactionNo"]));
                // Only rows still at isSent=0 whose Test_ID is in the list just mailed are marked,
                // so rows added for the same transaction after the query stay unsent.
                Util_local.exeQuery("update email_record set isSent=1,dtSent=now() where LedgerTransactionNo='"+ MySql.Data.MySqlClient.MySqlHelper.EscapeString(Util.GetString(dr["LedgerTransactionNo"]))+"' and isSent=0 and FIND_IN_SET(Test_ID,'"+ MySql.Data.MySqlClient.MySqlHelper.EscapeString(Util.GetString(dr["TestID"]))+"')");
                dl.GeneralLog(DateTime.Now.ToString() + " Email Sent for " + Util.GetString(dr["EmailAddress"]) + "," + Util.GetString(dr["TestID"]) + "," + Util.GetString(dr["LedgerTransactionNo"]));
            }
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
        }      
    }

    private void CreatePDF(string EmailAddress,string TestID,string ID)
    {
        string Path= Util.getApp("pdfPath");
        // Files go to pdfPath\yyyyMMdd\address\address_yyyyMMddHHmmss.pdf, and each folder level
        // is created if it is missing.
        string PathCurrentdate = Path + "\\" + DateTime.Now.ToString("yyyyMMdd");
        string PathEmail = PathCurrentdate + "\\" + EmailAddress;
        string  filePath = PathEmail + "\\" + EmailAddress + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".pdf";
        string url = Util.getApp("WebPath")+"&TestID="+TestID;

        if (!System.IO.Directory.Exists(Path))
        {
            System.IO.Directory.CreateDirectory(Path);
        }
        if (!System.IO.Directory.Exists(PathCurrentdate))
        {
            System.IO.Directory.CreateDirectory(PathCurrentdate);
        }
        if (!System.IO.Directory.Exists(PathEmail))
        {
            System.IO.Directory.CreateDirectory(PathEmail);
        }
        System.Diagnostics.Process process = new System.Diagnostics.Process();
        process.StartInfo.FileName = Util.getApp("wkHtmlToPdf");
        // The converter gets the quoted URL, with any double quote written as %22, and the output
        // path. WaitForExit holds the attach step until the converter has finished.
        process.StartInfo.Arguments = string.Format(" \"{0}\" \"{1}\"", url.Replace("\"", "%22"), filePath.Replace('\\', System.IO.Path.DirectorySeparatorChar));
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = true;
        process.Start();
        process.WaitForExit();
        process.Dispose();

        string EmailSubject = Util.getApp("EmailSubject");
        string EmailBody = "Your Lab Report";

            // When the file named by the EmailBody setting exists, its contents replace the
            // default body, which is sent as HTML.
            if (File.Exists(Util.getApp("EmailBody")))
            {
                EmailBody = File.ReadAllText(Util.getApp("EmailBody"));
            }
            

        try
        {
            string from = Util.getApp("from_Username");
            System.Net.Mail.MailMessage message = new System.Net.Mail.MailMessage(from, EmailAddress, EmailSubject, EmailBody);
            message.IsBodyHtml = true;
            System.Net.Mail.Attachment attachment;
            attachment = new System.Net.Mail.Attachment(filePath);
            message.Attachments.Add(attachment);
            SmtpClient smtp = new SmtpClient();
            smtp.Host = Util.getApp("smtp_Host"); //Or Your SMTP Server Address    
            smtp.Port= Util.GetInt(Util.getApp("smtpPort"));                
            // SSL is turned on only when sslEnable is exactly "1".
            if (Util.getApp("sslEnable") == "1")  //support ssl 
            {
                smtp.EnableSsl = true;
            }
            else
            {
                smtp.EnableSsl = false;
            }
            smtp.Credentials = new System.Net.NetworkCredential
           (from,Util.getApp("from_Password"));
            smtp.Send(message);
        }
        catch (Exception ex)
        {
            // Every row of the transaction is marked -1 whatever its isSent value. The exception
            // is then rethrown, so sendMail skips its isSent=1 update and stops the loop.
            Util_local.exeQuery("update email_record set isSent=-1,dtSent=now() where LedgerTransactionNo='"+MySql.Data.MySqlClient.MySqlHelper.EscapeString(ID)+"'");
            throw ex;
        }

    }

    private void time_Elapsed(object sender, ElapsedEventArgs e)
    {
        // A tick is skipped while the previous run is still working, so runs never overlap.
        if (!bwWork.IsBusy)
        {
            bwWork.RunWorkerAsync();
        }
    }
}
