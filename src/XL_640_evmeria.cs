/*
 * Runs a serial link with one instrument in both directions: incoming bytes are gathered as hex
 * text, each control byte and frame is acknowledged, and a finished message running from 05 to 04
 * is parsed by Insert. Insert saves R record results through Mac_Observation and, on a Q record,
 * calls sendMachineParam, which reads that sample's orders from the database, builds the order
 * message and starts a transfer by writing 05. Each 06 then read in port_DataReceived sends the
 * next framed chunk of sendData, and 04 closes the transfer; load must run first so the handler
 * sits on GlobalData's shared port.
 */
using DataServer;
using System;
using MySql.Data.MySqlClient;
using System.IO.Ports;
using System.Diagnostics;
using System.Data;
using System.Text.RegularExpressions;
using System.Text;

public class XL_640_evmeria
{
    SerialPort port = new SerialPort();
    private string msg = "";    // HexString of command or data
    private string Machine = "";
    private string sendData = "";
    private bool isTransfer = false;
    private string _RequestCode = "";
    /// <summary>
    /// Frame number written before each outgoing chunk: starts at 1, counts up to 7, then wraps to
    /// 0.
    /// </summary>
    int Prefix = 1;
    public string RacNo;
    public string Pos;
    /// <summary>
    /// Accepted pieces of the incoming message as hex text, starting with 05 and growing until 04
    /// is added.
    /// </summary>
    string MsgData = "";
    DataLog dlMsgLog = new DataLog();

    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        // The handler is attached to the port shared through GlobalData, and every write in this
        // class goes to that port.
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            // Reads only the bytes already buffered; a frame split across several events is
            // rebuilt in msg.
            int n = port.BytesToRead;
            byte[] comBuffer = new byte[n];
            port.Read(comBuffer, 0, n);

            string data = Util.ByteArrayToHexString(comBuffer).Trim();
            
            msg = msg.Trim() + " " + data.Trim();
            msg = msg.Trim();
            GlobalData.DisplayData(data);
            // Each read is written to the trace log as text before any framing check.
            dlMsgLog.GeneralLog("XL640:".PadLeft(15, ' ') + Util.HexString2Ascii(data));
            // A lone 05, a frame from 02 to CR LF, and a 04 are each added to MsgData and answered
            // with 06; otherwise text containing 06 clears both buffers. Anything else stays in
            // msg for the next read.
            if (msg == "05")
            {
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
            {
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("04"))
            {
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();

            }
            else if (msg.Contains("06"))
            {
                msg = "";
                MsgData = "";
            }
            MsgData = MsgData.Trim();
            // While an order is being sent, only a read equal to exactly 06 moves the transfer on;
            // any other bytes make the host send 04 and drop what is left of sendData.
            if (isTransfer)
            {
                if (data == "06")
                {
                    if (sendData.Length == 0)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] msg = Util.HexStringToByteArray("04");
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(msg, 0, msg.Length);
                        isTransfer = false;
                    }
                    else if (sendData.Length > 1024)
                    {
                        string exp = Prefix + sendData.Substring(0, 1024);
                        Prefix++;
                        if (Prefix > 7)
                            Prefix = 0;
                        sendData = sendData.Substring(1024);
                        // Frame layout: 0x02, frame number, text, end byte, the checksum from
                        // Util.computeCheckSum over 0x02 through the end byte, then CR LF.
                        exp = Convert.ToChar(0x02).ToString() + exp + Convert.ToChar(0x17).ToString() + Util.computeCheckSum(Convert.ToChar(0x02).ToString() + exp + Convert.ToChar(0x17).ToString()) + "\r\n";
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + exp);
                        GlobalData.DisplayDataReading(exp);
                        byte[] msg = System.Text.Encoding.ASCII.GetBytes(exp);
                        port.Write(msg, 0, msg.Length);
                    }
                    else
                    {
                        string exp = Prefix + sendData;
                        Prefix++;
                        if (Prefix > 7)
                            Prefix = 0;
                        exp = Convert.ToChar(0x02).ToString() + exp + Convert.ToChar(0x03).ToString() + Util.computeCheckSum(Convert.ToChar(0x02).ToString() + exp + Convert.ToChar(0x03).ToString()) + "\r\n";
                        GlobalData.DisplayDataReading(exp);
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + exp);
                        byte[] msg = System.Text.Encoding.ASCII.GetBytes(exp);
                        port.Write(msg, 0, msg.Length);
                        // With sendData empty, the next 06 makes the host send 04 and end the
                        // transfer.
                        sendData = string.Empty;
                    }
                }
                else
                {
                    byte[] msg = Util.HexStringToByteArray("04");
                    port.Write(msg, 0, msg.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                }
            }

            // Frames that arrive without a preceding 05 are dropped here, together with any
            // partial bytes still in msg.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }

            // Insert clears MsgData as its first step, so a finished message is parsed only once.
            if ((MsgData.StartsWith("05") && MsgData.EndsWith("04")))
            {
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
            }
        }
    }

    /// <summary>
    /// Parses a message held as hex text and saves its results; parse errors are written to the
    /// Error log rather than thrown.
    /// </summary>
    public void Insert(string Data)
    {
        #region ASTM Sample Data

        StringBuilder sb = new System.Text.StringBuilder();
        sb.Append("05 02 31 48 7C 60 5E 26 7C 7C 7C 7C 7C 7C 7C 7C 7C 7C 50 7C 45 20 31 33 39 34 2D 39 37 7C 32 30 31 39 31 30 31 30 31 36 33 37 34 32 0D 50 7C 31 7C 30 7C 7C 7C 7C 7C 7C 55 7C 7C 7C 7C 7C 7C 7C 7C 30 7C 30 0D 4F 7C 31 7C 42 49 30 32 39 39 32 36 31 32 5E 30 33 5E 31 5E 31 7C 7C 5E 5E 5E 43 52 50 44 7C 7C 7C 7C 7C 7C 7C 7C 7C 7C 7C 53 45 52 55 4D 0D 52 7C 31 7C 5E 5E 5E 43 52 50 44 7C 4E 41 7C 6D 67 2F 6C 7C 7C 41 7C 4E 7C 46 7C 7C 7C 7C 32 30 31 39 31 30 31 30 31 36 33 37 34 31 0D 43 7C 31 7C 49 7C 49 6E 73 74 72 75 6D 65 6E 74 20 46 6C 61 67 20 41 0D 4C 7C 31 7C 4E 0D 03 37 35 0D 0A 04 ");
        sb.Append("05 02 31 48 7C 60 5E 26 7C 7C 7C 7C 7C 7C 7C 7C 7C 7C 50 7C 45 20 31 33 39 34 2D 39 37 7C 32 30 31 39 31 30 31 30 31 36 33 38 30 31 0D 50 7C 31 7C 30 7C 7C 7C 7C 7C 7C 55 7C 7C 7C 7C 7C 7C 7C 7C 30 7C 30 0D 4F 7C 31 7C 53 45 30 30 33 33 35 38 35 38 5E 30 33 5E 31 5E 32 7C 7C 5E 5E 5E 52 46 44 7C 7C 7C 7C 7C 7C 7C 7C 7C 7C 7C 53 45 52 55 4D 0D 52 7C 31 7C 5E 5E 5E 52 46 44 7C 35 2E 30 7C 49 55 2F 6D 4C 7C 5E 44 45 46 41 55 4C 54 7C 4E 7C 4E 7C 46 7C 7C 7C 7C 32 30 31 39 31 30 31 30 31 36 33 37 35 30 0D 43 7C 31 7C 49 7C 49 6E 73 74 72 75 6D 65 6E 74 20 46 6C 61 67 20 4E 0D 4C 7C 31 7C 4E 0D 03 37 45 0D 0A 04 ");
        sb.Append("05 02 31 48 7C 60 5E 26 7C 7C 7C 7C 7C 7C 7C 7C 7C 7C 50 7C 45 20 31 33 39 34 2D 39 37 7C 32 30 31 39 31 30 31 30 31 36 33 38 31 39 0D 50 7C 31 7C 30 7C 7C 7C 7C 7C 7C 55 7C 7C 7C 7C 7C 7C 7C 7C 30 7C 30 0D 4F 7C 31 7C 42 49 30 32 39 39 31 34 31 35 5E 30 33 5E 31 5E 33 7C 7C 5E 5E 5E 43 52 50 44 60 5E 5E 5E 41 53 4F 44 7C 7C 7C 7C 7C 7C 7C 7C 7C 7C 7C 53 45 52 55 4D 0D 52 7C 31 7C 5E 5E 5E 41 53 4F 44 7C 35 34 39 2E 37 7C 49 55 2F 6D 4C 7C 5E 44 45 46 41 55 4C 54 7C 48 7C 4E 7C 46 7C 7C 7C 7C 32 30 31 39 31 30 31 30 31 36 33 38 30 38 0D 43 7C 31 7C 49 7C 49 6E 73 74 72 75 6D 65 6E 74 20 46 6C 61 67 20 48 0D 52 7C 32 7C 5E 5E 5E 43 52 50 44 7C 31 2E 37 7C 6D 67 2F 6C 7C 5E 44 45 46 41 55 4C 54 7C 4E 7C 4E 7C 46 7C 7C 7C 7C 32 30 31 39 31 30 31 30 31 36 33 37 35 39 0D 43 7C 31 7C 49 7C 49 6E 73 74 72 75 6D 65 6E 74 20 46 6C 61 67 20 4E 0D 4C 7C 31 7C 4E 0D 03 35 39 0D 0A 04 ");
        sb.Append("05 02 31 48 7C 60 5E 26 7C 7C 7C 7C 7C 7C 7C 7C 7C 7C 50 7C 45 20 31 33 39 34 2D 39 37 7C 32 30 31 39 31 30 31 30 31 36 33 38 33 37 0D 50 7C 31 7C 30 7C 7C 7C 7C 7C 7C 55 7C 7C 7C 7C 7C 7C 7C 7C 30 7C 30 0D 4F 7C 31 7C 42 49 30 32 39 39 31 37 30 36 5E 30 33 5E 31 5E 34 7C 7C 5E 5E 5E 41 44 41 7C 7C 7C 7C 7C 7C 7C 7C 7C 7C 7C 53 45 52 55 4D 0D 52 7C 31 7C 5E 5E 5E 41 44 41 7C 36 2E 39 7C 55 2F 4C 7C 5E 44 45 46 41 55 4C 54 7C 4C 7C 4E 7C 46 7C 7C 7C 7C 32 30 31 39 31 30 31 30 31 36 33 38 31 37 0D 43 7C 31 7C 49 7C 49 6E 73 74 72 75 6D 65 6E 74 20 46 6C 61 67 20 4C 0D 4C 7C 31 7C 4E 0D 03 41 36 0D 0A 04 ");

        // When no data is passed, the hex text built above is parsed in its place.
        if (string.IsNullOrEmpty(Data))
            Data = sb.ToString();

        #endregion ASTM Sample Data

        try
        {
            MsgData = "";
            Data = Data.Replace("05", "");
            Data = Data.Replace("04", "");
            Data = Data.Trim();

            Data = Util.HexString2Ascii(Data);
            string[] str1 = Regex.Split(Data, "\r\n");

            Data = "";
            // Splitting on CR LF leaves an empty last element, so the loop stops one short.
            // Substring(2, Length - 5) drops the leading 0x02 and frame number and the trailing
            // end byte and two checksum characters, so a 20-character frame keeps characters 2
            // through 16.
            for (int i = 0; i < str1.Length - 1; i++)
            {
                Data += str1[i].Substring(2, str1[i].Length - 5);
            }
            // The frame pieces are joined before this split on CR, so a record running across a
            // frame border comes out whole.
            str1 = Data.Split('\r');


            string labNo = "";
            Mac_Observation dl = new Mac_Observation();
            for (int i = 0; i < str1.Length; i++)
            {
                if (str1[i].StartsWith("O|"))
                {
                    // The sample id is the first ^ part of field 2 of an O record, so "AB12^7^2"
                    // gives AB12; it applies to each following R record.
                    labNo = str1[i].Split('|')[2].Split('^')[0].Trim();
                }
                else if (str1[i].StartsWith("R|"))
                {
                    string dtentry = "";
                    try
                    {
                        // Field 12 of an R record is the time stamp; if it is empty or the record
                        // has fewer fields, the current time in yyyyMMddHHmmss form is used.
                        dtentry = str1[i].Split('|')[12].Trim();
                        if (string.IsNullOrEmpty(dtentry))
                            dtentry = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayData(ex.Message);
                        dtentry = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    dl.dtentry = dtentry;
                    // The test code is the fourth ^ part of field 2 up to any '/', so "^^^ABC/1"
                    // gives ABC, stored as the machine name, an underscore and ABC; the reading
                    // likewise keeps field 3 up to '/'.
                    string param = str1[i].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                    string reading = str1[i].Split('|')[3].Split('/')[0].Trim();

                    dl.LabNo = labNo;
                    dl.Machine = Machine;
                    dl.Param = Machine + "_" + param;
                    dl.Suffix = "";
                    dl.Reading = reading;
                    dl.AddRecord();
                }
                else if (str1[i].StartsWith("Q|"))
                {
                    // On a Q record, the second ^ part of field 2 is the sample id, so "^X9" gives
                    // X9; the order for it is sent and the loop stops, so later records in this
                    // message are not read.
                    labNo = str1[i].Split('|')[2].Split('^')[1].Trim();
                    RacNo = "";
                    Pos = "";
                    sendMachineParam(labNo.Trim());
                    break;
                }
            }
            // Rows gathered before a Q record are still inserted here, in one call.
            if (dl.dtRecord.Rows.Count > 0)
            {
                dl.Insert();
            }
        }
        catch (Exception ec)
        {
            DataLog errorLog = new DataLog() { strPrefix = "Error" };
            errorLog.GeneralLog(ec.GetBaseException().ToString());
        }
    }

    public void sendMachineParam(string RequestCode)
    {
        _RequestCode = RequestCode;
        // Both values pass through MySqlHelper.EscapeString before going into the quoted arguments
        // of select_MachineOrder; a null is sent as an empty argument.
        DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine ?? "") + "','" + MySqlHelper.EscapeString(RequestCode ?? "") + "','') ");
        
        StringBuilder sbHeader = new StringBuilder();
        StringBuilder sb = new StringBuilder();

        string Name = "", PatientID = "", Age = "", Gender = "";
        for (int i = 0; i < dt.Rows.Count; i++)
        {
            if ((dt.Rows.Count - 1) != i)
            {
                // Tests are joined with a backtick, the same character that follows H| in the
                // header record, so assays 10 and 20 give ^^^10`^^^20.
                sb.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "`");
            }
            else
            {
                sb.Append("^^^" + dt.Rows[i]["AssayNo"].ToString());
            }

            // Name, patient id, age and gender are overwritten on each row, so the last row's
            // values are sent; with no rows they stay empty and the message still goes out, with
            // no tests.
            Name = dt.Rows[i]["Pname"].ToString();
            PatientID = dt.Rows[i]["PatientID"].ToString();
            Age = dt.Rows[i]["Age"].ToString();
            Gender = dt.Rows[i]["Gender"].ToString();
        }



        // Records are separated by CR only; frame numbers, checksums and CR LF are added to each
        // chunk as the transfer runs.
        sbHeader.Append("H|`^&||||||||||P|E 1394-97|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r");
        sbHeader.Append("P|1|0|||" + RequestCode + "|||U||||||||0|0\r");
        sbHeader.Append("O|1|" + RequestCode + "||" + sb.ToString() + "|R||||||A||||SERUM||||||||||O|||||\r");
        sbHeader.Append("C|1|L|" + Name.Trim() + "^" + PatientID + "^" + Age + "^" + Gender + "^|G\r");
        sbHeader.Append("L|1|N\r");
        
        // Nothing is framed yet: the text waits in sendData, the frame counter restarts at 1 and
        // only 05 is written, so the instrument's 06 replies drive the frames in
        // port_DataReceived.
        sendData = sbHeader.ToString();
        new DataLog { strPrefix = "Order" }.GeneralLog(sendData);
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] msg = Util.HexStringToByteArray("05");
        port.Write(msg, 0, msg.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }

    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] msg = Util.HexStringToByteArray("06");
        port.Write(msg, 0, msg.Length);
    }
}
