/*
 * Handles an instrument on the shared serial port in both directions with ASTM-style framing.
 * Incoming chunks build up as hex in msg and move into MsgData one piece at a time: ENQ (05),
 * frames from STX (02) to CRLF, and EOT (04); ENQ and frames are acknowledged. A MsgData that
 * starts with 05 and ends with 04 is a full session and goes to Insert. Insert stores R records
 * under the lab number of the preceding O record and answers a Q record through sendMachineParam.
 * That method puts the whole framed order into sendData, sets isTransfer and sends ENQ. Each ACK
 * then releases one frame, and the ACK after the last frame leads to EOT.
 */
using System;
using System.IO.Ports;
using System.Data;
using System.Text;


    public class Immulite200_bid
    {
        DataLog dlMsgLog = new DataLog();
        private SerialPort Port = new SerialPort();
        string msg = "";
        private string Machine = "";
        string sendData = "";
        public void load()
        {
            Machine = Util.getApp("Machine");
            dlMsgLog.strPrefix = "Trace";
            GlobalData.OpenPort();
            Port = GlobalData.comPort;
            Port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }

        #region
        int Orderstart = 0;
        /// <summary>
        /// Set to 1 once the last frame has been acknowledged, so the same handler call sends EOT
        /// and then clears it.
        /// </summary>
        int Osent = 0;
        /// <summary>
        /// True from the ENQ sent by sendMachineParam until the instrument acknowledges the last
        /// frame; while true, an incoming ACK releases the next frame.
        /// </summary>
        bool isTransfer = false;
        string _RequestCode = "";
        int Prefix = 1;
        #endregion
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (Port.IsOpen)
            {
                DataLog dtl = new DataLog();
                // Reads into a fixed 240-byte buffer; bytes not filled stay zero, and removing
                // "00" from the hex text and trimming drops them.
                int bytes = 240;
                byte[] buffer = new byte[bytes];
               Port.Read(buffer, 0, bytes);

               string data = Util.ByteArrayToHexString(buffer).Replace("00", "").Trim();

               msg = msg.Trim() + " " + data.Trim();
               msg = msg.Trim();
               dlMsgLog.GeneralLog("AdviaImmulite:".PadLeft(15, ' ') + Util.HexString2Ascii(data));
                // A lone ENQ opens an instrument session and is acknowledged.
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
                else if (msg.StartsWith("04") )
                {
                    MsgData = MsgData + " " + msg;
                    msg = "";
                }
                else if (msg.Contains("06"))
                {
                    msg = "";
                    MsgData = "";

                }


                MsgData = MsgData.Trim();
                byte[] IACK;
                if (isTransfer)
                {
                    // After the host's ENQ, each instrument ACK lets the next prepared frame go
                    // out, one frame per write.
                    if (data == "06")
                    {
                        if (sendData.Length == 0)
                        {
                            IACK = Util.HexStringToByteArray("05");
                          dtl.GeneralLog("Host:" + Util.HexString2Ascii("05"));
                            Orderstart = 1;
                            isTransfer = false;
                            Osent = 1;
                        }
                        else
                        {

                            // Frames in sendData each end with CRLF, so the first frame runs up to
                            // and including its first CRLF.
                            int frameEnd = sendData.IndexOf("\r\n") + 2;
                            string frame = sendData.Substring(0, frameEnd);
                            GlobalData.DisplayDataReading(frame);
                            IACK = System.Text.Encoding.ASCII.GetBytes(frame);
                           Port.Write(IACK, 0, IACK.Length);
                            sendData = sendData.Substring(frameEnd);
                        }


                    }
                }
               // EOT goes out once the instrument has acknowledged the last frame.
               if (Osent == 1)
                {
                    IACK = Util.HexStringToByteArray("04");
                    Port.Write(IACK, 0, IACK.Length);
                   dtl.GeneralLog("Host:" + Util.HexString2Ascii("04"));
                    Osent = 0;
                    sendData = "";
                }


                // Anything that does not start with ENQ is discarded, so a session can only begin
                // with 05.
                if (!MsgData.StartsWith("05"))
                {
                    MsgData = "";
                    msg = "";
                }




                // A full session runs from ENQ to EOT; Insert clears MsgData before parsing.
                if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
                {
                    GlobalData.DisplayData(Util.HexString2Ascii(MsgData));

                    Insert(MsgData);
                }
            }
        }


        public void Insert(string Data)
        {
            try
            {
                MsgData = "";
                // Removes the ENQ and EOT hex pairs so that only frame bytes remain.
                Data = Data.Replace("05", "").Replace("04", "").Trim();
                Data = Util.HexString2Ascii(Data);
                string[] str = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");

                Data = "";
                // Each piece is STX, a frame digit, record text, ETX and two checksum characters.
                // Substring(2, Length - 5) keeps only the text, so "<STX>1H|...<CR><ETX>AB" gives
                // "H|...<CR>". The empty piece after the last CRLF is left out.
                for (int i = 0; i <= str.Length - 2; i++)
                {
                    Data += str[i].Substring(2, str[i].Length - 5);

                }
                // Records keep their closing CR, so after joining they split on '\r'.
                string[] strdata = Data.Split('\r');
                string LabNo = "";

                Mac_Observation objMac = new Mac_Observation();
                for (int i = 0; i < strdata.Length; i++)
                {
                    if (strdata[i].StartsWith("O|"))
                    {

                        // The lab number is the first component of field 2, so "O|1|12345^A|..."
                        // gives "12345".
                        LabNo = strdata[i].Split('|')[2].Trim().Split('^')[0];


                    }
                    else if (strdata[i].StartsWith("R|"))
                    {

                        // The test code is component 3 of field 2, before any '/';
                        // "R|1|^^^TSH/X|..." gives "TSH". The value is field 3, up to any '/'.
                        string para = strdata[i].Split('|')[2].Split('^')[3].Trim().Split('/')[0].Trim();

                        string read = strdata[i].Split('|')[3].Trim().Split('/')[0].Trim();

                        objMac.LabNo = LabNo;
                        objMac.Machine = Machine;
                        objMac.Param = Machine + "_" + para;
                        objMac.Suffix = "";
                        objMac.Reading = read.Trim();
                        objMac.AddRecord();
                    }
                    else if (strdata[i].StartsWith("Q|"))
                    {

                        DataLog query = new DataLog();
                        // An empty field 2 keeps the earlier LabNo, which is either the last O
                        // record's number or empty.
                        if (strdata[i].Split('|')[2] != "")
                        {
                            LabNo = strdata[i].Split('|')[2].Split('^')[1].Trim();
                        }
                            query.strPrefix = "Query";
                            query.GeneralLog("Query" + LabNo);
                           // An order is sent only when a lab number was found; the query is
                           // logged either way.
                           if (LabNo.Trim() != "")
                            {
                                sendMachineParam(LabNo);
                            }
                       
                    }


                }
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                }
            }
            catch (Exception ex)
            {
                DataLog dtl = new DataLog();
                dtl.strPrefix = "error";
                dtl.GeneralLog(ex.GetBaseException().ToString());
            }

        }
        public string RacNo;
        public string Pos;


        #region send to machine
        /// <summary>
        /// Builds a four-frame order session (header, patient, order, terminator), stores it in
        /// sendData and starts the exchange by sending ENQ. Frames go out later, one per ACK,
        /// through port_DataReceived.
        /// </summary>
        public void sendMachineParam(string RequestCode)
        {
            _RequestCode = RequestCode;
            DataTable dt = GlobalData.getOrder(RequestCode);

            StringBuilder sbHeader = new StringBuilder();
            StringBuilder sbPatientinfo = new StringBuilder();
            StringBuilder sbOrderInfo = new StringBuilder();
            string pName = "";
            for (int i = 0; i < dt.Rows.Count; i++)
            {


                // Assays are joined with a backslash, so assays A and B give "^^^A^\^^^B^". pName
                // ends up as the PatientID of the last row.
                if (!(dt.Rows.Count - 1 == i))
                {
                    sbOrderInfo.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^\\");

                }
                else
                {
                    sbOrderInfo.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^");

                }
                pName = dt.Rows[i]["PatientID"].ToString();
            }

            string ERetryMgs = "1H|\\^&||pwd||111 Canfield Ave^Randolph^NJ^07869||(201)927-2828|N81|||P|1|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r" + Util.HexString2Ascii("03");

            // Each frame text starts with its frame number (1 to 4) and ends with CR and ETX; the
            // checksum is computed over that text and appended before STX and CRLF are added.
            ERetryMgs += Util.computeCheckSum(ERetryMgs);
            string retryCommand = Util.HexString2Ascii("02") + ERetryMgs + "\r\n";
            string EndCommand = Util.HexString2Ascii("02") + ERetryMgs + "\r\n";


            string strHeader = "2P|1|" + pName + "|||||||||||\r" + Util.HexString2Ascii("03");
            strHeader += Util.computeCheckSum(strHeader);
            retryCommand = retryCommand + Util.HexString2Ascii("02") + strHeader + "\r\n";
            string patientCommand = Util.HexString2Ascii("02") + strHeader + "\r\n";

            string strData = "3O|1|" + _RequestCode + "||" + sbOrderInfo.ToString() + "|R|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r" + Util.HexString2Ascii("03");
            strData += Util.computeCheckSum(strData);
            retryCommand = retryCommand + Util.HexString2Ascii("02") + strData + "\r\n";

            string dataCommand = Util.HexString2Ascii("02") + strData + "\r\n";

            string strLEnd = "4L|1\r" + Util.HexString2Ascii("03");
            strLEnd += Util.computeCheckSum(strLEnd);
            // retryCommand collects all four framed records, each ending in CRLF, which is what
            // the frame split in port_DataReceived relies on.
            retryCommand = retryCommand + Util.HexString2Ascii("02") + strLEnd + "\r\n";
            string LEndCommand = Util.HexString2Ascii("02") + strLEnd + "\r\n";



            sendData = retryCommand;
     new DataLog() { strPrefix = "Order" }.GeneralLog(sendData);
            Prefix = 1;
            // isTransfer is set before ENQ is written, so the instrument's first ACK is already
            // routed to frame sending.
            isTransfer = true;
            GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));


            byte[] ByteCOde = Util.HexStringToByteArray("05");
            Port.Write(ByteCOde, 0, ByteCOde.Length);
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
        }
        #endregion
        #region
        /// <summary>
        /// Hex text of the current instrument session, from ENQ up to EOT.
        /// </summary>
        string MsgData = "";
        void SendACK()
        {
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
            byte[] ByteCOde = Util.HexStringToByteArray("06");
            Port.Write(ByteCOde, 0, ByteCOde.Length);
        }
        #endregion
    }
