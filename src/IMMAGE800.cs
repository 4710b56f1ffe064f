/*
 * Handles one instrument on the shared serial port. port_DataReceived acknowledges each ENQ, frame
 * and EOT, gathers the hex text of a whole ENQ…EOT session in MsgData, and passes it to Insert,
 * which unpacks the frames and stores results through Mac_Observation. A Q record makes Insert
 * call sendMachineParam. That method builds an order into sendData, sets isTransfer and writes
 * ENQ, after which each ACK reaching port_DataReceived releases one frame until EOT. The fields
 * msg, MsgData, sendData, isTransfer, Prefix and strIndex are shared by these methods, and load
 * must run first so that port is GlobalData.comPort with the handler attached.
 */
using System;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;
using System.IO.Ports;
using System.Data;
using System.Net.Sockets;
using System.Windows.Forms;


public class IMMAGE800
{
    /// <summary>
    /// Replaced in load by GlobalData.comPort, which is the port every read and write here uses.
    /// </summary>
    SerialPort port = new SerialPort();
    /// <summary>
    /// Hex text, as space-separated pairs, received since the last recognised piece; it is emptied
    /// once moved into MsgData.
    /// </summary>
    string msg = "";
    string Machine = "";
    string sendData = "";
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// Frame number for the next outgoing frame: it starts at 1, counts up to 7, then wraps to 0.
    /// </summary>
    int Prefix = 1;
    /// <summary>
    /// Hex text of the current incoming session; it is kept only while it starts with ENQ (05) and
    /// is parsed once it ends with EOT (04).
    /// </summary>
    string MsgData = "";
    /// <summary>
    /// Index of the next '\n'-separated piece of sendData to send; both places that end a transfer
    /// reset it to 0.
    /// </summary>
    int strIndex = 0;
    DataLog dlMsgLog = new DataLog();
    public string RacNo;
    public string Pos;
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;

        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;
        // Reads only what is buffered now, so one frame can arrive over several events, and msg
        // carries the partial text between them.
        int bytes = port.BytesToRead;
        byte[] buffer = new byte[bytes];
        port.Read(buffer, 0, bytes);
        string recData = Util.ByteArrayToHexString(buffer).Trim();
        msg = msg.Trim() + " " + recData.Trim();
        msg = msg.Trim();
        dlMsgLog.GeneralLog("IMMAGE800:".PadLeft(15,' ') + Util.HexString2Ascii(recData));
        // A lone ENQ opens a session; it is moved to MsgData and acknowledged.
        if (msg == "05")
        {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
        {
            // A frame is complete when msg starts with STX (02) and ends with CR LF (0D 0A); until
            // the CR LF arrives, msg keeps growing across events.
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("04"))
        {
            // EOT closes the session and is also acknowledged.
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.Contains("06"))
        {
            // Any 06 in msg is taken as an ACK from the instrument and discards whatever incoming
            // data was collected.
            msg = "";
            MsgData = "";
        }
        MsgData = MsgData.Trim();
        // While an order is being sent, a bare ACK releases the next frame, and any other input
        // ends the transfer with EOT.
        if (isTransfer)
        {
            if (recData == "06")
            {
                // Split('\n') leaves each record's '\r' inside its piece; EOT is sent once
                // strIndex equals the number of pieces.
                if (sendData.Split('\n').Length == strIndex)
                {
                    GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                    byte[] EOT = Util.HexStringToByteArray("04");
                    Prefix = 1;
                    strIndex = 0;
                    dlMsgLog.GeneralLog("Host:".PadLeft(15,' ') + Util.HexString2Ascii("04"));
                    port.Write(EOT, 0, EOT.Length);

                    isTransfer = false;
                    sendData = "";
                }
                else
                {
                    // The frame number is put in front of the piece, so Prefix 1 and 'H|...\r'
                    // give '1H|...\r'.
                    string msgData = Prefix + sendData.Split('\n')[strIndex];
                    Prefix++;
                    // Frame numbers run 1, 2, …, 7, 0, 1: after frame 7 Prefix becomes 8 and is
                    // set to 0.
                    if (Prefix > 7) Prefix = 0;
                    strIndex++;
                    // The frame is STX + number + record + ETX + the checksum of that STX…ETX text
                    // + CR LF, written as ASCII bytes.
                    msgData = Convert.ToChar(0x02).ToString() + msgData + Convert.ToChar(0x03).ToString() +
                              Util.computeCheckSum(Convert.ToChar(0x02).ToString() + msgData + Convert.ToChar(0x03).ToString()) + "\r\n";
                    GlobalData.DisplayDataReading(msgData);
                    dlMsgLog.GeneralLog("Host:".PadLeft(15,' ') + msgData);
                    byte[] info = Encoding.ASCII.GetBytes(msgData);
                    port.Write(info, 0, info.Length);
                }

            }
            else
            {
                // Any reply other than a bare ACK cancels the transfer and resets the counters, so
                // the next order starts at frame 1.
                byte[] EOT = Util.HexStringToByteArray("04");
                port.Write(EOT, 0, EOT.Length);
                isTransfer = false;
                sendData = "";
                Prefix = 1;
                strIndex = 0;
            }

        }

        // Drops data that arrives outside an ENQ-started session, so MsgData is either empty or
        // begins with 05.
        if (!MsgData.StartsWith("05"))
        {
            MsgData = "";
            msg = "";
        }


        // A complete session is logged as hex, shown as text and then parsed.
        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
        {
            DataLog dlData = new DataLog();
            dlData.strPrefix = "Hex";
            dlData.GeneralLog(MsgData);
            GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
            Insert(MsgData);
        }
 
    }

    public void Insert(string Data)
    {
        try
        {
            MsgData = "";
            // Removes the ENQ and EOT codes from the hex text before it is converted to
            // characters.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            // Each frame ended with CR LF, so the split gives one entry per frame plus a final
            // piece after the last CR LF, which the loop below skips.
            string[] Frames = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            Data = "";
            for (int j = 0; j < Frames.Length - 1; j++)
            {
                // Removes STX and the frame number (2 characters) and ETX with the two checksum
                // characters (3 more): for STX, '1', 'O|…\r', ETX, '4', 'C' only 'O|…\r' is left.
                Data += Frames[j].Substring(2, Frames[j].Length - 5);
            }
            // Record bodies keep their ending '\r', so splitting on it gives one entry per record
            // even when a record spanned frames.
            Frames = Data.Split('\r');
            string labNo;
            string param;
            string reading;

            labNo = "";
            param = "";
            reading = "";

            Mac_Observation obs = new Mac_Observation();
            for (int i = 0; i < Frames.Length; i++)
            {
                if (Frames[i].StartsWith("O|"))
                {
                    // Order record: the text of field 2 before the first '^' becomes the lab
                    // number for the R records that follow.
                    labNo = Frames[i].Split('|')[2].Split('^')[0].Trim();
                }
                else if (Frames[i].StartsWith("R|"))
                {
                    // Example: 'R|1|^^^GLU/1|5.2|mg/dL||N' gives param 'GLU', post '5.2', flow 'N'
                    // and reading 'N5.2'.
                    param = Frames[i].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                    string post = Frames[i].Split('|')[3].Split('/')[0].Trim();
                    string flow = Frames[i].Split('|')[6].Trim();

                    reading = flow + post.Trim();

                    obs.LabNo = labNo.Trim();
                    obs.Machine = Machine.Trim();
                    obs.Param = Machine + "_" + param;
                    obs.Suffix = "";
                    obs.Reading = reading.Trim();
                    obs.AddRecord();
                }
                else if (Frames[i].StartsWith("Q|"))
                {
                    // Query record: the lab number is component 1 of field 2. The order is sent
                    // and the loop stops, so later records of this session are not read.
                    labNo = Frames[i].Split('|')[2].Split('^')[1].Trim();
                    sendMachineParam(labNo);
                    break;
                }

            }
            // Collected results are stored only when at least one R record was added.
            if (obs.dtRecord.Rows.Count > 0) obs.Insert();
        }
        catch (Exception ex)
        {
            // Any parsing failure, such as a missing field, is logged under the Error prefix, and
            // no results from this session are stored.
            DataLog dlErr = new DataLog();
            dlErr.strPrefix = "Error";
            dlErr.GeneralLog(ex.GetBaseException().ToString());
        }

    }
    public void sendMachineParam(string RequestCode)
    {
        string MacNo = "";
        _RequestCode = RequestCode;
        DataTable dtParam;
        dtParam = GlobalData.getOrder(RequestCode);
        StringBuilder MyStringBuilder = new StringBuilder();
        StringBuilder PARAM = new StringBuilder();
        string Pname = "";
        string PtID = "";
        string Age = "";
        string Gender = "";
        // Each order row adds one test, joined by '\': AssayNo 12 and 34 give '^^^12\^^^34'.
        for (int i = 0; i < dtParam.Rows.Count; i++)
        {
            if (dtParam.Rows.Count - 1 != i)
                PARAM.Append("^^^" + dtParam.Rows[i]["AssayNo"].ToString() + "\\");
            else
                PARAM.Append("^^^" + dtParam.Rows[i]["AssayNo"].ToString());
            Pname = dtParam.Rows[i]["Pname"].ToString().Replace(" ", "^");
            PtID = dtParam.Rows[i]["PatientID"].ToString();
            Age = dtParam.Rows[i]["Age"].ToString();
            Gender = dtParam.Rows[i]["Gender"].ToString();
        }
        // When the order has no rows, the test list falls back to '^^^0'.
        if (PARAM.ToString() == "") PARAM.Append("^^^0");
        MyStringBuilder.Append("H|\\^&|||Beckman IMMAGE||||||||1|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
        MyStringBuilder.Append("P|1||" + RequestCode + "||||||||||||||||||||||\r\n");
       
        MyStringBuilder.Append("O|1|" + RequestCode + "||" + PARAM.ToString() + "|R|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||N||||S|||1^1.00|||||||O\r\n");

        MyStringBuilder.Append("L|1|N\r\n");

        // Four records, each ending in CR LF; port_DataReceived sends them one per ACK.
        sendData = MyStringBuilder.ToString();
      
        
        DataLog dlData = new DataLog();
        dlData.strPrefix = "Order";
        dlData.GeneralLog(sendData);
        // Only the frame number is reset here; strIndex is reset where port_DataReceived ends a
        // transfer.
        Prefix = 1;
        // isTransfer is set before ENQ is written so that the instrument's ACK is read as a
        // request for the first frame.
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));

        byte[] ENQ = Util.HexStringToByteArray("05");
        port.Write(ENQ, 0, ENQ.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15,' ') + Util.HexString2Ascii("05"));
    }
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15,' ') + Util.HexString2Ascii("06"));
        byte[] ACK = Util.HexStringToByteArray("06");
        port.Write(ACK, 0, ACK.Length);
    }
}
