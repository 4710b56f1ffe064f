/*
 * Runs an ENQ, frame and EOT exchange with an instrument on the shared serial port, storing
 * results and answering queries, and sends each order line as its own frame. Received bytes build
 * up as hex text in msg and MsgData until a session from ENQ to EOT is complete. Insert then
 * unwraps the frames and saves R records through Mac_Observation, or passes a Q record's sample
 * list to sendMachineParam. That method queries the database for pending assays, stores the
 * message in sendData and writes ENQ. Each later ACK makes port_DataReceived send the line at
 * strIndex, and EOT follows the last line.
 */
using System;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Data;
using MySql.Data.MySqlClient;
using System.Text;
using System.IO.Ports;
using System.Text.RegularExpressions;

public class LIASION2
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    string sendData = "";
    bool isTransfer = false;
    string _RequestCode = "";
    int Prefix = 1;
    string MsgData = "";
    /// <summary>
    /// Index of the next order line to send, counted in the '\n'-split sendData; reset to 0 when a
    /// transfer ends or aborts.
    /// </summary>
    int strIndex = 0;
    DataLog dlMsgLog = new DataLog();

    public string RacNo;
    public string Pos;
    
    /// <summary>
    /// Call once before any traffic: reads the machine code, opens the shared port and binds the
    /// receive handler.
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
    /// Drains every waiting byte on each event; a partial frame stays in msg until CR LF arrives,
    /// but only while an ENQ has begun the session.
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
            dlMsgLog.GeneralLog("LIASION:" + DateTime.Now.ToString("yyyyMMddHHmmss") + ":".PadLeft(15, ' ') + Util.HexString2Ascii(msgInHex));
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
                // An ACK clears both buffers, so inbound data is not kept during an outbound
                // transfer.
                msg = "";
                MsgData = "";
            }
            MsgData = MsgData.Trim();
            // During a transfer, only a chunk that is exactly ACK sends the next line; any other
            // reply ends it with EOT and resets Prefix and strIndex.
            if (isTransfer)
            {
                if (msgInHex == "06")
                {
                    // Splitting on '\n' leaves an empty last element after the final CR LF, so EOT
                    // goes once every line before it has gone.
                    string[] dataArr = sendData.Split('\n');
                    // Example: a header, one P and O pair and a terminator split into 5 elements,
                    // so after four frames strIndex is 4 and the next ACK sends EOT.
                    if (dataArr.Length - 1 == strIndex)
                    {
                        /* Go to next stage of communication */
                        /* Step 1   Send EOT             */
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] data = Util.HexStringToByteArray("04");
                        Prefix = 1;
                        strIndex = 0;
                        dlMsgLog.GeneralLog("Host:" + DateTime.Now.ToString("yyyyMMddHHmmss") + ":".PadLeft(15, ' ') + Util.HexString2Ascii("04"));

                        port.Write(data, 0, data.Length);
                        isTransfer = false;
                        sendData = "";
                    }
                    else
                    {
                      
                        // Each frame carries one whole line with its trailing CR, so no line is
                        // split across frames with ETB.
                        string framedata = Prefix  + dataArr[strIndex];
                        Prefix++;
                        // Frame numbers run 1 to 7 and then 0, so the eighth line goes out as
                        // frame 0.
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }
                        strIndex++;
                        // The frame is STX, number, line, ETX, the Util.computeCheckSum checksum
                        // over STX through ETX, then CR LF.
                        string frame = System.Convert.ToChar(0x02) + framedata + System.Convert.ToChar(0x03) + Util.computeCheckSum(System.Convert.ToChar(0x02) + framedata + System.Convert.ToChar(0x03)) + "\r\n";
                        GlobalData.DisplayDataReading(frame);
                        dlMsgLog.GeneralLog("Host:" + DateTime.Now.ToString("yyyyMMddHHmmss") + ":".PadLeft(15, ' ') + frame);
                        byte[] data = System.Text.Encoding.ASCII.GetBytes(frame);
                        port.Write(data, 0, data.Length);
                    }
                }
                else
                {
                    byte[] data = Util.HexStringToByteArray("04");
                    port.Write(data, 0, data.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                    strIndex = 0;
                }

            }

            // Bytes outside an ENQ-started session are dropped, along with any partial frame.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }
            // A finished session is logged as raw hex under the Hex prefix before it is parsed.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                new DataLog() { strPrefix = "Hex" }.GeneralLog(MsgData);
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
                
            }
        }
    }

    /// <summary>
    /// Unwraps one ENQ-to-EOT session and saves its results or answers its query. Substring(2,
    /// Length-5) keeps the text between STX plus the frame number and the end marker plus two
    /// checksum characters. The joined text is then split into CR-terminated records. Errors are
    /// logged under the Error prefix with the base exception.
    /// </summary>
    public void Insert(string Data)
    {
        try
        {
           
            MsgData = "";
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);

            string[] v = Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < v.Length - 1; i++)
            {
                Data +=   v[i].Substring(2, v[i].Length - 5);
            }
            
            v = Data.Split('\r');
            string LabNo = "";
            string key = "";
            string value = "";
            
            
            Mac_Observation observ = new Mac_Observation();
            for (int i = 0; i < v.Length; i++)
            {
                if (v[i].StartsWith("O|"))
                {
                    // LabNo is all of field 3 and applies to each result record that follows it.
                    LabNo = v[i].Split('|')[2].Trim();
                    
                }
                else if (v[i].StartsWith("R|"))
                {
                    // The key is the fourth '^' component of field 3 and the value is all of field
                    // 4; Param becomes Machine_key.
                    key = v[i].Split('|')[2].Split('^')[3].Trim();
                    value = v[i].Split('|')[3].Trim();
                    observ.LabNo = LabNo;
                    observ.Machine = Machine;
                    observ.Param = Machine + "_" + key;
                    observ.Suffix = "";
                    observ.Reading = value;
                    observ.AddRecord();
                }
                else if (v[i].StartsWith("Q|"))
                {
                    
                    // Field 3 is passed whole, and sendMachineParam splits it on '\' into sample
                    // numbers; parsing stops here, but results already added are still saved.
                    LabNo = v[i].Split('|')[2].Trim();
                    sendMachineParam(LabNo);
                    break;
                }
            }
            if (observ.dtRecord.Rows.Count > 0)
                observ.Insert();

        }
        catch (Exception ex)
        {
            new DataLog() { strPrefix = "Error" }.GeneralLog(ex.GetBaseException().ToString());
            
        }
        
    }

    public void sendMachineParam(string RequestCode)
    {
        // Each sample number is escaped with MySqlHelper.EscapeString and quoted for the IN list;
        // for example, A1\B2 becomes 'A1','B2'.
        _RequestCode = string.Join("','", Array.ConvertAll(RequestCode.Split('\\'), code => MySqlHelper.EscapeString(code))).Trim();
        _RequestCode = "'" + _RequestCode + "'";
        string PatientName = "";
        StringBuilder sb = new StringBuilder();
        sb.Append("SELECT mpm.AssayNo AS AssayNo,md.LedgerTransactionNo AS PatientID,md.PName,md.Age,md.Gender,md.LabNo FROM mac_param_master pm ");
        sb.Append("INNER JOIN mac_data md ON md.LabObservation_ID=pm.LabObservation_id  INNER JOIN mac_machineparam mpm ON mpm.Machine_ParamID=pm.Machine_ParamID  ");
        // Only rows with an empty md.Reading are fetched, ordered by LabNo.
        sb.Append("AND mpm.MACHINEID='" + MySqlHelper.EscapeString(Machine.Trim()) + "' AND md.LabNo IN (" + _RequestCode.Trim() + ") AND md.Reading='' ORDER BY md.LabNo ");

        DataTable dt = Util.getDT(sb.ToString());

        StringBuilder ASTM = new StringBuilder();
        ASTM.Append("H|" + "\\^&" + "||||||||||||" + "\r\n");
        // Each row adds its own P and O record, so a sample with three pending assays appears
        // three times, each with sequence number 1.
        foreach (DataRow dr in dt.Rows)
        {
            ASTM.Append("P|1|" + dr["LabNo"].ToString() + "|||||||||||" + "\r\n");
            ASTM.Append("O|1|" + dr["LabNo"].ToString() + "||^^^" +dr["AssayNo"].ToString() + "||" + System.DateTime.Now.ToString("yyyyMMdd")+"|||||||||||||||||||Q" + "\r\n");
        }
        // Lines end with CR LF so port_DataReceived can split them on '\n' into one frame each.
        ASTM.Append("L|1|N" + "\r\n");
        sendData = ASTM.ToString();
        new DataLog() { strPrefix = "Order" }.GeneralLog(sendData);
        // Prefix restarts at 1, and strIndex was already left at 0 by the end or abort of the
        // previous transfer.
        Prefix = 1;
        
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] ENQ = Util.HexStringToByteArray("05");
        port.Write(ENQ, 0, ENQ.Length);
        dlMsgLog.GeneralLog("Host:" + DateTime.Now.ToString("yyyyMMddHHmmss") + ":".PadLeft(15, ' ') + Util.HexString2Ascii("05"));

    }

    /// <summary>
    /// Writes one ACK byte and logs it with a timestamp.
    /// </summary>
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:" + DateTime.Now.ToString("yyyyMMddHHmmss") + ":".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] data = Util.HexStringToByteArray("06");
        port.Write(data, 0, data.Length);
    }


}
