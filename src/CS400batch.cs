/*
 * Connects a serial-port analyzer to the MySQL batch list: results it sends are stored, and
 * pending lab numbers are pushed to it as orders. load hooks port_DataReceived on the shared port
 * and starts a timer whose ticks run SendMachineParam on a background worker when that worker is
 * idle. Received bytes build up as hex text in msg and move into MsgData as each piece is
 * acknowledged; a message running from ENQ (05) to EOT (04) goes to Insert. SendMachineParam fills
 * sendData, sets isTransfer and writes ENQ; port_DataReceived then sends one record per ACK,
 * writes EOT and marks the batch sent.
 */
using DataServer;
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Timers;
using System.Data;
using System.Threading;
using System.Text.RegularExpressions;
using System.Data.OleDb;
using MySql.Data.MySqlClient;

public class CS400batch
{

    SerialPort port = new SerialPort();
    /// <summary>
    /// Received bytes not yet moved to MsgData, kept as space-separated hex pairs; a frame split
    /// over several reads waits here until it is complete.
    /// </summary>
    string msg = "";
    string Machine = "";
    string sendData = "";
    /// <summary>
    /// Rows of the lab number being sent; after the last ACK, dt.Rows[0]["LabNo"] picks the batch
    /// row to mark sent, and SendMachineParam replaces dt only while no send is running.
    /// </summary>
    DataTable dt = new DataTable();
    /// <summary>
    /// True from ENQ until EOT; while set, SendMachineParam builds nothing and each received chunk
    /// is read as the reply to the last frame sent.
    /// </summary>
    bool isTransfer = false;
    string _RequestCode = "";
    int Prefix = 1;
    string MsgData = "";
    public string RacNo;
    public string Pos;
    int strIndex = 0;
    DataLog dlMsgLog = new DataLog();
    System.Text.StringBuilder sbHash = new System.Text.StringBuilder();
    System.Text.StringBuilder sb = new System.Text.StringBuilder();
    int lastmsg = 0;
    System.ComponentModel.BackgroundWorker bwWork = new System.ComponentModel.BackgroundWorker();

    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

        System.Timers.Timer yTimer = new System.Timers.Timer();
        // Interval is in milliseconds, so a SyncInterval of 5000 polls the batch table every five
        // seconds; a value of 0 or less makes this setter throw ArgumentException.
        yTimer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        yTimer.Elapsed += new ElapsedEventHandler(time_Elapsed);
        yTimer.Enabled = true;

        yTimer.Start();

        bwWork.DoWork += new System.ComponentModel.DoWorkEventHandler(bwWork_DoWork);
    }

    private void bwWork_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
    {
        SendMachineParam();
    }

    private void time_Elapsed(object sender, ElapsedEventArgs e)
    {
        if (!(bwWork.IsBusy))
        {
            bwWork.RunWorkerAsync();
        }
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        #region Data Reception
        if (port.IsOpen)
        {
            Int32 length = port.BytesToRead;
            byte[] buffer = new byte[length];
            port.Read(buffer, 0, length);
            string curData = Util.ByteArrayToHexString(buffer).Trim();

                  GlobalData.DisplayData(curData);
                  GlobalData.DisplayData(Util.HexString2Ascii(curData));

            msg = msg.Trim() + " " + curData.Trim();
            msg = msg.Trim();

            dlMsgLog.GeneralLog("CS400:".PadLeft(15, ' ') + Util.HexString2Ascii(curData));
            // A lone 05 is ENQ, a buffer from 02 through 0D 0A is one whole frame, and a buffer
            // starting with 04 is EOT; each is added to MsgData and acknowledged. A buffer holding
            // 06 is the analyzer's ACK and clears both buffers. Example: 05, then one frame, then
            // 04 leave MsgData as 05 02 ... 0D 0A 04.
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
                if (curData == "06")
                {

                    // Split('\n') on text ending in \r\n leaves an empty last element, so Length -
                    // 1 is the record count. With four records Length is 5: ACKs 1 to 4 send
                    // records 0 to 3, and the fifth ACK, seen with strIndex 4, gets EOT.
                    if (sendData.Split('\n').Length - 1 == strIndex)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] orderByte = Util.HexStringToByteArray("04");
                        Prefix = 1;
                        strIndex = 0;
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(orderByte, 0, orderByte.Length);

                        isTransfer = false; sendData = ""; sbHash = new StringBuilder();
                        // The batch row is marked sent only after EOT; if this update throws, the
                        // error is shown and the row stays at isSent=0.
                        try
                        { Util_local.exeQuery("update mac_batch_list set isSent=1,dtSent=now() where machine_id='" + MySqlHelper.EscapeString(Util.getApp("Machine")) + "' and LabNo='" + MySqlHelper.EscapeString(dt.Rows[0]["LabNo"].ToString()) + "' "); }
                        catch (Exception exqry1) { GlobalData.DisplayDataReading("BatchQueryUpdateIssue :" +  exqry1.ToString()); }
                    }
                    else
                    {

                        // Frame layout: STX, frame number, record text with its trailing \r, ETX,
                        // then the checksum of everything before it, then CR LF.
                        string tempData = Prefix + sendData.Split('\n')[strIndex];

                        // The frame number runs 1 to 7 and then goes back to 0.
                        Prefix = Prefix + 1; if (Prefix > 7) Prefix = 0;
                        strIndex += 1;
                        tempData = Convert.ToChar(2).ToString() + tempData + Convert.ToChar(3).ToString();
                        tempData = tempData +  Util.computeCheckSum(tempData) + "\r\n";

                          GlobalData.DisplayDataReading(tempData);
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + tempData);
                       
                        byte[] orderByte = System.Text.Encoding.ASCII.GetBytes(tempData);
                        port.Write(orderByte, 0, orderByte.Length);
                                              
                    }
                }
                else
                {
                    
                    // On any other reply the send stops, and strIndex goes back to 0.
                    byte[] orderByte = Util.HexStringToByteArray("04");
                    port.Write(orderByte, 0, orderByte.Length);
                    // The batch row was not marked sent, so once isTransfer is cleared a later
                    // tick can pick the same lab number again.
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                    strIndex = 0;
                }
            }

            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }

            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                Insert(MsgData);
            }
        }
        #endregion
    }
    /// <summary>
    /// Turns one ENQ-to-EOT message into stored readings: hex back to text, frames unwrapped and
    /// joined, then records read in order so each R record takes the lab number of the last O
    /// record before it.
    /// </summary>
    public void Insert(string Data)
    {
        try
        {
            MsgData = "";
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] line = Regex.Split(Data, "\r\n");
            Data = "";
            // Substring(2, Length - 5) drops the first two and last three characters of each
            // frame, and the element after the final CR LF is skipped; a 20-character frame keeps
            // characters 2 to 16.
            for (int i = 0; i < line.Length - 1; i++)
            {
                Data += line[i].Substring(2, line[i].Length - 5);
                
            }
            // Records end with \r inside the frame text, so joining all frames and splitting on \r
            // gives one record per element, rejoining a record that was cut across two frames.
            line = Data.Split('\r');


            string LabNo = "";
            string va1 = "",Param1 ="";
            Mac_Observation objObservation = new Mac_Observation();
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i].StartsWith("O|"))
                {                    
                    LabNo = line[i].Split('|')[2].Split('^')[0].Trim();
                }
                else if (line[i].StartsWith("R|"))
                {
                    // Example: R|1|^^^T1|4.2 gives Param1 T1 from the fourth ^ part of field 2,
                    // va1 4.2 from field 3, and Param <Machine>_T1.
                    Param1 = line[i].Split('|')[2].Split('^')[3].Trim();
                    va1 = line[i].Split('|')[3].Trim();
                    objObservation.LabNo = LabNo;
                    objObservation.Machine = Machine;
                    objObservation.Param = Machine + "_" + Param1;
                    objObservation.Suffix = "";
                    objObservation.Reading = va1;
                    objObservation.AddRecord();
                }
                else if (line[i].StartsWith("Q|"))
                {
                    DataLog mLog = new DataLog(); 
                    if (line[i].Split('|')[2] != "")
                    { LabNo = line[i].Split('|')[2].Trim(); }

                    mLog.strPrefix = "Query";
                    mLog.GeneralLog("Query" + LabNo);
                  
                    if (LabNo.Trim() != "")
                    {
                            if (line[i + 1].StartsWith("L|1"))
                            {
                                lastmsg = 1;
                            }
                    }
                }
            }
            if (objObservation.dtRecord.Rows.Count > 0)
            {
                objObservation.Insert();
            }
        }
        catch (Exception ex)
        {
            // A parse error, such as a frame under five characters or a record with too few
            // fields, ends here and drops the whole message, including readings already gathered.
            GlobalData.DisplayDataReading(ex.ToString());
        }
    }
    /// <summary>
    /// Runs on the worker thread. It only builds an order while msg is empty, meaning no inbound
    /// frame is half-received, and no order is being sent.
    /// </summary>
    public void SendMachineParam()
    {

        try
        {
            if (msg == "" && !isTransfer)
            {
                StringBuilder strsql = new StringBuilder();
                dt = new DataTable();
                sbHash = new StringBuilder();
                // The first query picks one pending lab number; the second loads every row of that
                // lab number, so one order carries all of its assays.
                strsql.Append(" SELECT Labno,macNo FROM mac_batch_list WHERE  issent=0 and machine_ID='" + MySqlHelper.EscapeString(Util.getApp("Machine")) + "' LIMIT 1 ");

                dt = Util_local.getDT(strsql.ToString());
                strsql = new StringBuilder();
                if (dt.Rows.Count > 0)
                {

                    strsql.Append("  SELECT * FROM mac_batch_list WHERE machine_id=(select machineid from mac_machinemaster where machineName='" + MySqlHelper.EscapeString(Util.getApp("Machine")) + "')   ");

                    strsql.Append("  and labno='" + MySqlHelper.EscapeString(dt.Rows[0]["LabNo"].ToString()) + "'  ");

                    dt = new DataTable();
                    dt = Util_local.getDT(strsql.ToString());

                }

                string PalteNo = "";
                string Pname = "";
                string patientId = "";
                string Age = "";
                string Gender = "";
                sbHash.Append("H|\\^&|||Host|||||Analyzer||1|" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
                sbHash.Append("P|1||" + PalteNo + "|||||||||||\r\n");
                int s = 1;
                // One O record per row, numbered from 1 by s, each with the lab number of row 0
                // and that row's AssayNo; the last row goes through the else branch, which writes
                // the same layout. Example: AssayNo 11 and 12 give O|1|...^^^11 and O|2|...^^^12.
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    if (!(dt.Rows.Count - 1 == i))
                    {
                        string assyn = "^^^" + dt.Rows[i]["AssayNo"].ToString();
                        sbHash.Append("O|" +s+ "|" + dt.Rows[0]["LabNo"].ToString() + "^^^^N||" + assyn + "|R|"+System.DateTime.Now.ToString("yyyyMMddHHmmss")+"|||||||||1||||||||||O\r\n");
                    }
                    else
                    {
                        string assyn = "^^^" + dt.Rows[i]["AssayNo"].ToString();
                        sbHash.Append("O|" + s + "|" + dt.Rows[0]["LabNo"].ToString() + "^^^^N||" + assyn + "|R|" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "|||||||||1||||||||||O\r\n");
                    }
                    s++;
                }

                if (dt.Rows.Count == 0)
                {
                    sb.Append("^^^" + "0");
                    sbHash.Append("O|1|" + dt.Rows[0]["LabNo"].ToString() + "^^^^N||" + sb.ToString() + "|R|" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "|||||||||1||||||||||O\r\n");


                    sbHash.Append("L|1|I\r\n");
                }
                else
                {
                    sbHash.Append("L|1|N\r\n");
                }
                sendData = sbHash.ToString();
                DataLog dlog = new DataLog();
                dlog.strPrefix = "Order";
                dlog.GeneralLog(sendData);

                // Prefix is reset and isTransfer set before ENQ goes out, so the analyzer's ACK is
                // handled as the cue for the first frame.
                Prefix = 1;
                isTransfer = true;
                
                    // lastmsg is set to 1 right before the check, so ENQ is written every time
                    // this point is reached.
                    lastmsg = 1;
                
                    if (lastmsg == 1)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
                        byte[] orderByte = Util.HexStringToByteArray("05");
                        port.Write(orderByte, 0, orderByte.Length);
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
                        lastmsg = 0;
                    }
            }
        }
        catch (Exception ex)
        {
           GlobalData.DisplayDataReading("order issue: " + ex.ToString());
        }
    }

    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] ACK = Util.HexStringToByteArray("06");
        port.Write(ACK, 0, ACK.Length);
    }
}
