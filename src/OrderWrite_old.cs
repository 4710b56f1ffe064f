/*
 * Serves one analyzer over TCP and feeds it pending test orders from the mac_batch_list table.
 * load starts a listener thread and a timer. Each accepted connection gets its own reader thread,
 * and the newest connection's stream is the one the timer and the send helpers write to. On a tick
 * with no transfer running, the timer loads one unsent sample, builds its H, P, O and L records
 * into sb and sends ENQ. Each ACK from the analyzer then makes the reader send the next framed
 * record, and after the last one it sends EOT and marks the sample sent. The timer, listener and
 * reader threads all read and write the same fields.
 */
using DataServer;
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class OrderWrite_old
{
    DataLog dl = new DataLog();
    TcpListener tcpListener;
    Thread listenThread;
    ASCIIEncoding encoder;
    /// <summary>
    /// msg collects the hex text of an analyzer message from its ENQ to its EOT, rec_msg holds the
    /// latest read, and hexData is the last frame or EOT sent during a transfer.
    /// </summary>
    string msg = ""; string rec_msg = ""; string hexData = "";
    string Machine = "";
    private NetworkStream clientStream;
    private TcpClient client;
    private DataLog dlMsgLog = new DataLog();
    /// <summary>
    /// Hex code of the analyzer's latest reply, kept across reads; the timer starts an order only
    /// while it is "04" (EOT) or empty.
    /// </summary>
    string LastMsg = "";
    /// <summary>
    /// Holds the records of the order being sent, each ending in CR LF; the reader splits it on LF
    /// to cut the frames.
    /// </summary>
    StringBuilder sb = new StringBuilder();
    /// <summary>
    /// True from the ENQ sent in sendMachineParam until the EOT that ends or abandons the transfer;
    /// while it is set the timer does not start another order.
    /// </summary>
    bool isTransfer = false;
    /// <summary>
    /// The sample being sent; it stays filled until the transfer completes, so the row marked sent
    /// is the one that was framed, and after a NAK the same sample is sent again on a later tick.
    /// </summary>
    DataTable dtList = new DataTable();
    string _RequestCode = "";
    string sendData = "";
    /// <summary>
    /// Index into the split order of the next record to frame; the frame number sent is this plus
    /// one.
    /// </summary>
    int startIndex = 0;
    int Prefix = 1;
    DataLog dm = new DataLog();
    System.Timers.Timer timer1 = new System.Timers.Timer();
    public void load()
    {
        try
        {
            dm.strPrefix = "QUERY";
            encoder = new ASCIIEncoding();
            this.Machine = Util.getApp("Machine");

            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + System.DateTime.Now.ToString());
            // The configured value goes straight into Interval, which System.Timers.Timer reads in
            // milliseconds, and sets how often a new order is tried.
            timer1.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            timer1.Elapsed += time_Elapsed;
            timer1.Enabled = true;
            timer1.Start();
            dm.GeneralLog("time_Elapsed");

        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
            throw ex;
        }
    }
    private void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {

        // No order is tried before a client has connected, because clientStream is first set when
        // a connection is accepted.
        if (clientStream != null)
        {
            if ((LastMsg == "04" || LastMsg == "") && !isTransfer)
            {
                int cnt = dtList.Rows.Count;
                // The table is queried only when no sample is held; a held row is resent rather
                // than replaced.
                if (dtList.Rows.Count == 0)
                {
                    // Picks one unsent sample for the configured machine and joins its assay
                    // numbers as "^^^AssayNo^" items separated by a backslash (the C# literal
                    // gives two, which MySQL reads as one), e.g. assays 101 and 102 give
                    // ^^^101^\^^^102^.
                    dtList = Util_local.getDT("SELECT mpm.PName,mpm.Age,mpm.Gender,mpm.Patient_id,mpm.macno,mpm.`Machine_ID`, GROUP_CONCAT(DISTINCT CONCAT('^^^',(mpm.AssayNo),'^')SEPARATOR '\\\\')Machine_param FROM `mac_batch_list` mpm    WHERE mpm.issent=0 AND mpm.`MACHINE_ID`='" + MySqlHelper.EscapeString(Util.getApp("Machine") ?? "") + "' GROUP BY mpm.`Machine_ID`,mpm.`macno` LIMIT 1");



                }
                if (dtList.Rows.Count > 0)
                {
                    sendMachineParam(dtList.Rows[0]);
                }
            }
        }
    }
    public void sendMachineParam(DataRow dr)
    {
        string PatientId = dr["Patient_id"].ToString().Trim();
        string patientName = dr["Pname"].ToString().Trim();
        string Gender = dr["Gender"].ToString().Trim();
        // Age is stored with a Y suffix; e.g. "35Y" gives 35, and the birth date becomes today
        // minus 35 years in yyyyMMdd form.
        string patientAge = dr["Age"].ToString().Replace("Y","").Trim();
        string patientBD = System.DateTime.Now.AddYears(Util.GetInt(patientAge) * -1).ToString("yyyyMMdd");
        _RequestCode = dr["Macno"].ToString();
        StringBuilder _ReplyHeader = new StringBuilder();
        StringBuilder sbBarcode = new StringBuilder();
        sbBarcode.Append(dr["Machine_param"].ToString());
        if (sbBarcode.ToString() == "")
        {
            sbBarcode = new StringBuilder();
            sbBarcode.Append("");
        }
        //This sends order to the analyzer
        _ReplyHeader.Append("H|\\^&||||DMS|||||||P|1|" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "" + "\r\n");
        // The patient name goes into the second component of its field, after the ^.
        _ReplyHeader.Append("P|1||" + PatientId + "||^" + patientName + "||" + patientBD + "|" + Gender + "|||||\r\n");
        // The order record carries the sample number, the joined assays, priority R and two
        // timestamps set two hours before now.
        _ReplyHeader.Append("O|1|" + _RequestCode + "||" + sbBarcode.ToString() + "|R|" + System.DateTime.Now.AddHours(-2).ToString("yyyyMMddHHmmss") + "|" + System.DateTime.Now.AddHours(-2).ToString("yyyyMMddHHmmss") + "||||||2" + "\r\n");
        _ReplyHeader.Append("L|1|N" + "\r\n");

        // sendData is kept for the log; sb is what the reader frames, and it is appended to, so it
        // has to be empty here, which the resets on connect, after EOT and on NAK provide.
        sendData = _ReplyHeader.ToString();
        sb.Append(sendData);

        DataLog dl1 = new DataLog();
        dl1.strPrefix = "Order";
        dl1.GeneralLog(sendData);
        // Sends ENQ and opens the transfer; the analyzer's ACK to this ENQ is what makes the
        // reader send the first frame.
        if (LastMsg == "04" || LastMsg == "")
        {
            GlobalData.DisplayData("Order for = " + dr["macno"].ToString());
            Prefix = 1;
            isTransfer = true;
            GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
            sendMsg(Convert.ToChar(5).ToString());
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
        }
    }
    private void ListenForClients()
    {
        this.tcpListener.Start();

        while (true)
        {
            //blocks until a client has connected to the server
            this.client = this.tcpListener.AcceptTcpClient();
            // A transfer left running on the previous connection is over; the next tick starts
            // the order again on this one.
            isTransfer = false;
            startIndex = 0;
            sb = new StringBuilder();
            //create a thread to handle communication with connected client
            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            clientThread.Start(this.client);

            // client and clientStream end up pointing at the newest connection, and the timer and
            // send helpers write there even while older reader threads are still running.
            clientStream = client.GetStream();
        }
    }
    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        clientStream = tcpClient.GetStream();

        // The first read uses a buffer of the socket's receive size; after each message it is
        // replaced by a zeroed 4096-byte one.
        byte[] message = new byte[tcpClient.ReceiveBufferSize];

        while (true)
        {
            int bytesRead = 0;

            try
            {
                //blocks until a client sends a message
                bytesRead = clientStream.Read(message, 0, message.Length);
            }
            catch
            {
                return;
            }

            if (bytesRead == 0)
            {
                //the client has disconnected from the server
                return;
            }

            //message has successfully been received
            try
            {
                Debug.WriteLine(encoder.GetString(message, 0, bytesRead));
                // The whole buffer, not just bytesRead, is turned into hex, and the text is cut at
                // its first "00", which drops the zero bytes after the data; a read holding only
                // ENQ leaves "05".
                string M = Util.ByteArrayToHexString(message);
                int indx = M.IndexOf("00");
                if (indx == -1) indx = M.Length;
                M = M.Substring(0, indx).Trim();


                rec_msg = M;
                message = new byte[4096];

                GlobalData.DisplayData(M);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(M));
                if (isTransfer)
                {
                    if (rec_msg == "06")
                    {
                        // Each record ends in CR LF, so splitting on LF leaves the records with
                        // their CR plus one empty last item; with H, P, O and L, str has 5 items,
                        // the ACKs at startIndex 0 to 3 send frames 1 to 4, and the ACK at 4 sends
                        // EOT.
                        var str = sb.ToString().Split('\n');
                        if (startIndex == str.Length - 1)
                        {
                            hexData = Convert.ToChar(4).ToString();
                            startIndex = 0;
                            isTransfer = false;
                            sb = new StringBuilder();
                            // The sample is marked sent only after the analyzer has acknowledged
                            // every frame; clearing dtList lets the next tick load another.
                            Util_local.exeQuery("update mac_batch_list set isSent=1,dtSent=now() where machine_id='" + MySqlHelper.EscapeString(dtList.Rows[0]["machine_Id"].ToString()) + "' and macno='" + MySqlHelper.EscapeString(dtList.Rows[0]["macno"].ToString()) + "' ");
                            dtList = new DataTable();
                            LastMsg = "";
                        }
                        else {

                            hexData = (startIndex + 1).ToString() + str[startIndex];
                            // A frame is STX, the frame number, the record text with its CR, ETX,
                            // the checksum Util.computeCheckSum gives over STX through ETX, then
                            // CR LF; the header goes out as frame 1.
                            hexData = Convert.ToChar(2).ToString() + "" + (startIndex + 1).ToString() + "" + str[startIndex] + "" + Convert.ToChar(3).ToString() + "" + Util.computeCheckSum(Convert.ToChar(2).ToString() + (startIndex + 1).ToString() + str[startIndex] + Convert.ToChar(3).ToString()) + "\r\n";
                        
                            startIndex = startIndex + 1;
                        }
                        sendMsg(hexData);
                    }
                    else
                    {
                        // A NAK or any other reply ends the transfer; sb and startIndex are reset
                        // so that a retry sends the whole order again.
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        sendMsg(Convert.ToChar(4).ToString());
                        isTransfer = false;
                        sb = new StringBuilder();
                        startIndex = 0;
                        sendData = "";
                        Prefix = 1;
                        LastMsg = "";
                    }
                }
                // LastMsg takes the code of the latest reply, overriding the resets above, so a
                // new order can start only after an EOT or, once cleared below, an ACK.
                LastMsg = rec_msg;
                dm.GeneralLog("HandleClientComm  " + LastMsg);
                // An ACK counts as idle, so a tick may start an order after the analyzer has
                // acknowledged something.
                if(LastMsg == "06")
                {
                    LastMsg = "";
                }
                // The host ACKs an ENQ from the analyzer and any read that ends in LF, which is
                // how the analyzer's own frames are acknowledged.
                if (M.StartsWith("05") || M.EndsWith("0A"))
                {
                    dl.strPrefix = "log";
                    sendAck();
                }
                // msg gathers hex from an analyzer ENQ onward and is cleared once it ends in EOT;
                // reads that do not follow an ENQ reset it.
                msg = msg + " " + M;
                msg = msg.Trim();
                if (!msg.StartsWith("05"))
                {
                    msg = "";
                }
                if (msg.StartsWith("05") && msg.EndsWith("04"))
                {
                    dl.strPrefix = "HEx";
                    msg = "";
                }
            }
            catch (Exception ex)
            {
                DataLog objLog = new DataLog();
                objLog.GeneralLog(ex.Message);
            }
        }
    }
    private void sendAck()
    {
        byte[] buffer = encoder.GetBytes(Convert.ToChar(6).ToString());
        // Writes to the newest client, which need not be the one whose reader thread made the
        // call.
        this.client.GetStream().Write(buffer, 0, buffer.Length);
        GlobalData.DisplayData("Host: ACK");
    }
    private void sendMsg(string _msg)
    {
        byte[] buffer = encoder.GetBytes(_msg);
        this.client.GetStream().Write(buffer, 0, buffer.Length);
        this.client.GetStream().Flush();
    }
    /// <summary>
    /// Only the listener is stopped here; reader threads and the timer keep running.
    /// </summary>
    public void closeCon()
    {
        this.listenThread.Abort();
        this.tcpListener.Stop();
    }

}
