/*
 * Connects a laboratory analyzer on a serial port to the database using ASTM-style framing.
 * Incoming bytes are buffered as hex text, and each ENQ, complete STX…CR LF frame and EOT is
 * acknowledged. A message that runs from ENQ to EOT goes to Insert, which stores the results and,
 * on a query record, calls sendMachineParam. That method builds an order, sets the transfer state
 * and sends ENQ, after which the receive handler sends one frame per ACK from the analyzer. load
 * must run first so that port is the shared, open port.
 */
using DataServer;
using System;
using System.Text;
using MySql.Data.MySqlClient;
using System.IO.Ports;
using System.Data;
using System.Text.RegularExpressions;

public class XL_640
{
    public string RacNo;
    public string Pos;
    /// <summary>
    /// Replaces the field-initialised port with GlobalData.comPort, so later writes and
    /// DataReceived events all use the shared port.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    SerialPort port = new SerialPort();
    /// <summary>
    /// A frame may arrive across several events, so bytes are appended to msg until one of the
    /// tests below matches.
    /// </summary>
    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int Length = port.BytesToRead;
            Byte[] Buffer = new Byte[Length];
            port.Read(Buffer, 0, Length);
            string hex = Util.ByteArrayToHexString(Buffer).Trim();

            msg = msg.Trim() + " " + hex.Trim();
            msg = msg.Trim();

            dlMsgLog.GeneralLog("XL640:".PadLeft(15, ' ') + Util.HexString2Ascii(hex));
            // A lone ENQ (05) opens a message; it is kept in MsgData and acknowledged.
            if (msg == "05")
            {
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
            {
                // A frame is complete once it starts with STX (02) and ends with CR LF (0D 0A).
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("04"))
            {
                // EOT (04) ends the message and is still acknowledged.
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.Contains("06"))
            {
                // An ACK (06) from the analyzer discards both buffers, since it is answering the
                // host rather than sending data.
                msg = "";
                MsgData = "";
            }
            MsgData = MsgData.Trim();

            // While an order is being sent, each analyzer reply decides the next step: a lone ACK
            // releases the next frame, and anything else aborts.
            if (isTransfer == true)
            {
                if (hex == "06")
                {
                    if (sendData.Length == 0)
                    {
                        // Nothing is left to send, so EOT closes the transfer.
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));

                        Byte[] AckData_1 = Util.HexStringToByteArray("04");
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(AckData_1, 0, AckData_1.Length);
                        isTransfer = false;
                    }
                    else if (sendData.Length > 1024)
                    {
                        // Long orders go out in 1024-character chunks as intermediate frames
                        // ending in ETB (23). For example, a 2500-character order is sent as
                        // frames 1 and 2 with ETB, then frame 3 of 452 characters with ETX, then
                        // EOT on the next ACK.
                        string hro = Prefix + sendData.Substring(0, 1024);
                        Prefix++;
                        // Frame numbers run 1 to 7, then 0, and continue modulo 8.
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }
                        sendData = sendData.Substring(1024);

                        // Frame layout is STX, frame digit, text, ETB, the checksum of STX through
                        // ETB, then CR LF.
                        hro = Convert.ToChar(2).ToString() + hro + Convert.ToChar(23).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + hro + Convert.ToChar(23).ToString()) + "\r\n";
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + hro);

                        GlobalData.DisplayDataReading(hro);
                        Byte[] AckData_2 = UnicodeEncoding.ASCII.GetBytes(hro);
                        port.Write(AckData_2, 0, AckData_2.Length);
                    }
                    else
                    {
                        // The last or only chunk ends with ETX (3); emptying sendData makes the
                        // next ACK send EOT.
                        string hro = Prefix + sendData;
                        Prefix++;
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }

                        hro = Convert.ToChar(2).ToString() + hro + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + hro + Convert.ToChar(3).ToString()) + "\r\n";

                        GlobalData.DisplayDataReading(hro);
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + hro);
                        Byte[] AckData_2 = UnicodeEncoding.ASCII.GetBytes(hro);
                        port.Write(AckData_2, 0, AckData_2.Length);
                        sendData = "";
                    }
                }
                else
                {
                    // Any other reply sends EOT, drops the pending text and resets the frame
                    // number to 1.
                    Byte[] AckData_1 = Util.HexStringToByteArray("04");
                    port.Write(AckData_1, 0, AckData_1.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                }
            }
            // Anything collected without a leading ENQ is discarded, so a message is only
            // assembled from its ENQ onward.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }
            // A full ENQ…EOT message is displayed, logged as hex and parsed.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                DataLog dl = new DataLog();
                dl.strPrefix = "hex";
                dl.GeneralLog(MsgData);
                Insert(MsgData);
                msg = "";
            }
        }
    }
    string msg = "";
    string Machine = "";

    /// <summary>
    /// Parses one ENQ…EOT message held as hex text, saving each result and answering any query.
    /// </summary>
    public void Insert(string Data)
    {
        try
        {
            MsgData = "";
            // ENQ and EOT tokens are removed before the hex is converted to ASCII.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] str = Regex.Split(Data, "\r\n");
            Data = "";
            // Splitting on CR LF leaves an empty last element, hence Length - 1. Each frame loses
            // STX and the frame digit at the front, and ETX or ETB plus two checksum characters at
            // the end. For example, STX "1H|…" CR ETX "A5" becomes "H|…" CR.
            for (int m = 0; m < str.Length - 1; m++)
            {
                Data += str[m].Substring(2, str[m].Length - 5);
            }
            // Frame texts are joined before splitting on CR, so a record cut across two frames is
            // rejoined first.
            str = Data.Split('\r');
            string labno = "";
            Mac_Observation ob = new Mac_Observation();
            for (int m = 0; m < str.Length; m++)
            {
                if (str[m].StartsWith("O|"))
                {
                    // In an O record, the first component of the third field is the lab number
                    // used by the R records that follow.
                    labno = str[m].Split('|')[2].Split('^')[0].Trim();
                }
                else if (str[m].StartsWith("R|"))
                {
                    // The test code is the fourth component of the third field, and the value is
                    // the fourth field; both are cut at any '/'. For example, "R|1|^^^GLU/1|95/x"
                    // gives GLU and 95.
                    string Param = str[m].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                    string Reading = str[m].Split('|')[3].Split('/')[0].Trim();
                    ob.LabNo = labno;
                    ob.Machine = Machine;
                    ob.Param = Machine + "_" + Param;
                    ob.Suffix = "";
                    ob.Reading = Reading;
                    ob.AddRecord();
                    // The UIBC and IRON codes come from config, and their values are kept in
                    // fields so that the pair can be combined later.
                    if (Param == Util.getApp("UIBC"))
                    {
                        uibc = Reading.Trim();
                        labno3 = labno.Trim();
                    }
                    if (Param == Util.getApp("IRON"))
                    {
                        iron = Reading.Trim();
                        labno2 = labno.Trim();
                    }

                    // UREA also yields a UREABUN record: the reading divided by 2.14 and rounded
                    // to 2 places, so 42.8 gives 20.
                    if (Param == "UREA")
                    {
                        ob.LabNo = labno.Trim();
                        ob.Machine = Machine.Trim();
                        ob.Suffix = "";
                        ob.Param = Machine + "_UREABUN";
                        Reading = Util.GetString(Math.Round(Util.GetDouble(Util.GetDouble(Reading) / 2.14), 2));
                        ob.Reading = Reading.Trim();
                        ob.AddRecord();
                    }

                    // When both values are held for the current lab number, MTIBC is their sum
                    // (UIBC 250 and IRON 80 give 330), and clearing them ensures the sum is
                    // written once.
                    if ((uibc != "") && (iron != "") && labno2 == labno && labno3 == labno)
                    {
                        Reading = Util.GetString(Util.GetDouble(uibc) + Util.GetDouble(iron));
                        ob.LabNo = labno.Trim();
                        ob.Machine = Machine.Trim();
                        ob.Suffix = "";
                        ob.Param = Machine + "_MTIBC";
                        ob.Reading = Reading.Trim();
                        ob.AddRecord();
                        uibc = "";
                        iron = "";
                    }
                }
                else if (str[m].StartsWith("Q|"))
                {
                    // A Q record is a query whose request code is the second component of the
                    // third field; the order is sent and parsing stops.
                    labno = str[m].Split('|')[2].Split('^')[1].Trim();
                    RacNo = "";
                    Pos = "";
                    sendMachineParam(labno.Trim());
                    break;
                }
            }
            // All rows added by AddRecord are written in a single Insert, and only when at least
            // one result was seen.
            if (ob.dtRecord.Rows.Count > 0)
            {
                ob.Insert();
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged, including those thrown by sendMachineParam, and the message
            // is dropped because MsgData was already cleared.
            DataLog dl = new DataLog();
            dl.strPrefix = "Error";
            dl.GeneralLog(ex.GetBaseException().ToString());
        }
    }
    string sendData = "";
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// Builds the order for a requested sample from select_MachineOrder and starts the transfer.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        _RequestCode = RequestCode;
        string SampleType = "SERUM";
        DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine ?? "") + "','" + MySqlHelper.EscapeString(RequestCode ?? "") + "','') ");

        StringBuilder sb = new StringBuilder();
        StringBuilder sb1 = new StringBuilder();
        string PatientName = "";
        string PatientID = "";
        string Age = "";
        string Gender = "";
        // SampleType becomes Urine when the first row's VialID equals any comma-separated entry in
        // config. With no rows, dt.Rows[0] throws and no ENQ is sent.
        string[] SampleSplits = Util.getApp("SampleType").Split(',');
        for (int i = 0; i < SampleSplits.Length; i++)
        {
            if (dt.Rows[0]["VialID"].ToString() == SampleSplits[i].ToString())
            {
                SampleType = "Urine";
            }
        }

        for (int i = 0; i < dt.Rows.Count; i++)
        {
            // Assay codes are joined with a backtick, the repeat delimiter declared in the H
            // record, so two rows give "^^^A1`^^^A2".
            if ((dt.Rows.Count - 1) != i)
            {
                sb1.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "`");
            }
            else
            {
                sb1.Append("^^^" + dt.Rows[i]["AssayNo"].ToString());
            }

            // These values are overwritten on every row, so the last row's values are sent.
            PatientName = dt.Rows[i]["Pname"].ToString();
            PatientID = dt.Rows[i]["PatientID"].ToString();
            Age = dt.Rows[i]["Age"].ToString();
            Gender = dt.Rows[i]["Gender"].ToString();
        }
        sb.Append("H|`^&||||||||||P|E 1394-97|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r");
        sb.Append("P|1|0||||||U||||||||0|0\r");
        sb.Append("O|1|" + RequestCode + "||" + sb1.ToString() + "|R||||||A||||" + SampleType + "||||||||||O|||||\r");
        sb.Append("C|1|L|" + PatientName.Trim() + "^" + RequestCode + "^" + Age + "^" + Gender + "^|G\r");
        sb.Append("L|1|N\r");
        sendData = sb.ToString();
        DataLog dl = new DataLog();
        dl.strPrefix = "Order";
        dl.GeneralLog(sendData);
        // The frame number and transfer flag are set before ENQ goes out, so the handler treats
        // the analyzer's ACK as permission to send frame 1.
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        Byte[] RecordData = Util.HexStringToByteArray("05");
        port.Write(RecordData, 0, RecordData.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }

    /// <summary>
    /// Holds the ASTM frame digit, cycling 0 to 7.
    /// </summary>
    int Prefix = 1;
    /// <summary>
    /// Holds the incoming message from ENQ onward as space-separated hex.
    /// </summary>
    string MsgData = "";
    DataLog dlMsgLog = new DataLog();

    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        Byte[] AckData = Util.HexStringToByteArray("06");
        port.Write(AckData, 0, AckData.Length);
    }
    string uibc = "";
    string iron = "";
    string labno2 = "";
    string labno3 = "";

}
