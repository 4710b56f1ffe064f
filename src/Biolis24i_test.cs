/*
 * Carries the same serial exchange with a different framing. While an order transfer is active,
 * port_DataReceived answers any chunk containing an ACK byte with the next record of sendData as
 * its own frame, then with EOT. Otherwise it ACKs every chunk, gathers the hex in msg, and calls
 * Insert once msg runs from ENQ to EOT. Insert saves patient and result records, or for a query
 * calls sendMachineParam. That method builds the order with CR LF record ends, arms the transfer
 * and sends ENQ.
 */
using DataServer;
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;
using System.Data;

public class Biolis24i_test
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    string sendData = "";
    bool isTransfer = false;
    int Prefix = 1;
    /// <summary>
    /// preFix is the frame number used while sending, wrapping from 7 to 0; startIndex is the next
    /// record of sendData to send. Both are reset when EOT goes out.
    /// </summary>
    int preFix = 1, startIndex = 0;
    Mac_Observation objMac = new Mac_Observation();

    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += port_DataReceived;
    }

    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        try
        {
            if (port.IsOpen)
            {
                int bytes = port.BytesToRead;
                byte[] comBuffer = new byte[bytes];
                port.Read(comBuffer, 0, bytes);
                string strReadHex = Util.ByteArrayToHexString(comBuffer).Trim();
                GlobalData.DisplayData(strReadHex);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(strReadHex));
                if (isTransfer && strReadHex.Contains("06"))
                {
                    // Each record of sendData ends in CR LF, so splitting on '\n' yields one
                    // element per record, each still ending in CR, plus an empty last element.
                    // Reaching that last element means every record has gone out, and EOT is sent.
                    string[] ss = sendData.Split('\n');
                    string send = "";
                    if (startIndex == ss.Length - 1)
                    {
                        msg = "";
                        send = Convert.ToChar(4).ToString();
                        isTransfer = false;
                        startIndex = 0;
                        preFix = 1;
                    }
                    else
                    {
                        msg = "";
                        send = preFix.ToString() + ss[startIndex];
                        // Example: the fourth record "L|1|N\r" with frame number 4 is checksummed
                        // as "4L|1|N\r": 52+76+124+49+124+78+13 = 516; plus 3 is 519; mod 256 is
                        // 7, sent as "07".
                        send = Convert.ToChar(2) + preFix.ToString() + ss[startIndex] + Convert.ToChar(3) + computeCheckSum(((preFix.ToString() + ss[startIndex]))) + "\r\n";
                        startIndex++;
                        preFix++;
                        if (preFix > 7)
                        {
                            preFix = 0;
                        }
                    }
                    GlobalData.DisplayDataReading(send);
                    byte[] sendBuffer1 = System.Text.Encoding.ASCII.GetBytes(send);
                    port.Write(sendBuffer1, 0, sendBuffer1.Length);
                }
                else
                {
                    // Outside a transfer, every chunk is acknowledged as soon as it arrives,
                    // before its content is checked.
                    SendACK();
                    msg = msg.Trim() + " " + strReadHex.Trim();
                    msg = msg.Trim();

                    if (!msg.StartsWith("05"))
                    {
                        msg = "";
                    }
                    // Insert clears msg itself, so it is not reset here.
                    if (msg.StartsWith("05") && msg.EndsWith("04"))
                    {
                        string aa = Util.HexString2Ascii(msg);
                        Insert(msg);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            DataLog dlMsgLog = new DataLog();
            dlMsgLog.strPrefix = "Exception";

            dlMsgLog.GeneralLog(Util.GetString(ex));
        }
    }

    public void Insert(string Data)
    {
        msg = "";
        try
        {
            // Removes the ENQ, EOT and STX hex tokens, converts to text and splits on LF, skipping
            // the part after the final LF. Each line is expected to carry one leading character
            // before the record type, which Substring(1) skips for the tests; field indexes still
            // count that character as part of field 0.
            Data = Data.Replace("05", "").Replace("04", "").Replace("02", "");
            Data = Util.HexString2Ascii(Data.Trim());
            string[] lines = Data.Split('\n');
            string lNo = "";
            Mac_Observation objMac = new Mac_Observation();
            for (int i = 0; i < lines.Length - 1; i++)
            {

                if (lines[i].Substring(1).StartsWith("P|"))
                {
                    lNo = lines[i].Split('|')[2].Trim();
                }
                else if (lines[i].Substring(1).StartsWith("Q|"))
                {
                    // A query names the sample in component 1 of field 2. The order is sent back
                    // and the loop stops, so later records are not read.
                    lNo = lines[i].Split('|')[2].Split('^')[1].Trim();
                    sendMachineParam(lNo);
                    break;
                }
                else if (lines[i].Substring(1).StartsWith("R|"))
                {
                    string param = lines[i].Split('|')[2].Split('^')[3].Trim();
                    string Result = lines[i].Split('|')[3].Trim();
                    objMac.LabNo = lNo;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + param;
                    objMac.Suffix = "";
                    objMac.Reading = Result;
                    objMac.AddRecord();
                }

            }

            // Buffered rows are written in one call; on an exception the error is logged together
            // with the converted text.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog dlMsgLog = new DataLog();
            dlMsgLog.strPrefix = "Exception";

            dlMsgLog.GeneralLog(Util.GetString(ex) + " " + Data);
        }
    }

    public void sendMachineParam(string RequestCode)
    {
        DataTable dtResult = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + RequestCode.Replace("\\", "\\\\").Replace("'", "''") + "','') ");
        System.Text.StringBuilder csmg = new StringBuilder();
        System.Text.StringBuilder tt = new StringBuilder();
        string patName = "";
        string ID = "";
        string age = "";
        string sex = "";
        // Example: assays 101 and 205 give "^^^^101^0\^^^^205^0". With no rows, the test field is
        // "^^^0".
        if (dtResult.Rows.Count != 0)
        {
            for (int i = 0; i < dtResult.Rows.Count; i++)
            {
                if (dtResult.Rows.Count - 1 != i)
                {
                    tt.Append("^^^^" + dtResult.Rows[i]["AssayNo"].ToString() + "^0" + "\\");
                }
                else
                {
                    tt.Append("^^^^" + dtResult.Rows[i]["AssayNo"].ToString() + "^0");
                }
                patName = dtResult.Rows[i]["Pname"].ToString();
                ID = dtResult.Rows[i]["PatientID"].ToString();
                age = dtResult.Rows[i]["Age"].ToString();
                sex = dtResult.Rows[i]["Gender"].ToString();
            }
        }
        else
        {
            tt.Append("^^^0");
        }
        string tests = tt.ToString();
        // Each record ends in CR LF so port_DataReceived can send one record per frame by
        // splitting on '\n'.
        csmg.Append("H|\\^&|||BiOLiS NEO^SYSTEM1|||||HOST^P_1||P|1|" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
        csmg.Append("P|1\r\n");
        csmg.Append("O|1|" + RequestCode + "||" + tests + "|R||||||N||||Serum||||||||||O\r\n");
        csmg.Append("L|1|N\r\n");


        sendData = csmg.ToString();
        DataLog dlMsgLog = new DataLog();
        dlMsgLog.strPrefix = "Order";

        dlMsgLog.GeneralLog(sendData);
        Prefix = 1;
        // The transfer is armed before ENQ is written, so the analyzer's ACK is read as a request
        // for the first frame.
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] sendBuffer = Util.HexStringToByteArray("05");
        port.Write(sendBuffer, 0, sendBuffer.Length);
    }
    private void SendACK()
    {
        byte[] sendBuffer = Util.HexStringToByteArray("06");
        port.Write(sendBuffer, 0, sendBuffer.Length);
    }
    /// <summary>
    /// Sums character codes, restarting at STX and stopping after ETX or ETB. It then adds 3 and
    /// keeps the low byte as two upper-case hex digits, padding a single digit with '0'.
    /// </summary>
    public static string computeCheckSum(string frame)
    {
        string crc = "00";
        int length = 0;
        bool checksumAppend = false;
        for (int i = 0; i < frame.Length; i++)
        {
            int _char = Convert.ToInt32(frame[i]);
            switch (_char)
            {
                case 0x02:
                    length = 0;
                    break;
                case 0x03:
                    length = length + _char;
                    checksumAppend = true;
                    break;
                default:
                    {
                        if (_char != 0x17)
                        {
                            length = length + _char;
                            break;
                        }
                        else
                        {
                            length = length + _char;
                            checksumAppend = true;
                            break;
                        }
                    }
            }

            if (checksumAppend)
                break;
        }
        length = length + 3;

        if (length != 0)
        {
            crc = Convert.ToString(length % 256, 16).ToUpper();
        }
        return (crc.Length == 1) ? '0' + crc : crc;
    }
}
