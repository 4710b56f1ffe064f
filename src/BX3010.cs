using System;
using System.Data;
using System.Linq;
using System.Text;
using System.IO.Ports;

public class BX3010
{
    public string RacNo;
    public string Pos;
    /// <summary>
    /// Shared serial port; load replaces this placeholder with GlobalData.comPort, so load must run
    /// before any data is sent or received.
    /// </summary>
    SerialPort port = new SerialPort();
    /// <summary>
    /// Space-separated hex bytes received so far but not yet classified as a complete control byte
    /// or frame; it may span several DataReceived events.
    /// </summary>
    string msg = "";
    string Machine = "";
    string sendData = "";
    /// <summary>
    /// True while an order built by sendMachineParam is being sent frame by frame; each incoming
    /// ACK advances it.
    /// </summary>
    bool isTransfer = false;
    String _RequestCode = "";
    /// <summary>
    /// Frame number placed before each outgoing frame's text; it counts 1 to 7 and then wraps to 0.
    /// </summary>
    Int32 Prefix = 1;
    /// <summary>
    /// Hex bytes of the current incoming session, from ENQ (05) through each frame to EOT (04).
    /// </summary>
    String MsgData = "";
    /// <summary>
    /// Index of the next line of sendData to send.
    /// </summary>
    Int32 strIndex = 0;
    DataLog dlMsgLog = new DataLog();
    public void load() 
    {
        Machine = Util.getApp("Machine");

        dlMsgLog.strPrefix = "Trace";

        GlobalData.OpenPort();
        GlobalData.DtrEnable = true;
        port = GlobalData.comPort;

        // From here on, all inbound bytes go through port_DataReceived.
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);            
    }

    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;
        
        int count = port.BytesToRead;

        byte[] bbInput = new byte[count];


        port.Read(bbInput, 0, count);

        string Data = Util.ByteArrayToHexString(bbInput).Trim();
        // Appending with a single space keeps msg in the same "02 31 ..." form as Data, so the
        // StartsWith and EndsWith checks below can match.
        msg = msg.Trim() + " " + Data.Trim();
        msg = msg.Trim();

        dlMsgLog.GeneralLog("BX3010:".PadLeft(15, ' ')+ Util.HexString2Ascii(Data));

        if (msg == "05")
        {
            //ENQ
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
            //EOT

            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
             
        }
        else if (msg.Contains("06"))
        {
            //ACK
           
            msg = "";
           
            MsgData = "";
        }

        MsgData = MsgData.Trim();

        if (isTransfer)
        {
            // Only the bytes from this read are compared, so the ACK must arrive alone in one read
            // to advance the transfer.
            if (Data == "06")
            {
                // sendData ends its records with "\r\n" and ends with "L|1\r", so Split('\n')
                // gives five pieces (H, P, O, C, L). EOT is sent after the fifth frame is
                // acknowledged.
                if (sendData.Split('\n').Length == strIndex)
                {
                    GlobalData.DisplayDataReading(Util.HexString2Ascii("04")); 
                    byte[] response = Util.HexStringToByteArray("04");
                    Prefix = 1;
                    strIndex = 0;
                   
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                    port.Write(response, 0, response.Length);
                    isTransfer = false;
                    sendData = "";
                }
                else
                {
                    // Each piece keeps its trailing "\r", so the record text ends with CR before
                    // ETX.
                    String Data1 = Prefix + sendData.Split('\n')[strIndex];
                    Prefix++;
                    if(Prefix > 7)Prefix = 0;
                    strIndex++;

                    // Frame layout is STX, frame number, text, ETX, checksum, CR LF; the checksum
                    // is computed over STX through ETX.
                    Data1 = Convert.ToChar(2) + Data1 + Convert.ToChar(3) + Util.computeCheckSum(Convert.ToChar(2) + Data1 + Convert.ToChar(3)) + "\r\n";
                    GlobalData.DisplayDataReading(Data1);
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Data1);
                     byte[] status = System.Text.Encoding.ASCII.GetBytes(Data1);

                     port.Write(status,0,status.Length);
                }
            }
            else
            {
                // Any reply other than ACK ends the transfer with EOT and resets the frame state.
                byte[] response = Util.HexStringToByteArray("04");

                port.Write(response, 0, response.Length);

               isTransfer = false;
                sendData = "";
                Prefix = 1;
                strIndex = 0;
            }
        }

        // Bytes that arrive outside an ENQ-started session are discarded.
        if (!MsgData.StartsWith("05"))
        {
            MsgData = "";
            msg = "";
        }
 
        // A session that runs from ENQ to EOT is complete, and it is logged, displayed and parsed.
        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
        {
            DataLog objWriteLog = new DataLog();
            objWriteLog.strPrefix = "Hex";
            objWriteLog.GeneralLog(MsgData);
            GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
            Insert(MsgData);
        }
    }

    public void Insert(String Data)
    {
        try
        {
            MsgData = "";
            // Removes the ENQ and EOT markers before the hex is converted back to text.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            String[] data = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");

            Data = "";
            // The last element after the final CR LF is empty and is skipped. Substring(2,
            // Length-5) removes the STX and frame number at the front and the ETX and two checksum
            // characters at the end. For example, "\x021R|1|^^^GLU|5.2\r\x03AB" becomes
            // "R|1|^^^GLU|5.2\r".
            for (int j = 0; j < data.Length - 1; j++)
            {
                Data += data[j].Substring(2, data[j].Length - 5);

            }

            // The frame texts are joined and then split into records on CR; the piece after the
            // last CR is ignored by the loop below.
            data = Data.Split('\r');

            String refLabNo = "", refParam = "", Reading = "";
            
            Mac_Observation objmac = new Mac_Observation();
            for (int j = 0; j < data.Length - 1; j++)
            {
                if (data[j].StartsWith("O|"))
                {
                    // For an O record, the lab number is field 2, and it applies to the R records
                    // that follow.
                    refLabNo = data[j].Split('|')[2].Trim();
                }
                else if (data[j].StartsWith("R|"))
                {
                    // For "R|1|^^^GLU|5.2", field 2 split on '^' gives GLU at index 3, and field 3
                    // gives the reading 5.2.
                    refParam = data[j].Split('|')[2].Split('^')[3].Trim();

                    Reading = data[j].Split('|')[3].Trim();


                    objmac.LabNo = refLabNo;
                    objmac.Machine = Machine;
                    objmac.Param = Machine + "_" + refParam;
                    objmac.Suffix = "";
                    objmac.Reading = Reading;
                    objmac.AddRecord();
                }
                else if (data[j].StartsWith("Q|"))
                {
                    refLabNo = data[j].Split('|')[2].Trim();
                    // A Q record is a host query. The order reply starts at once, and parsing
                    // stops at that record.
                    sendMachineParam(refLabNo);
                    break;
                }
            }

            // Stored results are saved only when at least one R record was added.
            if (objmac.dtRecord.Rows.Count > 0)
            {
                objmac.Insert();
            }
        }
        catch (Exception exp)
        {
            DataLog objWriteLog = new DataLog();
            objWriteLog.strPrefix = "Error";
            objWriteLog.GeneralLog(exp.GetBaseException().ToString());
        }
    }

    public void sendMachineParam(String RequestCode)
    {
        String MessageType = "";
        Int32 Type = 0;
        _RequestCode = RequestCode;
        DataTable objOrder = GlobalData.getOrder(RequestCode);
        System.Text.StringBuilder sbHeader = new System.Text.StringBuilder();
        System.Text.StringBuilder sbParamCode = new System.Text.StringBuilder();
        String PatientID = "", Name = "", Age = "", Gender = "";
        for (int i = 0; i < objOrder.Rows.Count; i++)
        {
            if (!(objOrder.Rows.Count-1 == i))
            {
                // Assay codes are joined with a backslash; for AssayNo 12 and 15 this gives
                // "^^^12\^^^15".
                sbParamCode.Append("^^^" + objOrder.Rows[i]["AssayNo"].ToString() + "\\");
            }
            else
            {
                sbParamCode.Append("^^^" + objOrder.Rows[i]["AssayNo"].ToString());
            }

            // Patient fields are overwritten on each row, so the values from the last row are the
            // ones sent.
            Name = objOrder.Rows[i]["Pname"].ToString().Replace(" ", "");
            PatientID = objOrder.Rows[i]["PatientID"].ToString();
            Age = objOrder.Rows[i]["Age"].ToString().Replace("-", "");

            Int32 age = Util.GetInt(objOrder.Rows[i]["Age"].ToString().Replace("-", ""));

            Int32 today = Util.GetInt(DateTime.Now.ToString("yyyymmdd"));

            Type = (today - age) / 10000;
            Gender = objOrder.Rows[i]["Gender"].ToString();
            if (Gender == "Male")
            {
                Gender = "M";
            }
            else if (Gender == "Female")
            {
                Gender = "F";
            }
            else
            {
                Gender = "U";
            }
        }

        // An order with no rows still sends a single test code of 0.
        if (sbParamCode.ToString() == "") sbParamCode.Append("^^^0");
        sbHeader.Append("H|\\^&|||HOST|||||||||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");

        sbHeader.Append("P|1|" + PatientID + "||" + Name + "||" + Age + "|" + Gender + "|Rac1|||||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|1||||||||||\r\n");
        sbHeader.Append("O|1|" + RequestCode + "||" + sbParamCode.ToString() + "||||||||||||01\r\n");
        sbHeader.Append("C|1|I||G\r\n");
        sbHeader.Append("L|1\r");

        sendData = sbHeader.ToString();
        DataLog objWriteLog = new DataLog();
        objWriteLog.strPrefix = "Order";
        objWriteLog.GeneralLog(sendData);
        Prefix = 1;
        // Sends ENQ; port_DataReceived then sends each frame as the instrument ACKs it.
        isTransfer = true;

        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));

        byte[] response = Util.HexStringToByteArray("05");
        port.Write(response, 0, response.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }

    /// <summary>
    /// Sends a single ACK byte, which the instrument waits for after ENQ, each frame, and EOT.
    /// </summary>
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));

        byte[] response = Util.HexStringToByteArray("06");

        port.Write(response, 0, response.Length);

    }


}
