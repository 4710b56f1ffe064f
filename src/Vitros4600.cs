/*
 * Runs a serial link to an analyzer in both directions. It collects incoming sessions that run
 * from ENQ to EOT, acknowledges each frame, parses the records and stores the result readings, and
 * answers a query record by sending back the test order. load must run first, since it attaches
 * port_DataReceived to the shared port. Insert parses a finished session and, for a Q record,
 * calls sendMachineParam, which queues sendData and writes ENQ. Each ACK then re-enters
 * port_DataReceived, which sends one framed record per ACK and finally EOT.
 */
using DataServer;
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Data;
using System.Windows.Forms;
using MySql.Data.MySqlClient;


public class Vitros4600 
{  
    SerialPort port = new SerialPort();
    /// <summary>
    /// msg holds the hex text of bytes not yet grouped into a complete frame. sendData holds the
    /// outgoing records, one per LF-separated line, while an upload runs.
    /// </summary>
    string msg = "", Machine = "", sendData = "";
    /// <summary>
    /// Set from the ENQ written by sendMachineParam until EOT ends the upload; while it is set,
    /// each read is taken as the analyzer's reply to the last thing sent.
    /// </summary>
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// Frame number written before each outgoing record: it starts at 1, counts to 7, wraps to 0,
    /// and is reset to 1 whenever an upload ends.
    /// </summary>
    int Prefix = 1;
    /// <summary>
    /// Hex text of the current incoming session, kept only while it begins with the ENQ code 05.
    /// </summary>
    string MsgData = "";
    /// <summary>
    /// Index of the next line of sendData to frame and send.
    /// </summary>
    int strIndex = 0;
    DataLog dlMsgLog = new DataLog();

    public string RacNo;
    public string Pos;
    
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        // GlobalData opens the port and this class then uses that same port object.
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

        // Each byte becomes a hex pair, and the checks below compare against pairs: 05 (ENQ), 02
        // (STX), 04 (EOT), 06 (ACK) and 0D 0A (CR LF).
        String strReadData = Util.ByteArrayToHexString(data).Trim();
        msg = msg.Trim() + " " + strReadData.Trim();
        msg = msg.Trim();
        dlMsgLog.GeneralLog("Vitros4600:".PadLeft(15, ' ') + Util.HexString2Ascii(strReadData));

        // A lone ENQ opens a session and is acknowledged so the analyzer starts sending frames.
        if (msg == "05")
        {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
        {
            // A frame counts as complete only when it starts with STX and ends with CR LF. A
            // partial frame stays in msg and grows on the next read.
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("04"))
        {
            // EOT closes the session without an ACK, and it is appended so the completeness check
            // below can see it.
            MsgData = MsgData + " " + msg;
            msg = "";
        }
        else if (msg.Contains("06"))
        {
            // An ACK from the analyzer discards any partly gathered session.
            msg = "";
            MsgData = "";
        }

        MsgData = MsgData.Trim();
        if (isTransfer)
        {
           
            if (strReadData == "06")
            {

               
                // After every line has been sent, the next ACK is answered with EOT and the upload
                // state is reset. With the four records from sendMachineParam the exchange is ENQ,
                // ACK, then frames 1 to 4 each followed by an ACK, then EOT.
                if (sendData.Split('\n').Length == strIndex)
                {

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
                    // Each record still ends with its own CR from the built message, so the frame
                    // body is number, record text, CR.
                    string SendData = Prefix + sendData.Split('\n')[strIndex];
                    Prefix++;
                    if (Prefix > 7)
                        Prefix = 0;
                    strIndex++;
                    // The body is wrapped as STX, body, ETX, checksum characters, CR LF, and the
                    // checksum is taken over STX through ETX.
                    SendData = Convert.ToChar(2).ToString() + SendData + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + SendData + Convert.ToChar(3).ToString()) + "\r\n";

                    GlobalData.DisplayDataReading(SendData);

                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + SendData); byte[] senddata = Encoding.ASCII.GetBytes(SendData);
                    port.Write(senddata, 0, senddata.Length); 
                }

            }
            else if (strReadData != "06")
            {
                // Any reply other than ACK abandons the upload: EOT is sent and all transfer state
                // is reset, so the next query starts again at frame 1.
                byte[] senddata = Util.HexStringToByteArray("04");
                port.Write(senddata, 0, senddata.Length);
                isTransfer = false;
                sendData = "";
                Prefix = 1;
                strIndex = 0;
            }

        }
        // Data that did not start with ENQ is dropped, so frames arriving outside a session are
        // never parsed.
        if (!MsgData.StartsWith("05"))
        {
            MsgData = "";
            msg = "";
        }
        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
        {
             GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
             Insert(MsgData);
        }
    }
 
    /// <summary>
    /// Turns one finished session of hex text into records. Result readings are collected in a
    /// Mac_Observation table and written together at the end. A Q record instead triggers an order
    /// upload and stops parsing. Any failure is logged and the session is dropped.
    /// </summary>
    public void Insert(string Data)
    {
        try
        {
            // Cleared first so the next session starts empty; the Data argument still holds this
            // one.
            MsgData = "";
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] s = System.Text.RegularExpressions.Regex.Split(Data,"\r\n");
            Data = "";
            // Splitting on CR LF leaves a last piece after the final frame, and the loop skips it.
            // Substring removes STX and the frame number in front, and ETX plus two checksum
            // characters at the end, but keeps the record's CR. For example, <STX>1P|1<CR><ETX>xx
            // has length 9 and yields P|1<CR>.
            for (int i = 0; i < s.Length - 1; i++)
            {
                Data += s[i].Substring(2, s[i].Length - 5);
            }
            s = Data.Split('\r');
            string labno = "", rValue = "", Assayno = "";
            Mac_Observation objMac = new Mac_Observation();
            for (int i = 0; i < s.Length ; i++)
            {
                if (s[i].StartsWith("O|"))
                {
                    // The lab number is the first component of field 2, e.g. 12345 from
                    // O|1|12345^.
                    labno = s[i].Split('|')[2].Trim().Split('^')[0];   
                }
                else if (s[i].StartsWith("R|"))
                {
                    try
                    {
                        // For R|1|^^^1.0+23+1.0|5.4 this gives assay 23 and reading 5.4. A record
                        // too short for these indexes is logged and skipped.
                        Assayno = s[i].Split('|')[2].Split('^')[3].Split('+')[1].Trim();
                        rValue = s[i].Split('|')[3].Trim();
                    }
                    catch (Exception exRec)
                    {
                        dlMsgLog.GeneralLog("Error:".PadLeft(15, ' ') + exRec.ToString());
                        continue;
                    }

                    objMac.LabNo = labno;
                    objMac.Machine = Machine;
                    // Readings are keyed by machine name and assay number, so machine M and assay
                    // 23 give M_23.
                    objMac.Param = Machine + "_" + Assayno;
                    objMac.Suffix = "";
                    objMac.Reading = rValue;
                    objMac.AddRecord();

                }
                else if (s[i].StartsWith("Q|"))
                {
                    // The request code is the second component of field 2, e.g. S123 from
                    // Q|1|^S123. Rows gathered before the Q record are still written below.
                    labno = s[i].Split('|')[2].Trim().Split('^')[1];
                    sendMachineParam(labno);
                    break;
                }
            }

            if (objMac.dtRecord.Rows.Count > 0)
                objMac.Insert();
        }
        catch (Exception ex)
        {
            dlMsgLog.GeneralLog("Error:".PadLeft(15, ' ') + ex.ToString());
        }   
        
    }

    /// <summary>
    /// Builds the order message for one request code and starts the upload. Order rows come from
    /// the select_MachineOrder procedure, with both arguments escaped.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        string PatientName = "";
        _RequestCode = RequestCode;
          DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Util.getApp("Machine")) + "','" + MySqlHelper.EscapeString(RequestCode) + "','') ");
        StringBuilder sampleId = new StringBuilder();
        StringBuilder barcode = new StringBuilder();
        sampleId = new StringBuilder();
        

        if (dt.Rows.Count > 0)
        {
            // Assays are joined by backslashes and each is followed by +1.0, so assays 10 and 23
            // give 10+1.0\23+1.0. With no rows, 0.0+1.0 is sent.
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                if (dt.Rows.Count - 1 != i)
                {
                    sampleId.Append(dt.Rows[i]["assayno"].ToString() + "+1.0" + "\\");
                }
                else
                {
                    sampleId.Append(dt.Rows[i]["assayno"].ToString() + "+1.0");
                }
            }
        }
        else
            sampleId.Append("0.0+1.0");

        // The records are H, P, O and L. Each ends with CR, and all but L also end with LF, so
        // splitting on LF yields exactly four frames.
        barcode.Append("H|\\^&|||V51||||||||E 1394-97|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
        barcode.Append("P|1\r\n");
        barcode.Append("O|1|" + RequestCode + "||^^^1.0+");
        barcode.Append(sampleId.ToString());
        barcode.Append("|R||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||||N||||5||||||||||O\r\n");
        barcode.Append("L\r");

        // sendData must be filled before ENQ goes out, because the analyzer's ACK makes
        // port_DataReceived read it.
        sendData = barcode.ToString();
        new DataLog() { strPrefix = "1234" }.GeneralLog("[ENQ]");
        byte[] senddata1 = Util.HexStringToByteArray("05");
        port.Write(senddata1, 0, senddata1.Length);
        isTransfer = true;
    }

    /// <summary>
    /// Acknowledges the last ENQ or frame so the analyzer sends the next one.
    /// </summary>
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] senddata1 = Util.HexStringToByteArray("06");
        port.Write(senddata1, 0, senddata1.Length);
    }
    /// <summary>
    /// Returns a two-character uppercase hex checksum. The sum restarts at STX and adds every
    /// character up to and including the first ETX or ETB. Then 3 is added and the total is taken
    /// mod 256. A sum of 250 becomes 253 (FD), and 270 becomes 273, giving 17 (11). A sum of 263
    /// gives 10, which is padded to 0A.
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
