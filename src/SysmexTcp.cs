/*
 * Runs a TCP server for an instrument that exchanges records framed with the ENQ, STX, ETX, ETB,
 * EOT and ACK control bytes. load starts a listener thread, and ListenForClients hands each
 * accepted connection to its own thread running HandleClientComm. That method reads chunks as hex
 * text, acknowledges ENQ, frame ends and EOT, and gathers one transmission from ENQ to EOT in the
 * thread-static msg before passing it to Insert. Insert strips the framing and stores results
 * through Mac_Observation; for a query record it calls SendMachineParam, which builds an order,
 * sets the thread-static transfer state and sends ENQ. Later ACKs on the same connection make
 * HandleClientComm send that order frame by frame, ending with EOT.
 */
using DataServer;
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Data;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using System.Text.RegularExpressions;
using System.IO.Ports;
public class SysmexTcp
{
    /// <summary>
    /// General log whose prefix is changed at several points; this one instance is shared by all
    /// client threads.
    /// </summary>
    DataLog dl = new DataLog();
    DataLog dlMsgLog = new DataLog();
    // The message buffer, stream and order transfer state are kept per client thread, so each
    // connection gets its own replies.
    [ThreadStatic]
    private static string msg;
    /// <summary>
    /// Instance field shared by all connections; reread from configuration on every Insert.
    /// </summary>
    string Machine = "";
    [ThreadStatic]
    private static string Pos;
    [ThreadStatic]
    private static bool isTransfer;
    /// <summary>
    /// Order records for this connection. CRLF ends each record except the last, which ends in CR
    /// alone.
    /// </summary>
    [ThreadStatic]
    private static string sendData;
    /// <summary>
    /// Frame number of the next outgoing frame, 1 to 7 then 0; it is 0 on a new thread until
    /// SendMachineParam sets it to 1.
    /// </summary>
    [ThreadStatic]
    private static int Prefix;
    string _RequestCode = "";
    [ThreadStatic]
    private static int strIndex;
    [ThreadStatic]
    private static string rec_msg;
    TcpListener tcpListener;
    Thread listenThread;
    /// <summary>
    /// Created anew for each received chunk; SendMsg and SendAck use it to turn replies into bytes.
    /// </summary>
    ASCIIEncoding encoder;
    [ThreadStatic]
    private static NetworkStream clientStream;
    public void load()
    {
        try
        {
            Machine = Util.getApp("Machine");

            dlMsgLog.strPrefix = "Trace";
            // Listens on every local address; the port number comes from configuration, and
            // accepting starts only in ListenForClients.
            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(this.ListenForClients));
            listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now.ToString());
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
            // Logged first, then rethrown so that the caller of load sees the failure.
            throw ex;
        }

    }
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
            // Each client gets its own thread, which ends only when its read fails or returns
            // zero.
            clientThread.Start(client);

        }

    }

    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        // Kept thread-static so that Insert and SendMachineParam, running on this thread, write to
        // this connection.
        clientStream = tcpClient.GetStream();

        byte[] message = new byte[4096];

        while (true)
        {
            int bytesRead = 0;

            try
            {
                //blocks until a client sends a message 
                bytesRead = clientStream.Read(message, 0, 4096);

            }
            catch
            {
                //a socket error has occured 
                return;
            }

            if (bytesRead == 0)
            {
                //the client has disconnected from the server 
                return;
            }
            try
            {
                //message has successfully been received 
                encoder = new ASCIIEncoding();
                Debug.WriteLine(encoder.GetString(message, 0, bytesRead));
                // The whole 4096-byte buffer is converted, and cutting at the first 00 pair drops
                // the zero bytes that follow the data.
                string DataText = Util.ByteArrayToHexString(message);
                int index = DataText.IndexOf("00");
                if (index == -1)
                    index = DataText.Length;
                DataText = DataText.Substring(0, index).Trim();
                // A fresh, zero-filled buffer for each read keeps bytes left from a longer earlier
                // read from passing the 00 cut as data.
                message = new byte[4096];

                GlobalData.DisplayData(DataText);

                rec_msg = DataText;
                dlMsgLog.GeneralLog("xn1000:".PadLeft(15, ' ') + Util.HexString2Ascii(rec_msg));
                if (isTransfer)
                {
                    // Only a chunk that is exactly one ACK advances the transfer.
                    if ((rec_msg) == "06")
                    {
                        // The last record ends in CR, not LF, so the split has no empty tail and
                        // every element is a frame. With H, P, O and L (no order) there are 4
                        // elements, and the fifth ACK, at strIndex 4, sends EOT.
                        if (sendData.Split('\n').Length == strIndex)
                        {
                            Prefix = 1;
                            strIndex = 0;
                            SendMsg(clientStream, Convert.ToChar(0x04).ToString());
                            isTransfer = false;
                            sendData = "";
                        }
                        else
                        {
                            // The frame number is taken here, before Prefix is advanced below.
                            string sendMessage2 = Prefix + sendData.Split('\n')[strIndex] + "";
                            // An element holding ETB is the first 240 characters of a long order
                            // record and already ends in ETB, so no ETX is added and the checksum
                            // input runs from STX through ETB.
                            if (sendMessage2.Contains(Convert.ToChar(0x17).ToString()))
                            {
                                Prefix++;
                                if (Prefix > 7)
                                    Prefix = 0;
                                strIndex++;
                                sendMessage2 = Convert.ToChar(2).ToString() + sendMessage2 + Util.computeCheckSum(Convert.ToChar(2).ToString() + sendMessage2) + "\r\n";
                                SendMsg(clientStream, sendMessage2);
                            }
                            else
                            {
                                Prefix++;
                                if (Prefix > 7)
                                    Prefix = 0;
                                strIndex++;
                                // A normal frame is STX, number, record, ETX, the checksum of STX
                                // through ETX, then CRLF.
                                sendMessage2 = Convert.ToChar(2).ToString() + sendMessage2 + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + sendMessage2 + Convert.ToChar(3).ToString()) + "\r\n";
                                SendMsg(clientStream, sendMessage2);
                            }
                        }
                    }
                    else
                    {
                        // Any other reply during a transfer ends it with EOT and drops the
                        // remaining records; the same chunk is still handled as incoming data
                        // below.
                        SendMsg(clientStream, Convert.ToChar(0x04).ToString());
                        isTransfer = false;
                        sendData = "";
                        Prefix = 1;
                        strIndex = 0;
                    }
                }
                // Acknowledges a chunk that starts with ENQ, ends a frame with LF or ends with
                // EOT; a partial frame gets no reply until its end arrives.
                if ((DataText.StartsWith("05") || DataText.EndsWith("0A")) || DataText.EndsWith("04"))
                {
                    dl.strPrefix = "log";
                    SendAck(clientStream);
                }
                // On a new thread msg starts as null; concatenation treats it as empty, so after
                // Trim only DataText remains.
                msg = msg + " " + DataText;
                msg = msg.Trim();
                // Data outside a transmission opened by ENQ is discarded.
                if (!msg.StartsWith("05"))
                {
                    msg = "";
                }
                if (msg.StartsWith("05") && msg.EndsWith("04"))
                {
                    GlobalData.DisplayData(Util.HexString2Ascii(msg));
                    dl.strPrefix = "Hex";
                    Insert(msg);
                    msg = "";
                }



            }
            catch (Exception ex)
            {
                // Processing errors are logged, and the loop goes on reading this connection.
                DataLog dl = new DataLog();
                dl.GeneralLog(ex.Message);
            }

        }
    }
    private void SendMsg(NetworkStream clientStream, string msg)
    {
        GlobalData.DisplayDataReading(msg);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + msg);
        // Uses the encoder created in HandleClientComm before any reply is sent.
        byte[] buffer = encoder.GetBytes(msg);
        clientStream.Write(buffer, 0, buffer.Length);
    }
    private void SendAck(NetworkStream clientStream)
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Convert.ToChar(0x06).ToString());
        byte[] buffer = encoder.GetBytes(Convert.ToChar(0x06).ToString());
        clientStream.Write(buffer, 0, buffer.Length);
    }
    public void Insert(string Data)
    {
        msg = "";
        try
        {
            Data = Util.HexString2Ascii(Data);
            // Frames end in CRLF; the loop bound skips the part after the last CRLF, which holds
            // the EOT.
            string[] strData = Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < strData.Length - 1; i++)
            {
                // Each frame loses 2 leading characters (STX and frame number) and 3 trailing ones
                // (ETX or ETB plus two checksum characters). For example, "\x021R|1|...\r\x03A5"
                // keeps "R|1|...\r". Concatenating the pieces rejoins records split across ETB
                // frames.
                Data += strData[i].Substring(2, strData[i].Length - 5);
            }
            // Records end in CR; the element after the last CR is skipped.
            strData = Data.Split(new char[] { '\r' });
            string LabNo = "";
            Machine = Util.getApp("Machine");
            Mac_Observation objLst = new Mac_Observation();

            for (int i = 0; i < strData.Length - 1; i++)
            {
                try
                {
                    if (strData[i].StartsWith("O|"))
                    {
                        // Order record: component 2 of field 3 is the lab number for the results
                        // that follow it.
                        LabNo = strData[i].Split('|')[3].Split('^')[2].Trim();
                    }
                    else if (strData[i].StartsWith("R|"))
                    {
                        string Param = strData[i].Split('|')[2].Split('^')[4].Trim();
                        string Reading = strData[i].Split('|')[3].Trim();

                        
                        objLst.LabNo = LabNo;
                        objLst.Param = Machine + "_" + Param;
                        objLst.Machine = Machine;
                        objLst.Reading = Reading.Trim();
                        // Results shown as ---- are not stored, nor are parameter names of 15 or
                        // more characters or readings of 10 or more.
                        if (objLst.Reading != "----" && Param.Length < 15 && Reading.Length < 10)
                        {
                            objLst.AddRecord();
                        }
                    }
                    else if (strData[i].StartsWith("Q|"))
                    {
                        // Query record: component 2 of field 2 is the lab number, and the whole of
                        // field 2 is echoed back as field 2 of the order record.
                        LabNo = strData[i].Split('|')[2].Split('^')[2].Trim();
                        Pos = strData[i].Split('|')[2].Trim();
                        SendMachineParam(LabNo);
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // A failing record is logged and the loop continues; this also catches
                    // failures inside SendMachineParam.
                    DataLog dl = new DataLog();
                    dl.strPrefix = "errorinsert";
                    dl.GeneralLog(ex.ToString());
                }

            }
            if (objLst.dtRecord.Rows.Count > 0)
            {
                objLst.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog dl = new DataLog();
            dl.GeneralLog(ex.Message);
        }
    }
    public void SendMachineParam(string RequestCode)
    {
        _RequestCode = RequestCode;
        // Fetches the orders for this machine and lab number; the request code is escaped with
        // MySqlHelper before it goes into the CALL text.
        DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + MySqlHelper.EscapeString(RequestCode ?? "") + "','') ");
        StringBuilder sb = new StringBuilder();
        StringBuilder sb1 = new StringBuilder();
        StringBuilder sb2;
        string pname = "";
        string pid = "";
        string Age = "";
        string sex = "M";
        for (int i = 0; i < dt.Rows.Count; i++)
        {
            if (!(dt.Rows.Count - 1 == i))
            {
                // Tests are joined by a backslash with none after the last, for example
                // ^^^^12\^^^^34.
                sb1.Append("^^^^" + dt.Rows[i]["AssayNo"].ToString() + @"\");
            }
            else
            {
                sb1.Append("^^^^" + dt.Rows[i]["AssayNo"].ToString());
            }
            pid = dt.Rows[i]["PatientID"].ToString();
            pname = dt.Rows[i]["Pname"].ToString().Trim();
            Age = dt.Rows[i]["Age"].ToString().Trim();
            // Keeps the first letter, so Female gives F. PadRight(1) keeps an empty value from
            // throwing, and Trim then leaves it empty.
            sex = dt.Rows[i]["Gender"].ToString().Trim().PadRight(1).Substring(0,1).Trim();
            if (pname.Length > 20)
            {
                // The patient name is limited to 20 characters.
                pname = pname.Substring(0, 20).Trim();
            }
        }
        // No rows means no tests, so the reply carries an O record with no tests.
        if (string.IsNullOrEmpty(sb1.ToString()))
        {
            sb = new StringBuilder();
            sb.Append("H|\\^&|||||||||||E1394-97" + "\r\n");
            sb.Append("P|1" + "\r\n");
            sb.Append("O|1|" + Pos + "||||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||||||||||||||||||Q" + "\r\n");
            // Ending the last record in CR alone keeps HandleClientComm's '\n' split from
            // producing an empty frame.
            sb.Append("L|1|N" + "\r");
        }
        else
        {
            sb2 = new StringBuilder();
            sb.Append("H|\\^&|||||||||||E1394-97" + "\r\n");
            sb.Append("P|1|||" + pid + "|^" + pname + "^||" + Age + "|"+ sex +"|||||^||||||||||||^^^EAST" + "\r\n");
            sb.Append("C|1||" + "\r\n");
            sb2.Append("O|1|" + Pos + "||" + sb1.ToString() + "||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||||N||||||||||||||Q" + "\r\n");

            // An order record longer than 240 characters is sent as two frames: the first 240
            // characters with ETB and LF added, then the rest. A 300-character record gives a
            // 240-character frame and a frame with the remaining 60.
            if (sb2.Length > 240)
            {
                string asq = sb2.ToString();
                sb.Append(asq.Substring(0, 240) + Convert.ToChar(0x17).ToString() + '\n');
                asq = sb2.ToString().Substring(240);
                sb.Append(asq);
            }
            else
            {
                sb.Append(sb2.ToString());
            }
            sb.Append("C|1||" + "\r\n");
            sb.Append("L|1|N" + "\r");
        }
        sendData = sb.ToString();
        DataLog dl = new DataLog();
        dl.strPrefix = "ORDER";
        dl.GeneralLog(sendData);
        Prefix = 1;
        isTransfer = true;
        // ENQ opens the transfer; HandleClientComm sends the frames as ACKs arrive on this
        // connection.
        SendMsg(clientStream, Convert.ToChar(0x05).ToString());
    }
    public void closeCon()
    {
        // Stops the accept-loop thread and the listener; client threads are not touched here.
        listenThread.Abort();
        tcpListener.Stop();
    }
}
