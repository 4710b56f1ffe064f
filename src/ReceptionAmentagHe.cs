/*
 * Three serial drivers for Vitros analyzers that exchange framed LIS2-A style records over the
 * shared COM port. Each one collects a transmission from ENQ to EOT and acknowledges its parts,
 * turns result records into Mac_Observation rows, and answers a query record with an order built
 * from the select_MachineOrder procedure. load() must run first, because it reads the machine
 * name, opens GlobalData.comPort and hooks port_DataReceived, which drives all later work.
 * Received bytes are kept as space-separated hex text in msg and MsgData. The outgoing records sit
 * in sendData and go out one frame per ACK, with strIndex, Prefix and isTransfer shared between
 * the send method and the receive handler. The classes differ in how they classify samples, in
 * their header text and in the test that ends sending.
 */
using DataServer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;
using System.Data;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Diagnostics;

/// <summary>
/// Handles one instrument connection. Its fields carry the receive buffers and the outgoing order
/// state from one serial event to the next.
/// </summary>
public class Vitros5600_RALLEVIO
{
    private SerialPort port = new SerialPort();
    /// <summary>
    /// Hex text of the frame now arriving, such as "02 31 48". It is cleared once a control byte or
    /// a complete frame ending in CR LF is recognised.
    /// </summary>
    string msg = string.Empty;
    string Machine = string.Empty;
    string sendData = string.Empty;
    public string RacNo;
    public string Pos;
    /// <summary>
    /// True from the host's ENQ until the order is fully sent or the instrument replies with
    /// anything other than ACK. While it is true, each incoming ACK releases the next frame.
    /// </summary>
    bool isTransfer = false;
    string _RequestCode = string.Empty;
    /// <summary>
    /// Frame number written right after STX. It starts at 1, counts to 7, then wraps to 0.
    /// </summary>
    int Prefix = 1;
    /// <summary>
    /// The whole incoming transmission as hex text, from the ENQ token "05" through the EOT token
    /// "04".
    /// </summary>
    string MsgData = string.Empty;
    /// <summary>
    /// Index of the next record to send, counted over sendData split on '\n'.
    /// </summary>
    int strIndex = 0;
    DataLog dlMsgLog = new DataLog();
    StringBuilder sb = new StringBuilder();
    /// <summary>
    /// Sender field taken from the instrument's H record and echoed in the reply header.
    /// </summary>
    string SenderName = string.Empty;
    public void load()
    {
        // The machine name from configuration selects orders and prefixes every stored parameter,
        // so load must run before any data arrives.
        Machine = Util.getApp("Machine");

        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen)
            return;

        // Reads everything buffered now. One event may hold part of a frame or several bytes,
        // which is why the text is gathered in msg.
        int bytes = port.BytesToRead;
        byte[] buffer = new byte[bytes];
        port.Read(buffer, 0, bytes);

        string hexString = Util.ByteArrayToHexString(buffer).Trim();
        // Appends the new bytes as space-separated hex, so chunks split across events join into
        // one frame string.
        msg = msg.Trim() + " " + hexString.Trim();
        msg = msg.Trim();
        dlMsgLog.GeneralLog("Vitros5600:".PadLeft(15, ' ') + Util.HexString2Ascii(hexString));
        // An ENQ on its own opens a transmission. It is added to MsgData and answered with ACK.
        if (msg == "05")
        {
            MsgData += " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
        {
            // A frame is complete when the hex text starts with STX and ends with CR LF. It is
            // kept and acknowledged.
            MsgData += " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("04"))
        {
            // EOT closes the transmission, and this class acknowledges it as well.
            MsgData += " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.Contains("06"))
        {
            // An ACK from the instrument answers the host's own sending, so both buffers are
            // dropped instead of storing it as data.
            msg = "";
            MsgData = "";
        }
        MsgData = MsgData.Trim();

        if (isTransfer)
        {
            // Only a chunk that is exactly the ACK byte releases the next frame. Any other reply
            // goes to the abort branch below.
            if (hexString == "06")
            {
                // Every record in sendData ends in "\r\n", so four records split into five pieces
                // with an empty last one. After four frames strIndex is 4, EOT ends the send and
                // the counters are reset for the next query.
                if (sendData.Split('\n').Length - 1 == strIndex)
                {
                    GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                    byte[] send = Util.HexStringToByteArray("04");
                    Prefix = 1;
                    strIndex = 0;
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                    port.Write(send, 0, send.Length);
                    isTransfer = false;
                    sendData = "";
                }
                else
                {
                    // Each piece keeps its trailing '\r', so the frame text is the number followed
                    // by the record and CR, such as "1H|...\r".
                    string src = Prefix + sendData.Split('\n')[strIndex];
                    Prefix++;
                    // Keeps the frame number to one digit: 1 to 7, then 0, 1 and so on.
                    if (Prefix > 7) Prefix = 0;

                    strIndex++;
                    // Wraps the text as STX, text and ETX, followed by the checksum that
                    // Util.computeCheckSum computes over STX through ETX, then CR LF.
                    src = Convert.ToChar(2).ToString() + src + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + src + Convert.ToChar(3).ToString()) + "\r\n";
                    GlobalData.DisplayDataReading(src);
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + src);
                    byte[] buffer1 = System.Text.ASCIIEncoding.ASCII.GetBytes(src);
                    port.Write(buffer1, 0, buffer1.Length);
                }
            }
            else
            {
                // Anything other than ACK while sending aborts the send: EOT is written and the
                // send state is reset, so a later query starts again at frame 1 with the first
                // record.
                byte[] send = Util.HexStringToByteArray("04");
                port.Write(send, 0, send.Length);
                isTransfer = false;
                sendData = "";
                Prefix = 1;
                strIndex = 0;
            }
        }

        // Data that did not begin with ENQ is thrown away, including any partial frame held in
        // msg.
        if (!MsgData.StartsWith("05"))
        {
            MsgData = "";
            msg = "";
        }


        // ENQ at the start and EOT at the end mean a whole transmission is buffered.
        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "HEXA";
            dl.GeneralLog(MsgData + "\r\n" + Util.HexString2Ascii(MsgData));

            GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
            // Insert clears MsgData and may begin a reply through SendMachineParam.
            Insert(MsgData);
        }
    }

    /// <summary>
    /// Turns a buffered hex transmission into records, stores the results it holds and answers the
    /// first query record it finds.
    /// </summary>
    public void Insert(string Data)
    {
        try
        {
            MsgData = "";
            // Removes the ENQ and EOT tokens so only the hex of the frames remains.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            // Each frame ends in CR LF. The piece after the last one is empty, and the loop below
            // skips it.
            string[] msgHex = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < msgHex.Length - 1; i++)
            {
                // Strips STX and the frame number at the front and ETX plus two checksum
                // characters at the end. A frame of nine characters, STX "1P|1" CR ETX and two
                // checksum characters, yields "P|1\r".
                Data += msgHex[i].Substring(2, msgHex[i].Length - 5);
            }
            // The joined frame texts are split on the record terminator CR into separate records.
            msgHex = Data.Split('\r');
            string LabNo = "";
            string ParamReading = "";
            string Param = "";
            Mac_Observation observation = new Mac_Observation();
            for (int i = 0; i < msgHex.Length; i++)
            {
                if(msgHex[i].StartsWith("H|"))
                {
                    // Field index 4 of the header becomes the sender: "H|\^&|||NAME" splits into
                    // H, \^&, two empty fields and NAME.
                    SenderName = msgHex[i].Split('|')[4];
                }
                if (msgHex[i].StartsWith("O|"))
                {
                    // The specimen ID is the first '^' component of field index 2. It applies to
                    // each following result record until the next O record.
                    LabNo = msgHex[i].Split('|')[2].Trim().Split('^')[0];//barcodeno
                }
                else if (msgHex[i].StartsWith("R|"))
                {

                    string dtentry = "";
                    try
                    {
                        // Field index 12 of the result record is its timestamp. If that field is
                        // blank or the record is too short, the current time in yyyyMMddHHmmss is
                        // used.
                        dtentry = msgHex[i].Split('|')[12].Trim();
                        if (string.IsNullOrEmpty(dtentry)) dtentry = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayData(ex.Message);
                        dtentry = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    observation.dtentry = dtentry;
                    try
                    {
                        // For "R|1|^^^1.0+GLU+1.0|5.2|", field index 2 split on '^' gives
                        // "1.0+GLU+1.0", whose second '+' part is "GLU", and the reading is field
                        // index 3, "5.2". A malformed record is logged and skipped.
                        Param = msgHex[i].Split('|')[2].Split('^')[3].Split('+')[1].Trim();
                        ParamReading = msgHex[i].Split('|')[3].Trim();//ParamReading
                    }
                    catch (Exception exRec)
                    {
                        new DataLog() { strPrefix = "ExceptionInsert" }.GeneralLog(exRec.ToString());
                        continue;
                    }
                    observation.LabNo = LabNo;
                    observation.Machine = Machine;
                    // The stored parameter name is the machine name, an underscore and the assay
                    // code.
                    observation.Param = Machine + "_" + Param;
                    observation.Suffix = "";
                    observation.Reading = ParamReading;
                    // Each result is added to the same observation, and the rows are saved
                    // together after the loop.
                    observation.AddRecord();
                }
                else if (msgHex[i].StartsWith("Q|"))
                {
                    // For "Q|1|^SID1||", the second '^' component of field index 2, "SID1", is the
                    // specimen to look up. The loop stops at the first query, so records after it
                    // are not read.
                    LabNo = msgHex[i].Split('|')[2].Split('^')[1].Trim();

                    SendMachineParam(LabNo);
                    break;
                }
            }
            // Saves the rows only when at least one result record was parsed.
            if (observation.dtRecord.Rows.Count > 0)
                observation.Insert();
        }
        catch (Exception ex)
        {
            DataLog dlMachine = new DataLog();
            dlMachine.strPrefix = "ExceptionInsert";
            dlMachine.GeneralLog(ex.ToString());
        }
    }

    /// <summary>
    /// Builds the order reply for a queried specimen, stores it in sendData and writes ENQ. The
    /// frames then follow, driven by the instrument's ACKs in port_DataReceived.
    /// </summary>
    public void SendMachineParam(string RequestCode)
    {
        string Type = "";
        _RequestCode = RequestCode.Trim();
        string Clsify = "5";
        // The sample class comes from the first substring that matches, in this order. "CSF12"
        // matches "CSF" before the "F" test and gives 2, "AF3" gives 7, and a code containing none
        // of them keeps 5.
        if (_RequestCode.Contains("U"))
        {
            Clsify = "3";
        }
        else if (_RequestCode.Contains("AF"))
        {
            Clsify = "7";
        }
        else if (_RequestCode.Contains("CSF"))
        {
            Clsify = "2";
        }
        else if (_RequestCode.Contains("F") || _RequestCode.Contains("PP") || _RequestCode.Contains("R"))
        {
            Clsify = "6";
        }
        else if (_RequestCode.Contains("WB"))
        {
            Clsify = "4";
        }
        // Both arguments are escaped with MySqlHelper before they go into the CALL text. Each
        // returned row supplies an AssayNo.
        DataTable DTOrderLog = Util_local.getDT("CALL select_MachineOrder('" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(Machine ?? "") + "','" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(RequestCode.Trim()) + "','') ");

        sb = new StringBuilder();
        // The header echoes SenderName from the last H record received, so the field stays empty
        // until the instrument has sent one.
        sb.Append("H|\\^&|||"+ SenderName+"||||||||LIS2-A|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
        sb.Append("P|1" + "|\r\n");
        StringBuilder SBAssayNo = new StringBuilder();
        if (DTOrderLog.Rows.Count > 0)
        {
            for (int ctr = 0; ctr < DTOrderLog.Rows.Count; ctr++)
            {
                DataRow dr = DTOrderLog.Rows[ctr];
                if (ctr < DTOrderLog.Rows.Count)
                    SBAssayNo.Append(Util.GetString(dr["AssayNo"]) + "+1.0\\");
                else
                    SBAssayNo.Append(Util.GetString(dr["AssayNo"]) + "+1.0");
            }
            string strSB = "";
            // For rows with AssayNo 101 and 102 the builder holds "101+1.0\102+1.0\". Removing the
            // last character gives "101+1.0\102+1.0".
            if (SBAssayNo.ToString().EndsWith("\\"))
                strSB = SBAssayNo.ToString().Remove(SBAssayNo.Length - 1);
            // The order's time field is set one hour before now, and Clsify fills the sample-type
            // field.
            sb.Append("O|1|" + _RequestCode.Trim() + Type + "||^^^1.0+" + strSB + "|R||" + DateTime.Now.AddHours(-1).ToString("yyyyMMddHHmmss") + "||||N||||" + Clsify + "||||||||||O\r\n");
                        
            sb.Append("L|1|\r\n");
        }
        else
        {

            // With no orders the reply is rebuilt from scratch with the placeholder test "0.0+1.0"
            // and action code C, and it is also written to the default log.
            sb = new StringBuilder();
            sb.Append("H|\\^&|||" + SenderName + "||||||||LIS2-A|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
            sb.Append("P|1" + "\r\n");
            sb.Append("O|1|" + _RequestCode.Trim() + Type + "||^^^1.0+" + "0.0+1.0" + "|R||" + DateTime.Now.AddHours(-1).ToString("yyyyMMddHHmmss") + "||||C||||" + Clsify + "||||||||||O\r\n");

            
            sb.Append("L|1|N\r\n");

            DataLog dlMachine = new DataLog();
            dlMachine.GeneralLog(sb.ToString());
        }

        // port_DataReceived splits this string on '\n' to get one frame per record.
        sendData = sb.ToString();


        DataLog dl = new DataLog();
        dl.strPrefix = "Order";
        dl.GeneralLog(sendData);

        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
        byte[] send = Util.HexStringToByteArray("05");
        port.Write(send, 0, send.Length);
        // Set after the ENQ is written, so the instrument's ACK is taken as a request for the
        // first frame.
        isTransfer = true;
    }

    /// <summary>
    /// Writes a single ACK byte to the port and logs it.
    /// </summary>
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] test = Util.HexStringToByteArray("06");
        port.Write(test, 0, test.Length);
    }

    /// <summary>
    /// Sums character codes from the last STX, which resets the sum, through the first ETX or ETB,
    /// adds 3, and returns the sum mod 256 as two uppercase hex digits. For STX "1A" ETX the sum is
    /// 49+65+3 = 117, plus 3 gives 120, and the result is "78".
    /// </summary>
    public string computeCheckSum(string frame)
    {
        string result = "00";
        int sum = 0;
        bool bEnded = false;
        for (int i = 0; i < frame.Length; i++)
        {
            //convert each char in the string into an ascii int value.
            int aiChar = Convert.ToInt32(frame[i]);

            switch (aiChar)
            {
                case 0x02: sum = 0; break;
                case 0x03: sum += aiChar; bEnded = true; break;
                case 0x17: sum += aiChar; bEnded = true; break;
                default: sum += aiChar; break;
            }
            if (bEnded)
                break;
        }

        // Take modulus 256 of the sum and convert the sum to a hex string
        sum += 3;//for ETX
        if (sum > 0)
            result = Convert.ToString((sum % 256), 16).ToUpper();
        return result.Length == 1 ? "0" + result : result;
    }
}

/// <summary>
/// Runs the same receive-and-reply cycle as the class above, with a fixed header sender and its own
/// order of sample classification.
/// </summary>
public class Vitros5600_met
{
    private SerialPort port = new SerialPort();
    string msg = string.Empty;
    string Machine = string.Empty;
    string sendData = string.Empty;
    public string RacNo;
    public string Pos;
    bool isTransfer = false;
    string _RequestCode = string.Empty;
    int Prefix = 1;
    string MsgData = string.Empty;
    int strIndex = 0;
    DataLog dlMsgLog = new DataLog();
    StringBuilder sb = new StringBuilder();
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
        if (!port.IsOpen)
            return;

        int bytes = port.BytesToRead;
        byte[] buffer = new byte[bytes];
        port.Read(buffer, 0, bytes);

        string hexString = Util.ByteArrayToHexString(buffer).Trim();
        msg = msg.Trim() + " " + hexString.Trim();
        msg = msg.Trim();
        dlMsgLog.GeneralLog("Vitros5600:".PadLeft(15, ' ') + Util.HexString2Ascii(hexString));
        if (msg == "05")
        {
            MsgData += " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
        {
            MsgData += " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("04"))
        {
            // EOT is added to MsgData but not acknowledged in this class.
            MsgData += " " + msg;
            msg = "";
        }
        else if (msg.Contains("06"))
        {
            msg = "";
            MsgData = "";
        }
        MsgData = MsgData.Trim();
        if (isTransfer)
        {
            if (hexString == "06")
            {

                // The records end in "\r\n", so the last split piece is empty and Length - 1
                // equals the number of records to send.
                if (sendData.Split('\n').Length - 1 == strIndex)
                {
                    GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                    byte[] send = Util.HexStringToByteArray("04");
                    Prefix = 1;
                    strIndex = 0;
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                    port.Write(send, 0, send.Length);
                    isTransfer = false;
                    sendData = "";
                }
                else
                {
                    string src = Prefix + sendData.Split('\n')[strIndex];
                    Prefix++;
                    if (Prefix > 7)
                    {
                        Prefix = 0;
                    }
                    strIndex++;
                    src = Convert.ToChar(2).ToString() + src + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + src + Convert.ToChar(3).ToString()) + "\r\n";
                    GlobalData.DisplayDataReading(src);
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + src);
                    byte[] buffer1 = System.Text.ASCIIEncoding.ASCII.GetBytes(src);
                    port.Write(buffer1, 0, buffer1.Length);
                }
            }
            else
            {
                byte[] send = Util.HexStringToByteArray("04");
                port.Write(send, 0, send.Length);
                isTransfer = false;
                sendData = "";
                Prefix = 1;
                strIndex = 0;
            }
        }

        // A transmission that did not open with ENQ is discarded together with any partial frame.
        if (!MsgData.StartsWith("05"))
        {
            MsgData = "";
            msg = "";
        }


        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "hex";
            dl.GeneralLog(MsgData);
            GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
            Insert(MsgData);
        }
    }
    /// <summary>
    /// Parses records the same way as the class above, but reads no header field and sets no
    /// timestamp on the observation.
    /// </summary>
    public void Insert(string Data)
    {
        try
        {
            MsgData = "";
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] msgHex = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < msgHex.Length - 1; i++)
            {
                // Removes STX and the frame number in front, and ETX plus the two checksum
                // characters behind.
                Data += msgHex[i].Substring(2, msgHex[i].Length - 5);
            }
            msgHex = Data.Split('\r');
            string LabNo = "";
            Mac_Observation observation = new Mac_Observation();
            for (int i = 0; i < msgHex.Length; i++)
            {
                if (msgHex[i].StartsWith("O|"))
                {
                    LabNo = msgHex[i].Split('|')[2].Trim().Split('^')[0];
                }
                else if (msgHex[i].StartsWith("R|"))
                {
                    string Param, ParamReading;
                    try
                    {
                        // The assay code is the second '+' part of the fourth '^' component of
                        // field index 2, and the reading is field index 3. A bad record is logged
                        // and skipped.
                        Param = msgHex[i].Split('|')[2].Split('^')[3].Split('+')[1].Trim();
                        ParamReading = msgHex[i].Split('|')[3].Trim();
                    }
                    catch (Exception exRec)
                    {
                        new DataLog() { strPrefix = "exceptionInsert" }.GeneralLog(exRec.ToString());
                        continue;
                    }

                    observation.LabNo = LabNo;
                    observation.Machine = Machine;
                    observation.Param = Machine + "_" + Param;
                    observation.Suffix = "";
                    observation.Reading = ParamReading;
                    observation.AddRecord();
                }
                else if (msgHex[i].StartsWith("Q|"))
                {
                    // The specimen to look up is the second '^' component of field index 2.
                    // Processing stops after the first query.
                    LabNo = msgHex[i].Split('|')[2].Split('^')[1].Trim();
                    sendMachineParam(LabNo);
                    break;
                }
            }
            if (observation.dtRecord.Rows.Count > 0)
            {
                observation.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog dlMachine = new DataLog();
            dlMachine.strPrefix = "exceptionInsert";
            dlMachine.GeneralLog(ex.ToString());
        }
    }
    /// <summary>
    /// Builds the order reply, stores it in sendData and writes ENQ so the receive handler can send
    /// frames one per ACK.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {

        string Type = "";
        _RequestCode = RequestCode.Trim();
        string Clsify = "5";
        // The first match wins in the order U, D, WB, AF, CSF. "UD1" gives 3, "D9" gives 6, and a
        // code with none of these keeps 5.
        if (_RequestCode.Contains("U"))
        {
            Clsify = "3";
        }
        else if (_RequestCode.Contains("D"))
        {
            Clsify = "6";
        }
        else if (_RequestCode.Contains("WB"))
        {
            Clsify = "4";
        }
        else if (_RequestCode.Contains("AF"))
        {
            Clsify = "7";
        }
        else if (_RequestCode.Contains("CSF"))
        {
            Clsify = "2";
        }
        DataTable DTOrderLog = Util_local.getDT("CALL select_MachineOrder('" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(Machine ?? "") + "','" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(RequestCode.Trim()) + "','') ");

        sb = new StringBuilder();
        // This header carries a fixed sender name instead of one echoed from the instrument.
        sb.Append("H|\\^&|||LISHOST||||||||LIS2-A|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
        sb.Append("P|1" + "\r\n");
        StringBuilder SBAssayNo = new StringBuilder();
        if (DTOrderLog.Rows.Count > 0)
        {
            for (int ctr = 0; ctr < DTOrderLog.Rows.Count; ctr++)
            {
                DataRow dr = DTOrderLog.Rows[ctr];
                if (ctr < DTOrderLog.Rows.Count)
                    SBAssayNo.Append(Util.GetString(dr["AssayNo"]) + "+1.0\\");
                else
                    SBAssayNo.Append(Util.GetString(dr["AssayNo"]) + "+1.0");
            }
            string strSB = "";
            if (SBAssayNo.ToString().EndsWith("\\"))
                strSB = SBAssayNo.ToString().Remove(SBAssayNo.Length - 1);
            // The order record carries a fixed requested time instead of the current one.
            sb.Append("O|1|" + _RequestCode.Trim() + Type + "||^^^1.0+" + strSB + "|R||20130415110157||||N||||" + Clsify + "||||||||||O\r\n");
            sb.Append("L|1|N\r\n");
        }
        else
        {
            // With no orders, the placeholder test "0.0+1.0" is sent under a different header
            // sender, and the reply is written to the default log.
            sb = new StringBuilder();
            sb.Append("H|\\^&|||LABSITE||||||||LIS2-A|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
            sb.Append("P|1" + "\r\n");
            sb.Append("O|1|" + _RequestCode.Trim() + Type + "||^^^1.0+" + "0.0+1.0" + "|R||20130415110157||||N||||" + Clsify + "||||||||||O\r\n");
            sb.Append("L|1|N\r\n");

            DataLog dlMachine = new DataLog();
            dlMachine.GeneralLog(sb.ToString());
        }

        sendData = sb.ToString();

        // Only the ENQ marker goes to this log, not the order text.
        DataLog dl = new DataLog();
        dl.strPrefix = "1234";
        dl.GeneralLog("[ENQ]");

        byte[] send = Util.HexStringToByteArray("05");
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
        port.Write(send, 0, send.Length);
        // From here on, each ACK from the instrument makes the receive handler send the next
        // record.
        isTransfer = true;

    }

    private void SendACK()
    {

        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] test = Util.HexStringToByteArray("06");
        port.Write(test, 0, test.Length);

    }

    /// <summary>
    /// Resets the sum at STX, adds codes up to and including ETX or ETB, adds 3, and pads the hex
    /// result to two digits, so a sum of 261 gives "05".
    /// </summary>
    public string computeCheckSum(string frame)
    {
        string result = "00";
        int sum = 0;
        bool bEnded = false;
        for (int i = 0; i < frame.Length; i++)
        {
            //convert each char in the string into an ascii int value.
            int aiChar = Convert.ToInt32(frame[i]);

            switch (aiChar)
            {
                case 0x02: sum = 0; break;
                case 0x03: sum += aiChar; bEnded = true; break;
                case 0x17: sum += aiChar; bEnded = true; break;
                default: sum += aiChar; break;
            }
            if (bEnded)
                break;
        }

        // Take modulus 256 of the sum and convert the sum to a hex string
        sum += 3;//for ETX
        if (sum > 0)
            result = Convert.ToString((sum % 256), 16).ToUpper();
        return result.Length == 1 ? "0" + result : result;
    }
}

/// <summary>
/// Same protocol cycle again. Here the sample type comes from configuration matched against the
/// order's VialID, and the last record is ended with CR only.
/// </summary>
public class VitrosFusion
{
    private SerialPort port = new SerialPort();
    string msg = string.Empty;
    string Machine = string.Empty;
    string sendData = string.Empty;
    public string RacNo;
    public string Pos;
    bool isTransfer = false;
    string _RequestCode = string.Empty;
    int Prefix = 1;
    string MsgData = string.Empty;
    int strIndex = 0;
    DataLog dlMsgLog = new DataLog();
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
        if (!port.IsOpen)
            return;

        int bytes = port.BytesToRead;
        byte[] buffer = new byte[bytes];
        port.Read(buffer, 0, bytes);

        string hexString = Util.ByteArrayToHexString(buffer).Trim();
        msg = msg.Trim() + " " + hexString.Trim();
        msg = msg.Trim();
        dlMsgLog.GeneralLog("VitrosFusion:".PadLeft(15, ' ') + Util.HexString2Ascii(hexString));
        if (msg == "05")
        {
            MsgData += " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
        {
            MsgData += " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("04"))
        {
            // EOT completes MsgData without an ACK being sent back.
            MsgData += " " + msg;
            msg = "";
        }
        else if (msg.Contains("06"))
        {
            msg = "";
            MsgData = "";
        }
        MsgData = MsgData.Trim();
        if (isTransfer)
        {
            if (hexString == "06")
            {

                // The last record ends in "\r" with no '\n', so Split('\n') leaves no empty tail.
                // Four records give four pieces, and EOT is sent once strIndex reaches 4.
                if (sendData.Split('\n').Length == strIndex)
                {
                    GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                    byte[] send = Util.HexStringToByteArray("04");
                    Prefix = 1;
                    strIndex = 0;
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                    port.Write(send, 0, send.Length);
                    isTransfer = false;
                    sendData = "";
                }
                else
                {
                    string src = Prefix + sendData.Split('\n')[strIndex];
                    Prefix++;
                    if (Prefix > 7)
                    {
                        Prefix = 0;
                    }
                    strIndex++;
                    src = Convert.ToChar(2).ToString() + src + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + src + Convert.ToChar(3).ToString()) + "\r\n";
                    GlobalData.DisplayDataReading(src);
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + src);
                    byte[] buffer1 = System.Text.ASCIIEncoding.ASCII.GetBytes(src);
                    port.Write(buffer1, 0, buffer1.Length);
                }
            }
            else
            {
                byte[] send = Util.HexStringToByteArray("04");
                port.Write(send, 0, send.Length);
                isTransfer = false;
                sendData = "";
                Prefix = 1;
                strIndex = 0;
            }
        }

        if (!MsgData.StartsWith("05"))
        {
            MsgData = "";
            msg = "";
        }


        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
        {
            GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
            Insert(MsgData);
        }
    }
    public void Insert(string Data)
    {
        try
        {
            MsgData = "";
            // Removes the ENQ and EOT tokens before the hex is converted to text.
            Data = Data.Replace("05", "").Replace("04", "").Replace("\u0002", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] msgHex = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < msgHex.Length - 1; i++)
            {
                Data += msgHex[i].Substring(2, msgHex[i].Length - 5);
            }
            msgHex = Data.Split('\r');
            string LabNo = "";
            Mac_Observation observation = new Mac_Observation();
            for (int i = 0; i < msgHex.Length; i++)
            {
                if (msgHex[i].StartsWith("O|"))
                {
                    LabNo = msgHex[i].Split('|')[2].Trim().Split('^')[0];
                }
                else if (msgHex[i].StartsWith("R|"))
                {
                    string Param, ParamReading;
                    try
                    {
                        Param = msgHex[i].Split('|')[2].Split('^')[3].Split('+')[1].Trim();
                        ParamReading = msgHex[i].Split('|')[3].Trim();
                    }
                    catch (Exception exRec)
                    {
                        GlobalData.DisplayDataReading(exRec.Message);
                        continue;
                    }

                    observation.LabNo = LabNo;
                    observation.Machine = Machine;
                    observation.Param = Machine + "_" + Param;
                    observation.Suffix = "";
                    observation.Reading = ParamReading;
                    observation.AddRecord();
                }
                else if (msgHex[i].StartsWith("Q|"))
                {
                    // The query field is trimmed before being split, and its second '^' component
                    // is the specimen ID.
                    LabNo = msgHex[i].Split('|')[2].Trim().Split('^')[1];
                    this.sendMachineParam(LabNo);
                    break;
                }
            }
            if (observation.dtRecord.Rows.Count > 0)
            {
                observation.Insert();
                // The saved rows are cleared from dtRecord after the insert.
                observation.dtRecord.Clear();
            }
        }
        catch (Exception ex)
        {
            GlobalData.DisplayDataReading(ex.Message);
        }
    }
    /// <summary>
    /// Builds and starts sending the order reply. Any exception is shown on screen with the method
    /// where it was thrown.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        try
        {
            // The default sample type is 1. It becomes 3 only when the first order row's VialID
            // appears in the SampleType list.
            string Type = "1";
            _RequestCode = RequestCode;
            DataTable DTOrderLog = Util_local.getDT("CALL select_MachineOrder('" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(Machine ?? "") + "','" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(RequestCode ?? "") + "','') ");
            // With SampleType set to "SER,PL" and a first row whose VialID is "PL", the type
            // becomes 3.
            string[] TypeSample = Util.getApp("SampleType").Split(',');
            for (int ctrtype = 0; ctrtype < TypeSample.Length; ctrtype++)
            {
                if (DTOrderLog.Rows.Count > 0 && DTOrderLog.Rows[0]["VialID"].ToString() == TypeSample[ctrtype].ToString())
                {
                    Type = "3";
                }
            }

            StringBuilder AssayNo = new StringBuilder();
            StringBuilder sb = new StringBuilder();

            AssayNo = new StringBuilder();
            if (DTOrderLog.Rows.Count > 0)
            {
                for (int ctr = 0; ctr < DTOrderLog.Rows.Count; ctr++)
                {

                    // Every row except the last is followed by a backslash, so rows 101 and 102
                    // give "101+1.0\102+1.0".
                    if (!(DTOrderLog.Rows.Count - 1 == ctr))
                    {
                        AssayNo.Append(DTOrderLog.Rows[ctr]["assayno"].ToString() + "+1.0" + "\\");
                    }
                    else
                    {
                        AssayNo.Append(DTOrderLog.Rows[ctr]["assayno"].ToString() + "+1.0");
                    }
                }
            }
            else
            {
                // When there are no orders, the placeholder test "0.0+1.0" is requested.
                AssayNo.Append("0.0+1.0");
            }

            sb.Append("H|\\^&|||V51||||||||E 1394-97|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
            sb.Append("P|1" + "\r\n");
            sb.Append("O|1|" + _RequestCode + "||^^^1.0+");
            sb.Append(AssayNo.ToString());
            sb.Append("|R||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||||N||||" + Type + "||||||||||O\r\n");
            // The terminator record ends with CR only, which the end-of-send test above depends
            // on.
            sb.Append("L|1|N\r");
            sendData = sb.ToString();

            DataLog dl = new DataLog();
            dl.strPrefix = "1234";
            dl.GeneralLog("[ENQ]");

            byte[] send = Util.HexStringToByteArray("05");
            port.Write(send, 0, send.Length);
            // Set after ENQ is written, so the next ACK releases frame 1.
            isTransfer = true;
        }
        catch (Exception ex)
        {
            GlobalData.DisplayDataReading(ex.ToString() + "\n" + ex.TargetSite.ToString());
        }
    }

    private void SendACK()
    {

        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] test = Util.HexStringToByteArray("06");
        port.Write(test, 0, test.Length);

    }

    /// <summary>
    /// Sums codes from STX through ETX or ETB, adds 3, and returns the total mod 256 as two
    /// uppercase hex digits.
    /// </summary>
    public string computeCheckSum(string frame)
    {
        string result = "00";
        int sum = 0;
        bool bEnded = false;
        for (int i = 0; i < frame.Length; i++)
        {
            //convert each char in the string into an ascii int value.
            int aiChar = Convert.ToInt32(frame[i]);

            switch (aiChar)
            {
                case 0x02: sum = 0; break;
                case 0x03: sum += aiChar; bEnded = true; break;
                case 0x17: sum += aiChar; bEnded = true; break;
                default: sum += aiChar; break;
            }
            if (bEnded)
                break;
        }

        // Take modulus 256 of the sum and convert the sum to a hex string
        sum += 3;//for ETX
        if (sum > 0)
            result = Convert.ToString((sum % 256), 16).ToUpper();
        return result.Length == 1 ? "0" + result : result;
    }
}
