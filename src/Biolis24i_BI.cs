/*
 * Serial-port handler for an instrument that acknowledges every incoming chunk unless an order
 * transfer is under way. port_DataReceived collects hex text in msg from ENQ to EOT and passes it
 * to Insert, which reads P, Q and R records frame by frame. R records become Mac_Observation rows,
 * and a Q record calls sendMachineParam. That method puts the order reply in sendData and sends
 * ENQ; from then on, each chunk containing ACK sends the next line as a numbered frame checked by
 * the local computeCheckSum, and EOT follows the last line.
 */
using DataServer;
using System;
using System.Windows.Forms;
using System.Data;
using System.Linq;
using System.Text;
using System.IO.Ports;
using MySql.Data.MySqlClient;

public class Biolis24i_BI
{
    SerialPort port = new SerialPort();
    /// <summary>
    /// Order reply; each LF-separated line becomes one frame.
    /// </summary>
    string sendData = "";
    bool isTransfer = false;
    int Prefix = 1;
    string msg = "";
    String Machine = "";
    /// <summary>
    /// Frame number used when sending; counts 1 to 7 and then wraps to 0.
    /// </summary>
    int preFix = 1;
    /// <summary>
    /// Index of the next sendData line; reset together with preFix when EOT is sent.
    /// </summary>
    int startIndex = 0;
    Mac_Observation objMac = new Mac_Observation();
    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {

            if (port.IsOpen)
            {
                int bytesLength = port.BytesToRead;
                byte[] ba = new byte[bytesLength];
                port.Read(ba, 0, bytesLength);
                string strBA = Util.ByteArrayToHexString(ba).Trim();
                GlobalData.DisplayData(strBA);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(strBA));
                //	ENQ   05
                //	STX   02
                //	ACK   06
                //	NAK   15
                //	ETX   03
                //	EOT   04

                //Transfer data
                if (isTransfer && strBA.Contains("06"))
                {
                    // During a transfer, a chunk containing ACK sends the next line; any other
                    // chunk goes to the receive path below, even mid-transfer.
                    string[] vData = sendData.Split('\n');
                    string strTempData;
                    // Once every line is sent, EOT goes out and the transfer state resets; the
                    // four-line reply needs five ACKs.
                    if (startIndex == vData.Length)
                    {
                        msg = "";
                        strTempData = Convert.ToChar(4).ToString();
                        isTransfer = false;
                        startIndex = 0;
                        preFix = 1;
                    }
                    else
                    {
                        msg = "";
                        strTempData = preFix + vData[startIndex];
                        // Frame layout: STX, frame number, line, ETX, checksum, CR LF. The
                        // checksum covers only the frame number and line, because computeCheckSum
                        // adds the ETX value itself. The line keeps its CR record terminator.
                        strTempData = Convert.ToChar(2).ToString() + preFix + vData[startIndex] + Convert.ToChar(3).ToString() + computeCheckSum(preFix + vData[startIndex]) + "\r\n";
                        startIndex++;
                        preFix++;
                        if (preFix > 7)
                        {
                            preFix = 0;
                        }
                    }
                    GlobalData.DisplayDataReading(strTempData);
                    byte[] sendBA = System.Text.Encoding.ASCII.GetBytes(strTempData);
                    port.Write(sendBA, 0, sendBA.Length);
                }
                else
                {
                    // Every chunk outside a transfer is acknowledged before it is examined,
                    // whatever it holds.
                    SendACK();
                    msg = msg.Trim() + " " + strBA.Trim();
                    msg = msg.Trim();
                    // Text not opened by ENQ is dropped.
                    if (!msg.StartsWith("05"))
                    {
                        msg = "";
                    }
                    // A session running from ENQ to EOT is handed to Insert as hex text.
                    if (msg.StartsWith("05") && msg.EndsWith("04"))
                    {
                        String strData = Util.HexString2Ascii(msg);
                        Insert(msg);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            DataLog dlException = new DataLog();
            dlException.strPrefix = "Exception";
            dlException.GeneralLog(Util.GetString(ex));
        }
    }

    public void Insert(string Data)
    {
        // msg is cleared first so the next session starts empty.
        msg = "";
        try
        {
            // ENQ, EOT and STX codes are removed; the frame number, ETX and checksum stay in each
            // line.
            Data = Data.Replace("05", "").Replace("04", "").Replace("02", "");
            Data = Util.HexString2Ascii(Data.Trim());
            // One piece per LF, and the piece after the final LF is skipped. Substring(1) skips
            // the frame number for the record-type test, while field indexes count the number as
            // part of field 0.
            string[] vData = Data.Split('\n');
            String LabNo = "";
            Mac_Observation objMac = new Mac_Observation();
            for (int i = 0; i < vData.Length - 1; i++)
            {
                if (vData[i].Substring(1).StartsWith("P|"))
                {
                    // Field 2 of the P record is taken as the lab number for the R records after
                    // it.
                    LabNo = vData[i].Split('|')[2].Trim();
                }
                else
                    if (vData[i].Substring(1).StartsWith("Q|"))
                    {
                        // A query carries its request code in the second component of field 2; the
                        // reply is sent and the rest of the session is ignored.
                        LabNo = vData[i].Split('|')[2].Split('^')[1].Trim();
                        sendMachineParam(LabNo.Trim());
                        break;
                    }
                    else
                        if (vData[i].Substring(1).StartsWith("R|"))
                        {
                            // The test code is the fourth component of field 2 and the reading is
                            // field 3; 3R|1|^^^ALB|4.2|... gives Machine_ALB and 4.2.
                            String param = vData[i].Split('|')[2].Split('^')[3].Trim();
                            String Reading = vData[i].Split('|')[3].Trim();
                            objMac.LabNo = LabNo;
                            objMac.Machine = Machine;
                            objMac.Param = Machine + "_" + param;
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
            // Errors are logged together with the session text.
            DataLog objLog = new DataLog();
            objLog.strPrefix = "Exception";
            objLog.GeneralLog(Util.GetString(ex) + "\r\n" + Data);
        }
    }


    public void sendMachineParam(string RequestCode)
    {

        DataTable dtorder = Util_local.getDT("CALL select_MachineOrder('" + EscapeSql(Machine) + "','" + EscapeSql(RequestCode) + "','') ");
        StringBuilder sb = new StringBuilder();
        StringBuilder restCodes = new StringBuilder();
        // Each order row adds ^^^^AssayNo^0, with backslashes between rows; no rows gives ^^^0 in
        // their place.
        if (dtorder.Rows.Count != 0)
        {
            for (int h = 0; h < dtorder.Rows.Count; h++)
            {
                if (dtorder.Rows.Count - 1 == h)
                {
                    restCodes.Append("^^^^" + dtorder.Rows[h]["AssayNo"].ToString() + "^0");
                }
                else
                {
                    restCodes.Append("^^^^" + dtorder.Rows[h]["AssayNo"].ToString() + "^0\\");
                }
                String PName = dtorder.Rows[h]["Pname"].ToString();
                String pId = dtorder.Rows[h]["PatientID"].ToString();
                String age = dtorder.Rows[h]["Age"].ToString();
                String sex = dtorder.Rows[h]["Gender"].ToString();

            }
        }
        else
        {
            restCodes.Append("^^^0");
        }
        String resCode = restCodes.ToString();
        // Records end in CR LF and the last one in CR only, so port_DataReceived's split on LF
        // gives one record per frame.
        sb.Append("H|\\^&|||BiOLiS NEO^SYSTEM1|||||HOST^P_1||P|1|" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
        sb.Append("P|1\r\n");
        sb.Append("O|1|" + RequestCode + "||" + resCode + "|R||||||N||||Serum||||||||||O\r\n");
        sb.Append("L|1|N\r");
        sendData = sb.ToString();
        DataLog dlOrder = new DataLog();
        dlOrder.strPrefix = "Order";
        dlOrder.GeneralLog(sendData);

        Prefix = 1;
        // isTransfer is set before ENQ is written, so the ACK answering the ENQ already sends the
        // first frame.
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] sendBA = Util.HexStringToByteArray("05");
        port.Write(sendBA, 0, sendBA.Length);
    }

    private void SendACK()
    {
        byte[] sendBA = Util.HexStringToByteArray("06");
        port.Write(sendBA, 0, sendBA.Length);
    }

    private static string EscapeSql(string value)
    {
        return value == null ? "" : MySqlHelper.EscapeString(value);
    }

    /// <summary>
    /// Sums character codes modulo 256 and returns them as two upper-case hex digits. STX resets
    /// the sum and is not counted; ETX or ETB is counted and ends the scan. The 3 added after the
    /// loop stands for the ETX that the caller appends after the checksummed text. For example "1A"
    /// gives 49 + 65 = 114, plus 3 is 117, returned as 75.
    /// </summary>
    public static string computeCheckSum(String frame)
    {

        string hexSum = "00";
        int intSum = 0;
        bool isCheck = false;
        for (int n = 0; n < frame.Length; n++)
        {
            int intChar = Convert.ToInt32(frame[n]);
            switch (intChar)
            {
                case 2:
                    intSum = 0;
                    break;
                case 3:
                    intSum += intChar;
                    isCheck = true;
                    break;
                case 23:
                    intSum += intChar;
                    isCheck = true;
                    break;
                default:
                    intSum += intChar;
                    break;
            }
            if (isCheck)
            {
                break;
            }
        }
        intSum += 3;
        if (intSum > 0)
        {
            hexSum = Convert.ToString(intSum % 256, 16).ToUpper();
        }
        
        // A single hex digit is padded, so a sum of 259 becomes 3 after the modulo and is returned
        // as 03.
        if (hexSum.Length == 1)
        {
            hexSum = "0" + hexSum;
        }
        return hexSum;
    }
}
