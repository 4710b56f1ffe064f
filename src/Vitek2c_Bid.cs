/*
 * Drives two-way serial traffic: it sends pending batch requests from batch_list_vitek to the
 * instrument and stores the result messages it receives in mac_observation_vitek. load attaches
 * port_DataReceived to GlobalData.comPort and starts a timer whose Elapsed handler runs
 * batchRequest on a BackgroundWorker whenever the worker is idle. batchRequest writes one record
 * for a pending lab number into sendData, sends ENQ and sets isTransfer. Each ACK then makes
 * port_DataReceived send the next framed line, then ETX and EOT, and the batch rows are marked as
 * sent. A NAK resets the transfer, and other input is buffered in msg until a message from 05 to
 * 04 can go to Insert.
 */
using DataServer;
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO.Ports;
using System.Text;
using System.Threading;
using MySql.Data.MySqlClient;

public class Vitek2c_Bid
{
    public const byte ENQ = 0x05;
    public const byte ACK = 0x06;
    public const byte NAK = 0x15;
    public const byte EOT = 0x04;
    public const byte ETX = 0x03;
    public const byte ETB = 0x17;
    public const byte STX = 0x02;
    public const byte NEWLINE = 0x0a;
    private System.Text.StringBuilder sbOrder;
    /// <summary>
    /// Rows of the batch currently being sent. batchRequest fills it, and the ACK branch reads its
    /// first row to mark the batch as sent.
    /// </summary>
    System.Data.DataTable dt = new System.Data.DataTable();
    int _testCount = 0;
    string LabNo = "";
    System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();
    System.Data.DataTable dtRef = null;
    /// <summary>
    /// Hex text received so far. batchRequest starts a request only while this is empty, so an
    /// outgoing request does not begin during an incoming message.
    /// </summary>
    string msg = "";
    string Machine = "";
    /// <summary>
    /// Record text of the current request. It is split at '\n' into lines, and one line is sent per
    /// ACK.
    /// </summary>
    string sendData = "";
    /// <summary>
    /// True from the ENQ of a request until ETX/EOT is sent or a NAK arrives. While it is true, an
    /// ACK advances the outgoing transfer instead of being treated as input.
    /// </summary>
    bool isTransfer = false;
    int _starIndex = 0;
    /// <summary>
    /// Index of the next line of sendData to send.
    /// </summary>
    int startIndex = 0;
    string Pos = "";
    string RacNo = "";
    string sequenceNo = "";
    /// <summary>
    /// Frame counter advanced with each sent frame, wrapping from 7 to 0, and reset to 1 when a
    /// transfer ends.
    /// </summary>
    private int preFix = 1;
    string L = "";
    string MsgData = "";
    System.Data.DataTable dtGet = new System.Data.DataTable();
    System.Data.DataTable dtPending = new System.Data.DataTable();
    public static byte[] ACK_BUFF = new Byte[1] { ACK };
    public static byte[] ENQ_BUFF = new Byte[1] { ENQ };
    public static byte[] NAK_BUFF = new Byte[1] { NAK };
    public static byte[] EOT_BUFF = new Byte[1] { EOT };
    System.ComponentModel.BackgroundWorker bwWork = new System.ComponentModel.BackgroundWorker();


    string pname = "";
    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
        // The interval comes from the SyncInterval setting. The timer fires on its own thread, so
        // requests start independently of serial events.
        System.Timers.Timer tAutoSend = new System.Timers.Timer();
        tAutoSend.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        tAutoSend.Elapsed += new System.Timers.ElapsedEventHandler(time_Elapsed);
        tAutoSend.Enabled = true;
        tAutoSend.Start();
        bwWork.DoWork += new System.ComponentModel.DoWorkEventHandler(bwWork_DoWork);
    }

    void bwWork_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
    {

        batchRequest();
    }

    private void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        // Skipping the tick while the worker is busy keeps at most one batchRequest running; a
        // tick that arrives during a long run is simply lost.
        if (!bwWork.IsBusy)
        {
            bwWork.RunWorkerAsync();
        }
    }

    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {

            // Each call handles whatever bytes are waiting, and the hex text of this chunk alone
            // decides which branch runs.
            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);
            string Data = Util.ByteArrayToHexString(buffer).Trim();
            GlobalData.DisplayData(Data);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(Data));
            new DataLog() { strPrefix = "Rec" }.GeneralLog(Data);
            
         
                msg = msg.Trim() + " " + Data.Trim();
                msg = msg.Trim();
                // A chunk containing 15 (NAK) aborts any outgoing transfer: the state is reset and
                // EOT is sent. The buffer is cleared too, so any partly received message is lost.
                if (Data.Contains("15"))
                {
                    msg = "";
                    string ST = Convert.ToChar(Vitek2c_Bid.EOT).ToString();
                    isTransfer = false;
                    startIndex = 0;
                    preFix = 1;
                    byte[] send_EOT_BUFF = System.Text.Encoding.ASCII.GetBytes(ST);
                    port.Write(send_EOT_BUFF, 0, send_EOT_BUFF.Length);
                }
                else if (isTransfer && Data.Contains("06"))
                {
                    DataLog dataLog = new DataLog();
                    dataLog.strPrefix = "1234";
                    // sendData ends in CR LF, so splitting at '\n' gives the record line (ending
                    // in CR) and an empty last element. The first ACK sends the record, the second
                    // sends a frame for the empty line, and the third, with startIndex equal to 2,
                    // sends ETX and EOT and ends the transfer.
                    string[] AllLines = sendData.Split('\n');
                    string frame = "";
                    if (startIndex == AllLines.Length)
                    {
                        msg = "";
                        frame = Convert.ToChar(Vitek2c_Bid.ETX).ToString() + " "
                        + Convert.ToChar(Vitek2c_Bid.EOT).ToString();
                        dataLog.GeneralLog(frame + "m");
                        isTransfer = false;
                        startIndex = 0;
                        preFix = 1;
                    }
                    else
                    {
                        msg = "";

                        // A frame is STX, CR LF, the hex 1E character, the line, CR LF, the hex 1D
                        // character, the result of Util.computeCheckSum, and CR LF. The checksum
                        // is taken over the text from the 1E character through the 1D character.
                        frame = "" + Convert.ToChar(Vitek2c_Bid.STX).ToString() + "\r\n"
                             + (Util.HexString2Ascii("1E").ToString()) + AllLines[startIndex]
                             + "\r\n"
                            + (Util.HexString2Ascii("1D").ToString()) + Util.computeCheckSum(Util.HexString2Ascii("1E").ToString() + AllLines[startIndex] + "\r\n" + Util.HexString2Ascii("1D").ToString()) + "\r\n";

                        startIndex++;
                        preFix++;
                        // Example: after the seventh frame preFix becomes 8 and is set back to 0.
                        if (preFix > 7)
                        {
                            preFix = 0;
                        }
                    }
                    dataLog.GeneralLog(frame);
                    byte[] send_ST_BUFF = System.Text.Encoding.ASCII.GetBytes(frame);
                    port.Write(send_ST_BUFF, 0, send_ST_BUFF.Length);

                    GlobalData.DisplayDataReading(frame);
                    new DataLog() { strPrefix = "Send" }.GeneralLog(frame);
                    try
                    {
                        // Short frames, such as the 3-character ETX/EOT text, leave
                        // batch_list_vitek unchanged.
                        if (frame.Length > 20)
                        {
                            // The update is keyed on row 0's machine_ID and LabNo and runs
                            // dt.Rows.Count times.
                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                string qry = "update batch_list_vitek set isSent=1,dtSent=now() where machine_id='" + MySqlHelper.EscapeString(dt.Rows[0]["machine_ID"].ToString()) + "' and labno ='" + MySqlHelper.EscapeString(dt.Rows[0]["LabNo"].ToString()) + "' ";
                                Util_local.exeQuery(qry);
                            }
                        }
                    }
                    catch(Exception ex2)
                    {
                        // A failed update is logged, and the frame has already been written, so
                        // the transfer goes on.
                        new DataLog() { strPrefix = "Error" }.GeneralLog(ex2.ToString());
                    }
                }
                else
                {
                    // Outside a transfer, chunks build up in msg, and a buffer that does not start
                    // with 05 is discarded.
                    if (!msg.StartsWith("05"))
                    {
                        msg = "";
                    }
                    // A message counts as complete once 04 appears anywhere in the buffer, and the
                    // whole buffer goes to Insert.
                    if (msg.StartsWith("05") && msg.Contains("04"))
                    {
                        string msg1 = msg;
                        string msg2 = Util.HexString2Ascii(msg1);


                        // Insert takes the hex text as received and removes the framing itself.
                        msg = msg.Replace("05", "").Replace("04", "").Replace("0A", "").Replace("02", "").Replace("03", "").Trim();
                         msg = msg.Replace(" ", "");
                        string msg3 = Util.HexString2Ascii(msg);
                        
                        Insert(msg1);
                        msg = "";
                    }
                    else
                    {                        
                        // Incomplete input, such as the lone ENQ or a frame, is acknowledged. The
                        // chunk that completes the message is not.
                        SendACK();                        
                    }
                }
            
        }
    }

    public void Insert(string Data)
    {
        try
        {
            MsgData = "";

            // Framing pairs are removed from the hex text by replacement: 05 and 04, 02 and 03
            // next to a space, 1D and 1E next to a space, and every 27 and 22 pair. Each Replace
            // affects every match in the text.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Data.Replace("02 ", "").Replace(" 03", "").Replace("27","").Trim();
            Data = Data.Replace("1D ", "").Replace(" 1E", "").Replace("22","").Trim();

            string Sample_Id = "";
            string ObservationName = "";
            Data = Util.HexString2Ascii(Data);
            string[] ss = Data.Split('|');
            Mac_Observation_Vitek obj = new Mac_Observation_Vitek();
            string type = "1";

            // First pass: the sample id comes from pi and the observation name from o1, and the
            // pass stops at o1.
            for (int i = 0; i < ss.Length; i++)
            {
                string Res = ss[i];
                if (Res.Length < 2) continue;
                string TEST_CODE = Res.Substring(0, 2).Trim();
                string RESULTS = Res.Substring(2);

                if (TEST_CODE == "pi")
                {
                    Sample_Id = RESULTS;
                }
                if (TEST_CODE == "o1")
                {
                    ObservationName = RESULTS;
                    break;
                }
            }

            // This pass stops one element early, so the text after the final '|' is never read.
            // Fields before the first a1 become type 1 records; after it, only a1 fields add
            // records.
            for (int i = 0; i < ss.Length-1; i++)
            {
                string Res = ss[i];
               
                if (Res.Length < 2) continue;
                string TEST_CODE = Res.Substring(0, 2).Trim();
                string RESULTS = Res.Substring(2);

                // For a1, the three following fields give name, reading and interpretation. An
                // 'ad' or 'ae' field just before a1 puts '+' or '#' in front of the name. A
                // non-empty fourth field that differs from the interpretation marks the
                // interpretation with '*'.
                if (TEST_CODE == "a1")
                {
                    type = "2";
                    string namePrefix = "";
                    if (i > 0 && ss[i - 1].StartsWith("ad")) namePrefix = "+"; 
                    else if (i > 0 && ss[i - 1].StartsWith("ae")) namePrefix = "#";                    

                    int v = 1;
                    obj.LabNo = Sample_Id;
                    obj.ObservationName = ObservationName;
                    obj.Machine = Machine;
                    obj.Param = RESULTS;
                    obj.ParamName = Util.FieldValue(ss, i + v); //for ParamName
                    if (namePrefix != "") obj.ParamName = namePrefix + obj.ParamName;
                    obj.Reading = Util.FieldValue(ss, i + v + 1); // for test result 
                    obj.Interpretation = Util.FieldValue(ss, i + v + 2); // for interpretation

                    if (Util.FieldValue(ss, i + v + 3) != "" && obj.Interpretation != Util.FieldValue(ss, i + v + 3)) obj.Interpretation = "*" + obj.Interpretation; // for interpretation
                    obj.Type = type;
                    obj.dtrun = "";
                    obj.AddRecord();
                }
                else
                {
                    if (type == "1")
                    {
                        obj.LabNo = Sample_Id;
                        obj.ObservationName = ObservationName;
                        obj.Machine = Machine;
                        obj.Param = TEST_CODE.Trim();
                         // The RemoveChar setting is a comma-separated list, and each non-empty
                         // entry is stripped from type 1 readings. Example: with the setting
                         // "<,>", a reading "<5>" is stored as "5".
                         string[] removeChar = Util.getApp("RemoveChar").Split(',');
                         for (int j = 0; j < removeChar.Length; j++)
                         {
                             if (removeChar[j] != "" && RESULTS.Contains(removeChar[j]))
                             {
                                 RESULTS = RESULTS.Replace(removeChar[j], "").Trim();
                             }
                         }
                         obj.Reading = RESULTS.Trim();
                        obj.Type = type;
                        obj.dtrun = "";
                        obj.AddRecord();
                    }
                    
                }
                // For type 1 fields the log shows RESULTS after RemoveChar stripping.
                DataLog dataIn = new DataLog();
                dataIn.strPrefix = "vitek_reading";
                dataIn.GeneralLog(TEST_CODE + " " + RESULTS);
            }
            // Older rows for the sample are deactivated before the new rows are inserted.
            if (obj.dtRecord.Rows.Count > 0)
            {
                Util.exeQuery("update mac_observation_vitek set isactive=0 where LabNo='" + MySqlHelper.EscapeString(Sample_Id) + "'");

                obj.Insert();
            }
        }
        catch (Exception ex)
        {
            // Any exception ends parsing of this message and is logged with its base exception.
            DataLog dataerr = new DataLog();
            dataerr.strPrefix = "vitek_error";
            dataerr.GeneralLog(ex.GetBaseException().ToString());
        }
    }
    /// <summary>
    /// Runs on the BackgroundWorker and does nothing unless the port is open and no input is
    /// buffered in msg.
    /// </summary>
    public void batchRequest()
    {
        if (port.IsOpen)
        {
            if (msg == "")
            {
                LabNo = "";               

                StringBuilder sb = new StringBuilder();
                // Picks one unsent lab number whose machine_ID equals the Machine setting. The
                // second query then loads all rows for that lab number, using the machine id found
                // by name in mac_machinemaster.
                sb.Append(" SELECT Labno,macNo FROM batch_list_vitek WHERE machine_ID='" + MySqlHelper.EscapeString(Util.getApp("Machine") ?? "") + "'and issent=0 LIMIT 1 ");
                dt = Util_local.getDT(sb.ToString());
                sb = new StringBuilder();
                if (dt.Rows.Count > 0)
                {
                    sb.Append("  SELECT * FROM batch_list_vitek WHERE machine_id=(select machineid from mac_machinemaster where machineName='" + MySqlHelper.EscapeString(Util.getApp("Machine") ?? "") + "')   ");
                    sb.Append("  and labno='" + MySqlHelper.EscapeString(dt.Rows[0]["LabNo"].ToString()) + "'  ");
                    dt = Util_local.getDT(sb.ToString());
                }
                if (dt.Rows.Count > 0)
                {
                    string macNo = dt.Rows[0]["MacNo"].ToString();
                    string age = "";
                    string dob = "";
                    string gender = "";
                    string entryTime = "";
                    string dtentry = "";
                    string modtime = "";
                    string dateId = "";
                    LabNo = dt.Rows[0]["LabNo"].ToString();
                    StringBuilder sb1 = new StringBuilder();
                    sb = new StringBuilder();

                    // Values are overwritten for each row, so only the last row's name, age, entry
                    // time and gender reach the record.
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        pname = dt.Rows[i]["Pname"].ToString().Replace(" ","");
                      age = dt.Rows[i]["Age"].ToString();
                        // Age is split on '-' and read as year, day, month. Fewer than three parts
                        // throws, which ends this worker run, and the same lab number is picked
                        // again on the next tick.
                        string[] a = age.Split('-');
                         string year = a[0];
                        string day = a[1];
                         string month = a[2];
                         dob = day + "/" + month + "/" + year;

                         // dtEntry is read as dd-mm-yyyy hh:mm...; modtime becomes mm/dd/yyyy,
                         // dateId mm/dd/yy and entryTime hh:mm. A value without a space, or with
                         // fewer date or time parts, throws.
                         dtentry = dt.Rows[i]["dtEntry"].ToString();
                         string[] e = dtentry.Split(' ');
                         string x = e[0];
                         string[] dt2 = x.Split('-');
                         string year2 = dt2[2].ToString();
                         string year3 = dt2[2].Substring(2).ToString();
                         string month1 = dt2[1].ToString();
                         string day1 = dt2[0].ToString();
                         modtime = month1 + "/" + day1 + "/" + year2;
                         dateId = month1 + "/" + day1 + "/" + year3;
                         string e1 = e[1];
                         string[] time = e1.Split(':');
                         string hh = time[0];
                         string mm = time[1];
                         entryTime = hh + ":" + mm;
                         gender = dt.Rows[i]["Gender"].ToString();
                        
                    }
                    // Every field in this layout is fixed except pi, pn, s1, s2 and s3. The record
                    // ends in CR LF, which the ACK branch relies on when splitting it into lines.
                    sb1.Append("mtmpr|pi" + LabNo + "|pn" + pname + "|pl4|ppsu|pda|w1475|uaf|si|ssu|slzer|spsor|s1" + modtime + "|s2" + entryTime + "|s3" + dateId + "|s411:04|ci77150|ctr|zz|\r\n");                             
                    // msg is checked again because input may have arrived during the queries. If
                    // it has, no ENQ is sent and the row stays unsent for a later tick.
                    if (msg == "")
                    {
                        sendData = sb1.ToString();
                       
                        new DataLog() { strPrefix = "1234" }.GeneralLog("[ENQ]");
                        byte[] ENQ_BUFF =  Util.HexStringToByteArray("05");
                        port.Write(ENQ_BUFF, 0, ENQ_BUFF.Length);
                        // Once this is set, the instrument's ACK to the ENQ is routed to the
                        // frame-sending branch.
                        isTransfer = true;
                    }
                }
               
                else
                {
                    // Reached when either query returns no rows; nothing is sent.
                    _testCount = 0;
                } 
            }
        }
    }

    /// <summary>
    /// Sums character codes after the most recent STX up to and including the first ETX or ETB,
    /// ignoring anything later, then adds 3. It returns the sum modulo 256 as two uppercase hex
    /// digits. Example: "A" gives 65 + 3 = 68, returned as "44"; a sum of 260 gives 4, returned as
    /// "04".
    /// </summary>
    public string computeCheckSum(string frame)
    {
        string txSum = "00";
        int csTmp = 0;
        bool endCS = false;
        for (int i = 0; i < frame.Length; i++)
        {
            int tempVal = Convert.ToInt32(frame[i]);
            switch (tempVal)
            {
                case Vitek2c_Bid.STX:
                    csTmp = 0;
                    break;
                case Vitek2c_Bid.ETX:
                    csTmp += tempVal;
                    endCS = true;
                    break;
                case Vitek2c_Bid.ETB:
                    csTmp += tempVal;
                    endCS = true;
                    break;
                default:
                    csTmp += tempVal;
                    break;
            }
            if (endCS == true)
            {
                break;
            }
        }
        csTmp += 3;

        if (csTmp > 0)
        {
            txSum = Convert.ToString(csTmp % 256, 16).ToUpper();
        }
        return txSum.Length == 1 ? "0" + txSum : txSum;
    }

    /// <summary>
    /// Writes the single 06 byte without logging it.
    /// </summary>
    void SendACK()
    {
        byte[] ACK_BUFF = Util.HexStringToByteArray("06");
        port.Write(ACK_BUFF, 0, ACK_BUFF.Length);
    }
}
