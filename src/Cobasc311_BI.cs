/*
 * Connects the host to an analyser over the shared serial port and runs an ASTM-style framed
 * exchange in both directions. Each chunk of received bytes becomes hex text and is collected in
 * msg. Complete pieces (ENQ, an STX…CR LF frame, EOT) move into MsgData, and ENQ and frames are
 * answered with ACK. A message that runs from ENQ to EOT goes to Insert, which stores R results
 * through Mac_Observation or answers a Q query by calling sendMachineParam. sendMachineParam
 * queues an order in sendData and sends ENQ. After that, each ACK received in port_DataReceived
 * releases the next frame or the closing EOT, with isTransfer, sendData and Prefix carrying that
 * state between events.
 */
using DataServer;
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

public class Cobasc311_BI
{
    /// <summary>
    /// Insert fills RacNo and Pos from a Q record just before it calls sendMachineParam, which
    /// copies them into the O record of the reply.
    /// </summary>
    public string RacNo;
    public string Pos;
    /// <summary>
    /// load replaces this instance with GlobalData.comPort, so all reads and writes go through the
    /// shared port.
    /// </summary>
    System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();
    /// <summary>
    /// Holds hex text received since the last recognised piece. One serial event may carry only
    /// part of a frame, so text accumulates here across events.
    /// </summary>
    string msg = "";
    /// <summary>
    /// Must run before any traffic. It reads the machine name used as the Param prefix, sets the
    /// trace log prefix, opens the shared port and subscribes to its DataReceived event.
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
    /// Called by SerialPort on a background thread for each batch of incoming bytes. The inbound
    /// message and the outbound order transfer are both handled here.
    /// </summary>
    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            // Reads only what is buffered at this moment; the rest of a frame can arrive in a
            // later event.
            Int32 bytes = port.BytesToRead;
            byte[] comBuffer = new byte[bytes];
            port.Read(comBuffer, 0, bytes);
            String fileData = Util.ByteArrayToHexString(comBuffer);
            fileData = fileData.Trim();
            GlobalData.DisplayData(fileData);
            // Example: msg holds "02 31 48" and fileData is "7C 0D 0A". The result is "02 31 48 7C
            // 0D 0A", which then matches the STX…CR LF branch below.
            msg = msg.Trim() + " " + fileData.Trim();
            msg = msg.Trim();
            dlMsgLog.GeneralLog("Cobasc311:".PadLeft(15, ' ') + Util.HexString2Ascii(fileData));
            // Each branch moves a complete piece into MsgData and empties msg. A lone ENQ and a
            // whole frame are acknowledged; EOT closes the message without an ACK. Text matching
            // no branch stays in msg for the next event.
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
            }
            else if (msg.Contains("06"))
            {
                msg = "";
                MsgData = "";
            }
            MsgData = MsgData.Trim();

            // While an order is being sent, the next step is decided from this chunk alone
            // (fileData), not from the accumulated msg.
            if (isTransfer)
            {
                if (fileData == "06")
                {
                    // The whole order has been sent, so EOT ends the transfer.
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
                        // Frame numbers run 1 to 7 and then 0. After frame 7, Prefix reaches 8 and
                        // is reset, giving 1,2,…,7,0,1.
                        Prefix += 1;
                        if (Prefix > 7)
                        {
                            Prefix = 0; //not sure why c-311 did not accept 8,dont work when prefix is 8
                        }
                        sendData = sendData.Substring(240);
                        // Frame layout is STX, frame number, text, ETB, then a checksum from
                        // Util.computeCheckSum over STX through ETB, then CR LF.
                        sendMsg = Convert.ToChar(2).ToString() + sendMsg + Convert.ToChar(23).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + sendMsg + Convert.ToChar(23).ToString()) + "\r\n";
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + sendMsg);
                        GlobalData.DisplayDataReading(sendMsg);
                        byte[] data = System.Text.Encoding.ASCII.GetBytes(sendMsg);
                        port.Write(data, 0, data.Length);
                    }
                    else
                    {
                        // The remainder fits in a final frame ended by ETX (char 3). sendData is
                        // emptied so the next ACK produces EOT.
                        string sendMsg = Prefix + sendData;
                        Prefix += 1;
                        if (Prefix > 7)
                        {
                            Prefix = 0; //not sure why c-311 did not accept 8,dont work when prefix is 8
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
                    // Any reply other than a lone ACK aborts the transfer with EOT and resets the
                    // frame counter to 1 for the next order.
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                    byte[] data = Util.HexStringToByteArray("04");
                    port.Write(data, 0, data.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                }
            }
            // Inbound data is kept only while MsgData begins with ENQ; anything collected outside
            // such a message is discarded along with msg.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }
            // ENQ through EOT is a complete message: it is shown, logged as hex and parsed.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                DataLog dlhl7Data = new DataLog();
                dlhl7Data.strPrefix = "hex";
                dlhl7Data.GeneralLog(MsgData);
                Insert(MsgData);
                MsgData = "";
                msg = "";
            }
        }
    }
    /// <summary>
    /// Converts a complete hex message into text records, stores their results, or answers a query.
    /// </summary>
    public void Insert(string Data)
    {
        try
        {
            MsgData = "";
            // Removes the ENQ and EOT hex pairs (05, 04) before conversion to text.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            String[] split = Regex.Split(Data, "\r\n");
            Data = "";
            // Frames end in CR LF, so the last split element is the remainder after the final
            // frame and is skipped. Substring(2, Length-5) drops STX and the frame number at the
            // front, and the terminator plus two checksum characters at the end. The frame texts
            // are then joined.
            for (int loop = 0; loop < split.Length - 1; loop++)
            {
                Data += split[loop].Substring(2, split[loop].Length - 5);
            }
            // Records are separated by CR. Each R record is stored against the LabNo of the most
            // recent O record.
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
                    // Example: field 2 "^^^123/" gives component 3 "123/", and cutting at '/'
                    // yields AssayNo "123". The reading in field 3 is cut at '/' the same way.
                    string AssayNo = split[i].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                    string Reading = split[i].Split('|')[3].Split('/')[0].Trim();
                    string Unit = split[i].Split('|')[6].Trim();
                    objMac.LabNo = LabNo;
                    objMac.Machine = Machine;
                    // Param joins machine and assay; a machine name "M1" with assay "123" gives
                    // "M1_123".
                    objMac.Param = Machine + "_" + AssayNo;
                    objMac.Suffix = "";
                    objMac.Reading = Reading;
                    // Each call adds to the rows counted in objMac.dtRecord. These rows are
                    // written by a single objMac.Insert after the loop.
                    objMac.AddRecord();
                    Unit = "";
                }
                else if (split[i].StartsWith("Q|"))
                {
                    // A Q record carries the sample id, rack and position as components 2, 4 and 5
                    // of field 2. The host replies with an order, and the loop stops at that
                    // record.
                    LabNo = split[i].Split('|')[2].Split('^')[2].Trim();
                    RacNo = split[i].Split('|')[2].Split('^')[4].Trim();
                    Pos = split[i].Split('|')[2].Split('^')[5].Trim();
                    sendMachineParam(LabNo);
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
            // An exception before the final write, such as a record with too few fields, means
            // none of this message's results are stored.
            DataLog dlerror = new DataLog();
            dlerror.strPrefix = "errorinsert";
            dlerror.GeneralLog(ex.ToString());
        }
    }
    private String _RequestCode = "";
    /// <summary>
    /// Builds the order reply for a request code and stores it in sendData, then starts the
    /// transfer with ENQ. The frames themselves go out later from port_DataReceived as ACKs arrive.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        string SampleGroup = "S1";
        string no = "1";
        _RequestCode = RequestCode.Trim();
        // "U" is checked before "H", so a code containing both, such as "U1H", gets S2 and 2. A
        // code containing neither stays S1 and 1.
        if (_RequestCode.Contains("U"))
        {
            SampleGroup = "S2";
            no = "2";
        }
        else if (_RequestCode.Contains("H"))
        {
            SampleGroup = "S4";
            no = "4";
        }
        // select_MachineOrder returns one row per ordered assay, each carrying the patient
        // details.
        DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + MySqlHelper.EscapeString(_RequestCode) + "','') ");
        StringBuilder hl7Msg = new StringBuilder();
        StringBuilder apendString = new StringBuilder();
        String Pname = "";
        String PatID = "";
        String Age = "";
        String Gender = "";
        // Assays are joined with a backslash, and the last one has none; rows 10 and 20 give
        // "^^^10^\^^^20^". Patient fields end up holding the last row's values. With no rows, the
        // order is still sent, with an empty test list.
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
        // The request code is left-padded with spaces to 22 characters.
        hl7Msg.Append("O|1|" + RequestCode.PadLeft(22, ' ') + "|0^" + RacNo + "^" + Pos + "^^" + SampleGroup + "^SC|" + apendString.ToString() + "|R||||||A||||" + no + "||||||||||O|||||\r");
        hl7Msg.Append("C|1|L|" + Pname.Trim() + "^" + PatID + "^" + Age + "^" + Gender + "^|G\r");
        hl7Msg.Append("L|1|N\r");

        sendData = hl7Msg.ToString();
        DataLog dlOrder = new DataLog();
        dlOrder.strPrefix = "Order";
        dlOrder.GeneralLog(sendData);
        // Prefix restarts at 1 for the first frame. isTransfer is set before ENQ is written so
        // that the instrument's ACK is treated as the go-ahead.
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] data = Util.HexStringToByteArray("05");
        port.Write(data, 0, data.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }

    /// <summary>
    /// Writes a single ACK byte to the port and logs it.
    /// </summary>
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] data = Util.HexStringToByteArray("06");
        port.Write(data, 0, data.Length);
    }
    /// <summary>
    /// Order text not yet framed and sent; it shrinks by 240 characters per intermediate frame.
    /// </summary>
    string sendData = "";
    private bool isTransfer = false;
    int Prefix = 1;
    /// <summary>
    /// Inbound pieces collected since ENQ, space-separated hex, checked for the ENQ…EOT pattern on
    /// each event.
    /// </summary>
    string MsgData = "";
    DataLog dlMsgLog = new DataLog();
}
