/*
 * Drives a serial-connected analyzer in both directions using ENQ/ACK/EOT framed records. A timer
 * started by load runs batchRequest on a background worker. batchRequest reads one pending lab
 * number from mac_batch_list, builds header, patient, order and terminator records into sendData
 * and sends ENQ. port_DataReceived then answers each lone ACK with the next numbered, checksummed
 * frame and ends with EOT. Incoming data is acknowledged, buffered as hex from ENQ to EOT, decoded
 * and passed to Insert, which stores readings or, for a query record, calls sendMachineParam to
 * send orders the same way. The fields msg, sendData, isTransfer, startIndex, preFix and dt carry
 * this state between the timer thread and serial events.
 */
using DataServer;
using System;
using System.Web;
using System.Text;
using System.Data;
using System.Data.SqlClient;

using System.IO.Ports;
using System.Data.OleDb;

using System.Xml.XPath;
using System.Xml.Xsl;


using System.Windows.Forms;

using System.Threading;

using System.IO.Ports;
using System.Timers;
using System.ComponentModel;




/// <summary>
/// Summary description for Advia_CenturaCP_tellevik
/// </summary>
/// 

public class Advia_CenturaCP_tellevik
{

    /// <summary>
    /// Replaced in load by GlobalData.comPort; every read and write goes through that shared port.
    /// </summary>
    SerialPort port = new SerialPort();
    BackgroundWorker bwWork = new BackgroundWorker();
    public string RacNo;
    public string Pos;
    /// <summary>
    /// Received bytes as space-separated hex, kept only while they begin with ENQ (05).
    /// </summary>
    string msg = "";
    /// <summary>
    /// Rows of the batch being sent; after EOT its first LabNo is marked sent, then it is reset.
    /// </summary>
    DataTable dt = new DataTable();
    String Machine = "";
    /// <summary>
    /// Frame number written after STX: runs 1 to 7, then 0, and restarts at 1 after each transfer.
    /// </summary>
    Int32 preFix = 1;
    /// <summary>
    /// Outgoing records joined by CRLF; split on LF when sending, one frame per line.
    /// </summary>
    string sendData = "";
    /// <summary>
    /// True from ENQ until EOT; while set, a lone ACK advances to the next frame.
    /// </summary>
    bool isTransfer = false;
    /// <summary>
    /// Index into the sendData lines of the next frame; nonzero means a transfer is under way.
    /// </summary>
    int startIndex = 0;
    int _testCount = 0;
    string _RequestCode = "";
    #region Connection

    /// <summary>
    /// Must run before any transfer: it hooks the serial handler, reads the Machine setting used in
    /// queries and records, and starts the timer, whose interval is SyncInterval in milliseconds.
    /// </summary>
    public void load()
    {
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        Machine = Util.getApp("Machine");

        System.Timers.Timer timer = new System.Timers.Timer();
        timer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        timer.Elapsed += new ElapsedEventHandler(time_Elapsed);
        timer.Enabled = true;
        timer.Start();
        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);

    }
    /// <summary>
    /// Runs batchRequest off the timer thread; the IsBusy check in time_Elapsed allows only one run
    /// at a time.
    /// </summary>
    private void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
        batchRequest();
    }
    void time_Elapsed(object sender, ElapsedEventArgs e)
    {
        // No order is started while the frames of another are going out (startIndex counts them).
        if (!bwWork.IsBusy && startIndex == 0)
            bwWork.RunWorkerAsync();
    }





    /// <summary>
    /// Each event reads whatever bytes are waiting, logs them as hex and appends them to msg. A
    /// read that is exactly ACK during a transfer sends the next frame; any other read is
    /// acknowledged and may complete an incoming message.
    /// </summary>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int bytes = port.BytesToRead;
            byte[] comBuffer = new byte[bytes];
            port.Read(comBuffer, 0, bytes);
            string hex = Util.ByteArrayToHexString(comBuffer).Trim();
            GlobalData.DisplayData(hex);

            DataLog objLog = new DataLog();
            objLog.GeneralLog(hex);


            msg = msg.Trim() + " " + hex.Trim();
            msg = msg.Trim();
            // Only a read of exactly one ACK byte counts; an ACK arriving in the same read as
            // other bytes goes to the else branch.
            if (isTransfer && hex == "06")
            {
                DataLog objLog1 = new DataLog();
                objLog1.strPrefix = "1234";


                // Splitting on LF leaves each CR at the end of its line, so it lands just before
                // ETX, and leaves an empty last element after the final CRLF.
                string[] lines = sendData.Split('\n');
                string data;

                byte[] buffer;

                // Reaching that empty element means every record went out. Example: H, P, two O
                // and L give six elements, so frames go at indexes 0 to 4 and EOT at 5.
                if (startIndex == lines.Length - 1)
                {

                    if (hex.Contains(("06")))
                    {
                    }

                    msg = "";
                    if (dt.Rows.Count > 0)
                    {
                        // Marks every pending row for the lab number batchRequest picked, suffix
                        // included.
                        string q = " update mac_batch_list set isSent=1,dtSent=now() where labno= '" + dt.Rows[0]["LabNo"] + "'";
                        Util_local.exeQuery(q);
                    }
                    // EOT ends the transfer; the reset below lets the timer start the next batch.
                    data = Convert.ToChar(4).ToString();
                    isTransfer = false;
                    startIndex = 0;
                    preFix = 1;
                    dt = new DataTable();
                }
                else
                {

                    if (hex.Contains(("06")))
                    {
                    }
                    msg = "";
                    data = preFix.ToString() + lines[startIndex];
                    // Frame is STX, frame number, record with its CR, ETX, two hex checksum
                    // digits, CRLF; the checksum covers number and record, and mycomputeCheckSum
                    // adds the ETX.
                    data = Convert.ToChar(2).ToString() + preFix.ToString() + lines[startIndex] + Convert.ToChar(3).ToString() + mycomputeCheckSum(preFix.ToString() + lines[startIndex]) + "\r\n";
                    startIndex++;
                    preFix++;
                    if (preFix > 7)
                    {
                        preFix = 0;
                    }

                }
                objLog1.GeneralLog(data);

                GlobalData.DisplayDataReading(data);

                buffer = System.Text.Encoding.ASCII.GetBytes(data);
                port.Write(buffer, 0, buffer.Length);
            }
            else
            {
                // Every read other than a transfer ACK is acknowledged, which covers the ENQ, each
                // frame and the EOT of an incoming message.
                SendACK();

                // Drops any buffer not begun by ENQ, so bytes between messages do not pile up.
                if (!msg.StartsWith("05"))
                {
                	msg = "";
                }

                // The hex pairs are space separated, so these match whole bytes; decoding waits
                // until both ENQ and EOT have arrived.
                if (msg.Contains("05") && msg.Contains("04"))
                {
                    GlobalData.DisplayDataReading(Util.HexString2Ascii(msg));
                    string data = msg;
                    string QueryData = Util.HexString2Ascii(data);

                    // Puts each ENQ-to-EOT run on its own line and strips STX bytes before spaces
                    // go; ETX, checksums and frame numbers stay in the text.
                    msg = msg.Replace("05", "\r\n05");
                    msg = msg.Replace("04", "04\r\n");
                    msg = msg.Replace("02", "");
                    msg = msg.Replace(" ", "");

                    string[] Inmsg = msg.Split('\n');

                    for (int y = 0; y < Inmsg.Length; y++)
                    {
                        string data1 = "";
                        if (Inmsg[y].StartsWith("05"))
                        {
                            // Walks the hex two characters at a time after the ENQ and stops at
                            // EOT. Example: "0541424304" gives pairs 41, 42, 43, then 04 stops,
                            // decoding to "ABC".
                            for (int x = 2; x <= Inmsg[y].Length - 2; x = x + 2)
                            {
                                if (Inmsg[y].Substring(x, 2) == "04")
                                {
                                    x = Inmsg[y].Length;

                                }
                                else
                                {
                                    data1 += Inmsg[y].Substring(x, 2);
                                }


                            }
                            data1 = Util.HexString2Ascii(data1);
                            Insert(data1);
                       }
                        // Cleared on each pass, so anything after the last EOT is discarded.
                        msg = "";
                    }
                }
                
            }
        }
    }


    #endregion
    /// <summary>
    /// Parses one decoded message line by line; each line still starts with its frame number digit,
    /// which Substring(1) skips. Readings build up in objMac and are saved together at the end.
    /// </summary>
    public void Insert(string Data)
    {

        string _LabNo = "";
        Mac_Observation objMac = new Mac_Observation();

        string[] Data1 = Data.Split('\n');
        _RequestCode = "";

        for (int i = 0; i < Data1.Length; i++)
        {
            try
            {
                // Empty lines or lines missing a field throw here or below and are skipped by the
                // empty catch.
                if (Data1[i].Substring(1).StartsWith("Q|"))
                {
                    // Third field, second component: "Q|1|^ABC" yields "ABC".
                    _RequestCode = Data1[i].Split('|')[2].Split('^')[1].Trim();
                }
                else if (Data1[i].Substring(1).StartsWith("O|"))
                {
                    // The order record's third field is the lab number used by the result records
                    // after it.
                    _LabNo = Data1[i].Split('|')[2].Trim();
                }
                else if (Data1[i].Substring(1).StartsWith("R|") && Data1[i].Contains("DOSE"))
                {
                    if (_LabNo != "")
                    {
                        string LabNo = _LabNo;
                        string Suffix = "";
                        // A lab number like "123-2" is stored as LabNo 123 with Suffix 2.
                        if (_LabNo.Split('-').Length > 1)
                        {
                            LabNo = _LabNo.Split('-')[0];
                            Suffix = _LabNo.Split('-')[1];
                        }

                        // Fourth component of the third field; "//not" is removed before "//" so
                        // its letters are not left behind.
                        string TestCode = Data1[i].Split('|')[2].Split('^')[3].Trim();
                        TestCode = TestCode.Replace("//not", "");
                        TestCode = TestCode.Replace("//", "");
                        TestCode = TestCode.Replace("/", "");
                        string Reading = Data1[i].Split('|')[3];
                        Reading = Reading.Replace("//not", "");

                        if (TestCode != "")
                        {
                            objMac.LabNo = LabNo;
                            objMac.Param = Machine + "_" + TestCode;
                            objMac.Machine = Machine;
                            objMac.Reading = Reading;
                            objMac.Suffix = Suffix;
                            objMac.AddRecord();
                        }
                    }
                }

                // Checked after each line, so the first query found sends the order reply and ends
                // parsing; later lines of that message are not read.
                if (_RequestCode != "")
                {
                    sendMachineParam(_RequestCode);
                    break;
                }
            }
            catch (Exception)
            {
            }
        }

        // Readings gathered before a query line are still saved when the loop breaks.
        if (objMac.dtRecord.Rows.Count > 0)
        {
            objMac.Insert();
        }

    }

    /// <summary>
    /// Picks one pending lab number for this machine and starts sending its orders. Returns without
    /// sending when none is pending; errors are displayed, not thrown.
    /// </summary>
    public void batchRequest()
    {

        // Get all the Pending Tests
        try
        {
            StringBuilder objSQL = new StringBuilder();
            objSQL.Append(" SELECT Labno,macNo FROM mac_batch_list WHERE issent=0 and machine_ID='" + Util.getApp("Machine") + "' LIMIT 1 ");
            // Kept in the field dt, which port_DataReceived uses after EOT to mark the lab number
            // sent.
            dt = Util_local.getDT(objSQL.ToString());

            objSQL = new StringBuilder();
            if (dt.Rows.Count == 0)
                return;

            string Suffix = "";

            _RequestCode = dt.Rows[0]["LabNo"].ToString();
            string _RequestCode1 = _RequestCode;
            // Patient and order records carry the number without suffix, while the row lookup
            // below uses it with suffix.
            if (_RequestCode1.Split('-').Length > 1)
            {
                _RequestCode = _RequestCode1.Split('-')[0];
                Suffix = _RequestCode1.Split('-')[1];
            }

            objSQL = new StringBuilder();
            objSQL.Append(" select * from mac_batch_list where labno='" + _RequestCode1.Trim() + "' and issent=0 and machine_ID='" + Util.getApp("Machine") + "'");
            DataTable dtbatch = Util_local.getDT(objSQL.ToString());
            if (dtbatch.Rows.Count > 0)
            {
                StringBuilder sbOrder = new StringBuilder();
                objSQL = new StringBuilder();

                // One order record per pending row, numbered from 1, each naming that row's
                // AssayNo.
                for (int j = 0; j < dtbatch.Rows.Count; j++)
                {
                    if (!(dtbatch.Rows.Count - 1 == j))
                    {
                        objSQL.Append("O|" + (j + 1) + "|" + _RequestCode + "||^^^" + dtbatch.Rows[j]["AssayNo"] + "^^|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||||A|Hep|lipemic||serum||||||||||Q\r\n");
                    }
                    else
                    {
                        objSQL.Append("O|" + (j + 1) + "|" + _RequestCode + "||^^^" + dtbatch.Rows[j]["AssayNo"] + "^^|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||||A|Hep|lipemic||serum||||||||||Q\r\n");
                    }
                }

                // Header, patient, orders, terminator, each ending in CRLF, which the frame sender
                // splits on.
                sbOrder.Append("H|\\^&||||||||||P|1\r\n");
                sbOrder.Append("P|1|" + _RequestCode + "|" + _RequestCode + "||||18000101||||||||||||||||||\r\n");
                sbOrder.Append(objSQL.ToString());
                objSQL = new StringBuilder();
                sbOrder.Append("L|1|N\r\n");

                sendData = sbOrder.ToString();

                DataLog objlog1 = new DataLog();
                objlog1.strPrefix = "1234";
                objlog1.GeneralLog("[ENQ]");

                // ENQ requests the line; frames go out only as the analyzer's ACKs reach
                // port_DataReceived.
                byte[] buffer = Util.HexStringToByteArray("05");
                port.Write(buffer, 0, buffer.Length);
                isTransfer = true;
            }
            else
            {
                _testCount = 0;
            }
        }
        catch (Exception ex)
        {
            GlobalData.DisplayDataReading("BatchOrderException: " + ex.Message);
        }
    }

    /// <summary>
    /// Answers a query with orders for the assays the database maps to this lab number, suffix and
    /// machine, then starts the same ENQ transfer as batchRequest. The local dt hides the field, so
    /// the update after EOT uses whatever the field dt holds, not these rows.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        string Suffix = "";


        _RequestCode = RequestCode;
        if (RequestCode.Split('-').Length > 1)
        {
            _RequestCode = RequestCode.Split('-')[0];
            Suffix = RequestCode.Split('-')[1];
        }

        StringBuilder msg1 = new StringBuilder();
        msg1.Append("SELECT distinct(mmp.AssayNo)AssayNo FROM mac_data md   ");
        msg1.Append(" INNER JOIN mac_param_master mpm ON md.LabObservation_ID=mpm.LabObservation_id  ");
        msg1.Append(" INNER JOIN mac_machineparam mmp ON mpm.Machine_ParamID=mmp.Machine_ParamID  ");
        msg1.Append(" INNER JOIN mac_machinemaster mm ON mmp.MACHINEID=mm.MACHINEID ");
        msg1.Append("  AND md.LabNo='" + EscapeSql(Util.getMachine_To_LabNo(_RequestCode)) + "' AND mm.MACHINENAME='" + Machine + "' AND mmp.Suffix='" + EscapeSql(Suffix) + "' ");

        DataLog objLogO = new DataLog();
        objLogO.strPrefix = "query";
        objLogO.GeneralLog(msg1.ToString());


        DataTable dt = Util_local.getDT(msg1.ToString());


        StringBuilder sbOrder = new StringBuilder();
        msg1 = new StringBuilder();
        for (int j = 0; j < dt.Rows.Count; j++)
        {
            if (!(dt.Rows.Count - 1 == j))
            {
                // Patient and order records here repeat RequestCode as received, suffix included.
                msg1.Append("O|" + (j + 1) + "|" + RequestCode + "||^^^" + dt.Rows[j]["AssayNo"] + "^^|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||||A|Hep|lipemic||serum||||||||||Q\r\n");
            }
            else
            {
                msg1.Append("O|" + (j + 1) + "|" + RequestCode + "||^^^" + dt.Rows[j]["AssayNo"] + "^^|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||||A|Hep|lipemic||serum||||||||||Q\r\n");
            }
        }

        sbOrder.Append("H|\\^&||||||||||P|1\r\n");
        sbOrder.Append("P|1|" + RequestCode + "|" + RequestCode + "||||18000101||||||||||||||||||\r\n");
        sbOrder.Append(msg1.ToString());
        msg1 = new StringBuilder();
        sbOrder.Append("L|1|N\r\n");

        sendData = sbOrder.ToString();

        DataLog objlog1 = new DataLog();
        objlog1.strPrefix = "1234";
        objlog1.GeneralLog("[ENQ]");

        byte[] buffer = Util.HexStringToByteArray("05");
        port.Write(buffer, 0, buffer.Length);
        isTransfer = true;
    }

    /// <summary>
    /// Doubles backslashes and single quotes so the value fits inside a quoted SQL literal; null
    /// becomes empty.
    /// </summary>
    private static string EscapeSql(string value)
    {
        if (value == null)
            return "";
        return value.Replace("\\", "\\\\").Replace("'", "''");
    }

    /// <summary>
    /// Writes a single ACK byte to the port.
    /// </summary>
    private void SendACK()
    {
        byte[] buffer = Util.HexStringToByteArray("06");
        port.Write(buffer, 0, buffer.Length);
    }
    /// <summary>
    /// Sums character codes and returns the total mod 256 as two uppercase hex digits. STX restarts
    /// the sum and ETX or ETB ends it; 3 is then added for the ETX sent after the frame. Example:
    /// "1L|1|N" plus CR sums to 513, plus 3 is 516, mod 256 is 4, returned as "04".
    /// </summary>
    public string mycomputeCheckSum(string frame)
    {
        string checkSumHex = "00";
        int checkSum = 0;
        bool end = false;
        for (int z = 0; z < frame.Length; z++)
        {
            int c = Convert.ToInt32((frame.ToCharArray())[z]);
            switch (c)
            {
                case 2: checkSum = 0; break;
                case 3: checkSum += c; end = true; break;
                case 23: checkSum += c; end = true; break;
                default: checkSum += c; break;
            }
            if (end) break;
        }
        checkSum += 3;
        if (checkSum > 0)
        {
            checkSumHex = Convert.ToString(checkSum % 256, 16).ToUpper();
        }

        return (checkSumHex.Length == 1) ? "0" + checkSumHex : checkSumHex;
    }

}
