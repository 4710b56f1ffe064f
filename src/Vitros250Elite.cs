/*
 * Drives a serial device that exchanges short frames, each opened by byte 01 and closed by a
 * carriage return, sending it pending test orders and storing the results it returns.
 * BatchRequest, run from the timer, picks one lab number from Mac_Pending_Batch, builds its order
 * lines in sbOrder and opens a transfer. port_DataReceived answers every complete frame and, on
 * each Y frame during a transfer, sends the next order line. Result text from D frames gathers in
 * mdata until a ] arrives and is then parsed by Insert. msg, isTransfer, _index and dt are shared
 * between the timer and the serial handler.
 */
using DataServer;
using System;
using System.Windows.Forms;
using System.IO.Ports;
using System.Data;
using System.Timers;
using System.Text;
using MySql.Data.MySqlClient;

public class Vitros250Elite
{
    private SerialPort port = new SerialPort();
    DataTable dtRef = null;
    private string msg = string.Empty;
    private string Machine = string.Empty;
    /// <summary>
    /// Result text gathered across D frames until one of them holds ].
    /// </summary>
    private string mdata = string.Empty;
    private bool isTransfer = false;
    private StringBuilder sbOrder = new StringBuilder();
    private System.ComponentModel.BackgroundWorker bwWork = new System.ComponentModel.BackgroundWorker();
    /// <summary>
    /// The next line of sbOrder to send; _tickIndex keeps the value BatchRequest saw on its
    /// previous tick, which tells a moving transfer from a stalled one.
    /// </summary>
    private int _index = 0;
    private int _tickIndex = -1;
    string LabNo = "";

    public void load()
    {
        Machine = Util.getApp("Machine");
        BatchRequest();
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        System.Timers.Timer tmr = new System.Timers.Timer();
        tmr.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        tmr.Elapsed += new System.Timers.ElapsedEventHandler(time_Elapsed);
        tmr.Enabled = true;
        tmr.Start();
        bwWork.DoWork += new System.ComponentModel.DoWorkEventHandler(bwWork_DoWork);
    }

    private static string EscapeSql(string value)
    {
        return value == null ? "" : MySqlHelper.EscapeString(value);
    }

    private void bwWork_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
    {
        BatchRequest();
    }


    void time_Elapsed(object sender, ElapsedEventArgs e)
    {
        BatchRequest();
    }

    /// <summary>
    /// Rows of the order being sent; the Y branch of port_DataReceived reads labObservation_ID from
    /// them to mark each row sent. BatchRequest replaces this table only when it starts or restarts
    /// an order.
    /// </summary>
    System.Data.DataTable dt = new DataTable();

    public void BatchRequest()
    {
        // Nothing happens until the port is open.
        if (port.IsOpen)
        {

            // A new batch is sent only when no incoming frame is half assembled.
            // A transfer that moved on since the last tick is left to finish; one that did not is
            // started again from its first line.
            if (isTransfer && _index != _tickIndex)
                _tickIndex = _index;
            else if (msg == "")
            {

                LabNo = "";
                StringBuilder sb = new StringBuilder();
                // One lab number is picked first and then every pending row for it is loaded, so
                // one order carries all of that sample's tests.
                sb.Append(" SELECT Labno,macNo FROM Mac_Pending_Batch WHERE machine_ID=(select machineid from mac_machinemaster where machineName='" + EscapeSql(Util.getApp("Machine")) + "') LIMIT 1 ");
                dt = Util_local.getDT(sb.ToString());

                sb = new StringBuilder();

                if (dt.Rows.Count > 0)
                {
                    sb.Append("  SELECT * FROM Mac_Pending_Batch WHERE machine_id=(select machineid from mac_machinemaster where machineName='" + EscapeSql(Util.getApp("Machine")) + "')   ");

                    sb.Append("  and labno='" + EscapeSql(dt.Rows[0]["LabNo"].ToString()) + "'  ");

                    dt = Util_local.getDT(sb.ToString());
                }


                if (dt.Rows.Count > 0)
                {
                    string strBATCHId = dt.Rows[0]["MacNo"].ToString();
                    // The lab number is right-aligned in 15 characters, keeping the order text at
                    // fixed width.
                    LabNo = dt.Rows[0]["LabNo"].ToString().PadLeft(15, ' ');
                    StringBuilder sbOrders = new StringBuilder();

                    sb = new StringBuilder();
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // Each assay number is sent as the character with that code, so 65 becomes
                        // A, and Insert turns the character back into the number. A # produced
                        // this way is doubled, and Insert halves ## again.
                        sb.Append(Convert.ToChar(Util.GetInt(dt.Rows[i]["assayno"])));
                    }
                    string testArr = sb.ToString().Replace("#", "##");

                    if (msg == "")
                    {

                        string strMessage = "\"D" + LabNo + "10 1.000" + testArr + "]";
                        // The text gets a prefix character whose code is its length plus 33. With
                        // a 15-character lab number and three tests the text is 2 + 15 + 8 + 3 + 1
                        // = 29 characters, so the prefix is the character with code 62.
                        strMessage = Convert.ToChar(strMessage.Length + 33) + strMessage;

                        strMessage = strMessage + Util.computeCheckSum_ECI(strMessage);
                        // sbOrder holds four lines separated by carriage returns. The last line
                        // has none, so splitting gives exactly four pieces.
                        sbOrder = new StringBuilder();
                        sbOrder.Append("+!FS0000000" + "\r");
                        sbOrder.Append(strMessage + "\r");
                        sbOrder.Append("##Z" + "\r");
                        sbOrder.Append("#$B");
                        DataLog dlTemp=new DataLog();
                        dlTemp.strPrefix="compileorders";
                        dlTemp.GeneralLog(sbOrder.ToString());
                        isTransfer = true;
                        _index = 0;
                        // Only the opening frame is written here; the order lines go out one per Y
                        // frame in port_DataReceived.
                        port.Write(Convert.ToChar(1) +", S~R @-#N1 " + Util.computeCheckSum_ECI(", S~R @-#N1 ") + Convert.ToChar(0x0d));
                    }
                }
            }
        }
    }
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {

        try
        {
            if (port.IsOpen)
            {
                // The short wait lets more of a frame arrive before reading, so fewer frames are
                // split across events.
                System.Threading.Thread.Sleep(100);
                int bytes = port.BytesToRead;
                byte[] buffer = new byte[bytes];
                port.Read(buffer, 0, bytes);
                string rdata = Util.ByteArrayToHexString(buffer).Trim();

                // A chunk that is only byte 06 is ignored.
                if (rdata != "06")
                {
                    Util.Make_Log(Util.HexString2Ascii(rdata));
                    GlobalData.DisplayData(Util.HexString2Ascii(rdata));
                    msg = msg.Trim() + " " + rdata.Trim();
                    msg = msg.Trim();

                    // Collected text must start with 01; otherwise it is dropped.
                    if (!msg.StartsWith("01"))
                    {
                        msg = "";
                    }

                    string strMEssage = "";

                    if (msg.StartsWith("01") && msg.EndsWith("0D"))
                    {
                        DataLog dlTemp = new DataLog();
                        dlTemp.strPrefix = "machinehexdata";
                        dlTemp.GeneralLog(msg.ToString());

                        msg = Util.HexString2Ascii(msg);
                        // In the character text, index 3 selects the frame type and the character
                        // at index 2 is echoed in the reply. A frame with 7 at index 2 and D at
                        // index 3 is answered with "#7Y".
                        switch (msg.Substring(3, 1))
                        {
                            case "S":

                                strMEssage = "," + msg.Substring(2, 1) + "Y~R @-#N1 ";
                                break;

                            case "F":
                                strMEssage = "#" + msg.Substring(2, 1) + "Y";
                                break;

                            case "D":
                                strMEssage = "#" + msg.Substring(2, 1) + "Y";
                                // A D frame loses its first four and last two characters, and the
                                // rest is added to mdata; the frame containing ] completes the
                                // result.
                                msg = msg.Substring(4);
                                mdata = mdata + msg.Substring(0, msg.Length - 2);
                                if (msg.Contains("]"))
                                {
                                    DataLog dl = new DataLog();
                                    dl.strPrefix = "Result";
                                    dl.GeneralLog(mdata);
                                    Insert(mdata);
                                    mdata = "";
                                }
                                break;

                            case "Z":
                                strMEssage = "#" + msg.Substring(2, 1) + "Y";
                                break;

                            case "B":
                                strMEssage = "#" + msg.Substring(2, 1) + "Y";
                                break;

                            case "Y":
                                if (isTransfer)
                                {
                                    strMEssage = sbOrder.ToString().Split(Convert.ToChar(0x0d))[_index];
                                    _index++;
                                }
                                if (_index >= sbOrder.ToString().Split(Convert.ToChar(0x0d)).Length)
                                {
                                    for (int j = 0; j < dt.Rows.Count; j++)
                                    {
                                        // The lab number is compared after trimming its
                                        // 15-character padding.
                                        string sql = "update mac_batch_list set isSent=1,dtSent=now() where labno='" + EscapeSql(LabNo.Trim()) + "' and labObservation_ID='" + EscapeSql(dt.Rows[j]["labObservation_ID"].ToString()) + "' and Machine_ID=(select machineid from mac_machinemaster where machineName='" + EscapeSql(Machine) + "')";
                                        Util_local.exeQuery(sql);
                                    }
                                    isTransfer = false;
                                    _index = 0;
                                }
                                break;
                        }

                        if (strMEssage == "")
                        {
                            switch (msg.Substring(3, 2))
                            {
                                case "BB":
                                    strMEssage = "#" + msg.Substring(2, 1) + "Y";
                                    break;

                                case "SR":
                                    strMEssage = "+!FS0000000";
                                    break;
                            }
                        }
                        msg = "";
                        if (strMEssage != "")
                        {
                            // Every reply is framed as character 1, the text, the checksum
                            // Util.computeCheckSum_ECI gives for that text, and a carriage return.
                            string strMsg = Convert.ToChar(1) + strMEssage + Util.computeCheckSum_ECI(strMEssage) + Convert.ToChar(0x0d);
                            GlobalData.DisplayDataReading(strMsg);
                            Util.Make_Log(strMsg);
                            port.Write(strMsg);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            DataLog dlException = new DataLog();
            dlException.strPrefix = "Exception1";
            dlException.GeneralLog(ex.Message);
            dlException.GeneralLog(ex.GetBaseException().Message);
        }
    }

    public void Insert(string Data)
    {
        // Undoes the doubling of #, so the fixed offsets below line up with the device's text.
        Data = Data.Replace("##", "#");
        try
        {
            // The barcode is read from a fixed 22-character field at offset 16, and results start
            // at offset 49. Text shorter than 49 characters throws and is logged.
            string strBarcodeNo = Data.Substring(16, 22).Trim();
            Data = Data.Substring(49);
            DataLog dlHelp=new DataLog();
            dlHelp.strPrefix="HL";
            dlHelp.GeneralLog(strBarcodeNo);
            dlHelp.GeneralLog(Data);
            // Results are separated by }; a piece shorter than 12 characters is skipped, since its
            // flag is read at index 11.
            string[] strInLines = Data.Split('}');
            Mac_Observation objMac = new Mac_Observation();
            for (int i = 0; i <= strInLines.Length - 1; i++)
            {
                
                if (string.IsNullOrEmpty(strInLines[i]) || strInLines[i].Length < 12)
                {
                    continue;
                }
                // Character 0 of a result is the assay, characters 1 to 9 are the reading and
                // character 11 is a flag, where 4 adds a > prefix and 5 adds a <. For example, A,
                // a nine-character reading of 12.5, any character, then 4 gives Machine_65 with
                // reading >12.5.
                string tn = strInLines[i].Substring(0, 1);
                string rs = strInLines[i].Substring(1, 9).Trim();
                string reading_flags = strInLines[i].Substring(11, 1).Trim();
                // When no flag applies this stays null, which string concatenation treats as
                // empty, so the reading is stored without a prefix.
                string readingflag=null;
                if (reading_flags == "4")                    //>
                {
                    readingflag = ">";
                }
                else if (reading_flags == "5")                //<
                {
                    readingflag = "<";
                }
                // char.Parse takes the single character and its code becomes the parameter number,
                // matching how BatchRequest encoded assay numbers.
                int converted = char.Parse(tn);    //assay no
                tn = converted.ToString();

                if (rs.StartsWith("."))                           //vitros has issues with reading =.083
                {
                    rs = "0" + rs;
                }
                else if (rs.EndsWith("."))
                {
                    // A trailing point gets a zero, so "12." becomes "12.0", just as ".083" became
                    // "0.083" above.
                    rs = rs + "0";
                }
                
                objMac.LabNo = strBarcodeNo;
                objMac.Machine = Machine;
                objMac.Param = Machine + "_" + tn;
                objMac.Suffix = "";
                objMac.Reading = readingflag + rs;
                objMac.dtentry=DateTime.Now.ToString("yyyyMMddHHmmss");
                objMac.AddRecord();
            }

            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
                objMac.dtRecord.Clear();
            }
        }

        catch (Exception ex)
        {
            DataLog dlException = new DataLog();
            dlException.strPrefix = "Exception";
            dlException.GeneralLog(ex.Message);
            dlException.GeneralLog(ex.GetBaseException().Message);
        }
    }

    private void SendACK()
    {
        byte[] buffer = Util.HexStringToByteArray("06");
        port.Write(buffer, 0, buffer.Length);
    }
}
