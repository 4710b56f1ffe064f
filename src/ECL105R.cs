/*
 * Runs the same two-way exchange on the shared serial port as DxH_800. Incoming 05, frames and 04
 * are each acknowledged and gathered in MsgData, and a complete transfer goes to Insert. Insert
 * reads O, R and Q records, and checks each line's type after its first two characters. A Q record
 * makes sendMachineParam read the orders through a stored procedure, build a message into sendData
 * and write 05. After that, each 06 reply sends the next numbered frame, and 04 once every line
 * has gone out.
 */
using DataServer;
using System;
using System.Data;
using System.IO.Ports;
using MySql.Data.MySqlClient;
using System.Text;
using System.Resources;
public class ECL105R
{
    #region " Declaration "
    SerialPort port = new SerialPort();
    string sendData = "";
    bool isTransfer = false;
    int Prefix = 1;
    string msg = "";
    string Machine = "";
    /// <summary>
    /// The frame number sent is Prefix; preFix and startIndex are never read.
    /// </summary>
    int preFix = 1;
    int startIndex = 0;
    string MsgData = "";
    int strIndex = 0;
    Mac_Observation objMac = new Mac_Observation();
    DataLog dlMsgLog = new DataLog();
    #endregion " Declaration "
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += port_DataReceived;
    }
    #region " Port Data Received "
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;
        int Bytes = port.BytesToRead;
        byte[] comBuffer = new byte[Bytes];
        port.Read(comBuffer, 0, Bytes);
        string Data = Util.ByteArrayToHexString(comBuffer).Trim();

        GlobalData.DisplayData(Data);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(Data));
        msg = msg.Trim() + " " + Data.Trim();
        msg = msg.Trim();
        dlMsgLog.GeneralLog("ACLTOP300:".PadLeft(15, ' ') + Util.HexString2Ascii(Data));
       

        // A lone 05 starts a transfer, a buffer from 02 to CR LF is one frame, and a buffer
        // starting with 04 ends the transfer. Each is gathered and acknowledged.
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
            MsgData += " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.Contains("06"))
        {
            msg = "";
            MsgData = "";
        }
        MsgData = MsgData.Trim();
        if (isTransfer)
        {
            if (Data == "06")
            {
                // sendData ends in CR LF, so splitting it leaves an empty last part, and one fewer
                // frame is sent than there are parts. Example: a single order gives H, P, O and L
                // lines, five parts, four frames, then 04.
                if (sendData.Split('\n').Length - 1 == strIndex)
                {
                    GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                    byte[] tempx = Util.HexStringToByteArray("04");
                    Prefix = 1;
                    strIndex = 0;
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                    port.Write(tempx, 0, tempx.Length);
                    isTransfer = false;
                    sendData = "";
                }
                else
                {
                    string fr1 = Prefix + sendData.Split('\n')[strIndex];
                    Prefix = Prefix + 1;
                    if (Prefix > 7) Prefix = 0;

                    strIndex++;
                    fr1 = Convert.ToChar(2).ToString() + fr1 + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + fr1 + Convert.ToChar(3).ToString()) + "\r\n";
                    GlobalData.DisplayDataReading(fr1);
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + fr1);
                    byte[] temp = System.Text.Encoding.ASCII.GetBytes(fr1);
                    port.Write(temp, 0, temp.Length);
                }
            }
            else
            {
                // Any reply other than exactly 06 ends the send with 04, resets the counters and
                // drops the message.
                byte[] tempx = Util.HexStringToByteArray("04");
                port.Write(tempx, 0, tempx.Length);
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

    #endregion " Port Data Received "
    #region " Insert "
    public void Insert(string Data)
    {
        msg = "";
        // Both buffers are cleared before parsing, so the next transfer starts empty.
        MsgData = "";
        try
        {
            Data = Data.Replace("05", "").Replace("04", "");            
            Data = Util.HexString2Ascii(Data.Trim());
            string[] strArr1 = Data.Split('\n');
                      
            string LabNo = "";
            string strParam = "";
            string strParam1 = "";
            Mac_Observation objMacObservation = new Mac_Observation();
            for (int i = 0; i < strArr1.Length - 1; i++)
            {
                // Substring(2) skips the STX and frame number before the record type is checked. A
                // line shorter than two characters throws, and the whole transfer is lost in the
                // catch.
                if (strArr1[i].Substring(2).StartsWith("O|"))
                {
                    // The prefix belongs to field 0, so the index of field 2 is not affected.
                    LabNo = strArr1[i].Split('|')[2].Trim();
                }
                if (strArr1[i].Substring(2).StartsWith("Q|"))
                {
                    // A query answers with the orders of the second '^' part of field 2, and stops
                    // reading the transfer, as DxH_800 does.
                    sendMachineParam(strArr1[i].Split('|')[2].Split('^')[1].Trim());
                    break;
                }
                if (strArr1[i].Substring(2).StartsWith("R|"))
                {
                    string strP1 = "";
                    string strP2 = "";
                    // The parameter joins the fourth '^' part of field 2 with field 4. Example:
                    // "^^^X" and "Y" give "XY". The reading is field 3.
                    strP1 = strArr1[i].Split('|')[2].Split('^')[3].ToString().Trim();
                    strP2 = strArr1[i].Split('|')[4].ToString().Trim();                    
                    strParam = strP1 + strP2;
                    strParam1 = strArr1[i].Split('|')[3].Trim();
                    if (strParam1 != "")
                    {
                        objMacObservation.LabNo = LabNo;
                        objMacObservation.Machine = Machine;
                        objMacObservation.Param = Machine + "_" + strParam;
                        objMacObservation.Suffix = "";
                        objMacObservation.Reading = strParam1;
                        objMacObservation.AddRecord();
                    }
                }
            }
            if (objMacObservation.dtRecord.Rows.Count > 0)
            {
                objMacObservation.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog obj = new DataLog();
            obj.strPrefix = "Exception";
            obj.GeneralLog(ex.GetBaseException().ToString());
        }
    }

    #endregion " Insert "

    /// <summary>
    /// Reads the orders for this machine and RequestCode through select_MachineOrder, with both
    /// values escaped for MySQL. It writes one O record per row, numbered from 1. With no rows, the
    /// message holds only the header, patient and terminator lines.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        int startPre = 1;
        DataTable dtParam = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine ?? "") + "','" + MySqlHelper.EscapeString(RequestCode ?? "") + "','') ");
        StringBuilder sqlCmd = new StringBuilder();
        StringBuilder sqlCmd1 = new StringBuilder();
        // This local msg hides the field, so the receive buffer is not touched here.
        string msg = "";

        if (dtParam.Rows.Count != 0)
        {
            for (int r = 0; r < dtParam.Rows.Count; r++)
            {
                string a;                
                if (!(dtParam.Rows.Count - 1 == r))
                {
                    a = "^^^" + dtParam.Rows[r]["AssayNo"].ToString() ;
                }
                else
                {
                    a = "^^^" + dtParam.Rows[r]["AssayNo"].ToString();
                }
                string tsName = dtParam.Rows[r]["Pname"].ToString();
                string tsId = dtParam.Rows[r]["PatientID"].ToString();
                string tsAge = dtParam.Rows[r]["Age"].ToString();
                string tsGender = dtParam.Rows[r]["Gender"].ToString();

                // Example: two rows with assays 10 and 20 give "O|1|code||^^^10|..." and
                // "O|2|code||^^^20|...".
                msg += "O|" + startPre +"|"+ RequestCode + "||" + a.ToString() + "|||||||||||^||||||||||O||||||" + "\r\n";
                startPre++;
            }
        }
        else
        {
            sqlCmd1.Append("^^^0");
        }

        sqlCmd.Append("H|\\^&||||||||ACL9000||P|1|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
        sqlCmd.Append("P|1||||^^^^|||||||||||||||||||||||||||||\r\n");
        sqlCmd.Append(msg.ToString());
        sqlCmd.Append("L|1|N\r\n");

        sendData = sqlCmd.ToString();
        DataLog objLogger = new DataLog();
        objLogger.strPrefix = "Order";
        objLogger.GeneralLog(sendData);


        // Prefix and isTransfer are set before 05 is written, so the reply 06 is taken as a send
        // step.
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] temp = Util.HexStringToByteArray("05");
        port.Write(temp, 0, temp.Length);

        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }
    #region " Send ACK "
    private void SendACK()
    {
        GlobalData.DisplayDataReading("ACK");
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] temp = Util.HexStringToByteArray("06");
        port.Write(temp, 0, temp.Length);
    }
    #endregion " Send ACK "

    /// <summary>
    /// Adds the character codes from the last STX up to and including the first ETX or ETB, adds 3,
    /// and returns the sum mod 256 as two uppercase hex digits. Example: STX, "1A", ETX gives 49 +
    /// 65 + 3 = 117, plus 3 = 120, which is "78". A result of 5 is padded to "05".
    /// </summary>
    public static string computeCheckSum(string frame)
    {
        string stringCheckSum = "00";
        int checkSum = 0;
        bool isEtx = false;

        for (int idx = 0; idx < frame.Length; idx++)
        {
            int currByte = Convert.ToInt32(frame[idx]);
            switch (currByte)
            {
                case 0x02:		// skip <STX>
                    // Resetting at STX means that nothing before the last STX counts.
                    checkSum = 0;
                    break;
                case 0x03:		// mark <ETX>
                    checkSum += currByte;
                    isEtx = true;
                    break;
                case 0x17:		// mark <ETB>	17
                    checkSum += currByte;
                    isEtx = true;
                    break;
                default:
                    checkSum += currByte;
                    break;
            }
            // Stopping here keeps any checksum characters and CR LF after the end marker out of
            // the sum.
            if (isEtx)
                break;
        }
        checkSum = checkSum + 3;
        if (checkSum > 0)
        {
            stringCheckSum = Convert.ToString(checkSum % 256, 16).ToUpper();
        }

        return (stringCheckSum.Length == 1 ? "0" + stringCheckSum : stringCheckSum);
    }
}
