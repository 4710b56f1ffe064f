/*
 * Runs the host side of an ASTM-style exchange with analyzers that connect over TCP. load starts a
 * listener thread, and HandleClientComm serves each accepted client on its own thread. It reads
 * blocks as hex text, acknowledges blocks starting with ENQ or ending in LF, and hands each
 * ENQ-to-EOT session to Insert. Insert stores R records as Mac_Observation rows and answers a Q
 * record through SendMachineParam, which queues an order in sendData and sends ENQ. Later ACKs
 * from the same client send that order in frames of up to 1024 characters, then EOT.
 */
using DataServer;
using System;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Data;
using System.Diagnostics;
using MySql.Data.MySqlClient;

public class EM200_Network
{
    DataLog dlll = new DataLog();
    DataLog dl = new DataLog();

    private TcpListener tcpListener;
    private Thread listenThread;
    private ASCIIEncoding encoder;

    /// <summary>
    /// ThreadStatic fields start null or zero on each new thread; concatenation treats a null msg
    /// as empty.
    /// </summary>
    [ThreadStatic]
    private static string msg;
    string Machine = "";
    /// <summary>
    /// Every accepted client overwrites tcpClient, so closeCon closes the most recent connection.
    /// clientStream, like the message buffer and the order transfer state, is kept per client
    /// thread, so replies go to the connection that sent.
    /// </summary>
    private TcpClient tcpClient;
    [ThreadStatic]
    private static NetworkStream clientStream;
    [ThreadStatic]
    private static bool isTransfer;
    string _RequestCode = "";
    [ThreadStatic]
    private static string sendData;
    /// <summary>
    /// Frame number for the next frame; it is set to 1 for each order and cycles 1 to 7, then 0.
    /// </summary>
    [ThreadStatic]
    private static int Prefix;
    /// <summary>
    /// Last block received, compared with "06" to spot an ACK during a transfer.
    /// </summary>
    [ThreadStatic]
    private static string rec_msg;
    DataTable dtList = new DataTable();

    public void load()
    {
        try
        {
            Machine = Util.getApp("Machine");
            dlll.strPrefix = "Trace";
            // The port number comes from the PortNo setting; listening runs on its own thread, so
            // load returns at once.
            this.tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            this.listenThread = new Thread(new ThreadStart(ListenForClients));
            this.listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now.ToString());
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
            throw ex;
        }
    }

    private void ListenForClients()
    {
        this.tcpListener.Start();
        while (true)
        {


            // Blocks until a client connects; the loop has no exit, so this thread runs until
            // closeCon aborts it.
            TcpClient client = this.tcpListener.AcceptTcpClient();

            // A thread per client gives each client its own copy of the ThreadStatic state.
            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            clientThread.Start(client);
            if (client.Connected)
                GlobalData.DisplayData("R-Connected");
        }
    }

    private void HandleClientComm(object client)
    {
        tcpClient = (TcpClient)client;
        clientStream = ((TcpClient)client).GetStream();

        byte[] buffer = new byte[tcpClient.ReceiveBufferSize];

        while (true)
        {
            int bytesRead = 0;

            try
            {
                // A read error, or a zero-byte read meaning the peer closed, ends this client's
                // thread.
                bytesRead = clientStream.Read(buffer, 0, 4096);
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
                // Created before any reply is sent, since SendAck and SendMsg use it to encode
                // what they write.
                encoder = new ASCIIEncoding();
                Debug.WriteLine(encoder.GetString(buffer, 0, bytesRead));
                string data = Util.ByteArrayToHexString(buffer);
                // The whole buffer is converted, so the text is cut at the first "00" to drop the
                // zero bytes after the data; a fresh zeroed buffer is then used for the next read.
                int indexofnull = data.IndexOf("00");
                if (indexofnull == -1) indexofnull = data.Length;
                data = data.Substring(0, indexofnull).Trim();
                buffer = new byte[4096];
                GlobalData.DisplayData(data);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(data));
                rec_msg = data;
                dlll.GeneralLog(" EM360:".PadLeft(15, ' ') + Util.HexString2Ascii(data));

                // While an order is being sent, only a block that is exactly ACK moves it forward.
                if (isTransfer)
                {
                    if (rec_msg == "06")
                    {
                        if (sendData.Length == 0)
                        {
                            SendMsg(clientStream, Convert.ToChar(4).ToString());
                            isTransfer = false;
                            dtList = new DataTable();
                            rec_msg = "";
                        }
                        else
                        {
                            // Longer text goes out in pieces, with the first 1024 characters in a
                            // frame closed by ETB (char 23). For 2500 characters, two
                            // 1024-character ETB frames go out, then a 452-character ETX frame,
                            // then EOT on the next ACK.
                            if (sendData.Length > 1024)
                            {
                                string str1 = Prefix + sendData.Substring(0, 1024);
                                Prefix++;
                                if (Prefix > 7) Prefix = 0;
                                sendData = sendData.Substring(1024);

                                // Frame layout is STX, number, text, ETB or ETX, a checksum over
                                // STX through that end mark, then CR LF.
                                str1 = Convert.ToChar(2).ToString() + str1 + Convert.ToChar(23).ToString()
                                    + Util.computeCheckSum(Convert.ToChar(2).ToString() + str1 + Convert.ToChar(23).ToString())
                                    + "\r\n";
                                SendMsg(clientStream, str1);
                            }
                            else
                            {
                                string str1 = Prefix + sendData;
                                Prefix++;
                                if (Prefix > 7) Prefix = 0;
                                str1 = Convert.ToChar(2).ToString() + str1 + Convert.ToChar(3).ToString() + Util.computeCheckSum(
                                    Convert.ToChar(2).ToString() + str1 + Convert.ToChar(3).ToString())
                                    + "\r\n";
                                SendMsg(clientStream, str1);
                                sendData = "";
                                rec_msg = "";
                            }
                        }
                    }
                    else
                    {
                        // Any other reply drops the rest of the order, sends ENQ and resets Prefix
                        // to 1.
                        SendMsg(clientStream, Convert.ToChar(5).ToString());
                        isTransfer = false;
                        sendData = "";
                        Prefix = 1;
                        rec_msg = "";
                    }
                }

                // Runs for every block, after the transfer step; a whole frame ends in CR LF, so
                // its LF (0A) gets it acknowledged.
                if (data.StartsWith("05") || data.EndsWith("0A"))
                {
                    SendAck(clientStream);
                }

                msg = msg + " " + data;
                msg = msg.Trim();

                if (!msg.StartsWith("05"))
                {
                    msg = "";
                }
                // ENQ through EOT is one session; its hex is logged under the Hexdata prefix
                // before parsing.
                if (msg.StartsWith("05") && msg.EndsWith("04"))
                {
                    DataLog dlHexData = new DataLog();
                    dlHexData.strPrefix = "Hexdata";
                    dlHexData.GeneralLog(msg);
                    Insert(msg);
                    msg = "";
                }
            }
            catch (Exception ex)
            {
                DataLog dlerror = new DataLog();
                dlerror.GeneralLog(ex.Message);
            }
        }
    }

    private void SendAck(NetworkStream clientStream)
    {
        dlll.GeneralLog(" Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] ack = encoder.GetBytes(Convert.ToChar(6).ToString());
        clientStream.Write(ack, 0, ack.Length);
    }
    private void SendMsg(NetworkStream clientStream, string msg)
    {
        GlobalData.DisplayDataReading(msg);
        dlll.GeneralLog(" Host:".PadLeft(15, ' ') + msg);
        byte[] ack = encoder.GetBytes(msg);
        clientStream.Write(ack, 0, ack.Length);
    }

    public void Insert(string Data)
    {
        msg = "";


        try
        {
            // Removes the ENQ, STX, ETX, EOT and LF byte codes but keeps CR (0D), which then
            // separates records.
            Data = Data.Replace("05", "").Replace("02", "").Replace("03", "").Replace("04", "").Replace("0A", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] arrData = Data.Split('\r');
            string RequestNumber = "";
            Machine = Util.getApp("Machine");
            Mac_Observation objMacObser = new Mac_Observation();
            // Because the loop starts at 1 and stops before the last piece, it never examines the
            // first or the last piece after the CR split.
            for (int j = 1; j < arrData.Length - 1; j++)
            {
                // A malformed record is skipped silently, and the remaining records are still
                // read.
                try
                {
                    if (arrData[j].StartsWith("O|"))
                    {
                        // "O|1|S1^2|..." gives "S1"; this number applies to later R records until
                        // the next O record.
                        RequestNumber = arrData[j].Split('|')[2].Trim();
                        if (RequestNumber.Contains("^"))
                            RequestNumber = arrData[j].Split('|')[2].Split('^')[0].Trim();
                        string ReportType = "";
                    }
                    else
                    {
                        if (arrData[j].StartsWith("R|"))
                        {
                            // The test name is component 4 of the third field, kept whole; the
                            // reading is the fourth field exactly as sent.
                            string Param = arrData[j].Split('|')[2].Split('^')[3].Trim();
                            string Result = arrData[j].Split('|')[3];
                            objMacObser.LabNo = RequestNumber;
                            objMacObser.Param = Machine + "_" + Param;
                            objMacObser.Machine = Machine;
                            objMacObser.Reading = Result;
                            if (objMacObser.Reading != "----")
                            {
                                objMacObser.AddRecord();
                            }
                        }
                        else
                        {
                            if (arrData[j].StartsWith("Q|"))
                            {
                                // "Q|1|^S1" gives "S1"; the order is sent and parsing stops.
                                RequestNumber = arrData[j].Split('|')[2].Split('^')[1].Trim();
                                if (RequestNumber.Contains("^"))
                                    RequestNumber = arrData[j].Split('|')[2].Split('^')[0].Trim();
                                GlobalData.DisplayDataReading("labno:" + RequestNumber);
                                SendMachineParam(RequestNumber.Trim());

                                break;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            if (objMacObser.dtRecord.Rows.Count > 0)
            {
                objMacObser.Insert();
            }
        }
        catch (Exception Ex)
        {
            GlobalData.DisplayData("InsertSection: " + Ex.ToString());
        }
    }

    public void SendMachineParam(string RequestCode)
    {
        _RequestCode = RequestCode;
        // The request code is escaped with MySqlHelper.EscapeString; Machine is used as read from
        // the Machine setting.
        DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + MySqlHelper.EscapeString(RequestCode ?? "") + "','') ");
        StringBuilder stbOrder = new StringBuilder();
        StringBuilder assayNos = new StringBuilder();
        string patname = "";
        string patid = "";
        string patage = "";
        string patgender = "";
        for (int i = 0; i < dt.Rows.Count; i++)
        {
            if (!(dt.Rows.Count - 1 == i))
            {
                assayNos.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "`");
            }
            else
            {
                assayNos.Append("^^^" + dt.Rows[i]["AssayNo"].ToString());
            }
            // Patient details come from the last row; an empty table leaves them and the assay
            // list empty.
            patname = dt.Rows[i]["Pname"].ToString();
            patid = dt.Rows[i]["PatientID"].ToString();
            patage = dt.Rows[i]["Age"].ToString();
            patgender = dt.Rows[i]["Gender"].ToString();
        }

        // sample start
        stbOrder.Append("H|`^&||||||||||P|E 1394-97|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r");
        // The request code sits in the sixth field; the third field and the last two fields are 0.
        stbOrder.Append("P|1|" + 0 + "|||" + RequestCode + "|||U||||||||" + 0 + "|" + 0 + "\r");
        stbOrder.Append("O|1|" + RequestCode + "||" + assayNos.ToString() + "|R||||||A||||SERUM||||||||||O|||||\r");
        // The comment record holds the name, patient ID, age and gender from the last row, joined
        // by '^'.
        stbOrder.Append("C|1|L|" + patname.Trim() + "^" + patid + "^" + patage + "^" + patgender + "^|G\r");
        stbOrder.Append("L|1|N\r");

        sendData = stbOrder.ToString();
        DataLog strOrderlog = new DataLog();
        strOrderlog.strPrefix = "Order";
        strOrderlog.GeneralLog(sendData);
        Prefix = 1;
        // Set before ENQ goes out, so the client's ACK is taken as part of the transfer.
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        // Writes through this thread's clientStream, so this method must run on the client's own
        // thread, as it does when called from Insert; on a thread that never set clientStream, it
        // is null.
        SendMsg(clientStream, Convert.ToChar(5).ToString());
    }

    /// <summary>
    /// The client is closed only when one has connected, since tcpClient is null until one does.
    /// </summary>
    public void closeCon()
    {
        if (tcpClient != null)
        {
            tcpClient.GetStream().Close();
            tcpClient.Close();
        }
        listenThread.Abort();
        tcpListener.Stop();
    }
}
