/*
 * Exchanges ENQ/ACK/EOT sessions with an analyzer over the shared serial port, where the session
 * text is pipe-delimited records. port_DataReceived joins incoming bytes in msg, acknowledges ENQ
 * and each complete frame, and keeps the session's hex text in MsgData until EOT closes it. Insert
 * then unwraps the frames into records and stores R readings under the lab number from the
 * preceding O record; on a Q query it calls sendMachineParam instead. sendMachineParam builds H,
 * P, O and L records, writes ENQ and sets isTransfer. After that, each ACK sends one numbered
 * frame, and EOT follows the last one.
 */
using DataServer;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;
public class Vitros3600_Max
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    /// <summary>
    /// Records waiting to be sent, one per '\n'-ended line; emptied when a transfer ends or is
    /// aborted.
    /// </summary>
    string sendData = "";
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// Frame number for the next outgoing frame, counting 1 to 7 and then 0; reset to 1 after each
    /// transfer.
    /// </summary>
    private int Prefix = 1;
    /// <summary>
    /// Hex text of the current incoming session, from ENQ to EOT.
    /// </summary>
    string MsgData = "";
    /// <summary>
    /// Index of the next record in sendData to send.
    /// </summary>
    int strIndex = 0;
    DataLog dlMsgLog = new DataLog();
    public string RacNo, Pos;
    public string pname = "";
    StringBuilder sb = new StringBuilder();

    public void load()
    {
        Machine = Util.getApp("Machine");
        // The Trace log records both directions, labelled by padded "Vitros3600:" and "Host:"
        // prefixes.
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            // There is no pause here, so a frame can span several events; msg keeps joining them
            // until one of the patterns below matches.
            int bytes = port.BytesToRead;
            var rData = new byte[bytes];
            port.Read(rData, 0, bytes);
            string ReceivedData = Util.ByteArrayToHexString(rData).Trim();
            msg = msg.Trim() + " " + ReceivedData.Trim();
            msg = msg.Trim();
            dlMsgLog.GeneralLog("Vitros3600:".PadLeft(15, ' ') + Util.HexString2Ascii(ReceivedData));
            // An ENQ on its own starts a session; it is kept in MsgData and acknowledged.
            if (msg == "05")
            {
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
            {
                // A frame runs from STX (02) to CR LF (0D 0A); each complete frame is added to the
                // session and acknowledged.
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("04"))
            {
                // EOT ends the session and gets no acknowledgement.
                MsgData = MsgData + " " + msg;
                msg = "";
            }
            else if (msg.Contains("06"))
            {
                // An ACK from the instrument clears both buffers, so no session text is kept while
                // the host is sending.
                msg = "";
                MsgData = "";
            }
            MsgData = MsgData.Trim();
            // While the host is sending, each bare ACK brings the next frame, and any other input
            // aborts with EOT.
            if (isTransfer)
            {
                if (ReceivedData == "06")
                {
                    // Records are counted after the final '\n' is trimmed; H, P, O and L make
                    // four, so the fifth ACK gets EOT.
                    if (sendData.TrimEnd('\n').Split('\n').Length == strIndex)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] rsData001 = Util.HexStringToByteArray("04");
                        Prefix = 1;
                        strIndex = 0;
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(rsData001, 0, rsData001.Length);
                        isTransfer = false;
                        sendData = "";
                    }
                    else
                    {
                        // The frame number goes before the record, e.g. "1H|...", and wraps from 7
                        // to 0.
                        string data = Prefix + sendData.Split('\n')[strIndex];
                        Prefix = Prefix + 1;
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }
                        strIndex++;
                        // Frame layout: STX, number and record (with its own CR), ETX, checksum
                        // from Util.computeCheckSum over STX through ETX, then CR LF.
                        data = Convert.ToChar(2) + (data) + Convert.ToChar(3) + (Util.computeCheckSum(Convert.ToChar(2) + (data) + Convert.ToChar(3))) + "\r\n";
                        GlobalData.DisplayDataReading(data);
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + data);
                        byte[] sendBytes = Encoding.ASCII.GetBytes(data);
                        port.Write(sendBytes, 0, sendBytes.Length);
                    }
                }
                else
                {
                    byte[] rsData11 = Util.HexStringToByteArray("04");
                    port.Write(rsData11, 0, rsData11.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                    strIndex = 0;
                }
            }
            // Only text that began with ENQ is kept; anything else is discarded at the end of the
            // event.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }
            // ENQ through EOT makes a full session; Insert clears MsgData before parsing it.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
            }

        }
    }

    public void Insert(string Data)
    {
        try
        {
            MsgData = "";
            // The ENQ and EOT bytes are stripped from the hex text before it is converted.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] msg = Regex.Split(Data, "\r\n");
            Data = "";
            // Each piece is one frame: two characters are dropped in front (STX and frame number)
            // and three behind (ETX and two checksum characters). The empty piece after the final
            // CR LF is skipped.
            for (int i = 0; i < msg.Length - 1; i++)
            {
                Data += msg[i].Substring(2, msg[i].Length - 5);
            }
            // The frame texts, joined, are split on CR into records.
            msg = Data.Split('\r');
            string LabNo = "";
            Mac_Observation objmac = new Mac_Observation();
            for (int i = 0; i < msg.Length; i++)
            {
                if (msg[i].StartsWith("O|"))
                {
                    // O record: the lab number is field 2 up to its first '^'.
                    LabNo = msg[i].Split('|')[2].Trim().Split('^')[0];
                }
                else if (msg[i].StartsWith("R|"))
                {
                    string ID, Reading;
                    try
                    {
                        // For "R|1|^^^1.0+27+1.0|4.5", field 2 gives "^^^1.0+27+1.0", its fourth
                        // '^' part "1.0+27+1.0", and the second '+' part "27"; the reading is
                        // "4.5".
                        ID = msg[i].Split('|')[2].Split('^')[3].Split('+')[1].Trim();
                        Reading = msg[i].Split('|')[3].Trim();
                    }
                    catch (Exception exRec)
                    {
                        // A malformed R record is logged and skipped, and the session's other
                        // readings are kept.
                        new DataLog() { strPrefix = "exceptionInsert" }.GeneralLog(exRec.ToString());
                        continue;
                    }
                    objmac.LabNo = LabNo;
                    objmac.Machine = Machine;
                    objmac.Param = Machine + "_" + ID;
                    objmac.Suffix = "";
                    objmac.Reading = Reading;
                    objmac.AddRecord();
                }
                else if (msg[i].StartsWith("Q|"))
                {
                    // Q record: the requested code is the second '^' part of field 2. The reply
                    // starts at once, and later records are not read, though earlier readings are
                    // still stored.
                    LabNo = msg[i].Split('|')[2].Split('^')[1].Trim();
                    sendMachineParam(LabNo);
                    break;
                }
            }
            if (objmac.dtRecord.Rows.Count > 0)
            {
                objmac.Insert();
            }
        }
        catch (Exception ex)
        {
            new DataLog() { strPrefix = "exceptionInsert" }.GeneralLog(ex.ToString());
        }
    }

    private static string EscapeSql(string value)
    {
        return value == null ? "" : MySqlHelper.EscapeString(value);
    }

    public void sendMachineParam(string RequestCode)
    {
        string rangeData = "";
        _RequestCode = RequestCode.Trim();
        string sampleType = "5";   // For Serum
        // The first match wins in this order; e.g. a code containing both "U" and "PL" gets 3.
        if (_RequestCode.Contains("U"))
        {
            sampleType = "3";
        }
        else if (_RequestCode.Contains("PL"))
        {
            sampleType = "6";
        }
        else if (_RequestCode.Contains("WB"))
        {
            sampleType = "4";
        }
        else if (_RequestCode.Contains("AF"))
        {
            sampleType = "7";
        }
        else if (_RequestCode.Contains("CSF"))
        {
            sampleType = "2";
        }
        // Assay rows come from the select_MachineOrder procedure, and the first row's Pname goes
        // into the P record.
        DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + EscapeSql(Machine) + "','" + EscapeSql(RequestCode.Trim()) + "','') ");
        pname = dt.Rows.Count > 0 ? dt.Rows[0]["Pname"].ToString() : "";

        sb = new StringBuilder();
        sb.Append("H|\\^&|||CALLARO||||||||LIS2-A|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
        sb.Append("P|1|" + RequestCode + "|||" + pname + "||||||||||||||||||||||||||||||\r\n");

        StringBuilder sbArray = new StringBuilder();
        if (dt.Rows.Count != 0)
        {
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                DataRow dr = dt.Rows[i];
                if (i < dt.Rows.Count)
                {
                    // Every assay is written as "AssayNo+1.0\", and the last backslash is removed
                    // below; rows 27 and 31 give "27+1.0\31+1.0".
                    sbArray.Append(Util.GetString(dr["AssayNo"]) + "+1.0\\");
                }
                else
                {
                    sbArray.Append(Util.GetString(dr["AssayNo"]) + "+1.0");
                }
                // pname ends holding the last row's value; the P record already used the first
                // row's.
                pname = dt.Rows[i]["Pname"].ToString();
            }

            string ss = "";
            if (sbArray.ToString().EndsWith("\\"))
            {
                ss = sbArray.ToString().Remove(sbArray.Length - 1);
            }

            // The test field becomes "^^^1.0+" followed by the assay list; the order timestamp is
            // a fixed literal.
            sb.Append("O|1|" + _RequestCode.Trim() +  rangeData + "||^^^1.0+" + "" + ss + "|R||20130415110157||||N||||" + sampleType + "||||||||||O\r\n");
            sb.Append("L|1|N\r\n");
        }
        else
        {
            // With no assay rows, a different header, a bare patient record and a fixed test field
            // are sent instead.
            sb = new StringBuilder();
            sb.Append("H|\\^&|||Ixreto||||||||LIS2-A|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
            sb.Append("P|1\r\n");
            sb.Append("O|1|" + _RequestCode.Trim() + rangeData + "||^^^1.0+0.0+1.0|R||20130415110157||||N||||" + sampleType + "||||||||||O\r\n");
            sb.Append("L|1|N\r\n");

            DataLog dataLog001 = new DataLog();
            dataLog001.GeneralLog(sb.ToString());
        }
        // The records go out only once the instrument ACKs the ENQ below; Prefix and strIndex are
        // already 1 and 0 from the end of the previous transfer.
        sendData = sb.ToString();
        DataLog dataLog = new DataLog();
        dataLog.strPrefix = "1234";
        dataLog.GeneralLog("[ENQ]");
        byte[] rsData = Util.HexStringToByteArray("05");
        port.Write(rsData, 0, rsData.Length);
        isTransfer = true;
    }

    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        // Writes one ACK byte (0x06) after logging it as sent by the host.
        byte[] sendData = Util.HexStringToByteArray("06");
        port.Write(sendData, 0, sendData.Length);
    }

    /// <summary>
    /// Sums character codes after the last STX up to and including the first ETX or ETB, adds 3,
    /// and returns the low byte as two uppercase hex digits. E.g. STX "1A" ETX gives 49+65+3 = 117,
    /// plus 3 is 120, so "78"; any value below 16 gets a leading zero.
    /// </summary>
    public string computeCheckSum(string frame)
    {
        //Calculates checksum frame check sum
        string strChecksum = "00";
        int cs2 = 0;
        bool bgo = false;
        for (int j = 0; j < frame.Length; j++)
        {
            int ch1 = Convert.ToInt32(frame[j]);
            switch (ch1)
            {
                case 2:
                    cs2 = 0;
                    break;
                case 3:
                    cs2 += ch1;
                    bgo = true;
                    //out of the loop
                    break;
                default:
                    if (ch1 == 23)
                    {
                        cs2 += ch1;
                        bgo = true;
                    }
                    else
                        cs2 += ch1;
                    break;
            }
            if (bgo)
            {
                break;
            }
        }
        cs2 += 3; //ETX
        if (cs2 > 0)
        {
            strChecksum = Convert.ToString(cs2 % 256, 16).ToUpper();
        }
        return strChecksum.Length == 1 ? "0" + strChecksum : strChecksum;
    }

}
