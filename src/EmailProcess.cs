/*
 * Turns pending report e-mail records into PDF attachments and mails them. load starts a timer
 * with the SyncInterval period and runs the background worker once; each tick runs it again unless
 * the previous pass is still busy, so passes do not overlap. A pass groups unsent email_record
 * rows by ledger transaction, renders each group's report page to a PDF with the external program
 * named by wkHtmlToPdf, mails it and marks those rows sent. A mail failure marks the whole
 * transaction -1 and ends the pass, which sendMail then logs.
 */
using DataServer;
using System;
using System.Text;
using System.Timers;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Net.Mail;

public class EmailProcess
{
    BackgroundWorker bwWork = new BackgroundWorker();
    public void load()
    {
        System.Timers.Timer time = new System.Timers.Timer();
        time.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        time.Elapsed += new System.Timers.ElapsedEventHandler(time_Elapsed);
        time.Enabled = true;
        time.Start();

        bwWork.DoWork += new System.ComponentModel.DoWorkEventHandler(bwWork_DoWork);
        bwWork.RunWorkerAsync();
    }

    void bwWork_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
    {
        sendMail();
    }

    void sendMail()
    {
        DataLog dl = new DataLog();
        try
        {
            // GROUP_CONCAT joins the test IDs of one transaction into a list such as 12,15, so
            // each transaction produces one PDF and one mail.
            DataTable dt = Util_local.getDT(" SELECT LedgerTransactionNo,LOWER(EmailAddress) EmailAddress,GROUP_CONCAT(Test_ID) TestID FROM email_record WHERE isSent=0 GROUP BY LedgerTransactionNo");
            foreach (DataRow dr in dt.Rows)
            {
                dl.GeneralLog(DateTime.Now.ToString() + " PDF Created for "+ Util.GetString(dr["EmailAddress"]) + "," + Util.GetString(dr["TestID"]) + "," + Util.GetString(dr["LedgerTransactionNo"]));
                CreatePDF(Util.GetString(dr["EmailAddress"]), Util.GetString(dr["TestID"]), Util.GetString(dr["LedgerTransactionNo"]));
                // FIND_IN_SET limits the update to the test IDs in that list, so rows for the same
                // transaction added after the query stay unsent until the next pass.
                Util_local.exeQuery("update email_record set isSent=1,dtSent=now() where LedgerTransactionNo='" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(Util.GetString(dr["LedgerTransactionNo"]) ?? "") + "' and isSent=0 and FIND_IN_SET(Test_ID,'" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(Util.GetString(dr["TestID"]) ?? "") + "')");
                dl.GeneralLog(DateTime.Now.ToString() + " Email Sent for " + Util.GetString(dr["EmailAddress"]) + "," + Util.GetString(dr["TestID"]) + "," + Util.GetString(dr["LedgerTransactionNo"]));
            }
        }
        catch (Exception ex)
        {
            // Any failure stops the loop; transactions not yet reached stay at isSent=0 and come
            // up again on the next pass.
            dl.GeneralLog(ex.Message);
        }
    }

    /// <summary>
    /// Builds the PDF path, runs the converter and waits for it, then mails the file; only errors
    /// in the mailing part mark the records as failed.
    /// </summary>
    void CreatePDF(string EmailAddress, string TestID, string ID)
    {
        string FolderPath = Util.getApp("pdfPath");
        string DateFolder = FolderPath + "\\" + DateTime.Now.ToString("yyyyMMdd");
        string PDFFolder = DateFolder + "\\" + EmailAddress;
        // A report for address X goes to pdfPath\yyyyMMdd\X\X_yyyyMMddHHmmss.pdf, so there is one
        // folder per day and per recipient.
        string FilePath = PDFFolder + "\\" + EmailAddress + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".pdf";
        // The test ID list is appended to the WebPath setting as a TestID query parameter.
        string WebPath = Util.getApp("WebPath") + "&TestID=" + TestID;

        if (!Directory.Exists(FolderPath)) Directory.CreateDirectory(FolderPath);
        if (!Directory.Exists(DateFolder)) Directory.CreateDirectory(DateFolder);
        if (!Directory.Exists(PDFFolder)) Directory.CreateDirectory(PDFFolder);

        Process proc=new Process();
        proc.StartInfo.FileName = Util.getApp("wkHtmlToPdf");
        // Double quotes in the URL become %22 so they cannot end the quoted argument early, and
        // backslashes in the output path become the platform's separator.
        proc.StartInfo.Arguments = string.Format(" \"{0}\" \"{1}\"", WebPath.Replace("\"", "%22"), FilePath.Replace('\\', Path.DirectorySeparatorChar));
        proc.StartInfo.UseShellExecute = false;
        proc.StartInfo.CreateNoWindow = true;
        proc.Start();
        // Waiting for the process to exit lets the converter finish writing the file before it is
        // attached.
        proc.WaitForExit();
        proc.Dispose();

        string subject = Util.getApp("EmailSubject");
        string body = "Your Lab Report";
        // The body is a fixed text unless the EmailBody setting names an existing file, whose
        // contents are then sent as HTML.
        if (File.Exists(Util.getApp("EmailBody"))) body = File.ReadAllText(Util.getApp("EmailBody"));
        try
        {
            string fromid = Util.getApp("from_Username");
            string toid = EmailAddress;
            MailMessage m = new MailMessage(fromid, toid, subject, body);
            m.IsBodyHtml = true;

            Attachment attachment = new Attachment(FilePath);
            m.Attachments.Add(attachment);


            SmtpClient smtp = new SmtpClient();
            smtp.Host = Util.getApp("smtp_Host");
            smtp.Port = Util.GetInt(Util.getApp("smtpPort"));
            if (Util.getApp("sslEnable") == "1")
                smtp.EnableSsl = true;
            else
                smtp.EnableSsl = false;
            // The sender address also serves as the SMTP user name.
            smtp.Credentials = new System.Net.NetworkCredential(fromid, Util.getApp("from_Password"));
            smtp.Send(m);
        }
        catch (Exception ex)
        {
            // Marks every row of the transaction as failed with -1, which the isSent=0 query no
            // longer selects, then rethrows so the pass stops.
            Util_local.exeQuery("update email_record set isSent=-1,dtSent=now() where LedgerTransactionNo='" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(ID ?? "") + "'");
            throw ex;
        }
    }

    /// <summary>
    /// Skips a tick while a pass is still running, since RunWorkerAsync throws on a busy worker.
    /// </summary>
    private void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        if (!bwWork.IsBusy) bwWork.RunWorkerAsync();
    }
}
