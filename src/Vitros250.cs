/*
 * Runs the same timed order-and-result exchange with the analyzer, with the timer path and the
 * serial receive handler serialized on _sync. Each tick calls batchRequest, which builds a
 * four-line order for one pending lab number and sends the opening frame. port_DataReceived
 * answers each complete frame and sends the next order line on each Y frame; after the last line
 * it marks the batch rows sent, and it passes finished result text to Insert. Insert turns
 * fixed-position readings into Mac_Observation rows and writes them in one call.
 */
using DataServer;
using System; 
using System.ComponentModel;
using System.Data;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Timers;
using MySql.Data.MySqlClient;

/// <summary>
/// Same exchange as Sysaro_Vitros250. Here the timer really sends orders, and LabNo is used as
/// the sample ID in the order frame.
/// </summary>
public class Vitros250
{
    private SerialPort port = new SerialPort();
    private DataTable dtRef = null;
    /// <summary>
    /// Hex text of the incoming frame being assembled; batchRequest starts a new order only while
    /// this is empty.
    /// </summary>
    private string msg = "";
    private string Machine = "";
    private string mdata = "";
    private Mac_Observation objMac = new Mac_Observation();
    /// <summary>
    /// isTransfer marks an order in progress, _index is the next sbOrder line to send, and
    /// _tickIndex is the _index seen at the previous tick.
    /// </summary>
    private bool isTransfer = false;
    private StringBuilder sbOrder = new StringBuilder();
    private BackgroundWorker bwWork = new BackgroundWorker();
    private int _index = 0;
    private int _tickIndex = -1;
    /// <summary>
    /// Lock shared by batchRequest and port_DataReceived, which run on timer and serial event
    /// threads and change the same fields.
    /// </summary>
    private readonly object _sync = new object();
    private string LabNo = "";
    /// <summary>
    /// Batch rows of the current order; read again when the last line goes out, to mark each row
    /// sent.
    /// </summary>
    private DataTable dt = new DataTable(); 
	
	
	public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        System.Timers.Timer timer = new System.Timers.Timer();
        // Tick period in milliseconds; a value of zero or less makes this assignment throw.
        timer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        timer.Elapsed += new ElapsedEventHandler(time_Elapsed);
        timer.Enabled = true;
        timer.Start();
        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
    }
    private void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
        batchRequest();
    }
    private void time_Elapsed(object sender, ElapsedEventArgs e)
    {
            // Runs on a thread-pool thread; batchRequest takes the same lock as port_DataReceived,
            // since both share msg, dt and sbOrder.
            batchRequest();
    }
    private static string EscapeSql(string value)
    {
        // Null becomes an empty string; other values are escaped for the single-quoted literals in
        // the queries.
        return value == null ? "" : MySqlHelper.EscapeString(value);
    }
    public void batchRequest()
    {
        // The lock covers the whole if, so a tick waits out a receive event, including its 100 ms
        // pause and any database insert it makes.
        lock (_sync)
        if (port.IsOpen)
        {
            // A transfer that moved on since the last tick is left to finish; one that did not is
            // started again from its first line.
            if (isTransfer && _index != _tickIndex)
                _tickIndex = _index;
            else if (msg == "")
            {
                LabNo = "";
                StringBuilder sbQuery = new StringBuilder();
                // The first query only picks one lab number; the second fetches all of its assay
                // rows, in whatever order the database returns them.
                sbQuery.Append(" SELECT Labno,macNo FROM Mac_Pending_Batch WHERE machine_ID=(select machineid from mac_machinemaster where machineName='" + EscapeSql(Util.getApp("Machine")) + "') LIMIT 1 ");
                dt = Util_local.getDT(sbQuery.ToString());
                sbQuery = new StringBuilder();
                // With no pending row, dt stays the empty first result and nothing is sent.
                if (dt.Rows.Count > 0)
                {
                    sbQuery.Append("  SELECT * FROM Mac_Pending_Batch WHERE machine_id=(select machineid from mac_machinemaster where machineName='" + EscapeSql(Util.getApp("Machine")) + "')   ");
                    sbQuery.Append("  and labno='" + EscapeSql(dt.Rows[0]["LabNo"].ToString()) + "'  ");
                    dt = Util_local.getDT(sbQuery.ToString());
                }
                if (dt.Rows.Count > 0)
                {
                    // Left-padded with spaces to 15 characters; the same padded value is trimmed
                    // again when rows are marked sent.
                    LabNo = dt.Rows[0]["LabNo"].ToString().PadLeft(15, ' ');
                    sbQuery = new StringBuilder();
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // Each assay number becomes one character with that code, e.g. 65 gives
                        // 'A'.
                        sbQuery.Append((char)(Util.GetInt(dt.Rows[i]["assayno"])));
                    }
                    string assayNo = sbQuery.ToString();
                    // '#' is doubled here and undone in Insert; assay 35 is '#' and appears as
                    // "##".
                    if (assayNo.Contains("#"))
                    {
                        assayNo = assayNo.Replace("#", "##");
                    }
                    if (msg == "")
                    {
                        string sData = "\"D" + LabNo + "10 1.000" + assayNo + "]";
                        // The length character is the line length plus 33; three assays give
                        // 2+15+8+3+1 = 29, and 29+33 = 62 is '>'. A doubled '#' counts twice.
                        sData = ((char)(sData.Length + 33)).ToString() + sData;
                        sData = sData + Util.computeCheckSum_ECI(sData);
                        // Four lines separated by '\r', sent one per Y frame from index 0.
                        sbOrder = new StringBuilder();
                        sbOrder.Append("+!FS0000000\r");
                        sbOrder.Append(sData + "\r");
                        sbOrder.Append("##Z" + "\r");
                        sbOrder.Append("#$B");
                        DataLog objLog = new DataLog();
                        objLog.strPrefix = "compileorders";
                        objLog.GeneralLog(sbOrder.ToString());
                        isTransfer = true;
                        _index = 0;
                        // Only this opening frame goes out now, and unlike replies it is not shown
                        // or logged.
                        string ValidateOrder = ", S~R @-#N1 ";
                        ValidateOrder = ValidateOrder + Util.computeCheckSum_ECI(ValidateOrder);
                        port.Write(((char)1).ToString() + ValidateOrder + "\r");
                    }
                }
            }
        }
    }
	
	   private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        try
        {
            // Holding the lock through read and reply keeps a tick from replacing sbOrder between
            // one Y frame and the next.
            lock (_sync)
            if (port.IsOpen)
            {
                // The pause lets more of a frame arrive before reading; partial frames are still
                // joined in msg.
                System.Threading.Thread.Sleep(100);
                int bytes = port.BytesToRead;
                var rData = new byte[bytes];
                port.Read(rData, 0, bytes);
                string ReceivedData = Util.ByteArrayToHexString(rData).Trim();
                // A lone ACK byte needs no reply and leaves msg as it was.
                if (ReceivedData == "06")
                {
                    return;
                }
                Util.Make_Log(Util.HexString2Ascii(ReceivedData));
                GlobalData.DisplayData(Util.HexString2Ascii(ReceivedData));
                // Chunks are appended as hex text; anything not starting with SOH (01) is dropped.
                msg = msg.Trim() + " " + ReceivedData.Trim();
                msg = msg.Trim();
                if (!msg.StartsWith("01"))
                {
                    msg = "";
                }
                string sentData = "";
                // Complete once the text ends with CR (0D); otherwise msg waits for the next
                // event.
                if (msg.StartsWith("01") && msg.EndsWith("0D"))
                {
                    msg = Util.HexString2Ascii(msg);
                    // Character 2 is echoed in replies and character 3 picks the handling; shorter
                    // frames throw into the catch, which only logs.
                    switch (msg.Substring(3, 1))
                    {
                        case "S":
                            sentData = "," + msg.Substring(2, 1) + "Y~R @-#N1 ";
                            break;
                        case "F":
                            sentData = "#" + msg.Substring(2, 1) + "Y";
                            break;
                        case "D":
                            sentData = "#" + msg.Substring(2, 1) + "Y";
                            // The first four characters are removed, and the last two, ending with
                            // the CR, stay out of mdata.
                            msg = msg.Substring(4);
                            mdata += msg.Substring(0, msg.Length - 2);
                            // ']' closes a result; mdata is passed to Insert and then cleared.
                            if (msg.Contains("]"))
                            {
                                DataLog ResultLog = new DataLog();
                                ResultLog.strPrefix = "Result";
                                ResultLog.GeneralLog(mdata);
                                Insert(mdata);
                                mdata = "";
                            }
                            break;
                        case "Z":
                            sentData = "#" + msg.Substring(2, 1) + "Y";
                            break;
                        case "B":
                            sentData = "#" + msg.Substring(2, 1) + "Y";
                            break;
                        case "Y":
                            if (isTransfer)
                            {
                                sentData = sbOrder.ToString().Split('\r')[_index];
                                _index++;
                            }
                            if (_index >= sbOrder.ToString().Split('\r').Length)
                            {
                                for (int j = 0; j < dt.Rows.Count; j++)
                                {
                                    // One update per batch row, matched by trimmed lab number,
                                    // labObservation_ID and machine.
                                    string squery = "update mac_batch_list set isSent=1,dtSent=now() where labno='" + EscapeSql(LabNo.Trim()) + "' and labObservation_ID='" + EscapeSql(dt.Rows[j]["labObservation_ID"].ToString()) + "' and Machine_ID=(select machineid from mac_machinemaster where machineName='" + EscapeSql(Machine) + "')";
                                    Util_local.exeQuery(squery);
                                }
                                // Ending the transfer lets the next tick pick the next pending
                                // sample.
                                isTransfer = false;
                                _index = 0;
                            }
                            break;
                        default:
                            break;
                    }
                
                // Two-character codes are tried only when the first switch gave no reply.
                if (sentData == "")
                {
                    switch (msg.Substring(3, 2))
                    {
                        case "BB":
                            sentData = "#" + msg.Substring(2, 1) + "Y";
                            break;
                        case "SR":
                            sentData = "+!FS0000000";
                            break;
                    }
                }
                // Cleared before replying, so the next event starts a new frame.
                msg = "";
                if (sentData != "")
                {
                    // Reply frame: SOH, text, checksum of the text, CR.
                    string sHexData = ((char)1).ToString() + sentData + Util.computeCheckSum_ECI(sentData) + "\r";
                    GlobalData.DisplayDataReading(sHexData);
                    Util.Make_Log(sHexData);
                    port.Write(sHexData);
                }
            }
            }
        }
        catch (Exception ex)
        {
            DataLog LogEx = new DataLog();
            LogEx.strPrefix = "Exception";
            LogEx.GeneralLog(ex.Message);
        }
    }
	
	   public void Insert(string Data)
    {
        // '#' doubling is undone before fixed positions are read.
        Data = Data.Replace("##", "#");
        try
        {
            string _data = "";
            string ID = "";
            string LabNo = "";
            // The lab number comes from characters 16 to 34, and readings start at character 49;
            // shorter data throws and nothing is stored.
            LabNo = Data.Substring(16, 19).Trim();
            Data = Data.Substring(49);
            DataLog lblnolog = new DataLog();
            lblnolog.strPrefix = "HL";
            lblnolog.GeneralLog(LabNo);
            lblnolog.GeneralLog(Data);
            
			// Each reading ends with '}'.
			string[] Parameter = Data.Split('}');
            Mac_Observation objMac = new Mac_Observation();
            // Unlike the other class, every part is visited, and empty or short parts, such as the
            // one after the final '}', are skipped.
            for (int index = 0; index < Parameter.Length; index++)
            {
                if (String.IsNullOrEmpty(Parameter[index]) || Parameter[index].Length < 9)
                {
                    GlobalData.DisplayData("Null Value: " + Parameter[index]);
                    continue;
                }
                // The assay character's code becomes the parameter number, e.g. 'A' gives
                // Machine_65; characters 2 to 8, trimmed, are the reading.
                ID = Parameter[index].Substring(0, 1);
                _data = Parameter[index].Substring(2, 7).Trim();
                int iID = char.Parse(ID);
                ID = iID.ToString();
                // ".5" becomes "0.5" and "12." becomes "12.0".
                if (_data.StartsWith("."))
                    _data = "0" + _data;
                else if (_data.EndsWith("."))
                    _data = _data + "0";
                objMac.dtentry = DateTime.Now.ToString("yyyyMMddHHmmss");
                objMac.LabNo = LabNo;
                objMac.Machine = Machine;
                objMac.Param = Machine + "_" + ID;
                objMac.Suffix = "";
                objMac.Reading = _data;
                objMac.AddRecord();
            }
            // An exception in the loop skips this write, so none of that result's readings are
            // stored.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog LogEx = new DataLog();
            LogEx.strPrefix = "Exception";
            LogEx.GeneralLog(ex.Message);
        }
    }
	
   /// <summary>
   /// Writes one ACK byte (0x06).
   /// </summary>
   private void SendACK()
    {
        byte[] sendData = Util.HexStringToByteArray("06");
        port.Write(sendData, 0, sendData.Length);
    }
}
