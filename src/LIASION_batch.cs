/*
 * Drives a serial link to an analyser using ASTM-style control bytes. It uploads pending batch
 * orders from the local mac_batch_list table, and it receives result messages and stores them as
 * observations. A timer started by load picks one unsent batch and, when the line is idle, sends
 * ENQ. The DataReceived handler then sends one framed record per ACK, ends with EOT and marks the
 * batch sent. The same handler ACKs each incoming ENQ, frame and EOT, and buffers hex text until a
 * complete ENQ-to-EOT message can be parsed by Insert. Both handlers share the transfer fields and
 * serialize on syncLock.
 */
using DataServer;
using System;
using System.Linq;
using System.Text;
using System.Timers;
using System.IO.Ports;
using System.Data;
public class LIASION_batch
{
    /// <summary>
    /// Replaced in load by the shared GlobalData port, so load must run before either handler or
    /// sendMachineParam touches it.
    /// </summary>
    SerialPort port = new SerialPort();
    /// <summary>
    /// Hex text of bytes received since the last complete frame or control byte, joined with spaces
    /// across DataReceived events.
    /// </summary>
    private string msg = "";
    private string Machine = "";
    string sendData = "";
    /// <summary>
    /// Set when sendMachineParam sends ENQ and cleared when EOT ends or aborts the upload; while
    /// set, each received chunk is treated as the reply to the host's last transmission.
    /// </summary>
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// ASTM frame number written before each record; it starts at 1 and wraps from 7 to 0.
    /// </summary>
    int Prefix = 1;
    /// <summary>
    /// Hex text of the inbound message being assembled; it is kept only while it starts with ENQ
    /// ("05").
    /// </summary>
    string MsgData = "";
    /// <summary>
    /// Last received chunk as hex. The timer starts an upload only when this is "04" (EOT) or
    /// empty.
    /// </summary>
    string LastMsg = "";
    readonly object syncLock = new object();
    DataLog dlMsgLog = new DataLog();
    public string RacNo;
    public string Pos;
    /// <summary>
    /// Index into the lines of sendData of the next record to send.
    /// </summary>
    int strIndex = 0;
    /// <summary>
    /// Cached pending batch row. It is emptied after the batch is marked sent, so the next tick
    /// queries again.
    /// </summary>
    DataTable dtList = new DataTable();
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";

        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

        System.Timers.Timer timer = new System.Timers.Timer();
        // SyncInterval from configuration, in milliseconds as System.Timers.Timer expects.
        timer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        timer.Elapsed += new ElapsedEventHandler(time_Elapsed);
        timer.Enabled = true;
        timer.Start();
    }

    private static string SqlText(string value)
    {
        // Escapes a value for a MySQL string literal; null becomes an empty string.
        return MySql.Data.MySqlClient.MySqlHelper.EscapeString(value ?? "");
    }

    private void time_Elapsed(object sender, ElapsedEventArgs e)
    {
        // The lock covers the whole if statement, so the idle check and the ENQ send happen with
        // no receive handled in between.
        lock (syncLock)
        if ((LastMsg == "04" || LastMsg == "") && !isTransfer)
        {
            // The table is reloaded only when no batch is cached, so an unsent batch is retried on
            // each tick until the EOT path marks it sent.
            if (dtList.Rows.Count == 0)
            {
                System.Text.StringBuilder strBuilder = new System.Text.StringBuilder();
                // Two rows for one Macno with params A and B yield "^^^A\^^^B": the C# "\\\\"
                // becomes SQL '\\', a single backslash, which is the repeat delimiter declared in
                // the "H|\^&" header.
                strBuilder.Append(" SELECT Macno,Machine_ID,GROUP_CONCAT(DISTINCT CONCAT('^^^',Machine_param) SEPARATOR '\\\\')Machine_param FROM `mac_batch_list` WHERE isSent=0 AND machine_id='"+SqlText(Machine)+"' GROUP BY Macno LIMIT 1");
                dtList = Util_local.getDT(strBuilder.ToString());
            }


            // Cleared because sendMachineParam only sends ENQ while LastMsg is empty.
            LastMsg = "";
            if (dtList.Rows.Count > 0)
            {
                sendMachineParam(dtList.Rows[0]);
            }
        }
    }
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;
        lock (syncLock)
        {
            // Reads only the bytes buffered now; a frame can arrive split over several events, so
            // it accumulates in msg.
            int length = port.BytesToRead;
            byte[] array = new byte[length];
            port.Read(array, 0, length);
            string s = Util.ByteArrayToHexString(array).Trim();
            LastMsg = s.Trim();
            GlobalData.DisplayData(s);
            msg = msg.Trim() + " " + s.Trim();
            msg = msg.Trim();

            dlMsgLog.GeneralLog("LIASION:".PadLeft(15, ' ') + Util.HexString2Ascii(s));
            // A lone ENQ, a complete STX frame ending in CR LF, or anything starting with EOT is
            // moved into MsgData and ACKed; an incomplete frame stays in msg for the next event.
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
                
                // Only a chunk that is exactly one ACK advances the upload. Anything else sends
                // EOT and resets, leaving the batch unsent so a later tick retries it.
                if (s == "06")
                {
                    // sendData splits on '\n' into four lines (H, P, O, L). After four frames
                    // strIndex is 4, so the fifth ACK sends EOT.
                    if (sendData.Split('\n').Length == strIndex)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] msg1 = Util.HexStringToByteArray("04");
                        Prefix = 1;
                        strIndex = 0;
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(msg1, 0, msg1.Length);
                        isTransfer = false;
                        // Marks the batch sent by machine and Macno; resetting dtList lets the
                        // next tick load the next batch.
                        Util_local.exeQuery("update mac_batch_list set isSent=1,dtSent=now() where machine_id='"+SqlText(Machine)+"' and macno='"+SqlText(dtList.Rows[0]["macno"].ToString())+"' ");

                        dtList = new DataTable();
                        LastMsg = "";
                        sendData = "";
                    }
                    else
                    {
                        // Each line still ends in '\r' because the records were joined with
                        // "\r\n". The first frame is therefore STX, "1H|...\r", ETX, checksum, CR
                        // LF.
                        string msg3 = Prefix + sendData.Split('\n')[strIndex];
                        Prefix++;
                        if (Prefix > 7) Prefix = 0;
                        strIndex++;
                        msg3 = Convert.ToChar(2).ToString() + msg3 + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + msg3 + Convert.ToChar(3).ToString()) + "\r\n";
                        GlobalData.DisplayDataReading(msg3);
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + msg3);
                        byte[] msg1 = System.Text.Encoding.ASCII.GetBytes(msg3);
                        port.Write(msg1, 0, msg1.Length);
                    }
                }
                else
                {
                    byte[] msg1 = Util.HexStringToByteArray("04");
                    port.Write(msg1, 0, msg1.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                    strIndex = 0;
                    LastMsg = "";
                }
            }
            // Drops anything not preceded by ENQ, including a partial frame in msg.
            if (!MsgData.StartsWith("05")) {
                MsgData = "";
                msg = "";
            }

            // A full ENQ-to-EOT message is decoded and stored, then the buffer restarts.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
           {
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
                MsgData = "";
            }
        }
    }
    public  void Insert(string Data)
    {
        msg = "";
        try
        {
            // Strips the ENQ, EOT and STX hex codes from the text before converting it back to
            // characters.
            Data = Data.Replace("05", "").Replace("04", "").Replace("02", "");
            Data = Util.HexString2Ascii(Data.Trim());
            // The loop stops one line early, skipping the piece after the final line feed.
            string[] strLine = Data.Split('\n');
            string LabNo = "";
            Mac_Observation objObs = new Mac_Observation();
            for (int i = 0; i < strLine.Length - 1; i++)
            {
                // Substring(1) skips the frame-number digit that precedes each record type.
                if (strLine[i].Substring(1).StartsWith("O|"))
                {
                    // The first component of field 2 of the O record is the lab number; it applies
                    // to the R records that follow.
                    LabNo = (strLine[i].Split('|')[2]).Split('^')[0].Trim();
                }
                else if (strLine[i].Substring(1).StartsWith("R|"))
                {
                    string aa = "";
                    try
                    {
                        // Field 12 is the result time. If it is empty or missing, the current time
                        // in yyyyMMddHHmmss is used.
                        aa = strLine[i].Split('|')[12].Trim();
                        if (string.IsNullOrEmpty(aa))
                            aa = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    catch (Exception ex) { GlobalData.DisplayData(ex.Message); aa = DateTime.Now.ToString("yyyyMMddHHmmss"); }
                    objObs.dtentry = aa;

                    // The parameter code is the fourth ^-component of field 2, so "^^^05A" gives
                    // "05A".
                    string strParam = strLine[i].Split('|')[2].Split('^')[3].Trim();
                    string Reading = strLine[i].Split('|')[3].Trim();
                    string commentflag = strLine[i].Split('|')[6].Replace('N', ' ').Trim();


                    // Parameter 05A also yields an extra record named 05ABUN, with each 'N' in the
                    // reading turned into a space and the result trimmed.
                    if (strParam == "05A") { 
                    objObs.LabNo = LabNo;
                    objObs.Machine = Machine;
                    objObs.Param = Machine + "_" + "05ABUN";
                    objObs.Suffix = "";
                    objObs.Reading = Reading.Replace('N', ' ').Trim();
                    objObs.AddRecord();
                    }

                    objObs.LabNo = LabNo;
                    objObs.Machine = Machine;
                    objObs.Param = Machine + "_" + strParam;
                    objObs.Suffix = "";
                    objObs.Reading = Reading;
                    objObs.AddRecord();
                }
            }
            // Any exception above is logged under the Exception prefix, and then no record from
            // the message is stored.
            if (objObs.dtRecord.Rows.Count > 0)
            {
                    objObs.Insert();
            }

        }
        catch (Exception m)
        {
            DataLog exp = new DataLog();
            exp.strPrefix = "Exception";
            exp.GeneralLog(m.GetBaseException().ToString());
        }
    }

    public void sendMachineParam(DataRow dr)
    {
        // Macno becomes the specimen id in the O record.
        _RequestCode = dr["Macno"].ToString();

        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        System.Text.StringBuilder sbO = new System.Text.StringBuilder();

        sbO.Append(dr["Machine_param"].ToString());
        
        if (sbO.ToString() == "")
        {
            sbO = new System.Text.StringBuilder();
            sbO.Append("");            
        }

        // The message has four records: header, patient, an order carrying the concatenated
        // parameter list in field 4, and a terminator ending in CR only.
        sb.Append("H|\\^&|||LaborEDV|||||Liaison||P||" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
        sb.Append("P|1|||||||||||||||||||||||||\r\n");
        sb.Append("O|1|" + _RequestCode + "||" + sbO.ToString() + "|N|" + System.DateTime.Now.ToString("yyyyMMdd") + "|||||||||S||||||||||O|\r\n");
        sb.Append("L|1|N\r");

        sendData = sb.ToString();
        DataLog dl = new DataLog();
        dl.strPrefix = "Order";
        dl.GeneralLog(sendData);

        // If LastMsg is not empty, sendData is built but no transfer starts.
        if (LastMsg == "")
        {
            GlobalData.DisplayData("Order for = " + dr["macno"].ToString());
            Prefix = 1;
            isTransfer = true;
            GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
            byte[] msg = Util.HexStringToByteArray("05");
            port.Write(msg, 0, msg.Length);
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
        }
    }

    /// <summary>
    /// Logs and writes a single ACK byte to the port.
    /// </summary>
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] msg = Util.HexStringToByteArray("06");
        port.Write(msg, 0, msg.Length);
    }
}
