/*
 * Drives a serial link with an analyzer that exchanges short frames led by SOH (0x01) and ended by
 * CR, and answers each recognised frame with a reply built using Util.computeCheckSum_ECI. A timer
 * calls BatchRequest, which takes the pending tests of one lab number from the database, compiles
 * them into a four-line order in sbOrder and sends an opening frame. port_DataReceived answers
 * incoming frames by type letter. Result data ("D") is gathered in mdata and passed to Insert when
 * a ']' arrives, and each "Y" reply sends the next order line. After the last line, the sent tests
 * are marked in mac_batch_list. The timer and receive handlers share msg, isTransfer, _index, dt
 * and LabNo.
 */
using DataServer;
using DataServer.Classes;
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.IO.Ports;
using System.Text;
using System.Threading;

public class Vitros250_evmeria
{
    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    string msg = "";
    string Machine = "";
    /// <summary>
    /// Result text from consecutive "D" frames, collected until one contains ']'.
    /// </summary>
    string mdata = "";
    bool isTransfer = false;
    /// <summary>
    /// Order lines separated by CR; the last line has no CR, so it splits into four lines.
    /// </summary>
    StringBuilder sbOrder = new StringBuilder();
    System.ComponentModel.BackgroundWorker bwWork = new System.ComponentModel.BackgroundWorker();
    /// <summary>
    /// Index of the next sbOrder line to send on a "Y" reply.
    /// </summary>
    int _index = 0;
    /// <summary>
    /// The _index value seen at the last timer tick, which lets BatchRequest tell a moving transfer
    /// from a stalled one.
    /// </summary>
    int _tickIndex = -1;
    /// <summary>
    /// LabNo is padded to 15 characters. dt holds the batch rows being sent and is read again when
    /// they are marked sent.
    /// </summary>
    string LabNo = ""; DataTable dt = new DataTable();
    public void load()
    {
        // Reads configuration, opens the shared port with DTR on and subscribes the receive
        // handler. It then starts a timer that repeats BatchRequest every SyncInterval
        // milliseconds.
        Machine = Util.getApp("Machine");
        BatchRequest();//Sending orders 
        GlobalData.DtrEnable = true;//ON DTR according to digital port.
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        System.Timers.Timer tm = new System.Timers.Timer();
        tm.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        tm.Elapsed += new System.Timers.ElapsedEventHandler(time_Elapsed);
        tm.Enabled = true;
        tm.Start();

        bwWork.DoWork += new System.ComponentModel.DoWorkEventHandler(bwWork_DoWork);
    }

    void bwWork_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
    {
        BatchRequest();
    }

    void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        BatchRequest();
    }
    /// <summary>
    /// Funtion for reading Tests for machines
    /// </summary>
    public void BatchRequest()
    {
        if (port.IsOpen)
        {
            // A transfer that moved on since the last tick is left to finish; one that did not is
            // started again from its first line.
            if (isTransfer && _index != _tickIndex)
                _tickIndex = _index;
            else if (msg == "")
            {
                // Clearing LabNo and reloading dt discards the previous batch; this runs only
                // while no incoming frame is partly buffered in msg.
                LabNo = "";
                StringBuilder sb = new StringBuilder();
                // Picks any one lab number with pending work for this machine, then loads all of
                // its pending rows.
                sb.Append(" SELECT Labno,macNo FROM Mac_Pending_Batch WHERE machine_ID=(select machineid from mac_machinemaster where machineName='" + Util.getApp("Machine") + "') LIMIT 1 ");
                dt = Util_local.getDT(sb.ToString());


                sb = new StringBuilder();
                if (dt.Rows.Count > 0)
                {
                    sb.Append("  SELECT * FROM Mac_Pending_Batch WHERE machine_id=(select machineid from mac_machinemaster where machineName='" + Util.getApp("Machine") + "')   ");
                    sb.Append("  and labno='" + MySqlHelper.EscapeString(dt.Rows[0]["LabNo"].ToString()) + "'  ");
                    dt = Util_local.getDT(sb.ToString());
                }
                if (dt.Rows.Count > 0)
                {
                    string sampleNo = dt.Rows[0]["MacNo"].ToString();
                    LabNo = dt.Rows[0]["LabNo"].ToString().PadLeft(15, ' ');
                    StringBuilder sbTest = new StringBuilder();
                    sb = new StringBuilder();
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // Each assay number becomes one character with that code, so the test list
                        // is a string with one character per test.
                        sb.Append((char)Util.GetInt(dt.Rows[i]["assayno"]));
                    }
                    string strTest = sb.ToString();
                    if (strTest.Contains("#"))
                    {
                        // '#' is doubled, and Insert turns "##" back into "#" in received data.
                        strTest = strTest.Replace("#", "##");
                    }
                    if (msg == "")
                    {
                        // Order body: a quote, D, the 15-character lab number, "10 1.000", the
                        // test characters and ']'. With two tests it is 28 characters long.
                        string order = "\"D" + LabNo + "10 1.000" + strTest + "]";
                        // A length character leads the body: 28 + 33 = 61, which is '='.
                        order = ((char)(order.Length + 33)).ToString() + order;
                        order = order + Util.computeCheckSum_ECI(order);

                        this.sbOrder = new StringBuilder();
                        // The four lines are sent in this order, one per "Y" reply; the SOH,
                        // checksum and CR wrapper is added as each goes out.
                        this.sbOrder.Append("+!FS0000000\r");
                        this.sbOrder.Append(order + "\r");
                        this.sbOrder.Append("##Z\r");
                        this.sbOrder.Append("#$B");

                        new DataLog() { strPrefix = "compileorders" }.GeneralLog(this.sbOrder.ToString());
                        isTransfer = true;
                        _index = 0;
                        port.Write("\x01" + ", S~R @-#N1 " + Util.computeCheckSum_ECI(", S~R @-#N1 ") + "\r");
                    }

                }
            }
        }
    }

    /// <summary>
    /// Receiver function
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {

        try
        {
            if (port.IsOpen)
            {
                // The pause lets the rest of a frame arrive so one read usually holds it whole;
                // msg still accumulates across reads.
                Thread.Sleep(100);

                int bytes = port.BytesToRead;
                byte[] buffer = new byte[bytes];
                port.Read(buffer, 0, bytes);

                string result = Util.ByteArrayToHexString(buffer).Trim();
                // A bare ACK is ignored and kept out of msg.
                if (result != "06")
                {
                    Util.Make_Log(Util.HexString2Ascii(result));
                    GlobalData.DisplayData(Util.HexString2Ascii(result));

                    msg = msg.Trim() + " " + result.Trim();
                    msg = msg.Trim();
                    // Data not starting with SOH is dropped, so the buffer resyncs on the next
                    // frame start.
                    if (!msg.StartsWith("01"))
                    {
                        msg = "";
                    }
                    string strSendData = "";
                    if (msg.StartsWith("01") && msg.EndsWith("0D"))
                    {
                        new DataLog() { strPrefix = "machinehexdata" }.GeneralLog(msg.ToString());
                        // From here msg is text: index 2 is the frame's sequence character, echoed
                        // back in replies, and index 3 is its type letter.
                        msg = Util.HexString2Ascii(msg);
                        switch (msg.Substring(3, 1))
                        {
                            case "S":
                                strSendData = "," + msg.Substring(2, 1) + "Y~R @-#N1 ";
                                break;
                            case "F":
                                strSendData = "#" + msg.Substring(2, 1) + "Y";
                                break;
                            case "D":
                                strSendData = "#" + msg.Substring(2, 1) + "Y";
                                // Drops the four leading characters, and the last two characters
                                // before appending, leaving only the data.
                                msg = msg.Substring(4);
                                mdata = mdata + msg.Substring(0, msg.Length - 2);
                                // ']' ends the result set: Insert receives everything gathered,
                                // and mdata is reset for the next sample.
                                if (msg.Contains("]"))
                                {
                                    new DataLog() { strPrefix = "Result" }.GeneralLog(mdata);
                                    Insert(mdata);
                                    mdata = "";
                                }
                                break;
                            case "Z":
                                strSendData = "#" + msg.Substring(2, 1) + "Y";
                                break;
                            case "B":
                                strSendData = "#" + msg.Substring(2, 1) + "Y";
                                break;
                            case "Y":
                                // Each "Y" while transferring sends the next sbOrder line and
                                // advances _index.
                                if (this.isTransfer)
                                {
                                    strSendData = this.sbOrder.ToString().Split(new char[] { '\x000d' })[this._index];
                                    this._index++;
                                }
                                // After the last of the four lines, every row in dt is marked sent
                                // for this lab number and the transfer ends.
                                if (this._index >= this.sbOrder.ToString().Split(new char[] { '\x000d' }).Length)
                                {
                                    for (int ii = 0; ii < dt.Rows.Count; ii++)
                                    {
                                        string query = "update mac_batch_list set isSent=1,dtSent=now() where labno='" + MySqlHelper.EscapeString(LabNo.Trim()) + "' and labObservation_ID='" + MySqlHelper.EscapeString(dt.Rows[ii]["labObservation_ID"].ToString()) + "' and Machine_ID=(select machineid from mac_machinemaster where machineName='" + Machine + "')";
                                        Util_local.exeQuery(query);
                                    }
                                    isTransfer = false;
                                    this._index = 0;
                                }
                                break;
                        }
                        // When the one-letter types set no reply, the two-letter code is tried.
                        if (strSendData == "")
                        {
                            switch (msg.Substring(3, 2))
                            {
                                case "SR":
                                    strSendData = "+!FS0000000";
                                    break;
                                case "BB":
                                    strSendData = "#" + msg.Substring(2, 1) + "Y";
                                    break;
                            }
                        }
                        // msg is emptied before replying so the next frame starts a new buffer.
                        msg = "";
                        if (strSendData != "")
                        {
                            // Reply frame: SOH, the reply text, its checksum and CR.
                            string strsend1 = "\x01" + strSendData + Util.computeCheckSum_ECI(strSendData) + "\r";
                            GlobalData.DisplayDataReading(strsend1);
                            Util.Make_Log(strsend1);
                            port.Write(strsend1);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are logged, and the frame that caused them is not answered.
            DataLog dlLog = new DataLog() { strPrefix = "Exception1" };
            dlLog.GeneralLog(ex.Message);
            dlLog.GeneralLog(ex.GetBaseException().Message);
        }
    }


    /// <summary>
    /// Save result and also convert raw data to string
    /// </summary>
    /// <param name="Data"></param>
    public void Insert(string Data)
    {
        // Undoes the '#' doubling before any positions are counted.
        Data = Data.Replace("##", "#");
        try
        {
            // The lab number is the 22 characters from offset 16, and results start at offset 49.
            string LabNo = Data.Substring(16, 22).Trim();
            Data = Data.Substring(49);

            DataLog dlLog = new DataLog() { strPrefix = "HL" };
            dlLog.GeneralLog(LabNo);
            dlLog.GeneralLog(Data);
            // Results are separated by '}'; each is one test character followed by a 9-character
            // reading. Pieces shorter than 10 characters are skipped.
            string[] _totalresult = Data.Split(new char[] { '}' });
            Mac_Observation mysql = new Mac_Observation();
            for (int k = 0; k <= (_totalresult.Length - 1); k++)
            {
                if (string.IsNullOrEmpty(_totalresult[k]) || _totalresult[k].Length < 10) { continue; }
                string Param = _totalresult[k].Substring(0, 1);
                string Reading = _totalresult[k].Substring(1, 9).Trim();

                // The test character becomes its code as text, the reverse of BatchRequest: '='
                // gives "61".
                int intValue = char.Parse(Param);
                Param = intValue.ToString();
                // A reading like ".5" becomes "0.5", and "12." becomes "12.0".
                if (Reading.StartsWith("."))
                {
                    Reading = "0" + Reading;
                }
                else if (Reading.EndsWith("."))
                {
                    Reading = Reading + "0";
                }
                mysql.LabNo = LabNo;
                mysql.Machine = Machine;
                mysql.Param = Machine + "_" + Param;
                mysql.Suffix = "";
                mysql.Reading = Reading;

                // Each result is stamped with the current time.
                mysql.dtentry = DateTime.Now.ToString("yyyyMMddHHmmss");
                mysql.AddRecord();
            }

            if (mysql.dtRecord.Rows.Count > 0)
            {
                mysql.Insert();
                mysql.dtRecord.Clear();
            }
        }
        catch (Exception ex)
        {
            DataLog dlLog = new DataLog() { strPrefix = "Exception" };
            dlLog.GeneralLog(ex.Message);
            dlLog.GeneralLog(ex.GetBaseException().Message);
        }

    }

    private void SendACK()
    {
        // Writes one ACK byte to the port.
        byte[] buff = Util.HexStringToByteArray("06");
        port.Write(buff, 0, buff.Length);
    }

}
