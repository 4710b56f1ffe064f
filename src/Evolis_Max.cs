/*
 * Runs a serial exchange with an instrument, acknowledging each piece it receives and answering
 * queries with an order message. port_DataReceived collects incoming bytes as space-separated hex
 * in msg and moves each complete piece into MsgData. Once MsgData spans from 05 to 04, it is
 * passed to Insert. Insert unwraps the frames, stores result records through Mac_Observation and,
 * on a query record, calls sendMachineParam. That method builds the order into sendData and sends
 * 05. The same receive handler then answers each 06 with the next numbered frame and ends with 04,
 * keeping its progress in isTransfer, Prefix and strIndex.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Data;
using System.Text.RegularExpressions;

public class Evolis_Max
{
    public string RacNo;
    public string Pos;

    /// <summary>
    /// Replaced in load by the shared GlobalData.comPort, so every read and write below goes to
    /// that port.
    /// </summary>
    SerialPort port = new SerialPort();
    /// <summary>
    /// Hex of the piece being assembled; MsgData holds the pieces accepted since the opening 05.
    /// </summary>
    string msg = "";
    string Machine = "";
    string sendData = "";
    /// <summary>
    /// True from the 05 written by sendMachineParam until 04 is sent, while incoming 06 replies
    /// pull the outgoing frames.
    /// </summary>
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// Frame number placed after STX; counts 1 to 7 and then wraps to 0, so the seventh frame is
    /// followed by 0, then 1.
    /// </summary>
    int Prefix = 1;
    string MsgData = "";
    
    /// <summary>
    /// Index of the next sendData line to send; equals the line count once every line has gone out.
    /// </summary>
    int strIndex = 0;
	
	DataLog dlMsgLog= new DataLog();
	

    public void load()
    {

        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix="Trace";
        // With empty data no record can match, so nothing is stored; any error is logged by
        // Insert's catch.
        Insert("");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen)
            return;

        int n = port.BytesToRead;
        byte[] b = new byte[n];

        port.Read(b, 0, n);
        String indata = Util.ByteArrayToHexString(b).Trim();

        // A piece may arrive over several events, so each chunk is appended; "02 31" then "48 7C"
        // gives "02 31 48 7C".
        msg = msg.Trim() + " " + indata.Trim();
        msg = msg.Trim();
        dlMsgLog.GeneralLog("Evolis:".PadLeft(15, ' ') + Util.HexString2Ascii(indata));
        // The lone 05, each frame ending in 0D 0A, and the 04 are each moved into MsgData and
        // answered with 06.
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
            // A 06 from the other side drops partial data, so incoming pieces don't mix with
            // replies during a transfer.
            msg = "";
            MsgData = "";
        }
        MsgData = MsgData.Trim();
        // While an order is outgoing, a reply of exactly 06 pulls the next frame; any other reply
        // ends the transfer with 04 and resets the counters.
        if (isTransfer)
        {
            byte[] c;
            if (indata == "06")
            {
                // sendData ends in "\r" with no "\n", so its four records split into four parts;
                // after the fourth frame strIndex is 4 and the next 06 sends 04.
                if (sendData.Split('\n').Length == strIndex)
                {
                    string eBuf = Util.HexString2Ascii("04");
                    GlobalData.DisplayDataReading(eBuf);
                    c = Util.HexStringToByteArray("04");
                    Prefix = 1;
                    strIndex = 0;
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') +eBuf);
                    port.Write(c, 0, c.Length);
                    isTransfer = false;
                    sendData = "";
                }
                else
                {
                    // The frame number is prepended to the record, so Prefix 1 and "H|...\r" give
                    // "1H|...\r".
                    string str = Prefix + sendData.Split('\n')[strIndex];
                    Prefix = Prefix + 1;
                    if (Prefix > 7)
                        Prefix = 0;
                    strIndex++;
                    // The frame is STX, text, ETX, then the value Util.computeCheckSum gives for
                    // STX through ETX, then CR LF.
                    str = Convert.ToChar(2).ToString() + str + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + str + Convert.ToChar(3).ToString()) + "\r\n";

                    GlobalData.DisplayDataReading(str);
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + str);
                    c = System.Text.Encoding.ASCII.GetBytes(str);

                    port.Write(c, 0, c.Length);
                }
            }
            else
            {
                c = Util.HexStringToByteArray("04");
                port.Write(c, 0, c.Length);
                isTransfer = false;
                sendData = "";
                Prefix = 1;
                strIndex = 0;
            }
        } if (!MsgData.StartsWith("05"))
        {
            // Data not opened by 05 is dropped, so MsgData only grows while a 05-opened message is
            // in progress.
            MsgData = "";
            msg = "";
        }

        // A message counts as complete once MsgData runs from 05 to 04; Insert clears MsgData
        // before parsing it.
        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
        {
            DataLog dlog = new DataLog() { strPrefix = "Hex" };
            dlog.GeneralLog(MsgData);
            GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
            Insert(MsgData);

        }


    }

    public void Insert(string Data)
    {
        try
        {
            MsgData = "";
            // Removes the 05 and 04 codes from the hex, leaving frames that each end in CR LF once
            // converted.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            String[] arrData = Regex.Split(Data, "\r\n");
            Data = "";



            for (int i = 0; i < arrData.Length - 1; i++)
            {
                Data = Data + arrData[i].Substring(2, arrData[i].Length - 5);
            }


            // The joined frame texts are split back into records at each CR.
            arrData = Data.Split('\r');
           

            string labno = "";
            string param = "";
            string reading = "";
            Mac_Observation objMac = new Mac_Observation();
            
            for (int i = 0; i < arrData.Length; i++)
            {
                
                if (arrData[i].StartsWith("O|"))
                {
                    
					// The third field of an O record is the lab number used for the R records
					// after it.
					labno = arrData[i].Split('|')[2].Trim();
                }
                else if (arrData[i].StartsWith("R|"))
                {
                    
					
                    // Param is the fourth '!' part of field three and the reading is the first '!'
                    // part of field four; Param gets the machine name as prefix.
                    param = arrData[i].Split('|')[2].Split('!')[3].Trim();
                    reading = arrData[i].Split('|')[3].Split('!')[0].Trim();
					objMac.LabNo = labno;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + param;
                    objMac.Suffix = "";
                    objMac.Reading = reading;
					objMac.AddRecord();

                }
                else if (arrData[i].StartsWith("Q|"))
                {
                    // A query carries the lab number in the second '!' part of field three; its
                    // order is sent at once and the rest of the message is not read.
                    labno = arrData[i].Split('|')[2].Split('!')[1].Trim();
                    sendMachineParam(labno);
                    break;

                }
                
            }

            // Collected rows are saved only if at least one result was read.
            if(objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
            
        }
        catch (Exception ex)
        {
            // A parse error such as a missing field is logged, and none of the message's results
            // are saved, since saving happens last.
            DataLog dlog = new DataLog() { strPrefix = "Error" };
            dlog.GeneralLog(ex.GetBaseException().ToString());
        }

    }

    public void sendMachineParam(string RequestCode)
    {
        string param = "";
        int ptAge = 0;
        _RequestCode = RequestCode;
        // Each order row supplies one assay; patient fields are overwritten per row, so the last
        // row's values are sent.
        DataTable dtOrder = GlobalData.getOrder(RequestCode);
        StringBuilder strData = new StringBuilder();
        StringBuilder generalTest = new StringBuilder();
        string Name = "";
        string PatientUHID = "";
        string age = "";
        string gender = "";
        for (int i = 0; i < dtOrder.Rows.Count; i++)
        {
            if (!(dtOrder.Rows.Count - 1 == i))
            {
                // Assays are joined with a backslash, each prefixed "^^^", so assays 10 and 20
                // give "^^^10\^^^20".
                generalTest.Append("^^^" + dtOrder.Rows[i]["AssayNo"].ToString() + "\\");
            }
            else
            {
                generalTest.Append("^^^" + dtOrder.Rows[i]["AssayNo"].ToString() );
            }


            Name = dtOrder.Rows[i]["Pname"].ToString().Replace(" ", "") + "^";
            PatientUHID = dtOrder.Rows[i]["PatientID"].ToString();

            age = dtOrder.Rows[i]["Age"].ToString().Replace("-", "");
            int dob = Util.GetInt(dtOrder.Rows[i]["Age"].ToString().Replace("-", ""));
            int now = Util.GetInt(DateTime.Now.ToString("yyyymmdd"));
            ptAge = (now - dob) / 10000;
            gender = dtOrder.Rows[i]["Gender"].ToString();
            // Any gender text other than Male or Female is sent as U.
            if (gender == "Male")
            {
                gender = "M";
            }
            else if (gender == "Female")
            {
                gender = "F";

            }
            else
            {
                gender = "U";
            }
        }

        // With no order rows the test field falls back to "^^^0" and the patient fields stay
        // empty.
        if (generalTest.ToString() == "")
            generalTest.Append("^^^0");


        // Header, patient, order and terminator records; all but the last end in CR LF, and the
        // receive handler splits them into frames at each "\n".
        strData.Append("H|\\^&|||LaborEDV||||||||1|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
        strData.Append("P|1|" + PatientUHID + "||42670070||" + Name + "||" + age + "|" + gender + "|||||\r\n");
        strData.Append("O|1|" + RequestCode + "||" + generalTest.ToString() + "||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||||||||S||||||||||X\r\n");
        strData.Append("L|1|N\r");
        sendData = strData.ToString();

        new DataLog() { strPrefix = "Order" }.GeneralLog(sendData);
        Prefix = 1;
        // isTransfer must be set before 05 is written, because the other side's 06 reply is
        // handled in port_DataReceived.
        isTransfer = true;
        string buf=Util.HexString2Ascii("05");
        GlobalData.DisplayDataReading(buf);
        byte[] b;
        b = Util.HexStringToByteArray("05");

        port.Write(b, 0, b.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + buf);
    }


    private void SendACK()
    {
        

        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] b;
        b = Util.HexStringToByteArray("06");
        port.Write(b, 0, b.Length);
    }
}
