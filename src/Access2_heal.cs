/*
 * Exchanges data with an instrument over a serial port using the ENQ, STX, ETX, EOT and ACK
 * control bytes. port_DataReceived turns each incoming chunk into hex text, acknowledges ENQ and
 * complete frames, and collects one transmission from ENQ to EOT in MsgData. Insert then converts
 * it to ASCII, stores result records through Mac_Observation and, on a query record, calls
 * SendMachineParam. SendMachineParam builds an order message from the database, sets the shared
 * transfer state (sendData, startIndex, preFix, isTransfer) and sends ENQ. Each later ACK that
 * reaches port_DataReceived sends the next numbered, checksummed frame, and EOT after the last
 * one; load must run first to open the port and attach the handler.
 */
using DataServer;
using System;
using System.Data;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO.Ports;
using MySql.Data.MySqlClient;
using System.Text;
using System.Linq;

public class Access2_heal
{
    SerialPort port = new SerialPort();
    /// <summary>
    /// Order message built by SendMachineParam, one record per CRLF-terminated line;
    /// port_DataReceived sends it one record per ACK.
    /// </summary>
    string sendData = "";
    /// <summary>
    /// Set from SendMachineParam's ENQ until the EOT is sent; while set, a received chunk
    /// containing an ACK advances the order transfer instead of being collected.
    /// </summary>
    bool isTransfer = false;
    int Prefix = 1;
    /// <summary>
    /// Receive buffer of hex text joined across chunks until it forms a recognised unit (ENQ, a
    /// full frame, EOT); cleared once that unit moves to MsgData.
    /// </summary>
    string msg = "";
    string Machine = "";
    /// <summary>
    /// Frame number written before each outgoing record: starts at 1, counts up to 7, then wraps to
    /// 0.
    /// </summary>
    int preFix = 1;
    /// <summary>
    /// Index, into the '\n'-split sendData, of the next record to send.
    /// </summary>
    int startIndex = 0;
    public void load()
    {

        // Prefixes every stored parameter name and selects which orders SendMachineParam fetches.
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        // Reuses the port opened by GlobalData; SerialPort raises DataReceived on a secondary
        // thread for each arrival.
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        try
        {
            if (port.IsOpen)
            {
                // Reads only what is buffered at this moment, so one frame may arrive over several
                // calls; msg below stitches the pieces together.
                int bytes = port.BytesToRead;
                byte[] buffer = new byte[bytes];
                port.Read(buffer, 0, bytes);
                string DataText = Util.ByteArrayToHexString(buffer).Trim();
                dlMsgLog.GeneralLog("Acess2:".PadLeft(15, ' ') + Util.HexString2Ascii(DataText));

                GlobalData.DisplayData(DataText);
                if (isTransfer && DataText.Contains("06"))
                {
                    // sendData ends with CRLF, so splitting on '\n' leaves each record with its
                    // trailing CR plus one empty last element, and Mesg.Length - 1 is the record
                    // count. With H, P, O and L records Length is 5: ACKs 1 to 4 send startIndex 0
                    // to 3, and the fifth ACK, at startIndex 4, sends EOT.
                    string[] Mesg = sendData.Split('\n');
                    string msg1;
                    
                    if (startIndex == Mesg.Length - 1)
                    {
                        msg = "";
                        msg1 = Convert.ToChar(0x04).ToString();
                        // Ending the transfer and resetting both counters lets the next query
                        // start again at frame 1 with the header record.
                        isTransfer = false;
                        startIndex = 0; 
                        preFix = 1;
                    }
                    else
                    {
                        msg = "";
                        // Frame layout is STX, frame number, record (still ending in CR), ETX,
                        // checksum, CRLF. The checksum input covers only the frame number and the
                        // record, without STX or ETX.
                        msg1 = Convert.ToChar(0x02).ToString() + preFix + Mesg[startIndex] + Convert.ToChar(0x03).ToString() + computeCheckSum(preFix+ Mesg[startIndex]) + "\r\n";
                        startIndex++;
                        preFix++;
                        if (preFix > 7)
                        {
                            preFix = 0;
                        }
                    }
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + msg1);                   
                    GlobalData.DisplayDataReading(msg1);
                    byte[] buff = System.Text.Encoding.ASCII.GetBytes(msg1);
                    port.Write(buff, 0, buff.Length);
                }
                else
                {
                                       
                    // Chunks are joined with single spaces so the hex text stays space-separated
                    // across reads; the checks below match whole byte pairs such as "0D 0A".
                    msg = msg.Trim() + " " + DataText.Trim();
                    msg = msg.Trim();
                    // A lone ENQ opens a transmission and is acknowledged so the instrument sends
                    // its first frame.
                    if (msg == "05")
                    {
                        MsgData = MsgData + " " + msg;
                        msg = "";
                        SendACK();
                    }
                    else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
                    {
                        // A frame is taken as complete once the buffer starts with STX and ends
                        // with CR LF; a shorter piece stays in msg until the next chunk arrives.
                        MsgData = MsgData + " " + msg;
                        msg = "";
                        SendACK();
                    }
                    else if (msg.StartsWith("04 05"))
                    {
                        // MsgData then ends in 05 rather than 04, so it is not inserted yet and
                        // later frames keep being added to it.
                        MsgData = MsgData + " " + msg;
                        msg = "";
                        SendACK();
                    }
                    else if (msg.StartsWith("04"))
                    {
                        // EOT is added but not acknowledged; it completes MsgData for the check
                        // below.
                        MsgData = MsgData + " " + msg;
                        msg = "";
                    }
                    else if (msg.Contains("06"))
                    {
                        // An ACK outside a transfer discards both buffers.
                        msg = "";
                        MsgData = "";
                    }
                    MsgData = MsgData.Trim(); 
                    // After this check MsgData is either empty or starts with 05, so data arriving
                    // before an ENQ is thrown away together with msg.
                    if (!MsgData.StartsWith("05"))
                        {
                            MsgData = "";
                            msg = "";                          
                        }
                    // ENQ through EOT marks one whole transmission.
                    if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
                    {
                        GlobalData.DisplayData(Util.HexString2Ascii(MsgData));                        
                        Insert(MsgData);
                        MsgData = "";                      
                        msg = "";
                    }                  
                }
            }
        }
        catch (Exception ex) 
        {
            // Errors are logged and swallowed, so the handler keeps serving later data.
            DataLog dl = new DataLog();
            dl.strPrefix = "Exception";
            dl.GeneralLog(ex.GetBaseException().ToString());
        }
    }
    public void Insert(string Data)
    {
        // Clears the partial receive buffer.
        msg = "";
        try
        {
            // Removes the ENQ, EOT and STX byte pairs from the hex text. Each frame then starts
            // with its frame-number digit, which Substring(1) skips below.
            Data = Data.Replace("05", "").Replace("04", "").Replace("02", "");
                Data = Util.HexString2Ascii(Data.Trim());

                // Splitting on '\n' gives one frame per element; the loop bound skips the last
                // element, which follows the final LF.
                string[] strData = Data.Split('\n');
                string LabNo = "";

                Mac_Observation objLst = new Mac_Observation();

                for (int i = 0; i < strData.Length - 1; i++)
                {
                    if (strData[i].Substring(1).StartsWith("O|"))
                    {
                        // Order record: field 2 is the lab number given to the results that follow
                        // it.
                        LabNo = strData[i].Split('|')[2].Trim();
                    }
                    else if (strData[i].Substring(1).StartsWith("Q|"))
                    {
                        // Query record: component 1 of field 2 is the requested lab number. The
                        // order reply is started, and the rest of the transmission is not read.
                        LabNo = strData[i].Split('|')[2].Split('^')[1].Trim();
                        SendMachineParam(LabNo);
                        break;
                    }
                    if (strData[i].Substring(1).StartsWith("R|"))
                    {
                        string SampleDateTime = "";
                        try
                        {
                            // Field 12 holds the result time; when it is blank or the field is
                            // missing, the current time in yyyyMMddHHmmss form is used.
                            SampleDateTime = strData[i].Split('|')[12].Trim();
                            if (string.IsNullOrEmpty(SampleDateTime))
                                SampleDateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
                        }
                        catch (Exception ex)
                        {
                            GlobalData.DisplayData(ex.Message);
                            SampleDateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
                        }
                        objLst.dtentry = SampleDateTime;
                        // Component 3 of field 2 is the instrument's parameter code; for example,
                        // code 12 on machine A2 is stored as A2_12.
                        string Param = strData[i].Split('|')[2].Split('^')[3].Trim();
                        string Reading = strData[i].Split('|')[3].Trim();
                        objLst.LabNo = LabNo;
                        objLst.Machine = Machine;
                        objLst.Param = Machine + "_" + Param;
                        objLst.Suffix = "";
                        objLst.Reading = Reading;
                        // The same objLst is refilled for every result, so each result is passed
                        // to AddRecord before the next one overwrites these fields.
                        objLst.AddRecord();
                    }
                }
                // Nothing is written when the transmission held no result records.
                if (objLst.dtRecord.Rows.Count > 0)
                {
                    objLst.Insert();
                }
            }
        catch(Exception ex)
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "Exception";
            dl.GeneralLog(ex.GetBaseException().ToString());
        }
    }
    public void SendMachineParam(string RequestCode)
    {
        try
        {
            // Fetches the orders for this machine and lab number; the request code is escaped with
            // MySqlHelper before it goes into the CALL text.
            DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + MySqlHelper.EscapeString(RequestCode ?? "") + "','') ");
            StringBuilder sb = new StringBuilder();
            StringBuilder sb1 = new StringBuilder();
            string Gender = "";
            if (dt.Rows.Count != 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // Tests are joined by a backslash with none after the last, so AssayNo values
                    // 12 and 34 give ^^^12\^^^34.
                    if (!(dt.Rows.Count - 1 == i))
                    {
                        sb1.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + @"\");
                    }
                    else
                    {
                        sb1.Append("^^^" + dt.Rows[i]["AssayNo"].ToString());
                    }
                    // Patient fields are overwritten on each row, so the values from the last row
                    // are the ones sent. Gender becomes M, F or U.
                    pname = dt.Rows[i]["Pname"].ToString().Trim();
                    string pid = dt.Rows[i]["PatientID"].ToString();
                    this.Age = dt.Rows[i]["Age"].ToString().Replace("-","");
                    Gender = dt.Rows[i]["Gender"].ToString();
                    if (Gender == "Male")
                        Gender = "M";
                    else if (Gender == "Female")
                        Gender = "F";
                    else
                        Gender = "U";
                }
                string sb2 = sb1.ToString();
                // Every record ends in CRLF, which port_DataReceived relies on when it splits
                // sendData on '\n'.
                sb.Append("H|\\^&|||LIS|||||||P|1|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
                sb.Append("P|1|"+ RequestCode.Trim() + "|||"+pname+"^^^^||"+ this.Age.ToString() +"|"+Gender+"|||||"+ "\r\n");

                sb.Append("O|1|" + RequestCode + "||" + sb2 + "|R||||||A||||Serum" + "\r\n");

                sb.Append("L|1|F" + "\r\n");
            }
            else {
                // With no order rows, only the header and terminator records are sent, and the
                // request is logged under NoOrder.
                sb = new StringBuilder();
                sb.Append("H|\\^&|||LIS|||||||P|1|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
                sb.Append("L|1|F" + "\r\n");
                DataLog dlMsg = new DataLog();
                dlMsg.strPrefix = "NoOrder";
                dlMsg.GeneralLog(RequestCode + ": " + sb.ToString());
            }            
            sendData = sb.ToString();
            DataLog dl = new DataLog();
            dl.strPrefix = "Order";
            dl.GeneralLog(sendData);
            Prefix = 1;
            // Counters are reset before isTransfer is set, so the first ACK sends frame 1 carrying
            // the header record.
            preFix = 1;
            startIndex = 0;
            isTransfer = true;
            GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
            // Only ENQ is sent here; the frames follow, one per ACK, in port_DataReceived.
            byte[] buff1 = Util.HexStringToByteArray("05");
            port.Write(buff1, 0, buff1.Length);
        }
        catch (Exception ex)
        {
            GlobalData.DisplayDataReading(ex.Message);
        }
    }
    /// <summary>
    /// Writes the single ACK byte 0x06 and logs it.
    /// </summary>
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] buff1 = Util.HexStringToByteArray("06");
        port.Write(buff1, 0, buff1.Length);
    }
    /// <summary>
    /// Sums the character codes, starting over at STX and stopping after ETX or ETB, and returns
    /// the sum modulo 256 as two uppercase hex digits.
    /// </summary>
    public static string computeCheckSum(string frame)
    {
        string out1 = "00";
        int total = 0;
        bool flag = false;
        for (int i = 0; i < frame.Length; i++)
        {
            int intValue = Convert.ToInt32(frame[i]);
            switch (intValue)
            {
                case 0x02: // started with STX--just reset the checksum
                    total = 0;
                    break;
                case 0x03: //end of text
                    total += intValue;
                    flag = true;
                    break;
                case 0x17: // end of intermediate block
                    total += intValue;
                    flag = true;
                    break;
                default:
                    // add the values
                    total += intValue;
                    break;
            }
            if (flag)
            {
                break;
            }
        }
        // Adds 3, which equals the ETX byte left out of the caller's input. For "1L|1|F\r" the
        // codes sum to 505; 505 + 3 = 508, and 508 % 256 = 252 gives "FC".
        total += (20 - 17);
        if (total > 0)
        {
            out1 = Convert.ToString(total % 256, 16).ToUpper();
        }
        // Pads a one-digit result, for example A becomes "0A".
        return out1.Length == 1 ? "0" + out1 : out1;
    }
    /// <summary>
    /// Hex text of the current transmission, from ENQ up to EOT.
    /// </summary>
    string MsgData = "";
    /// <summary>
    /// Set from the last order row by SendMachineParam.
    /// </summary>
    public string pname = "";
    private string Age = "";
    Mac_Observation objMac = new Mac_Observation();
    DataLog dlMsgLog = new DataLog();
}
