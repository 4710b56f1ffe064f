/*
 * Exchanges messages with an analyzer over the shared serial port, setting GlobalData.DtrEnable
 * before opening it. Incoming reads are acknowledged when they hold ENQ or LF, and are collected
 * in msg from ENQ to EOT. Insert then stores results or, on a query record, calls
 * SendMachineParam. That method builds the order lines in sendData, resets the frame counters,
 * sends ENQ and sets isTransfer. Each later read containing an ACK sends the next line as a
 * numbered, checksummed frame, and then EOT after the last line. computeCheckSum gives the
 * two-digit checksum for those frames.
 */
using DataServer;
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.IO.Ports;
using System.Text;

public class AceElite_Bi
{
    private SerialPort port = new SerialPort();    
    private string sendData = "";
    private bool isTransfer = false;
    private int Prefix = 1;
    private string msg = "";
    private string Machine = "";

    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.DtrEnable = true;

        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += port_DataReceived;
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            if (port.IsOpen)
            {
                int bytes = port.BytesToRead;
                byte[] buffer = new byte[bytes];
                port.Read(buffer, 0, bytes);
                string data = Util.ByteArrayToHexString(buffer).Trim();
                GlobalData.DisplayData(data);

                dlMsgLog.GeneralLog("AceElite_Bi:".PadLeft(15, ' ') + Util.HexString2Ascii(data));

                // During a transfer, any read containing an ACK code advances it. Any other read
                // falls to the else branch, which ends transfer mode without sending EOT.
                if (isTransfer && data.Contains("06"))
                {
                    string[] arrStrMsg = sendData.Split(new char[] { '\n' });
                    string frame;

                    // Lines end in CR LF, so the '\n' split leaves an empty last element, and
                    // reaching it sends EOT. For H, P, two O and L lines the split has 6 elements:
                    // indices 0 to 4 are framed and index 5 gives EOT.
                    if (startIndex == arrStrMsg.Length - 1)
                    {
                        msg = "";
                        frame = Convert.ToChar(0x04).ToString();
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        isTransfer = false;
                        startIndex = 0;
                        preFix = 1;
                    }
                    else
                    {
                        msg = "";

                        frame = preFix + arrStrMsg[startIndex];
                        // The frame is STX, the frame number, the line with its CR, ETX,
                        // computeCheckSum of number plus line, and CR LF.
                        frame = Convert.ToChar(0x02) + preFix.ToString() + arrStrMsg[startIndex] + Convert.ToChar(0x03) + computeCheckSum(preFix + arrStrMsg[startIndex]) + "\r\n";

                        startIndex++;
                        preFix++;

                        if (preFix > 7)
                        {
                            preFix = 0;
                        }
                    }

                    // Whichever was chosen above, the EOT or the frame, is written here by the
                    // same code.
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + frame);
                    GlobalData.DisplayDataReading(frame);
                    byte[] bytesToSend = System.Text.Encoding.ASCII.GetBytes(frame);
                    port.Write(bytesToSend, 0, bytesToSend.Length);
                }
                else
                {
                    // Reads holding ENQ or LF are acknowledged, so the analyzer gets an ACK at
                    // message start and after each frame's CR LF.
                    if (data.Contains("05") || data.Contains("0A"))
                    {
                        SendACK();
                    }
                    isTransfer = false;

                    msg = msg.Trim() + " " + data.Trim();
                    msg = msg.Trim();

                    // Text not begun by ENQ is dropped.
                    if (!msg.StartsWith("05"))
                    {
                        msg = "";
                    }

                    if (msg.StartsWith("05") && msg.EndsWith("04"))
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii(msg));
                        Insert(msg);

                        msg = "";
                    }
                }
            }
        }
        catch (Exception ex)
        {
           DataLog dlMsgLog = new DataLog();
            dlMsgLog.strPrefix = "Exception";
            dlMsgLog.GeneralLog(ex.GetBaseException().ToString());
        }
    }

    Mac_Observation objMac = new Mac_Observation();
    DataLog dlMsgLog = new DataLog();

    public void Insert(string Data)
    {
        msg = "";
        try
        {
            // Removes the ENQ, EOT and STX codes, converts to ASCII and splits on LF. Each record
            // keeps its leading frame digit, so the checks use Substring(1) while field indexes
            // count from the start of the line.
            Data = Data.Replace("05", "").Replace("04", "").Replace("02", "");
            Data = Util.HexString2Ascii(Data.Trim());
            string[] strMsg = Data.Split(new char[] { '\n' });
            string SampleID = "";

            // This local instance hides the objMac field; rows gather here and are saved once
            // after the loop.
            Mac_Observation objMac = new Mac_Observation();

            for (int i = 0; i < strMsg.Length - 1; i++)
            {
                if (strMsg[i].Substring(1).StartsWith("O|"))
                {
                    SampleID = strMsg[i].Split(new char[] { '|' })[2].Trim();
                }
                else if (strMsg[i].Substring(1).StartsWith("Q|"))
                {
                    // For a query, field 2 split on '^' gives the sample ID at index 1; the order
                    // reply is started and parsing stops.
                    SampleID = strMsg[i].Split(new char[] { '|' })[2].Split(new char[] { '^' })[1].Trim();
                    SendMachineParam(SampleID);
                    break;
                }
                else if (strMsg[i].Substring(1).StartsWith("R|"))
                {
                    // The key is field 2 without '^', plus "_", plus field 4, so "^^^PT" and "s"
                    // give "PT_s".
                    string AssayNo = strMsg[i].Split(new char[] { '|' })[2].ToString().Trim().Replace("^", "").Trim() + "_" + strMsg[i].Split(new char[] { '|' })[4].ToString();
                    string Reading = strMsg[i].Split(new char[] { '|' })[3].Trim();

                    objMac.LabNo = SampleID;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + AssayNo;
                    objMac.Suffix = "";
                    objMac.Reading = Reading;
                    objMac.AddRecord();
                }
            }

            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
        }
        catch (Exception ex)
        {
              DataLog dlMsgLog = new DataLog();
            dlMsgLog.strPrefix = "Exception";
            dlMsgLog.GeneralLog(ex.GetBaseException().ToString());
        }
    }


    /// <summary>
    /// Builds the order message for one sample from its ordered assays and starts sending it.
    /// </summary>
    public void SendMachineParam(string RequestCode)
    {
        // Local counter that numbers the order records from 1; it does not touch the field of the
        // same name.
        int Prefix = 1;
        DataTable dtOrder = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + MySqlHelper.EscapeString(RequestCode) + "','') ");
        StringBuilder sbHeader = new StringBuilder();
        StringBuilder sbTest = new StringBuilder();
        string sendData = "";
        string Pname = "";
        string PatientID = "";
        string Age = "";
        string Gender = "";
        string AssayNo = "";

        if (dtOrder.Rows.Count != 0)
        {
            // Each ordered assay gets its own O record with a single "^^^n" test, so assays 10 and
            // 20 give "O|1|ID||^^^10|..." and "O|2|ID||^^^20|...". With no rows, no O record is
            // written.
            for (int i = 0; i < dtOrder.Rows.Count; i++)
            {
                if (dtOrder.Rows.Count - 1 != i)
                {
                    AssayNo = "^^^" + dtOrder.Rows[i]["AssayNo"].ToString();
                }
                else
                {
                    AssayNo = "^^^" + dtOrder.Rows[i]["AssayNo"].ToString();
                }
               
                // Patient name, age and gender are overwritten on each row, so the P record uses
                // the last row's values; the age loses its hyphens.
                Pname = dtOrder.Rows[i]["Pname"].ToString().Replace(" ", "").Trim();
                PatientID = dtOrder.Rows[i]["PatientID"].ToString();
                Age = dtOrder.Rows[i]["Age"].ToString().Replace("-","");
                // Gender is cut to its first letter; an empty value stays empty.
                Gender = dtOrder.Rows[i]["Gender"].ToString().Trim();
                Gender = Gender.Length > 0 ? Gender.Substring(0, 1).Trim() : "";

                sendData += ("O|" + Prefix + "|" + RequestCode + "||" + AssayNo.ToString() + "|||||||||||^||||||||||O||||||" + "\r\n");
                Prefix++;
               
            }
        }
        else
        {
            sbTest.Append("^^^0");
        }


        // The header carries the current time as yyyyMMddHHmmss. Every line ends in CR LF, which
        // the '\n' split in port_DataReceived relies on.
        sbHeader.Append("H|\\^&||||||||ACL9000-01||P|1|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
        sbHeader.Append("P|1||||" + Pname + "^^^^||" + Age + "|" + Gender + "||||||||||||||||||||||||||\r\n");


        sendData = sbHeader.ToString() + sendData.ToString() + "L|1|N\r\n";
        
        this.sendData = sendData.ToString();
        new DataLog() { strPrefix = "Order" }.GeneralLog(this.sendData);
        // This sets the Prefix field; framing uses preFix and startIndex, which are reset here
        // for each new transfer.
        this.Prefix = 1;
        this.startIndex = 0;
        this.preFix = 1;
        this.isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] bytes = Util.HexStringToByteArray("05");
        port.Write(bytes, 0, bytes.Length);

        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));

    }

    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));

        byte[] bytes = Util.HexStringToByteArray("06");
        port.Write(bytes, 0, bytes.Length);
    }
    /// <summary>
    /// Frame number for the next outgoing frame: 1 to 7, then 0.
    /// </summary>
    private int preFix = 1;

    /// <summary>
    /// Index of the next sendData line to frame.
    /// </summary>
    private int startIndex = 0;

    /// <summary>
    /// Sums character codes from after the last STX up to and including the first ETX or ETB, adds
    /// 3, and returns the sum modulo 256 as two uppercase hex digits.
    /// </summary>
    public static string computeCheckSum(string frame)
    {
        string checkSum = "00";
        int tc = 0;
        bool flag = false;
        for (int i = 0; i < frame.Length; i++)
        {
            int ASCI = System.Convert.ToInt32(frame[i]);
            switch (ASCI)
            {
                case 0x02:
                    tc = 0x00;
                    break;
                case 0x03:
                    tc = tc + ASCI;
                    flag = true;
                    break;
                case 0x17:
                    tc = tc + ASCI;
                    flag = true;
                    break;
                default:
                    tc = tc + ASCI;
                    break;
            }
            if (flag)
            {
                break;
            }
        }
        // Callers pass number plus line without STX or ETX, so the whole string is summed and the
        // added 3 stands for the ETX that follows in the frame. For "1L|1|N\r" the codes
        // 49+76+124+49+124+78+13 make 513; plus 3 is 516, and 516 mod 256 = 4 gives "04".
        tc = tc + 0x3;
        if (tc > 0)
        {
            checkSum = (System.Convert.ToString(tc % 256, 16)).ToUpper();
        }
        // A single hex digit is padded with a leading zero.
        return checkSum.Length == 1 ? "0" + checkSum : checkSum;
    }
}
