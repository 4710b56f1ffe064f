/*
 * Serial driver using the same ENQ, frame and EOT exchange as the other drivers, except that
 * receiving and sending exclude each other. While isTransfer is set, every incoming chunk counts
 * as a reply to host output and is not added to msg. Received messages are collected from ENQ to
 * EOT. Insert then strips the framing, stores result records through Mac_Observation and gathers
 * every query record. When the terminator record arrives, SendMachineParam builds one order for
 * all queried codes and sends ENQ, and port_DataReceived sends the order in chunks of at most 240
 * characters, one chunk per ACK.
 */
using System;
using System.Data;
using System.Text;

public class Phadia_Healdiance
    {
        System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();
        string msg = "";
        string Machine = "";
        public string RacNo, Pos;
        /// <summary>
        /// Order text still to be sent; it loses 240 characters for each ACK and is empty once the
        /// last frame has gone out.
        /// </summary>
        string sendData = "";
        bool isTransfer = false;
        string _RequestCode = "";
        int Prefix = 1;
        string MsgData = "";
        int strIndex = 0;
        DataLog dlMsgLog = new DataLog();
        /// <summary>
        /// Logs each complete message both as hex and as decoded text.
        /// </summary>
        DataLog dlHex = new DataLog();

        public void load()
        {
            Machine = Util.getApp("Machine");
            dlMsgLog.strPrefix = "Trace";
            dlHex.strPrefix = "Hex";

            GlobalData.OpenPort();
            GlobalData.DtrEnable = true;

            port = GlobalData.comPort;
            port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
        }

        private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {

            // Data arriving while the port is closed is left unread.
            if (!port.IsOpen) return;

            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);

            string result = Util.ByteArrayToHexString(buffer).Trim();
            GlobalData.DisplayData(result);

            dlMsgLog.GeneralLog("PHADIA:".PadLeft(15, ' ') + Util.HexString2Ascii(result));

            #region Transfer

            // The else branch below runs only when no transfer is active, so replies to host
            // frames never reach msg or MsgData.
            if (isTransfer)
            {
                if (result == "06")
                {
                    // An empty sendData means the last frame was acknowledged, so EOT ends the
                    // transfer; Prefix is reset by the next SendMachineParam.
                    if (sendData.Length == 0)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] data = Util.HexStringToByteArray("04");
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(data, 0, data.Length);
                        isTransfer = false;
                    }
                    else if (sendData.Length > 240)
                    {
                        // Text longer than 240 characters goes out 240 at a time as intermediate
                        // frames closed with ETB (char 23). For example, 600 characters are sent
                        // as 240, 240 and a final 120, numbered 1, 2 and 3, with EOT after the
                        // fourth ACK.
                        string send = Prefix + sendData.Substring(0, 240);
                        Prefix++;
                        if (Prefix > 7) Prefix = 0;
                        sendData = sendData.Substring(240);

                        send = Convert.ToChar(2).ToString() + send + Convert.ToChar(23).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + send + Convert.ToChar(23).ToString()) + "\r\n";

                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + send);

                        GlobalData.DisplayDataReading(send);
                        byte[] data = System.Text.Encoding.ASCII.GetBytes(send);
                        port.Write(data, 0, data.Length);
                    }
                    else
                    {
                        // The last 240 characters or fewer form the final frame, closed with ETX
                        // (char 3); sendData is emptied so the next ACK brings EOT.
                        string send = Prefix + sendData;
                        Prefix++;
                        if (Prefix > 7) Prefix = 0;

                        send = Convert.ToChar(2).ToString() + send + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + send + Convert.ToChar(3).ToString()) + "\r\n";
                        GlobalData.DisplayDataReading(send);
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + send);

                        byte[] data = System.Text.Encoding.ASCII.GetBytes(send);
                        port.Write(data, 0, data.Length);
                        sendData = "";
                    }
                }
                else
                {
                    // Any reply other than ACK sends EOT and resets the transfer state.
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                    byte[] data = Util.HexStringToByteArray("04");
                    port.Write(data, 0, data.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                }
            }
            #endregion
            else
            {
                #region Receive
                msg = msg.Trim() + " " + result.Trim();
                msg = msg.Trim();
                // This compares the whole of msg, so an ENQ is recognised only when no partial
                // frame is waiting.
                if (msg == "05")
                {
                    MsgData = MsgData + " " + msg;
                    msg = "";
                    SendACK();
                }
                else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
                {
                    // A frame running from STX (02) to CR LF is complete; it is added and
                    // acknowledged.
                    MsgData = MsgData + " " + msg;
                    msg = "";
                    SendACK();
                }
                else if (msg.StartsWith("04 05"))
                {
                    // EOT followed by ENQ in one read: the ENQ is acknowledged so the next message
                    // can start. MsgData now ends in 05 and is not parsed yet, so both messages
                    // are parsed together when a later EOT ends it. This works only if an earlier
                    // ENQ already began MsgData.
                    MsgData = MsgData + " " + msg;
                    msg = "";
                    SendACK();
                }
                else if (msg.StartsWith("04"))
                {
                    // A plain EOT is added without an ACK and completes the message.
                    MsgData = MsgData + " " + msg;
                    msg = "";
                }
                else if (msg.Contains("06"))
                {
                    // An ACK received outside a transfer discards the message in progress.
                    msg = "";
                    MsgData = "";
                }

                MsgData = MsgData.Trim();

                #endregion

                #region Check start & end Frame

                // Anything not started by an ENQ is dropped.
                if (!MsgData.StartsWith("05"))
                {
                    MsgData = "";
                    msg = "";
                }

                if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
                {
                    //insert data and log in text
                    GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                    dlHex.GeneralLog(MsgData);
                    dlHex.GeneralLog(Util.HexString2Ascii(MsgData));
                    Insert(MsgData);
                    MsgData = "";
                    msg = "";
                }

                #endregion
            }
        }

        public void Insert(string Data)
        {
            try
            {
                MsgData = "";
                msg = "";
                string RequestCodeList = "";
                // Removes every "05" and "04" pair text, including the ENQ and EOT markers, before
                // the hex is decoded.
                Data = Data.Replace("05", "").Replace("04", "").Trim();

                Data = Util.HexString2Ascii(Data);
                string[] splitString = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
                Data = "";
                for (int i = 0; i < splitString.Length - 1; i++)
                {
                    // Each frame ending in CR LF loses its first 2 characters (STX and frame
                    // number) and its last 3 (ETX or ETB plus checksum). The pieces are joined, so
                    // a record split across intermediate frames is whole again.
                    Data += splitString[i].Substring(2, splitString[i].Length - 5);
                }
                splitString = Data.Split('\r');

                string LabNo = "";
                string UnitNo = "";
                Mac_Observation objObservation = new Mac_Observation();

                for (int i = 0; i < splitString.Length - 1; i++)
                {
                    if (splitString[i].StartsWith("O|"))
                    {
                        // In this order record the lab number is field 3 and the unit number is
                        // the fifth '^' part of field 4; both apply to the result records that
                        // follow.
                        LabNo = splitString[i].Split('|')[3].Trim();
                        UnitNo = splitString[i].Split('|')[4].Split('^')[4].Trim();
                    }
                    else if (splitString[i].StartsWith("R|"))
                    {
                        string Reading = null;
                        string param = splitString[i].Split('|')[2].Split('^')[3].Trim();

                        // For these codes the reading is the third '^' part of field 3, and for
                        // all others the first. The test is a substring match, so any code
                        // containing one of these strings takes this branch.
                        if (param.Contains("ex1") || param.Contains("fx5") || param.Contains("gx2") || param.Contains("hx2") || param.Contains("mx1")
                             || param.Contains("mx4") || param.Contains("wx1") || param.Contains("fx15") || param.Contains("fx21")
                              || param.Contains("tx7"))
                        {
                            Reading = splitString[i].Split('|')[3].Split('^')[2].Trim();
                        }
                        else
                        {
                            Reading = splitString[i].Split('|')[3].Split('^')[0].Trim();
                        }

                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        // The unit number is added after '^': param "ex1" with UnitNo "3" is
                        // stored as "<Machine>_ex1^3".
                        objObservation.Param = Machine + "_" + param + "^" + UnitNo;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading;
                        objObservation.AddRecord();
                    }
                    else if (splitString[i].StartsWith("Q|"))
                    {
                        // Query codes are collected rather than answered at once, each ending in
                        // '@', for example "A1@B2@".
                        RequestCodeList = RequestCodeList + splitString[i].Split('|')[2].Split('^')[1].Trim() + "@";
                    }
                    // The terminator record triggers one order for all queries seen so far. It
                    // must come before the last '\r', because the loop skips the final piece.
                    if (splitString[i].StartsWith("L|1|N"))
                    {
                        if (RequestCodeList != "") SendMachineParam(RequestCodeList);
                    }
                }
                // Results are written in one batch after the loop.
                if (objObservation.dtRecord.Rows.Count > 0)
                {
                    objObservation.Insert();
                    objObservation.dtRecord.Clear();
                }
            }
            catch (Exception ex)
            {
                // Parse errors are logged under "Error", and none of the message's results are
                // stored.
                DataLog dl = new DataLog();
                dl.strPrefix = "Error";
                dl.GeneralLog(ex.GetBaseException().ToString());
            }
            finally { }
        }

        public void SendMachineParam(string RequestCode)
        {
            try
            {
                // The trailing '@' leaves an empty last element, which the loop bound skips:
                // "A1@B2@" gives "A1", "B2", "" and two patient/order pairs.
                string[] spReqCode = RequestCode.Split('@');
                string ReqCode = RequestCode.Trim();
                string Name = "";
                int seq = 1;
                int line = 0;
                int ChNum = 1;

                StringBuilder sb = new StringBuilder();
                sb.Append("H|\\^&|||Host|||||||P|1|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r");

                for (int k = 0; k < spReqCode.Length - 1; k++)
                {
                    ReqCode = spReqCode[k].Trim();

                    // skips Where Req code contains ALL
                    if (ReqCode.Contains("ALL"))
                    {
                    }
                    else
                    {
                        // Each patient record gets the next number from ChNum (1, 2, …) and
                        // carries the code in both fields 2 and 3.
                        sb.Append("P|" + ChNum + "|" + ReqCode.Trim() + "|" + ReqCode.Trim() + "\r");
                        ChNum += 1;
                        // seq is reset for each patient, so every order record is numbered 1.
                        seq = 1;
                        StringBuilder sbField = new StringBuilder();
                        StringBuilder sbOrder = new StringBuilder();
                        DataTable dt = GlobalData.getOrder(ReqCode);
                        string Pid = "";
                        string Gender = "";
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            if (!(dt.Rows.Count - 1 == i))
                            {
                                // Tests are written as "^^^AssayNo^1" and joined by '\': rows 7
                                // and 9 give "^^^7^1\^^^9^1". A code with no order rows gets an
                                // empty test field.
                                sbField.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^1\\");
                            }
                            else
                            {
                                sbField.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^1");
                            }
                            Name = dt.Rows[i]["Pname"].ToString().Replace(" ", "") + "!!";
                            Pid = dt.Rows[i]["PatientID"].ToString();
                            Gender = dt.Rows[i]["Gender"].ToString();
                            if (Gender == "Male")
                            {
                                Gender = "M";
                            }
                            else
                            {
                                Gender = "F";
                            }
                        }

                        sb.Append("O|" + seq + "|" + ReqCode + "||" + sbField.ToString() + "|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||||N||1||||||||||||O\r");

                        seq++;
                    }
                }
                // Every record ends in '\r' only, and the message is later split by length, not by
                // record.
                sb.Append("L|1|N\r");

                sendData = sb.ToString();

                DataLog dlOrder = new DataLog();
                dlOrder.strPrefix = "Order";
                dlOrder.GeneralLog(sendData);

                Prefix = 1;
                // The first chunk goes out when the instrument answers this ENQ with ACK.
                isTransfer = true;

                GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
                byte[] data = Util.HexStringToByteArray("05");
                port.Write(data, 0, data.Length);
                dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
            }
            catch (Exception ex)
            {
                // Errors here are shown on screen only, not logged.
                GlobalData.DisplayDataReading(ex.ToString());
            }
        }

        private void SendACK()
        {
            // Writes a single ACK byte and logs it as host output.
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
            byte[] hex = Util.HexStringToByteArray("06");
            port.Write(hex, 0, hex.Length);
        }
    }
