/*
 * Serial driver that receives ENQ…EOT messages and acknowledges the ENQ, each complete frame and
 * the closing EOT. A finished message goes to Insert, which stores result records and answers a
 * query record through SendMachineParam. That method starts a host transfer by sending ENQ.
 * Afterwards each chunk that is not NAK sends the next line of sendData, and a NAK aborts. load
 * must run first to set up the shared port and attach the handler.
 */
using System;
using System.Data;
using System.Text;

public class RandoxDaldadex
    {
        System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();
        string msg = "";
        string Machine = "";
        public string RacNo, Pos;
        /// <summary>
        /// Outgoing order text, one '\n'-separated line per frame; strIndex is the next line to
        /// send.
        /// </summary>
        string sendData = "";
        bool isTransfer = false;
        string _RequestCode = "";
        int Prefix = 1;
        string MsgData = "";
        int strIndex = 0;
        DataLog dlMsgLog = new DataLog();

        public void load()
        {
            Machine = Util.getApp("Machine");
            dlMsgLog.strPrefix = "Trace";

            GlobalData.OpenPort();
            port = GlobalData.comPort;
            // DTR and RTS are turned on for the shared port after it is opened.
            port.DtrEnable = true;
            port.RtsEnable = true;
            port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
        }

        private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            if (port.IsOpen)
            {
                int bytes = port.BytesToRead;
                byte[] buffer = new byte[bytes];
                port.Read(buffer, 0, bytes);

                string result = Util.ByteArrayToHexString(buffer).Trim();
                GlobalData.DisplayData(result);

                #region Process_Data

                msg = msg.Trim() + " " + result.Trim();
                msg = msg.Trim();

                dlMsgLog.GeneralLog("Randox:".PadLeft(15, ' ') + Util.HexString2Ascii(result));

                // Checks the new chunk alone, not the whole of msg, for ENQ.
                if (result == "05")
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
                    // EOT is acknowledged as well, and the check below then passes MsgData to
                    // Insert.
                    MsgData = MsgData + " " + msg;
                    msg = "";
                    SendACK();
                }
                else if (msg.Contains("06"))
                {
                    // An ACK discards any half-built incoming message, including the ACKs that
                    // answer host frames.
                    msg = "";
                    MsgData = "";
                }

                MsgData = MsgData.Trim();

                #endregion

                #region Transfer

                // Only NAK (15) is tested, so any other chunk received during a transfer, ACK or
                // not, moves on to the next frame.
                if (isTransfer)
                {
                    if (result == "15")
                    {

                        byte[] data = Util.HexStringToByteArray("04");
                        port.Write(data, 0, data.Length);
                        isTransfer = false;
                        sendData = "";
                        Prefix = 1;
                        strIndex = 0;
                    }
                    else if (sendData.Split('\n').Length == strIndex)
                    {
                        // After every '\n' line has been sent (five for the message
                        // SendMachineParam builds), the next reply is answered with EOT and the
                        // transfer ends.
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] data = Util.HexStringToByteArray("04");

                        Prefix = 1;
                        strIndex = 0;
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(data, 0, data.Length);
                        isTransfer = false;
                        sendData = "";
                    }
                    else
                    {
                        // Lines go out in order from strIndex 0, numbered 1 to 7 and then 0.
                        string send = Prefix + sendData.Split('\n')[strIndex];
                        Prefix++;
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }

                        strIndex++;

                        // The checksum helper gets only the frame number and text, without the STX
                        // and ETX around them; the frame ends with CR LF.
                        send = Convert.ToChar(2).ToString() + send + Convert.ToChar(3).ToString() + Util.computeCheckSum_Elecsys(send) + "\r\n";
                        GlobalData.DisplayDataReading(send);
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + send);
                        byte[] data = System.Text.Encoding.ASCII.GetBytes(send);
                        port.Write(data, 0, data.Length);
                    }
                }
                #endregion

                #region Check start & end Frame

                // Anything not started by an ENQ is dropped.
                if (!MsgData.StartsWith("05"))
                {
                    MsgData = "";
                    msg = "";
                }

                // Insert runs after the Transfer block, so an order it starts is first advanced by
                // the next chunk received.
                if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
                {
                    GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                    Insert(MsgData);
                    msg = "";
                    MsgData = "";
                }

                #endregion
            }
        }

        public void Insert(string Data)
        {
            try
            {
                MsgData = "";
                // Removes every "05" and "04" pair text, including the ENQ and EOT markers, before
                // the hex is decoded.
                Data = Data.Replace("05", "").Replace("04", "").Trim();
                Data = Util.HexString2Ascii(Data);
                string[] splitString = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
                Data = "";
                for (int i = 0; i < splitString.Length - 1; i++)
                {
                    // Drops STX and the frame number (2 characters) and ETX plus checksum (3
                    // characters) from each frame ending in CR LF.
                    Data += splitString[i].Substring(2, splitString[i].Length - 5);
                }

                splitString = Data.Split('\r');
                string SampleId = "";
                Mac_Observation objObservation = new Mac_Observation();
                // Every record piece is scanned, including the one after the last '\r'.
                for (int i = 0; i < splitString.Length; i++)
                {
                    if (splitString[i].StartsWith("P|"))
                    {
                        // The sample id is field 2 of the patient record and applies to the
                        // results that follow.
                        SampleId = splitString[i].Split('|')[2].Trim();
                    }
                    else if (splitString[i].StartsWith("R|"))
                    {
                        // For field 2 "^^^ALB/2" param is "ALB" (the fourth '^' part, cut at '/');
                        // Reading is field 3 cut at '/'.
                        string param = splitString[i].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                        string Reading = splitString[i].Split('|')[3].Split('/')[0].Trim();
                        objObservation.LabNo = SampleId;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading;
                        objObservation.AddRecord();

                    }
                    else if (splitString[i].StartsWith("Q|"))
                    {
                        // A query uses the whole of field 2 as its code, answers with an order and
                        // stops reading.
                        SampleId = splitString[i].Split('|')[2].Trim();
                        SendMachineParam(SampleId);
                        break;
                    }
                }
                if (objObservation.dtRecord.Rows.Count > 0)
                {
                    objObservation.Insert();
                }
            }
            catch (Exception ex)
            {
                // Logged in the trace log; results already added are not stored.
                dlMsgLog.GeneralLog("Insert error:".PadLeft(15, ' ') + ex.ToString());
            }
        }

        public void SendMachineParam(string RequestCode)
        {
            // No exception handling here, so a failure goes back to the caller; when called from
            // Insert, that catch logs it.
            _RequestCode = RequestCode;

            DataTable dt = GlobalData.getOrder(RequestCode);
            StringBuilder sb = new StringBuilder();
            StringBuilder sbField = new StringBuilder();
            string Name = "";
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                if (!(dt.Rows.Count - 1 == i))
                {
                    // AssayNo values are joined by '\'; with no order rows the test field stays
                    // empty.
                    sbField.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "\\");
                }
                else
                {
                    sbField.Append("^^^" + dt.Rows[i]["AssayNo"].ToString());
                }

                Name = dt.Rows[i]["Pname"].ToString();
                string Pid = dt.Rows[i]["PatientID"].ToString();
                string Age = dt.Rows[i]["Age"].ToString();
                string Gender = dt.Rows[i]["Gender"].ToString();
            }

            sb.Append("H|\\^&|||Host|||||||||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
            sb.Append("P|1|" + RequestCode + "|||^^|||||||||\r\n");
            sb.Append("O|1|" + RequestCode + "||" + sbField.ToString() + "\r\n");
            // The comment record carries the name from the last order row.
            sb.Append("C|1|I|" + Name.Trim() + "|G\r\n");
            // The terminator ends with '\r' only, so sendData splits into five lines on '\n'.
            sb.Append("L|1\r");

            sendData = sb.ToString();

            DataLog dlOrder = new DataLog();
            dlOrder.strPrefix = "Order";
            dlOrder.GeneralLog(sendData);

            // strIndex is not reset here; it must already be 0 from the end or abort of the
            // previous transfer.
            Prefix = 1;
            isTransfer = true;

            GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
            byte[] data = Util.HexStringToByteArray("05");
            port.Write(data, 0, data.Length);
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
        }

        private void SendACK()
        {
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
            byte[] hex = Util.HexStringToByteArray("06");
            port.Write(hex, 0, hex.Length);
        }
    }
