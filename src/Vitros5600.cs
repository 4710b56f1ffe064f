/*
 * Runs a serial link to an analyzer in both directions. Incoming sessions from ENQ to EOT are
 * acknowledged frame by frame, parsed, and their result readings stored, and a query record is
 * answered with a test order uploaded one frame per ACK. load attaches port_DataReceived to the
 * shared port and must run first. port_DataReceived builds hex text in msg and MsgData, hands a
 * finished session to Insert, and drives the upload that sendMachineParam starts by storing
 * sendData, writing ENQ and setting isTransfer. The order also carries a sample type chosen from
 * the request code.
 */
using DataServer;
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Data;
using System.Windows.Forms;
using MySql.Data.MySqlClient;


public class Vitros5600
{
    SerialPort port = new SerialPort();
    /// <summary>
    /// msg holds hex text not yet grouped into a full frame; sendData holds the outgoing records
    /// during an upload.
    /// </summary>
    string msg = "", Machine = "", sendData = "";
    /// <summary>
    /// True from the ENQ of an upload until its EOT; while it is set, reads are treated as replies
    /// to what was last sent.
    /// </summary>
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// Number written before each outgoing frame: it runs 1 to 7, wraps to 0, and returns to 1 when
    /// an upload ends.
    /// </summary>
    int Prefix = 1;
    /// <summary>
    /// Hex text of the incoming session, kept only while it starts with ENQ (05).
    /// </summary>
    string MsgData = "";
    int strIndex = 0;
    DataLog dlMsgLog = new DataLog();
    /// <summary>
    /// Rebuilt on every call of sendMachineParam to hold the outgoing records.
    /// </summary>
    StringBuilder sb = new StringBuilder();

    public string RacNo;
    public string Pos;
    
    public void load()
    {
        Machine = Util.getApp("Machine");//get mechine name from config
        dlMsgLog.strPrefix = "Trace";
       
        // The port is opened by GlobalData and shared with this class.
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

   
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;
        int noOfBytes = port.BytesToRead;
        byte[] data = new byte[noOfBytes];
        port.Read(data, 0, noOfBytes);

        // Bytes become hex pairs, matched below as 05 ENQ, 02 STX, 04 EOT, 06 ACK and 0D 0A CR LF.
        String strReadData = Util.ByteArrayToHexString(data).Trim();
        msg = msg.Trim() + " " + strReadData.Trim();
        msg = msg.Trim();
        dlMsgLog.GeneralLog("Vitros5600:".PadLeft(15, ' ') + Util.HexString2Ascii(strReadData));

        // A lone ENQ starts a session and is acknowledged.
        if (msg == "05")
        {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
        {
            // Only a frame that runs from STX to CR LF is moved on and acknowledged; a partial one
            // waits in msg for more bytes.
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("04"))
        {
            // EOT is appended unacknowledged so the session can be recognised as finished below.
            MsgData = MsgData + " " + msg;
            msg = "";
        }
        else if (msg.Contains("06"))
        {
            // An ACK from the analyzer drops any session in progress.
            msg = "";
            MsgData = "";
        }

        MsgData = MsgData.Trim();
        if (isTransfer)
        {
           
            if (strReadData == "06")
            {

               
                // The frame count compares strIndex against how many records there are after
                // splitting on LF; the final LF is trimmed first, so no empty frame follows L.
                if (sendData.TrimEnd('\n').Split('\n').Length == strIndex)
                {

                    // All four records H, P, O and L have been acknowledged, so EOT ends the
                    // upload and the counters return to their starting values.
                    GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                    byte[] senddata = Util.HexStringToByteArray("04");

                    Prefix = 1;
                    strIndex = 0;
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                    port.Write(senddata, 0, senddata.Length);
                    isTransfer = false;
                    sendData = "";
                    
                }
                else
                {
                    // The record keeps its trailing CR, so the body is frame number, text, CR.
                    string SendData = Prefix + sendData.Split('\n')[strIndex];
                    Prefix++;
                    if (Prefix > 7)
                        Prefix = 0;
                    strIndex++;
                    // Framed as STX, body, ETX, checksum, CR LF, with the checksum covering STX
                    // through ETX.
                    SendData = Convert.ToChar(2).ToString() + SendData + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + SendData + Convert.ToChar(3).ToString()) + "\r\n";

                    GlobalData.DisplayDataReading(SendData);

                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + SendData); byte[] senddata = Encoding.ASCII.GetBytes(SendData);
                    port.Write(senddata, 0, senddata.Length); 
                }

            }
            else if (strReadData != "06")
            {
                // Anything but ACK during an upload ends it with EOT and resets the state for the
                // next query.
                byte[] senddata = Util.HexStringToByteArray("04");
                port.Write(senddata, 0, senddata.Length);
                isTransfer = false;
                sendData = "";
                Prefix = 1;
                strIndex = 0;
            }

        }
        // Frames seen without a preceding ENQ are discarded.
        if (!MsgData.StartsWith("05"))
        {
            MsgData = "";
            msg = "";
        }
        // ENQ through EOT makes a finished session.
        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
        {
             GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
             Insert(MsgData);
        }
    }
 
    /// <summary>
    /// Parses one finished session. Readings are gathered in a Mac_Observation table and written at
    /// the end, and a Q record starts an order upload and ends parsing. Errors are logged under the
    /// exceptionInsert prefix.
    /// </summary>
    public void Insert(string Data)
    {
        try
        {
            // Cleared first; the session itself is still in Data.
            MsgData = "";
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] s = System.Text.RegularExpressions.Regex.Split(Data,"\r\n");
            Data = "";
            for (int i = 0; i < s.Length - 1; i++)
            {
                // The loop skips the piece after the last CR LF. Removing two leading and three
                // trailing characters strips STX, frame number, ETX and checksum, so
                // <STX>2R|1<CR><ETX>xx becomes R|1<CR>.
                Data += s[i].Substring(2, s[i].Length - 5);
            }
            s = Data.Split('\r');
            string labno = "", rValue = "", Assayno = "";
            Mac_Observation objMac = new Mac_Observation();
            for (int i = 0; i < s.Length ; i++)
            {
                if (s[i].StartsWith("O|"))
                {
                    // Lab number: first component of field 2, e.g. 12345 from O|1|12345^.
                    labno = s[i].Split('|')[2].Trim().Split('^')[0];   
                }
                else if (s[i].StartsWith("R|"))
                {
                    try
                    {
                        // For R|1|^^^1.0+23+1.0|5.4 the assay is 23 and the reading 5.4. A
                        // malformed record is logged and skipped without stopping the loop.
                        Assayno = s[i].Split('|')[2].Split('^')[3].Split('+')[1].Trim();
                        rValue = s[i].Split('|')[3].Trim();
                    }
                    catch (Exception exRec)
                    {
                        new DataLog() { strPrefix = "exceptionInsert" }.GeneralLog(exRec.ToString());
                        continue;
                    }

                    objMac.LabNo = labno;
                    objMac.Machine = Machine;
                    // Stored under machine name plus assay, e.g. M_23.
                    objMac.Param = Machine + "_" + Assayno;
                    objMac.Suffix = "";
                    objMac.Reading = rValue;
                    objMac.AddRecord();

                }
                else if (s[i].StartsWith("Q|"))
                {
                    
                    // Request code: second component of field 2, e.g. S123 from Q|1|^S123.
                    labno = s[i].Split('|')[2].Split('^')[1].Trim();
                    sendMachineParam(labno);
                    break;
                }
            }

            // Readings parsed before a Q record are still written.
            if (objMac.dtRecord.Rows.Count > 0)
                objMac.Insert();

        }
        catch (Exception v)
        {
            DataLog log = new DataLog(); log.strPrefix = "exceptionInsert"; log.GeneralLog(v.ToString());
        }   
        
    }

    /// <summary>
    /// Builds the order for one request code and starts the upload by writing ENQ.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        string PatientName = "";
        _RequestCode = RequestCode.Trim();
        string sampleType = "5";
        // The first matching substring decides, in the order U, PL, WB, AF, CSF, with 5 as the
        // default. 12345PL gives 6, and a code containing both U and CSF gives 3 because U is
        // checked first.
        if (_RequestCode.Contains("U"))
        {
            sampleType = "3";
        }
        else if(_RequestCode.Contains("PL"))
        {
            sampleType = "6";
        }
        else if(_RequestCode.Contains("WB"))
        {
            sampleType = "4";
        }
        else if (_RequestCode.Contains("AF"))
        {
            sampleType = "7";
        }
        else if (_RequestCode.Contains("CSF"))
        {
            sampleType = "2";
        }


           // Machine is the value read in load, so load must have run.
           DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine) + "','" + MySqlHelper.EscapeString(RequestCode.Trim()) + "','') ");
        
        sb = new StringBuilder();
        //    Patient Order Header
        sb.Append("H|\\^&|||CALLARO||||||||LIS2-A|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");

        //   Patient Demographics
        sb.Append("P|1\r\n");

        //   Patient Inforamtion and Assay Order

        StringBuilder sampleId = new StringBuilder();

        if (dt.Rows.Count != 0) 
        {
          
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                DataRow dr = dt.Rows[i];

                if (i < dt.Rows.Count)
                {
                    sampleId.Append(Util.GetString(dr["AssayNo"]) + "+1.0" + "\\");
                }
                else
                {
                    sampleId.Append(Util.GetString(dr["AssayNo"]) + "+1.0");
                }
            }

            string assaydetails = "";

            // Every assay is appended with a trailing backslash, so the last one is cut here: 10
            // and 23 give 10+1.0\23+1.0.
            if (sampleId.ToString().EndsWith("\\"))
            {
                assaydetails = sampleId.ToString().Remove(sampleId.Length - 1);
            }
            // The O record carries the request code, the assay list and the sample type.
            sb.Append("O|1|" + _RequestCode.Trim() + PatientName + "||^^^1.0+" + assaydetails + "|R||20130415110157||||N||||"+sampleType +"||||||||||O\r\n"); 
            // L ends with CR LF, which is why the frame count trims the final LF.
            sb.Append("L|1|N\r\n");
         
            
        } 
        else
        {
            // With no order rows, the assay 0.0+1.0 is sent and the whole message is logged.
            sb = new StringBuilder();
            //    Patient Order Header
            sb.Append("H|\\^&|||Morgan||||||||LIS2-A|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");

            //   Patient Demographics
            sb.Append("P|1\r\n");
            sb.Append("O|1|" + _RequestCode.Trim() + PatientName + "||^^^1.0+0.0+1.0|R||20130415110157||||N||||" + sampleType + "||||||||||O\r\n");
            sb.Append("L|1|N\r\n");
            DataLog logOne = new DataLog();
            logOne.GeneralLog(sb.ToString());
        }

        // sendData must be set before ENQ, since the ACK reply reads it in port_DataReceived.
        sendData = sb.ToString();
        new DataLog() { strPrefix = "1234" }.GeneralLog("[ENQ]");
        byte[] senddata1 = Util.HexStringToByteArray("05");
        port.Write(senddata1, 0, senddata1.Length);
        isTransfer = true;
    }

    /// <summary>
    /// Sends ACK so the analyzer continues with the next frame.
    /// </summary>
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] senddata1 = Util.HexStringToByteArray("06");
        port.Write(senddata1, 0, senddata1.Length);
    }
    /// <summary>
    /// Returns two uppercase hex characters. The sum restarts at STX and runs through the first ETX
    /// or ETB; then 3 is added and the total taken mod 256. Sums of 250 and 263 give FD and 0A.
    /// </summary>
    public string computeCheckSum(string frame)
    {
        string result = "00";
        int sum = 0;
        bool checkSumOver = false;
        for (int i = 0; i < frame.Length; i++)
        {
            int ch = Convert.ToInt32(frame[i]);
            switch (ch)
            {
                case ControlCodes.STX:
                    sum = 0;
                    break;
                case ControlCodes.ETX:
                    sum = sum + ch;
                    checkSumOver = true;
                    break;
                case ControlCodes.ETB:
                    sum = sum + ch;
                    checkSumOver = true;
                    break;

                default:
                    sum = sum + ch;
                    break;
            }
            if (checkSumOver)
            {
                break;
            }
        }
        sum = sum + 3; //Values of STX and CR are 2 and  3 higher than ETX and ETB

        if (sum > 0)
        {
            result = Convert.ToString(sum % 256, 16).ToUpper();
        }
        return (result.Length == 1) ? "0" + result : result;
    }
}
