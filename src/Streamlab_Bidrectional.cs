/*
 * Runs a TCP host that exchanges ASTM-style framed messages with instruments. A listener thread
 * accepts connections and starts one reader thread per client. A timer polls mac_batch_list for
 * unsent orders and sends one batch at a time, with each instrument ACK releasing the next frame.
 * Inbound ENQ…EOT messages are collected in msg and parsed into results by Insert. The fields
 * client, clientStream, dtList, LastMsg, isTransfer, sendData and Prefix are shared by the timer
 * thread and the client threads.
 */
using DataServer;
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// BiDirectional AdviaCentaur_XP
/// </summary>
public class Streamlab_Bidrectional
{
    TcpListener tcpListener;
    Thread listenThread;
    ASCIIEncoding encoder;
    private DataLog dl = new DataLog();
    NetworkStream clientStream;
    TcpClient client;
    /// <summary>
    /// Hex text of the inbound message being collected since ENQ.
    /// </summary>
    string msg = "";
    /// <summary>
    /// Hex text of the latest chunk read, trimmed at the first zero pair.
    /// </summary>
    string rec_msg = "";
    /// <summary>
    /// Reads the port number and sync interval from settings, starts listening on all interfaces on
    /// a new thread, then starts the polling timer. Startup errors are logged and rethrown.
    /// </summary>
    public void load()
    {
        try
        {
            encoder = new ASCIIEncoding();
            Machine = Util.getApp("Machine");
            tcpListener = new TcpListener(System.Net.IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now.ToString());
            // System.Timers.Timer takes its interval in milliseconds.
            timer1.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            timer1.Elapsed += new System.Timers.ElapsedEventHandler(time_Elapsed);
            timer1.Enabled = true;
            timer1.Start();
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
            throw ex;
        }
    }
    /// <summary>
    /// Polls for an order only when a client stream exists, the line is idle (LastMsg empty or EOT)
    /// and no transfer is running.
    /// </summary>
    private void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        if (clientStream != null)
        {
            if ((LastMsg == "04" || LastMsg == "") && isTransfer == false)
            {
                // dtList holds the batch currently being sent. It is queried again only after a
                // successful send has emptied it.
                if (dtList.Rows.Count == 0)
                {
                    // Picks one macno and machine group that still has unsent rows. Each assay
                    // becomes ^^^, the AssayNo zero-padded to 4 digits, ^, a code chosen by
                    // machine id, ^, and the parameter; assay 12 gives "^^^0012^…". In SQL, the C#
                    // text '\\\\' is the literal '\\', which MySQL reads as one backslash
                    // separator.
                    dtList = Util_local.getDT("SELECT macno,mpm.`Machine_ID`, "+
                                             " GROUP_CONCAT(DISTINCT CONCAT('^^^',LPAD(mpm.AssayNo,4,'0'),'^',IF(mpm.MACHINE_ID='Stream_Lab_RXL','0401','0305'),'^',mpm.`Machine_Param`)  SEPARATOR '\\\\')Machine_param "+
                                                "  FROM `mac_batch_list` mpm   "+
                                                "  WHERE mpm.issent=0 and mpm.`MACHINE_ID` IN ('AdviaCentaur_XP','Stream_Lab_RXL') "+
                                                " GROUP BY mpm.`Machine_ID`,mpm.`macno` limit 1");
                }
                // After an aborted transfer, dtList still holds the same row, so the batch is
                // offered again on the next tick.
                if (dtList.Rows.Count > 0)
                {
                    sendMachineParam(dtList.Rows[0]);
                }
            }
        }
    }
    DataTable dtList = new DataTable();
    private String _RequestCode = "";
    string Machine = "";
    /// <summary>
    /// Builds header, fixed patient, order and terminator records for one batch row. An empty test
    /// list is replaced by "^^^^".
    /// </summary>
    public void sendMachineParam(DataRow dr)
    {
        _RequestCode = dr["Macno"].ToString();
        StringBuilder hl7Msg = new StringBuilder();
        StringBuilder apendString = new StringBuilder();
        apendString.Append(dr["Machine_param"].ToString());
        if (apendString.ToString() == "")
        {
            apendString = new StringBuilder();
            apendString.Append("^^^^");
        }
        // The header carries the current time as yyyyMMddHHmmss.
        hl7Msg.Append("H|\\^&|1||LIS|||||||P|DB 100102|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r");
        hl7Msg.Append("P|1||||DUMMY CALLARO^^^||19571228|M|^||||^^^^|||||^|||||\\||ER^Emerg Room|||||^||||\r");
        hl7Msg.Append("O|1|" + _RequestCode + "||" + apendString.ToString() + "|R||||||A||||S^|^^^^||1|6||||||O|||||\r");
        hl7Msg.Append("L|1|N\r");

        sendData = hl7Msg.ToString();
        DataLog dlOrder = new DataLog();
        dlOrder.strPrefix = "Order";
        dlOrder.GeneralLog(sendData);
        // ENQ goes out only if the line is still idle. Otherwise sendData is filled but no
        // transfer starts until a later tick rebuilds it.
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
    /// <summary>
    /// Accepts connections for as long as the thread runs. Each new client replaces the client
    /// field, so sendAck and sendMsg write to the most recent connection.
    /// </summary>
    private void ListenForClients()
    {
        tcpListener.Start();
        while (true)
        {
            client = tcpListener.AcceptTcpClient();
            // A transfer left running on the previous connection is over; the next tick starts
            // the order again on this one.
            isTransfer = false;
            sendData = "";
            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            clientThread.Start(client);
            clientStream = client.GetStream();
        }
    }
    /// <summary>
    /// Reads from one connection until a read fails or returns zero bytes, which marks a closed
    /// peer. Each chunk drives the outbound transfer and the inbound collection.
    /// </summary>
    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        clientStream = tcpClient.GetStream();

        byte[] message = new byte[tcpClient.ReceiveBufferSize];
        int bytesRead;
        while (true)
        {
            bytesRead = 0;
            try
            {
                bytesRead = clientStream.Read(message, 0, message.Length);
            }
            catch
            {
                return;
            }

            if (bytesRead == 0)
            {
                return;
            }
            try
            {
                Debug.WriteLine(encoder.GetString(message, 0, bytesRead));
                // The whole buffer is converted and then cut at the first "00". Example: a single
                // ACK in a zero-filled buffer gives "06 00 00 …", which is cut to "06".
                string messageString = Util.ByteArrayToHexString(message);
                Int32 endof = messageString.IndexOf("00");
                if (endof == -1)
                {
                    endof = messageString.Length;
                }
                messageString = messageString.Substring(0, endof).Trim();
                rec_msg = messageString;
                message = new byte[4096];
                GlobalData.DisplayData(messageString);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(messageString));
                // The same ACK-driven framing as the serial classes. The final ACK, with nothing
                // left to send, closes the batch.
                if (isTransfer)
                {
                    if (rec_msg == "06")
                    {
                        if (sendData.Length == 0)
                        {
                            GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                            byte[] data = Util.HexStringToByteArray("04");
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                            sendMsg(Convert.ToChar(4).ToString());
                            isTransfer = false;
                            // The batch is marked sent in the database and dtList is emptied, so
                            // the next tick fetches the next batch.
                            Util_local.exeQuery("update mac_batch_list set isSent=1,dtSent=now() where machine_id='" + MySqlHelper.EscapeString(dtList.Rows[0]["machine_Id"].ToString()) + "' and macno='" + MySqlHelper.EscapeString(dtList.Rows[0]["macno"].ToString()) + "' ");
                            dtList = new DataTable();
                            LastMsg = "";
                        }
                        else if (sendData.Length > 240)
                        {
                            // Frames carry at most 240 characters. Longer text goes out in ETB
                            // frames numbered 1…7, then 0.
                            string frame = Prefix + sendData.Substring(0, 240);
                            Prefix += 1;
                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }
                            sendData = sendData.Substring(240);
                            frame = Convert.ToChar(2).ToString() + frame + Convert.ToChar(23).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + frame + Convert.ToChar(23).ToString()) + "\r\n";
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + frame);
                            GlobalData.DisplayDataReading(frame);
                            sendMsg(frame);
                        }
                        else
                        {
                            // The final frame ends with ETX; emptying sendData makes the next ACK
                            // send EOT.
                            string frame = Prefix + sendData;
                            Prefix += 1;
                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }
                            frame = Convert.ToChar(2).ToString() + frame + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + frame + Convert.ToChar(3).ToString()) + "\r\n";
                            GlobalData.DisplayDataReading(frame);
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + frame);
                            byte[] data = System.Text.Encoding.ASCII.GetBytes(frame);
                            sendMsg(frame);
                            sendData = "";
                        }
                    }
                    else
                    {
                        // Any reply other than a lone ACK aborts with EOT. dtList is left in
                        // place, so the batch is retried.
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        sendMsg(Convert.ToChar(4).ToString());
                        isTransfer = false;
                        sendData = "";
                        Prefix = 1;
                        LastMsg = "";
                    }
                }
                // An ACK is recorded as an empty LastMsg, which the timer treats the same as EOT:
                // the line is idle.
                LastMsg = rec_msg;
                if (LastMsg == "06")
                {
                    LastMsg = "";
                }
                // ENQ and chunks ending in LF (the end of a frame) are acknowledged.
                if (messageString.StartsWith("05") || messageString.EndsWith("0A"))
                {
                    dl.strPrefix = "log";
                    sendAck();
                }
                msg = msg + " " + messageString;
                msg = msg.Trim();
                if (!msg.StartsWith("05"))
                {
                    msg = "";
                }
                // A complete ENQ…EOT message is parsed, and collection starts again.
                if (msg.StartsWith("05") && msg.EndsWith("04"))
                {
                    dl.strPrefix = "hEX";
                    Insert(msg);
                    msg = "";
                }
            }
            catch (Exception ex)
            {
                DataLog dlRAW = new DataLog();
                dlRAW.GeneralLog(ex.Message);
            }
        }
    }
    /// <summary>
    /// Writes one ACK to the most recently accepted client.
    /// </summary>
    private void sendAck()
    {
        GlobalData.DisplayData("Host: ACK");
        byte[] data = encoder.GetBytes(Convert.ToChar(6).ToString());
        client.GetStream().Write(data, 0, data.Length);
    }
    /// <summary>
    /// Writes the ASCII bytes of the text to the current client and flushes.
    /// </summary>
    private void sendMsg(string _msg)
    {
        byte[] data = encoder.GetBytes(_msg);
        client.GetStream().Write(data, 0, data.Length);
        client.GetStream().Flush();
    }
    /// <summary>
    /// Parses a complete hex message as the serial classes do. Records are matched with Contains,
    /// and the last record is skipped. A bad record is passed over by the inner try.
    /// </summary>
    public void Insert(string Data)
    {
        msg = "";
        try
        {
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            String[] split = Regex.Split(Data, "\r\n");
            Data = "";
            for (int loop = 0; loop < split.Length - 1; loop++)
            {
                Data += split[loop].Substring(2, split[loop].Length - 5);
            }
            split = Data.Split('\r');
            string LabNo = "";
            // The machine name is read from settings again on each call.
            Machine = Util.getApp("Machine");
            Mac_Observation objMac = new Mac_Observation();
            for (int i = 0; i < split.Length - 1; i++)
            {
                try
                {
                     if (split[i].Contains("O|"))
                    {
                        LabNo = split[i].Split('|')[2].Trim();
                    }
                    else
                    {
                        if (split[i].Contains("R|"))
                        {
                            string AssayNo = split[i].Split('|')[2].Split('^')[3].Trim();
                            // The reading is used untrimmed. Rows with no preceding LabNo, or with
                            // a reading of "----", are not stored.
                            String Reading = split[i].Split('|')[3];
                            objMac.LabNo = LabNo;
                            objMac.Param = Machine + "_" + AssayNo;
                            objMac.Machine = Machine;
                            objMac.Reading = Reading;
                            if (LabNo != "")
                            {
                                if (objMac.Reading!="----")
                                {
                                    objMac.AddRecord();
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog dlRAW = new DataLog();
            dlRAW.GeneralLog(ex.Message);
        }
    }
    /// <summary>
    /// Stops accepting connections by aborting the listener thread and stopping the listener. The
    /// client threads and the timer are left running.
    /// </summary>
    public void closeCon()
    {
        listenThread.Abort();
        tcpListener.Stop();
    }
    //BiDirectional
    DataLog dlMsgLog = new DataLog();
    /// <summary>
    /// Last chunk received; empty or "04" counts as idle for starting a new order.
    /// </summary>
    String LastMsg = "";
    private bool isTransfer = false;
    /// <summary>
    /// Order text still to be framed for the current batch.
    /// </summary>
    String sendData = "";
    int Prefix = 1;
    System.Timers.Timer timer1 = new System.Timers.Timer();
}
