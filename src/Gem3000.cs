/*
 * Runs a framed serial exchange with an analyser: it receives result and query messages and
 * answers queries with orders. Each DataReceived event turns the incoming bytes into hex text.
 * Outside a transfer, fragments are joined in msg, and complete ENQ, frame and EOT units are
 * collected in MsgData, with an ACK sent after most of them; a finished ENQ-to-EOT session goes to
 * Insert. Insert strips the framing, stores R records through Mac_Observation, and on a Q record
 * calls sendMachineParam, which builds the order text, sets isTransfer and sends ENQ. While
 * isTransfer is set, each ACK from the device releases the next frame and finally EOT.
 */
using DataServer;
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.IO.Ports;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;

public class Gem3000
{
    #region Variables
    SerialPort port = new SerialPort();
    string sendData = "";
    /// <summary>
    /// While this is true, incoming data is treated only as replies to the order being sent, not as
    /// new results.
    /// </summary>
    bool isTransfer = false;
    Int32 Prefix = 1;
    string msg = "";
    string Machine = "";
    /// <summary>
    /// preFix is the frame number written before each order line; it counts from 1 to 7, then 0,
    /// and goes back to 1 when a transfer ends.
    /// </summary>
    Int32 preFix = 1;
    /// <summary>
    /// startIndex is the index, in the lines of sendData, of the next frame to send.
    /// </summary>
    Int32 startIndex = 0;
    public string pname = "";
    string Age = "";
    Mac_Observation objMac = new Mac_Observation();
    DataLog dlMsgLog = new DataLog();
    /// <summary>
    /// MsgData collects the hex text of one incoming session from ENQ to EOT, while msg holds the
    /// current unit until it is complete.
    /// </summary>
    string MsgData = "";
    #endregion

    #region Initialize

    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        // DtrEnable is set before OpenPort, and the handler is attached to the shared
        // GlobalData.comPort.
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    #endregion
    #region port_DataReceived

    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            if (port.IsOpen)
            {
                // Only the bytes already buffered are read; one device message can arrive over
                // several events, which is why msg keeps its text between calls.
                int bytes = port.BytesToRead;
                byte[] buffer = new byte[bytes];
                port.Read(buffer, 0, bytes);

                string Data = Util.ByteArrayToHexString(buffer);
                Data = Data.Trim();
                dlMsgLog.GeneralLog("Acess2:".PadLeft(15, ' ') + Util.HexString2Ascii(Data));
                GlobalData.DisplayData(Data);

                // During a transfer, any received text containing "06" counts as the device's ACK
                // for the previous unit.
                if (isTransfer && Data.Contains("06"))
                {
                    // sendData lines end with "\r\n", so splitting on '\n' leaves each line with
                    // its CR and adds an empty last element. Example: four records give five
                    // elements; frames go out for indexes 0 to 3, and at index 4 EOT is sent
                    // instead.
                    string[] sArray = sendData.Split('\n');
                    string sData = "";
                    
                    if (startIndex == sArray.Length - 1)
                    {
                        msg = "";
                        sData = Convert.ToChar(0x04).ToString();
                        isTransfer = false;
                        startIndex = 0;
                        preFix = 1;
                    }
                    else
                    {
                        msg = "";

                        // Frame layout: STX, frame number, the line, ETX, a two-digit checksum of
                        // the number and the line, then CR LF. computeCheckSum adds the ETX
                        // itself.
                        sData = Convert.ToChar(0x02).ToString() + preFix.ToString() + sArray[startIndex] +
                        Convert.ToChar(0x03).ToString() + computeCheckSum(preFix.ToString() + sArray[startIndex]) +
                        "\r\n";

                        startIndex += 1;
                        preFix += 1;
                        if (preFix > 7)
                        {
                            preFix = 0;
                        }
                    }

                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + sData);
                    GlobalData.DisplayDataReading(sData);
                    byte[] bData = System.Text.Encoding.ASCII.GetBytes(sData);
                    port.Write(bData, 0, bData.Length);                       
                }
                else
                {

                    msg = msg.Trim() + " " + Data.Trim();
                    msg = msg.Trim();

                    // ENQ opens a session and is answered with an ACK at once.
                    if (msg == "05")
                    {
                        MsgData += " " + msg;
                        msg = "";
                        SendACK();
                    }
                    //02 31 59 47 48 15 4C 38 51 1F 0D 0A
                    else if (msg.StartsWith("02") && (msg.EndsWith("0D 0A")))
                    {
                        MsgData += " " + msg;
                        msg = "";
                        SendACK();
                    }
                    else if (msg.StartsWith("04 05"))
                    {
                        MsgData += " " + msg;
                        msg = "";
                        SendACK();
                    }
                    else if (msg.StartsWith("04"))
                    {
                        MsgData += " " + msg;
                        msg = "";
                    }

                    //06
                    else if (msg.Contains("06"))
                    {
                        msg = "";
                        MsgData = "";
                    }
                    MsgData = MsgData.Trim();
                    // Text that arrives without an ENQ before it is dropped, and so is any partial
                    // unit held in msg.
                    if (!MsgData.StartsWith("05"))
                    {
                        MsgData = "";
                        msg = "";
                    }
                    // A session is complete when it begins with ENQ and ends with EOT; only then
                    // is it decoded and stored.
                    if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
                    {
                        GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                        Insert(MsgData);
                        MsgData = "";
                        msg = "";
                    }

                }


            }
        }
        catch (Exception ex)
        {
            DataLog dlException = new DataLog();
            dlException.strPrefix = "Exception";
            dlException.GeneralLog(ex.GetBaseException().ToString());
        }
    }
    #endregion


    #region Data Handling

    public void Insert(string Data)
    {
        msg = "";
       
        try
        {
            // Removes every occurrence of the hex text 05, 04 and 02 before the rest is converted
            // back to characters.
            Data = Data.Replace("05", "");
            Data = Data.Replace("04", "");
            Data = Data.Replace("02", "");

            Data = Util.HexString2Ascii(Data.Trim());

            // Frames are split on CR LF and the piece after the final CR LF is skipped; the record
            // text of all frames is then joined and split on CR into records.
            string[] lines = Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < lines.Length - 1; i++)
            {
                // Removes the frame number in front, and the ETX and two checksum characters at
                // the end, of each frame line. Lines shorter than 4 characters throw.
                Data += lines[i].Substring(1, lines[i].Length - 4);
            }
            lines = Data.Split('\r');
            string SampId = "";

            Mac_Observation objMac = new Mac_Observation();

            for (int i = 0; i < lines.Length - 1; i++)
            {
                if (lines[i].StartsWith("P|"))
                {
                    // Field 3 of the P record is the sample ID used for every later R record.
                    SampId = lines[i].Split('|')[3].Trim();
                }
                else if (lines[i].StartsWith("Q|"))
                {
                    // A query (Q) record ends parsing. SampId is then taken from the second
                    // component of field 3, its order is sent, and any records after it are ignored.
                    SampId = lines[i].Split('|')[2].Split('^')[1].Trim();
                    sendMachineParam(SampId);
                    break;
                }
                else if (lines[i].StartsWith("R|"))
                {
                    string testId = "";
                    // Example: field 2 "^^^GLU" splits into "", "", "" and "GLU", so component 3
                    // is used; without three carets, component 2 is taken.
                    if (lines[i].Contains("^^^"))
                    {
                        testId = lines[i].Split('|')[2].Split('^')[3].Trim();
                    }
                    else
                    {
                        testId = lines[i].Split('|')[2].Split('^')[2].Trim();
                    }
                    // Field 3 of the R record is the reading.
                    string Reading = lines[i].Split('|')[3].Trim();

                    objMac.LabNo = SampId;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + testId;
                    objMac.Reading = Reading;
                    objMac.AddRecord();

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
            DataLog dl = new DataLog();
            dl.strPrefix = "Exception";
            dl.GeneralLog(ex.GetBaseException().ToString());
        }
    }
    #endregion


    #region Send Order
    public void sendMachineParam(string RequestCode)
    {
        try
        {
            // The stored procedure returns one row per assay ordered for the sample on this
            // machine; the request code is passed through MySqlHelper.EscapeString.
            DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + MySqlHelper.EscapeString(RequestCode ?? "") + "','') ");

            StringBuilder SendOrder_Sb = new StringBuilder();
           StringBuilder Param_Str = new StringBuilder();

          if (dt.Rows.Count!=0)
          {
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Assays are joined with a backslash: AssayNo 10 and 20 give "^^^10\^^^20".
                // Patient name and age come from the last row, and hyphens are removed from the
                // age.
                if (dt.Rows.Count - 1 != i)
                {
                    Param_Str.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "\\");
                }
                else
                {
                    Param_Str.Append("^^^" + dt.Rows[i]["AssayNo"].ToString());
                }
                 pname=dt.Rows[i]["Pname"].ToString().Trim();
                string Patientid = dt.Rows[i]["PatientID"].ToString();
                Age = dt.Rows[i]["Age"].ToString().Replace("-" , "");
                string Gender = dt.Rows[i]["Gender"].ToString();
            }
            string paramStr = Param_Str.ToString();
            SendOrder_Sb.Append("H|\\^&|||" + "LIS" + "|||||||P|1|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
            SendOrder_Sb.Append("P|1|" + RequestCode.Trim() + "|||||" + this.Age.ToString() + "|||\r\n");
            SendOrder_Sb.Append("O|1|" + RequestCode + "||" + paramStr + "|R||||||A||||Serum\r\n");
            SendOrder_Sb.Append("L|1|F\r\n");
          }
          else
          {
            // With no order rows, only the header and terminator records are sent, and the request
            // is logged under NoOrder.
            SendOrder_Sb = new StringBuilder();
            SendOrder_Sb.Append("H|\\^&|||LIS|||||||P|1|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
            SendOrder_Sb.Append("L|1|F\r\n");
            DataLog dlog_none = new DataLog();
            dlog_none.strPrefix = "NoOrder";
            dlog_none.GeneralLog(RequestCode + ": " + SendOrder_Sb.ToString());
          }

            sendData = SendOrder_Sb.ToString();

            DataLog dlog = new DataLog();
            dlog.strPrefix = "Order";
            dlog.GeneralLog(sendData);
            Prefix = 1;
            // After ENQ, frames are sent only from port_DataReceived as ACKs arrive; isTransfer
            // switches that handler into sending mode.
            isTransfer = true;
            GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
            byte[] bData = Util.HexStringToByteArray("05");
            port.Write(bData, 0, bData.Length);

        }
        catch (Exception ex)
        {
            GlobalData.DisplayDataReading(ex.Message);
        }
    }

    private void SendACK()
    {
        // Writes a single ACK byte. It is used after ENQ, after each complete frame and after EOT
        // followed by ENQ.
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] bData = Util.HexStringToByteArray("06");
        port.Write(bData, 0, bData.Length);
    }

    #endregion
    #region computeCheckSum
    //check sum manual calcution
    public static string computeCheckSum(string frame)
    {
        // Sums the character codes, adds 0x03 and returns the low byte as two upper-case hex
        // digits. Example: frame "1A" gives 0x31 + 0x41 = 0x72, plus 0x03 = 0x75, returned as
        // "75"; a low byte of 0x0F returns "0F".
        string checkSum = "00";
        int sum = 0;
        bool isEtx = false;
        for (int iIdx = 0; iIdx < frame.Length; iIdx++)
        {
            int ch = Convert.ToInt32(frame[iIdx]);
            switch (ch)
            {
                // STX resets the sum, and ETX or ETB is counted and ends the loop.
                case 0x02:	// = STX so restart
                    sum = 0;
                    break;
                case 0x03:
                    sum += ch;
                    isEtx = true;
                    break;
                case 0x17: // = ETB
                    sum += ch;
                    isEtx = true;
                    break;
                default:
                    sum += ch;
                    break;
            }
            if (isEtx)
                break;

        }
        // Because the ETX is added here, callers pass the number and line without ETX, as
        // port_DataReceived does.
        sum = sum + 0x03; // add the ETX char
        if (sum > 0)
        {
            checkSum = Convert.ToString(sum % 256, 16).ToUpper();
        }

        return (checkSum.Length == 1) ? "0" + checkSum : checkSum;
    }
    #endregion

}
