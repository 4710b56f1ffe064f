/*
 * Runs the host side of an ASTM serial link with an analyzer. Incoming bytes become
 * space-separated hex text, are collected per frame and acknowledged, and a full ENQ-to-EOT
 * message is parsed into results or answered with orders. load must run first to open the shared
 * GlobalData port and attach the DataReceived handler. Receiving and sending share msg, MsgData
 * and the transfer fields. An order upload started by sendMachineParam is then advanced one frame
 * per ACK inside the same handler, until EOT.
 */
using DataServer;
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Windows.Forms;
using System.Data;
using System.Net.Sockets;
using System.Diagnostics;
using MySql.Data.MySqlClient;

 
public class BACTALERT
{
    /// <summary>
    /// load replaces this with the shared GlobalData.comPort, which is the port actually read and
    /// written.
    /// </summary>
    SerialPort port = new SerialPort();
    
    /// <summary>
    /// Records to upload, each ending in "\r\n"; splitting on '\n' leaves one trailing empty
    /// element, which the frame loop counts on.
    /// </summary>
    string sendData = "";
    /// <summary>
    /// Set from sendMachineParam's ENQ until the final EOT or an abort; while set, each received
    /// chunk is taken as the reply to the last thing sent.
    /// </summary>
    bool isTransfer = false;
    /// <summary>
    /// ASTM frame number written before each outgoing record.
    /// </summary>
    int Prefix = 1;
    /// <summary>
    /// Hex text received since the last recognised unit; it is kept across events because a frame
    /// can arrive in several chunks.
    /// </summary>
    string msg = "";
    string Machine = "";
    int preFix = 1;
    int startIndex = 0;
    /// <summary>
    /// Hex text of the whole incoming message, which must begin with ENQ ("05").
    /// </summary>
    string MsgData = "";
    public void load()
    {
        // Machine is passed to the order query and prefixes every stored parameter name.
        Machine = Util.getApp("Machine");

        dlMsgLog.strPrefix = "Trace";
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    /// <summary>
    /// Index into the split sendData of the next record to frame.
    /// </summary>
    int strIndex = 0;
    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {

        if (!port.IsOpen) return;
        int bytes = port.BytesToRead;
        byte[] buffer = new byte[bytes];
        port.Read(buffer, 0, bytes);
        string hexValue = Util.ByteArrayToHexString(buffer);
        hexValue = hexValue.Trim();
        // Chunks are joined with single spaces so the buffer keeps the "XX XX" form that the
        // checks below compare against.
        msg = msg.Trim() + " " + hexValue.Trim();
        msg = msg.Trim();
         
         
         dlMsgLog.GeneralLog("BACTALERT:".PadLeft(15, ' ') + Util.HexString2Ascii(hexValue));  
        // Only an exact lone ENQ opens a message.
        if (msg == "05")
        {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }//ENQ Start 
        else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
        {
            // A frame counts as complete once it starts with STX and ends with CR LF; a partial
            // frame fails this test and waits in msg for the next chunk.
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("04"))
        {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }//EOT Start
        else if (msg.Contains("06"))
        {
            // An ACK from the analyzer, sent in reply to our own frames, drops the buffered text;
            // the transfer block below reads hexValue, not msg.
            msg = "";
            MsgData = "";
        }
        MsgData = MsgData.Trim();
        if (isTransfer)
        {
            if (hexValue == "06")
            {
                // Example: H, P, two O and L records split into six elements, so after ACKs for
                // ENQ and five frames strIndex is 5 and EOT is sent.
                if (sendData.Split('\n').Length - 1 == strIndex)
                {
                    GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                    byte[] sendB = Util.HexStringToByteArray("04");
                    Prefix = 1;
                    strIndex = 0;
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                    port.Write(sendB, 0, sendB.Length);
                    isTransfer = false;
                    sendData = "";
                }
                else
                {
                    // Each record keeps its trailing '\r' from the split, so the frame text ends
                    // in CR before ETX.
                    string frame = Prefix + sendData.Split('\n')[strIndex];
                    Prefix++;
                    // Frame numbers run 1 to 7, then 0, 1, and so on.
                    if (Prefix > 7) Prefix = 0;
                    strIndex++;
                    // The checksum covers STX through ETX; the frame is STX, number, record, ETX,
                    // two checksum characters, CR LF.
                    frame = Convert.ToChar(0x02).ToString() + frame + Convert.ToChar(0x03) + Util.computeCheckSum(Convert.ToChar(0x02).ToString() + frame + Convert.ToChar(0x03)) + "\r\n";
                    GlobalData.DisplayDataReading(frame);
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + frame);
                    byte[] sendBn = System.Text.Encoding.ASCII.GetBytes(frame);
                    port.Write(sendBn, 0, sendBn.Length);
                }
            }
            else
            {
                // Any reply other than a lone ACK ends the upload with EOT and resets the
                // counters, so the next upload starts at frame 1.
                byte[] sendBn = Util.HexStringToByteArray("04");
                port.Write(sendBn, 0, sendBn.Length);
                isTransfer = false;
                sendData = "";
                Prefix = 1;
                strIndex = 0;
            }
        }
        // Text collected without a leading ENQ is discarded, so stray bytes cannot start a
        // message.
        if (!MsgData.StartsWith("05"))
        {
            MsgData = "";
            msg = "";
        }
        // A message is complete when it runs from ENQ to EOT; Insert clears both buffers.
        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
        {
            GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
            Insert(MsgData);
        }
    }

    public void Insert(string Data)
    {
        msg = "";
        MsgData = "";
         
        try
        {
            // Because the tokens are space-separated, removing the ENQ, EOT and STX tokens leaves
            // each frame's number, text, ETX, checksum and CR LF.
            Data = Data.Replace("05", "").Replace("04", "").Replace("02", "");
            Data = Util.HexString2Ascii(Data.Trim());
            // Each line begins with its frame-number digit, which Substring(1) skips; the loop
            // bound skips the empty element after the last LF.
            string[] lines = Data.Split('\n');
            string LabNo = "";
            Mac_Observation objMac = new Mac_Observation();
            for (int index = 0; index < lines.Length - 1; index++)
            {
                if (lines[index].Substring(1).StartsWith("O|"))
                {
                    // Field 2 of an order record is the specimen number; it applies to every
                    // following result until the next O record.
                    LabNo = lines[index].Split('|')[2].Trim();                    
                }
                else if(lines[index].Substring(1).StartsWith("Q|"))
                {
                    LabNo = lines[index].Split('|')[2].Trim();
                    // A query record is answered with orders, and parsing of this message stops.
                    sendMachineParam(LabNo);
                    break;
                }
                else
                {
                    string param = "";
                    string readings = "";
                     
                    if (lines[index].Substring(1).StartsWith("R|") && lines[index].Contains("^^^"))
                    {
                        string Ass = lines[index].Split('|')[2].Trim();
                        if (Ass.Contains("^^^"))
                        {
                            // Example: field 2 "^^^A^B^GROWTH" splits into six parts, and index 5
                            // is "GROWTH"; a reading of "+" is stored as POSITIVE under Machine +
                            // "_GROWTH".
                            param = lines[index].Split('|')[2].Split('^')[5].Trim();
                            readings = lines[index].Split('|')[3].Trim();
                             
                            if (readings == "-")
                            {
                                readings = "NEGATIVE";
                            }
                            else if (readings == "+")
                            {
                                readings = "POSITIVE";
                            }
                            objMac.LabNo = LabNo;
                            objMac.Machine = Machine;
                            objMac.Param =Machine+"_"+ param;
                            objMac.Suffix = "";
                            objMac.Reading = readings;
                            objMac.AddRecord();
                        }
                        else
                        {
                            // When field 2 lacks "^^^" but the line has it, the test id and the
                            // reading are taken one field later.
                            param = lines[index].Split('|')[3].Split('^')[5].Trim();
                            readings = lines[index].Split('|')[4].Trim();

                            if (readings == "-")
                            {
                                readings = "NEGATIVE";
                            }
                            else if (readings == "+")
                            {
                                readings = "POSITIVE";
                            }
                            objMac.LabNo = LabNo;
                            objMac.Machine = Machine;
                            objMac.Param = Machine + "_" + param;
                            objMac.Suffix = "";
                            objMac.Reading = readings;
                            objMac.AddRecord();
                        }
                    }
                     
                }

            }
            // This objMac is a fresh local instance per call, not the class field; AddRecord
            // buffers rows, which are written only if any result was found.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
        }
        catch (Exception e1)
        {
            // Parse and database errors are logged, not rethrown, so the serial handler keeps
            // running.
            DataLog dl = new DataLog();
            dl.strPrefix = "Exception";
            dl.GeneralLog(e1.GetBaseException().ToString());
        }
    }

    Mac_Observation objMac = new Mac_Observation();
    DataLog dlMsgLog = new DataLog();
    public void sendMachineParam(string RequestCode)
    {
         
        int i = 1;
        // The request code is escaped before it is placed in the CALL text.
        DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + MySqlHelper.EscapeString(RequestCode ?? "") + "','') ");
        StringBuilder strBuilder = new StringBuilder();
        StringBuilder strBuilderT = new StringBuilder();
        string  frame = "";
        if (dt.Rows.Count != 0)
        {
            for (int j = 0; j < dt.Rows.Count; j++)
            {
                string assayNo;
                if (dt.Rows.Count - 1 != j)
                {
                     assayNo = "^^^" + dt.Rows[j]["AssayNo"].ToString();
                     
                }
                else
                {
                    assayNo = "^^^" + dt.Rows[j]["AssayNo"].ToString();                    
                }
                string patientName = dt.Rows[j]["Pname"].ToString();
                string patientID = dt.Rows[j]["PatientID"].ToString();
                string patientAge = dt.Rows[j]["Age"].ToString();
                string patientSex = dt.Rows[j]["Gender"].ToString();

                // One O record per ordered assay, numbered from 1.
                frame = frame+"O|" + (i) + "|" + RequestCode + "||" + assayNo.ToString() + "|||||||||||^||||||||||O||||||\r\n";
                i++;
            }
        }
        else
        {
            strBuilderT.Append("^^^0");
        }
        // The upload is a header, one patient record, the orders and a terminator; with no rows it
        // goes out with no O records.
        strBuilder.Append("H|\\^&||||||||ACL9000||P|1|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
        strBuilder.Append("P|1||||^^^^|||||||||||||||||||||||||||||\r\n");
        strBuilder.Append(frame.ToString());
        strBuilder.Append("L|1|N\r\n");
        // Storing the text and setting isTransfer hands the upload to port_DataReceived; the ENQ
        // starts it, and the analyzer's ACK triggers the first frame.
        sendData = strBuilder.ToString();
        new DataLog() { strPrefix = "Order" }.GeneralLog(sendData);
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] sendB1 = Util.HexStringToByteArray("05");
        port.Write(sendB1, 0, sendB1.Length);       
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }

     
   
    /// <summary>
    /// Writes one ACK byte; it is called after each ENQ, complete frame and EOT.
    /// </summary>
    private void SendACK()
    {
        GlobalData.DisplayDataReading("ACK");
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] sendB = Util.HexStringToByteArray("06");
        port.Write(sendB, 0, sendB.Length);
    }

    /// <summary>
    /// Sums the character codes after the last STX up to and including the first ETX or ETB, and
    /// returns the total modulo 256 as two uppercase hex digits.
    /// </summary>
    public static String computeCheckSum(string frame)
    {
        string hex = "00";
        int checksum = 0;
        bool isLastChar = false;

        for (int i = 0; i < frame.Length; i++)
        {
            int chr = Convert.ToInt32(frame[i]);  // Get the ASCII-value for every character.
            switch (chr)
            {
                case 0x02:
                    // STX resets the sum, so STX and anything before it are left out.
                    checksum = 0;
                    break;
                case  0x03:
                    checksum += chr;
                    isLastChar = true;
                    break;
                case 0x17:
                    checksum += chr;
                    isLastChar = true;
                    break;
                default:
                    checksum += chr;
                    break;
            }
            // Characters after ETX or ETB are not counted.
            if (isLastChar) break;
        }
        checksum += 3;

        if (checksum > 0)
        {
            hex = Convert.ToString(checksum % 256, 16).ToUpper();  // From Decimal to Hex.
        }

        // Example: a total of 0x10A gives "A", which is padded to "0A".
        return ((hex.Length == 1) ? "0" + hex : hex);            // If the length is one, we ensure that a "0" is added to ensure double byte data.
    }
}
