/*
 * Drives a host-started order download to the analyzer over the shared serial port and stores the
 * results the analyzer sends back. A timer set from the SyncInterval setting runs batchRequest on
 * a BackgroundWorker. batchRequest loads one pending lab number's assays, builds the H, P, O and L
 * records into sendData and writes ENQ. port_DataReceived then answers each ACK with the next
 * framed record and finally EOT, marks the batch sent once the L frame goes out, and treats NAK as
 * an abort. When no transfer is under way, it gathers an inbound ENQ-to-EOT session as hex text in
 * msg and hands the decoded text to Insert; isTransfer, startIndex and msg are shared by both
 * paths.
 */
using DataServer;
using System;
using System.Data;
using System.ComponentModel;
using System.IO.Ports;
using System.Threading;
using System.Text;
using System.Timers;
using MySql.Data.MySqlClient;
public class VitrosECI_Max
{
    public VitrosECI_Max()
    {
    }
    /// <summary>
    /// ASTM link control bytes; computeCheckSum matches characters against STX, ETX and ETB, and
    /// the receive handler writes EOT.
    /// </summary>
    public const byte ENQ = 0x05;
    public const byte ACK = 0x06;
    public const byte NAK = 0x15;
    public const byte EOT = 0x04;
    public const byte ETX = 0x03;
    public const byte ETB = 0x17;
    public const byte STX = 0x02;
    public const byte NEWLINE = 0x0a;
    public static byte[] ACK_BUFF = new byte[1] { ACK };
    public static byte[] ENQ_BUFF = new byte[1] { ENQ };
    public static byte[] NAK_BUFF = new byte[1] { NAK };
    public static byte[] EOT_BUFF = new byte[1] { EOT };
    private System.Text.StringBuilder sbOrder;

    /// <summary>
    /// Must run once before any traffic: it takes the port from GlobalData, hooks the receive
    /// handler and starts the sync timer, whose interval in milliseconds comes from the
    /// SyncInterval setting.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        System.Timers.Timer _time = new System.Timers.Timer();
        _time.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        _time.Elapsed += new ElapsedEventHandler(time_Elapsed);
        _time.Enabled = true;
        _time.Start();
        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
    }
    void bwWork_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
    {
        batchRequest();
    }
    /// <summary>
    /// A tick that finds the worker still busy is dropped rather than queued, so two timer-driven
    /// batchRequest calls never overlap.
    /// </summary>
    void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {

        if (!bwWork.IsBusy)
        {
            bwWork.RunWorkerAsync();
        }
    }


    /// <summary>
    /// Rows of the batch now being sent; once the L frame is written, the ACK branch walks them to
    /// mark each assay sent.
    /// </summary>
    private DataTable dt = new DataTable();
    int _testCount = 0;
    string LabNo = "";
    /// <summary>
    /// Runs on the serial port's event thread for each chunk of bytes; chunks are appended as hex
    /// text to msg, so one session may span several events.
    /// </summary>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int num = port.BytesToRead;
            byte[] rxTemp = new byte[num];
            port.Read(rxTemp, 0, num);
            string rxData = Util.ByteArrayToHexString(rxTemp).Trim();
            GlobalData.DisplayData(rxData);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(rxData));
            new DataLog() { strPrefix = "Rec" }.GeneralLog(rxData);
            msg = msg.Trim() + " " + rxData.Trim();
            msg = msg.Trim();
            // Any chunk whose hex text contains "15" is handled as NAK: the outgoing transfer is
            // dropped with EOT and every send counter returns to its start value, so a later timer
            // tick can begin again.
            if (rxData.Contains("15"))
            {
                msg = "";
                string s = System.Convert.ToChar(EOT).ToString();
                byte[] @sbyte;
                isTransfer = false;
                startIndex = 0;
                preFix = 1;
                @sbyte = Encoding.ASCII.GetBytes(s);
                port.Write(@sbyte, 0, @sbyte.Length);
            }
            else if (isTransfer && rxData.Contains("06"))
            {
                DataLog dlMsgLog = new DataLog();
                dlMsgLog.strPrefix = "1234";
                // sendData ends with CR LF, so splitting on LF gives the four records, each
                // keeping its trailing CR, plus an empty last element; startIndex reaching Length
                // - 1 therefore means every record has gone out.
                string[] sendDataLst = sendData.Split('\n');
                string s;
                // With H, P, O and L the array has 5 elements: ACKs at startIndex 0 to 3 send
                // frames 1 to 4, and the ACK at startIndex 4 sends EOT.
                if (startIndex == sendDataLst.Length - 1)
                {
                    msg = "";
                    s = System.Convert.ToChar(EOT).ToString();
                    isTransfer = false;
                    startIndex = 0;
                    preFix = 1;
                }
                else
                {
                    msg = "";
                    s = (startIndex + 1).ToString() + sendDataLst[startIndex];
                    // The frame number is startIndex + 1, and the checksum covers that number and
                    // the record text; computeCheckSum adds 3 for the ETX that is not passed to
                    // it.
                    s = System.Convert.ToChar(STX).ToString() +
                        (startIndex + 1).ToString() +
                        sendDataLst[startIndex] +
                        System.Convert.ToChar(ETX).ToString() +
                        computeCheckSum((startIndex + 1).ToString() + sendDataLst[startIndex]) +
                        "\r\n";
                    startIndex = startIndex + 1;
                    // preFix cycles 1 to 7 and then 0, but the frame number written above comes
                    // only from startIndex.
                    preFix = preFix + 1;
                    if (preFix > 7)
                    {
                        preFix = 0;
                    }
                }
                dlMsgLog.GeneralLog(s);
                byte[] @sbyte;
                @sbyte = Encoding.ASCII.GetBytes(s);
                port.Write(@sbyte, 0, @sbyte.Length);
                new DataLog() { strPrefix = "Send:" }.GeneralLog(s);
                try
                {
                    if (s.Length > 2)
                    {
                        // Substring(2) skips STX and the one-digit frame number; L is the fourth
                        // record, so this matches frame 4, and the one-character EOT string fails
                        // the length test.
                        if (s.Substring(2).StartsWith("L|"))
                        {
                            // Every assay row of the batch loaded by batchRequest is flagged sent
                            // with the database server's time; LabNo is the lab number
                            // batchRequest set.
                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                Util_local.exeQuery(" update mac_batch_list set isSent=1,dtSent=now() where labno='" + MySqlHelper.EscapeString(LabNo) + "'  and labObservation_ID='" + MySqlHelper.EscapeString(dt.Rows[i]["labObservation_ID"].ToString()) + "'");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    new DataLog() { strPrefix = "Error" }.GeneralLog(ex.ToString());
                }
            }
            else
            {
                // Inbound text is kept only while it begins with ENQ, so stray bytes outside a
                // session are thrown away.
                if (!msg.StartsWith("05"))
                {
                    msg = "";
                }
                // Once EOT has arrived, the STX, ETX, LF, ENQ and EOT bytes are removed and the
                // rest decoded, leaving each frame as number, record and CR, followed by its two
                // checksum characters and CR.
                if (msg.StartsWith("05") && msg.Contains("04"))
                {
                    string _msg = msg;
                    string test = Util.HexString2Ascii(_msg);

                    msg = msg.Replace("05", "").Replace("04", "").Replace("0A", "").Replace("02", "").Replace("03", "").Trim();
                    msg = msg.Replace(" ", "");
                    string recData = Util.HexString2Ascii(msg);
                    Insert(recData);
                    msg = "";
                }
                else if (msg == "05" || msg.EndsWith("0A"))
                {
                    // The ENQ and each frame, once its closing LF has arrived, are ACKed, so the
                    // analyzer sends its next frame.
                    SendACK();
                }
            }
        }
    }
    System.Data.DataTable dtRef = null;
    //* Insert DATA
    public void Insert(string Data)
    {
        msg = "";
        try
        {
            
            // Records are split on CR, so checksum pieces become short lines of their own;
            // Substring(1) drops the frame-number digit before the record type is matched, and the
            // loop bound skips the text after the last CR.
            string[] lines = Data.Split('\r');
            string _labNo = "";
            string access = "";
            Mac_Observation mac = new Mac_Observation();
            for (int i = 0; i < lines.Length - 1; i++)
            {
                // Lines under two characters cannot hold a record type and would make the
                // Substring(1) checks meaningless.
                if (lines[i].Length < 2)
                {
                    continue;
                }
                if (lines[i].Substring(1).StartsWith("O|"))
                {
                    // The lab number is the first '^' component of field 2 of the O record, and it
                    // applies to the R records after it.
                    _labNo = lines[i].Split('|')[2].Split('^')[0].Trim();
                }
                else if (lines[i].Substring(1).StartsWith("L|"))
                {
                    L = lines[i].Split('|')[2].Trim();
                }
                else if (lines[i].Substring(1).StartsWith("R|"))
                {
                    // Field 2 is split on '+' and its second part taken: a value like
                    // ^^^1.000000+25 gives assay 25, stored as parameter Machine_25.
                    string assayNo = lines[i].Split('|')[2].Split('+')[1].Trim();
                    string reading = lines[i].Split('|')[3];
                    mac.LabNo = _labNo;
                    mac.Param = Machine + "_" + assayNo;
                    mac.Machine = Machine;
                    mac.Reading = reading;
                    // Results are kept only after an O record has supplied a lab number, and a
                    // reading of "No Result" is dropped.
                    if (_labNo != "")
                    {
                        if (mac.Reading != "No Result")
                        {
                            mac.AddRecord();
                        }
                    }
                }
                else if (lines[i].Substring(1).StartsWith("Q|"))
                {
                    access = lines[i].Split('|')[2].Split('^')[1].ToString().Trim();
                }
            }
            // The collected results are written in one Insert call, only when at least one was
            // kept; an exception is logged by message and ends processing of this session.
            if (mac.dtRecord.Rows.Count > 0)
            {
                mac.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog dl = new DataLog();
            dl.GeneralLog(ex.Message);
        }
    }
    /// <summary>
    /// Hex text of the current inbound session; batchRequest treats a non-empty value as busy and
    /// starts no new order.
    /// </summary>
    string msg = "";

    string Machine = "";
    /// <summary>
    /// Full outgoing message with records separated by CR LF, split again on each ACK.
    /// </summary>
    string sendData = "";
    /// <summary>
    /// 批量送指令
    /// </summary>
    public void batchRequest()
    {
        // Runs on the BackgroundWorker thread while port_DataReceived runs on the serial event
        // thread; both read and write isTransfer, startIndex and msg.
        if (port.IsOpen)
        {
            // A transfer that moved on since the last tick is left to finish; one that did not is
            // started again from its first frame.
            if (isTransfer && startIndex != _tickIndex)
            {
                // _tickIndex starts at -1, so the first tick of a transfer always sees a change
                // from startIndex 0 and only records it.
                _tickIndex = startIndex;
            }
            else if (msg != "")
            {
            }
            else
            {
                // Reached only when no inbound session is buffered and no transfer has advanced
                // since the last tick.
                LabNo = "";
                StringBuilder sql = new StringBuilder();
                // LIMIT 1 takes a single lab number for this machine; which one is left to the
                // database's row order.
                sql.Append(" SELECT Labno,macNo FROM Mac_Pending_Batch WHERE machine_ID=(select machineid from mac_machinemaster where machineName='" + Util.getApp("Machine") + "') LIMIT 1 ");
                dt = Util_local.getDT(sql.ToString());

                sql = new StringBuilder();

                if (dt.Rows.Count > 0)
                {
                    // The first query picks a lab number; this one then loads all of that lab
                    // number's assay rows.
                    sql.Append("  SELECT * FROM Mac_Pending_Batch WHERE machine_id=(select machineid from mac_machinemaster where machineName='" + Util.getApp("Machine") + "')   ");
                    sql.Append("  and labno='" + MySqlHelper.EscapeString(dt.Rows[0]["LabNo"].ToString()) + "'  ");
                    dt = Util_local.getDT(sql.ToString());
                }


                if (dt.Rows.Count > 0)
                {
                    // Sample number and lab number are read from the first row, since all loaded
                    // rows share one lab number.
                    string sampleNo = dt.Rows[0]["MacNo"].ToString();
                    LabNo = dt.Rows[0]["LabNo"].ToString();
                    sql = new StringBuilder();

                    // Assays are joined with a backslash: rows 10 and 25 give
                    // ^^^1.000000+10+1.0\25+1.0 in the O record's test field.
                    for (int k = 0; k < dt.Rows.Count; k++)
                    {
                        if (!(k + 1 == dt.Rows.Count))
                        {
                            sql.Append(dt.Rows[k]["assayno"].ToString() + "+1.0\\");
                        }
                        else
                        {
                            sql.Append(dt.Rows[k]["assayno"].ToString() + "+1.0");
                        }
                        // pname ends up as the first word of the last row's Pname value.
                        pname = dt.Rows[k]["Pname"].ToString().Split(' ')[0];
                    }
                    StringBuilder test = new StringBuilder();
                    // Each record ends with CR LF so the ACK branch can split on LF; header and
                    // order both carry the current local time.
                    test.Append("H|\\^&|||HOST||||||||LIS2-A|" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
                    test.Append("P|1|" + sampleNo + "|||" + pname + "||||||||||||||||||||||||||||||\r\n");
                    test.Append("O|1|" + sampleNo + "||^^^1.000000+");
                    test.Append(sql.ToString());
                    test.Append("|R||" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "||||N||||4||||||||||O\r\n");
                    test.Append("L|1|N\r\n");
                    // msg is checked again because the receive handler may have begun buffering an
                    // inbound session while the queries ran.
                    if (msg == "")
                    {
                        sendData = test.ToString();
                        DataLog dlMsgLog = new DataLog();
                        dlMsgLog.strPrefix = "1234";
                        dlMsgLog.GeneralLog("[ENQ]");
                        // ENQ only opens the link; isTransfer with startIndex 0 makes the
                        // analyzer's next ACK send frame 1.
                        byte[] @sbyte = Util.HexStringToByteArray("05");
                        port.Write(@sbyte, 0, @sbyte.Length);
                        isTransfer = true;
                        startIndex = 0;
                    }
                }
                else
                {
                    _testCount = 0;
                }
            }
        }
    }
    string pname = "";




    string Pos = "";
    string RacNo = "";
    string sequenceNo = "";
    /// <summary>
    /// CHECKSUM COMPUTATION
    /// </summary>
    /// <param name="frame"></param>
    /// <returns></returns>
    public string computeCheckSum(string frame)
    {
        // Sums character codes, restarting at STX and stopping after adding ETX or ETB, then adds
        // 3 and keeps the low byte as two uppercase hex digits. For "4L|1|N" plus CR:
        // 52+76+124+49+124+78+13 = 516, plus 3 gives 519, and 519 % 256 = 7 gives "07".
        string result = "00";
        int count = 0;
        bool endPass = false;
        for (int i = 0; i < frame.Length; i++)
        {
            int charAt = Convert.ToInt32(frame[i]);
            switch (charAt)
            {
                case STX:
                    count = 0;
                    break;
                case ETX:
                    count = count + charAt;
                    endPass = true;
                    break;
                case ETB:
                    count = count + charAt;
                    endPass = true;
                    break;
                default:
                    count = count + charAt;
                    break;
            }
            if (endPass)
            {
                break;
            }
        }

        count = count + 3;
        if (count > 0)
        {
            result = Convert.ToString(count % 256, 16).ToUpper();
        }

        return (result.Length == 1 ? "0" + result : result); ;
    }
    int _starIndex = 0;
    /// <summary>
    /// Index in the LF-split sendData of the next record to send; set back to 0 on ENQ, EOT and
    /// NAK.
    /// </summary>
    int startIndex = 0;
    /// <summary>
    /// startIndex as seen at the previous timer tick during a transfer; -1 until then.
    /// </summary>
    int _tickIndex = -1;
    SerialPort port = new SerialPort();
    int preFix = 1;
    string L = "";
    /// <summary>
    /// True from the ENQ written by batchRequest until EOT is sent after the last frame or on NAK.
    /// </summary>
    bool isTransfer = false;

    private void SendACK()
    {
        
        byte[] @sbyte = Util.HexStringToByteArray("06");
        port.Write(@sbyte, 0, @sbyte.Length);
    }
    DataTable dtGet = new DataTable();
    DataTable dtPending = new DataTable();
    /// <summary>
    /// Runs batchRequest off the timer thread; its IsBusy flag keeps ticks from overlapping.
    /// </summary>
    BackgroundWorker bwWork = new BackgroundWorker();
}
