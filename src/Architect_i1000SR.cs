/*
 * Drives a serial conversation with an instrument that uses control bytes and checksummed text
 * frames. port_DataReceived gathers incoming bytes as space-separated hex pairs, acknowledges each
 * 05, frame and 04, and keeps the session in MsgData until it runs from 05 to 04; Insert then
 * parses the records. Results become Mac_Observation rows, while a Q record makes sendMachineParam
 * build an order, write 05 and set isTransfer. From then on, each lone 06 received makes
 * port_DataReceived send the next numbered order frame, and 04 ends the transfer. load must run
 * first, since it binds port to GlobalData.comPort and subscribes the handler.
 */
using System;
using System.Data;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;

public class Architect_i1000SR
{
    SerialPort port = new SerialPort();
    /// <summary>
    /// Hex text of the unit currently being received; it is cleared once a frame, a control byte or
    /// an ACK is recognised.
    /// </summary>
    string msg = "";
    string Machine = "";
    string sendData = "";
    /// <summary>
    /// True from sendMachineParam's 05 until the order has been fully sent or aborted; while true,
    /// received bytes drive the sending.
    /// </summary>
    bool isTransfer = false;
    string _RequestCode = "";
    public string RacNo;
    public string Pos;
    /// <summary>
    /// Frame number of the next outgoing order frame: it starts at 1, counts up to 7 and then wraps
    /// to 0.
    /// </summary>
    int Prefix = 1;
    /// <summary>
    /// Every recognised unit of one session, from the opening 05 to the closing 04, joined by
    /// spaces; Insert parses it and then empties it.
    /// </summary>
    string MsgData = "";
    /// <summary>
    /// Index of the next line of sendData to send; it equals the line count once the last frame has
    /// gone.
    /// </summary>
    int strIndex = 0;
    DataLog dlMsgLog = new DataLog();
    public void load()
    {
        #region Load
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        #endregion
    }

    #region SerialData
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;
        // Reads only what is buffered at this moment, so a frame may arrive over several events
        // and msg keeps growing until one of the tests below matches.
        int bytes = port.BytesToRead;
        byte[] buffer = new byte[bytes];
        port.Read(buffer, 0, bytes);
        string strData = Util.ByteArrayToHexString(buffer).Trim();
        msg = msg.Trim() + " " + strData.Trim();
        msg = msg.Trim();
        dlMsgLog.GeneralLog("Architect_i1000SR:".PadLeft(15,' ')+Util.HexString2Ascii(strData));
        // Each recognised unit is appended to MsgData and acknowledged at once: the opening 05, a
        // frame from 02 to CR LF, or the closing 04.
        if (msg == "05")
        {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
        {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("04"))
        {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.Contains("06"))
        {
            msg = "";
            MsgData = "";
        }
        MsgData = MsgData.Trim();
        // While the host is sending, only a chunk that is exactly 06 advances the order; any other
        // chunk makes the host send 04 and resets the counters.
        if (isTransfer)
        {
            if (strData == "06")
            {
                // The order from sendMachineParam splits on '\n' into four lines (H, P, O, L), so
                // ACKs at strIndex 0 to 3 send frames 1 to 4, and the fifth ACK sends 04.
                if (sendData.Split('\n').Length == strIndex)
                {
                    GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                    byte[] value1 = Util.HexStringToByteArray("04");
                    Prefix = 1;
                    strIndex = 0;
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                    port.Write(value1, 0, value1.Length);
                    isTransfer = false;
                    sendData = "";
                }
                else
                {
                   // Each line keeps the trailing \r left by the split and is prefixed with its
                   // frame number.
                   string btValues =(Prefix)+  sendData.Split('\n')[strIndex]+"";
                    Prefix = Prefix + 1;
                    if (Prefix > 7) Prefix = 0;
                   strIndex = strIndex + 1;
                    
                   // The frame is STX, number, text, ETX, then the checksum Util.computeCheckSum
                   // returns over STX through ETX, then CR LF; Insert strips the same layout from
                   // incoming frames.
                   btValues = Convert.ToChar(2) + btValues + Convert.ToChar(3)+   Util.computeCheckSum(Convert.ToChar(2) + btValues + Convert.ToChar(3))+"\r\n"; 
                    GlobalData.DisplayDataReading(btValues);
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + btValues);
                    byte[] value1 = System.Text.Encoding.ASCII.GetBytes(btValues);
                    port.Write(value1, 0, value1.Length);
                }
            }
            else
            
            {
                byte[] value1 = Util.HexStringToByteArray("04");
                port.Write(value1, 0, value1.Length);
                isTransfer = false;
                sendData = "";
                Prefix = 1;
                strIndex = 0;
            }
        }
        // Anything received outside a session opened by 05 is dropped.
        if (!MsgData.StartsWith("05"))
        {
            MsgData = "";
            msg = "";
        }
        // A session is complete when it ends with 04; Insert clears MsgData before parsing, so the
        // next 05 starts afresh.
        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
        {
            GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
            Insert(MsgData);
            
        }
        
    }
    #endregion

    public void Insert(string Data)
    {
        #region Insert

        try
        {
            MsgData = "";
            // Removes the 05 and 04 hex pairs so that only frame bytes remain before conversion to
            // text.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] ArrData = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            Data = "";
            // The last split element comes after the final CR LF and is empty, so it is skipped.
            // Substring(2, Length - 5) drops STX and the frame number in front, and ETX plus two
            // checksum characters behind: for a 20-character frame it keeps characters 2 through
            // 16.
            for (int i = 0; i < ArrData.Length - 1; i++)
            {
                Data = Data + ArrData[i].Substring(2, ArrData[i].Length - 5);
            }
            // Each record kept its closing \r, so splitting on \r gives one record per element.
            ArrData = Data.Split('\r');
            string strSampleID = "";
            string strResult = "";
            string strAssayNo = "";

            Mac_Observation objObservation = new Mac_Observation();
            for (int i = 0; i < ArrData.Length; i++)
            {
                if (ArrData[i].StartsWith("O|"))
                {
                    #region "O"

                    // The sample ID from an order record applies to every result record that
                    // follows it.
                    strSampleID = ArrData[i].Split('|')[2].Trim();

                    #endregion
                }
                else if (ArrData[i].StartsWith("R|"))
                {
                    // Only result records whose third field ends in F are stored. The assay number
                    // is the fourth ^ component of that field before any /, and the result is the
                    // fourth field before any /.
                    if (ArrData[i].Split('|')[2].EndsWith("F"))
                    {
                        #region "R"

                        strAssayNo = ArrData[i].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                        strResult = ArrData[i].Split('|')[3].Split('/')[0].Trim();
                        objObservation.LabNo = strSampleID;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + strAssayNo;
                        objObservation.Suffix = "";
                        objObservation.Reading = strResult;
                        objObservation.AddRecord();

                        #endregion
                    }
                }
                else if (ArrData[i].StartsWith("Q|"))
                {
                    #region "Q"

                    // A query names its sample as the second ^ component of the third field; the
                    // order is sent and parsing stops, but rows already added are still saved
                    // below.
                    strSampleID = ArrData[i].Split('|')[2].Split('^')[1].Trim();
                    sendMachineParam(strSampleID);

                    #endregion
                    break;
                }
            }
            // Rows are written in one Insert call, and only when at least one result was added.
            if (objObservation.dtRecord.Rows.Count > 0) objObservation.Insert();

        }
        catch (Exception Ex)
        {
            dlMsgLog.GeneralLog("Architect_i1000SR:".PadLeft(15, ' ') + Ex.ToString());
        }

        #endregion
    }

    public void sendMachineParam(string RequestCode)
    {

        string strOrder = "";
        _RequestCode = RequestCode;
        DataTable dt = GlobalData.getOrder(RequestCode);
        StringBuilder sbOrder = new StringBuilder();
        StringBuilder sbOrder1 = new StringBuilder();
        string strName = "";
        string strRegNo = "";
        string strAge = "";
        string strGender = "";
        // Assay numbers from each order row are joined as ^^^A\^^^B, and the patient fields end up
        // holding the last row's values; with no rows the test list becomes ^^^0 and the patient
        // fields stay empty.
        for (int i = 0; i < dt.Rows.Count; i++)
        {
            if (dt.Rows.Count - 1 != i)
                sbOrder1.Append("^^^" + dt.Rows[i]["AssayNo"].ToString()+"\\");
            else
                sbOrder1.Append("^^^" + dt.Rows[i]["AssayNo"].ToString());
            strName = dt.Rows[i]["Pname"].ToString();
            strRegNo = dt.Rows[i]["PatientID"].ToString();
            strAge = dt.Rows[i]["Age"].ToString();
            strGender = dt.Rows[i]["Gender"].ToString();
        }
        if (sbOrder1.ToString() == "") sbOrder1.Append("^^^0");
        sbOrder.Append("H|\\^&||||||||||P|1\r\n");
        sbOrder.Append("P|1|" + RequestCode + "|" + RequestCode + "||" + strName + "||18000101||||||||||||||||||\r\n");
        // The collection time is stamped two hours before now, in yyyyMMddHHmmss form.
        sbOrder.Append("O|1|" + RequestCode + "||" + sbOrder1.ToString() + "|||"+DateTime.Now.AddHours(-2).ToString("yyyyMMddHHmmss") +"||||A|Hep|lipemic||serum||||||||||Q\r\n");
        // The L record ends with \r only, so splitting sendData on '\n' gives exactly four lines.
        sbOrder.Append("L|1|N\r");
        sendData = sbOrder.ToString();
        DataLog dlLog = new DataLog();
        dlLog.strPrefix = "Order";
        dlLog.GeneralLog(sendData);
        // No frames are written here: this resets the frame number, sets isTransfer and sends 05,
        // and port_DataReceived then sends each frame as the instrument acknowledges.
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] value = Util.HexStringToByteArray("05");
        port.Write(value, 0, value.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] value = Util.HexStringToByteArray("06");
        port.Write(value, 0, value.Length);
    }




}
