/*
 * Serial-port interface for an analyser, using the same ASTM-style framing as the other
 * bidirectional classes. Received bytes are collected as hex text in msg. ENQ, complete frames and
 * EOT are moved into MsgData and each is answered with ACK. When MsgData runs from ENQ to EOT,
 * Insert stores R results through Mac_Observation or, for a Q query, calls sendMachineParam.
 * sendMachineParam loads the order from GlobalData.getOrder and starts an ACK-driven transfer
 * whose frames port_DataReceived sends. Order state is carried in sendData, isTransfer and Prefix.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

public class STAT_Compact
{
    /// <summary>
    /// Set from the Q record in Insert just before sendMachineParam copies them into the O record.
    /// </summary>
    public string RacNo;
    public string Pos;
    System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();
    string msg = "";
    /// <summary>
    /// Reads the machine name, opens the shared port and attaches the receive handler; it must run
    /// before any data is exchanged.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
    }
    string Machine = "";
    /// <summary>
    /// Runs on the serial port's background thread for each batch of bytes and drives both inbound
    /// collection and outbound frames.
    /// </summary>
    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            // Only the bytes buffered now are read. A frame can arrive over several events, hence
            // the msg accumulator.
            Int32 bytes = port.BytesToRead;
            byte[] comBuffer = new byte[bytes];
            port.Read(comBuffer, 0, bytes);
            String fileData = Util.ByteArrayToHexString(comBuffer);
            fileData = fileData.Trim();
            // Example: "02 31" followed by "48 0D 0A" becomes "02 31 48 0D 0A", a complete frame.
            msg = msg.Trim() + " " + fileData.Trim();
            msg = msg.Trim();
            dlMsgLog.GeneralLog("COBAS6000:".PadLeft(15, ' ') + Util.HexString2Ascii(fileData));
            // In this class EOT is acknowledged too. Text matching no branch is left in msg to be
            // completed by later chunks.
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

            // During an order transfer, only a chunk that is exactly one ACK lets the next frame
            // out.
            if (isTransfer)
            {
                if (fileData == "06")
                {
                    if (sendData.Length == 0)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] data1 = Util.HexStringToByteArray("04");
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(data1, 0, data1.Length);
                        isTransfer = false;
                    }
                    else if (sendData.Length > 240)
                    {
                        string sendMsg = Prefix + sendData.Substring(0, 240);
                        // Numbering goes 1…7, then 0, then 1 again.
                        Prefix += 1;
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }
                        sendData = sendData.Substring(240);
                        sendMsg = Convert.ToChar(2).ToString() + sendMsg + Convert.ToChar(23).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + sendMsg + Convert.ToChar(23).ToString()) + "\r\n";
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + sendMsg);
                        GlobalData.DisplayDataReading(sendMsg);
                        byte[] data = System.Text.Encoding.ASCII.GetBytes(sendMsg);
                        port.Write(data, 0, data.Length);
                    }
                    else
                    {
                        string sendMsg = Prefix + sendData;
                        Prefix += 1;
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }
                        sendMsg = Convert.ToChar(2).ToString() + sendMsg + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + sendMsg + Convert.ToChar(3).ToString()) + "\r\n";
                        GlobalData.DisplayDataReading(sendMsg);
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + sendMsg);
                        byte[] data = System.Text.Encoding.ASCII.GetBytes(sendMsg);
                        port.Write(data, 0, data.Length);
                        sendData = "";
                    }
                }
                else
                {
                    // Any other reply ends the transfer with EOT and resets Prefix to 1.
                    byte[] data = Util.HexStringToByteArray("04");
                    port.Write(data, 0, data.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                }
            }
            // Anything not started by ENQ is dropped together with msg.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }
            // A complete ENQ…EOT message is shown and parsed. Insert empties MsgData.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
            }
        }
    }
    /// <summary>
    /// Turns a complete hex message into records and stores the results, or answers a query record
    /// with an order.
    /// </summary>
    public void Insert(string Data)
    {
        try
        {
            MsgData = "";
            // Strips the ENQ and EOT hex pairs before converting to text.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            String[] split = Regex.Split(Data, "\r\n");
            Data = "";
            // The last piece after the final CR LF is skipped. Each frame loses STX and the frame
            // number at the front, and its terminator and two checksum characters at the end.
            for (int loop = 0; loop < split.Length - 1; loop++)
            {
                Data += split[loop].Substring(2, split[loop].Length - 5);
            }
            // Records split on CR; R records use the LabNo of the latest O record.
            split = Data.Split('\r');
            string LabNo = "";
            Mac_Observation objMac = new Mac_Observation();
            for (int i = 0; i < split.Length; i++)
            {
                if (split[i].StartsWith("O|"))
                {
                    LabNo = split[i].Split('|')[2].Trim();
                }
                else if (split[i].StartsWith("R|"))
                {
                    // The assay number is component 3 of field 2 as is; unlike the c311 class,
                    // nothing is cut at '/'. Example: "^^^45" gives "45".
                    string AssayNo = split[i].Split('|')[2].Split('^')[3].Trim();
                    string Reading = split[i].Split('|')[3].Trim();
                    objMac.LabNo = LabNo;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + AssayNo;
                    objMac.Suffix = "";
                    objMac.Reading = Reading;
                    objMac.AddRecord();
                }
                else if (split[i].StartsWith("Q|"))
                {
                    // Sample id, rack and position come from components 2, 4 and 5 of the Q
                    // record's field 2. Parsing stops after the order reply is started.
                    LabNo = split[i].Split('|')[2].Split('^')[2].Trim();
                    RacNo = split[i].Split('|')[2].Split('^')[4].Trim();
                    Pos = split[i].Split('|')[2].Split('^')[5].Trim();
                    sendMachineParam(LabNo);
                    break;
                }
            }
                
            // Queued rows are written in one call. An exception earlier in the method skips this
            // write silently.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
        }
        catch (Exception)
        {
        }
    }
    private String _RequestCode = "";
    /// <summary>
    /// Builds the order for a request code from GlobalData.getOrder and puts it in sendData, then
    /// sends ENQ to start the ACK-driven transfer.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        _RequestCode = RequestCode;
        DataTable dt = GlobalData.getOrder(RequestCode);
        StringBuilder hl7Msg = new StringBuilder();
        StringBuilder apendString = new StringBuilder();
        String Pname = "";
        String PatID = "";
        String Age = "";
        String Gender = "";
        // Assays are joined with a trailing backslash on all but the last. The patient fields keep
        // the last row's values.
        for (int i = 0; i < dt.Rows.Count; i++)
        {
            if (dt.Rows.Count - 1 == i)
                apendString.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^");
            else
                apendString.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^\\");
            Pname = dt.Rows[i]["Pname"].ToString();
            PatID = dt.Rows[i]["PatientID"].ToString();
            Age = dt.Rows[i]["Age"].ToString();
            Gender = dt.Rows[i]["Gender"].ToString();
        }
        hl7Msg.Append("H|\\^&*|||PowerLink||||||TSDWN^REPLY|||\r");
        hl7Msg.Append("P|1|||||||||||||||||||||||||||||||||\r");
        // The request code is padded to 22 characters. Sample group S1 and 1 are fixed here.
        hl7Msg.Append("O|1|" + RequestCode.PadLeft(22, ' ') + "|0^" + RacNo + "^" + Pos + "^^S1^SC|" + apendString.ToString() + "|R||||||A||||1||||||||||O|||||\r");
        hl7Msg.Append("C|1|L|" + Pname.Trim() + "^" + PatID + "^" + Age + "^" + Gender + "^|G\r");
        hl7Msg.Append("L|1|N\r");

        sendData = hl7Msg.ToString();
        DataLog dlOrder = new DataLog();
        dlOrder.strPrefix = "Order";
        dlOrder.GeneralLog(sendData);
        // Prefix and isTransfer are reset before ENQ goes out so that the instrument's first ACK
        // sends frame 1.
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] data = Util.HexStringToByteArray("05");
        port.Write(data, 0, data.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }

    /// <summary>
    /// Sends one ACK byte on the shared port.
    /// </summary>
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] data = Util.HexStringToByteArray("06");
        port.Write(data, 0, data.Length);
    }
    /// <summary>
    /// Order text still to be framed and sent.
    /// </summary>
    string sendData = "";
    private bool isTransfer = false;
    int Prefix = 1;
    /// <summary>
    /// Inbound hex pieces gathered since ENQ.
    /// </summary>
    string MsgData = "";
    DataLog dlMsgLog = new DataLog();
}
