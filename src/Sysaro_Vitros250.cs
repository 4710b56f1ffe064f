/*
 * Runs a timed order-and-result exchange with an analyzer over the shared serial port. Each
 * outgoing frame is an SOH, its text, a checksum from Util.computeCheckSum_ECI and a carriage
 * return. On each timer tick, bwWork runs batchRequest, which takes one pending lab number from
 * Mac_Pending_Batch, compiles its assays into the four lines of sbOrder and sends an opening
 * frame. port_DataReceived answers each complete incoming frame and sends the next sbOrder line on
 * every Y frame; after the last line it marks the batch rows as sent. Result text is gathered in
 * mdata until a ']' arrives, then parsed by Insert into Mac_Observation rows. The timer work and
 * the receive handler share msg, dt, sbOrder, isTransfer and _index without a lock.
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

public class Sysaro_Vitros250
{
    private SerialPort port = new SerialPort();
    private DataTable dtRef = null;
    /// <summary>
    /// Hex text of the incoming frame being assembled; batchRequest starts a new order only while
    /// this is empty, so a half-received frame holds back the next order.
    /// </summary>
    private string msg = "";
    private string Machine = "";
    /// <summary>
    /// Result text joined across D frames until one of them contains ']', then passed to Insert and
    /// cleared.
    /// </summary>
    private string mdata = "";
    private Mac_Observation objMac = new Mac_Observation();
    /// <summary>
    /// isTransfer marks an order in progress, _index is the next sbOrder line to send on a Y frame,
    /// and _tickIndex is the _index seen at the previous tick, so a tick can tell whether the
    /// transfer moved.
    /// </summary>
    private bool isTransfer = false;
    private StringBuilder sbOrder = new StringBuilder();
    private BackgroundWorker bwWork = new BackgroundWorker();
    private int _index = 0;
    private int _tickIndex = -1;
    private string LabNo = "";
    /// <summary>
    /// Rows of the batch being sent; the receive handler reads their labObservation_ID values again
    /// when the last order line goes out.
    /// </summary>
    private DataTable dt = new DataTable();
    /// <summary>
    /// Opens the shared port and hooks the receive handler. Each timer tick runs batchRequest
    /// through bwWork, unless the previous one is still running.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        System.Timers.Timer timer = new System.Timers.Timer();
        // SyncInterval is the tick period in milliseconds; a value of zero or less makes this
        // assignment throw.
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
        if (!bwWork.IsBusy)
            bwWork.RunWorkerAsync();
    }
    /// <summary>
    /// Null becomes an empty string; other values are escaped by MySqlHelper for the single-quoted
    /// literals in the queries below.
    /// </summary>
    private static string EscapeSql(string value)
    {
        return value == null ? "" : MySqlHelper.EscapeString(value);
    }
    public void batchRequest()
    {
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
                // The first query only picks one lab number for this machine; the second fetches
                // all of its assay rows, ordered by assay number, so one order covers one sample.
                sbQuery.Append(" SELECT Labno,macNo FROM Mac_Pending_Batch WHERE machine_ID=(select machineid from mac_machinemaster where machineName='" + EscapeSql(Util.getApp("Machine")) + "') LIMIT 1 ");
                dt = Util_local.getDT(sbQuery.ToString());
                sbQuery = new StringBuilder();
                // With no pending row, dt stays the empty result of the first query and nothing is
                // sent.
                if (dt.Rows.Count > 0)
                {
                    sbQuery.Append("  SELECT * FROM Mac_Pending_Batch WHERE machine_id=(select machineid from mac_machinemaster where machineName='" + EscapeSql(Util.getApp("Machine")) + "')    ");
                    sbQuery.Append("  and labno='" + EscapeSql(dt.Rows[0]["LabNo"].ToString()) + "'  order by round(assayno) ");
                    dt = Util_local.getDT(sbQuery.ToString());
                }
                if (dt.Rows.Count > 0)
                {
                    // Both values are left-padded with spaces to 15 characters; MacNo goes into
                    // the frame, while LabNo is kept to mark the rows sent later.
                    string Machine_SampleID = dt.Rows[0]["MacNo"].ToString().PadLeft(15, ' ');
                    LabNo = dt.Rows[0]["LabNo"].ToString().PadLeft(15, ' ');
                    sbQuery = new StringBuilder();
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // Each assay number becomes one character with that code, e.g. 65 gives
                        // 'A'.
                        sbQuery.Append((char)(Util.GetInt(dt.Rows[i]["assayno"])));
                    }
                    string assayNo = sbQuery.ToString();
                    // '#' is doubled in the order text and Insert turns '##' back into '#' on
                    // results; assay 35 is '#' and so appears as "##".
                    if (assayNo.Contains("#"))
                    {
                        assayNo = assayNo.Replace("#", "##");
                    }
                    if (msg == "")
                    {
                        string sData = "\"D" + Machine_SampleID + @"10 1.000" + assayNo + "]";
                        // A length character comes first, coded as the line length plus 33; e.g.
                        // two assays give 2+15+8+2+1 = 28 characters, and 28+33 = 61 is '='. Any
                        // doubled '#' counts twice.
                        sData = ((char)(sData.Length + 33)).ToString() + sData;
                        // The checksum is taken over the length character as well as the line.
                        sData = sData + Util.computeCheckSum_ECI(sData);
                        // Four lines separated by '\r'; Y frames send them one at a time from
                        // index 0.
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
                        // Only this opening frame is sent now; the order lines follow as Y frames
                        // arrive.
                        string ValidateOrder = ", S~R @-#N1 ";
                        ValidateOrder = ValidateOrder + Util.computeCheckSum_ECI(ValidateOrder);
                        string sendData = ((char)1).ToString() + ValidateOrder + "\r";
                        GlobalData.DisplayDataReading(sendData);
                        port.Write(sendData);
                    }
                }
            }
        }
    }
    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        try
        {
            if (port.IsOpen)
            {
                // The pause lets more of a frame arrive before reading; pieces that still come
                // apart are joined in msg.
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
                else
                {
                    Util.Make_Log(Util.HexString2Ascii(ReceivedData));
                    GlobalData.DisplayData(Util.HexString2Ascii(ReceivedData));
                }
                // Each chunk is appended as hex text; anything not starting with SOH (01) is
                // dropped, so stray bytes cannot begin a frame.
                msg = msg.Trim() + " " + ReceivedData.Trim();
                msg = msg.Trim();
                if (!msg.StartsWith("01"))
                {
                    msg = "";
                }
                string sentData = "";
                // A frame is complete once the text ends with CR (0D); until then msg carries over
                // to the next event.
                if (msg.StartsWith("01") && msg.EndsWith("0D"))
                {
                    DataLog HexLog = new DataLog();
                    HexLog.strPrefix = "machinehexdata";
                    HexLog.GeneralLog(msg.ToString());
                    msg = Util.HexString2Ascii(msg);
                    // After conversion, character 2 is echoed in the reply and character 3 picks
                    // the handling; a frame shorter than four characters throws into the catch
                    // below, which only logs the message.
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
                            // Dropping the first four characters leaves the frame's data; its last
                            // two characters, ending with the CR, are kept out of mdata.
                            msg = msg.Substring(4);
                            mdata += msg.Substring(0, msg.Length - 2);
                            // ']' closes a result; mdata then holds every data part since the
                            // previous result and is cleared after Insert, which catches its own
                            // errors.
                            if (msg.Contains("]"))
                            {
                                DataLog ResultLog = new DataLog();
                                ResultLog.strPrefix = "Result";
                                ResultLog.GeneralLog(mdata);
                                Insert(mdata);
                                DataLog objLog = new DataLog();
                                objLog.strPrefix = "insertdata";
                                objLog.GeneralLog(mdata);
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
                                    // One update per batch row, matched by the trimmed lab number,
                                    // the row's labObservation_ID and this machine.
                                    string squery = "update mac_batch_list set isSent=1,dtSent=now() where labno='" + EscapeSql(LabNo.Trim()) + "' and labObservation_ID='" + EscapeSql(dt.Rows[j]["labObservation_ID"].ToString()) + "' and Machine_ID=(select machineid from mac_machinemaster where machineName='" + EscapeSql(Machine) + "')";
                                    Util_local.exeQuery(squery);
                                }
                                // Ending the transfer lets the next tick fetch the next pending
                                // sample.
                                isTransfer = false;
                                _index = 0;
                            }
                            break;
                        default:
                            break;
                    }
                    // Two-character codes are tried only when the single-letter switch produced no
                    // reply.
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
                    // msg is cleared before replying, so the next event starts a fresh frame.
                    msg = "";
                    if (sentData != "")
                    {
                        // Replies are framed like the order: SOH, text, checksum of the text, CR.
                        string sSendHexData = ((char)1).ToString() + sentData + Util.computeCheckSum_ECI(sentData) + "\r";
                        GlobalData.DisplayDataReading(sSendHexData);
                        Util.Make_Log(sSendHexData);
                        port.Write(sSendHexData);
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
        // The '#' doubling is undone before fixed positions are read.
        Data = Data.Replace("##", "#");
        try
        {
            // The lab number comes from characters 16 to 34, and readings start at character 49;
            // shorter data throws and is logged, and nothing is stored.
            string LabNo = Data.Substring(16, 19).Trim();
            Data = Data.Substring(49);
            DataLog lblnolog = new DataLog();
            lblnolog.strPrefix = "HL";
            lblnolog.GeneralLog(LabNo);
            lblnolog.GeneralLog(Data);
            // Each reading ends with '}'; the loop stops one short of the array end, so the text
            // after the last '}' is not read.
            string[] Parameter = Data.Split('}');
            Mac_Observation objMac = new Mac_Observation();
            for (int index = 0; index < Parameter.Length - 1; index++)
            {
                string _data = "";
                string ID = "";
                // The first character is the assay character, and its code becomes the parameter
                // number, e.g. 'A' gives Machine_65. Characters 2 to 8, trimmed, are the reading;
                // a part shorter than 9 characters throws.
                ID = Parameter[index].Substring(0, 1);
                _data = Parameter[index].Substring(2, 7).Trim();
                int iID = char.Parse(ID);
                ID = iID.ToString();
                // Bare decimal points are padded: ".5" becomes "0.5" and "12." becomes "12.0".
                if (_data.StartsWith("."))
                {
                    _data = "0" + _data;
                }
                else if (_data.EndsWith("."))
                {
                    _data = _data + "0";
                }

                objMac.dtentry = DateTime.Now.ToString("yyyyMMddHHmmss");
                objMac.LabNo = LabNo;
                objMac.Machine = Machine;
                objMac.Param = Machine + "_" + ID;
                objMac.Suffix = "";
                objMac.Reading = _data;
                objMac.AddRecord();
            }
            // An exception in the loop skips this write, so no reading of that result is stored.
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
    private void SendACK()
    {
        // Writes one ACK byte (0x06).
        byte[] sendData = Util.HexStringToByteArray("06");
        port.Write(sendData, 0, sendData.Length);
    }
}
