/*
 * Runs a TCP server for an analyser that uses an ENQ/ACK/EOT record exchange. `load` starts a
 * listening thread, and each accepted connection gets its own thread running `HandleClientComm`.
 * Every read is turned into hex and ENQ-started or LF-ended input is acknowledged. Input is
 * collected from ENQ to EOT and then handed to `Insert`, which strips the frame wrappers and
 * parses "O", "R" and "Q" records. "R" records are stored as results. A "Q" record calls
 * `SendMachineParam`, which builds an order message in `rec_msg` and sends ENQ. Each later ACK
 * from the analyser then sends one numbered frame until all have gone and EOT ends the transfer.
 * `isTransfer`, `Prefix` and `strIndex` carry that state between reads.
 */
using DataServer;
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Data;
using System.IO.Ports;

public class Xn350BI_TCP
{
    #region Variable Declaration

    TcpListener tcpListener;
    Thread listenThread;
    ASCIIEncoding encoder;
    DataLog dl = new DataLog();
    // client is the last accepted connection; clientStream, like the message buffer, the order
    // being sent and its transfer state, is kept per client thread, so each analyser's ACKs and
    // order frames go to its own socket.
    [ThreadStatic]
    private static string msg;
    [ThreadStatic]
    private static string rec_msg;
    /// <summary>
    /// Used as the prefix of every stored parameter name.
    /// </summary>
    string Machine = "";
    DataLog dlMsgLog = new DataLog();
    [ThreadStatic]
    private static NetworkStream clientStream;
    TcpClient client;
    StringBuilder sb = new StringBuilder();
    [ThreadStatic]
    private static bool isTransfer;
    string _RequestCode = "";
    /// <summary>
    /// Taken from the last "Q" record and not used elsewhere in this class.
    /// </summary>
    public string RacNo;
    public string sampleno;
    /// <summary>
    /// The whole specimen field of the last "Q" record, echoed into the O record of the reply.
    /// </summary>
    [ThreadStatic]
    public static string Pos;
    /// <summary>
    /// Frame number placed before each outgoing frame. It runs 1 to 7 and then wraps to 0.
    /// </summary>
    [ThreadStatic]
    private static int Prefix;
    /// <summary>
    /// Index into `rec_msg.Split('\n')` of the next piece to send.
    /// </summary>
    [ThreadStatic]
    private static int strIndex;

    #endregion

    public void load()
    {
        try
        {
            dlMsgLog.strPrefix = "Trace";
            encoder = new ASCIIEncoding();
            Machine = Util.getApp("Machine");
            // Listens on every local interface on the configured "PortNo".
            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now.ToString());
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
            throw ex;
        }
    }

    #region Receive Member

    private void ListenForClients()
    {
        this.tcpListener.Start();

        while (true)
        {
            client = this.tcpListener.AcceptTcpClient();

            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            clientThread.Start(client);
            // `clientStream` is thread-static, so this sets only the listening thread's copy. Each
            // handler thread assigns its own from its own client.
            clientStream = client.GetStream();
        }
    }
    TcpClient tcpClient;
    private void HandleClientComm(object client)
    {
        tcpClient = (TcpClient)client;
        clientStream = ((TcpClient)client).GetStream();
        // After the first read the buffer is replaced by a new 4096-byte one, so later reads take
        // at most 4096 bytes.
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
                // A failed read, or a zero-byte read when the peer closes, ends this connection's
                // thread.
                break;
            }
            if (bytesRead == 0)
            {
                break;
            }

            try
            {
                System.Diagnostics.Debug.WriteLine(encoder.GetString(message, 0, bytesRead));


                // The whole receive buffer is converted to hex, then cut at the first "00" byte so
                // the unused zero tail is dropped.
                String tmp = Util.ByteArrayToHexString(message);

                int len = tmp.IndexOf("00");
                if (len == -1)
                {
                    len = tmp.Length;
                }
                tmp = tmp.Substring(0, len).Trim();
                message = new byte[4096];

                GlobalData.DisplayData(tmp);
                dlMsgLog.GeneralLog("Xn1500 : ".PadLeft(15, ' ') + Util.HexString2Ascii(tmp));

                // While an order is being sent, the analyser's reply drives it. ACK sends the next
                // piece, and anything else ends the transfer with EOT and resets the state.
                if (isTransfer)
                {
                    if (tmp == "06")
                    {
                        // Transfer is complete when every piece has been sent. For an order with
                        // no tests, `rec_msg` splits on '\n' into 4 pieces (H, P, O and
                        // "L|1|N\r"). The ACK to ENQ and the next three ACKs send pieces 0 to 3,
                        // and the fifth ACK finds `strIndex` equal to 4 and sends EOT.
                        if (rec_msg.Split('\n').Length == strIndex)
                        {
                            dlMsgLog.GeneralLog("Host : ".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                            byte[] buff = encoder.GetBytes(Convert.ToChar(4).ToString());
                            clientStream.Write(buff, 0, buff.Length);
                            Prefix = 1;
                            strIndex = 0;
                            isTransfer = false;
                            rec_msg = "";
                        }

                        else
                        {
                            // The piece keeps its trailing '\r' because splitting is on '\n' only.
                            string msg = Prefix.ToString() + rec_msg.Split('\n')[strIndex];
                            int mlen = msg.Length;
                            // A piece containing ETB is an intermediate frame: it gets no ETX, and
                            // its checksum covers STX plus the text.
                            if (msg.Contains(Convert.ToChar(23).ToString()))
                            {
                                Prefix++;
                                if (Prefix > 7) Prefix = 0;
                                strIndex++;
                                msg = Convert.ToChar(2).ToString() + msg + Util.computeCheckSum(Convert.ToChar(2).ToString() + msg) + "\r\n";
                                SendMsg(msg);

                            }


                            else
                            {
                                Prefix++;
                                if (Prefix > 7) Prefix = 0;
                                strIndex++;
                                // Final frame layout: STX, number, text, ETX, then a checksum over
                                // STX through ETX, then CRLF.
                                msg = (Convert.ToChar(2).ToString() + msg + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + msg + Convert.ToChar(3).ToString())) + "\r\n";
                                SendMsg(msg);
                            }
                        }
                    }
                    else
                    {

                        dlMsgLog.GeneralLog("Host : ".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        byte[] buff = encoder.GetBytes(Convert.ToChar(4).ToString());
                        clientStream.Write(buff, 0, buff.Length);

                        isTransfer = false;
                        rec_msg = "";
                        Prefix = 1;
                        strIndex = 0;
                    }
                }

                

                // Bytes read during an order transfer are also appended here. An ACK ("06") does
                // not start with "05", so the check below discards it.
                msg = msg + " " + tmp;
                msg = msg.Trim();

                // Acknowledges the ENQ that opens a transmission and every frame, since frames end
                // with CRLF.
                if (tmp.StartsWith("05") || tmp.EndsWith("0A"))
                {
                    SendAck();
                }

                if (!msg.StartsWith("05"))
                {
                    msg = "";
                }
                // One whole transmission, from ENQ to EOT, is complete.
                if (msg.StartsWith("05") && msg.EndsWith("04"))
                {
                    GlobalData.DisplayData(Util.HexString2Ascii(msg));


                    Insert(msg);

                    msg = "";
                }

            }
            catch (Exception ex)
            {
                GlobalData.DisplayDataReading("port: " + ex.ToString());
            }
        }
    }
    #endregion

    #region Insert Member

    /// <summary>
    /// Parses one complete transmission given as hex text.
    /// </summary>
    public void Insert(string Data)
    {

        try
        {
            msg = "";
            // Replace works on the space-separated hex pairs, so only whole ENQ ("05") and EOT
            // ("04") bytes are removed, never digits inside the data.
            Data = Data.Replace("05", "")
                .Replace("04", "")
                .Trim();
            Data = Util.HexString2Ascii(Data);


            // Splitting on CRLF gives one element per frame.
            string[] rtsarr = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            Data = "";
            for (int r = 0; r < rtsarr.Length - 1; r++)
            {
                Data += rtsarr[r].Substring(2, rtsarr[r].Length - 5);
            }



            rtsarr = Data.Split('\r');
            string LabNo = "";
            Mac_Observation objMac = new Mac_Observation();
            for (int r = 0; r < rtsarr.Length; r++)
            {
                if (rtsarr[r].StartsWith("O|"))
                {
                    // The lab number is component 2 of field 3 of the "O" record, and it applies
                    // to the "R" records that follow.
                    LabNo = rtsarr[r].Split('|')[3].Split('^')[2].Trim();
                }
                else if (rtsarr[r].StartsWith("R|"))
                {
                    String ParamNo = rtsarr[r].Split('|')[2].Split('^')[4].Trim();
                    // The reading is field 3 up to the first '/'.
                    String Result = rtsarr[r].Split('|')[3].Split('/')[0].Trim();

                    if (ParamNo == "WBC")
                    {
                        // WBC readings are multiplied by the factor configured under "WBC".
                        Result = Util.GetString(Util.GetDouble(Result) * Util.GetDouble(Util.getApp("WBC")));
                    }
                    string DtVerified = "";
                    try
                    {
                        // A missing field 12 throws and falls back to the current time, the same
                        // as an empty one.
                        DtVerified = rtsarr[r].Split('|')[12].Trim();
                        if (string.IsNullOrEmpty(DtVerified))
                            DtVerified = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    catch (Exception exx)
                    {
                        GlobalData.DisplayData(exx.Message);
                        DtVerified = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }

                    objMac.LabNo = LabNo.Trim();
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + ParamNo;
                    objMac.Suffix = "";
                    objMac.Reading = Result.Trim();
                    

                    // Readings of six or more characters are not stored.
                    if (Result.Length < 6)
                        objMac.AddRecord();
                }
                else if (rtsarr[r].StartsWith("Q|"))
                {
                    // Field 2 of the "Q" record supplies the rack (component 0), lab number
                    // (component 2) and sample number (component 3). Parsing stops after the
                    // query, so no results from the same transmission are read past it.
                    LabNo = rtsarr[r].Split('|')[2].Split('^')[2].Trim();
                    RacNo = rtsarr[r].Split('|')[2].Split('^')[0].Trim();
                    Pos = rtsarr[r].Split('|')[2].Trim();
                    sampleno = rtsarr[r].Split('|')[2].Split('^')[3].Trim();
                    SendMachineParam(LabNo);
                    break;
                }
            }

            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
                objMac.dtRecord.Clear();
            }
        }
        catch (Exception ex)
        {

            GlobalData.DisplayDataReading(ex.ToString());
        }
    }

    #endregion

    /// <summary>
    /// Builds the reply to a query and starts sending it. Each order row adds "^^^^" plus its
    /// AssayNo, joined by backslashes. Patient name, id, age without "-", and the first letter of
    /// gender come from the last row.
    /// </summary>
    public void SendMachineParam(string RequestCode)
    {
        try
        {
            _RequestCode = RequestCode;
            DataTable dtSample = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(RequestCode) + "','') ");

            StringBuilder sbMsg = new StringBuilder();
            StringBuilder sbRec = new StringBuilder();
            StringBuilder sb1 = new StringBuilder();
            string PatientName = "";
            string Age = "";
            string Gender = "";
            string PatientId = "";
            for (int i = 0; i < dtSample.Rows.Count; i++)
            {
                if ((dtSample.Rows.Count - 1) != i)
                {
                    sb1.Append("^^^^" + dtSample.Rows[i]["AssayNo"].ToString() + "\\");
                }
                else
                {
                    sb1.Append("^^^^" + dtSample.Rows[i]["AssayNo"].ToString());

                }
                PatientName = dtSample.Rows[i]["Pname"].ToString().Trim();
                PatientId = dtSample.Rows[i]["PatientID"].ToString();
                Age = dtSample.Rows[i]["Age"].ToString().Replace("-", "");
                if (dtSample.Rows[i]["Gender"].ToString() != "")
                    Gender = dtSample.Rows[i]["Gender"].ToString().Trim().Substring(0, 1).Trim();
            }

            // With no assays, the reply is a header, a bare patient record and an O record ending
            // in "Q", with no tests listed.
            if (string.IsNullOrEmpty(sb1.ToString()))
            {
                sbMsg = new StringBuilder();
                sbMsg.Append("H|\\^&|||||||||||E1394-97\r\n");
                sbMsg.Append("P|1\r\n");
                sbMsg.Append("O|1|" + Pos + "||||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||||||||||||||||||Q\r\n");
                sbMsg.Append("L|1|N\r");
            }
            else
            {
                StringBuilder sb2 = new StringBuilder();

                sbMsg = new StringBuilder();
                sbMsg.Append("H|\\^&|||||||||||E1394-97\r\n");
                sbMsg.Append("P|1|||" + PatientId + "|^" + PatientName + "^||" + Age + "|" + Gender + "|||||^||||||||||||^^^EAST\r\n");
                sbMsg.Append("C|1||\r\n");
                sb2.Append("O|1|" + Pos + "||" + sb1.ToString() + "||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||||N||||||||||||||Q\r\n");
                // An O record longer than 240 characters is split. The first 240 characters are
                // followed by ETB and '\n', so the transfer sends them as their own intermediate
                // frame, and the rest becomes the next piece. For example, a 300-character record
                // goes out as 240 characters, then 60.
                if (sb2.Length > 240)
                {
                    string dd = sb2.ToString();
                    sbMsg.Append(dd.Substring(0, 240) + Convert.ToChar(23) + "\n");
                    dd = sb2.ToString().Substring(240);
                    sbMsg.Append(dd);
                }
                else
                {
                    sbMsg.Append(sb2.ToString());
                }

                sbMsg.Append("C|1||\r\n");
                sbMsg.Append("L|1|N\r");
            }

            // State for the ACK-driven loop in `HandleClientComm`. `strIndex` was left at 0 by the
            // end of the previous transfer.
            rec_msg = sbMsg.ToString();
            new DataLog { strPrefix = "ORDER" }.GeneralLog(rec_msg);

            Prefix = 1;
            isTransfer = true;

            dlMsgLog.GeneralLog("Host : ".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
            byte[] buffP = encoder.GetBytes(Convert.ToChar(5).ToString());
            // Sending ENQ starts the exchange. The analyser's ACK triggers sending the first
            // piece.
            clientStream.Write(buffP, 0, buffP.Length);
        }
        catch (Exception ex)
        {
            GlobalData.DisplayData("Sendmachineorder: " + ex.ToString());

        }
    }

    #region Send Member

    private void SendAck()
    {
        dlMsgLog.GeneralLog("Host : ".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] buff = encoder.GetBytes(Convert.ToChar(6).ToString());
        clientStream.Write(buff, 0, buff.Length);
    }

    private void SendMsg(string _msg)
    {
        GlobalData.DisplayDataReading(_msg);

        dlMsgLog.GeneralLog("Host : ".PadLeft(15, ' ') + _msg.ToString());
        byte[] buff = encoder.GetBytes(_msg.ToString());
        clientStream.Write(buff, 0, buff.Length);

    }

    #endregion

    /// <summary>
    /// Closes only the most recently handled client, then stops the listening thread and the
    /// listener.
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
