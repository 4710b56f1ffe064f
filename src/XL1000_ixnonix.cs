/*
 * Exchanges ENQ, framed records and EOT with an instrument on the shared serial port, saving
 * results and answering sample queries with orders. Incoming bytes gather as hex text in msg and
 * MsgData. When a session from ENQ to EOT is complete, Insert unwraps it and saves its
 * '~'-delimited R records through Mac_Observation. A Q record's sample goes to sendMachineParam,
 * and an EOT byte is then written. sendMachineParam orders one sample per call: it writes ENQ and
 * the whole order as one frame at once. It keeps further backtick-separated samples in
 * _RequestCode, so the next ACK during the transfer sends EOT and starts the next sample.
 */
using DataServer;
using System;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Threading;
using System.Data;
using MySql.Data.MySqlClient;
using System.Text;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Timers;

public class XL1000_ixnonix
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    string sendData = "";
    bool isTransfer = false;
    /// <summary>
    /// Samples still to be ordered, separated by backticks; empty when none remain.
    /// </summary>
    string _RequestCode = "";
    int Prefix = 1;
    string MsgData = "";
    DataLog dlMsgLog = new DataLog();
    public string RacNo;
    public string Pos;


    /// <summary>
    /// Reads the machine code, opens the shared port through GlobalData and attaches the receive
    /// handler; it must run before any traffic.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

        System.Timers.Timer t1 = new System.Timers.Timer();
        t1.Interval = Util.GetInt(5000);


    }
    private void time_Elapsed(object sender, ElapsedEventArgs e)
    {

    }

    /// <summary>
    /// Drains the waiting bytes on each event and classifies the buffered hex text: ENQ and
    /// complete frames are acknowledged, and EOT is stored without an ACK.
    /// </summary>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int bytes = port.BytesToRead;
            byte[] dataInHex = new byte[bytes];
            port.Read(dataInHex, 0, bytes);
            string msgInHex = Util.ByteArrayToHexString(dataInHex).Trim();
            msg = msg.Trim() + " " + msgInHex.Trim();
            msg = msg.Trim();
            dlMsgLog.GeneralLog("EM200:".PadLeft(15, ' ') + Util.HexString2Ascii(msgInHex));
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
                // EOT gets no ACK here; an EOT byte is written instead once the session is parsed
                // below.
                MsgData = MsgData + " " + msg;
                msg = "";
            }
            else if (msg.Contains("06"))
            {
                // Any ACK clears both buffers.
                msg = "";
                MsgData = "";
            }
            MsgData = MsgData.Trim();

            if (isTransfer)
            {
                // An ACK with nothing left to send ends the transfer with EOT and starts the next
                // queued sample, if there is one.
                if (msgInHex == "06")
                {
                    if (sendData.Length == 0)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] data = Util.HexStringToByteArray("04");
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(data, 0, data.Length);
                        isTransfer = false;
                        // Example: a request A`B first orders A and leaves _RequestCode as B; this
                        // ACK then calls sendMachineParam with B, which empties _RequestCode, so
                        // the chain stops after B.
                        if (_RequestCode != "")
                        {
                            sendMachineParam(_RequestCode);
                        }

                    }
                    else
                    {
                        // Text over 240 characters goes out in 240-character frames ending in ETB,
                        // and the remainder in a final ETX frame.
                        if (sendData.Length > 240)
                        {


                            string framedata = Prefix + sendData.Substring(0, 240);
                            Prefix++;
                            if (Prefix > 7)
                            {
                                // Frame numbers wrap from 7 to 0.
                                Prefix = 0;
                            }
                            sendData = sendData.Substring(240);
                            string frame = System.Convert.ToChar(0x02) + framedata + System.Convert.ToChar(0x17) + Util.computeCheckSum(System.Convert.ToChar(0x02) + framedata + System.Convert.ToChar(0x17)) + "\r\n";
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + frame);
                            GlobalData.DisplayDataReading(frame);
                            byte[] data = System.Text.Encoding.ASCII.GetBytes(frame);
                            port.Write(data, 0, data.Length);
                        }
                        else
                        {
                            string framedata = Prefix + sendData;
                            Prefix++;
                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }
                            string frame = System.Convert.ToChar(0x02) + framedata + System.Convert.ToChar(0x03) + Util.computeCheckSum(System.Convert.ToChar(0x02) + framedata + System.Convert.ToChar(0x03)) + "\r\n";
                            GlobalData.DisplayDataReading(frame);
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + frame);
                            byte[] data = System.Text.Encoding.ASCII.GetBytes(frame);
                            port.Write(data, 0, data.Length);
                            sendData = "";
                        }
                    }
                }
                else
                {
                    // Any other reply during a transfer ends it with EOT and resets Prefix;
                    // samples queued in _RequestCode are kept.
                    byte[] data = Util.HexStringToByteArray("04");
                    port.Write(data, 0, data.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                }

            }

            // Without a leading ENQ both buffers are cleared, so stray bytes and partial frames
            // between sessions are dropped.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }

            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
                // An EOT byte goes out after parsing; if Insert started an order, it follows the
                // ENQ and the frame already written.
                byte[] data = Util.HexStringToByteArray("04");
                port.Write(data, 0, data.Length);
            }
        }
    }

    /// <summary>
    /// Unwraps one session and saves its results or answers its query; records here use '~' as the
    /// field delimiter. Exceptions are caught and discarded without logging, so a session that
    /// throws while parsing saves no rows.
    /// </summary>
    public void Insert(string Data)
    {
        try
        {

            MsgData = "";
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            // Splits on '\n' only, so each piece keeps its CR; Substring(2, len-6) removes STX and
            // the frame number, and ETX, the checksum and that CR.
            string[] v = Regex.Split(Data, "\n");
            Data = "";
            for (int i = 0; i < v.Length - 1; i++)
            {
                Data = Data + v[i].Substring(2, v[i].Length - 6);
            }
            v = Data.Split('\r');
            string LabNo = "";
            // Machine is read again on each call, so the Param prefix follows the current setting.
            Machine = Util.getApp("Machine");
            Mac_Observation observ = new Mac_Observation();
            for (int i = 0; i < v.Length; i++)
            {
                if (v[i].StartsWith("O~"))
                {
                    // LabNo is all of field 3 and applies to the result records after it.
                    LabNo = v[i].Split('~')[2].Trim();

                }
                else if (v[i].StartsWith("R~"))
                {
                    // The key is the fourth '^' component of field 3 cut at '/', and the value is
                    // field 4 cut at '/'; a field 3 of ^^^12/1 gives Param Machine_12.
                    string key = v[i].Split('~')[2].Split('^')[3].Split('/')[0].Trim();
                    string value = v[i].Split('~')[3].Split('/')[0].Trim();
                    observ.LabNo = LabNo;
                    observ.Machine = Machine;
                    observ.Param = Machine + "_" + key;
                    observ.Suffix = "";
                    observ.Reading = value;
                    observ.AddRecord();
                }
                else if (v[i].StartsWith("Q~"))
                {
                    // The second '^' component of field 3 is passed on as it is, and
                    // sendMachineParam splits off its first backtick-separated sample; results
                    // added before the query are still saved.
                    LabNo = v[i].Split('~')[2].Split('^')[1].Trim();
                    RacNo = "";
                    Pos = "";
                    sendMachineParam(LabNo);
                    break;
                }
            }
            if (observ.dtRecord.Rows.Count > 0)
            {
                observ.Insert();
            }

        }
        catch (Exception)
        {
         
        }
    }

    /// <summary>
    /// Orders one sample per call: the part before the first backtick is sent now, and the rest is
    /// kept in _RequestCode for the next call.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        if (RequestCode.Contains("`"))
        {
            _RequestCode = RequestCode.Substring(RequestCode.IndexOf('`') + 1);
            RequestCode = RequestCode.Split('`')[0];
        }
        else
        {
            _RequestCode = "";
        }
        // Order rows come from the select_MachineOrder procedure, with the machine code and sample
        // escaped by MySqlHelper.EscapeString; a null Machine is passed as empty.
        DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine ?? "") + "','" + MySqlHelper.EscapeString(RequestCode) + "','') ");

        StringBuilder sb = new StringBuilder();
        StringBuilder AssayNo = new StringBuilder();

        string PatientName = "";
        string PatientID = "";
        string Age = "";
        string Gender = "";

        // Assays are joined with backticks, as in ^^^10`^^^20; name, ID, age and gender come from
        // the last row.
        for (int i = 0; i < dt.Rows.Count; i++)
        {
            if ((dt.Rows.Count - 1) != i)
            {
                AssayNo.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "`");
            }
            else
            {
                AssayNo.Append("^^^" + dt.Rows[i]["AssayNo"].ToString());
            }
            PatientName = dt.Rows[i]["Pname"].ToString();
            PatientID = dt.Rows[i]["PatientID"].ToString();
            Age = dt.Rows[i]["Age"].ToString();
            Gender = dt.Rows[i]["Gender"].ToString();
        }


        sb.Append("H|`^&||****||||||TBM||P|1394-97|" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "\r");
        // Spaces in the patient name become '^' component separators, so "first last" becomes
        // first^last.
        sb.Append("P|1|" + RequestCode + "|" + RequestCode + "||" + PatientName.Trim().Replace(" ", "^") + "|||U||||||||||||||||||||||||||" + "\r");
        sb.Append("O|1|" + RequestCode + "|" + RequestCode + "|" + AssayNo.ToString() + "|||||||N||||SERUM||||||||||O|||||" + "\r");
        sb.Append("L|1|N" + "\r");
        sendData = sb.ToString();
        new DataLog() { strPrefix = "Order" }.GeneralLog(sendData);
        
        Prefix = 1;
        
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] ENQ = Util.HexStringToByteArray("05");
        port.Write(ENQ, 0, ENQ.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
        // purgeOrder sends all of sendData as one ETX frame and clears it, so this loop runs once
        // and the frame follows ENQ at once; isTransfer stays set, so the instrument's next ACK
        // sends EOT.
        while (sendData.Length > 0)
        {
            purgeOrder();
        }


    }

    /// <summary>
    /// Sends the whole pending order text as a single frame with no 240-character split; with
    /// nothing pending, it sends EOT and moves on to any queued sample.
    /// </summary>
    private void purgeOrder()
    {
        if (sendData.Length == 0)
        {
            GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
            byte[] data = Util.HexStringToByteArray("04");
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
            port.Write(data, 0, data.Length);
            isTransfer = false;
            if (_RequestCode != "")
            {
                sendMachineParam(_RequestCode);
            }

        }
        else
        {


            string framedata = Prefix + sendData;
            Prefix++;
            if (Prefix > 7)
            {
                Prefix = 0;
            }
            // The frame is STX, number, text, ETX, the checksum over STX through ETX, then CR LF.
            string frame = System.Convert.ToChar(0x02) + framedata + System.Convert.ToChar(0x03) + Util.computeCheckSum(System.Convert.ToChar(0x02) + framedata + System.Convert.ToChar(0x03)) + "\r\n";
            GlobalData.DisplayDataReading(frame);
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + frame);
            byte[] data = System.Text.Encoding.ASCII.GetBytes(frame);
            port.Write(data, 0, data.Length);
            sendData = "";

        }
    }

    /// <summary>
    /// Writes and logs one ACK byte, sent after ENQ and after each complete frame.
    /// </summary>
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] data = Util.HexStringToByteArray("06");
        port.Write(data, 0, data.Length);
    }

    
}
