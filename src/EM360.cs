/*
 * Talks to an analyzer over the shared serial port in both directions, using ENQ (05), ACK (06)
 * and EOT (04) control bytes and STX/CR LF data frames. Incoming bytes are gathered as hex text in
 * msg, each frame is acknowledged and moved to MsgData, and a complete ENQ…EOT transmission is
 * parsed for results or host queries. Results are stored through Mac_Observation. A Q record makes
 * sendMachineParam build an order, set isTransfer and send ENQ; each later ACK releases the next
 * frame of sendData until EOT ends the transfer. A one-second timer sends EOT while nothing is
 * being received or sent.
 */
using DataServer;
using System;
using System.Data;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;

public class EM360
{
    /// <summary>
    /// load replaces this instance with GlobalData.comPort, so load must run before anything else
    /// touches the port.
    /// </summary>
    private SerialPort port = new SerialPort();
    /// <summary>
    /// Hex text received since the last frame or control byte was recognised; it is emptied once
    /// moved into MsgData.
    /// </summary>
    string msg = "";
    string Machine = "";
    /// <summary>
    /// Order text still to go out; sendMachineParam fills it, and each ACK during a transfer takes
    /// up to 240 characters from its front.
    /// </summary>
    string sendData = "";
    /// <summary>
    /// True from the ENQ sent by sendMachineParam until EOT ends the transfer; while true the timer
    /// stays quiet and received bytes are treated as replies to host frames.
    /// </summary>
    bool isTransfer = false;
    string _RequestCode = "";
    public string RacNo;
    public string Pos;
    /// <summary>
    /// Frame number written after STX in each outgoing frame; it starts at 1, rises by one per
    /// frame and wraps from 7 to 0, giving 1,2,…,7,0,1.
    /// </summary>
    int Prefix = 1;
    /// <summary>
    /// Hex text of the incoming transmission being collected; it is complete when it starts with 05
    /// and ends with 04.
    /// </summary>
    string MsgData = "";
    DataLog dlMsgLog = new DataLog();
    public void load()
    {
        // Machine name from the app settings; it prefixes every stored parameter name and is
        // passed to the order query.
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        // OpenPort runs before the shared port is taken, so the handler below is attached to the
        // port GlobalData opened.
        GlobalData.OpenPort();
        port = GlobalData.comPort;

        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        // Once a second, while no message is being received or sent, the host sends 04 (EOT).
        System.Timers.Timer t = new System.Timers.Timer();
        t.Interval = Util.GetInt(1000); // In milliseconds   
        t.Elapsed += new ElapsedEventHandler(time_Elapsed);
        t.Enabled = true; // Enable it   
        t.Start();
    }

    private void time_Elapsed(object sender, ElapsedEventArgs e)
    {
        // EOT goes out only with no partial frame, no transmission being collected and no transfer
        // running, so the idle signal never breaks into an exchange.
        if (msg == "" && MsgData == "" && !isTransfer)
        {
            Byte[] SendBytes = Util.HexStringToByteArray("04");
            port.Write(SendBytes, 0, SendBytes.Length);
        }

    }
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;
        // A frame can arrive over several events, so each read is appended to msg instead of
        // replacing it.
        int dataLength = port.BytesToRead;
        byte[] data = new byte[dataLength];
        port.Read(data, 0, dataLength);
        string Hexdata = Util.ByteArrayToHexString(data).Trim();
        msg = msg.Trim() + " " + Hexdata.Trim();
        msg = msg.Trim();
        dlMsgLog.GeneralLog("EM200:".PadLeft(15, ' ') + Util.HexString2Ascii(Hexdata));
        // A lone ENQ opens a transmission: it is moved into MsgData and acknowledged.
        if (msg == "05")
        {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
        {
          
                // A data frame is complete when it starts with STX (02) and ends with CR LF (0D
                // 0A); it joins MsgData and is acknowledged.
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
        }
        else if (msg.StartsWith("04"))
        {
            // EOT closes the transmission and is appended without an ACK.
            MsgData = MsgData + " " + msg;
            msg = "";
        }
        else if(msg.Contains("06"))
        {
            // A received ACK discards both the partial frame and the collected transmission.
            msg = "";
            MsgData = "";
        }
        MsgData = MsgData.Trim();
        if (isTransfer)
        {
            // During a transfer only a read that is exactly one ACK advances it; any other read
            // goes to the branch below.
            if (Hexdata == "06")
            {
                // Nothing left to send: EOT ends the transfer and isTransfer is cleared, which
                // lets the timer resume.
                if (sendData.Length == 0)
                {
                    GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                    Byte[] Resp = Util.HexStringToByteArray("04");
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                    port.Write(Resp, 0, Resp.Length);
                    isTransfer = false;
                }
                else if (sendData.Length > 240)
                {
                    // More than 240 characters left: the first 240 go out as an intermediate
                    // frame. For example, 600 characters go out as 240, 240 and a final 120.
                    string temp = Prefix + sendData.Substring(0, 240);
                    Prefix++;
                    if (Prefix > 7)
                        Prefix = 0;
                    sendData = sendData.Substring(240);
                    // Frame layout is STX, frame number, text, ETB (23), the checksum that
                    // Util.computeCheckSum returns for STX through ETB, then CR LF.
                    temp = Convert.ToChar(02) + temp + Convert.ToChar(23) + Util.computeCheckSum(Convert.ToChar(02) + temp + Convert.ToChar(23)) + "\r\n";
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + temp);
                    GlobalData.DisplayDataReading(temp);
                    byte[] Resp = System.Text.Encoding.ASCII.GetBytes(temp);
                    port.Write(Resp, 0, Resp.Length);
                }
                else
                {
                    string temp = Prefix + sendData;
                    Prefix++;
                    if (Prefix > 7)
                        Prefix = 0;
                    // The last frame ends with ETX (3) instead of ETB; sendData is emptied so the
                    // next ACK takes the EOT branch.
                    temp = Convert.ToChar(02) + temp + Convert.ToChar(3) + Util.computeCheckSum(Convert.ToChar(02) + temp + Convert.ToChar(3)) + "\r\n";
                    GlobalData.DisplayDataReading(temp);
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + temp);
                    byte[] Resp = System.Text.Encoding.ASCII.GetBytes(temp);
                    port.Write(Resp, 0, Resp.Length);
                    sendData = "";
                }
            }
            else
            {
                // Any other reply ends the transfer with EOT and puts sendData and Prefix back to
                // their start values.
                Byte[] Resp = Util.HexStringToByteArray("04");
                port.Write(Resp, 0, Resp.Length);
                isTransfer = false;
                sendData = "";
                Prefix = 1;
            }
        }
        // Unless the collected transmission begins with ENQ, both buffers are emptied.
        if (!MsgData.StartsWith("05"))
        {
            MsgData = "";
            msg = "";
        }
        // A transmission running from ENQ to EOT is shown and parsed; Insert empties MsgData first
        // thing.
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
            // Removes the ENQ and EOT hex pairs, then converts the remaining hex to text.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            // Frames end in CR LF; the loop below skips the last element, which is whatever
            // follows the final CR LF.
            string[] register = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < register.Length-1; i++)
            {
                // Each frame loses its first two and last three characters, dropping the frame
                // header and trailer. For example, a 20-character frame keeps characters 2 through
                // 16.
                Data += register[i].Substring(2, register[i].Length - 5);              
            }
            // The joined frame texts are split into records at CR.
            register = Data.Split('\r');
            string LabNo = "";
            string Reading = "";
            string Param ="";
            Mac_Observation objObs = new Mac_Observation();
            for (int s = 0; s < register.Length; s++)
            {
                if (register[s].StartsWith("O|"))
                {
                    // An O record sets the lab number, taken from field 2, that the R records
                    // after it use.
                    LabNo = register[s].Split('|')[2].Trim();
                }
                else if (register[s].StartsWith("R|"))
                {
                    // The parameter is the fourth ^ part of field 2, cut at any '/'. For example,
                    // ^^^GLU/1 gives GLU. The reading is field 3, also cut at '/'.
                    Param = register[s].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                    Reading = register[s].Split('|')[3].Split('/')[0].Trim();
                    objObs.LabNo = LabNo;
                    objObs.Machine = Machine;
                    objObs.Param = Machine + "_" + Param;
                    objObs.Suffix = "";
                    objObs.Reading = Reading;
                     objObs.AddRecord();
                    
                }
                else if (register[s].StartsWith("Q|"))
                {
                    // A Q record is a host query: ^ parts 2, 4 and 5 of field 2 give the sample
                    // code, rack and position. The order is then sent and the remaining records
                    // are not read.
                    LabNo = register[s].Split('|')[2].Split('^')[2].Trim();
                    RacNo = register[s].Split('|')[2].Split('^')[4].Trim();
                    Pos = register[s].Split('|')[2].Split('^')[5].Trim();
                    sendMachineParam(LabNo);
                    break;
                }
            }
            // The write happens only when at least one R record was added.
            if(objObs.dtRecord.Rows.Count >0)
            objObs.Insert();
        }
        catch (Exception ex)
        {
            // Errors are logged under the Exception prefix and not rethrown, so the receive
            // handler keeps running.
            DataLog dlMsgLog = new DataLog();
            dlMsgLog.strPrefix = "Exception";
            dlMsgLog.GeneralLog(ex.Message);
        }
    }

    public void sendMachineParam(string RequestCode)
    {
        string WardNo = "";
        _RequestCode = RequestCode;
        // The stored procedure returns one row per assay for this sample and machine; the sample
        // code is escaped before being placed in the call.
        DataTable dtm_NewMachineAssayMap2 = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(RequestCode) + "','') ");
        StringBuilder InputString = new StringBuilder();
        StringBuilder logicaldata = new StringBuilder();

        string PName = "";
        string PatientID = "";
        string Age = "";
        string Gender = "";
        for (int row = 0; row < dtm_NewMachineAssayMap2.Rows.Count; row++)
        {
            // Assays are joined with a backslash between them and none after the last. For
            // example, assays 3 and 7 give ^^^3^\^^^7^. The patient fields keep the values from
            // the last row.
            if (!(dtm_NewMachineAssayMap2.Rows.Count - 1 == row))
                logicaldata.Append("^^^" + dtm_NewMachineAssayMap2.Rows[row]["AssayNo"].ToString() + "^\\");
            else
                logicaldata.Append("^^^" + dtm_NewMachineAssayMap2.Rows[row]["AssayNo"].ToString() + "^");
            PName = dtm_NewMachineAssayMap2.Rows[row]["Pname"].ToString();
            PatientID = dtm_NewMachineAssayMap2.Rows[row]["PatientID"].ToString();
            Age = dtm_NewMachineAssayMap2.Rows[row]["Age"].ToString();
            Gender = dtm_NewMachineAssayMap2.Rows[row]["Gender"].ToString();
        }
        // The order is a header, patient, order, comment and terminator record, each ended by CR;
        // with no rows the test field is simply empty.
        InputString.Append("H|\\^&*|||PowerLink||||||TSDWN^REPLY|||\r");
        InputString.Append("P|1|||||||||||||||||||||||||||||||||\r");
        // The sample code is padded on the left to 22 characters; RacNo and Pos come from the Q
        // record just parsed.
        InputString.Append("O|1|" + RequestCode.PadLeft(22, ' ') + "|0^" + RacNo + "^" + Pos + "^^S1^SC|" + logicaldata.ToString() + "|R||||||A||||1||||||||||O|||||\r");
        InputString.Append("C|1|L|" + PName.Trim() + "^" + PatientID + "^" + Age + "^" + Gender + "^|G\r");
        InputString.Append("L|1|N\r");
        sendData = InputString.ToString();
        DataLog dlMsgLogg = new DataLog();
        dlMsgLogg.strPrefix = "Order";
        dlMsgLogg.GeneralLog(sendData);
        // Prefix is reset and isTransfer set before ENQ goes out, so the analyzer's ACK is handled
        // as the start of the transfer.
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        Byte[] Resp = Util.HexStringToByteArray("05");
        port.Write(Resp, 0, Resp.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        Byte[] Resp = Util.HexStringToByteArray("06");
        port.Write(Resp, 0, Resp.Length);
    }
}
