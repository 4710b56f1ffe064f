/*
 * Runs an HL7 exchange with an instrument over TCP in both directions. Each incoming connection
 * gets a thread that splits the byte stream into messages opened by 0x0B and closed by 0x1C,
 * keeping an unfinished message in a thread-static buffer between reads. saveMessage stores result
 * messages through Mac_Observation and acknowledges them, and it answers order queries with the
 * assays found for the lab number. Separately, a timer starts a BackgroundWorker running MYDATA,
 * which pushes the pending orders of one lab number to a configured address and marks them sent.
 */
using DataServer;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Data;
using System.Diagnostics;
using System.Threading;
using System.ComponentModel;
using MySql.Data.MySqlClient;

/// <summary>
/// Summary description for BIOLIS30i
/// </summary>
public class BIOLIS30i
{
    private DataLog dl = new DataLog();
    private TcpListener tcpListener;
    private Thread listenThread;
    /// <summary>
    /// One instance for all threads, replaced on each read; saveMessage uses it to encode both
    /// kinds of reply.
    /// </summary>
    private ASCIIEncoding encoder;
    private int _seq = 0;
    private string MachineID = "";
    /// <summary>
    /// Text received after the last 0x0B on this connection, waiting for its 0x1C.
    /// </summary>
    [ThreadStatic]
    private static string pendingMessage;
    /// <summary>
    /// Runs MYDATA; load starts it once and the timer starts it again whenever it is idle.
    /// </summary>
    BackgroundWorker bwWork = new BackgroundWorker();
    /// <summary>
    /// The 0x0B and 0x1C characters that open and close outgoing messages.
    /// </summary>
    string fi = Util.HexString2Ascii("0B");
    string fi1 = Util.HexString2Ascii("1C");


    /// <summary>
    /// The listener is started on the accept thread. The timer interval is SyncInterval in
    /// milliseconds; System.Timers.Timer throws for zero or less, which lands in the catch and is
    /// rethrown. The worker is also started at once, so pending orders go out without waiting for
    /// the first tick.
    /// </summary>
    public void load()
    {
        try
        {
            MachineID = Util.getApp("Machine");
            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now.ToString());

            System.Timers.Timer timerMsgout = new System.Timers.Timer();
            timerMsgout.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            timerMsgout.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
            timerMsgout.Enabled = true;
            timerMsgout.Start();

            bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
            bwWork.RunWorkerAsync();
        }
        catch(Exception ex)
        {
            dl.GeneralLog(ex.Message);
            throw ex;
        }
    }

    private void bwWork_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
    {
        MYDATA();
    }

    /// <summary>
    /// A tick is skipped while MYDATA is still running, so runs do not overlap, and each tick sends
    /// at most one lab number.
    /// </summary>
    private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        if (!bwWork.IsBusy)
        {
            bwWork.RunWorkerAsync();
        }
    }

    /// <summary>
    /// Each accepted connection gets its own thread and therefore its own pendingMessage.
    /// </summary>
    private void ListenForClients()
    {
        tcpListener.Start();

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
    /// A read error returns silently and a zero-byte read ends the loop. Every other read goes to
    /// processMultipleOrder as an exact-length copy.
    /// </summary>
    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        NetworkStream clientStream = tcpClient.GetStream();
        string tempMessage = "";
        byte[] message = new byte[4096];

        while (true)
        {
            int bytesRead = 0;


            try
            {
                bytesRead = clientStream.Read(message, 0, 4096);

            }
            catch
            {
                //a socket error can occur if we try to read from the ant
                //client has disconnected
                return;
            }

            if (bytesRead == 0)
            {
                //if bytesRead is 0 the client has disconnected
                break;
            }

            encoder = new ASCIIEncoding();

            Debug.WriteLine(encoder.GetString(message, 0, bytesRead));

            // Only the bytes just read are scanned; text of a message not yet ended is kept
            // between calls until its end byte arrives.
            byte[] received = new byte[bytesRead];
            Array.Copy(message, received, bytesRead);
            processMultipleOrder(received, clientStream, tcpClient);

            message = new byte[4096];
            DataLog ldl = new DataLog();
            ldl.strPrefix = "EX";
            ldl.GeneralLog(tempMessage + "\n\n\n");
            bytesRead = 0;
            tempMessage = "";
        }

    }

    /// <summary>
    /// Walks the bytes one at a time: 0x0B (11) discards anything collected, 0x1C (28) hands the
    /// collected text to saveMessage, and any other byte is appended. For example, a read ending
    /// mid-message leaves "MSH|..." in pendingMessage; the next read appends the rest, and its 0x1C
    /// completes the message. The CR after 0x1C is kept as pending text until the next 0x0B clears
    /// it.
    /// </summary>
    private void processMultipleOrder(byte[] message, NetworkStream clientStream, TcpClient tcpClient)
    {
        int messageLength = message.Length;
        string tempMessage = pendingMessage ?? "";

        for (int i = 0; i < messageLength; i++)
        {


            if (Convert.ToChar(message[i]) == 11)
            {
                tempMessage = "";
            }
            else if (Convert.ToChar(message[i]) == 28)
            {
                saveMessage(tempMessage, clientStream, tcpClient);
                tempMessage = "";
            }
            else
            {
                tempMessage = tempMessage + Convert.ToChar(message[i]).ToString();
            }

        }
        pendingMessage = tempMessage;

    }

    /// <summary>
    /// Dispatches on MSH field 8, the message type. Both branches answer on the same stream with
    /// 0x0B, text, 0x1C and CR. An exception is only shown on the display, and no reply is written.
    /// </summary>
    private void saveMessage(string Rec_Message, NetworkStream clientStream, TcpClient tcpClient)
    {
        try
        {
            GlobalData.DisplayData(Rec_Message);
            HL7_Parser _HL7 = new HL7_Parser(Rec_Message);

            string _eventtype = "";
            string _param = "";
            string _LabNo = "";
            string _machine = "";
            string _reading = "";
            string _parm = "";


            if (_HL7.getMessageSegment("MSH", 8) == "OUL^R23^OUL_R23")
            {
                string _e = _HL7.getMessageSegment("MSH", 8);
                string _order = _HL7.getMessageSegment("OBR", 5);


                Mac_Observation objOrder = new Mac_Observation();
                // Segments are CR-separated, and the last split piece is skipped. SAC field 3 sets
                // the lab number for the OBX results that follow. Each OBX is stored with
                // MachineID, "_" and the first component of field 3 as its parameter, and the
                // first component of field 5 as its reading. For example, "OBX|1|NM|GLU^x|1|5.6"
                // with MachineID "M1" gives "M1_GLU" and "5.6".
                string[] sMessageArr = Rec_Message.Split('\r');
                for (int j = 0; j < sMessageArr.Length - 1; j++)
                {
                    if (sMessageArr[j].StartsWith("SAC"))
                    {
                        objOrder.LabNo = sMessageArr[j].Split('|')[3].Split('^')[0].Trim();
                    }

                    if (sMessageArr[j].StartsWith("OBX"))
                    {
                        _parm = sMessageArr[j].Split('|')[3].Split('^')[0].Trim();
                        _reading = sMessageArr[j].Split('|')[5].Split('^')[0].Trim();
                        objOrder.Param = MachineID + "_" + _parm;
                        objOrder.Machine = MachineID;
                        objOrder.Reading = _reading;
                        if (objOrder.Reading != " ")
                        {
                            objOrder.AddRecord();
                        }
                    }
                }

                // All rows of the message are inserted together, once.
                if (objOrder.dtRecord.Rows.Count > 0)
                {
                    objOrder.Insert();
                }


                // The acknowledgment carries MSA|AA, with the current time as its control id.
                string _receive = "MSH|^~\\&|^" + "BiOLiS30i" + "^|" + "" + "|" + "^Laboratory Information System" + "^|" + "" + "|" + DateTime.Now.ToString("yyyyMMdd") + "^||ACK^A08^ACK^^|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||2.5^&&&&&&&&^&&&&&&&&||||||ASCII|||" + "\r" + System.Convert.ToChar(13).ToString();
                _receive = _receive + "MSA|AA|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||||" + "\r" + System.Convert.ToChar(13).ToString();
                GlobalData.DisplayDataReading(_receive);

                _receive = fi + _receive + fi1 + System.Convert.ToChar(13).ToString();
                byte[] responseFrame = encoder.GetBytes(_receive);
                clientStream.Write(responseFrame, 0, responseFrame.Length);
                clientStream.Flush();


            }

            if (_HL7.getMessageSegment("MSH", 8) == "QBP^WOS^QBP_Q11")  //  QBP-clinical_data_information
            {
                string LabNo = "";
                string seqno_machine = "";
                // The lab number is the first component of QPD field 4; MSH field 9 is the
                // sender's control id, which is echoed back in MSA.
                LabNo = _HL7.getMessageSegment("QPD", 4).Split('^')[0];
                seqno_machine = _HL7.getMessageSegment("MSH", 9).Trim();

                StringBuilder _assay1 = new StringBuilder();

                // Orders for this machine and lab number, with an empty suffix.
                DataTable dt_assay = Util_local.getDT(" CALL select_MachineOrder('" + MySqlHelper.EscapeString(MachineID ?? "") + "','" + MySqlHelper.EscapeString(LabNo) + "','')  ");

                for (int k = 0; k < dt_assay.Rows.Count; k++)
                {
                    _eventtype = dt_assay.Rows[k]["Pname"].ToString().Trim();
                }
                StringBuilder _assay = new StringBuilder();
                StringBuilder _BIOLIS = new StringBuilder();
                // The response is built in a fixed order: MSH, MSA, QAK, QPD, SPM and OBR, then
                // one OBX per row, numbered from 1 and carrying Assayno^Machine_Param. With no
                // rows, the response has no OBX at all.
                _BIOLIS.Append("MSH|^~\\&|^" + "Laboratory Information System" + "||" + "^" + "BiOLiS30i" + "|" + "" + "|" + DateTime.Now.ToString("yyyyMMdd") + "||" + "RSP^WOS^RSP_K11" + "|" + DateTime.Now.ToString("yyyyMMdd") + "||2.5||||||ASCII|||" + System.Convert.ToChar(13).ToString());
                _BIOLIS.Append("MSA|AA|" + seqno_machine + "|||" + System.Convert.ToChar(13).ToString());
                _BIOLIS.Append("QAK||OK|^^^^^^^^|||" + System.Convert.ToChar(13).ToString());
                _BIOLIS.Append("QPD|^^^^^^^^|||" + LabNo + "||" + System.Convert.ToChar(13).ToString());
                _BIOLIS.Append("SPM||||SER||||||||||||||||||||||||||" + System.Convert.ToChar(13).ToString());
                _BIOLIS.Append("OBR||||||||||||||||||||||||||||||||||||||||||||||||||" + System.Convert.ToChar(13).ToString());
                int x = 1;
                foreach (DataRow row in dt_assay.Rows)
                {
                    _BIOLIS.Append("OBX|" + x + "||" + row["Assayno"].ToString() + "^" + row["Machine_Param"].ToString() + "||||||||" + System.Convert.ToChar(13).ToString());
                    x++;
                }

                GlobalData.DisplayDataReading(_BIOLIS.ToString());


                String str1 = "";
                str1 = System.Convert.ToChar(11).ToString() + _BIOLIS.ToString() + System.Convert.ToChar(28).ToString() + System.Convert.ToChar(13).ToString();

                byte[] responseFrame = encoder.GetBytes(str1);
                clientStream.Write(responseFrame, 0, responseFrame.Length);
                clientStream.Flush();

            }
        }
        catch (Exception ex)
        {
            GlobalData.DisplayDataReading(ex.Message);
        }

    }

    private void saveMessage(string Rec_Message)
    {
    }

    /// <summary>
    /// Stops accepting connections; client threads and the timer keep running.
    /// </summary>
    public void closeCon()
    {
        listenThread.Abort();
        tcpListener.Stop();
    }

    /// <summary>
    /// Sends the pending orders of one lab number per call: first the first unsent lab number for
    /// this machine, then all its unsent rows. PID takes PName and SAC takes the lab number from
    /// the first row, and each row gives one OBX. The text ends with 0x1C and CR and goes to
    /// sendMessage.SendHL7 at the configured address and port. Rows are marked IsSent=1 only after
    /// SendHL7 returns; if it throws, the catch reports the error and the lab number stays pending
    /// for the next run.
    /// </summary>
    public void MYDATA()
    {
        try
        {
            DataTable dt = new DataTable();
            DataLog fail = new DataLog();
            StringBuilder str = new StringBuilder();
            StringBuilder fg = new StringBuilder();
            StringBuilder MESS = new StringBuilder();

            fg.Append(" SELECT Labno FROM mac_batch_list WHERE machine_ID='" + MySqlHelper.EscapeString(Util.getApp("Machine") ?? "") + "' and issent=0 LIMIT 1 ");
            dt = Util_local.getDT(fg.ToString());

            if (dt.Rows.Count > 0)
            {
                MESS.Append(" SELECT  * FROM mac_batch_list WHERE labno='" + MySqlHelper.EscapeString(dt.Rows[0]["LabNo"].ToString()) + "' AND machine_ID='" + MySqlHelper.EscapeString(Util.getApp("Machine") ?? "") + "' AND issent=0 ");
                dt = Util_local.getDT(MESS.ToString());

                StringBuilder sb = new StringBuilder();
                sb.Append("MSH|^~\\&|^" + "Laboratory Information System" + "||" + "^" + "BiOLiS30i" + "|" + "" + "|" + DateTime.Now.ToString("yyyyMMdd") + "||" + "OML^o35^OML_o35" + "|" + DateTime.Now.ToString("yyyyMMddHHmmssFFF") + "||2.5||||||ASCII|||||" + System.Convert.ToChar(13).ToString());
                sb.Append("PID|||" + dt.Rows[0]["PName"].ToString() + "|||||||||||||||||||||||||||||||||||||" + System.Convert.ToChar(13).ToString());
                sb.Append("SPM||||" + "SER" + "|||||||||||||||||||||||||||" + System.Convert.ToChar(13).ToString());
                sb.Append("SAC|||" + dt.Rows[0]["Labno"].ToString() + "||||||||||||||||||||||||||||||||||||||||||" + System.Convert.ToChar(13).ToString());
                sb.Append("OBR||||||||||||||||||||||||||||||||||||||||||||||||||" + System.Convert.ToChar(13).ToString());
                int c = 1;

                foreach (DataRow row in dt.Rows)
                {
                    sb.Append("OBX|" + c + "||" + row["Assayno"].ToString() + "|||||||||||||||||" + System.Convert.ToChar(13).ToString());
                    c++;
                }

                sb.Append(fi1 + System.Convert.ToChar(13).ToString());

                GlobalData.DisplayDataReading(sb.ToString());
                sendMessage smmessage = new sendMessage();
                smmessage.SendHL7(Util.getApp("senderIPAddress"), int.Parse(Util.getApp("SenderPortNo")), sb.ToString());
                string req = "update mac_batch_list set IsSent=1 where labno='" + MySqlHelper.EscapeString(dt.Rows[0]["LabNo"].ToString()) + "' and machine_ID='" + MySqlHelper.EscapeString(Util.getApp("Machine") ?? "") + "'";
                Util_local.exeQuery(req);
            }
        }
        catch (Exception ex)
        {
            GlobalData.DisplayDataReading("OrderError: " + ex.Message);
        }

    }

}
