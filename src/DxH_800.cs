/*
 * Runs a two-way exchange on the shared serial port. Incoming ENQ (05), frames and EOT (04) are
 * each acknowledged and appended to MsgData, and a transfer that runs from 05 to 04 goes to
 * Insert. Insert joins the frame bodies into records. It turns R records into observations under
 * the lab number of the preceding O record. A Q record makes SendMachineParam build an order
 * message into sendData, set isTransfer and write 05. After that, each 06 from the instrument
 * makes port_DataReceived send the next numbered frame, and 04 once every line has been sent. msg,
 * MsgData, sendData, isTransfer, Prefix and strIndex carry this state between events.
 */
using System;
using System.Data;
using System.IO.Ports;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;
using System.Text;
using System.Resources;
public class DxH_800
{
    #region " Declaration "
    SerialPort port = new SerialPort();
    
    string msg = "";
    string Machine = "";
    
    /// <summary>
    /// Holds the order message while it is being sent. Split on '\n', it yields one frame per part.
    /// </summary>
    string sendData = "";
    bool isTransfer = false;
    public string RacNo;
    public string Pos;    
    string _RequestCode = "";
    
    /// <summary>
    /// Holds the frame number for the next outgoing frame: 1 to 7, then 0, then counting up again.
    /// </summary>
    int Prefix = 1;
    string MsgData = "";
    /// <summary>
    /// Holds the index of the next sendData line to send, and equals the number of frames already
    /// sent.
    /// </summary>
    int strIndex = 0;
    DataLog dlMsgLog = new DataLog();
    #endregion " Declaration "
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += port_DataReceived;
    }
    #region " Port Data Received "
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int Bytes = port.BytesToRead;
            byte[] comBuffer = new byte[Bytes];
            port.Read(comBuffer, 0, Bytes);
            string Data = Util.ByteArrayToHexString(comBuffer).Trim();

            msg = msg.Trim() + " " + Data.Trim();
            msg = msg.Trim();
            dlMsgLog.GeneralLog(DateTime.Now + " DxH_800:".PadLeft(15, ' ') + Util.HexString2Ascii(Data));
            // Each branch below fires only on what msg holds as a whole. A lone 05 starts a
            // transfer, a buffer from 02 to CR LF ("0D 0A") is one complete frame, and a buffer
            // starting with 04 ends the transfer. Each of these is appended to MsgData and
            // acknowledged.
            if (msg == "05")
            {
                MsgData += " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
            {
                MsgData += " " + msg;                
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("04"))
            {
                MsgData += " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.Contains("06"))
            {
                msg = "";
                MsgData = "";
            }
            MsgData = MsgData.Trim();
            // This runs after the receive branches, so an incoming 06 has already cleared the
            // buffers before it advances the send.
            if (isTransfer)
            {
                if (Data == "06")
                {
                    // sendData ends in a bare CR, so its five lines split into exactly five parts.
                    // Example: 05 is answered by 06, which sends frame 1. Later replies send
                    // frames 2 to 5, and the sixth 06 finds strIndex at 5 and sends 04.
                    if (sendData.Split('\n').Length == strIndex)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] tempx = Util.HexStringToByteArray("04");
                        Prefix = 1;
                        strIndex = 0;
                        dlMsgLog.GeneralLog(DateTime.Now + " Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(tempx, 0, tempx.Length);
                        isTransfer = false;
                        sendData = "";
                    }
                    else
                    {
                        // Each line keeps its trailing CR. Example: the first frame is "1H|..."
                        // followed by CR, then wrapped as STX, text, ETX, two checksum characters
                        // and CR LF.
                        string fr1 = Prefix + sendData.Split('\n')[strIndex];
                        Prefix = Prefix + 1;
                        if (Prefix > 7) Prefix = 0;

                        strIndex++;
                        fr1 = Convert.ToChar(2).ToString() + fr1 + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + fr1 + Convert.ToChar(3).ToString()) + "\r\n";
                        GlobalData.DisplayDataReading(fr1);

                        dlMsgLog.GeneralLog(DateTime.Now + " Host:".PadLeft(15, ' ') + fr1);
                        byte[] temp = System.Text.Encoding.ASCII.GetBytes(fr1);
                        port.Write(temp, 0, temp.Length);                      
                    }
                }
                else
                {
                    byte[] tempx = Util.HexStringToByteArray("04");
                    dlMsgLog.GeneralLog(DateTime.Now + " Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                    port.Write(tempx, 0, tempx.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                    strIndex = 0;
                }
            }
            // Without a leading 05, gathered data is treated as noise and cleared.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }
            // A complete transfer is logged in hex under "Hex", shown as text, and then parsed.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                DataLog objLogger = new DataLog();
                objLogger.strPrefix = "Hex";
                objLogger.GeneralLog(MsgData);
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
            }
        }
    }

    #endregion " Port Data Received "

    #region " Insert "
    public void Insert(string Data)
    {
        
        try
        {
            // MsgData is cleared first, so data that comes in during parsing starts a new
            // transfer.
            MsgData = "";
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);

            string[] strArr = Regex.Split(Data, "\r\n");

            Data = "";
            // Each CR LF piece is one frame. Substring drops two characters at the front (STX and
            // frame number) and three at the end (ETX and two checksum characters). Example: STX
            // "1R|1|...", CR, ETX "A7" leaves "R|1|...", CR. The last piece after the final CR LF
            // is skipped.
            for (int i = 0; i < strArr.Length - 1; i++)
            {
                Data += strArr[i].Substring(2, strArr[i].Length - 5);
            }
            // The joined bodies are split on CR, which separates the records.
            strArr = Data.Split('\r');

            string strLabNo = "";
            Mac_Observation objMacObservation = new Mac_Observation();
            // Captures the initial Result value, so that a record without a flag can be set back
            // to it.
            string strNoFlag = objMacObservation.Result;
            for (int i = 0; i < strArr.Length; i++)
            {
                if (strArr[i].StartsWith("O|"))
                {
                    // The lab number stays in effect for every R record until the next O record.
                    strLabNo = strArr[i].Split('|')[2].Trim();
                }
                else if (strArr[i].StartsWith("R|"))
                {
                    // Example: field 2 "!!!WBC" gives the name "WBC", and field 3 "7.2!H" gives
                    // the reading "7.2".
                    string strParam = strArr[i].Split('|')[2].Split('!')[3].Trim();

                    string strParam1 = strArr[i].Split('|')[3].Split('!')[0].Trim();
                    string tsDateTime = "";
                    try
                    {
                        // A record with fewer than 14 fields throws here, and the catch falls back
                        // to the current time in the same yyyyMMddHHmmss form.
                        tsDateTime = strArr[i].Split('|')[13].Trim();
                        if (string.IsNullOrEmpty(tsDateTime)) tsDateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayData(ex.Message);
                        tsDateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    
                    // The flag is set only when FlagCheck is "1", and is cleared for records
                    // without one.
                    if (Util.getApp("FlagCheck") == "1")
                    {
                        if (strArr[i].Split('|')[3].Contains("!"))
                        {
                            // In the example above, the flag is "H".
                            string strFlag = strArr[i].Split('|')[3].Split('!')[1].Trim();
                            objMacObservation.Result = strFlag;
                        }
                        else
                        {
                            objMacObservation.Result = strNoFlag;
                        }
                    }

                    objMacObservation.dtentry = tsDateTime;
                    objMacObservation.LabNo = strLabNo;
                    objMacObservation.Machine = Machine;
                    objMacObservation.Param = Machine + "_" + strParam;
                    objMacObservation.Suffix = "";
                    objMacObservation.Reading = strParam1;
                    objMacObservation.AddRecord();
                }
                else if (strArr[i].StartsWith("Q|"))
                {
                    // A query record takes the request code from the second '!' part of field 2.
                    // break stops parsing the rest, but rows collected before the query are still
                    // inserted.
                    strLabNo = strArr[i].Split('|')[2].Split('!')[1].Trim();
                    SendMachineParam(strLabNo);
                    break;
                }
                
                
            }
            if (objMacObservation.dtRecord.Rows.Count > 0)
            {
                objMacObservation.Insert();
                // dtRecord is cleared after the insert, so the same rows cannot be written a
                // second time.
                objMacObservation.dtRecord.Clear();
            }
            
        }
        catch (Exception ex)
        {
            DataLog obj = new DataLog();
            obj.strPrefix = "Error";
            // Parse errors are logged with the base exception, and the transfer is dropped.
            obj.GeneralLog(ex.GetBaseException().ToString());
        }
    }
    #endregion " Insert "


    /// <summary>
    /// Builds an order message for RequestCode from the rows of GlobalData.getOrder and starts
    /// sending it by writing ENQ. The frames themselves go out later, one for each 06 handled in
    /// port_DataReceived.
    /// </summary>
    public void SendMachineParam(string RequestCode)
    {
        int ptAge = 0;
        try
        {
            
                _RequestCode = RequestCode;
                DataTable dtParam = GlobalData.getOrder(RequestCode);
                                

                StringBuilder sqlCmd = new StringBuilder();
                StringBuilder sqlCmd1 = new StringBuilder();
                string strP_Name = "";
                string strPatientID = "";
                string strP_Age = "";
                string strP_Gender = "";                
                for (int r = 0; r < dtParam.Rows.Count; r++)
                {
                    if (!(dtParam.Rows.Count - 1 == r))
                    {
                        // The assays are joined with a backslash between them. Example: assays 10
                        // and 20 give "!!!10\!!!20".
                        sqlCmd1.Append("!!!" + dtParam.Rows[r]["AssayNo"].ToString() + "\\");
                    }
                    else
                    {
                        sqlCmd1.Append("!!!" + dtParam.Rows[r]["AssayNo"].ToString());
                    }
                    // The patient fields are overwritten on every row, so the values of the last
                    // row are the ones sent.
                    strP_Name = dtParam.Rows[r]["Pname"].ToString().Replace(" ", "") + "!!";
                    strPatientID = dtParam.Rows[r]["PatientID"].ToString();

                    strP_Age = dtParam.Rows[r]["Age"].ToString().Replace("-", "");
                    int intdob = Util.GetInt(dtParam.Rows[r]["Age"].ToString().Replace("-", ""));
                    int intcurdate = Util.GetInt(DateTime.Now.ToString("yyyyMMdd"));
                    // Age holds a date. Both dates become yyyyMMdd numbers, and their difference
                    // divided by 10000 gives whole years, because a part year adds less than
                    // 10000.
                    ptAge = ((intcurdate - intdob) / 10000);

                    strP_Gender = dtParam.Rows[r]["Gender"].ToString();
                    // Any value other than "Male" or "Female" is sent as "U".
                    if (strP_Gender == "Male")
                    {
                        strP_Gender = "M";
                    }
                    else if (strP_Gender == "Female")
                    {
                        strP_Gender = "F";
                    }
                    else
                    {
                        strP_Gender = "U";
                    }
                }
                if (sqlCmd1.ToString() == "")
                {
                    sqlCmd1.Append("");
                }

                // The message has five lines: header, patient, order, comment and terminator. Only
                // the terminator ends in a bare CR, which gives the five-part split the sender
                // counts on.
                sqlCmd.Append("H|\\!~|||LISHOST|||||||P|LIS2-A|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
                // The age field carries the date digits and the computed years, separated by '!'.
                sqlCmd.Append("P|1||" + RequestCode + "||" + strP_Name + "||" + strP_Age + "!"+ ptAge.ToString() +"!Y|" + strP_Gender + "|||||" + "\r\n");
                sqlCmd.Append("O|1|" + RequestCode + "||" + sqlCmd1.ToString() + "|R|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||||A||||Whole blood" + "\r\n");
                sqlCmd.Append("C|1|L||G" + "\r\n");
                sqlCmd.Append("L|1|N\r");



                sendData = sqlCmd.ToString();

                DataLog objLogger = new DataLog();
                objLogger.strPrefix = "Order";
                objLogger.GeneralLog(sendData);
                Prefix = 1;
                // Prefix and isTransfer are set before 05 is written, so the instrument's 06 reply
                // is taken as a send step.
                isTransfer = true;
                GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
                byte[] temp = Util.HexStringToByteArray("05");
                port.Write(temp, 0, temp.Length);

                dlMsgLog.GeneralLog(DateTime.Now + " Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
            
        }
        catch (Exception ex)
        {
            // If building fails before the write, no ENQ is sent and isTransfer keeps its earlier
            // value.
            GlobalData.DisplayData("OrderException"+ ex.ToString());
        }
    }

    #region " Send ACK "
    private void SendACK()
    {
        dlMsgLog.GeneralLog(DateTime.Now + " Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] temp = Util.HexStringToByteArray("06");
        port.Write(temp, 0, temp.Length);
    }
    #endregion " Send ACK "

}
