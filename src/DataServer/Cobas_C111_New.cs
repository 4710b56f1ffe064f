/*
 * Runs a two-way link with an analyser on the shared serial port. Incoming reads are logged,
 * acknowledged and gathered as hex in msg. Once msg holds ENQ and EOT, the STX bytes and spaces
 * are removed and the ASCII text goes to Insert. Insert stores R results and, on a Q record, asks
 * sendMachineParam to look up the orders and send ENQ. While isTransfer is set, any read
 * containing an ACK byte sends the next record of sendData as a numbered frame, and EOT follows
 * the last record. Fields persist across DataReceived events, and load must run first.
 */
using System;
using System.Data;
using System.Text;
using System.IO.Ports;
using MySql.Data.MySqlClient;

namespace DataServer
{
    public class Cobas_C111_New
    {
        #region VariableDeclaration
        private SerialPort port = new SerialPort();
        private string msg = "";
        private string Machine = "";
        /// <summary>
        /// Pending order records separated by CR LF; sent one record per frame.
        /// </summary>
        private string sendData = "";
        /// <summary>
        /// Frame number of the next outgoing frame, 1 to 7, then 0.
        /// </summary>
        private int preFix = 1 ;
        private Boolean isTransfer = false;
        /// <summary>
        /// Index of the next record of sendData to send.
        /// </summary>
        private int startIndex = 0;
        /// <summary>
        /// Set by Insert from a Q record; a non-empty value stops the parse and triggers
        /// sendMachineParam.
        /// </summary>
        private string _RequestCode = "";
        private int Prefix=1;
        private string MsgData = "";
        private DataLog dlMsgLog = new DataLog();
        private string sequenceNo = "";
        public string RacNo;
        public string Pos;
        #endregion

        #region Main Function
        /// <summary>
        /// Hooks the shared port first and reads the machine name after it.
        /// </summary>
        public void load()
        {
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
            Machine = Util.getApp("Machine");
        }

        void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (port.IsOpen)
            {
                int noOfBytes = port.BytesToRead;
                byte[] data = new byte[noOfBytes];
                port.Read(data, 0, noOfBytes);
                string ReceivedMessage = Util.ByteArrayToHexString(data).Trim();
                DataLog logMsg = new DataLog();
                logMsg.strPrefix = "Rec";
                logMsg.GeneralLog(ReceivedMessage);
                msg = msg.Trim() + ' ' + ReceivedMessage.Trim();
                msg = msg.Trim();

                // The test uses Contains, not equality, so a read holding an ACK among other bytes
                // still advances the transfer. Nothing in that read is acknowledged or parsed as
                // incoming data.
                if (isTransfer && ReceivedMessage.Contains("06"))
                {
                    DataLog orderLog = new DataLog();
                    orderLog.strPrefix = "1234";
                    string[] aStr1 = sendData.Split('\n');

                    string dt;



                    // sendData ends in CR LF, so its split has an empty last element. With H, P, O
                    // and L the length is 5, and EOT goes out when startIndex reaches 4.
                    if (startIndex == aStr1.Length - 1)
                    {
                        // msg is cleared in both branches so the ACK bytes are never parsed as
                        // incoming data.
                        msg = "";
                        dt = Convert.ToChar(0x4).ToString();
                        isTransfer = false;
                        startIndex = 0;
                        preFix = 1;
                    }
                    else
                    {
                        msg = "";
                        // The checksum covers the frame number, the text and ETX.
                        dt = Convert.ToChar(0x2).ToString() + preFix.ToString() + aStr1[startIndex] + Convert.ToChar(0x3).ToString() + Util.computeCheckSum(preFix.ToString() + aStr1[startIndex] + Convert.ToChar(0x3).ToString()) + "\r\n";
                        // Each record keeps its trailing '\r' from the split, so CR comes before
                        // ETX; preFix then wraps from 7 to 0.
                        startIndex++;
                        preFix++;
                        if (preFix > 7)
                        {
                            preFix = 0;
                        }
                    }

                    orderLog.GeneralLog(dt);
                    byte[] d = System.Text.Encoding.ASCII.GetBytes(dt);
                    port.Write(d, 0, d.Length);
                    DataLog sendMsg = new DataLog();
                    sendMsg.strPrefix = "Send:";
                    sendMsg.GeneralLog(dt);
                }
                else
                {
                    // Every other read is acknowledged straight away, whether it is an ENQ, a
                    // partial frame or an EOT.
                    SendACK();
                    GlobalData.DisplayData("Receive: " + Util.HexString2Ascii(msg));


                    GlobalData.DisplayDataReading("Receive: " + msg);
                    if (!msg.StartsWith("05"))
                    {
                        // Purge Message Which is not Valid
                        msg = "";
                    }
                    // The message is handed on once 05 and 04 both appear; the spaces are removed
                    // as well, so the hex text converted is continuous.
                    if (msg.Contains("05") && msg.Contains("04"))
                    {
                        msg = msg.Replace("02", "");
                        msg = msg.Replace(" ", "");
                        string sMsgans = Util.HexString2Ascii(msg);
                        Insert(sMsgans);
                        msg = "";
                    }
                }
            }
        }

        /// <summary>
        /// Each LF ends a frame, and the element after the last LF is skipped. Every record is
        /// parsed in its own try block, so a bad record is skipped and only an inner exception gets
        /// logged.
        /// </summary>
        public void Insert(string Data)
        {
            string LabNo = "";
            string[] MsgArr = Data.Split('\n');
            string param1 = "";
            _RequestCode = "";
            Mac_Observation objObservation = new Mac_Observation();

            for (int i = 0; i < MsgArr.Length - 1; i++)
            {
                try
                {
                    // Substring(1) skips the frame-number digit left after STX was removed. The
                    // request code is the second '^' component of field 2, so "^123-2" gives
                    // "123-2".
                    if (MsgArr[i].Substring(1).StartsWith("Q|"))
                    {
                        // Code Reserve for Query Request
                        _RequestCode = MsgArr[i].Split('|')[2].Split('^')[1].Trim();
                    }
                    else if (MsgArr[i].Substring(1).StartsWith("O|"))
                    {
                        //Reading Start
                        LabNo = MsgArr[i].Split('|')[3].Split('^')[0].Trim();
                    }
                    else if (MsgArr[i].Substring(1).StartsWith("R|"))
                    {
                        // LabNo comes from field 3 of the O record, before any '^'. R records seen
                        // before any O record are ignored.
                        if (LabNo != "")
                        {
                            string sSeqno = "";
                            // A lab number such as "123-2" is stored as LabNo "123" with Suffix
                            // "2"; without a '-' the suffix is empty.
                            if (LabNo.Split('-').Length > 1)
                            {
                                sSeqno = LabNo.Split('-')[1];
                            }
                            string Param = MsgArr[i].Split('|')[2].Split('^')[3].Trim();

                            Param = Param.Replace("//not", "");
                            Param = Param.Replace("//", "");
                            Param = Param.Replace("/", "");


                            // The reading is field 3, untrimmed; only "//not" is removed from it.
                            string Reading = MsgArr[i].Split('|')[3];

                            Reading = Reading.Replace("//not", "");

                            // A result whose code equals the one just added is skipped and resets
                            // param1, so a run of three equal codes stores the first and the
                            // third.
                            if (param1 != Param)
                            {
                                param1 = Param;
                                objObservation.LabNo = LabNo.Split('-')[0];
                                // The cleaned code is stored on its own, without the machine-name
                                // prefix that the other readers add.
                                objObservation.Param = Param;
                                objObservation.Machine = Machine;
                                objObservation.Reading = Reading;
                                objObservation.Suffix = sSeqno;
                                objObservation.AddRecord();
                                GlobalData.DisplayData("Receive :" + LabNo + " | " + Param + " | " + Reading);
                            }
                            else
                            {
                                param1 = "";
                            }
                        }
                    }
                    // Once a Q record sets the request code, orders are sent and the loop stops.
                    // Later records are not parsed, but results already collected are still stored
                    // below.
                    if (_RequestCode != "")
                    {
                        sendMachineParam(_RequestCode);
                        break;
                    }



                }
                catch (Exception ex)
                {
                    DataLog prnLog = new DataLog();
                    prnLog.strPrefix = "error";
                    if (ex.InnerException != null && !string.IsNullOrEmpty(ex.InnerException.ToString()))
                    {
                        prnLog.GeneralLog(ex.InnerException.ToString());
                    }
                }
            }
            if (objObservation.dtRecord.Rows.Count > 0) objObservation.Insert();
        }

        /// <summary>
        /// Sends ENQ and sets isTransfer only when rows exist; otherwise nothing is sent and the
        /// transfer state is unchanged.
        /// </summary>
        public void sendMachineParam(string RequestCode)
        {
            string seqNo = "";
            _RequestCode = RequestCode;
            // _RequestCode keeps the part before '-', so "123-2" gives "123" and seqNo "2"; the
            // database call still gets the full code.
            if (RequestCode.Split('-').Length > 1)
            {
                _RequestCode = RequestCode.Split('-')[0];
                seqNo = RequestCode.Split('-')[1];
            }
            StringBuilder sb = new StringBuilder();
            DataTable dtOrder = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine) + "','" + MySqlHelper.EscapeString(RequestCode) + "','') ");
            if (dtOrder.Rows.Count > 0)
            {
                StringBuilder sbs = new StringBuilder();
                sb = new StringBuilder();

                for (int i = 0; i < dtOrder.Rows.Count; i++)
                {
                    // Tests are joined with '\' and the last one ends with '^', for example
                    // "^^^10\^^^20^".
                    if (dtOrder.Rows.Count - 1 != i)
                    {
                        sb.Append("^^^" + dtOrder.Rows[i]["AssayNo"].ToString() + "\\");
                    }
                    else
                    {
                        sb.Append("^^^" + dtOrder.Rows[i]["AssayNo"].ToString() + "^");
                    }

                }
                sbs.Append("H|\\^&|||Technician|||||c111|TSDWN^BATCH|P|1|20050720003527\r\n");
                sbs.Append("P|1\r\n");
                // All tests share one O record, which carries the request code as received.
                sbs.Append("O|1|" + RequestCode + "||" + sb.ToString() + "|R||||||A||||||||||||||Q\r\n");
                sb = new StringBuilder();
                sbs.Append("L|1|N\r\n");
                sendData = sbs.ToString();
                // Debug
                DataLog logMac = new DataLog();
                logMac.strPrefix = "1234";
                logMac.GeneralLog(sbs.ToString());
                // ENQ asks the analyser to receive. Its ACK, seen while isTransfer is set, starts
                // the frames in port_DataReceived.
                byte[] sendByte = Util.HexStringToByteArray("05");
                port.Write(sendByte, 0, sendByte.Length);
                isTransfer = true;
            }
        }

        /// <summary>
        /// Writes one ACK byte and reports it on both displays.
        /// </summary>
        private void SendACK()
        {
            byte[] sendByte = Util.HexStringToByteArray("06");
            port.Write(sendByte, 0, sendByte.Length);
            GlobalData.DisplayData("Send : ACK");
            GlobalData.DisplayDataReading("Send: 06");
        }
        #endregion
    }
}
