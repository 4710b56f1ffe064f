/*
 * Talks to an analyser over the shared serial port in both directions, using ENQ, STX, ETX, EOT
 * and ACK control bytes. Incoming bytes are hex-encoded and gathered into frames. Once a session
 * runs from ENQ to EOT it is handed to Insert, which strips the framing, parses O, R and Q records
 * and stores results through Mac_Observation. A Q record makes sendMachineParam build header,
 * patient, order and terminator records from GlobalData.getOrder into sendData and set isTransfer.
 * After that, each lone ACK read by port_DataReceived sends the next record as a numbered frame,
 * and the last ACK gets EOT. All state lives in instance fields shared across DataReceived events,
 * and load must run first so the handler is attached.
 */
using System;
using System.Data;
using System.Text;
using System.IO.Ports;
using System.Text.RegularExpressions;

namespace DataServer
{
    public class CS400
    {
        #region VariableDeclaration
        private SerialPort port = new SerialPort();
        /// <summary>
        /// Hex text of bytes received since the last complete unit, as space-separated pairs; the
        /// checks below depend on that format, e.g. a frame matches when it starts with "02" and
        /// ends with "0D 0A".
        /// </summary>
        private string msg = "";
        private string Machine = "";
        
        /// <summary>
        /// Order records separated by CR LF. Split on '\n', each element keeps its trailing '\r'
        /// and the last element is empty, so the record count is the split length minus one.
        /// </summary>
        private string sendData = "";
        private Boolean isTransfer = false;
        public string RacNo;
        public string Pos;
        private string _RequestCode = "";
        /// <summary>
        /// Frame number of the next outgoing frame: 1 to 7, then it wraps to 0.
        /// </summary>
        private int Prefix = 1;
        /// <summary>
        /// Hex of the current incoming session: the ENQ, each complete frame, then the EOT. Insert
        /// runs once it starts with 05 and ends with 04.
        /// </summary>
        private string MsgData = "";
        /// <summary>
        /// Index in sendData of the next record to send.
        /// </summary>
        private int strIndex = 0;
        private DataLog dlMsgLog = new DataLog();
        /// <summary>
        /// Builds the outgoing order text. It is replaced only when a transfer ends or is aborted,
        /// so records that sendMachineParam appends before then are added to those already there.
        /// </summary>
        private StringBuilder sbHash = new StringBuilder();
        StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Set to 1 by Insert when a Q record is directly followed by L|1; sendMachineParam then
        /// sends ENQ at once and clears it.
        /// </summary>
        int lastmsg = 0;
        #endregion

        #region Main Function
        /// <summary>
        /// Must run before any data arrives: it reads the machine name used to prefix parameter
        /// codes, takes the port that GlobalData opened and attaches the handler.
        /// </summary>
        public void load()
        {
            Machine = Util.getApp("Machine");
            dlMsgLog.strPrefix = "Trace";
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }

        /// <summary>
        /// A single read may hold part of a frame or several control bytes, so classification works
        /// on msg, the text gathered so far, not on this read alone.
        /// </summary>
        void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!port.IsOpen) return;
            int noOfBytes = port.BytesToRead;
            byte[] data = new byte[noOfBytes];

            port.Read(data, 0, noOfBytes);

            string ReceivedMessage = Util.ByteArrayToHexString(data).Trim();

            GlobalData.DisplayData(ReceivedMessage);
            
            msg = msg.Trim() + ' ' + ReceivedMessage.Trim();
            msg = msg.Trim();
            dlMsgLog.GeneralLog("CS400:".PadLeft(15, ' ') + Util.HexString2Ascii(ReceivedMessage));
            // A lone ENQ opens a session; it starts MsgData and is acknowledged.
            if (msg == "05")
            {
                MsgData = MsgData + ' ' + msg;
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
            {
                // A frame is complete once it ends in CR LF; it is appended and acknowledged. A
                // frame still missing its CR LF matches no branch and stays in msg for the next
                // read.
                MsgData = MsgData + ' ' + msg;
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("04"))
            {
                // EOT ends the session; no ACK is sent for it.
                MsgData = MsgData + ' ' + msg;
                msg = "";
            }
            else if (msg.Contains("06"))
            {
                // Any ACK byte in the buffer drops both buffers. This is also the path taken when
                // the analyser acknowledges the host's own frames.
                msg = "";
                MsgData = "";
            }
            // Trim removes the leading space left when MsgData was empty, so the StartsWith("05")
            // tests below can match.
            MsgData = MsgData.Trim();


            if (isTransfer)
            {
                // Only a read that is exactly one ACK advances the outgoing transfer; anything
                // else received while isTransfer is set aborts it with EOT below.
                if (ReceivedMessage == "06")
                {
                    // The transfer is finished when strIndex reaches the record count. Example: H,
                    // P, one O and L give a split length of 5 and 4 records, so ACKs one to four
                    // send frames 1 to 4 and the fifth sends EOT.
                    if (sendData.Split('\n').Length - 1 == strIndex)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] sendByte = Util.HexStringToByteArray("04");
                        // Counters and the order builder are reset so the next request starts from
                        // frame 1 and record 0.
                        Prefix = 1;
                        strIndex = 0;
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(sendByte, 0, sendByte.Length);
                        isTransfer = false;
                        sendData = "";
                        sbHash = new StringBuilder();
                    }
                    else
                    {
                        // The record keeps its trailing '\r', so the frame text is frame number,
                        // record and CR, followed by ETX.
                        string prefxfrm = Prefix + sendData.Split('\n')[strIndex];
                        Prefix++;
                        if (Prefix > 7) Prefix = 0;
                        strIndex++;
                        prefxfrm = (Convert.ToChar(2).ToString() + prefxfrm + Convert.ToChar(3));
                        // The checksum is computed over STX, frame number, record and ETX, and CR
                        // LF then closes the frame.
                        prefxfrm = prefxfrm + Util.computeCheckSum(prefxfrm) + "\r\n";
                        GlobalData.DisplayDataReading(prefxfrm);
                        // Debug
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + prefxfrm);
                        byte[] data1 = System.Text.Encoding.ASCII.GetBytes(prefxfrm);
                        port.Write(data1, 0, data1.Length);
                    }
                }
                else
                {
                    // Abort: EOT tells the analyser the host has stopped sending, and all transfer
                    // state is cleared.
                    byte[] sendByte = Util.HexStringToByteArray("04");
                    port.Write(sendByte, 0, sendByte.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                    strIndex = 0;
                    sbHash = new StringBuilder();
                }
            }

            // Bytes that arrive outside a session, such as a frame with no ENQ before it, are
            // dropped here together with msg.
            if (!MsgData.StartsWith("05"))
            {
                // Purge Message Which is not Valid
                MsgData = "";
                msg = "";
            }
            // A full ENQ-to-EOT session is parsed, and both buffers are cleared afterwards even if
            // Insert failed.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
                MsgData = "";
                msg = "";
            }
        }

        /// <summary>
        /// Any exception stops the parse and is shown through GlobalData.DisplayDataReading; rows
        /// collected before it are then not stored.
        /// </summary>
        public void Insert(string Data)
        {

            try
            {
                MsgData = "";
                // Convert Hex to Data
                Data = Data.Replace("05", "").Replace("04", "").Trim();
                // ENQ and EOT were removed as hex pairs before conversion, so the text holds only
                // frames.
                Data = Util.HexString2Ascii(Data);

                // Frames end in CR LF, so the split gives one element per frame plus one element
                // after the last CR LF, which the loop skips.
                string[] DataArr = Regex.Split(Data, "\r\n");
                Data = "";

                for(int i=0;i<DataArr.Length-1;i++)
                {
                    // Drops STX and the frame-number digit from the front, and ETX plus the two
                    // checksum characters from the end. Example: STX "1H|x" CR ETX "A5" is 9
                    // characters; Substring(2, 4) keeps "H|x" and CR.
                    Data += DataArr[i].Substring(2, DataArr[i].Length - 5);
                }

                // The frame bodies are joined and then split on CR into records, so a record cut
                // across two frames is rejoined.
                DataArr = Data.Split('\r');

                string LabNo = "";
                string Reading = "";
                string Param = "";
                Mac_Observation objObservation = new Mac_Observation();

                for (int i = 0; i < DataArr.Length; i++)
                {
                    
                    if (DataArr[i].StartsWith("O|"))
                    {
                        // The lab number is the first '^' component of field 2 and applies to the
                        // R records that follow it.
                        LabNo = DataArr[i].Split('|')[2].Split('^')[0].Trim();
                    }
                    else if (DataArr[i].StartsWith("R|"))
                    {
                        // The parameter code is the fourth '^' component of field 2 and the
                        // reading is field 3; the code is stored as machine name, underscore,
                        // code.
                        Param = DataArr[i].Split('|')[2].Split('^')[3].Trim();
                        Reading = DataArr[i].Split('|')[3].Trim();

                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading;
                        // objObservation is reused: its properties are overwritten for each
                        // result, and the rows added here are stored in one call after the loop.
                        objObservation.AddRecord();
                    }
                    else if (DataArr[i].StartsWith("Q|"))
                    {
                        DataLog prntLog = new DataLog();
                        // A blank field 2 keeps the LabNo of the previous O record. The whole
                        // field, '^' parts included, is passed on, and sendMachineParam splits it.
                        if (DataArr[i].Split('|')[2] != "")
                        {
                            LabNo = DataArr[i].Split('|')[2].Trim();
                        }
                        prntLog.strPrefix = "Query";
                        prntLog.GeneralLog("Query" + LabNo);
                        if (LabNo.Trim() != "")
                        {
                            // When the query is directly followed by the terminator record,
                            // lastmsg makes sendMachineParam send ENQ at once.
                            if (DataArr[i + 1].StartsWith("L|1"))
                            {
                                lastmsg = 1;
                            }
                            //Send to Machine
                            sendMachineParam(LabNo);
                        }
                    }
                }

                // Results are stored only when at least one R record was read.
                if (objObservation.dtRecord.Rows.Count > 0)
                {
                    objObservation.Insert();
                }
            }
            catch (Exception ex)
            {
                GlobalData.DisplayDataReading(ex.ToString());
            }
        }

        /// <summary>
        /// Only builds the reply and marks the transfer; the frames themselves go out from
        /// port_DataReceived, one per ACK.
        /// </summary>
        public void sendMachineParam(string RequestCode)
        {
            _RequestCode = RequestCode;
            // Only the part before the first '^' is used to look up orders, while the full code is
            // written into each O record.
            string param1 = RequestCode.Split('^')[0].Trim();
            string param2 = "";
            _RequestCode = RequestCode;
            DataTable dtOrder = GlobalData.getOrder(param1);

            // Add Request Code.
            sbHash.Append("H|\\^&|||Host|||||Analyzer||1|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");

            string pName = "";
            string PatientID = "";
            string Age = "";
            string Gender = "";

            sbHash.Append("P|1||" + PatientID + "|||||||||||\r\n");

            // One O record per order row, each with a single "^^^" + AssayNo test. With no rows
            // the message holds only the H, P and L records.
            for (int k = 0; k < dtOrder.Rows.Count; k++)
            {
                if (dtOrder.Rows.Count - 1 != k)
                {
                    string sAssay = "^^^" + dtOrder.Rows[k]["AssayNo"].ToString();

                    sbHash.Append("O|1|" + RequestCode + "||" + sAssay.ToString() + "|R|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||||||||1||||||||||O\r\n");
                }
                else
                {
                    string sAssay = "^^^" + dtOrder.Rows[k]["AssayNo"].ToString();

                    sbHash.Append("O|1|" + RequestCode + "||" + sAssay.ToString() + "|R|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||||||||1||||||||||O\r\n");
                }
                if (sb.ToString() == "") sb.Append("^^^0");
                pName = dtOrder.Rows[k]["Pname"].ToString();
                PatientID = dtOrder.Rows[k]["PatientID"].ToString();
                Age = dtOrder.Rows[k]["Age"].ToString();
                Gender = dtOrder.Rows[k]["Gender"].ToString();

            }

            if (sb.ToString() == "") sb.Append("^^^0");

            // Terminator record. Its CR LF leaves an empty last element when sendData is split on
            // '\n', and port_DataReceived uses that to detect the end.
            sbHash.Append("L|1\r\n");


            sendData = sbHash.ToString();
            DataLog prntLog = new DataLog();
            prntLog.strPrefix = "Order";
            prntLog.GeneralLog(sendData);
            // Prefix restarts at 1 here, but strIndex is reset only when a transfer ends or
            // aborts.
            Prefix = 1;
            isTransfer = true;
            // Ask for Wait to Analyzer
            if (lastmsg == 1)
            {
                // The analyser's ACK to this ENQ is the first lone ACK that makes
                // port_DataReceived send frame 1. Without the ENQ the transfer waits with
                // isTransfer set, and a read that is not a lone ACK then aborts it with EOT.
                GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
                byte[] sendByte = Util.HexStringToByteArray("05");
                port.Write(sendByte, 0, sendByte.Length);
                // Debug
                dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
                lastmsg = 0;
            }
        }

        /// <summary>
        /// Writes one ACK byte and logs it; used after an ENQ and after each complete frame.
        /// </summary>
        private void SendACK()
        {
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
            byte[] sendByte = Util.HexStringToByteArray("06");
            port.Write(sendByte, 0, sendByte.Length);
        }
        #endregion
    }
}
