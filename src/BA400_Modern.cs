/*
 * Runs a TCP server that exchanges ASTM-style messages with analysers, one thread per client.
 * Received bytes are turned into hex, cut at the first 00, logged and acknowledged. A buffer
 * beginning with 05 is gathered until it holds 04 and is then passed to Insert. Insert decodes the
 * records and saves R| results under the latest O| lab number, or hands a Q| query to sendOrder.
 * sendOrder puts the order text in sb and sends ENQ. The client's next 06 sends that text as one
 * STX…ETX frame with checksum, and the 06 after that triggers EOT.
 */
using DataServer;
using System;


using System.Net;

using System.Net.Sockets;

using System.Threading;

using System.Text;

public class BA400_Modern
{
    private TcpListener tcpListener;
     private Thread listenThread;

    
    private ASCIIEncoding encoder;
    DataLog dlc = new DataLog();
    /// <summary>
    /// True between sending the order frame and the 06 that answers it, tracked separately for each
    /// client thread.
    /// </summary>
    [ThreadStatic]
    private static bool isTransfer;

    bool ixHost = false;
    int startIndex = 0;
    [ThreadStatic]
    private static StringBuilder sb;
    DataLog dl = new DataLog();

    public const byte ENQ = 0x05;
    public const byte ACK = 6;
    public const byte NAK = 0x15;
    public const byte EOT = 0x04;
    public const byte ETX = 3;
    public const byte ETB = 0x17;
    public const byte STX = 2;
    [ThreadStatic]
    private static string msg;
    int iNdex = -1;
    /// <summary>
    /// The stream, buffers and transfer flag are kept per client thread, so each connection gets
    /// its own replies.
    /// </summary>
    [ThreadStatic]
    private static NetworkStream clientStream;
    string Machine = "";

    String ReqCode = "";

    public BA400_Modern()
    {
        try
        {
            Machine = Util.getApp("Machine");

            // Listens on PortNo from settings on all interfaces and starts the accept thread; any
            // failure here is logged and rethrown to the caller.
            this.tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            this.tcpListener.Start();
            this.listenThread = new Thread(new ThreadStart(ListenForClients));
            this.listenThread.Start();
            dl.GeneralLog("ASTM Server(Port No."+Util.GetInt(Util.getApp("PortNo"))+") : " + DateTime.Now.ToString());
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
            throw ex;
        }
        

    }

    private void ListenForClients()
    {

        // Loops for the listener's lifetime and starts one thread per accepted client, so a slow
        // client does not hold up the others.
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

    private void HandleClientComm(object client)
    {

        TcpClient tcpClient = (TcpClient)client;
        // Assigning the ThreadStatic fields here gives this client thread its own stream and order
        // buffer, which sendOrder and the checks below then use.
        clientStream = tcpClient.GetStream();
        sb = new StringBuilder();

        byte[] message = new byte[2096];

        while (true)
        {

            int bytesRead = 0;
            try
            {
                //blocks until a client sends a message
                bytesRead = clientStream.Read(message, 0, 2096);
            }
            catch (Exception ex)
            {
                DataLog dlc = new DataLog();
                dlc.GeneralLog(ex.InnerException.ToString());
                //a socket error has occured
                return;
            }

            // A read of 0 bytes means the client closed the connection, which ends this thread
            // just as a read error does.
            if (bytesRead == 0)
            {
                //the client has disconnected from the server
                return;

            }

            try
            {
                //message has successfully been received
                encoder = new ASCIIEncoding();
                System.Diagnostics.Debug.WriteLine(encoder.GetString(message, 0, bytesRead));
                // The whole 2096-byte array is converted, so the hex is cut at the first 00 to
                // drop the zero-filled tail.
                string rmsg = Util.ByteArrayToHexString(message);



                // A fresh array for each read stops old bytes from appearing after a shorter read.
                message = new byte[2096];
                bytesRead = 0;
                int a = rmsg.IndexOf("00");
                if (a == -1)
                {
                    a = rmsg.Length;

                }
                rmsg = rmsg.Substring(0, a).Trim();
                dlc.strPrefix = "acc";
                dlc.GeneralLog("Received : " + Util.HexString2Ascii(rmsg) + "\n---------------------------------------\n");
                GlobalData.DisplayData(rmsg);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(rmsg));



                // Once the order frame has gone out, the client's 06 ends the exchange with EOT;
                // rmsg is cleared so that the same 06 does not also trigger the send below.
                if (isTransfer == true && rmsg.Contains("06"))
                {
                    sendEot(clientStream);
                    isTransfer = false;
                    rmsg = "";

                }
                // A pending order is sent on the 06 that answers ENQ, as STX, the text, ETX, a
                // two-digit checksum and CR LF; isTransfer is then set so that the next 06 brings
                // EOT.
                if (sb.ToString() != "" && rmsg.Contains("06") && ixHost == false)
                {
                    rmsg = "";

                    rmsg = "";
                    String hdr = sb.ToString();
                    hdr = Convert.ToChar((char)STX).ToString() + "" + hdr + "" + Convert.ToChar((char)ETX).ToString() + "" + Util.computeCheckSum(Convert.ToChar((char)STX).ToString() + hdr + Convert.ToChar((char)ETX).ToString()) + "\r\n";
                    GlobalData.DisplayData("Sending:" + hdr);
                    
                    startIndex = startIndex + 1;
                    byte[] buffer1 = encoder.GetBytes(hdr);
                    
                    try{
                        clientStream.Write(buffer1, 0, buffer1.Length);
                        clientStream.Flush();
                        dlc.strPrefix = "acc";
                        dlc.GeneralLog("Send : " + hdr + "\n---------------------------------------\n");

                        isTransfer = true;
                    }finally{
                        clientStream.Flush();
                    }


                }


                // Every non-empty read that the order handshake did not consume is acknowledged
                // with 06.
                if (!string.IsNullOrEmpty(rmsg))
                {
                    sendAck(clientStream);
                }



                msg = msg + " " + rmsg;
                msg = msg.Trim();


                // Only buffers starting with ENQ are kept; anything else resets the buffer.
                if (!msg.StartsWith("05"))
                    msg = "";


                if (msg.StartsWith("05") && msg.Contains("04"))
                {
                    // Marking 04 with a carriage return, then removing 05 and 04, leaves the
                    // frames before the first 04 in sArray[0], which is what Insert receives.
                    msg = msg.Replace("04", "04\r");
                    msg = msg.Replace("05", "").Replace("04", "");


                    string[] sArray = msg.Split('\r');
                    if (!string.IsNullOrEmpty(sArray[0]))
                    {
                        DataLog dlcd = new DataLog();
                        dlcd.strPrefix = "Insert";
                        dlcd.GeneralLog(sArray[0]);
                        Insert(sArray[0]);
                        sArray[0] = null;
                        rmsg = "";
                        msg = "";
                    }
                }
                if (msg.StartsWith("02") && msg.Contains("0A"))
                {
                    msg = msg.Replace("04", "04\r");
                    msg = msg.Replace("05", "").Replace("04", "");


                    string[] sArray = msg.Split('\r');
                    if (!string.IsNullOrEmpty(sArray[0]))
                    {
                        DataLog dlcd = new DataLog();
                        dlcd.strPrefix = "Insert_Next";
                        dlcd.GeneralLog(sArray[0]);
                        Insert(sArray[0]);
                        sArray[0] = null;
                        rmsg = "";
                        msg = "";
                    }
                }
            }
            catch (Exception ex)
            {
                DataLog dlc = new DataLog();
                dlc.GeneralLog(ex.Message.ToString());
            }



        }
    }


    private void sendEot(NetworkStream clientStream)
    {
        byte[] buffer1 = encoder.GetBytes(Convert.ToChar((char)EOT).ToString());
        
        clientStream.Write(buffer1, 0, buffer1.Length);
        dlc.strPrefix = "acc";
        dlc.GeneralLog("Send : EOT\n-----------------\n");
    }
    private void sendENQ(NetworkStream clientStream)
    {
        byte[] buffer1 = encoder.GetBytes(Convert.ToChar((char)ENQ).ToString());
        clientStream.Write(buffer1, 0, buffer1.Length);
        

        dlc.strPrefix = "acc";
        dlc.GeneralLog("Send : ENQ\n------caldanex-----------\n");
    }
    private void sendAck(NetworkStream clientStream)
    {
        byte[] buffer1 = encoder.GetBytes(Convert.ToChar((char)ACK).ToString());
        clientStream.Write(buffer1, 0, buffer1.Length);
        dlc.strPrefix = "acc";
        dlc.GeneralLog("Send : ACK\n=------------------\n");
    }




    /// <summary>
    /// Decodes the hex to text and walks the records split on carriage return, skipping the piece
    /// after the final one. Errors in a single record are logged and the loop continues.
    /// </summary>
    public void Insert(string Data)
    {

        dl.strPrefix="INNER";
        dl.GeneralLog("LINE-" + Data);

        Mac_Observation Observe = new Mac_Observation();
        Machine = Util.getApp("Machine");
     
        try{
            if (!string.IsNullOrEmpty(Data.Trim()))
            {
                
                msg = "";
                Data = Util.HexString2Ascii(Data);
                string[] dArray=Data.Split('\r');
                string LabNo = "";

                for (int x = 0; x < dArray.Length - 1; x++)
                {

                    try
                    {
                        if (dArray[x].StartsWith("O|"))
                        {
                            LabNo = dArray[x].Split('|')[2].Trim();
                        }
                        else if (dArray[x].StartsWith("Q|"))
                        {
                            sendOrder(dArray[x].Split('|')[2].Trim());
                            // A query record hands off to sendOrder and ends the loop, so records
                            // after it are not read.
                            break;
                        }
                        else if (dArray[x].StartsWith("R|"))
                        {
                            // A result that comes before any O record ends the loop without being
                            // stored.
                            if (string.IsNullOrEmpty(LabNo))
                                break;
                            string suffix = "";

                            String param = dArray[x].Split('|')[2].Split('^')[3].Trim();
                            var result = dArray[x].Split('|')[3];


                            Observe.LabNo = LabNo;
                            Observe.Param = Machine+"_" + param;
                            Observe.Machine = Machine;
                            // Readings are rounded to 2 decimals; for example, 5.678 becomes 5.68.
                            Observe.Reading = Util.GetString( Math.Round(Util.GetDecimal(result),2));
                            Observe.Suffix =suffix;
                            Observe.AddRecord();

                        }

                    }
                    catch (Exception ex)
                    {
                        DataLog dlc = new DataLog();
                        dlc.strPrefix = "Error1";
                        dlc.GeneralLog(ex.Message);
                    }

                }


                if (Observe.dtRecord.Rows.Count > 0)
                {
                    Observe.Insert();
                }
                
            }


        }
        catch (Exception ex)
        {
            DataLog dlc = new DataLog();
            dlc.strPrefix = "Error2";
            dlc.GeneralLog(ex.Message);
        }


    }
    private void sendOrder(String LabNo)
    {

        // The query field may list several lab numbers separated by backslashes; each one gets its
        // own P record and its own orders.
        LabNo = LabNo.Replace(@"\", "\r");

        string[] sArray = LabNo.Split('\r');
        sb = new StringBuilder();
        bool flg = false;
        StringBuilder sbBody = new StringBuilder();
        int nextFrame = 0;
        int sNo = 0;

        sbBody.Append("1H|\\^&|69F2746D24014F21AD7139756F64CAD8||Modulab|||||BA400||P|LIS2A|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r");
        for (int i = 0; i <= sArray.Length - 1; i++)
        {

            nextFrame = i + 1;
            LabNo = sArray[i];

            string act;
            // Characters after the eighth form the act value, which is passed to the lookup and
            // appended back to the lab number; for example, 123456789A gives 12345678 and 9A.
            if (LabNo.Length > 7)
            {
                act = LabNo.Substring(8);

                LabNo = LabNo.Substring(0, 8);
            }
            else
            {
                act = "";
            }


            sbBody.Append("P|" + nextFrame + "||" + LabNo + act + "||^|||M" + "\r");

            System.Data.DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + SqlEscape(Util.getApp("Machine")) + "','" + SqlEscape(LabNo) + "','" + SqlEscape(act) + "') ");
            sb = new StringBuilder();
            if (dt.Rows.Count != 0)
            {

                for (int j = 0; j <= dt.Rows.Count - 1; j++)
                {

                    int frameId = j + 1;
                    sNo = sNo + 1;
                    flg = true;

                    // Builds one O record per assay row, numbered from 1 within each patient, with
                    // the assay code after ^^^.
                    string[] strArray = new string[] { "O|" + frameId.ToString() + "|", LabNo, act, "||^^^", dt.Rows[j]["AssayNo"].ToString(), "|R|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|", DateTime.Now.ToString("yyyyMMddHHmmss"), "||||A||||SER||||||||||O\r" };
                    sbBody.Append(string.Concat(strArray));

                }
            }
            else
            {
                // With no assays found, a single O record without a test code is added instead.
                sbBody.Append("O|1|" + LabNo + act + "|||R||||||||||||||||||||Y\\Q\r");
            }
            sb = new StringBuilder();


        }
        // The terminator ends in N when any lab number had assays, and in F otherwise.
        if (flg == true)
        {
            sbBody.Append("L|1|N" + "\r");
        }
        else
        {
            sbBody.Append("L|1|F" + "\r");
        }
        // The handler reads only sb when the client's 06 arrives, so the order text must be in sb
        // before ENQ is written.
        sb.Append(sbBody.ToString());
        DataLog orderLog = new DataLog();
        orderLog.strPrefix = "INSERTorder";
        orderLog.GeneralLog(sbBody.ToString());

        byte[] buffer = Util.HexStringToByteArray("05");

         byte[] buffer1 = encoder.GetBytes(Convert.ToChar((char)ENQ).ToString());
        clientStream.Write(buffer1, 0, buffer1.Length);

        dlc.strPrefix = "acc";
        dlc.GeneralLog("Send : ENQ\n");
        
    }
    /// <summary>
    /// Sums character codes after the last STX up to and including the first ETX or ETB, adds 3,
    /// and returns the low byte as two upper-case hex digits. For example, STX A ETX gives 65 + 3 +
    /// 3 = 71, which is hex 47; an empty frame gives 03.
    /// </summary>
    public string computeCheckSum(string frame)
    {
        string cs = "00";
        int iCheckSum = 0;
        bool ch_flag = false;
        for (int i = 0; i < frame.Length; i++)
        {
            int ch = Convert.ToInt32(frame[i]);
            switch (ch)
            {
                case STX: { iCheckSum = 0; } break;
                case ETX: { iCheckSum = iCheckSum + ch; ch_flag = true; } break;
                default:
                    {
                        if (ch == ETB)
                        {
                            iCheckSum = iCheckSum + ch;
                            ch_flag = true;
                        }
                        else
                            iCheckSum = iCheckSum + ch;
                    }
                    break;
            }
            if (ch_flag) break;
        }
        iCheckSum = iCheckSum + 3;
        if (iCheckSum > 0)
            cs = (Convert.ToString(iCheckSum % 256, 16)).ToUpper();
        return cs.Length == 1 ? "0" + cs : cs;
    }
    /// <summary>
    /// Stops the accept thread and the listener; client threads that are already running are not
    /// stopped here.
    /// </summary>
    public void closeCon()
    {

        listenThread.Abort();
        tcpListener.Stop();

    }

    /// <summary>
    /// Escapes text for the MySQL string literals in sendOrder; null becomes an empty string.
    /// </summary>
    private static string SqlEscape(string value)
    {
        return value == null ? "" : MySql.Data.MySqlClient.MySqlHelper.EscapeString(value);
    }
}
