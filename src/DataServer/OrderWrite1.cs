/*
 * Runs a TCP server that sends pending test orders to an analyzer with the ASTM-style exchange of
 * ENQ, framed records and EOT, and it acknowledges what the analyzer sends. load starts
 * ListenForClients on its own thread and starts a timer. On each tick, the timer fetches one
 * unsent order from mac_batch_list, and sendMachineParam builds the H, P, O and L records into sb
 * and sends ENQ. Each ACK received in HandleClientComm then sends the next frame; after the last
 * frame, EOT is sent and the order is marked sent. The listener thread, each client thread and the
 * timer thread share isTransfer, LastMsg, sb, startIndex, dtList and the latest client.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Diagnostics;
using System.Data;
using System.Threading;
using System.Timers;
using MySql.Data.MySqlClient;

namespace DataServer
{
    public class OrderWrite1
    {
        DataLog dl = new DataLog();
        string msg = "";
        string rec_msg = "";
        string toSend = "";
        string Machine = "";
        TcpListener tcpListener;
        Thread listenThread;
        ASCIIEncoding encoder;
        DataLog dlMsgLog = new DataLog();
        /// <summary>
        /// LastMsg holds the analyzer's latest reply as hex text; "" or "04" mean the line is idle
        /// and a new order may start.
        /// </summary>
        string LastMsg = "";
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        /// <summary>
        /// isTransfer is true from the ENQ sent for an order until EOT ends or aborts that order.
        /// </summary>
        private bool isTransfer = false;
        NetworkStream clientStream;
       
        TcpClient client;
        /// <summary>
        /// dtList holds at most one order row. It is kept until that order completes, so an aborted
        /// order is retried on a later tick.
        /// </summary>
        DataTable dtList = new DataTable();
        string _RequestCode = "";
        string sendData = "";
        /// <summary>
        /// startIndex is the index into sb's lines of the next record to frame; each frame number
        /// is startIndex plus one.
        /// </summary>
        int startIndex = 0;
        private int Prefix = 1;
        DataLog dm = new DataLog();
        System.Timers.Timer timer1 = new System.Timers.Timer();
        public void load()
        {
            try
            {
                dm.strPrefix = "QUERY";
                encoder = new ASCIIEncoding();
                Machine = Util.getApp("Machine");

                tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
                listenThread = new Thread(new ThreadStart(ListenForClients));
                listenThread.Start();
                dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now.ToString());

                // The interval comes from SyncInterval and is read by the timer as milliseconds.
                timer1.Interval = Util.GetInt(Util.getApp("SyncInterval"));
                timer1.Elapsed += new ElapsedEventHandler(time_Elapsed);
                timer1.Enabled = true;
                timer1.Start();
                dm.GeneralLog("time_Elapsed");
            }
            catch (Exception ex)
            {
                dl.GeneralLog(ex.Message);
                // The exception is logged and then rethrown to the caller of load.
                throw ex;
            }
        }
        private void time_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Nothing is sent until a client has connected and set clientStream.
            if (clientStream != null)
            {
                if ((LastMsg == "04" || LastMsg == "") && !isTransfer)
                {
                    if (dtList.Rows.Count == 0)
                    {
                        #region Transfer
                        dm.GeneralLog("SELECT mpm.PName,mpm.DOB,mpm.Gender,mpm.macno,mpm.`Machine_ID`, GROUP_CONCAT(DISTINCT CONCAT('^^^',(mpm.AssayNo),'^')SEPARATOR '\\\\')Machine_param FROM `mac_batch_list` mpm    WHERE mpm.issent=0 AND mpm.`MACHINE_ID`='" + Util.getApp("Machine") + "' GROUP BY mpm.`Machine_ID`,mpm.`macno` LIMIT 1");
                        // The query takes one machine and macno group of unsent rows for this
                        // machine and joins its assay numbers as ^^^n^ entries separated by a
                        // backslash. The machine name is escaped before it goes into the SQL.
                        dtList = Util_local.getDT("SELECT mpm.PName,mpm.DOB,mpm.Gender, mpm.macno,mpm.`Machine_ID`, GROUP_CONCAT(DISTINCT CONCAT('^^^',(mpm.AssayNo),'^')SEPARATOR '\\\\')Machine_param FROM `mac_batch_list` mpm    WHERE mpm.issent=0 AND mpm.`MACHINE_ID`='" + MySqlHelper.EscapeString(Util.getApp("Machine")) + "' GROUP BY mpm.`Machine_ID`,mpm.`macno` LIMIT 1");

                    }
                    #endregion
                    if (dtList.Rows.Count > 0)
                    {
                        sendMachineParam(dtList.Rows[0]);
                    }
                }
            }

        }
        public void sendMachineParam(DataRow dr)
        {
            string Name = dr["PName"].ToString().Replace(" ", "").Trim();
            // Only the first letter of gender is sent; an empty gender is sent empty.
            string Gender = dr["Gender"].ToString().Trim().PadRight(1).Substring(0, 1).Trim();
            // DOB must convert to a date; it is sent as yyyyMMdd.
            string BirthDate = Convert.ToDateTime(dr["DOB"]).ToString("yyyyMMdd").Replace("-", "").Trim();
            _RequestCode = dr["Macno"].ToString();
            StringBuilder sb = new StringBuilder();
            StringBuilder objQuery = new StringBuilder();
            objQuery.Append(dr["Machine_param"].ToString());
            if (objQuery.ToString() == "")
            {
                objQuery = new StringBuilder();
                objQuery.Append("");
            }
            // Four records are built, each ending in CR LF: a header, a patient record with macno
            // and name, an order record listing the assays, and a terminator. Split on LF later,
            // they give five pieces, the last one empty.
            sb.Append("H|\\^&|||DMS^2.00|||||||P|1|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
            sb.Append("P|1||" + _RequestCode + "||^" + Name + "||" + BirthDate + "|" + Gender + "|||||||||||||||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||||\r\n");
            sb.Append("O|1|" + _RequestCode + "||" + objQuery.ToString() + "|R||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||||N||||||||||||||O\r\n");
            sb.Append("L|1\r\n");
            sendData = sb.ToString();
            // The records are appended to the shared sb, which HandleClientComm reads frame by
            // frame. sb is reset when a transfer ends or aborts, or when a new client connects.
            this.sb.Append(sendData);
            DataLog dl = new DataLog();
            dl.strPrefix = "Order";
            dl.GeneralLog(sendData);
            // ENQ (byte 5) is only sent while the line is idle. isTransfer is set first, so the
            // ACK that answers the ENQ is read as a request for frame 1.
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
            tcpListener.Start();

            while (true)
            {
                //blocks until a client has connected to the server
                client = tcpListener.AcceptTcpClient();
                // A transfer left running on the previous connection is over; the next tick
                // starts the order again on this one.
                isTransfer = false;
                startIndex = 0;
                sb = new StringBuilder();

                //create a thread to handle communication 
                //with connected client
                Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
                clientThread.Start(client);
                // client and clientStream are replaced on each new connection, so sendAck and
                // sendMsg write to the newest client even while older client threads keep reading.
                clientStream = client.GetStream();
                if (client.Connected)
                    GlobalData.DisplayData("Connected");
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
                    bytesRead = clientStream.Read(message, 0, message.Length);
                }
                catch
                {
                    return;
                }

                // A read of zero bytes means the client closed the connection; the thread then
                // ends, as it also does on a read error.
                if (bytesRead == 0)
                {
                    return;
                }

                //message has successfully been received
                try
                {
                    Debug.WriteLine(encoder.GetString(message, 0, bytesRead));
                    // The whole buffer is converted, not just bytesRead, and the text is cut at
                    // the first 00 byte. Since each read uses a fresh zeroed array, this trims the
                    // unused tail. For example, for an ACK, "06 00 00 ..." is cut at index 3 to
                    // "06".
                    string hexData1 = Util.ByteArrayToHexString(message);
                    int _endindex = hexData1.IndexOf("00");
                    if (_endindex == -1)
                    {
                        _endindex = hexData1.Length;
                    }
                    hexData1 = hexData1.Substring(0, _endindex).Trim();
                    rec_msg = hexData1;
                    message = new byte[4096];
                    GlobalData.DisplayData(hexData1);
                    GlobalData.DisplayDataReading(Util.HexString2Ascii(hexData1));
                    if (isTransfer)
                    {
                        if (rec_msg == "06")
                        {
                            var arr = sb.ToString().Split('\n');
                            // With four records arr has five entries, so the ACKs at startIndex 0
                            // to 3 send frames 1 to 4, and the ACK at startIndex 4 sends EOT.
                            if (startIndex == arr.Length - 1)
                            {
                                toSend = Convert.ToChar(4).ToString();
                                startIndex = 0;
                                isTransfer = false;
                                sb = new StringBuilder();
                                // Only at this point is the order marked sent; dtList is emptied
                                // so the next tick queries the next order.
                                Util_local.exeQuery("update mac_batch_list set isSent=1,dtSent=now() where machine_id='" + MySqlHelper.EscapeString(dtList.Rows[0]["machine_Id"].ToString()) + "' and macno='" + MySqlHelper.EscapeString(dtList.Rows[0]["macno"].ToString()) + "' ");
                                dtList = new DataTable();
                                LastMsg = "";
                            }
                            else
                            {
                                toSend = (startIndex + 1) + arr[startIndex];
                                // Each frame consists of STX, the frame number, the record, ETX,
                                // the checksum from Util.computeCheckSum over STX, number, record
                                // and ETX, and then CR LF. The record still ends in CR because
                                // only LF was split off.
                                toSend = Convert.ToChar(2).ToString() + "" + (startIndex + 1) + "" + arr[startIndex] + "" + Convert.ToChar(3).ToString() + "" + Util.computeCheckSum(Convert.ToChar(2).ToString() + (startIndex + 1) + arr[startIndex] + Convert.ToChar(3).ToString()) + "\r\n";
                                startIndex++;
                            }
                            sendMsg(toSend);
                        }
                        else
                        {
                            // Any reply other than ACK during a transfer sends EOT and drops the
                            // frames, and the order stays unsent in dtList for a later tick.
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                            sendMsg(Convert.ToChar(4).ToString());
                            isTransfer = false;
                            sb = new StringBuilder();
                            startIndex = 0;
                            Prefix = 1;
                            LastMsg = "";
                        }
                    }
                    // This overwrites the resets above. After an abort, LastMsg keeps the reply
                    // that caused it, so the timer waits until a 04 or an ACK arrives; an ACK is
                    // stored as "".
                    LastMsg = rec_msg;
                    dm.GeneralLog("HandleClientComm  " + LastMsg);
                    if (LastMsg == "06")
                    {
                        LastMsg = "";
                    }
                    #region if

                    // Received data is acknowledged when it starts with ENQ or ends with a line
                    // feed.
                    if ((hexData1.StartsWith("05") || hexData1.EndsWith("0A")))
                    {
                        dl.strPrefix = "log";
                        //Send ACK/Nak Protocol
                        sendAck();
                    }
                    #endregion

                    msg = msg + " " + hexData1;
                    msg = msg.Trim();
                    if (!msg.StartsWith("05"))
                    {
                        msg = "";
                    }                     
                    // A message that runs from ENQ to EOT is only cleared; its content is not
                    // parsed here.
                    if (msg.StartsWith("05") && msg.EndsWith("04"))
                    {
                        dl.strPrefix = "HEx";
                        
                        msg = "";
                    }
                }
                catch (Exception ex)
                {
                    DataLog dlm = new DataLog();
                    dlm.GeneralLog(ex.Message);
                }
            }
        }
        private void sendAck()
        {
            byte[] buffer = encoder.GetBytes(Convert.ToChar(6).ToString());
            client.GetStream().Write(buffer, 0, buffer.Length);
            GlobalData.DisplayData("Host: ACK");
        }
        private void sendMsg(string _msg)
        {
            byte[] buffer = encoder.GetBytes(_msg);

            client.GetStream().Write(buffer, 0, buffer.Length);
            client.GetStream().Flush();
        }
        public void closeCon()
        {
            // Only the listener thread and the listener are stopped here; open client connections
            // and their threads are not touched.
            listenThread.Abort();
            tcpListener.Stop();
        }
    }
}
