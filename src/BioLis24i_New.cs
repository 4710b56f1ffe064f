/*
 * Drives a serial analyzer link in both directions. port_DataReceived gathers the hex of incoming
 * bytes in msg until it forms an ENQ, a complete STX…CR LF frame or an EOT, ACKs each and appends
 * it to MsgData. When MsgData runs from ENQ to EOT, Insert unwraps the frames and stores results,
 * or on a query record calls sendMachineParam. That method builds the order text into sendData,
 * sets isTransfer and sends ENQ. After that, each lone ACK from the analyzer makes
 * port_DataReceived send the next frame, and the ACK after the last frame gets EOT.
 */
using DataServer;
using System;
using System.Text;
using System.IO.Ports;
using System.Data;
using System.Linq;
using System.Windows.Forms;

public class BioLis24i_New
{
    public string RacNo;
    public string Pos;
    public string RunSeq;
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    string sendData = "";
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// Frame number put before each outgoing frame. It runs 1 to 7, wraps to 0, and is reset to 1
    /// when a new order starts or a transfer is aborted.
    /// </summary>
    int Prefix = 1;
    string MsgData = "";
    int strIndex = 0;
    DataLog dlMsgLog = new DataLog();
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";

        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        // The handler runs on the SerialPort's event thread, not on the UI thread.
        port.DataReceived += port_DataReceived;

    }

    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen)
            return;
        int bytes = port.BytesToRead;
        byte[] comBuffer = new byte[bytes];
        port.Read(comBuffer, 0, bytes);
        string strReadHex = Util.ByteArrayToHexString(comBuffer).Trim();
        // Bytes of one unit can arrive over several events, so msg holds the hex until a whole
        // unit is recognised below.
        msg = msg.Trim() + " " + strReadHex.Trim();
        msg = msg.Trim();

        dlMsgLog.GeneralLog("BioLis:".PadLeft(15, ' ') + Util.HexString2Ascii(strReadHex));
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

        if (isTransfer)
        {
            // During an order transfer only an exact single ACK advances. sendData goes out in
            // chunks of at most 240 characters, ending in ETB (23) when more follow and in ETX on
            // the last, each followed by the checksum and CR LF. Example: 500 characters go out as
            // frame 1 (240, ETB), frame 2 (240, ETB) and frame 3 (20, ETX), then EOT on the fourth
            // ACK.
            if (strReadHex == "06")
            {
                if (sendData.Length == 0)
                {
                    GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                    byte[] sendBuffer1 = Util.HexStringToByteArray("04");
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                    port.Write(sendBuffer1, 0, sendBuffer1.Length);
                    isTransfer = false;
                }
                else if (sendData.Length > 240)
                {
                    string send1 = Prefix + sendData.Substring(0, 240);
                    Prefix = Prefix + 1;
                    if (Prefix > 7)
                        Prefix = 0;
                    sendData = sendData.Substring(240);
                    send1 = Convert.ToChar(2) + send1 + Convert.ToChar(23) + Util.computeCheckSum(Convert.ToChar(2) + send1 + Convert.ToChar(23)) + "\r\n";
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + send1);
                    GlobalData.DisplayDataReading(send1);
                    byte[] sendBuffer = System.Text.Encoding.ASCII.GetBytes(send1);
                    port.Write(sendBuffer, 0, sendBuffer.Length);

                }
                else
                {
                    string send1 = Prefix + sendData;
                    Prefix = Prefix + 1;
                    if (Prefix > 7)
                        Prefix = 0;
                    send1 = Convert.ToChar(2) + send1 + Convert.ToChar(3) + Util.computeCheckSum(Convert.ToChar(2) + send1 + Convert.ToChar(3)) + "\r\n";
                    GlobalData.DisplayDataReading(send1);
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + send1);
                    byte[] sendBuffer = System.Text.Encoding.ASCII.GetBytes(send1);
                    port.Write(sendBuffer, 0, sendBuffer.Length);
                    sendData = "";
                }
            }
            else
            {
                // Any other reply ends the transfer with EOT, drops the unsent text and resets the
                // frame number.
                byte[] sendBuffer = Util.HexStringToByteArray("04");
                port.Write(sendBuffer, 0, sendBuffer.Length);
                isTransfer = false;
                sendData = "";
                Prefix = 1;
            }
        }

        // Anything collected that does not begin with ENQ is discarded, so a received message must
        // start with ENQ.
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

    /// <summary>
    /// Removes the ENQ and EOT hex tokens, converts to text and splits on CR LF, skipping the part
    /// after the final CR LF. Each frame loses 2 leading characters (STX and frame number) and 3
    /// trailing ones (ETX or ETB plus two checksum digits). That way, text split across frames is
    /// rejoined before being cut into records on CR. Example: STX "1P|1" ETX "AB" is 8 characters,
    /// and Substring(2, 3) gives "P|1".
    /// </summary>
    public void Insert(string Data)
    {
        try
        {
            // Cleared first, so the next message the handler gathers starts empty even if parsing
            // below throws.
            MsgData = "";
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] lines = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < lines.Length - 1; i++)
            {
                Data += lines[i].Substring(2, lines[i].Length - 5);
            }
            lines = Data.Split('\r');
            string lNo = "";
            Mac_Observation objMac = new Mac_Observation();
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].StartsWith("P|"))
                {
                    lNo = lines[i].Split('|')[2].Trim();
                }
                else if (lines[i].StartsWith("R|"))
                {
                    // Takes component 3 of field 2, cut at '/', as the parameter, and field 3, cut
                    // at '/', as the reading. Example: "R|1|^^^GLU|5.4" gives Param Machine_GLU
                    // and reading 5.4.
                    string param = lines[i].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                    string Result = lines[i].Split('|')[3].Split('/')[0].Trim();


                    objMac.LabNo = lNo;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + param;
                    objMac.Suffix = "";
                    objMac.Reading = Result;
                    objMac.AddRecord();
                }
                else if (lines[i].StartsWith("Q|"))
                {
                    // A query record names the sample in component 1 of field 2. The order is sent
                    // back and parsing stops, so records after the query are not read.
                    lNo = lines[i].Split('|')[2].Split('^')[1].Trim();
                    sendMachineParam(lNo);
                    break;
                }
            }
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog objLog = new DataLog();
            objLog.strPrefix = "Exception";
            objLog.GeneralLog(ex.GetBaseException().ToString());
        }
    }

    public void sendMachineParam(string RequestCode)
    {
        // Keeps the code as received, then drops anything after the first '-' before looking up
        // orders.
        _RequestCode = RequestCode;
        if (RequestCode.Split('-').Length > 1)
        {
            string dAy = RequestCode.Split('-')[1];
            RequestCode = RequestCode.Split('-')[0];
        }
        // Backslashes and single quotes are doubled so the code stays inside the quoted literal of
        // the CALL statement.
        DataTable dtResult = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + RequestCode.Replace("\\", "\\\\").Replace("'", "''") + "','') ");
        System.Text.StringBuilder csmg = new StringBuilder();
        System.Text.StringBuilder tt = new StringBuilder();
        string patName = "";
        string ID = "";
        string age = "";
        string sex = "";
        for (int i = 0; i < dtResult.Rows.Count; i++)
        {
            // Test entries are joined with '\' between them, with none after the last.
            if (dtResult.Rows.Count - 1 != i)
            {
                // Example: assays 101 and 205 give "^^^101^^0\^^^205^^0".
                tt.Append("^^^" + dtResult.Rows[i]["AssayNo"].ToString() + "^^0\\");
            }
            else
            {
                tt.Append("^^^" + dtResult.Rows[i]["AssayNo"].ToString() + "^^0");
            }
            patName = dtResult.Rows[i]["Pname"].ToString();
            ID = dtResult.Rows[i]["PatientID"].ToString();
            age = dtResult.Rows[i]["Age"].ToString();
            sex = dtResult.Rows[i]["Gender"].ToString();
        }
        if (tt.ToString() == "")
        {
            tt = new StringBuilder();
            // With no ordered tests, "^^^^" fills the test field so the order record keeps its
            // later fields.
            tt.Append("^^^^");
        }
        // Records are separated by CR only. port_DataReceived later cuts the whole text into
        // 240-character frames, regardless of record boundaries.
        csmg.Append("H|\\^&|||BiOLiS NEO^SYSTEM1|||||HOST^P_1||P|1|" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "\r");//H|\^&|||BiOLiS NEO^SYSTEM1|||||HOST^P_1||P|1|20171228123445
        csmg.Append("P|1\r");
        csmg.Append("O|1|" + RequestCode + "|^1^1|" + tt.ToString() + "|R||||||N||||Serum||||||||||O\r");
        csmg.Append("L|1|N\r");


        sendData = csmg.ToString();
        DataLog dlMsgLog = new DataLog();
        dlMsgLog.strPrefix = "Order";

        dlMsgLog.GeneralLog(sendData);
        // The frame number is reset and the transfer armed before ENQ is written, so the
        // analyzer's ACK finds isTransfer already set.
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] sendBuffer = Util.HexStringToByteArray("05");
        port.Write(sendBuffer, 0, sendBuffer.Length);
        this.dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));

    }
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] sendBuffer = Util.HexStringToByteArray("06");
        port.Write(sendBuffer, 0, sendBuffer.Length);
        dlMsgLog.GeneralLog("SEND:   " + Machine.PadLeft(15, ' ') + "ACK");
    }
}
