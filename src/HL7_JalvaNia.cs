/*
 * Receives HL7 messages over TCP, queues them as text files, imports them into MySQL and sends lab
 * results back out over HL7. The constructor makes the Incoming folder and starts a listener
 * thread, a timer and three BackgroundWorkers. Each client connection gets its own thread, which
 * buffers bytes until character 28 arrives, saves the message to a uniquely named file in Incoming
 * and answers with a framed ACK. On each timer tick, bwWork moves those files into hl7_incomming
 * and then calls two web service URLs, while bwWorkOut builds messages for hl7_pending rows from
 * templates and sends them. The Incoming folder is the hand-off between the socket threads and the
 * database work.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Forms;
using System.Timers;
using System.ComponentModel;
using System.Data;
using System.Collections.Specialized;
using MySql.Data.MySqlClient;
public class HL7_JalvaNia
{
    TcpListener tcpListener;
    Thread listenThread;
    TcpClient tcpClient;
    ASCIIEncoding encoder =new ASCIIEncoding();
    NetworkStream clientStream;
    /// <summary>
    /// Shared log used by SyncBooking; the other methods create their own DataLog with a prefix and
    /// shadow this field.
    /// </summary>
    DataLog dl = new DataLog();
    /// <summary>
    /// Set once in the constructor and then read by both saveMessage, which writes to it, and
    /// SyncBooking, which reads it, from different threads.
    /// </summary>
    string msgDirectory = "";
    BackgroundWorker bwWork = new BackgroundWorker();
    BackgroundWorker bwWorkOut = new BackgroundWorker();
    BackgroundWorker bwWorkReport = new BackgroundWorker();

    public HL7_JalvaNia()
    {
        try
        {
            // The folder must exist before the listener starts, because saveMessage writes into it
            // as soon as a client sends a complete message.
            msgDirectory = AppDomain.CurrentDomain.BaseDirectory + "/Incoming";
            if (!Directory.Exists(msgDirectory))
                Directory.CreateDirectory(msgDirectory);

            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(ListenForClients));
            // ListenForClients never returns, and a new Thread is a foreground thread by default,
            // so this thread keeps the process alive.
            listenThread.Start();

            GlobalData.DisplayData("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + System.DateTime.Now.ToString());

            System.Timers.Timer time = new System.Timers.Timer();
            // Timers.Timer.Interval is in milliseconds, so the SyncInterval setting is read as
            // milliseconds.
            time.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            time.Elapsed += new ElapsedEventHandler(time_Elapsed);
            time.Enabled = true;
            time.Start();
            dl.GeneralLog("Service started");
            
            bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
            // Each worker is started once here so that the first sync runs without waiting a full
            // interval; afterwards only time_Elapsed restarts bwWork and bwWorkOut.
            bwWork.RunWorkerAsync();
            bwWorkOut.DoWork += new DoWorkEventHandler(bwWorkOut_DoWork);
            bwWorkOut.RunWorkerAsync();
            bwWorkReport.DoWork += new DoWorkEventHandler(bwWorkReport_DoWork);
            // bwWorkReport runs only this once, because time_Elapsed does not restart it.
            bwWorkReport.RunWorkerAsync();
        }
        catch (Exception ex)
        {
            GlobalData.DisplayDataReading(ex.Message);
            // The error is shown first and then rethrown, so whoever creates this object sees the
            // failure.
            throw ex;
        }
    }
    #region Download
    void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
        // The files are imported before the web service calls, and the three steps run one after
        // another on the worker thread.
        SyncBooking();
        SyncHL7Message();
        CallService();
    }
    #endregion
    #region Upload
    void bwWorkOut_DoWork(object sender, DoWorkEventArgs e)
    {
        HL7_Outgoing();
    }
    #endregion
    #region Download Report
    void bwWorkReport_DoWork(object sender, DoWorkEventArgs e)
    {
    }
    #endregion
    #region Sync Functions
    private void DownloadReport()
    {
        DataLog dlReportsync = new DataLog();
        dlReportsync.strPrefix = "Report";
        try
        {
            DataTable dt = Util.getDT("");
           
        }
        catch (Exception ex)
        {
            dlReportsync.GeneralLog("Error: " + ex.ToString());
        }
    }
    /// <summary>
    /// Posts a form with a single ServiceID field to the HL7WebService URL and logs the UTF-8
    /// response body. Errors are logged and not rethrown, so bwWork_DoWork still goes on to
    /// CallService.
    /// </summary>
    private void SyncHL7Message()
    {
        DataLog dl = new DataLog();
        dl.strPrefix = "Webservice";
        try
        {
            using (WebClient client = new WebClient())
            {

                var reqparm = new System.Collections.Specialized.NameValueCollection();
                reqparm.Add("ServiceID", Util.getApp("ServiceID"));
                byte[] responsebytes = client.UploadValues(Util.getApp("HL7WebService"), "POST", reqparm);
                string responsebody = Encoding.UTF8.GetString(responsebytes);
                dl.GeneralLog(responsebody);
            }

        }
        catch (Exception wex)
        {
            dl.GeneralLog(wex.ToString());
        }
    }
    /// <summary>
    /// Imports each top-level .txt file in Incoming as one row. Every file gets its own connection
    /// and its own Serializable transaction.
    /// </summary>
    private void SyncBooking()
    {
        try
        {

            string[] files = System.IO.Directory.GetFiles(msgDirectory, "*.txt", System.IO.SearchOption.TopDirectoryOnly);
            foreach (string file in files)
            {
                string todo = "";
                try
                {
                string strMsg = File.ReadAllText(file);
                // Only the parsed copy has '~' replaced by '^'. The HL7Message column stores the
                // unchanged file text strMsg, and the MSH field 3 change below also affects only
                // the parsed copy.
                HL7_Parser hl7 = new HL7_Parser(strMsg.Replace('~', '^'));

                hl7.setMessageSegment("MSH", 3, "LAB ORDER");

                MySqlConnection MyCon = Util.GetMySqlCon();
                MyCon.Open();
                MySqlTransaction transact = MyCon.BeginTransaction(IsolationLevel.Serializable);
                MySqlCommand MyCmd = new MySqlCommand();
                MyCmd.CommandType = CommandType.Text;
                try
                {
                    MyCmd = new MySqlCommand("INSERT INTO `hl7_incomming` (`Type`,`HL7Message`,`Test_ID`,`WorkOrderID`,`OPInfo`,dtOrder) VALUES (@Type,@HL7Message,@Test_ID,@WorkOrderID,@OPInfo,@dtOrder);", MyCon, transact);

                    MyCmd.Parameters.Add(new MySqlParameter("@Type", hl7.getMessageSegment("ORC", 1)));
                    MyCmd.Parameters.Add(new MySqlParameter("@HL7Message", strMsg));
                    MyCmd.Parameters.Add(new MySqlParameter("@Test_ID", MySqlDbType.Decimal));
                    MyCmd.Parameters.Add(new MySqlParameter("@WorkOrderID", hl7.getMessageSegment("ORC", 2)));
                    // OPInfo is the second '#'-separated piece of OBR field 13. For example,
                    // "A#123" gives "123", and "A" gives "" through getArrayValue.
                    MyCmd.Parameters.Add(new MySqlParameter("@OPInfo", getArrayValue(hl7.getMessageSegment("OBR", 13).Split(new char[] { '#' }), 1)));
                    // dtOrder gets the raw MSH field 6 string, with no date parsing here.
                    MyCmd.Parameters.Add(new MySqlParameter("@dtOrder", hl7.getMessageSegment("MSH", 6)));
                    MyCmd.ExecuteNonQuery();
                    transact.Commit();
                    transact.Dispose();
                    MyCon.Close();
                    MyCon.Dispose();

                    // The file is deleted only after the commit. If the insert throws, the file
                    // stays in Incoming and is tried again on the next pass.
                    File.Delete(file);


                }
                catch (Exception ex)
                {
                    transact.Rollback();
                    transact.Dispose();
                    MyCon.Close();
                    MyCon.Dispose();
                    dl.GeneralLog(ex.ToString());
                }
                }
                catch (Exception exFile)
                {
                    // This catch covers reading, parsing and opening the connection, so one bad
                    // file is logged and the loop moves on to the next file.
                    dl.GeneralLog(exFile.ToString());
                }
            }
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.ToString());
        }
    }
    #endregion

    #region private
    /// <summary>
    /// Returns p1[p2], or "" when the index is out of range or the array is null, since every
    /// exception is caught. For example, {"a","b"} with 1 gives "b", and with 2 gives "".
    /// </summary>
    private string getArrayValue(string[] p1, int p2)
    {
        try
        {
            return p1[p2];
        }
        catch (Exception ex)
        {
            return "";
        }
    }
    /// <summary>
    /// RunWorkerAsync throws on a busy worker, so a tick that comes while a pass is still running
    /// is skipped, not queued.
    /// </summary>
    private void time_Elapsed(object sender, ElapsedEventArgs e)
    {

        if (!bwWork.IsBusy)
            bwWork.RunWorkerAsync();
        if (!bwWorkOut.IsBusy)
            bwWorkOut.RunWorkerAsync();
    }

    /// <summary>
    /// One new thread is created per accepted connection, and the number of connections is not
    /// limited.
    /// </summary>
    private void ListenForClients()
    {
        this.tcpListener.Start();

        while (true)
        {
            //blocks until a client has connected to the server
            TcpClient client = this.tcpListener.AcceptTcpClient();

            //create a thread to handle communication 
            //with connected client
            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            clientThread.Start(client);
        }
    }

    /// <summary>
    /// Handles one connection, which can carry several messages. Reads add to Rec_Message until
    /// character 28 shows up. The message is then saved, an ACK is written, and the buffer is reset
    /// for the next message. A read error or a zero-byte read ends the loop.
    /// </summary>
    private void HandleClientComm(object client)
    {
        DataLog dl = new DataLog();
        dl.strPrefix = "Read";
        TcpClient tcpClient = (TcpClient)client;

        NetworkStream clientStream = tcpClient.GetStream();

        string Rec_Message = "";
        byte[] byMessage = new byte[2048];
        try
        {
            while (true)
            {
                //blocks until a client sends a message

                int bytesRead = 0;

                try
                {
                    //blocks until a client sends a message
                    bytesRead = clientStream.Read(byMessage, 0, byMessage.Length);
                }
                catch
                {
                    //a socket error has occured
                    break;
                }

                if (bytesRead == 0)
                {
                    //the client has disconnected from the server

                    break;
                }




                Debug.WriteLine(encoder.GetString(byMessage, 0, bytesRead));

                //message has successfully been received
                int msglen = bytesRead;

                // Each byte becomes one char with the same code, so bytes above 127 turn into
                // Latin-1 characters rather than being decoded.
                for (int i = 0; i < msglen; i++)
                    Rec_Message += Convert.ToChar(byMessage[i]);

                //wait until the end of block character has been received
                if (Rec_Message.IndexOf(Convert.ToChar(28)) < 0)
                    continue;
                // Only the leading character 11 is removed. The trailing 28 and 13, and any bytes
                // that came after 28 in the same read, stay in the saved text.
                Rec_Message = Rec_Message.TrimStart(Convert.ToChar(11));

                //Process incoming message & save it to a file here
                saveMessage(Rec_Message, clientStream, tcpClient);

                byMessage = new byte[2048];

                // The timestamp uses hh, the 12-hour clock. The MSA line echoes whatever
                // HL7_Parser returns for MSH field 9 of the received message, so it has to be
                // built before Rec_Message is cleared on the next line.
                string msgAck = "MSH|^~\\&|||HIS|CALLARO|" + DateTime.Now.ToString("yyyyMMddhhmmss") + "||ACK|" + DateTime.Now.ToString("yyyyMMddhhmmss") + "|T|2.5" + Convert.ToChar(13)
                               + "MSA|AA|" + new HL7_Parser(Rec_Message).getMessageSegment("MSH", 9);
                Rec_Message = "";
                // The ACK is framed like the incoming message: character 11 before it, and
                // characters 28 and 13 after it.
                msgAck = Convert.ToChar(11) + msgAck + Convert.ToChar(28) + Convert.ToChar(13);

                byte[] buffer = encoder.GetBytes(msgAck);
                clientStream.Write(buffer, 0, buffer.Length);
                clientStream.Flush();

            }
        }
        catch (Exception ex)
        {
            dl.GeneralLog("Error: " + ex.ToString());
        }
    }

    /// <summary>
    /// Cuts the text at the first NUL character, writes it to a new file and logs it. The name is a
    /// timestamp plus a GUID, so two messages saved in the same second get different files. An
    /// exception reaches HandleClientComm's outer catch, which ends that connection with no ACK
    /// sent.
    /// </summary>
    private void saveMessage(string Rec_Message, NetworkStream clientStream, TcpClient tcpClient)
    {
        try
        {
            int end = Rec_Message.IndexOf(Convert.ToChar(0));
            if (end >= 0)
                Rec_Message = Rec_Message.Remove(end);

            File.AppendAllText(msgDirectory + "/" + System.DateTime.Now.ToString("yyyyMMddhhmmss") + System.Guid.NewGuid().ToString() + ".txt", Rec_Message);
            DataLog dl = new DataLog();
            dl.strPrefix = "Incomming";
            dl.GeneralLog(Rec_Message);

        }
        catch
        {
            throw;
        }
    }

    private void writeToclient(string hl7Ack)
    {
        byte[] buffer = encoder.GetBytes(hl7Ack);
        clientStream.Write(buffer, 0, buffer.Length);
        clientStream.Flush();
    }

    /// <summary>
    /// Turns "&lt;br/&gt;" into a newline and "&amp;amp;" into "and", strips tags, "&amp;nbsp;" and
    /// "&amp;ndash;", then trims. For example, "&lt;b&gt;Hb&lt;/b&gt;&amp;nbsp;low&lt;br/&gt;ok"
    /// becomes "Hblow\nok". Because '.' does not match a newline, a tag that spans lines is not
    /// removed.
    /// </summary>
    public string RemoveHTML(string text)
    {
        text = text.Replace("<br/>", "\n").Replace("&amp;", "and");

        string pattern = @"(<.+?>|&nbsp;|&ndash;)";

        return System.Text.RegularExpressions.Regex.Replace(text, pattern, "").Trim();
    }
    #endregion


    #region "Webservice"

    /// <summary>
    /// Posts an empty form to the BookingService URL and logs the response, or the exception if the
    /// call fails.
    /// </summary>
    private void CallService()
    {
        DataLog dl = new DataLog();
        dl.strPrefix = "Webservice";
        try
        {
            using (WebClient client = new WebClient())
            {

                var reqparm = new System.Collections.Specialized.NameValueCollection();
                byte[] responsebytes = client.UploadValues(Util.getApp("BookingService"), "POST", reqparm);
                string responsebody = Encoding.UTF8.GetString(responsebytes);
                dl.GeneralLog(responsebody);
            }

        }
        catch (Exception wex)
        {
            dl.GeneralLog(wex.ToString());
        }
    }
    #endregion

    /// <summary>
    /// For each hl7_pending row, the method picks the template named by company and status, finds
    /// the source order, fills the blank fields of the template from the source, fills in
    /// placeholders, adds OBX segments for Approved rows, sends the result, and records the outcome
    /// in hl7_outgoing.
    /// </summary>
    private void HL7_Outgoing() {
        DataLog dl = new DataLog();
        dl.strPrefix = "hl7out";
        try
        {
            string template = AppDomain.CurrentDomain.BaseDirectory + "/templates";
            if (!Directory.Exists(template))
                Directory.CreateDirectory(template);

            DataTable dtTemp = Util.getDT(" SELECT * FROM hl7_pending");
            foreach (DataRow dr in dtTemp.Rows)
            {

                    string templateFile = template + "/" + dr["Interface_companyName"] + "_" + dr["Status"] + ".txt";
                    string sourceFile = AppDomain.CurrentDomain.BaseDirectory + "/Order/" + dr["TestSource"] + ".txt";
                    // The source is taken from Order/<TestSource>.txt when that file exists;
                    // otherwise it is the stored HL7Message of the hl7_incomming row whose Test_ID
                    // matches.
                    if (!File.Exists(sourceFile))
                        sourceFile = Util.exeScalar("select HL7Message from hl7_incomming where Test_ID='"+ MySqlHelper.EscapeString(dr["TestSource"].ToString()) + "';"); 
                    else 
                        sourceFile = File.ReadAllText(sourceFile);
                    // When the template is missing or the source is empty, the row is skipped and
                    // isSent is not touched.
                    if ((File.Exists(templateFile)) && sourceFile != "")
                    {
                        HL7_Parser hl7Template = new HL7_Parser(File.ReadAllText(templateFile));

                        HL7_Parser hl7Source = new HL7_Parser(sourceFile);
                        string segs = "MSH,PID,PV1,OBR,ORC";
                        foreach (string seg in segs.Split(','))
                        {
                            // Fields 1 to 99 of each listed segment are checked, and only blank
                            // template fields are filled, so values already in the template win.
                            // For example, if the template's PID field 5 is empty and the source
                            // has "X^Y", the result has "X^Y".
                            for (int i = 1; i < 100; i++)
                            {
                                if (hl7Template.getMessageSegment(seg, i).Trim() == "")
                                    hl7Template.setMessageSegment(seg, i, hl7Source.getMessageSegment(seg, i));
                            }
                        }
                        // The message is normalised to end in exactly one '\r' before OBX
                        // segments, each ending in '\r', are appended.
                        sourceFile = hl7Template.HL7_Message.Trim('\r') + '\r';
                        sourceFile = sourceFile.Replace("{SampleCollectionBy}", dr["SampleCollectionBy"].ToString());
                        sourceFile = sourceFile.Replace("{BarcodeNo}", dr["BarcodeNo"].ToString());
                        // Only Approved rows get the report link and OBX segments; the link is
                        // ReportLink formatted with LedgerTransactionNo.
                        if (dr["Status"].ToString() == "Approved")
                        {
                            sourceFile = sourceFile.Replace("{ReportLink}", string.Format(Util.getApp("ReportLink"), dr["LedgerTransactionNo"]));
                            DataTable dtObx = Util.getDT("call sp_hl7_obxdata('" + MySqlHelper.EscapeString(dr["Test_ID"].ToString()) + "');");
                            int obx = 1;
                            foreach (DataRow drO in dtObx.Rows)
                            {
                                // A "text" row sets {H} to H and adds one OBX of type ST, with no
                                // set ID, for each line of its cleaned HTML value.
                                if (drO["test_id"].ToString() == "text")
                                {
                                    sourceFile = sourceFile.Replace("{H}", "H");
                                    string[] lnsTxt = RemoveHTML(drO["Value"].ToString()).Split('\n');
                                    foreach (string ln in lnsTxt)
                                    {
                                        sourceFile += "OBX||ST|rBefText||" + ln + "|||A|||f\r";
                                    }
                                }
                                else if (dr["isCulture"].ToString() == "1")
                                {
                                    // For culture rows, a row without an OrganismID gets set ID 0
                                    // and does not advance the counter. For example, rows with no
                                    // organism, organism, organism give OBX|0, OBX|1, OBX|2.
                                    if (drO["OrganismID"].ToString() == "")
                                    {
                                        sourceFile = sourceFile + "OBX|0|SN|" + drO["LabObservation_ID"] + "|" + drO["OrganismID"] + "|" + drO["Value"] + "|" + drO["ReadingFormat"] + "\r";
                                    }
                                    else
                                    {
                                        sourceFile = sourceFile + "OBX|" + obx + "|SN|" + drO["LabObservation_ID"] + "|" + drO["OrganismID"] + "|" + drO["Value"] + "|" + drO["ReadingFormat"] + "\r";
                                        obx++;
                                    }
                                }
                                else
                                {
                                    // Other rows also carry DisplayReading and Flag, and they are
                                    // numbered from the same counter.
                                    sourceFile = sourceFile + "OBX|" + obx + "|SN|" + drO["LabObservation_ID"] + "|" + drO["OrganismID"] + "|" + drO["Value"] + "|" + drO["ReadingFormat"] + "|" + drO["DisplayReading"] + "|" + drO["Flag"] + "\r";
                                    obx++;
                                }
                            }
                        }
                        // Placeholders still unused are cleared here, so messages that are not
                        // Approved do not carry a literal {ReportLink} or {H}.
                        sourceFile = sourceFile.Replace("{ReportLink}", "");
                        sourceFile = sourceFile.Replace("{H}", "");
                        // {DateTime} uses the 24-hour HH, unlike the ACK timestamp.
                        sourceFile = sourceFile.Replace("{DateTime}", System.DateTime.Now.ToString("yyyyMMddHHmmss"));

                        sendMessage sm = new sendMessage();
                        // The bool result of SendHL7 marks the hl7_outgoing row with this id as 1
                        // when sent or -1 when not.
                        if (sm.SendHL7(Util.getApp("OutboundIP"), Util.GetInt(Util.getApp("OutboundPort")), sourceFile))
                            Util.exeQuery("UPDATE `hl7_outgoing` SET isSent=1 WHERE id='" + MySqlHelper.EscapeString(dr["id"].ToString()) + "'");
                        else
                            Util.exeQuery("UPDATE `hl7_outgoing` SET isSent=-1 WHERE id='" + MySqlHelper.EscapeString(dr["id"].ToString()) + "'");
                    }
            }
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.ToString());
        }
    }
}
