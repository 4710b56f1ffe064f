/*
 * Exchanges results and orders with an analyser over the shared serial port using ENQ, STX/ETX
 * frames and EOT. port_DataReceived collects bytes in msg. It moves each complete piece (a lone
 * ENQ, an STX frame ending CR LF, or EOT) into MsgData and ACKs it. When MsgData runs from ENQ to
 * EOT, Insert unwraps the frames and either stores R records or, for a Q record, calls
 * sendMachineParam. That method builds an order in sendData, sends ENQ and sets isTransfer. After
 * that, each ACK from the instrument makes the handler send the next line as a numbered frame, and
 * it finishes with EOT.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Net.Sockets;
using MySql.Data.MySqlClient;
using System.Data;
using System.Windows.Forms;

public class PHDIA_Max
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    /// <summary>
    /// Order text waiting to go out, one record per LF-separated line.
    /// </summary>
    string sendData = "";
    /// <summary>
    /// True from the ENQ written by sendMachineParam until the closing EOT, or until any reply that
    /// is not an ACK.
    /// </summary>
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// Frame number written ahead of each line. It starts at 1 and wraps from 7 to 0.
    /// </summary>
    int Prefix = 1;
    /// <summary>
    /// Hex text of the whole incoming message, from ENQ to EOT.
    /// </summary>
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
        Insert("");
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
        dlMsgLog.GeneralLog("PHDIA:".PadLeft(15, ' ') + Util.HexString2Ascii(data));
        // A lone ENQ starts a message. It is moved into MsgData and acknowledged.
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
            SendACK();
        }
        else if (msg.Contains("06"))
        {
            msg = "";
            MsgData = "";
        }
        MsgData = MsgData.Trim();
        // While an order is going out, each ACK releases the next line of sendData as a frame. Any
        // other reply ends the transfer with EOT and resets the frame number and line count.
        if (isTransfer)
        {
            // Only a chunk that is exactly one ACK moves the transfer forward.
            if (data == "06")
            {
                // For the order built by sendMachineParam, splitting on LF gives five lines. Five
                // ACKs each send a frame, and the sixth ACK sends EOT.
                if (sendData.Split('\n').Length == strIndex)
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
                    // The split is on LF only, so each line keeps its CR inside the frame.
                    string frame = Prefix + sendData.Split('\n')[strIndex];
                    Prefix++;
                    if (Prefix > 7) Prefix = 0;
                    strIndex++;
                    // The frame becomes STX, number, line and ETX, followed by the checksum
                    // Util.computeCheckSum returns for that text, then CR LF.
                    frame = Convert.ToChar(2).ToString() + frame + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + frame + Convert.ToChar(3).ToString()) + "\r\n";
                    GlobalData.DisplayDataReading(frame);
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + frame);
                    byte[] buffer11 = System.Text.Encoding.ASCII.GetBytes(frame);
                    port.Write(buffer11, 0, buffer11.Length);
                }
            }
            else
            {
                // Any other reply aborts the order. EOT is sent and the send state is reset.
                byte[] buffer11 = Util.HexStringToByteArray("04");
                port.Write(buffer11, 0, buffer11.Length);
                isTransfer = false;
                sendData = "";
                Prefix = 1;
                strIndex = 0;
            }
        }

        // Receive state is kept only while the message begins with ENQ. Anything else empties both
        // buffers.
        if (!MsgData.StartsWith("05"))
        {
            MsgData = "";
            msg = "";
        }
        // A full message is logged as hex under the "Hex" prefix, shown as text and parsed.
        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
        {
            DataLog d = new DataLog();
            d.strPrefix = "Hex";
            d.GeneralLog(MsgData);
            GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
            Insert(MsgData);
        }
    }

    public void Insert(string Data)
    {
        try
        {
            MsgData = "";
            // Removing every occurrence of the text 05 and 04 drops ENQ and EOT, but STX and ETX
            // are kept for the frame unwrapping below.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            // The loop bound skips the last element, which is whatever follows the final CR LF.
            string[] findMSG = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            Data = "";
            for (int n = 0; n < findMSG.Length - 1; n++)
            {
                // Drops the first two characters (STX and frame number) and the last three (ETX
                // and the two checksum characters). The record's CR is kept for the split that
                // follows.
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
                    // An O record sets the lab number for the R records after it.
                    LabNo = findMSG[n].Split('|')[2].Trim();
                }
                else if (findMSG[n].StartsWith("R|"))
                {
                    // The parameter is the fourth '!' component of field 2, and the reading is the
                    // first '!' component of field 3.
                    Param = findMSG[n].Split('|')[2].Split('!')[3].Trim();
                    Reading = findMSG[n].Split('|')[3].Split('!')[0].Trim();
                    objObs.LabNo = LabNo;
                    objObs.Machine = Machine;
                    objObs.Param = Machine + "_" + Param;
                    objObs.Suffix = "";
                    objObs.Reading = Reading;
                    objObs.AddRecord();
                }
                else if (findMSG[n].StartsWith("Q|"))
                {
                    // A Q record makes the host send an order for the code in the second '!'
                    // component of field 2. Parsing stops there, but rows gathered before it are
                    // still saved.
                    LabNo = findMSG[n].Split('|')[2].Split('!')[1].Trim();
                    sendMachineParam(LabNo);
                    break;
                }
            }
            if (objObs.dtRecord.Rows.Count > 0)
            {
                objObs.Insert();
            }
        }
        catch (Exception ex)
        {
            // The full base exception is logged under the "Error" prefix.
            new DataLog() { strPrefix = "Error" }.GeneralLog(ex.GetBaseException().ToString());
        }
    }

    /// <summary>
    /// Builds an order for RequestCode from the rows GlobalData.getOrder returns, then only sends
    /// ENQ. The frames are sent later by port_DataReceived as ACKs arrive.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        int i = 0;
        _RequestCode = RequestCode;
        DataTable dt;
        dt = GlobalData.getOrder(RequestCode);
        StringBuilder a = new StringBuilder();
        StringBuilder b = new StringBuilder();
        string P_Name = "", P_Regno = "", P_Age = "",
            P_Sex = "";
        int i1 = 0;
        // Each row adds one assay. Patient fields are overwritten on every row, so the last row's
        // values are used.
        for (; i1 < dt.Rows.Count; i1++)
        {
            if ((dt.Rows.Count - 1) != i1)
            {
                // Assays are joined with '\' and each gets the "!!!" prefix, e.g. assays 10 and 12
                // give "!!!10\!!!12".
                b.Append("!!!" + dt.Rows[i1]["AssayNo"].ToString() + "\\");
            }
            else
            {
                b.Append("!!!" + dt.Rows[i1]["AssayNo"].ToString());
            }
            P_Name = dt.Rows[i1]["Pname"].ToString().Replace(" ", "") + "!!";
            P_Regno = dt.Rows[i1]["PatientID"].ToString();
            P_Age = dt.Rows[i1]["Age"].ToString().Replace("-", "");
            int byear = Util.GetInt(dt.Rows[i1]["Age"].ToString().Replace("-", ""));
            int ctyear = Util.GetInt(DateTime.Now.ToString("yyyymmdd"));
            i = ((((ctyear) - (byear))) / 10000);
            P_Sex = dt.Rows[i1]["Gender"].ToString();
            // Any gender other than "Male", empty included, is sent as F.
            if (P_Sex == "Male")
            {
                P_Sex = "M";
            }
            else
            {
                P_Sex = "F";
            }
        }
        // With no rows, a single assay "!!!0" is sent.
        if (b.ToString() == "") b.Append("!!!0");
        a.Append("H|\\^&|||Host|||||||P|1|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
        a.Append("P|1|" + P_Regno + "|" + RequestCode + "\r\n");
        a.Append("O|1|" + RequestCode + "||" + b.ToString() + "|R|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||||A||||Whole blood\r\n");
        a.Append("C|1|L||G\r\n");
        // The last record ends with CR only, so splitting on LF yields exactly five lines and no
        // empty tail.
        a.Append("L|1|N\r");

        sendData = a.ToString();
        DataLog d = new DataLog();
        d.strPrefix = "Order";
        d.GeneralLog(sendData);
        // Frame numbering restarts at 1 here. strIndex is reset only when a transfer ends.
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] buffer1 = Util.HexStringToByteArray("05");
        port.Write(buffer1, 0, buffer1.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }

    /// <summary>
    /// Logs the ACK to the trace log, then writes the single byte 06.
    /// </summary>
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] buffer = Util.HexStringToByteArray("06");
        port.Write(buffer, 0, buffer.Length);
    }
}
