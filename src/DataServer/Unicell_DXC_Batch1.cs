/*
 * A timer-driven order transfer and ENQ/ACK result reception run over the shared serial port. load
 * opens the port, hooks port_DataReceived and starts the timer. time_Elapsed then fetches one
 * pending Macno, sendMachineParam queues its records and sends ENQ, and each ACK from the
 * instrument releases the next frame. Incoming ENQ, frames and EOT are acknowledged and gathered
 * in MsgData until EOT. Insert then removes each frame's envelope, joins the text, splits it into
 * records and reads the O and R records. The timer thread and the serial event thread share
 * isTransfer, sendData, Prefix, LastMsg and dtList.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Data;
using System.Windows.Forms;
using System.Timers;
using System.Threading;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;

namespace DataServer
{
    /// <summary>
    /// Same order and result exchange as Unicell_DXC_Batch, but sends no patient details, and
    /// results are unpacked frame by frame before parsing.
    /// </summary>
    public class Unicell_DXC_Batch1
    {
        SerialPort port = new SerialPort();
        /// <summary>
        /// Hex text received since the last recognised ENQ, whole frame or EOT.
        /// </summary>
        string msg = "";
        String Machine = "";
        /// <summary>
        /// Records still to send, one per 240-character slot.
        /// </summary>
        string sendData = "";
        /// <summary>
        /// Set when ENQ is sent and cleared by EOT; while set, each chunk is read as the reply to
        /// our last frame.
        /// </summary>
        bool isTransfer = false;
        string _RequestCode = "";
        public string RacNo;
        public string Pos;
        /// <summary>
        /// Number of the next outgoing frame, counting 1 to 7 and then wrapping to 0.
        /// </summary>
        int Prefix = 1;
        string MsgData = "";
        /// <summary>
        /// Latest chunk as hex; "" or "04" lets the timer start a new order.
        /// </summary>
        string LastMsg = "";
        DataLog dlMsgLog = new DataLog();
        /// <summary>
        /// Current order row; it stays until its transfer finishes, so an aborted order is retried.
        /// </summary>
        DataTable dtList = new DataTable();
        private void time_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Orders start only while the line is idle and no transfer is running.
            if (LastMsg == "04" || LastMsg == "")
            {
                if (!isTransfer)
                {
                    if (dtList.Rows.Count == 0)
                    {
                        // Only the order number and parameters are read; the parameters become
                        // ^^^CODE items joined by a single backslash.
                        dtList = Util_local.getDT("SELECT Macno,Machine_ID,GROUP_CONCAT(DISTINCT CONCAT('^^^',Machine_param) SEPARATOR '\\\\')Machine_param FROM `mac_batch_list` WHERE isSent=0 AND machine_id='" + MySqlHelper.EscapeString(Machine) + "' GROUP BY Macno LIMIT 1");
                    }
                    // Cleared so that sendMachineParam sends ENQ.
                    LastMsg = "";
                    if (dtList.Rows.Count > 0)
                    {
                        sendMachineParam(dtList.Rows[0]);
                    }
                }
            }
        }

        public void load()
        {            
            Machine = Util.getApp("Machine");
            dlMsgLog.strPrefix = "Trace";
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

            System.Timers.Timer aTimer = new System.Timers.Timer();
            // SyncInterval must give a positive millisecond count, because System.Timers.Timer
            // rejects an Interval of zero or less.
            aTimer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            aTimer.Elapsed += new ElapsedEventHandler(time_Elapsed);
            aTimer.Enabled = true;
            aTimer.Start();            
        }
        void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (port.IsOpen)
            {
                int noOfBytes = port.BytesToRead;
                byte[] received = new byte[noOfBytes];
                port.Read(received, 0, noOfBytes);
                String data = Util.ByteArrayToHexString(received).Trim();
                LastMsg = data.Trim();
                msg = msg.Trim() + " " + data.Trim();
                msg = msg.Trim();
                dlMsgLog.GeneralLog("COBAS6000:".PadLeft(15, ' ') + Util.HexString2Ascii(data));

                // A lone ENQ, a full frame ending in CR LF, or an EOT is acknowledged and appended
                // to MsgData; a partial frame waits in msg for more chunks.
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
                    // ACK in the buffer belongs to our own transfer, so incoming buffers are
                    // reset.
                    msg = "";
                    MsgData = "";
                }

                MsgData = MsgData.Trim();

                if (isTransfer)
                {
                    byte[] bytesToSend;
                    // Only a chunk that is exactly ACK releases the next frame.
                    if (data == "06")
                    {
                        // All slots are sent: EOT ends the transfer, the order is marked sent, and
                        // dtList is emptied for the next tick.
                        if (sendData.Length == 0)
                        {
                            GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                            byte[] end = Util.HexStringToByteArray("04");
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                            port.Write(end, 0, end.Length);
                            isTransfer = false;
                            Util_local.exeQuery("update mac_batch_list set isSent=1,dtSent=now() where machine_id='" + MySqlHelper.EscapeString(Machine) + "' and macno='" + MySqlHelper.EscapeString(dtList.Rows[0]["macno"].ToString()) + "' ");
                            dtList = new DataTable();
                            LastMsg = "";
                        }
                        else if (sendData.Length > 240)
                        {
                            // Each frame is STX, frame number, text, then ETX, or ETB (23) when
                            // the slot does not close its record, then the checksum over STX to
                            // ETX/ETB, then CR LF. TrimEnd(' ') keeps the record's CR so the test
                            // can see it, while Trim below removes it.
                            bool recordEnds = sendData.Substring(0, 240).TrimEnd(' ').EndsWith("\r");
                            String sendData1 = Prefix + sendData.Substring(0, 240).Trim() + (recordEnds ? "\r" : "");
                            Prefix++;
                            if (Prefix > 7) Prefix = 0;
                            // A 960-character order of four slots gives frames 1 to 3 here; the
                            // fourth ACK sends L through the else branch, and the fifth sends EOT.
                            sendData = sendData.Substring(240);
                            sendData1 = Convert.ToChar(2).ToString() + sendData1 + Convert.ToChar(recordEnds ? 3 : 23).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + sendData1 + Convert.ToChar(recordEnds ? 3 : 23).ToString()) + "\r\n";
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + sendData1);
                            GlobalData.DisplayDataReading(sendData1);
                            bytesToSend = Encoding.ASCII.GetBytes(sendData1);
                            port.Write(bytesToSend, 0, bytesToSend.Length);
                        }
                        else
                        {
                            // The last slot always closes its record, so the CR removed by Trim is
                            // restored and ETX is used.
                            String sendData1 = Prefix + sendData.Trim() + "\r";
                            Prefix++;
                            if (Prefix > 7) Prefix = 0;
                            sendData1 = Convert.ToChar(2).ToString() + sendData1 + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + sendData1 + Convert.ToChar(3).ToString()) + "\r\n";
                            GlobalData.DisplayDataReading(sendData1);
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + sendData1);
                            bytesToSend = Encoding.ASCII.GetBytes(sendData1);
                            port.Write(bytesToSend, 0, bytesToSend.Length);
                            sendData = "";
                        }
                    }
                    else
                    {
                        // A reply other than ACK sends EOT and resets the transfer; the row stays
                        // unsent and dtList keeps it for the next tick.
                        bytesToSend = Util.HexStringToByteArray("04");
                        port.Write(bytesToSend, 0, bytesToSend.Length);
                        isTransfer = false;
                        sendData = "";
                        Prefix = 1;
                        LastMsg = "";
                    }
                }

                // Data not starting with ENQ is discarded.
                if (!MsgData.StartsWith("05"))
                {
                    MsgData = "";
                    msg = "";
                }
                if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
                {
                    GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                    // Insert clears MsgData itself, which is why no reset follows here.
                    Insert(MsgData);
                }
            }
        }

        public void Insert(string Data)
        {
            try
            {
                MsgData = "";
                // Only the ENQ and EOT tokens are removed; STX, ETX and checksums stay until each
                // frame is unpacked below.
                Data = Data.Replace("05", "").Replace("04", "").Trim();
                Data = Util.HexString2Ascii(Data);
                // Splitting on CR LF gives one piece per frame; the piece after the last CR LF is
                // empty and is skipped by the loop.
                String[] str = Regex.Split(Data, "\r\n");
                Data = "";
                for (int i = 0; i < str.Length-1; i++)
                {
                    // Drops STX and the frame digit in front, and the last three characters (ETX
                    // or ETB and a two-character checksum). A 30-character frame keeps characters
                    // 2 to 26, so a record split over ETB frames joins up again.
                    Data += str[i].Substring(2, str[i].Length - 5);
                }
                // Records are split on the CR that ends each one, after all frames have been
                // joined.
                String[] str1 = Data.Split('\r');
                String LabNo = "";
                Mac_Observation objObservation = new Mac_Observation();
                for (int i = 0; i < str1.Length; i++)
                {
                    // The lab number is field 2 up to the first ^ and applies to the following R
                    // records.
                    if (str1[i].StartsWith("O|"))
                    {
                        LabNo = str1[i].Split('|')[2].Split('^')[0].Trim();
                    }
                    else if(str1[i].StartsWith("R|"))
                    {
                        // Param is component 3 of field 2 and val is field 3, each cut at the
                        // first '/'; R|1|^^^GLU/X|98/Y|... gives GLU and 98.
                        String Param = str1[i].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                        String val = str1[i].Split('|')[3].Split('/')[0].Trim();
                        objObservation.LabNo = LabNo.Split('^')[0].Trim();
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = val;
                        objObservation.AddRecord();
                    }
                }

                // Observations are inserted only when at least one R record was read.
                if (objObservation.dtRecord.Rows.Count > 0)
                {
                    objObservation.Insert();
                }
            }
            catch (Exception ex)
            {
                // Parse errors are logged under Error and the message is lost, since MsgData was
                // already cleared.
                new DataLog() { strPrefix = "Error" }.GeneralLog(ex.GetBaseException().ToString());
            }
        }
        public void sendMachineParam(DataRow dr)
        {
            _RequestCode = dr["Macno"].ToString();
            StringBuilder strOrder = new StringBuilder();
            StringBuilder strParam = new StringBuilder();
            strParam.Append(dr["Machine_param"].ToString());
            if (strParam.ToString() == "")
            {
                strParam = new StringBuilder();
                strParam.Append("^^^ALL");
            }
            strOrder.Append("H|\\^&|||DxC^123||||||||1394-97|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
            // The patient record carries no name, age or gender, only U in its last field.
            strOrder.Append("P|1||||||||||U\r\n");
            // An order with no parameters falls back to ^^^ALL above.
            strOrder.Append("O|1|" + _RequestCode + "||" + strParam.ToString() + "|R|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||||N||||Serum|||\r\n");
            strOrder.Append("L|1|N\r");
            sendData = strOrder.ToString();
            strOrder = new StringBuilder();
            // Each record, ending in CR after the split on '\n', is right-aligned in a
            // 240-character slot so that one slot goes out per ACK.
            String[] sendDataSplit = sendData.Split('\n');
            for (int i = 0; i < sendDataSplit.Length; i++)
            {
                String senddata = sendDataSplit[i];
                strOrder.Append(senddata.PadLeft(240));
            }
            sendData = strOrder.ToString();
            new DataLog() { strPrefix = "Order" }.GeneralLog(sendData);
            // ENQ is sent only if nothing arrived after the timer cleared LastMsg; otherwise the
            // next tick retries with the same row.
            if (LastMsg == "")
            {
                GlobalData.DisplayData("Order for = " + dr["macno"].ToString());
                Prefix = 1;
                isTransfer = true;
                GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
                byte[] start = Util.HexStringToByteArray("05");
                port.Write(start, 0, start.Length);
                dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
            }
        }
        private void SendACK()
        {
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
            byte[] ack = Util.HexStringToByteArray("06");
            port.Write(ack, 0, ack.Length);
        }
    }
}
