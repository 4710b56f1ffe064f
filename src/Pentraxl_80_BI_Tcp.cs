/*
 * Runs a TCP server on the configured PortNo and gives each analyzer connection its own thread.
 * HandleClientComm turns each read into hex text and acknowledges ENQ starts and LF-ended chunks.
 * It buffers a 05…04 session and passes it to Insert, which stores the results and calls
 * sendMachineParam for a query (Q|) record. sendMachineParam builds an order message in the
 * thread's sendData, sets isTransfer and sends ENQ. Each later ACK from the instrument then makes
 * HandleClientComm send one line framed with STX, a frame number, a checksum and CR LF, and EOT
 * closes the transfer.
 */
using DataServer;
using System;
using System.Data;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class Pentraxl_80_BI_Tcp
{
    private TcpListener tcpListener;
    private Thread listenThread;
    /// <summary>
    /// Created anew on every read and shared by all client threads; sendAck and sendMsg use it to
    /// turn replies into ASCII bytes.
    /// </summary>
    private ASCIIEncoding encoder;

    // The stream, message buffer and order transfer state are kept per client thread, so each
    // connection gets its own replies.
    [ThreadStatic]
    private static NetworkStream clientStream;
    [ThreadStatic]
    private static string msg;
    DataLog dl = new DataLog();
    string Machine = "";
    bool istransfer = false;
    /// <summary>
    /// Set by sendMachineParam and cleared once EOT is sent, in either branch of the transfer
    /// logic.
    /// </summary>
    [ThreadStatic]
    private static bool isTransfer;

    DataLog dlMsgLog = new DataLog();
    
    public void load()
    {
        try
        {
            Machine = Util.getApp("Machine");
            
            dlMsgLog.strPrefix = "Trace";
            // Listens on every local interface.
            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            this.listenThread = new Thread(new ThreadStart(ListenForClients));
            this.listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now.ToString());
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
            // The error is logged and then rethrown to the caller of load.
            throw ex;
        }
    }

    private void ListenForClients()
    {
        // The accept loop has no exit condition; closeCon aborts this thread and stops the
        // listener.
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
    /// The frame number put before each sent line; it counts up to 7 and then wraps to 0.
    /// </summary>
    [ThreadStatic]
    private static int Prefix;
    /// <summary>
    /// The pending order text; splitting it on LF gives one element per record line.
    /// </summary>
    [ThreadStatic]
    private static string sendData;
    /// <summary>
    /// The index of the next sendData line to send; it equals the line count once all lines have
    /// gone.
    /// </summary>
    [ThreadStatic]
    private static int strIndex;

    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        // Stored per thread, so sendMachineParam, called from Insert on this same thread, writes
        // to this client.
        clientStream = tcpClient.GetStream();

        Byte[] message = new Byte[4096];
        while (true)
        {
            int bytesRead = 0;

            try
            {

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

                encoder = new System.Text.ASCIIEncoding();
                Debug.WriteLine(encoder.GetString(message, 0, bytesRead));
                // The whole 4096-byte buffer is converted and then cut at the first 00 token,
                // which drops the unused zero bytes. A new buffer is made so the next read starts
                // from zeros again.
                string s = Util.ByteArrayToHexString(message);
                int j = s.IndexOf("00");
                if (j == -1)
                    j = s.Length;
                s = s.Substring(0, j).Trim();
                message = new Byte[4096];

                GlobalData.DisplayData(s);

                GlobalData.DisplayDataReading(Util.HexString2Ascii(s));

                    
                    dlMsgLog.GeneralLog(DateTime.Now + " " + "PentraXl:".PadLeft(15, ' ')+ Util.HexString2Ascii(s));

                // A chunk that starts with ENQ or ends with LF is acknowledged straight away,
                // before it is buffered.
                if (s.StartsWith("05") || s.EndsWith("0A"))
                {
                    dl.strPrefix = "log";
                    sendAck(clientStream);
                }

                msg = msg + " " + s;
                msg = msg.Trim();

                if (isTransfer)
                {
                    if (msg.Contains("06"))
                    {
                        // Once every line has been sent, the next ACK is answered with EOT and the
                        // transfer state is reset. The four-record order with no assays gives four
                        // frames and then EOT on the fifth ACK.
                        if (sendData.Split('\n').Length == strIndex)
                        {
                            Prefix = 1;
                            strIndex = 0;
                            dlMsgLog.GeneralLog(DateTime.Now + " " + "Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                            sendMsg(clientStream, Convert.ToChar(4).ToString());
                            isTransfer = false;
                            sendData = "";
                        }
                        else
                        {
                            // The line is prefixed with the frame digit, so frame 1 of H|… becomes
                            // 1H|…. The CR left by the LF split stays inside the frame.
                            string m_strMsg = Prefix + sendData.Split('\n')[strIndex];
                            int len1 = m_strMsg.Length;
                            // A line that contains ETB (char 23) is an intermediate part, so no
                            // ETX is added and the checksum covers STX plus the line. Other lines
                            // get ETX, and the checksum covers it too.
                            if (m_strMsg.Contains(Convert.ToChar(23).ToString()))
                            {
                                Prefix++;
                                if (Prefix > 7)
                                    Prefix = 0;

                                strIndex++;

                                m_strMsg = Convert.ToChar(2) + m_strMsg + Util.computeCheckSum(Convert.ToChar(2) + m_strMsg) + "\r\n";
                                dlMsgLog.GeneralLog(DateTime.Now + " " + "Host:".PadLeft(15, ' ') + m_strMsg);
                                sendMsg(clientStream, m_strMsg);

                            }
                            else
                            {
                                Prefix++;
                                if (Prefix > 7)
                                    Prefix = 0;
                                strIndex++;
                                m_strMsg = Convert.ToChar(2) + m_strMsg + Convert.ToChar(3) + Util.computeCheckSum(Convert.ToChar(2) + m_strMsg + Convert.ToChar(3)) + "\r\n";
                            dlMsgLog.GeneralLog(DateTime.Now + " " + "Host:".PadLeft(15, ' ') + m_strMsg);
                                sendMsg(clientStream, m_strMsg);
                            }
                        }
                    }
                    else
                    {
                        dlMsgLog.GeneralLog(DateTime.Now + " " + "Host:".PadLeft(15, ' ') + Convert.ToChar(4).ToString());
                        sendMsg(clientStream, Convert.ToChar(4).ToString());
                        isTransfer = false;
                        sendData = "";
                        Prefix = 1;
                        strIndex = 0;
                    }
                }

                // As in the receive path, anything before ENQ is dropped and a full 05…04 session
                // goes to Insert.
                if (!msg.StartsWith("05"))
                {
                    msg = "";
                }
                if (msg.StartsWith("05") && msg.EndsWith("04"))
                {
                    dl.strPrefix = "hex";
                    Insert(msg);
                    msg = "";
                }
            }
            catch (Exception ex)
            {
                DataLog dl1 = new DataLog();
                dl1.GeneralLog(ex.Message);
            }

        }
    }
    void sendAck(NetworkStream clientStream)
    {
        GlobalData.DisplayDataReading("ACK");
        dlMsgLog.GeneralLog(DateTime.Now + " " + "Host:".PadLeft(15,' ') + Convert.ToChar(6).ToString());
        byte[] array = encoder.GetBytes(Convert.ToChar(6).ToString());
        clientStream.Write(array, 0, array.Length);

    }

    void sendMsg(NetworkStream clientStream, string vallavex)
    {
        GlobalData.DisplayDataReading(vallavex);
        dlMsgLog.GeneralLog(DateTime.Now + " " + "Host:".PadLeft(15, ' ') + vallavex);
        byte[] array = encoder.GetBytes(vallavex);
        clientStream.Write(array, 0, array.Length);

    }

    public void Insert(string Data)
    {
        msg = "";
        try
        {


            // The hex tokens for ENQ, STX, ETX, EOT and LF are removed before decoding, so the
            // frame digit and checksum characters stay in the text.
            Data = Data.Replace("05", "").Replace("02", "").Replace("03", "").Replace("04", "").Replace("0A", "").Trim();


            Data = Util.HexString2Ascii(Data);

            string[] arrResult = Data.Split('\r');

            string BarcodeNo = "", Value = "", Param = "";
            Machine = Util.getApp("Machine");
            Mac_Observation objObs = new Mac_Observation();
            int i = 0;
            // The last element after the final CR is skipped.
            while (i < arrResult.Length - 1)
            {
                try
                {

                    string strResult = (arrResult[i]);
                    // Records are matched with Contains, so the frame digit left in front of a
                    // record does not stop the match.
                    if (strResult.Contains("O|"))
                    {
                        BarcodeNo = arrResult[i].Split('|')[2].Split('^')[0].Trim();
                    }
                    else if (strResult.Contains("R|"))
                    {
                        string TrRes = "";
                        try
                        {
                            TrRes = arrResult[i].Split('|')[12].Trim();
                            if (string.IsNullOrEmpty(TrRes))
                                TrRes = DateTime.Now.ToString("yyyyMMddHHmmss");
                        }
                        catch (Exception eee) { GlobalData.DisplayData(eee.Message);  TrRes = DateTime.Now.ToString("yyyyMMddHHmmss"); }
                        objObs.dtentry = TrRes;

                        string[] param = arrResult[i].Split('|')[2].Split('^');
                        Param = param[3].Trim();
                        Value = arrResult[i].Split('|')[3];


                        objObs.LabNo = BarcodeNo;

                        objObs.Param = Machine + "_" + Param;
                        objObs.Machine = Machine;
                        objObs.Reading = Value;

                        if (objObs.Reading != "----")
                        {
                            objObs.AddRecord();
                        }
                    }
                    else if (strResult.Contains("Q|"))
                    {
                        // The request code is the second ^-part of field 2. For example,
                        // Q|1|^12345 gives 12345, and the order is sent before the next line is
                        // parsed.
                        sendMachineParam(arrResult[i].Split('|')[2].Split('^')[1].Trim());
                    }

                }
                catch (Exception ex)
                {
                    DataLog dll1 = new DataLog();
                    dll1.strPrefix = "errorinsert";
                    dll1.GeneralLog(ex.ToString());
                }
                i++;
            }
            if (objObs.dtRecord.Rows.Count > 0)
            {
                objObs.Insert();
            }
        }
        catch (Exception ex) { DataLog dd = new DataLog(); dd.GeneralLog(ex.Message); }

    }
    DataLog dlog = new DataLog();
    public void sendMachineParam(string RequestCode)
    {
        string m_strRackNo = RequestCode;
        // Order rows are looked up by machine and request code.
        DataTable dtQueryResult = Util_local.getDT("CALL select_MachineOrder('" + Machine.Replace("'", "''") + "','" + (RequestCode ?? "").Replace("'", "''") + "','') ");
        
        StringBuilder m_strSendOrder = new StringBuilder();
        StringBuilder m_strLineSendOrder = new StringBuilder();
        StringBuilder m_strTestOrder;
        string m_strPatientName = "";
        string m_strPatientId = "";
        string m_strPatientAge = "";
        string m_strPatientSex = "";

        // Each row adds ^^^AssayNo to the line order and overwrites the patient fields, so the
        // last row's patient data is the one sent.
        for (int i = 0; i < dtQueryResult.Rows.Count; i++)
        {
            if (!(dtQueryResult.Rows.Count - 1 == i))
            {
                m_strLineSendOrder.Append("^^^" + dtQueryResult.Rows[i]["AssayNo"].ToString());
            }
            else
            {
                m_strLineSendOrder.Append("^^^" + dtQueryResult.Rows[i]["AssayNo"].ToString());
            }
            m_strPatientName = dtQueryResult.Rows[i]["Pname"].ToString().Replace(" ", "").Trim();
            m_strPatientId = dtQueryResult.Rows[i]["PatientID"].ToString();
            m_strPatientAge = dtQueryResult.Rows[i]["Age"].ToString();
            // The first letter of Gender is taken; an empty value gives an empty sex field.
            string strGender = dtQueryResult.Rows[i]["Gender"].ToString();
            // Only the first letter of Gender is sent.
            m_strPatientSex = strGender.Length > 0 ? strGender.Substring(0, 1).Trim() : "";
        }

        // With no order rows the reply still has a header, a patient and an order record, but an
        // empty test field.
        if (string.IsNullOrEmpty(m_strLineSendOrder.ToString()))
        {
            m_strSendOrder = new StringBuilder();
            // Every record ends in CR LF except the final L record, which ends in CR only, so the
            // LF split yields exactly one element per record.
            m_strSendOrder.Append("H|\\^&|||ABX|||||||P|1394-97|\r\n");
            m_strSendOrder.Append("P|1||" + RequestCode + "||^" + m_strPatientName + "||19900830|" + m_strPatientSex + "|||||Prescriptor||||||||||||\r\n");
            m_strSendOrder.Append("O|1|" + RequestCode + "||^^^|R||||||A\r\n");
            m_strSendOrder.Append("L|1|N\r");
        }
        else
        {
            m_strTestOrder = new StringBuilder();
            m_strSendOrder = new StringBuilder();

            m_strSendOrder.Append("H|\\^&|||ABX|||||||P|1394-97|\r\n");

            m_strSendOrder.Append("P|1||" + RequestCode + "||^" + m_strPatientName + "||19900830|" + m_strPatientSex + "|||||Prescriptor||||||||||||\r\n");

            m_strSendOrder.Append("C|1||\r\n");
            // When rows exist, the test field is fixed to CBC+DIF rather than the collected assay
            // numbers.
            m_strTestOrder.Append("O|1|" + RequestCode + "||^^^CBC+DIF|R||||||A\r\n");

            // A record longer than 240 characters is split with ETB and LF, and the transfer loop
            // sends each part as its own frame.
            if (m_strTestOrder.Length > 240)
            {
                string abc = m_strTestOrder.ToString();
                m_strSendOrder.Append(abc.Substring(0, 240) + Convert.ToChar(23)+"\n");
                abc = m_strTestOrder.ToString().Substring(240);
                m_strSendOrder.Append(abc);
            }
            else
            {
                m_strSendOrder.Append(m_strTestOrder.ToString());
            }
            m_strSendOrder.Append("C|1||\r\n");
            m_strSendOrder.Append("L|1|N\r");
        }
        sendData = m_strSendOrder.ToString();

        dlog.strPrefix = "ORDER";
        dlog.GeneralLog(DateTime.Now + " : " + sendData);
        // Only the ENQ is sent here; the instrument's ACK drives the first frame in
        // HandleClientComm.
        Prefix = 1;
        isTransfer = true;
        sendMsg(clientStream, Convert.ToChar(5).ToString());
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }
    public void closeCon()
    {
        // Aborts the accept thread and stops listening; client threads that are already running
        // are not stopped here.
        this.listenThread.Abort();
        this.tcpListener.Stop();
    }
}
