/*
 * Exchanges data with an analyzer over the shared serial port using the ENQ/ACK/EOT handshake and
 * H, P, O, R, Q and L records. port_DataReceived joins incoming hex into msg, moves each complete
 * piece into MsgData and acknowledges it; once MsgData runs from ENQ (05) to EOT (04), Insert
 * decodes it, saves the R results and, on a Q query, calls sendMachineParam. sendMachineParam
 * builds an order from GlobalData.getOrder into sendData, sets isTransfer and sends ENQ. After
 * that, each chunk received makes port_DataReceived send the next line as a numbered frame, and it
 * sends EOT once all lines are sent or a NAK arrives.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Data;

public class Randox
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    public string RacNo;
    /// <summary>
    /// Order message being sent; its pieces split on LF are sent one frame per received chunk.
    /// </summary>
    string sendData = "";
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// Frame number placed before each outgoing line; it runs 1 to 7, then 0.
    /// </summary>
    int Prefix = 1;
    public string Pos;
    /// <summary>
    /// The analyzer message gathered so far, from ENQ up to EOT.
    /// </summary>
    string MsgData = "";
    /// <summary>
    /// Index of the next sendData piece to send.
    /// </summary>
    int strIndex = 0;
    DataLog dlMsgLog = new DataLog();
    public void load()
    {
       
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
       
        port = GlobalData.comPort;
        // DTR and RTS are raised on the port after it is already open.
        port.DtrEnable = true;
        port.RtsEnable = true;
         
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {

        
        if (!port.IsOpen) return;
        int bytes2 = port.BytesToRead;
        byte[] buffer2 = new byte[bytes2];
        port.Read(buffer2, 0, bytes2);
        string str = Util.ByteArrayToHexString(buffer2).Trim();
        
        msg = msg.Trim() + " " + str.Trim();
        msg = msg.Trim();
        dlMsgLog.GeneralLog("Randox:".PadLeft(15, ' ') + Util.HexString2Ascii(str));        
        // A chunk that is exactly 05 (ENQ) starts a session: it moves into MsgData and is
        // acknowledged.
        if (str == "05")
        {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
        {
            // A frame from STX (02) to CR LF is complete, so it is appended and acknowledged.
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("04 05"))
        {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("04"))
        {
            // EOT is appended without an ACK; it closes the message tested at the end of this
            // method.
            MsgData = MsgData + " " + msg;
            msg = "";

        }
        else if (msg.Contains("06"))
        {
            // A buffer containing 06 empties both msg and MsgData.
            msg = "";
            MsgData = "";
        }

        MsgData = MsgData.Trim();
        if (isTransfer)
        {
            // NAK (15) ends the transfer: EOT is sent and the counters reset for the next order.
            if (str == "15")
            {
                byte[] writeBytes1 = Util.HexStringToByteArray("04");
                port.Write(writeBytes1, 0, writeBytes1.Length);
                isTransfer = false;
                sendData = "";
                Prefix = 1;
                strIndex = 0;
            }
            else if (sendData.Split('\n').Length == strIndex)
            {
                // All pieces are sent; for a sendMachineParam message, Split('\n') gives five
                // pieces (H, P, O, C and "L|1\r"), so EOT goes out after the fifth frame.
                GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                byte[] writeBytes1 = Util.HexStringToByteArray("04");
                
                Prefix = 1;
                strIndex = 0;
                GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));

                dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                port.Write(writeBytes1, 0, writeBytes1.Length);

                isTransfer = false;
                sendData = "";
                
            }
            else
            {
                String Checksum;
                // E.g. Prefix 1 and the H line give "1H|\^&|...".
                String strSendData = Prefix + sendData.Split('\n')[strIndex];
                Prefix = Prefix + 1;
                // After frame 7, Prefix becomes 8 and is reset to 0, so numbering runs 1..7, 0,
                // 1...
                if (Prefix > 7)
                    Prefix = 0;
                // The checksum covers the frame number and line text only, before STX, ETX and CR
                // LF are added around them.
                strIndex = strIndex + 1;                Checksum = Util.computeCheckSum_Elecsys(strSendData);
                strSendData = Convert.ToChar(2) + strSendData + Convert.ToChar(3) + Checksum + "\r\n";
                
                GlobalData.DisplayDataReading(strSendData);
                dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + strSendData);
                byte[] writeBytes = System.Text.Encoding.ASCII.GetBytes(strSendData);
                    port.Write(writeBytes, 0, writeBytes.Length);
            }
        }

        // Data not begun by ENQ is discarded, and msg with it.
        if (!MsgData.StartsWith("05"))
        {
            MsgData = "";
            msg = "";
        }

        // A full ENQ-to-EOT message is parsed, then both buffers are cleared.
        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
        {
            GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
            Insert(MsgData);
            MsgData = "";
            msg = "";
        }
    }

    /// <summary>
    /// Decodes an ENQ-to-EOT message, splits it on LF and saves each R result under the most recent
    /// P sample id. A Q record triggers an order upload instead.
    /// </summary>
    public void Insert(string Data)
    {
        MsgData = "";

        try
        {
            Data = Util.HexString2Ascii(Data);
        
            string[] aData = Regex.Split(Data, "\n");
            Data = "";
            string SampleID = "";
            string rochModelcode = "";
            string value = "";
            Mac_Observation objMac = new Mac_Observation();
            for (int i = 0; i < aData.Length; i++)
            {
                if (aData[i].Contains("P|"))
                {
                    // Field 2 of a P record, e.g. "P|1|S123" gives "S123".
                    SampleID = aData[i].Split('|')[2].Trim();
                    
                    
                }
                else if (aData[i].IndexOf("R|") == 2)
                {
                    // "R|" at index 2 follows the STX and frame digit at the start of a decoded
                    // frame line; field 2 is the test code, and field 3 up to '/' is the value,
                    // e.g. "12.5/x" gives "12.5".
                    rochModelcode = aData[i].Split('|')[2].Trim();
                    value = aData[i].Split('|')[3].Split('/')[0].Trim();

                    objMac.LabNo = SampleID;
                    objMac.Machine = Machine;
                    objMac.Param = Machine+"_"+rochModelcode;
                    objMac.Suffix = "";
                    objMac.Reading = value;
                    objMac.AddRecord();
                    
                }
                else if (aData[i].Contains("Q|"))
                {
                    // The queried sample id is taken from field 2, the order is sent, and the rest
                    // of the message is not parsed.
                    SampleID = aData[i].Split('|')[2].Trim();
                    sendMachineParam(SampleID);
                    break;
                }
            }
            if (objMac.dtRecord.Rows.Count > 0)
                objMac.Insert();
        }
        catch (Exception ex)
        {
            DataLog dlEx = new DataLog();
            dlEx.strPrefix = "Innsertsection";
            dlEx.GeneralLog(ex.ToString());
        }
    }

    /// <summary>
    /// Builds the order message for RequestCode and starts the upload by sending ENQ;
    /// port_DataReceived sends the frames as the analyzer answers.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        String strSendData = "";
        _RequestCode = RequestCode;
        DataTable order = GlobalData.getOrder(RequestCode);
        StringBuilder FormHL7 = new StringBuilder();
        StringBuilder Finalres = new StringBuilder();
        string Cname = "";
        string Pname = "";
        string age = "";
        string gender = "";
        for (int j = 0; j < order.Rows.Count; j++)
        {
            
            // Tests are joined with a backslash, e.g. AssayNo 12 and 15 give "^^^12\^^^15".
            if (order.Rows.Count - 1 != j)
                Finalres.Append("^^^" + order.Rows[j]["AssayNo"].ToString() + "\\");
            else
                Finalres.Append("^^^" + order.Rows[j]["AssayNo"].ToString());

            // Overwritten on each row, so the last row's values are the ones used.
            Pname = order.Rows[j]["Pname"].ToString();
            Cname = order.Rows[j]["PatientID"].ToString();
            age = order.Rows[j]["Age"].ToString();
            gender = order.Rows[j]["Gender"].ToString();
        }
        FormHL7.Append("H|\\^&|||Host|||||||||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
        FormHL7.Append("P|1|" + RequestCode + "|||^^|||||||||\r\n");
        FormHL7.Append("O|1|"+RequestCode+"||"+ Finalres.ToString()+"\r\n");
        FormHL7.Append("C|1|I|" + Pname.Trim() + "|G\r\n");
        // The L record ends with CR only, so it stays as one final "L|1\r" piece when sendData is
        // split on LF.
        FormHL7.Append("L|1\r");

        sendData = FormHL7.ToString();
       



        
        DataLog dlog = new DataLog();
        dlog.strPrefix = "Order";
        dlog.GeneralLog(sendData);


        // The frame counter is reset and isTransfer is set before ENQ, so the analyzer's reply
        // drives the transfer branch.
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] writeBytes = Util.HexStringToByteArray("05");
        port.Write(writeBytes, 0, writeBytes.Length);
       
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
         
        
    }
    /// <summary>
    /// Writes a single ACK byte (06) and logs it.
    /// </summary>
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] writeBytes = Util.HexStringToByteArray("06");
        port.Write(writeBytes, 0, writeBytes.Length);
    }
    
     
}
