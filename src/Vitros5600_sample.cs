/*
 * Exchanges results and orders with an analyser over the shared serial port using ENQ, STX/ETX
 * frames and EOT. port_DataReceived gathers bytes in msg and moves each complete piece into
 * MsgData. It ACKs ENQ and each frame but not EOT. When MsgData runs from ENQ to EOT, Insert
 * strips the frame wrappers and either stores R records or, for a Q record, calls
 * sendMachineParam. That method builds an order from select_MachineOrder rows, picks a sample type
 * from the request code, writes ENQ and sets isTransfer. After that, each single ACK makes the
 * handler send the next order line as a numbered frame, and it closes with EOT.
 */
using DataServer;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.Net.Sockets;
using MySql.Data.MySqlClient;
using System.Data;
using System.Windows.Forms;

public class Vitros5600_sample
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    /// <summary>
    /// Order text waiting to be sent as frames, one record per LF-separated line.
    /// </summary>
    string sendData = "";
    /// <summary>
    /// Set after the ENQ is written, and cleared by the closing EOT or by any reply that is not a
    /// single ACK.
    /// </summary>
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// Number written ahead of each outgoing line. It starts at 1 and wraps from 7 to 0.
    /// </summary>
    int Prefix = 1;
    string MsgData = "";
    public string RacNo;
    public string Pos;
    /// <summary>
    /// Index in sendData of the next line to send.
    /// </summary>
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
        if (!port.IsOpen) return;
        int n = port.BytesToRead;
        byte[] buf = new byte[n];
        port.Read(buf, 0, n);
        string data = Util.ByteArrayToHexString(buf).Trim();
        msg = msg.Trim() + " " + data.Trim();
        msg = msg.Trim();
        dlMsgLog.GeneralLog("Vitros5600:".PadLeft(15, ' ') + Util.HexString2Ascii(data));
        // A lone ENQ opens a message. It is added to MsgData and acknowledged.
        if (msg == "05")
        {
            MsgData += " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))//stx .. 0d 0a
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
        else if (msg.Contains("06"))
        {
            msg = "";
            MsgData = "";
        }
        MsgData = MsgData.Trim();
        if (isTransfer)
        {
            // Only a chunk that is exactly ACK advances the transfer.
            if (data == "06")
            {
                // TrimEnd('\n') drops the empty element after the final LF. The four-line order
                // therefore takes four ACK-driven frames, and the fifth ACK sends EOT.
                if (sendData.TrimEnd('\n').Split('\n').Length == strIndex)
                {
                    GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                    byte[] buffer11 = Util.HexStringToByteArray("04");
                    Prefix = 1;
                    strIndex = 0;
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                    port.Write(buffer11, 0, buffer11.Length);
                    isTransfer = false;
                    sendData = "";
                }
                else
                {
                    // Lines come from an LF split, so each keeps its CR inside the frame.
                    string frame = Prefix + sendData.Split('\n')[strIndex];
                    Prefix++;
                    if (Prefix > 7) Prefix = 0;
                    strIndex++;
                    // The frame is STX, number, line and ETX, followed by Util.computeCheckSum of
                    // that text and CR LF.
                    frame = Convert.ToChar(2).ToString() + frame + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + frame + Convert.ToChar(3).ToString()) + "\r\n";
                    GlobalData.DisplayDataReading(frame);
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + frame);
                    byte[] buffer11 = System.Text.Encoding.ASCII.GetBytes(frame);
                    port.Write(buffer11, 0, buffer11.Length);
                }
            }
            else
            {
                // Any other reply ends the transfer. EOT is sent and the send state is reset.
                byte[] buffer11 = Util.HexStringToByteArray("04");
                port.Write(buffer11, 0, buffer11.Length);
                isTransfer = false;
                sendData = "";
                Prefix = 1;
                strIndex = 0;
            }
        }

        // Receive state is kept only while the message begins with ENQ.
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
            // Removing every occurrence of the text 05 and 04 drops ENQ and EOT. STX and ETX stay
            // for the unwrapping below.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            // The part after the last CR LF is left out by the loop bound.
            string[] findMSG = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            Data = "";
                for (int n = 0; n < findMSG.Length - 1; n++)
                {
                    // Each frame loses its first two characters (STX and number) and its last
                    // three (ETX and checksum). The CR-terminated record text is kept.
                    Data += findMSG[n].Substring(2, findMSG[n].Length - 5);
                }
            findMSG = Data.Split('\r');
            string LabNo = "";
            string Reading = "";
            string Param = "";
            Mac_Observation objObs = new Mac_Observation();
            for (int n = 0; n < findMSG.Length; n++)
            {
                if (findMSG[n].StartsWith("O|"))
                {
                    // The lab number is the first '^' component of field 2 of the O record, and
                    // later R records use it.
                    LabNo = findMSG[n].Split('|')[2].Trim().Split('^')[0];
                }
                else if (findMSG[n].StartsWith("R|"))
                {
                    // The parameter is the text after '+' in the fourth '^' component of field 2,
                    // so "1.0+ALB" gives "ALB". A component without '+' throws, is logged and the
                    // record is skipped.
                    try
                    {
                        Param = findMSG[n].Split('|')[2].Split('^')[3].Split('+')[1].Trim();
                        Reading = findMSG[n].Split('|')[3].Trim();
                    }
                    catch (Exception exRec)
                    {
                        new DataLog() { strPrefix = "exceptionInsert" }.GeneralLog(exRec.ToString());
                        continue;
                    }
                    objObs.LabNo = LabNo;
                    objObs.Machine = Machine;
                    objObs.Param = Machine + "_" + Param;
                    objObs.Suffix = "";
                    objObs.Reading = Reading;
                    objObs.AddRecord();
                }
                else if (findMSG[n].StartsWith("Q|"))
                {
                    // A Q record makes the host send an order for the second '^' component of
                    // field 2. The loop stops, but rows gathered so far are still saved.
                    LabNo = findMSG[n].Split('|')[2].Split('^')[1].Trim();
                    sendMachineParam(LabNo);
                    break;
                }
            }
            if (objObs.dtRecord.Rows.Count > 0) objObs.Insert();
        }
        catch (Exception ex)
        {
            new DataLog() { strPrefix="exceptionInsert"}.GeneralLog(ex.ToString());
        }
    }

    /// <summary>
    /// Picks the sample type code from letters in the request code. The first match wins, so a code
    /// containing "U" gets 3 even if it also contains "CSF".
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        string _IDs = "";
        _RequestCode = RequestCode.Trim();       
        string sampletype = "5";
        if (_RequestCode.Contains("U"))
        {
            sampletype = "3";
        }
        else if (_RequestCode.Trim().Contains("AF"))
        {
            sampletype = "7";

        }
        else if (_RequestCode.Contains("CSF"))
        {
            sampletype = "2";
        }
        else if (_RequestCode.Contains("F") || _RequestCode.Contains("PP") || _RequestCode.Contains("R"))
        {
            sampletype = "6";

        }
        else if (_RequestCode.Contains("WB"))
        {
            sampletype = "4";

        }
        // Order rows come from the select_MachineOrder procedure, with the machine name and code
        // escaped by MySqlHelper.EscapeString.
        DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine) + "','" + MySqlHelper.EscapeString(RequestCode.Trim()) + "','') ");
         // Assigns the shared sb field, so each call starts from an empty builder.
         sb = new StringBuilder();
        sb.Append("H|\\^&|||V51||||||||LIS2-A|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
        sb.Append("P|1\r\n");
        StringBuilder AssayNo = new StringBuilder();
        if (dt.Rows.Count != 0)
        {
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                DataRow dr = dt.Rows[i];               
                if (i < dt.Rows.Count)
                {
                    // Every assay gets "+1.0\" added, and the trailing backslash is removed below.
                    // Assays 101 and 205 give "101+1.0\205+1.0".
                    AssayNo.Append(Util.GetString(dr["AssayNo"]) + "+1.0\\");
                }
                else
                {
                    AssayNo.Append(Util.GetString(dr["AssayNo"]) + "+1.0");
                }
                       
            }           
            string AssayNumber = "";
            if (AssayNo.ToString().EndsWith("\\"))
            {
                AssayNumber = AssayNo.ToString().Remove(AssayNo.Length - 1);
            }              
            
          
            // The test field is "^^^1.0+" followed by the joined assays.
            sb.Append("O|1|" + _RequestCode.Trim() + _IDs +  "||^^^1.0+" +AssayNumber + "|R||20130415110157||||N||||" + sampletype + "||||||||||O\r\n");
            sb.Append("L|1|N\r\n");

        }
        else
        {            
            // With no order rows, a fixed test list "1.0+0.0+1.0" is sent and the order text is
            // logged.
            sb = new StringBuilder();
            sb.Append("H|\\^&|||HostPC||||||||LIS2-A|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
            sb.Append("P|1\r\n");                          
            sb.Append("O|1|" + _RequestCode.Trim()  + _IDs + "||^^^1.0+0.0+1.0|R||20130415110157||||N||||" + sampletype + "||||||||||O\r\n");                                
            sb.Append("L|1|N\r\n");            
            DataLog dl = new DataLog();            
            dl.GeneralLog(sb.ToString());
        }

                  
        // Only ENQ is written here. The handler sends the frames once the instrument ACKs it.
        sendData = sb.ToString();      
        new DataLog() { strPrefix = "1234" }.GeneralLog("[ENQ]");      
        byte[] bufferTemp = Util.HexStringToByteArray("05");
        port.Write(bufferTemp, 0, bufferTemp.Length);
        isTransfer = true;
    }

    private void SendACK()
    {
        // Logs the ACK to the trace log before writing the byte 06.
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] buffer = Util.HexStringToByteArray("06");
        port.Write(buffer, 0, buffer.Length);
    }
    /// <summary>
    /// Adds the character codes from after the last STX up to and including ETX or ETB, adds 3 and
    /// returns the sum modulo 256 as two uppercase hex digits. For STX "1A" ETX: 49 + 65 + 3 = 117,
    /// plus 3 gives 120, which is "78".
    /// </summary>
    public string computeCheckSum(string frame)
    {
        string checksum = "00";
        int sum = 0;
        bool exitflag = false;

        for (int i = 0; i < frame.Length; i++)
        {
            int framechar = Convert.ToInt32(frame[i]);
            switch (framechar)
            {
                case 0x02:
                    // An STX sets the sum back to zero, so it is never counted.
                    sum = 0;
                    break;
                case 0x03:
                    sum += framechar;
                    exitflag = true;
                    break;
                case 0x17:
                    sum += framechar;
                    exitflag = true;
                    break;
                default:
                    sum += framechar;
                    break;
            }
            if (exitflag)
            {
                break;
            }
        }

        sum = sum + 3;
        if (sum > 0)
        {
            checksum = Convert.ToString(sum % 256, 16).ToUpper();
        }

        // Single-digit results are padded with a leading 0, e.g. 0x0A becomes "0A".
        return (checksum.Length == 1) ? "0" + checksum : checksum;
    }
    /// <summary>
    /// Order builder shared by sendMachineParam, which assigns a new one at the start of each call.
    /// </summary>
    StringBuilder sb = new StringBuilder();

}
