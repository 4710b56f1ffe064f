/*
 * Runs a serial link to an analyzer. Incoming bytes are turned into hex text and built into
 * ENQ…EOT messages, with ACK replies along the way, and each finished message goes to Insert,
 * which turns its result records into Mac_Observation rows. A query record makes Insert call
 * SendMachineParam. That method builds an order message from GlobalData.getOrder and starts a host
 * transfer by sending ENQ. port_DataReceived then sends one frame for each ACK, so both directions
 * share msg, MsgData, sendData, Prefix and strIndex. load must run first: it binds port to
 * GlobalData.comPort and attaches the handler.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Text;

public class Pentra400
    {
        System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();
        /// <summary>
        /// Hex text of the frame being received; cleared when a chunk completes a frame, an EOT or
        /// an ACK.
        /// </summary>
        string msg = "";
        string Machine = "";
        public string RacNo, Pos;
        /// <summary>
        /// Outgoing order text; each '\n'-separated piece is sent as one frame, and strIndex counts
        /// the pieces already sent.
        /// </summary>
        string sendData = "";
        bool isTransfer = false;
        string _RequestCode = "";
        /// <summary>
        /// Frame number written after STX; runs 1 to 7 and then wraps to 0.
        /// </summary>
        int Prefix = 1;
        /// <summary>
        /// Hex text of the whole incoming message from ENQ onward; it is parsed only when it starts
        /// with 05 and ends with 04.
        /// </summary>
        string MsgData = "";
        int strIndex = 0;
        DataLog dlMsgLog = new DataLog();

        public void load()
        {
            Machine = Util.getApp("Machine");
            dlMsgLog.strPrefix = "Trace";

            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);

        }

        private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            if (port.IsOpen)
            {
                // Reads only the bytes buffered now, so a frame may arrive split over several
                // calls; msg collects the parts until the frame ends.
                int bytes = port.BytesToRead;
                byte[] buffer = new byte[bytes];
                port.Read(buffer, 0, bytes);

                string result = Util.ByteArrayToHexString(buffer).Trim();

                #region Process_Data

                // Keeps msg as space-separated hex pairs with no leading space, so the StartsWith
                // and EndsWith checks below line up.
                msg = msg.Trim() + " " + result.Trim();
                msg = msg.Trim();
                GlobalData.DisplayData(result);

                dlMsgLog.GeneralLog("Pentra400:".PadLeft(15, ' ') + Util.HexString2Ascii(result));

                // An ENQ (05) that is the whole chunk starts a message: it goes into MsgData and
                // is acknowledged at once.
                if (result == "05")
                {
                    MsgData = MsgData + " " + msg;
                    msg = "";
                    SendACK();
                }
                else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
                {
                    // A frame is complete once msg runs from STX (02) to CR LF. It is added and
                    // acknowledged, while a partial frame waits in msg.
                    MsgData = MsgData + " " + msg;
                    msg = "";
                    SendACK();
                }
                else if (msg.StartsWith("04"))
                {
                    // EOT (04) closes the message and is not acknowledged; the check further down
                    // then passes MsgData to Insert.
                    MsgData = MsgData + " " + msg;
                    msg = "";
                }
                else if (msg.Contains("06"))
                {
                    // During a transfer every ACK also takes this path before the Transfer block,
                    // so any half-built incoming message is dropped.
                    msg = "";
                    MsgData = "";
                }

                MsgData = MsgData.Trim();

                #endregion

                #region Transfer

                // While isTransfer is set, each chunk answers the host's last ENQ or frame. A
                // chunk that is exactly "06" sends the next frame, and anything else ends the
                // transfer.
                if (isTransfer)
                {
                    if (result == "06")
                    {
                        // The text from SendMachineParam splits into five '\n' pieces, so once
                        // strIndex reaches 5 the next ACK is answered with EOT.
                        if (sendData.Split('\n').Length == strIndex)
                        {
                            GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                            byte[] data = Util.HexStringToByteArray("04");

                            Prefix = 1;
                            strIndex = 0;
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                            port.Write(data, 0, data.Length);
                            isTransfer = false;
                            sendData = "";
                        }
                        else
                        {
                            // The first ACK after ENQ sends frame 1 with the header record, the
                            // next sends frame 2 with the patient record, and so on; each piece
                            // keeps its trailing '\r'.
                            string send = Prefix + sendData.Split('\n')[strIndex];
                            Prefix++;
                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }

                            strIndex++;

                            // A frame is STX, number, text, ETX, a checksum over STX through ETX,
                            // then CR LF; Insert strips this same layout from received frames.
                            send = Convert.ToChar(2).ToString() + send + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + send + Convert.ToChar(3).ToString()) + "\r\n";
                            GlobalData.DisplayDataReading(send);
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + send);
                            byte[] data = System.Text.Encoding.ASCII.GetBytes(send);
                            port.Write(data, 0, data.Length);
                        }
                    }
                    else
                    {
                        byte[] data = Util.HexStringToByteArray("04");
                        port.Write(data, 0, data.Length);
                        isTransfer = false;
                        sendData = "";
                        Prefix = 1;
                        strIndex = 0;
                    }
                }
                #endregion

                #region Check start & end Frame

                // Bytes that did not begin with an ENQ are thrown away, so data arriving outside a
                // message cannot build up.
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
                Data = Data.Replace("05", "").Replace("04", "").Trim();

                Data = Util.HexString2Ascii(Data);
                string[] splitString = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
                Data = "";
                // The piece after the final CR LF is skipped. Substring(2, Length - 5) drops STX
                // and the frame number at the front and ETX plus two checksum characters at the
                // end, so a 20-character frame gives 15 text characters.
                for (int i = 0; i < splitString.Length - 1; i++)
                {
                    Data += splitString[i].Substring(2, splitString[i].Length - 5);
                }

                // The frame texts are joined and then split into records on '\r'; the loop bound
                // skips the piece after the last '\r'.
                splitString = Data.Split('\r');
                string LabNo = "";
                Mac_Observation objObservation = new Mac_Observation();
                for (int i = 0; i < splitString.Length - 1; i++)
                {
                    if (splitString[i].StartsWith("O|"))
                    {
                        // The lab number is field 2 of the order record and applies to every
                        // result record after it.
                        LabNo = splitString[i].Split('|')[2].Trim();
                    }
                    else if (splitString[i].StartsWith("R|"))
                    {
                        // For "R|1|^^^WBC|7.5", param is "WBC" (the fourth '^' part of field 2)
                        // and Reading is "7.5" (field 3 up to any '/'), stored as "<Machine>_WBC".
                        string param = splitString[i].Split('|')[2].Split('^')[3];

                        string Reading = splitString[i].Split('|')[3].Split('/')[0].Trim();

                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading;
                        // The same object is reused with its fields overwritten; the rows build up
                        // in dtRecord until the single Insert below.
                        objObservation.AddRecord();

                        DataLog dtHost = new DataLog();
                        dtHost.strPrefix = "HostCode";
                        dtHost.GeneralLog(LabNo + " : " + splitString[i].Split('|')[2]);
                    }
                    else if (splitString[i].StartsWith("Q|"))
                    {
                        // A query takes its lab number from the second '^' part of field 2,
                        // answers with an order and stops reading the rest of the message.
                        LabNo = splitString[i].Split('|')[2].Split('^')[1].Trim();
                        SendMachineParam(LabNo);
                        break;
                    }
                }
                if (objObservation.dtRecord.Rows.Count > 0)
                {
                    objObservation.Insert();
                    objObservation.dtRecord.Clear();
                }
            }
            catch (Exception ex)
            {
                // A parse failure, such as a frame shorter than five characters, is logged under
                // "Error", and none of the message's results are written.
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
                _RequestCode = RequestCode;

                DataTable dt = GlobalData.getOrder(RequestCode);
                StringBuilder sb = new StringBuilder();
                StringBuilder sbField = new StringBuilder();
                string Name = "";
                // Builds the test field as "^^^" + AssayNo for each order row, joined by '\': rows
                // 12 and 15 give "^^^12\^^^15". Name comes from the last row.
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    if (!(dt.Rows.Count - 1 == i))
                    {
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
                // With no order rows the test field is sent as a bare "^^^".
                if (sbField.ToString() == "")
                {
                    sbField.Append("^^^");
                }

                sb.Append("H|\\^&|||GPP_100|||||||P|E1394-97|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
                sb.Append("P|1||" + RequestCode + "||" + Name + "||19641223||||||||||||||||||\r\n");
                // The order record's time is set two hours before now.
                sb.Append("O|1|" + RequestCode + "||" + sbField.ToString() + "|||" + DateTime.Now.AddHours(-2).ToString("yyyyMMddHHmmss") + "||||A||||1\r\n");
                sb.Append("C|1|I|ORDER COMMENT\r\n");
                // The terminator record ends with '\r' only, so splitting sendData on '\n' gives
                // exactly five frames.
                sb.Append("L|1|N\r");

                sendData = sb.ToString();

                DataLog dlOrder = new DataLog();
                dlOrder.strPrefix = "Order";
                dlOrder.GeneralLog(sendData);

                // strIndex is not reset here; it is reset when a previous transfer finishes or is
                // aborted.
                Prefix = 1;
                // From here port_DataReceived sends the frames, and the first one goes out only
                // when the instrument answers this ENQ with ACK.
                isTransfer = true;

                GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
                byte[] data = Util.HexStringToByteArray("05");
                port.Write(data, 0, data.Length);
                dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
            }
            catch (Exception ex)
            {

                DataLog dl = new DataLog();
                dl.strPrefix = "Error";
                dl.GeneralLog(ex.GetBaseException().ToString());
            }
            finally { }
        }

        private void SendACK()
        {
            // Writes a single ACK byte and logs it as host output.
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
            byte[] hex = Util.HexStringToByteArray("06");
            port.Write(hex, 0, hex.Length);
        }
    }
