/*
 * Feeds pending test orders from mac_batch_list to an analyzer connected over TCP and traces every
 * byte exchanged. load starts a listener thread and a timer. There is one reader thread per
 * connection, while the timer and the send helpers write to the newest connection. A tick with no
 * transfer running loads one unsent sample, builds H, P, O and L records into sb and sends ENQ;
 * each ACK then brings the next framed record, and the ACK after the last one brings EOT and marks
 * the sample sent. Any other reply during a transfer ends it with EOT, and all threads share these
 * fields.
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

public class OrderWrite_tallara
{
    DataLog dl = new DataLog();
    TcpListener tcpListener;
    Thread listenThread;
    ASCIIEncoding encoder;
    string msg = ""; string rec_msg = ""; string hexData = "";
    string Machine = "";
    private NetworkStream clientStream;
    private TcpClient client;
    System.Timers.Timer timer1 = new System.Timers.Timer();
    private DataLog dlMsgLog = new DataLog();
    /// <summary>
    /// Hex code of the analyzer's latest reply; the timer starts an order only while it is "04"
    /// (EOT) or empty.
    /// </summary>
    string LastMsg = "";
    /// <summary>
    /// Records of the order in progress, each ending in CR LF, which the reader splits on LF to cut
    /// frames.
    /// </summary>
    StringBuilder sb = new StringBuilder();
    /// <summary>
    /// Set from the ENQ until the EOT that completes or drops the transfer; it keeps the timer from
    /// starting another order.
    /// </summary>
    bool isTransfer = false;
    /// <summary>
    /// The sample being sent; it is cleared only once the analyzer has acknowledged every frame, so
    /// a dropped transfer leaves it for the next tick.
    /// </summary>
    DataTable dtList = new DataTable();
    string _RequestCode = "";
    /// <summary>
    /// Index of the next record to frame; the frame number sent is this plus one.
    /// </summary>
    int startIndex = 0;
    int Prefix = 1;

    public void load()
    {
        try
        {
            // Every byte sent or received is written to dlMsgLog under this prefix.
            dlMsgLog.strPrefix = "Trace";

            encoder = new ASCIIEncoding();
            this.Machine = Util.getApp("Machine");

            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + System.DateTime.Now.ToString());
            // Interval is in milliseconds, so the configured value sets how often, in
            // milliseconds, an order is tried.
            timer1.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            timer1.Elapsed += time_Elapsed;
            timer1.Enabled = true;
            timer1.Start();

        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
            throw ex;
        }
    }
    private void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {

        // Nothing is tried until a connection has been accepted and clientStream set.
        if (clientStream != null)
        {
            if ((LastMsg == "04" || LastMsg == "") && !isTransfer)
            {
                if (dtList.Rows.Count == 0)
                {
                    // A failed query is logged and leaves dtList empty, so nothing is sent on this
                    // tick.
                    try
                    {
                        // The name is cut to 15 characters in SQL and the stored DOB is read
                        // instead of an age; assays are joined as "^^^AssayNo^" items with a
                        // backslash between them, e.g. ^^^101^\^^^102^.
                        dtList = Util_local.getDT("SELECT Left(mpm.PName,15) Pname,mpm.DOB,mpm.Gender,mpm.Patient_id,mpm.macno,mpm.`Machine_ID`, GROUP_CONCAT(DISTINCT CONCAT('^^^',(mpm.AssayNo),'^')SEPARATOR '\\\\')Machine_param FROM `mac_batch_list` mpm    WHERE mpm.issent=0 AND mpm.`MACHINE_ID`='" + MySqlHelper.EscapeString(Util.getApp("Machine") ?? "") + "' GROUP BY mpm.`Machine_ID`,mpm.`macno` LIMIT 1");
                    }
                    catch (Exception ex)
                    {
                        var dm = new DataLog();
                        dm.strPrefix = "ERROR_Command_Executaion_Batch";
                        dm.GeneralLog(System.DateTime.Now + " : " + ex.Message.ToString());
                    }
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
        try {
            string PatientId = dr["Patient_id"].ToString().Trim();
            // Spaces are removed from the name, which then fills both name components, e.g. "ANN
            // LEE" becomes ANNLEE^ANNLEE.
            string patientName = dr["Pname"].ToString().Replace(" ", "").Trim();
            string Gender = dr["Gender"].ToString().Trim();
            // A DBNull DOB makes Convert.ToDateTime throw, which lands in the catch below with
            // this row still held in dtList.
            string patientDOB = Convert.ToDateTime(dr["DOB"]).ToString("yyyyMMdd").Replace("-", "").Trim();
            this._RequestCode = dr["Macno"].ToString();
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
            // Besides the name and DOB, the patient record carries H in a later field and a
            // timestamp two hours before now.
            _ReplyHeader.Append("P|1||" + PatientId + "||" + patientName + "^" + patientName + "||" + patientDOB + "|" + Gender + "||||||H|||||||||" + System.DateTime.Now.AddHours(-2).ToString("yyyyMMddHHmmss")+"||||" + "\r\n");
            // The order record carries the sample number, the joined assays, priority R, a
            // timestamp two hours before now, and N and O flags in later fields.
            _ReplyHeader.Append("O|1|" + _RequestCode + "||" + sbBarcode.ToString() + "|R||" + System.DateTime.Now.AddHours(-2).ToString("yyyyMMddHHmmss") + "||||N||||||||||||||O" + "\r\n");
            _ReplyHeader.Append("L|1|" + "\r\n");

            // sb is appended to, so it has to be empty on entry; the resets on connect, after EOT,
            // on NAK and in the catch below keep it so.
            sb.Append(_ReplyHeader.ToString());

            DataLog dl1 = new DataLog();
            dl1.strPrefix = "Order";
            dl1.GeneralLog(System.DateTime.Now + " :" + "\r\n" + sb.ToString());

            // Sends ENQ and opens the transfer; the analyzer's ACK to it makes the reader send
            // frame 1.
            if ( LastMsg == "04" || LastMsg == "")
            {
                GlobalData.DisplayData("Order for = " + dr["macno"].ToString());
                Prefix = 1;
                isTransfer = true;
                GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
                sendMsg(Convert.ToChar(5).ToString());
            }
        }
        catch(Exception ex)
        {
            // Failures are logged with the sample number only; the transfer is dropped, so a later
            // tick starts the order again.
            dl.GeneralLog(System.DateTime.Now + " sendMachineParam : " + dr["Macno"].ToString());
            isTransfer = false;
            sb = new StringBuilder();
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

            // client and clientStream end up on the newest connection, which the timer and send
            // helpers write to even while older reader threads run.
            clientStream = client.GetStream();
        }
    }
    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        clientStream = tcpClient.GetStream();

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
                // The whole buffer is turned into hex and cut at its first "00", dropping the
                // zeroed tail after the data; a lone ACK read leaves "06".
                string M = Util.ByteArrayToHexString(message);
                int indx = M.IndexOf("00");
                if (indx == -1) indx = M.Length;
                M = M.Substring(0, indx).Trim();


                rec_msg = M;
                message = new byte[4096];

                GlobalData.DisplayData(M);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(M));
                // Each read is traced as text before the transfer logic acts on it.
                dlMsgLog.GeneralLog(System.DateTime.Now + " CentraLink : ".PadLeft(15, ' ') + Util.HexString2Ascii(M));

                if (isTransfer)
                {
                    if (rec_msg == "06")
                    {
                        // Splitting on LF leaves each record with its CR and one empty last item;
                        // with four records str has 5 items, ACKs at startIndex 0 to 3 send frames
                        // 1 to 4, and the ACK at 4 sends EOT.
                        var str = sb.ToString().Split('\n');
                        if (startIndex == str.Length - 1)
                        {
                            hexData = Convert.ToChar(4).ToString();
                            startIndex = 0;
                            isTransfer = false;
                            sb = new StringBuilder();
                            // The sample is marked sent only after its last frame is acknowledged;
                            // clearing dtList lets the next tick load another.
                            Util_local.exeQuery("update mac_batch_list set isSent=1,dtSent=now() where machine_id='" + MySqlHelper.EscapeString(dtList.Rows[0]["machine_Id"].ToString()) + "' and macno='" + MySqlHelper.EscapeString(dtList.Rows[0]["macno"].ToString()) + "' ");
                            dtList = new DataTable();
                            LastMsg = "";
                        }
                        else
                        {

                            hexData = (startIndex + 1).ToString() + str[startIndex];
                            // A frame is STX, the frame number, the record with its CR, ETX, the
                            // checksum Util.computeCheckSum gives over STX through ETX, and CR LF.
                            hexData = Convert.ToChar(2).ToString() + "" + (startIndex + 1).ToString() + "" + str[startIndex] + "" + Convert.ToChar(3).ToString() + "" + Util.computeCheckSum(Convert.ToChar(2).ToString() + (startIndex + 1).ToString() + str[startIndex] + Convert.ToChar(3).ToString()) + "\r\n";

                            startIndex = startIndex + 1;
                        }
                        sendMsg(hexData);
                    }
                    else
                    {
                        // A NAK or any other reply gets EOT and drops the transfer; dtList keeps
                        // the sample, so a later tick sends it again.
                        sendMsg(Convert.ToChar(4).ToString());
                        isTransfer = false;
                        sb = new StringBuilder();
                        startIndex = 0;
                        Prefix = 1;
                        LastMsg = "";
                    }
                }
                // LastMsg takes the latest reply over the resets above, so a new order waits for
                // an EOT or, once cleared below, an ACK.
                LastMsg = rec_msg;
                if(LastMsg == "06")
                {
                    LastMsg = "";
                    rec_msg = "";
                }
                // An ENQ from the analyzer and any read ending in LF are ACKed, which acknowledges
                // the analyzer's own frames.
                if (M.StartsWith("05") || M.EndsWith("0A"))
                {
                    dl.strPrefix = "log";
                    sendAck();
                    rec_msg = "";
                }
                // msg gathers hex from an analyzer ENQ onward and is cleared once it ends in EOT;
                // reads not following an ENQ reset it.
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
        // The ACK is traced before it is written to the newest client.
        dlMsgLog.GeneralLog(System.DateTime.Now + " " + "Host : ".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] buffer = encoder.GetBytes(Convert.ToChar(6).ToString());
        this.client.GetStream().Write(buffer, 0, buffer.Length);
        GlobalData.DisplayData("Host: ACK");
    }
    private void sendMsg(string _msg)
    {
        // Frames are traced with their control characters as sent.
        dlMsgLog.GeneralLog(System.DateTime.Now + " " + "Host : ".PadLeft(15, ' ') + _msg);
        byte[] buffer = encoder.GetBytes(_msg);
        this.client.GetStream().Write(buffer, 0, buffer.Length);
        this.client.GetStream().Flush();
    }
    public void closeCon()
    {
        // Only the listener is stopped; reader threads and the timer keep running.
        this.listenThread.Abort();
        this.tcpListener.Stop();
    }

}
