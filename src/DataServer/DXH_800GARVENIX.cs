/*
 * Runs an ASTM-style session with an analyser on the shared serial port, storing results and
 * answering queries with orders. port_DataReceived buffers hex in msg and MsgData, acknowledges
 * ENQ and each frame ending in CR LF, and passes a session running from ENQ to EOT to Insert.
 * Insert strips the framing, stores R records under the latest O lab number and calls
 * SendMachineParam for each Q record it meets. SendMachineParam fills sendData and sets
 * isTransfer; the handler then answers each 06 from the analyser with the next numbered frame and
 * finally EOT.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;

namespace DataServer
{
    public class DXH_800GARVENIX
    {
        private SerialPort port = new SerialPort();
        private string msg = "";
        private String Machine = "";
        public String RacNo;
        public String Pos;

        private string sendData = "";
        private bool isTransfer = false;
        /// <summary>
        /// Set to the request code of the order being sent.
        /// </summary>
        private string _RequestCode = "";
        int Prefix = 1;
        private string MsgData = "";
        private int strIndex = 0;
        DataLog dlMsgLog = new DataLog();
        public void load()
        {
            Machine = Util.getApp("Machine");
            dlMsgLog.strPrefix = "Trace";
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (port.IsOpen)
            {
                int bytes = port.BytesToRead;
                byte[] hex = new byte[bytes];
                port.Read(hex, 0, bytes);
                string datahex = Util.ByteArrayToHexString(hex).Trim();
                msg = msg.Trim() + " " + datahex.Trim();
                msg = msg.Trim();
                dlMsgLog.GeneralLog(("DxH_800:").PadLeft(15, ' ') + Util.HexString2Ascii(datahex));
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
                else if (msg.StartsWith("04") && !msg.StartsWith("04 05"))
                {
                    MsgData = MsgData + " " + msg;
                    msg = "";
                    
                }
                else if (msg.StartsWith("04 05"))
                {                    
                    // EOT and a new ENQ in one chunk are appended and the ENQ acknowledged;
                    // MsgData then ends in "05", so the completion check below does not fire for
                    // this chunk.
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
                if (isTransfer)
                {
                    // During a transfer only a chunk of exactly 06 moves it on; any other chunk
                    // sends EOT and resets sendData, Prefix and strIndex.
                    if (datahex == "06")
                    {
                        // The order has five lines (H, P, O, C, L), so after five frames strIndex
                        // is 5 and the sixth ACK is answered with EOT.
                        if (sendData.Split('\n').Length == strIndex)
                        {
                            GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                            byte[] hex1 = Util.HexStringToByteArray("04");
                            Prefix = 1;
                            strIndex = 0;
                            dlMsgLog.GeneralLog(("Host:").PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                            port.Write(hex1, 0, hex1.Length);
                            isTransfer = false;
                            sendData = "";
                        }
                        else
                        {
                            // Frame number plus one line, trailing CR kept; Prefix runs 1 to 7 and
                            // then wraps to 0.
                            string Frame = Prefix + sendData.Split('\n')[strIndex];
                            Prefix++;
                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }
                            strIndex++;
                            // Wraps the frame in STX (char 2) and ETX (char 3), then appends
                            // Util.computeCheckSum of the STX-to-ETX text and CR LF.
                            Frame = Convert.ToChar(2) + Frame + Convert.ToChar(3) + Util.computeCheckSum(Convert.ToChar(2) + Frame + Convert.ToChar(3)) + "\r\n";
                            GlobalData.DisplayDataReading(Frame);                            
                            dlMsgLog.GeneralLog(("Host:").PadLeft(15, ' ') + Frame);
                            byte[] hex2 = System.Text.Encoding.ASCII.GetBytes(Frame);
                            port.Write(hex2, 0, hex2.Length);

                        }
                    }
                    else
                    {
                        byte[] hex1 = Util.HexStringToByteArray("04");
                        port.Write(hex1, 0, hex1.Length);
                        isTransfer = false;
                        sendData = "";
                        Prefix = 1;
                        strIndex = 0;

                    }
                }
                // Data not preceded by ENQ is dropped, so stray bytes never reach Insert.
                if (!MsgData.StartsWith("05"))
                {
                    MsgData = "";
                    msg = "";
                }
                if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
                {

                    DataLog dlHex = new DataLog() { strPrefix = "Hex" };
                    dlHex.GeneralLog(MsgData);
                    GlobalData.DisplayData(Util.HexString2Ascii(MsgData));

                    // Insert clears MsgData itself, and msg is already empty from the EOT branch.
                    Insert(MsgData);
                }
            }
        }
        public void Insert(string Data)
        {
            try
            {
                MsgData = "";
                Data = Data.Replace("05", "").Replace("04", "").Trim();
                Data = Util.HexString2Ascii(Data);
                string[] strArries = Regex.Split(Data, "\r\n");
                Data = "";
                for (int indexFrame = 0; indexFrame < strArries.Length-1; indexFrame++)
                {
                    // Drops the first two characters (STX and frame number) and the last three
                    // (ETX and the two checksum characters), then joins the frame texts.
                    Data += strArries[indexFrame].Substring(2, strArries[indexFrame].Length - 5);
                }
                string[] strValues = Data.Split('\r');

                string LabNo = "";
                string reading = "";
                string param = "";
                Mac_Observation objMac = new Mac_Observation();
                for (int index = 0; index < strValues.Length; index++)
                {
                    if (strValues[index].StartsWith("O|"))
                    {
                        LabNo = strValues[index].Split('|')[2].Trim();
                    }
                    else if (strValues[index].StartsWith("R|"))
                    {
                        // For "R|1|!!!AB|7.5!...", field 2 split on '!' gives "", "", "", "AB", so
                        // param is "AB"; the first component of field 3 gives reading "7.5".
                        param = strValues[index].Split('|')[2].Split('!')[3].Trim();
                        reading = strValues[index].Split('|')[3].Split('!')[0].Trim();                     
                        objMac.LabNo = LabNo;
                        objMac.Machine = Machine;
                        objMac.Param = Machine + "_" + param;
                        objMac.Suffix = "";
                        objMac.Reading = reading;
                        objMac.AddRecord();
                    }
                    else if (strValues[index].StartsWith("Q|"))
                    {
                        // For "Q|1|!12345" the request code is "12345"; parsing goes on, so a
                        // later Q record in the same session replaces sendData and sends ENQ
                        // again.
                        LabNo = strValues[index].Split('|')[2].Split('!')[1].Trim();
                        
                        SendMachineParam(LabNo);
                    }
                }
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();

                }
            }
            catch (Exception exInsert)
            {
                DataLog dlInsert = new DataLog() { strPrefix = "Error" };
                dlInsert.GeneralLog(exInsert.GetBaseException().ToString());
            }
        }
        public void SendMachineParam(string RequestCode)
        {
            try
            {
                _RequestCode = RequestCode;
                // Order rows come from GlobalData.getOrder for the request code.
                System.Data.DataTable dt = GlobalData.getOrder(RequestCode);
                System.Text.StringBuilder strOrder = new System.Text.StringBuilder();
                System.Text.StringBuilder strAssayNo = new System.Text.StringBuilder();
                string pname = "";
                string gender = "";
                for (int iOrder = 0; iOrder < dt.Rows.Count; iOrder++)
                {
                    // Every assay is written as "!!!" plus its number with '\' between repeats;
                    // gender is taken from the last row.
                    if ((dt.Rows.Count - 1)!=iOrder)
                    {
                        strAssayNo.Append("!!!" + dt.Rows[iOrder]["AssayNo"].ToString() + "\\");
                    }
                    else
                    {
                        strAssayNo.Append("!!!" + dt.Rows[iOrder]["AssayNo"].ToString());
                    }
                    pname = dt.Rows[iOrder]["Pname"].ToString().Replace(" ", "") + "!!";
                    string pFname = dt.Rows[iOrder]["Pname"].ToString();

                    gender = dt.Rows[iOrder]["Gender"].ToString(); ;
                    // "Male" and "Female" become M and F; any other value becomes U.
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
                // With no order rows a single assay "!!!CD" is used, so every query still gets an
                // order record.
                if (strAssayNo.ToString() == "")
                {
                    strAssayNo.Append("!!!CD");
                }

                // Header and order record carry the current time as yyyyMMddHHmmss; the P record
                // carries the request code and the mapped gender.
                strOrder.Append("H|\\!~|||LISHOST|||||||P|LIS2-A|"+DateTime.Now.ToString("yyyyMMddHHmmss")+"\r\n");
                strOrder.Append("P|1||" + RequestCode + "|||||" + gender+ "|||||\r\n");
                strOrder.Append("O|1|" + RequestCode + "||" + strAssayNo.ToString() + "|R|"+DateTime.Now.ToString("yyyyMMddHHmmss")+"|||||A||||Whole blood\r\n");
                strOrder.Append("C|1|L||G\r\n");
                strOrder.Append("L|1|N\r");
                sendData = strOrder.ToString();
                DataLog dlOrder = new DataLog() { strPrefix = "Order" };
                dlOrder.GeneralLog(sendData);
                Prefix = 1;
                // Only ENQ is written here; the frames follow as the analyser's ACKs arrive, and
                // any exception is only shown on the display.
                isTransfer = true;                
                dlMsgLog.GeneralLog(("Host:").PadLeft(15, ' ') + Util.HexString2Ascii("05"));//Start
                byte[] hex = Util.HexStringToByteArray("05");
                port.Write(hex, 0, hex.Length);

            }
            catch (Exception exp)
            {
                GlobalData.DisplayDataReading("OrderError: " + exp.Message);
            }

        }
        /// <summary>
        /// Writes one ACK byte 06 to the shared port and traces it.
        /// </summary>
        private void SendACK()
        {
            dlMsgLog.GeneralLog(("Host:").PadLeft(15, ' ') + Util.HexString2Ascii("06"));
            byte[] hex = Util.HexStringToByteArray("06");
            port.Write(hex, 0, hex.Length);
        }
    }
}
