/*
 * Runs two analyzer links that receive ASTM-style records and hand the results to Mac_Observation
 * for storage. IFlush1800_ASTM listens on a TCP port and acknowledges the analyzer's ENQ and
 * LF-ended packets. It collects the hex text of a message from ENQ (05) to EOT (04) and parses it
 * in Insert. A query (Q) record instead calls SendMachineParam, which builds an order and sends it
 * one frame per ACK that the analyzer returns. The fields msg, sendData, Prefix, strIndex and
 * isTransfer carry this state between reads. IQ300Smart does the receiving half over the shared
 * serial port, acknowledging each frame and parsing the message once it reaches EOT.
 */
using DataServer;
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.IO;
using MySql.Data.MySqlClient;
using System.Windows.Forms;
using System.IO.Ports;
using System.Diagnostics;


public class IFlush1800_ASTM
{
    //TCP listenner
    private System.Net.Sockets.TcpListener tcpListener;
    /// <summary>
    /// Held by a client handler for its whole session, so only one connection at a time reads the
    /// socket and uses the shared message state.
    /// </summary>
    private readonly object connLock = new object();
    private System.Threading.Thread listenThread;
    private System.Text.ASCIIEncoding encoder;
    private NetworkStream clientStream;
    private TcpClient tcpClient;
    private DataLog dl = new DataLog();
    private DataLog dlMsgLog = new DataLog();
    /// <summary>
    /// Hex text of the incoming message, joined across reads with spaces until it spans ENQ to EOT.
    /// </summary>
    string msg = "";
    string Machine = "";
    string Pos = "";
    /// <summary>
    /// True while an order built by SendMachineParam is being sent; each ACK from the analyzer then
    /// releases the next frame.
    /// </summary>
    bool isTransfer = false;
    /// <summary>
    /// Order being sent; each of its lines, split on '\n', becomes one frame.
    /// </summary>
    string sendData = "";
    /// <summary>
    /// Frame number put in front of each outgoing frame; it counts 1 to 7 and then wraps to 0.
    /// </summary>
    int Prefix = 1;
    string _RequestCode = "";
    /// <summary>
    /// Index of the next line of sendData to frame.
    /// </summary>
    int strIndex = 0;
    string rec_msg = "";
    /// <summary>
    /// Reads the Machine and PortNo settings, binds a listener to every local interface on that
    /// port and starts the accept loop on its own thread; any failure is logged and rethrown to the
    /// caller.
    /// </summary>
    public void load()
    {
        try
        {
            Machine = Util.getApp("Machine");
            dlMsgLog.strPrefix = "Trace";
            tcpListener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new System.Threading.Thread(new System.Threading.ThreadStart(ListenForClients));
            listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + System.DateTime.Now);
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
            throw ex;
        }
    }

    /// <summary>
    /// Accepts connections forever and gives each one its own handler thread; the handlers then
    /// queue on connLock.
    /// </summary>
    private void ListenForClients()
    {
        tcpListener.Start();
        while (true)
        {
            //blocks until a client has connected to the server
            TcpClient client = tcpListener.AcceptTcpClient();
            //create a thread to handle communication with connected client
            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            clientThread.Start(client);
        }
    }

    private void HandleClientComm(object client)
    {
        // Closing the previous client before waiting on the lock makes that connection's blocked
        // Read throw, so its handler breaks out of its loop and releases connLock for this one.
        TcpClient previous = tcpClient;
        if (previous != null) previous.Close();
        lock (connLock)
        {
        tcpClient = (TcpClient)client;
        clientStream = tcpClient.GetStream();
        // A new connection starts with no partial message.
        msg = "";
        Byte[] aRecBytes = new Byte[4096];

        while (true)
        {
            int bytesRead = 0;
            try
            {
                bytesRead = clientStream.Read(aRecBytes, 0, 4096);
            }
            catch
            {
                //a socket error has occured
                break;
            }
            if (bytesRead == 0)
            {
                break; //the client has disconnected from the server
            }

            try
            {
                // SendMsg and SendAck use this encoder, so nothing can be sent before at least one
                // read has set it.
                encoder = new ASCIIEncoding();

                Debug.WriteLine(encoder.GetString(aRecBytes, 0, bytesRead));

                // The whole 4096-byte buffer is converted, not just bytesRead, so the text is cut
                // at the first "00" to drop the zero-filled tail.
                string strLine = Util.ByteArrayToHexString(aRecBytes);
                int nPos = strLine.IndexOf("00");
                if (nPos == -1) nPos = strLine.Length;
                strLine = strLine.Substring(0, nPos).Trim();

                // A fresh zeroed buffer keeps bytes from a longer earlier read out of the next
                // conversion.
                aRecBytes = new byte[4096];
                GlobalData.DisplayData(strLine);
                rec_msg = strLine;


                dlMsgLog.GeneralLog("Machine:".PadLeft(15, ' ') + Util.HexString2Ascii(rec_msg));


                // While an order is being sent, an ACK (06) releases the next frame, or EOT (04)
                // once every line is out; any other reply ends the transfer with EOT and resets
                // the counters.
                if (isTransfer)
                {
                    if (rec_msg == "06")
                    {

                        // Every line has been framed. With the four lines H, P, O and L, the first
                        // ACK (the reply to ENQ) sends H, strIndex reaches 4 after the fourth ACK,
                        // and the fifth ACK gets EOT.
                        if (sendData.Split('\n').Length == strIndex)
                        {
                            Prefix = 1;
                            strIndex = 0;
                            SendMsg(clientStream, Convert.ToChar(4).ToString());
                            isTransfer = false;
                            sendData = "";

                        }
                        else
                        {
                            // The frame number goes first: Prefix 1 and the header line give
                            // "1H|\^&...". Each line still ends with the CR left by the split on
                            // '\n'.
                            string frame = Prefix + sendData.ToString().Split('\n')[strIndex];
                            // A line holding ETB (23) is an intermediate frame and gets no ETX.
                            // Both kinds get a checksum over STX, the frame and any ETX, followed
                            // by CR LF.
                            if (frame.Contains(Convert.ToChar(23).ToString()))
                            {
                                Prefix++;
                                // After 7 the number wraps to 0, so frames run 1..7, 0, 1 and so
                                // on.
                                if (Prefix > 7)
                                {
                                    Prefix = 0;
                                }
                                strIndex++;
                                frame = Convert.ToChar(2).ToString() + frame + Util.computeCheckSum(Convert.ToChar(2).ToString() + frame) + "\r\n";
                                SendMsg(clientStream, frame);
                            }
                            else
                            {
                                Prefix++;
                                if (Prefix > 7)
                                {
                                    Prefix = 0;
                                }
                                strIndex++;
                                frame = Convert.ToChar(2).ToString() + frame + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + frame + Convert.ToChar(3).ToString()) + "\r\n";
                                SendMsg(clientStream, frame);
                            }
                        }
                    }
                    else
                    {
                        SendMsg(clientStream, Convert.ToChar(4).ToString());
                        isTransfer = false;
                        sendData = "";
                        Prefix = 1;
                        strIndex = 0;
                    }
                }

                // The analyzer's ENQ, and any packet ending in LF (0A), is answered with a single
                // ACK.
                if (strLine.StartsWith("05") || strLine.EndsWith("0A"))//-- Sending ACK from Here
                {
                    dl.strPrefix = "log";
                    SendAck(clientStream);
                }

                msg = msg + ' ' + strLine;
                msg = msg.Trim();

                // Text that does not begin with ENQ is dropped, so the analyzer's ACKs during a
                // transfer and stray bytes are not kept.
                if (!msg.StartsWith("05"))
                {
                    msg = "";
                }

                // A complete message, from ENQ to EOT, is parsed and then cleared.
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
                DataLog dl = new DataLog();
                dl.GeneralLog(ex.Message);
            }
        }
        }
    }

    /// <summary>
    /// Shows and logs the outgoing text, then writes it as ASCII to the given stream.
    /// </summary>
    private void SendMsg(NetworkStream clientStream, string msg)
    {
        GlobalData.DisplayDataReading(msg);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + msg);
        //Send
        byte[] aRecBytes = encoder.GetBytes(msg);
        clientStream.Write(aRecBytes, 0, aRecBytes.Length);
    }

    /// <summary>
    /// Writes a single ACK byte (6); it is logged but not shown on the display.
    /// </summary>
    private void SendAck(NetworkStream clientStream)
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Convert.ToChar(6));
        byte[] aRecBytes = encoder.GetBytes(Convert.ToChar(6).ToString());
        clientStream.Write(aRecBytes, 0, aRecBytes.Length);
    }


    /// <summary>
    /// Parses a complete hex message. It converts the text to ASCII, strips the framing from each
    /// CR LF-ended frame, joins the records and reads them one by one. Results from R records are
    /// collected and stored in one call at the end.
    /// </summary>
    public void Insert(string Data)
    {
        msg = "";
        try
        {
            Data = Util.HexString2Ascii(Data);

            string[] dataSplit = Regex.Split(Data, "\r\n");
            Data = "";
            // The piece after the final CR LF, which holds EOT, is skipped. Every other piece
            // loses its first two and last three characters: STX + "2" + "R|1|..." + CR + ETX +
            // two checksum characters gives "R|1|...\r".
            for (int index = 0; index < dataSplit.Length - 1; index++)
            {
                Data += dataSplit[index].Substring(2, dataSplit[index].Length - 5);
            }
            // Records are separated by the CR that each one keeps at its end.
            dataSplit = Data.Split('\r');
            string barcode = "";
            Machine = Util.getApp("Machine");
            Mac_Observation mac_Observation = new Mac_Observation();
            // The empty element after the final CR is skipped.
            for (int index = 0; index < dataSplit.Length - 1; index++)
            {
                try
                {
                    if (dataSplit[index].StartsWith("O|"))
                    {
                        // The order record's value at index 3 is the specimen barcode given to the
                        // result records that follow it.
                        barcode = dataSplit[index].Split('|')[3].Trim();
                    }
                    else if (dataSplit[index].StartsWith("R|"))
                    {
                        // The test code is the first '^' component at index 2 and the value the
                        // first component at index 3; the stored parameter becomes Machine + "_" +
                        // test code.
                        string param = dataSplit[index].Split('|')[2].Split('^')[0].Trim();
                        string readings = dataSplit[index].Split('|')[3].Split('^')[0].Trim();
                        mac_Observation.LabNo = barcode;
                        mac_Observation.Param = Machine + "_" + param;
                        mac_Observation.Machine = Machine;

                        mac_Observation.Reading = readings;
                        mac_Observation.AddRecord();
                    }
                    else if (dataSplit[index].StartsWith("Q|"))
                    {
                        // A query record asks for orders. Its barcode is the second '^' component
                        // at index 2; the reply starts at once, and parsing stops.
                        barcode = dataSplit[index].Split('|')[2].Split('^')[1].Trim();
                        SendMachineParam(barcode);
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // A bad record is logged under Errorinsert, and the loop goes on with the next
                    // one.
                    DataLog dl = new DataLog();
                    dl.strPrefix = "Errorinsert";
                    dl.GeneralLog(ex.ToString());
                }
            }

            // Storage is called only when at least one result was added.
            if (mac_Observation.dtRecord.Rows.Count > 0)
            {
                mac_Observation.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog dl = new DataLog();
            dl.GeneralLog(ex.Message);
        }

    }

    /// <summary>
    /// Builds the ASTM order for a barcode from the select_MachineOrder rows. It then starts the
    /// transfer by setting isTransfer and sending ENQ; HandleClientComm sends the frames as the
    /// analyzer ACKs.
    /// </summary>
    public void SendMachineParam(string RequestCode)
    {
        // INDEX.txt in the application folder holds the next order sequence number; a missing or
        // empty file gives 1.
        string path = System.AppDomain.CurrentDomain.BaseDirectory + "INDEX.txt";
        if (!File.Exists(path))
            File.CreateText(path).Close();
        string[] ReadData = File.ReadAllLines(path);
        Int32 Index = ReadData.Length > 0 ? int.Parse(ReadData[0]) : 1;

        _RequestCode = RequestCode;
        DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine) + "','" + MySqlHelper.EscapeString(RequestCode) + "','') ");
        StringBuilder query = new StringBuilder();
        StringBuilder sb = new StringBuilder();
        string Pname = "";
        string Pat_ID = "";
        // Each row adds AssayNo^AssayNo^1.000000^, joined with '\' except after the last: assays
        // 12 and 15 give 12^12^1.000000^\15^15^1.000000^. The patient name (spaces removed) and ID
        // come from the last row.
        for (int i = 0; i < dt.Rows.Count; i++)
        {
            if (dt.Rows.Count - 1 != i)
            {
                sb.Append(dt.Rows[i]["AssayNo"].ToString() +
                 "^" + dt.Rows[i]["AssayNo"].ToString() + "^1.000000^\\");
            }
            else
            {
                sb.Append(dt.Rows[i]["AssayNo"].ToString() +
                 "^" + dt.Rows[i]["AssayNo"].ToString() + "^1.000000^");
            }
            Pname = dt.Rows[i]["Pname"].ToString().Replace(" ", "").Trim();
            Pat_ID = dt.Rows[i]["PatientID"].ToString();
        }
        // With no tests, an order with an empty test field is still sent, and the sequence number
        // is not advanced.
        if (string.IsNullOrEmpty(sb.ToString()))
        {
            query = new StringBuilder();
            query.Append("H|\\^&|||^^|||||||QA|1394" + " 97|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
            query.Append("P|0||" + Pat_ID + "|" + Pname + "||19870518^0^Y||||B|||||||||||||||||||||||^^^WEST\r\nO|1|2^2|" + RequestCode + "||" + sb.ToString() + "|Serum|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||||N||||||||||||||Q\r\n");
            query.Append("L|1|N\r");
        }
        else
        {
            query.Append("H|\\^&|||^^|||||||QA|1394" + " 97|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
            query.Append("P|0||" + Pat_ID + "|" + Pname + "||19870518^0^Y||||B|||||||||||||||||||||||^^^WEST\r\n");
            // The O record carries the sequence number twice, as 7^7; INDEX.txt is then rewritten
            // with 8.
            query.Append("O|1|" + (Index).ToString() + "^" + (Index).ToString() + "|" + RequestCode + "|" + sb.ToString() +
                "|R|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||1.0|||||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|Serum|CCL|BIO|1.000000|||||||Q|||||\r\n");
            // The L record ends in CR only, so it becomes the last of the four lines when sendData
            // is split on '\n'.
            query.Append("L|1|N\r");
            Index++;
            File.WriteAllText(path, Index.ToString());
        }
        sendData = query.ToString();
        DataLog dl = new DataLog();
        dl.strPrefix = "ORDER";
        dl.GeneralLog(sendData);

        // Frame numbering restarts at 1 for the new order.
        Prefix = 1;
        isTransfer = true;
        SendMsg(clientStream, Convert.ToChar(5).ToString());
    }

    /// <summary>
    /// Closes the current client, which ends its handler's Read, then aborts the accept thread and
    /// stops the listener.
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

/// <summary>
/// Receives results over the serial port held by GlobalData. It acknowledges ENQ and each complete
/// frame, and parses the message when it reaches EOT.
/// </summary>
public class IQ300Smart
{
    SerialPort port = new SerialPort();
    /// <summary>
    /// Hex text of the current frame, built across DataReceived events until it forms a whole
    /// frame.
    /// </summary>
    string msg = "";
    string Machine = "";
    /// <summary>
    /// Hex text of the frames of the current message, starting with ENQ (05).
    /// </summary>
    string MsgData = "";
    DataLog dlMsgLog = new DataLog();
    public DataLog DlMsgLog
    {
        get { return dlMsgLog; }
        set { dlMsgLog = value; }
    }
    public string RacNo;
    public string Pos;

    /// <summary>
    /// Enables DTR, opens the shared port and subscribes to its data events; reading begins with
    /// the first event.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        DlMsgLog.strPrefix = "Trace";
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;
        // Reads only the bytes available now; a frame can arrive over several events, so it is
        // appended to msg.
        Int32 noOfBytesToRead = port.BytesToRead;
        Byte[] rx_buffer = new byte[noOfBytesToRead];
        port.Read(rx_buffer, 0, noOfBytesToRead);
        string strLine = Util.ByteArrayToHexString(rx_buffer).Trim();

        msg = msg.Trim() + ' ' + strLine.Trim();
        msg = msg.Trim();
        GlobalData.DisplayData(strLine);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(strLine));


        DlMsgLog.GeneralLog("IQ300Smart:".PadLeft(15, ' ') + Util.HexString2Ascii(strLine));

        // A lone ENQ opens a message, and text starting with STX (02) and ending in CR LF is a
        // whole frame; both are ACKed. EOT is kept without an ACK, and text containing ACK (06)
        // clears everything.
        if (msg == "05")
        {
            MsgData = MsgData + ' ' + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith( "02") && msg.EndsWith("0D 0A"))
        {
            MsgData = MsgData + ' ' + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("04"))
        {
            MsgData = MsgData + ' ' + msg;
            msg = "";
        }
        else if (msg.Contains("06"))
        {
            msg = "";
            MsgData = "";
        }

        MsgData = MsgData.Trim();
        // A message must start with ENQ; anything else is discarded along with the current frame.
        if (!MsgData.StartsWith("05"))
        {
            MsgData = "";
            msg = "";
        }

        // ENQ to EOT is a full message, and Insert clears MsgData.
        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
        {
            Insert(MsgData);
            msg = "";
        }
    }

    /// <summary>
    /// Removes the ENQ, EOT, STX and ETX hex codes, converts the rest to ASCII and splits on CR LF.
    /// Each piece starts with the frame number, so Substring(1) is checked for the record type.
    /// </summary>
    public void Insert(string Data)
    {
        try
        {
            MsgData = "";
            msg = "";
            Data = Data.Replace("05", "").Replace("04", "").Replace("02", "").Replace("03", "").Trim();
            Data = Util.HexString2Ascii(Data);

            string[] dataSplit = Regex.Split(Data, "\r\n");
            Data = "";

            string barcode = "";
            string Readings = "", param = "";
            Mac_Observation mac_Observation = new Mac_Observation();
            string datetime = "";
            for (int index = 0; index < dataSplit.Length - 1; index++)
            {
                // Patient record: the barcode is at index 3, taking its first '^' component when
                // it has several.
                if (dataSplit[index].Substring(1).StartsWith("P|"))
                {
                    barcode = dataSplit[index].Split('|')[3].Trim();
                    if (barcode.Contains("^"))
                        barcode = dataSplit[index].Split('|')[3].Split('^')[0].Trim();
                    DataLog dlMsgLog = new DataLog();
                    dlMsgLog.strPrefix = "BarcodeDetails";
                    dlMsgLog.GeneralLog(DateTime.Now + " =>  " + barcode);
                }
                else if (dataSplit[index].Substring(1).StartsWith("O|") && dataSplit[index].Split('|')[15].Trim().Contains("QC"))
                {
                    // A QC order record names the control instead, joining components 2 and 3 of
                    // index 15 with '-', so A^B^LOT^L1 gives LOT-L1.
                    barcode = dataSplit[index].Split('|')[15].Split('^')[2].Trim() +"-"+ dataSplit[index].Split('|')[15].Split('^')[3].Trim();
                    DataLog dlMsgLog = new DataLog();
                    dlMsgLog.strPrefix = "BarcodeDetails";
                    dlMsgLog.GeneralLog(DateTime.Now + " =>  " + barcode);
                }
                else if (dataSplit[index].Substring(1).StartsWith("R|"))
                {
                    try
                    {
                        // Timestamp from index 12. An empty value keeps the previous one, and a
                        // record too short to have index 12 uses the current time as
                        // yyyyMMddHHmmss.
                        string value = dataSplit[index].Split('|')[12].Trim();
                        if (!string.IsNullOrEmpty(value))
                            {datetime = value;}
                    }
                    catch (Exception e2)
                    {
                        GlobalData.DisplayData(e2.Message);
                        datetime = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    mac_Observation.dtentry = datetime;
                    // The test code is component 3 of index 2; the reading is index 3 as it
                    // stands.
                    param = dataSplit[index].Split('|')[2].Split('^')[3].Trim();
                    Readings = dataSplit[index].Split('|')[3].Trim();
                    mac_Observation.LabNo = barcode;
                    mac_Observation.Machine = Machine;
                    mac_Observation.Param = Machine + "_" + param;
                    mac_Observation.Suffix = "";
                    mac_Observation.Reading = Readings;
                    mac_Observation.AddRecord();
                }
            }
            if (mac_Observation.dtRecord.Rows.Count > 0)
            {
                mac_Observation.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "Error";
            dl.GeneralLog(ex.GetBaseException().ToString());
        }
    }

    /// <summary>
    /// Writes one ACK byte (06) to the port.
    /// </summary>
    private void SendACK()
    {
        DlMsgLog.GeneralLog(DateTime.Now + " " + "Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] senddata = Util.HexStringToByteArray("06");
        port.Write(senddata, 0, senddata.Length);
    }
}
