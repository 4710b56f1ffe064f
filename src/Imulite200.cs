/*
 * Links an instrument over the shared serial port. It receives ENQ…EOT sessions and answers a
 * query by sending a single order record. port_DataReceived acknowledges ENQ and each complete
 * frame, collects the session's hex text in MsgData, and calls Insert when EOT arrives. Insert
 * strips the framing, stores R results through Mac_Observation, and calls sendMachineParam for a Q
 * record. sendMachineParam places the order in sendData and writes ENQ. Later ACKs then send it in
 * pieces of up to 240 characters, followed by EOT. load must run first to bind port to
 * GlobalData.comPort.
 */
using System;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;
using System.IO.Ports;
using System.Data;
using System.Net.Sockets;
using System.Windows.Forms;

public class Imulite200
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    string sendData = "";
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// Frame number for the next outgoing frame; it cycles 1 to 7, then 0.
    /// </summary>
    int Prefix = 1;
    /// <summary>
    /// Hex text of the incoming session; kept while it begins with ENQ and parsed once it ends with
    /// EOT.
    /// </summary>
    string MsgData = "";
    DataLog dlMsgLog = new DataLog();
    public string RacNo;
    public string Pos;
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
        // Asks for up to 240 bytes. Read returns only what is available and the rest of the buffer
        // stays zero, which removing '00' strips from the hex text.
        int bytes = 240;
        byte[] buffer = new byte[bytes];
        port.Read(buffer, 0, bytes);
        string recData = Util.ByteArrayToHexString(buffer).Replace("00", "").Trim();

        msg = msg.Trim() + " " + recData.Trim();
        msg = msg.Trim();
        dlMsgLog.GeneralLog("Imulite200:".PadLeft(15,' ') + Util.HexString2Ascii(recData));
        // A lone ENQ starts a session and is acknowledged.
        if (msg == "05")
        {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();

        }
        else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
        {
                // A frame is complete once msg runs from STX to CR LF; it is then acknowledged.
                MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("04"))
        {
                // EOT closes the session without an ACK.
                MsgData = MsgData + " " + msg;
            msg = "";
        }
        else if (msg.Contains("06"))
        {
            // Any 06 in msg discards the collected incoming data.
            msg = "";
            MsgData = "";
        }
        MsgData = MsgData.Trim();
        if (isTransfer)
        {
            if (recData == "06")
            {

                // An empty sendData means the final frame has been sent, so this ACK is answered
                // with EOT. Prefix is left as it is and set again by sendMachineParam.
                if (sendData.Length == 0)
                {
                    GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                    byte[] EOT = Util.HexStringToByteArray("04");
                    dlMsgLog.GeneralLog("Host:".PadLeft(15,' ') + Util.HexString2Ascii("04"));
                    port.Write(EOT, 0, EOT.Length);
                    isTransfer = false;
                }
                else if (sendData.Length > 240)
                {
                    // Orders longer than 240 characters go out in 240-character pieces that end in
                    // ETB (0x17). For 300 characters: a 240-character ETB frame, a 60-character
                    // ETX frame, then EOT on the next ACK.
                    string msgData = Prefix + sendData.Substring(0, 240);
                    Prefix++;
                    if (Prefix > 7) Prefix = 0;
                    // The unsent remainder stays in sendData for the next ACK.
                    sendData = sendData.Substring(240);
                    msgData = Convert.ToChar(0x02).ToString() + msgData + Convert.ToChar(0x17).ToString() +
                               Util.computeCheckSum(Convert.ToChar(0x02).ToString() + msgData + Convert.ToChar(0x17).ToString()) + "\r\n";
                    dlMsgLog.GeneralLog("Host:".PadLeft(15,' ') + msgData);
                    GlobalData.DisplayDataReading(msgData);
                    byte[] info = Encoding.ASCII.GetBytes(msgData);
                    port.Write(info, 0, info.Length);
                }
                else
                {
                    // The last or only piece ends in ETX, and sendData is emptied so that the next
                    // ACK brings EOT.
                    string msgData = Prefix + sendData;
                    Prefix++;
                    if (Prefix > 7) Prefix = 0;
                    msgData = Convert.ToChar(0x02).ToString() + msgData + Convert.ToChar(0x03).ToString() +
                               Util.computeCheckSum(Convert.ToChar(0x02).ToString() + msgData + Convert.ToChar(0x03).ToString()) + "\r\n";
                    GlobalData.DisplayDataReading(msgData);
                    dlMsgLog.GeneralLog("Host:".PadLeft(15,' ') + msgData);
                    byte[] info = Encoding.ASCII.GetBytes(msgData);
                    port.Write(info, 0, info.Length);
                    sendData = "";
                }


            }
            else
            {
                // Any reply other than a bare ACK ends the transfer and resets the frame number.
                byte[] EOT = Util.HexStringToByteArray("04");
                port.Write(EOT, 0, EOT.Length);
                isTransfer = false;
                sendData = "";
                Prefix = 1;
            }

        }
        // Data outside an ENQ-started session is discarded.
        if (!MsgData.StartsWith("05"))
        {
            MsgData = "";
            msg = "";
        }
        // A complete session is shown as text and parsed; Insert clears MsgData.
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
            // Removes the ENQ and EOT codes from the hex text before converting it to characters.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            // One entry per CR LF-terminated frame; the piece after the last CR LF is skipped.
            string[] Frames = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < Frames.Length - 1; i++)
            {
                // Drops STX and the frame number in front, and ETX and the two checksum characters
                // at the end.
                Data += Frames[i].Substring(2, Frames[i].Length - 5);
            }
            // Record bodies end in '\r', so this split gives whole records even across frames.
            Frames = Data.Split('\r');
            string LabNo;
            string param;
            string result;
            LabNo = "";
            param = "";
            result = "";
            Mac_Observation obs = new Mac_Observation();
            for (int j = 0; j < Frames.Length; j++)
            {
                if (Frames[j].StartsWith("O|"))
                {
                    // Order record: the part of field 2 before '^' is the lab number for the
                    // results that follow.
                    LabNo = Frames[j].Split('|')[2].Trim().Split('^')[0];
                }
                else if (Frames[j].StartsWith("R|"))
                {
                    // Component 3 of field 2 up to '/', prefixed with the machine name: machine
                    // 'M1' and 'R|1|^^^TSH/1|2.4|…' give 'M1_TSH' with result '2.4'.
                    param = Frames[j].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                    param = Machine + "_" + param;
                    result = Frames[j].Split('|')[3].Split('/')[0].Trim();
                    obs.LabNo = LabNo;
                    obs.Machine = Machine;
                    obs.Param = param;
                    obs.Suffix = "";
                    obs.Reading = result;
                    obs.AddRecord();

                }
                else if (Frames[j].StartsWith("Q|"))
                {
                    // When field 2 is empty, the lab number from the last O record, or '' if there
                    // was none, is kept; an order is sent only for a nonblank value.
                    if(Frames[j].Split('|')[2]!="")
                    LabNo = Frames[j].Split('|')[2].Split('^')[1].Trim();
                    if (LabNo.Trim() != "")
                        sendMachineParam(LabNo);

                }
            }
            // Stores results only when at least one R record was collected.
            if(obs.dtRecord.Rows.Count>0)
            obs.Insert();

        }
        catch (Exception er)
        {

            // Parsing errors are logged under the error prefix, and no results from the session
            // are stored.
            DataLog dl = new DataLog();
            dl.strPrefix = "error";
            dl.GeneralLog(er.GetBaseException().ToString());
        }

    }
    public void sendMachineParam(string RequestCode)
    {
        _RequestCode = RequestCode;
        DataTable dtParam = GlobalData.getOrder(RequestCode);
        StringBuilder MyStringBuilder = new StringBuilder();

         StringBuilder PARAM = new StringBuilder();
        for (int i = 0; i < dtParam.Rows.Count; i++)
            {
                if (dtParam.Rows.Count - 1 != i)
                {
                    // Each test is written as '^^^' + AssayNo + '^' and the tests are joined by
                    // '\': 12 and 34 give '^^^12^\^^^34^'.
                    PARAM.Append("^^^" + dtParam.Rows[i]["AssayNo"].ToString() + "^\\");
                }
                else
                    PARAM.Append("^^^" + dtParam.Rows[i]["AssayNo"].ToString() + "^");


            }

        // Only an O record with fixed timestamps, ending in '\r', is sent; its length decides
        // whether it goes out as one frame or several.
        MyStringBuilder.Append("O|1|" + RequestCode + "||" + PARAM.ToString() + "|R|19931011091233|19931011091233\r");
        sendData = MyStringBuilder.ToString();
        DataLog dlData = new DataLog();
        dlData.strPrefix = "Order";
        dlData.GeneralLog(sendData);

        // Frame numbering restarts at 1; ENQ then waits for the instrument's ACK to pull the first
        // frame.
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] ENQ = Util.HexStringToByteArray("05");
        port.Write(ENQ, 0, ENQ.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15,' ') + Util.HexString2Ascii("05"));
    }

    private void SendACK()
    {

     dlMsgLog.GeneralLog("Host:".PadLeft(15,' ') + Util.HexString2Ascii("06"));
        byte[] ACK = Util.HexStringToByteArray("06");
        port.Write(ACK, 0, ACK.Length);

    }
}
