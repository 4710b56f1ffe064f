/*
 * Handles an instrument on the shared serial port in both directions with ASTM-style framing.
 * Incoming chunks are buffered as hex, and ENQ, each frame and EOT are all acknowledged; a buffer
 * running from 05 to 04 is passed to Insert. Insert stores R records under the O record's lab
 * number and, on the first Q record, stops reading and calls sendMachineParam. That method puts
 * unframed records separated by '\n' into sendData and sends ENQ. Each ACK then frames and sends
 * the next record with a rolling frame number in Prefix and a checksum; strIndex counts the
 * records sent. Any reply other than a plain ACK during a transfer ends it with EOT.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Data;


    public class imulite2000
    {

        private SerialPort port = new SerialPort();
        string msg = "";
        private string Machine = "";
        string sendData = "";
        bool isTransfer = false;
        string _RequestCode = "";
        int Prefix = 1;
        DataLog dlMsgLog = new DataLog();
        public string RacNo;
        public string Pos;
        public void load()
        {
         

            Machine = Util.getApp("Machine");
            dlMsgLog.strPrefix = "Trace";
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        { if (!port.IsOpen) return;

        // Reads only the bytes available now; a frame may span several events.
        int bytes = port.BytesToRead;
        byte[] buffer = new byte[bytes];
        port.Read(buffer, 0, bytes);

        string data = Util.ByteArrayToHexString(buffer).Trim();
        
        msg = msg.Trim() + " " + data.Trim();
        msg = msg.Trim();
        dlMsgLog.GeneralLog("imulite2000_BI:".PadLeft(15, ' ')  + Util.HexString2Ascii(data));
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
                if (isTransfer)
                {
                    byte[] IACK;
                    if (data == "06")
                    {
                        // sendData ends with "L|1|N\r" and has no final '\n', so four records give
                        // four pieces. ACKs one to four send them, and the fifth ACK sends EOT.
                        string[] strCounter = sendData.Split('\n');
                        if (strCounter.Length == strIndex)
                        {
                            GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                            IACK = Util.HexStringToByteArray("04");
                            Prefix = 1; strIndex = 0;
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                            port.Write(IACK, 0, IACK.Length);
                            isTransfer = false;
                            sendData = "";
                        }
                        else
                        {
                            // Pieces keep their trailing CR from "\r\n", so each frame holds the
                            // frame number, the record text and CR.
                            string out_Data = Prefix + sendData.Split('\n')[strIndex];
                            Prefix++;
                            // Frame numbers run 1 to 7 and then wrap to 0.
                            if (Prefix > 7)
                                Prefix = 0;
                            strIndex++;
                            // The checksum is computed over STX, the text and ETX, then appended
                            // before CRLF.
                            out_Data = Convert.ToChar(2) + out_Data + Convert.ToChar(3) + Util.computeCheckSum(Convert.ToChar(2) + out_Data + Convert.ToChar(3)) + "\r\n";
                            GlobalData.DisplayDataReading(out_Data);
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + out_Data);
                            IACK = System.Text.Encoding.ASCII.GetBytes(out_Data);
                            port.Write(IACK, 0, IACK.Length);
                        }
                    }
                    else
                    {
                        // A chunk that is not exactly "06" during a transfer ends it with EOT and
                        // resets the frame counters.
                        IACK = Util.HexStringToByteArray("04");
                        port.Write(IACK, 0, IACK.Length);
                        isTransfer = false;
                        sendData = "";
                        Prefix = 1;
                        strIndex = 0;
                    }
            
            }


            // Only a session that begins with ENQ is kept.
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

        public void Insert(string Data)
        {
            // The raw hex of each session is logged before parsing.
            new DataLog() { strPrefix = "Hex" }.GeneralLog(Data);
            try
            {
                MsgData = "";
                Data = Data.Replace("05", "").Replace("04", "").Trim();
                Data = Util.HexString2Ascii(Data);
                string[] str = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");

                Data = "";
                for (int i = 0; i <= str.Length-2; i++)
                {
                    // Drops STX and the frame digit at the front and ETX plus two checksum
                    // characters at the end, leaving record text that ends in CR.
                    Data += str[i].Substring(2, str[i].Length - 5);
                }
                
                string[] strdata = Data.Split('\r');
                string LabNo = "";
                string para = "";
                string read = "";
                Mac_Observation objMac = new Mac_Observation();
                // Stops before the last piece, which is the text after the final CR.
                for (int i = 0; i < strdata.Length-1; i++)
                {
                    if (strdata[i].StartsWith("O|"))
                    {
                        // The whole of field 2, with any components, is used as the lab number.
                        LabNo = strdata[i].Split('|')[2].Trim();
                    }
                    else if (strdata[i].StartsWith("R|"))
                    {
                        // The test code is component 3 of field 2; the reading is all of field 3.
                        para = strdata[i].Split('|')[2].Split('^')[3].Trim();
                        read = strdata[i].Split('|')[3].Trim();

                        objMac.LabNo = LabNo;
                        objMac.Machine = Machine;
                        objMac.Param = Machine + "_" + para;
                        objMac.Suffix = "";
                        objMac.Reading = read.Trim();
                        objMac.AddRecord();
                    }
                    else if (strdata[i].StartsWith("Q|"))
                    {

                        LabNo = strdata[i].Split('|')[2].Split('^')[1].Trim();
                    sendMachineParam(LabNo);
                        // Processing stops at the first query, but results gathered before it are
                        // still inserted below.
                        break;
                    }


                }
                if (objMac.dtRecord.Rows.Count > 0)
                    objMac.Insert();
            }
            catch (Exception ex)
            {
               dlMsgLog.strPrefix = "insert";
                dlMsgLog.GeneralLog(ex.ToString());
            }

        }
        #region send to machine
        /// <summary>
        /// Builds the order session as plain records and starts the transfer; framing happens later
        /// in port_DataReceived.
        /// </summary>
        public void sendMachineParam(string RequestCode)
        {
            string _RequestCode1 = "";
            _RequestCode = RequestCode.Trim();
            DataTable dt = GlobalData.getOrder(RequestCode);

            StringBuilder sbHeader = new StringBuilder();
            StringBuilder sbOrderInfo = new StringBuilder();
            string pName = "";
            string AID = "";
            string Age = "";
            string Gender = "";

            for (int i = 0; i < dt.Rows.Count; i++)
            {

                // Assays are joined with a backslash and no trailing '^', so A and B give
                // "^^^A\^^^B".
                if (!(dt.Rows.Count - 1 == i))
                    sbOrderInfo.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "\\");
                else
                    sbOrderInfo.Append("^^^" + dt.Rows[i]["AssayNo"].ToString());
                pName = dt.Rows[i]["Pname"].ToString();
                AID = dt.Rows[i]["PatientID"].ToString();
                Age = dt.Rows[i]["Age"].ToString();
                Gender = dt.Rows[i]["Gender"].ToString();
            }
            // With no order rows the O record gets "^^^0", so the test field is never empty.
            if (sbOrderInfo.ToString() == "")
                sbOrderInfo.Append("^^^0");
     
            // Every record but the last ends with "\r\n", which makes the '\n' split give exactly
            // one piece per record.
            sbHeader.Append("H|\\^&||||111 Canfield Ave^Randolph^NJ^07869||(201)927-2828|N81|||P|1|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
            sbHeader.Append("P|1|" + RequestCode + "|||||||||||\r\n");
            sbHeader.Append("O|1|" + RequestCode + "||" + sbOrderInfo.ToString() + "|R|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||||| \r\n");
            sbHeader.Append("L|1|N\r");
            sendData = sbHeader.ToString();
            new DataLog() { strPrefix = "Order" }.GeneralLog(sendData);
            // Prefix restarts at 1 for each session, and isTransfer is set before ENQ so the first
            // ACK goes to frame sending.
            Prefix = 1;
            isTransfer = true;
            GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
            byte[] ByteCOde = Util.HexStringToByteArray("05");
            port.Write(ByteCOde, 0, ByteCOde.Length);
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ')  + Util.HexString2Ascii("05"));
        }
        #endregion
        #region
        string MsgData = "";
        /// <summary>
        /// Number of records of sendData sent so far; it is reset to 0 when EOT is sent or the
        /// transfer is aborted.
        /// </summary>
        int strIndex = 0;
        void SendACK()
        {
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
            byte[] ByteCOde = Util.HexStringToByteArray("06");
            port.Write(ByteCOde, 0, ByteCOde.Length);
        }
        #endregion
    }
