/*
 * Drives an analyzer over a serial port in both directions. A timer runs batchRequest on a
 * BackgroundWorker; batchRequest picks one pending sample, builds its order records into sendData
 * and sends ENQ. port_DataReceived then sends one framed record per ACK, sends EOT after the last,
 * and marks the sample's rows sent. The same handler gathers incoming transmissions from ENQ to
 * EOT in msg, acknowledging ENQ and each complete frame, and passes the text to Insert, which
 * stores the results. msg, isTransfer, startIndex, dt and LabNo are used by both the worker thread
 * and the serial event thread.
 */
using DataServer;
using System;
using System.Text;
using System.Net.Sockets;
using System.IO.Ports;
using System.Data;
using System.ComponentModel;

public class Vitros_ECI
{
   
    #region Public Constants
    /// <summary>
    /// Control-byte values; received data is matched against their hex text, such as "15" for NAK
    /// and "06" for ACK.
    /// </summary>
    public const Byte ENQ = 0x05;
    public const Byte ACK = 0x06;
    public const Byte NAK = 0x15;
    public const Byte EOT = 0x04;
    public const Byte ETX = 0x03;
    public const Byte ETB = 0x17;
    public const Byte STX = 0x02;
    public const Byte NEWLINE = 0x0A;
    StringBuilder sbOrder;
    #endregion 

    #region "Load"

    /// <summary>
    /// Takes the port opened through GlobalData as this object's port and subscribes to its data
    /// events. It then starts a repeating timer whose interval is the SyncInterval setting in
    /// milliseconds, and attaches batchRequest to the worker.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");

        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        System.Timers.Timer timer = new System.Timers.Timer();

        timer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        timer.Elapsed += new System.Timers.ElapsedEventHandler(time_Elapsed);
        timer.Enabled = true;
        timer.Start();

        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
    }

    void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
        batchRequest();
    }
    /// <summary>
    /// Starts batchRequest only when the previous run has finished, so polls never overlap; a tick
    /// during a run is dropped.
    /// </summary>
    void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        if (!bwWork.IsBusy)
        {
            bwWork.RunWorkerAsync();
        }
    }
    #endregion

    #region "Port Data Received"
    /// <summary>
    /// Handles every chunk the serial driver reports. Chunks are added to msg first, then one
    /// branch runs: NAK ends an outgoing transfer, ACK during a transfer releases the next frame,
    /// and anything else counts as part of an incoming transmission.
    /// </summary>
    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int intBytesToRead = port.BytesToRead;
            byte[] buff = new byte[intBytesToRead];
            port.Read(buff, 0, intBytesToRead);
            string data = Util.ByteArrayToHexString(buff).Trim();
            GlobalData.DisplayData(data);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(data));
            DataLog log = new DataLog { strPrefix = "Rec" };
            log.GeneralLog(data);
            msg = msg.Trim() + " " + data.Trim();
            msg = msg.Trim();
            if (data.Contains("15"))
            {
                // A NAK anywhere in the chunk ends the outgoing transfer: EOT is sent, the
                // counters return to their start values and msg is cleared.
                msg = "";
                string hexData = Convert.ToChar(Vitros_ECI.EOT).ToString();
                isTransfer = false;
                startIndex = 0;
                preFix = 1;
                byte[] sendbuff = System.Text.Encoding.ASCII.GetBytes(hexData);
                port.Write(sendbuff, 0, sendbuff.Length);
            }
            else if (isTransfer && data.Contains("06"))
            {

                // Each record in sendData ends in CR LF, so the pieces keep their CR and the last
                // piece is empty; reaching its index means every record went out and EOT follows.
                // Example: header, patient, order and terminator give five pieces, so the first
                // four ACKs after ENQ release frames 1 to 4 and the fifth brings EOT.
                DataLog log1 = new DataLog();
                log1.strPrefix = "1234";
                string[] list = sendData.Split('\n');
                string hexData;
                if (startIndex == list.Length - 1)
                {
                    msg = "";
                    hexData = Convert.ToChar(Vitros_ECI.EOT).ToString();
                    isTransfer = false;
                    startIndex = 0;
                    preFix = 1;
                }
                else
                {
                    msg = "";
                    hexData = (startIndex + 1).ToString() + list[startIndex];
                    // Frame: STX, frame number, record with its CR, ETX, checksum of number and
                    // record, CR LF.
                    hexData = Convert.ToChar(Vitros_ECI.STX).ToString() + (startIndex + 1).ToString() + list[startIndex] + Convert.ToChar(Vitros_ECI.ETX).ToString() +
                        computeCheckSum((startIndex + 1).ToString() + list[startIndex]) + "\r\n";

                    startIndex++;
                    preFix++;
                    // preFix counts from 1 up to 7 and then wraps to 0.
                    if (preFix > 7)
                    {
                        preFix = 0;
                    }
                }
                log1.GeneralLog(hexData);
                byte[] sendbuff = System.Text.Encoding.ASCII.GetBytes(hexData);
                port.Write(sendbuff, 0, sendbuff.Length);

                DataLog log2 = new DataLog { strPrefix = "Send" };
                log2.GeneralLog(hexData);
                try
                {
                    if (hexData.Length > 2)
                    {
                        // Skipping STX and the one-digit frame number leaves the record text. Once
                        // the terminator frame is written, each row of dt for LabNo is marked sent
                        // in mac_batch_list; a failure there is logged under the Error prefix and
                        // the protocol carries on.
                        if (hexData.Substring(2).StartsWith("L|"))
                        {
                            for (int k = 0; k < dt.Rows.Count; k++)
                            {
                                string query1 = " update mac_batch_list set isSent=1,dtSent=now() where labno='" +
                                    LabNo + "'  and labObservation_ID='" + dt.Rows[k]["labObservation_ID"].ToString() + "'";
                                Util_local.exeQuery(query1);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    DataLog log3 = new DataLog { strPrefix = "Error" };
                    log3.GeneralLog(ex.ToString());
                }
            }
            else
            {

                // Incoming data: text gathered outside a transmission that starts with ENQ is
                // dropped.
                if (!msg.StartsWith("05"))
                {
                    msg = "";
                }

                // Once EOT has arrived, the control-byte hex pairs and the spaces are removed, the
                // rest is turned back into ASCII for Insert, and msg is cleared for the next
                // transmission.
                if (msg.StartsWith("05") && msg.Contains("04"))
                {
                    string msgTemp = msg;
                    string msgTemp1 = Util.HexString2Ascii(msgTemp);
                    msg = msg.Replace("05", "").Replace("04", "").Replace("0A", "").Replace("02", "").Replace("03", "").Trim();
                    msg = msg.Replace(" ", "");
                    string strMsg2Insert = Util.HexString2Ascii(msg);
                    Insert(strMsg2Insert);
                    msg = "";
                }
                else if (msg == "05" || msg.EndsWith("0A"))
                {
                    // ENQ alone, or a message ending in a line feed (the end of a frame), is
                    // acknowledged; other partial data waits for more chunks.
                    SendACK();
                }
            }
        }
    }

    #endregion End Port Data Received

    #region "Insert into server"
    /// <summary>
    /// Parses one message of CR-separated records, adds a row for each accepted result, then
    /// inserts all of them in one call. The piece after the last CR is not examined. Each record
    /// starts with its frame number, so the type is read from the second character. The local LabNo
    /// hides the field of the same name, so the sample batchRequest is sending is left alone. Any
    /// exception is logged and the collected rows are not inserted.
    /// </summary>
    public void Insert(string Data)
    {
        msg = "";
        try
        {
            string[] CommaSep = Data.Split('\r');
            string LabNo = "";
            string Type = "";
            Mac_Observation pk_glucose_data_Observation = new Mac_Observation();
            for (int i = 0; i < CommaSep.Length - 1; i++)
            {

                if (CommaSep[i].Length >= 2)
                {
                    if (CommaSep[i].Substring(1).StartsWith("O|"))
                    {
                        // Order record: the sample id is the first '^' component of field 2.
                        LabNo = CommaSep[i].Split('|')[2].Split('^')[0].Trim();
                    }
                    else if (CommaSep[i].Substring(1).StartsWith("L|"))
                    {
                        L = CommaSep[i].Split('|')[2].Trim();
                    }
                    else if (CommaSep[i].Substring(1).StartsWith("R|"))
                    {
                        string datetime = "";
                        try
                        {
                            // Field 12 is the result time; when it is empty, or the record has too
                            // few fields, the current time in yyyyMMddHHmmss is used.
                            datetime = CommaSep[i].Split('|')[12].Trim();
                            if (string.IsNullOrEmpty(datetime)) datetime = DateTime.Now.ToString("yyyyMMddHHmmss");
                        }
                        catch(Exception ex)
                        {
                            GlobalData.DisplayData(ex.Message);
                            datetime = DateTime.Now.ToString("yyyyMMddHHmmss");
                        }
                        pk_glucose_data_Observation.dtentry = datetime;
                        // The test code is the text after the first '+' in field 2; the reading in
                        // field 3 is kept untrimmed. A row is added only when an order record has
                        // already set LabNo and the reading is not "No Result".
                        string param = CommaSep[i].Split('|')[2].Split('+')[1].Trim();
                        string Rdg = CommaSep[i].Split('|')[3];
                        pk_glucose_data_Observation.LabNo = LabNo;
                        pk_glucose_data_Observation.Param = Machine + "_" + param;
                        pk_glucose_data_Observation.Machine = Machine;
                        pk_glucose_data_Observation.Reading = Rdg;

                        if (LabNo != "")
                        {
                            if(pk_glucose_data_Observation.Reading != "No Result")
                            {
                                pk_glucose_data_Observation.AddRecord();
                            }
                        }
                    }
                    else if (CommaSep[i].Substring(1).StartsWith("Q|"))
                    {
                        // Query record: the second '^' component of field 2 is read into Type.
                        Type = CommaSep[i].Split('|')[2].Split('^')[1].ToString().Trim();
                    }

                }
            }
            if (pk_glucose_data_Observation.dtRecord.Rows.Count > 0)
            {
                pk_glucose_data_Observation.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog log = new DataLog();
            log.GeneralLog(ex.Message);
        }
    }
    #endregion

    #region Batch Request
    /// <summary>
    /// Runs on the worker thread at each timer tick. When the port is open, no transfer needs
    /// waiting for, and no incoming message is in progress, it picks the first pending sample for
    /// this machine. It loads all of that sample's pending rows into dt, builds one order for them,
    /// and starts sending it with ENQ. The rows stay in dt so the terminator frame can mark them
    /// sent.
    /// </summary>
    public void batchRequest()
    {
        if (port.IsOpen)
        {
            // A transfer that moved on since the last tick is left to finish; one that did not is
            // started again from its first frame.
            if (isTransfer && startIndex != _tickIndex)
            {
                // Example: right after the first ENQ, startIndex is 0 and _tickIndex -1, so the
                // next tick only records 0; if no ACK has moved startIndex by the tick after, the
                // order is rebuilt and ENQ is sent again.
                _tickIndex = startIndex;
            }
            else if (msg == "")
            {
                LabNo = "";
                StringBuilder query = new StringBuilder();
                // Finds one lab number with pending work; the machine id is looked up in
                // mac_machinemaster by the configured machine name.
                query.Append(" SELECT Labno,macNo FROM Mac_Pending_Batch WHERE machine_ID=(select machineid from mac_machinemaster where machineName='" + Util.getApp("Machine") + "') LIMIT 1 ");
                dt = Util_local.getDT(query.ToString());
                query = new StringBuilder();
                if (dt.Rows.Count > 0)
                {
                    // Second query: every pending row of that lab number, one per assay. When the
                    // first query finds nothing, dt keeps its empty result and the else branch
                    // below runs.
                    query.Append("  SELECT * FROM Mac_Pending_Batch WHERE machine_id=(select machineid from mac_machinemaster where machineName='" + Util.getApp("Machine") + "')   ");
                    query.Append("  and labno='" + dt.Rows[0]["LabNo"].ToString() + "'  ");
                    dt = Util_local.getDT(query.ToString());
                }
                if (dt.Rows.Count > 0)
                {
                    string MacNo = dt.Rows[0]["MacNo"].ToString();
                    LabNo = dt.Rows[0]["LabNo"].ToString();

                    StringBuilder sbOrder = new StringBuilder();
                    query = new StringBuilder();
                    for (int k = 0; k < dt.Rows.Count; k++)
                    {
                        // Assays are joined with "\" and each gets "+1.0"; e.g. assays 12 and 15
                        // give "12+1.0\15+1.0".
                        if ((dt.Rows.Count - 1) != k)
                        {
                            query.Append(dt.Rows[k]["assayno"].ToString() + "+1.0\\");
                        }
                        else
                        {
                            query.Append(dt.Rows[k]["assayno"].ToString() + "+1.0");
                        }
                    }




                    sbOrder.Append("H|\\^&|||HOST||||||||LIS2-A|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
                    sbOrder.Append("P|1\r\n");

                    // MacNo, not LabNo, is the specimen id in the order record.
                    sbOrder.Append("O|1|" + MacNo + "||^^^1.000000+");
                    sbOrder.Append(query.ToString());
                    sbOrder.Append("|R||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||||N||||4||||||||||O\r\n");

                    sbOrder.Append("L|1|N\r\n");

                    // msg can be changed by the serial event thread while the queries run, so it
                    // is tested again before ENQ is written.
                    if (msg == "")
                    {
                        sendData = sbOrder.ToString();
                        DataLog log = new DataLog { strPrefix = "1234" };
                        log.GeneralLog("[ENQ]");
                        byte[] buff = Util.HexStringToByteArray("05");
                        port.Write(buff, 0, buff.Length);
                        // port_DataReceived answers the next ACK with frame 1 only when isTransfer
                        // is true and startIndex is 0.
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

    #endregion

    #region "Compute Check Sum"
    /// <summary>
    /// Adds the character codes, restarting at STX and stopping after ETX or ETB, then adds 3 and
    /// returns the sum modulo 256 as two uppercase hex digits. Frames passed in hold the number and
    /// record but no ETX, and 3 is ETX's value. Example: "4L|1|N\r" gives 52+76+124+49+124+78+13 =
    /// 516, plus 3 is 519, mod 256 is 7, padded to "07".
    /// </summary>
    public string computeCheckSum(string frame)
    {
        string result = "00";
        int csum = 0;
        bool flgETX = false;
        for (int i = 0; i < frame.Length; i++)
        {
            int ascii_value = Convert.ToInt32(frame[i]);

            switch (ascii_value)
            {
                case STX:
                    csum = 0;
                    break;
                case ETX:
                    csum += ascii_value;
                    flgETX = true;
                    break;
                default:
                    if (ascii_value == ETB)
                    {
                        csum += ascii_value;
                        flgETX = true;
                    }
                    else
                    {
                        csum = csum + ascii_value;
                    }
                    break;
            }
            if (flgETX)
            {
                break;
            }

        }


        csum = csum + 3;
        if (csum > 0)
        {
            result = Convert.ToString((csum % 256), 16).ToUpper();
        }
        return result.Length == 1 ? "0" + result : result;
    }
    #endregion

    /// <summary>
    /// Writes one ACK byte; used for ENQ and for each complete incoming frame.
    /// </summary>
    private void SendACK()
    {
        Byte[] buff = Util.HexStringToByteArray("06");
        port.Write(buff, 0, buff.Length);
    }

    #region "Global Variable Definition"
    /// <summary>
    /// Rows of the sample being sent; set by batchRequest and read by port_DataReceived when
    /// marking rows sent.
    /// </summary>
    DataTable dt = new DataTable();
    #region Member Variable

    private int _testCount = 0;
    /// <summary>
    /// Lab number of the sample being sent; used in the sent-flag update.
    /// </summary>
    private String LabNo = "";

    #endregion

    #region Global Variable Definition

    /// <summary>
    /// Replaced in load by the port opened through GlobalData.
    /// </summary>
    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    /// <summary>
    /// Hex text received so far, bytes separated by spaces; batchRequest only starts an order while
    /// it is empty.
    /// </summary>
    string msg = "";
    string Machine = "";
    
    /// <summary>
    /// Order records for the current transfer, each ending in CR LF.
    /// </summary>
    string sendData = "";
    /// <summary>
    /// True from ENQ until EOT is sent, either after the last frame or on NAK.
    /// </summary>
    bool isTransfer = false;
    private int _starIndex = 0;
    /// <summary>
    /// Index in the split sendData of the next record to send.
    /// </summary>
    private int startIndex = 0;
    /// <summary>
    /// startIndex as seen at the previous timer tick; starts at -1, which no startIndex equals.
    /// </summary>
    private int _tickIndex = -1;
    String Pos = "";
    String RacNo = ""; String sequenceNo = "";
    int preFix = 1;

    string L = "";

    DataTable dtGet = new DataTable();
    DataTable dtPending = new DataTable();

    /// <summary>
    /// Runs batchRequest off the timer thread; IsBusy keeps runs from overlapping.
    /// </summary>
    BackgroundWorker bwWork = new BackgroundWorker();

    public static byte[] ACK_BUFF = { ACK };
    public static byte[] ENQ_BUFF = { ENQ };
    public static byte[] NAK_BUFF = { NAK };
    public static byte[] EOT_BUFF = { EOT };
    #endregion

    #endregion

}
