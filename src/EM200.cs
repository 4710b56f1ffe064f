/*
 * Runs an ASTM-style serial exchange with one instrument. Incoming bytes on the shared port are
 * buffered as hex text, and each ENQ, complete frame and EOT is acknowledged. A session that runs
 * from ENQ to EOT is unwrapped into result rows or a sample query. Results are saved through
 * Mac_Observation. A query makes sendMachineParam build an order and send ENQ, after which
 * port_DataReceived sends one frame per ACK from the instrument and ends with EOT. The fields msg,
 * MsgData, sendData, Prefix and isTransfer carry this state between DataReceived events, so load
 * must run first to bind the port and the handler.
 */
using System;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Data;
using MySql.Data.MySqlClient;
using System.Text;
using System.IO.Ports;
using System.Text.RegularExpressions;

public class EM200
{
    /// <summary>
    /// Replaced in load by GlobalData.comPort, so all reads and writes go to the port that
    /// GlobalData opened.
    /// </summary>
    SerialPort port = new SerialPort();
    /// <summary>
    /// Space-separated hex text of bytes received but not yet matched as ENQ, a whole frame or EOT;
    /// a partial frame builds up here across events.
    /// </summary>
    string msg = "";
    string Machine = "";
    /// <summary>
    /// Order text still to be framed; it shrinks as frames go out and is empty once the last frame
    /// is sent.
    /// </summary>
    string sendData = "";
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// Next frame number, cycling 1 to 7 and then 0.
    /// </summary>
    int Prefix = 1;
    /// <summary>
    /// Hex text of the current inbound session from its ENQ on; Insert parses it once it ends with
    /// EOT.
    /// </summary>
    string MsgData = "";
    DataLog dlMsgLog = new DataLog();
    public string RacNo;
    public string Pos;

    
    /// <summary>
    /// Must run before any traffic: reads the machine code that prefixes parameter names, opens the
    /// shared port and attaches the receive handler.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    
    }

    /// <summary>
    /// Each DataReceived event drains every waiting byte, so one call may see part of a frame or
    /// more than one piece of the exchange.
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
            // A lone ENQ starts a session; text that matches none of these cases stays in msg for
            // the next event.
            if (msg == "05")
            {
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
            {
                // A frame counts as complete only once the buffer ends with CR LF; the ACK lets
                // the instrument send the next one.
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
                // Any ACK in the buffer drops both buffers, so inbound data is not kept while the
                // host is sending.
                msg = "";
                MsgData = "";
            }
            MsgData = MsgData.Trim();

            // While an order goes out, only a chunk that is exactly ACK moves the transfer on; any
            // other reply aborts it with EOT and resets the frame number.
            if (isTransfer)
            {
                if (msgInHex == "06")
                {
                    if (sendData.Length == 0)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] data = Util.HexStringToByteArray("04");
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(data, 0, data.Length);
                        isTransfer = false;

                    }
                    else
                    {
                        // Example: 500 characters go out as two 240-character frames ending in
                        // ETB, then a final 20-character frame ending in ETX; the next ACK then
                        // sends EOT.
                        if (sendData.Length > 240)
                        {
                            

                            string framedata = Prefix + sendData.Substring(0, 240);
                            Prefix++;
                            // Frame numbers wrap modulo 8: after frame 7, Prefix becomes 0 and
                            // then 1.
                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }
                            sendData = sendData.Substring(240);
                            // The frame is STX, frame number, text, ETB, then the checksum that
                            // Util.computeCheckSum computes over STX through ETB, then CR LF.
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
                            // The last frame ends with ETX instead of ETB; clearing sendData makes
                            // the next ACK send EOT.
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
                    byte[] data = Util.HexStringToByteArray("04");
                    port.Write(data, 0, data.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                }

            }

            // Without a leading ENQ nothing is kept, and this also discards a partial frame in
            // msg, so stray bytes between sessions are dropped.
            if (!MsgData.StartsWith("05"))
            {             
                MsgData = "";
                msg = "";
            }

            // A full ENQ-to-EOT session is parsed here; Insert clears MsgData so the next session
            // starts empty.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
            }
        }
    }

    /// <summary>
    /// Parses one full transmission. Control bytes are stripped, each frame is unwrapped, and then
    /// each record line is handled by its type letter. Any exception is logged, so a bad message
    /// saves nothing.
    /// </summary>
    public void Insert(string Data)
    {
        try
        {
           
            MsgData = "";
            Data = Data.Replace("05", "").Replace("04", "").Replace("1C", "").Replace("01", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] v = Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < v.Length - 1; i++)
            {
                // Substring(2, Length-5) drops STX and the frame number at the front, and the end
                // marker plus two checksum characters at the back; the split has already removed
                // CR LF, and the Length-1 bound skips the empty piece after the last one.
                Data = Data + v[i].Substring(2, v[i].Length - 5);
            }
            // The joined frame text is split into CR-terminated records, which rebuilds any record
            // cut across two frames.
            v = Data.Split('\r');
            string LabNo = "";
            Mac_Observation observ = new Mac_Observation();
            for (int i = 0; i < v.Length; i++)
            {
                if (v[i].StartsWith("O|"))
                {
                    // This LabNo applies to every following result record until the next order
                    // record.
                    LabNo = v[i].Split('|')[2].Split('^')[0].Trim();

                }
                else if (v[i].StartsWith("R|"))
                {
                    // The key is the fourth '^' component of field 3 cut at '/', and the value is
                    // field 4 cut at '/'; for example, a field 3 of ^^^12/1 gives Param
                    // Machine_12.
                    string key = v[i].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                   
                    string value = v[i].Split('|')[3].Split('/')[0].Trim();
                    observ.LabNo = LabNo;
                    observ.Machine = Machine;
                    observ.Param = Machine + "_" + key;
                    observ.Suffix = "";
                    observ.Reading = value;
                    // Rows collect in observ.dtRecord and are written together after the loop.
                    observ.AddRecord();
                }
                else if (v[i].StartsWith("Q|"))
                {
                    // Takes 8 characters starting at index 1 of the query's field 3 and removes
                    // backslashes. A shorter field throws, and the catch logs it.
                    LabNo = v[i].Split('|')[2].Substring(1, 8).Replace("\\", "").Trim();
                    // A query ends parsing, but any results added before it are still saved below.
                    RacNo = "";
                    Pos = "";
                    sendMachineParam(LabNo.Trim());
                    break;
                }
            }
            if (observ.dtRecord.Rows.Count >0)
            {
                observ.Insert();
            }

        }
        catch (Exception ex)
        {
            dlMsgLog.GeneralLog("Insert:".PadLeft(15, ' ') + ex.ToString());
        }
    }

    /// <summary>
    /// Builds the order for one sample from the GlobalData.getOrder rows and starts the send with
    /// ENQ; the frames go out later from port_DataReceived, one per ACK.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        _RequestCode = RequestCode;
        DataTable dt = GlobalData.getOrder(RequestCode.Trim());

        StringBuilder sb = new StringBuilder();
        StringBuilder AssayNo = new StringBuilder();

        string PatientName = "";
        string PatientID = "";
        string Age = "";
        string Gender = "";

        // Assay codes are joined with backticks, so rows 10 and 20 give ^^^10`^^^20; the patient
        // fields keep the last row's values.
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

        // Records end with CR only, and port_DataReceived frames this text by length, not at
        // record boundaries.
        sb.Append("H|`^&||||||||||P|E 1394-97|" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "\r");
        sb.Append("P|1|0|||" + RequestCode + "|||U||||||||0|0" + "\r");
        sb.Append("O|1|" + RequestCode + "||" + AssayNo.ToString() + "|R||||||A||||SERUM||||||||||O|||||" + "\r");
        sb.Append("C|1|L|" + PatientName.Trim() + "^" + PatientID + "^" + Age + "^" + Gender + "^|G" + "\r");
        sb.Append("L|1|N" + "\r");
        sendData = sb.ToString();
        new DataLog() { strPrefix = "Order" }.GeneralLog(sendData);

        // sendData and Prefix must be set before ENQ goes out, because the instrument's ACK is
        // handled on the receive event.
        Prefix = 1;
        
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] ENQ = Util.HexStringToByteArray("05");
        port.Write(ENQ, 0, ENQ.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));

    }

    /// <summary>
    /// Writes and logs one ACK byte; it is called after each ENQ, complete frame and EOT from the
    /// instrument.
    /// </summary>
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] data = Util.HexStringToByteArray("06");
        port.Write(data, 0, data.Length);
    }
}
