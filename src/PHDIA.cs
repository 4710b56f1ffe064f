/*
 * Talks to an analyser over the shared serial port in both directions. load attaches
 * port_DataReceived to GlobalData.comPort. The handler buffers incoming bytes as space-separated
 * hex pairs and acknowledges each ENQ, complete frame and EOT. Once a buffer that began with ENQ
 * ends with EOT, it hands the buffer to Insert. Insert unwraps the frames, stores each R record
 * through Mac_Observation and, when Q records were seen, calls sendMachineParam at the L record.
 * sendMachineParam builds an order into sendData, sets isTransfer and sends ENQ; each later ACK
 * makes the handler send one line of sendData as a numbered frame, ending with EOT.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Data;
using System.Text.RegularExpressions;
using DataServer;
using System.IO.Ports;
using System.Windows.Forms;

public class PHDIA
{
    #region MemberDeclaration
    /// <summary>
    /// Hex pairs received since the last recognised chunk; a frame that arrives over several reads
    /// builds up here until it is complete.
    /// </summary>
    string msg = "";
    string Machine = "";
    string sendData = "";
    /// <summary>
    /// True while an outgoing order is being sent, so the receive handler treats incoming bytes as
    /// replies to the host's frames.
    /// </summary>
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// Frame number placed before each outgoing line; it runs 1 to 7, then wraps to 0.
    /// </summary>
    int Prefix = 1;
    /// <summary>
    /// Hex text of the whole incoming message, starting with 05; cleared once it no longer starts
    /// with 05, and cleared by Insert.
    /// </summary>
    string MsgData = "";
    /// <summary>
    /// Index of the next line of sendData to send; it equals the line count once every line has
    /// gone out.
    /// </summary>
    int strIndex = 0;
    DataLog dlMsgLog = new DataLog();
    #endregion
    #region Constructors
    public PHDIA()
    {
    }
    #endregion
    #region Extra Methods
    private SerialPort port = new SerialPort();
    #endregion
    public string RacNo;
    public string Pos;
    /// <summary>
    /// Must run before any traffic: it opens the shared port, raises DTR and subscribes the
    /// handler, so every other method writes to GlobalData.comPort.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        GlobalData.DtrEnable = true;
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    /// <summary>
    /// Runs for each batch of bytes the port delivers. In a normal exchange, a lone 05 goes into
    /// MsgData and is acknowledged. Frames 02 ... 0D 0A are appended and acknowledged as each one
    /// completes. A final 04 is appended, and MsgData, now starting with 05 and ending with 04,
    /// goes to Insert.
    /// </summary>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int numBytes1 = port.BytesToRead;
            byte[] buff = new byte[numBytes1];
            port.Read(buff, 0, numBytes1);
            // Bytes become hex text such as "02 31 48", so every protocol check below is a string
            // comparison on hex pairs.
            string strM = Util.ByteArrayToHexString(buff).Trim();
            msg = msg.Trim() + " " + strM.Trim();
            msg = msg.Trim();

            dlMsgLog.GeneralLog("PHDIA:".PadLeft(15, ' ') + Util.HexString2Ascii(strM));
            if (strM == "05")
            {
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }
            else
            {
                // A frame counts as complete only when the buffer starts with STX and ends with CR
                // LF; until then the partial frame stays in msg.
                if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
                {
                    MsgData = MsgData + " " + msg;
                    msg = "";
                    SendACK();
                }
                else
                {
                    if (msg.StartsWith("04"))
                    {
                        MsgData = MsgData + " " + msg;
                        msg = "";
                        SendACK();
                    }
                    else
                    {
                        // An incoming ACK resets both buffers, dropping any half-built incoming
                        // message.
                        if (msg.Contains("06"))
                        {
                            msg = "";
                            MsgData = "";
                        }
                    }
                }
            }
            MsgData = MsgData.Trim();

            // While sending, only a read that is exactly 06 moves on to the next frame; any other
            // read makes the host send EOT and abandon the order.
            if (isTransfer)
            {
                if (strM == "06")
                {
                    // Splitting sendData on '\n' gives one entry per record. With one request code
                    // these are H, P, O and L, so strIndex reaching 4 means all frames were
                    // acknowledged and EOT closes the transfer.
                    if (sendData.Split('\n').Length == strIndex)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] buffstart = Util.HexStringToByteArray("04");
                        Prefix = 1;
                        strIndex = 0;
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(buffstart, 0, buffstart.Length);
                        isTransfer = false;
                        sendData = "";
                    }
                    else
                    {
                        // The line keeps its trailing '\r' from the split, so a frame is STX,
                        // number, record, CR, ETX, checksum, CR LF; the checksum covers STX
                        // through ETX.
                        string dataSend = Prefix + sendData.Split('\n')[strIndex];
                        Prefix++;
                        // After frame 7 the number becomes 0, giving the sequence 1..7, 0, 1...
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }
                        strIndex++;
                        dataSend = Convert.ToChar(2).ToString() + dataSend + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + dataSend + Convert.ToChar(3).ToString()) + "\r\n";
                        GlobalData.DisplayDataReading(dataSend);

                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + dataSend);
                        byte[] buff1 = Encoding.ASCII.GetBytes(dataSend);
                        port.Write(buff1, 0, buff1.Length);
                    }

                }
                else
                {
                    byte[] buffstart = Util.HexStringToByteArray("04");
                    port.Write(buffstart, 0, buffstart.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                    strIndex = 0;
                }
            }


            // Bytes that arrive without a preceding ENQ are discarded, which keeps MsgData
            // anchored at a message start.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                DataLog objTrn = new DataLog();
                objTrn.strPrefix = "Hex";
                objTrn.GeneralLog(MsgData);

                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
                msg = "";

            }
        }
    }
    /// <summary>
    /// Data is the hex text of one message from ENQ to EOT; clearing MsgData first lets the next
    /// message start empty.
    /// </summary>
    public void Insert(string Data)
    {
        try
        {

            MsgData = "";
            string msgRecordForRequest = "";

            // Removes every occurrence of the text 05 and 04, then decodes the remaining hex pairs
            // to characters.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);

            string[] strRecord = Regex.Split(Data, "\r\n");
            Data = "";
            // The piece after the last CR LF is skipped. Substring(2, Length - 5) drops STX and
            // the frame number at the front, and ETX plus two checksum characters at the end.
            for (int i = 0; i < strRecord.Length - 1; i++)
            {
                Data += strRecord[i].Substring(2, strRecord[i].Length - 5);
            }
            // Frame bodies are joined and then split on '\r', so a record spread over two frames
            // comes back whole; the piece after the last '\r' is not examined.
            strRecord = Data.Split('\r');

            string LabNo = "";
            Mac_Observation objObservation = new Mac_Observation();


            for (int i = 0; i < strRecord.Length - 1; i++)
            {
                if (strRecord[i].StartsWith("O|"))
                {
                    // The fourth field of the O record is the lab number for every R record that
                    // follows, until the next O record.
                    LabNo = strRecord[i].Split('|')[3].Trim();
                }
                else if (strRecord[i].StartsWith("R|"))
                {
                    string entry = "";
                    try
                    {
                        // Field 12 gives the entry time; when it is blank, or the record is too
                        // short and the index throws, the current time is used.
                        entry = strRecord[i].Split('|')[12].Trim();
                        if (string.IsNullOrEmpty(entry)) entry = System.DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayData(ex.Message);
                        entry = System.DateTime.Now.ToString("yyyyMMddHHmmss");
                    }

                    objObservation.dtentry = entry;
                    // Param is the fourth '^' component of field 2, stored with the machine name
                    // in front, e.g. machine "M1" and "IgE" give "M1_IgE".
                    string Param = strRecord[i].Split('|')[2].Split('^')[3].Trim();
                    string Reading = strRecord[i].Split('|')[3].Split('^')[0].Trim();
                    objObservation.LabNo = LabNo;
                    objObservation.Machine = Machine;
                    objObservation.Param = Machine + "_" + Param;
                    objObservation.Suffix = "";
                    objObservation.Reading = Reading;
                    objObservation.AddRecord();
                }
                else if (strRecord[i].StartsWith("Q|"))
                {
                    // Each query adds the second '^' component of its field 2 with an '@'
                    // terminator, e.g. "A1@B2@".
                    msgRecordForRequest = msgRecordForRequest + strRecord[i].Split('|')[2].Split('^')[1].Trim() + "@";
                }

                if (strRecord[i].StartsWith("L|1|N"))
                {
                    // Orders go out as soon as the terminator record is reached, before this
                    // message's observations are saved below.
                    if (!string.IsNullOrEmpty(msgRecordForRequest)) sendMachineParam(msgRecordForRequest);
                }
            }

            DataLog dlLog = new DataLog();
            dlLog.strPrefix = "BarcodeDetails";
            dlLog.GeneralLog(System.DateTime.Now + " =>  " + LabNo);

            if (objObservation.dtRecord.Rows.Count > 0)
            {
                objObservation.Insert();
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
    /// RequestCode is an '@'-terminated list; the trailing '@' leaves an empty last element, so the
    /// loop stops at Length - 2.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        try
        {

            string[] getRequestcode = RequestCode.Split('@');

            StringBuilder sbOrder = new StringBuilder();
            sbOrder.Append("H|\\^&|||Host|||||||P|1|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");

            for (int i = 0; i <= getRequestcode.Length - 2; i++)
            {
                StringBuilder sbrTemp = new StringBuilder();

                _RequestCode = getRequestcode[i].Trim();

                DataTable dt = GlobalData.getOrder(_RequestCode);

                for (int j = 0; j < dt.Rows.Count; j++)
                {
                    // Tests are joined with a backslash and none follows the last one, e.g. two
                    // rows give "^^^A1^sIgE^1\^^^A2^sIgE^1".
                    if (dt.Rows.Count - 1 != j)
                    {
                        sbrTemp.Append("^^^" + dt.Rows[j]["AssayNo"].ToString() + "^sIgE^1" + @"\");
                    }
                    else
                    {
                        sbrTemp.Append("^^^" + dt.Rows[j]["AssayNo"].ToString() + "^sIgE^1");
                    }
                   
                    string Pname = dt.Rows[j]["Pname"].ToString().Replace(" ", "") + "!!";
                    string PatientID = dt.Rows[j]["PatientID"].ToString();
                    string Age1 = dt.Rows[j]["Age"].ToString().Replace("-", "");
                    string SEX = dt.Rows[j]["Gender"].ToString();
                }

                sbOrder.Append("P|1|" + _RequestCode.Trim() + "|" + _RequestCode.Trim() + "\r\n");

                sbOrder.Append("O|1|" + _RequestCode + "^N^01^5||" + sbrTemp.ToString() + "|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||||N||1||||||||||||O\r\n");

                
            }
            // The L record ends with '\r' only, so splitting sendData on '\n' still yields it as
            // the last line.
            sbOrder.Append("L|1|N\r");

            sendData = sbOrder.ToString();
            sendData = sbOrder.ToString();
            DataLog dlLog = new DataLog();
            dlLog.strPrefix = "Order";
            dlLog.GeneralLog(sendData);

            // Only ENQ is sent here; the frames follow one per ACK from the receive handler, which
            // needs isTransfer set before that ACK arrives.
            Prefix = 1;
            isTransfer = true;
            GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
            byte[] buffstart = Util.HexStringToByteArray("05");
            port.Write(buffstart, 0, buffstart.Length);
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
        }
        catch (Exception ex)
        {
            GlobalData.DisplayDataReading(ex.Message);
        }

    }

    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] buff = Util.HexStringToByteArray("06");
        port.Write(buff, 0, buff.Length);
    }
}
