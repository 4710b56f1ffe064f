/*
 * Exchanges ASTM-style records with the analyzer over the shared serial port in both directions.
 * load opens the port, hooks port_DataReceived and starts a timer. On each tick while the line is
 * idle, time_Elapsed reads one pending order from mac_batch_list, and sendMachineParam builds its
 * H, P, O and L records and sends ENQ. port_DataReceived then answers every ACK with the next
 * frame, ends with EOT and marks the order sent. It also ACKs incoming ENQ, frames and EOT,
 * gathers them in MsgData, and hands a complete ENQ-to-EOT message to Insert, which stores one
 * observation per R record. The timer thread and the serial event thread share isTransfer,
 * sendData, Prefix, LastMsg and dtList.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Data;
using System.Windows.Forms;
using System.Timers;
using System.Threading;
using MySql.Data.MySqlClient;

namespace DataServer
{
    public class Unicell_DXC_Batch
    {
        SerialPort port = new SerialPort();
        /// <summary>
        /// Hex text received since the last recognised unit (a lone ENQ, a whole frame or an EOT).
        /// </summary>
        string msg = "";
        String Machine = "";
        /// <summary>
        /// Order text still to send, in 240-character slots of one record each; emptied when the
        /// last frame goes out or the transfer is aborted.
        /// </summary>
        string sendData = "";
        /// <summary>
        /// True from the ENQ until EOT closes the order; while true, each received chunk is treated
        /// as the reply to our last frame.
        /// </summary>
        bool isTransfer = false;
        string _RequestCode = "";
        public string RacNo;
        public string Pos;
        int Prefix = 1;
        /// <summary>
        /// Incoming message from its ENQ onward, as space-separated hex.
        /// </summary>
        string MsgData = "";
        /// <summary>
        /// Hex text of the latest chunk; "" or "04" means the line is free for a new order.
        /// </summary>
        string LastMsg = "";
        DataLog dlMsgLog = new DataLog();
        /// <summary>
        /// The order being sent. It is kept across ticks until EOT follows the last ACK, so an
        /// aborted order is picked up again.
        /// </summary>
        DataTable dtList = new DataTable();
        private void time_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Starts an order only when the last chunk was EOT, or nothing has arrived since the
            // last reset, and no transfer is running.
            if (LastMsg == "04" || LastMsg == "")
            {
                if (!isTransfer)
                {
                    // Reads one Macno per query. Its parameters are prefixed with ^^^ and joined
                    // by one backslash (the C# literal becomes '\\' in SQL), so GLU and BUN give
                    // ^^^GLU\^^^BUN. A row already held in dtList is reused, not read again.
                    if (dtList.Rows.Count == 0) dtList = Util_local.getDT("SELECT Macno,Machine_ID,PName,Age,Gender,GROUP_CONCAT(DISTINCT CONCAT('^^^',Machine_param) SEPARATOR '\\\\')Machine_param FROM `mac_batch_list` WHERE isSent=0 AND machine_id='" + MySqlHelper.EscapeString(Machine) + "' GROUP BY Macno LIMIT 1");
                    // Cleared so that sendMachineParam, which only sends ENQ while LastMsg is
                    // empty, can start the transfer.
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
            // System.Timers.Timer requires an Interval above zero, so SyncInterval must give a
            // positive count of milliseconds.
            aTimer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            aTimer.Elapsed += new ElapsedEventHandler(time_Elapsed);
            aTimer.Enabled = true;
            aTimer.Start();            
        }
        void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!port.IsOpen) return;
            int noOfBytes = port.BytesToRead;
            byte[] received = new byte[noOfBytes];
            port.Read(received, 0, noOfBytes);
            String data = Util.ByteArrayToHexString(received).Trim();
            LastMsg = data.Trim();
            msg = msg.Trim() + " " + data.Trim();
            msg = msg.Trim();
            dlMsgLog.GeneralLog("Unicell_DXC:".PadLeft(15, ' ') + Util.HexString2Ascii(data));

            // The whole buffer is classified: a lone ENQ, a frame from STX to CR LF, or an EOT is
            // added to MsgData and acknowledged. A frame split across chunks stays in msg until
            // its CR LF arrives.
            if (msg == "05")
            {
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }
            else if(msg.StartsWith("02") && msg.EndsWith("0D 0A"))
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
                // A buffer that contains ACK is the instrument answering our own frames, so any
                // partial incoming data is dropped.
                msg = "";
                MsgData = "";
            }

            MsgData = MsgData.Trim();

            if (isTransfer)
            {
                byte[] bytesToSend;
                // Only a chunk that is exactly ACK moves the order forward; any other reply takes
                // the abort branch.
                if (data == "06")
                {
                    // Nothing is left to send, so EOT closes the transfer, the Macno is marked
                    // sent, and dtList is emptied so the next tick reads a new order.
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
                        // Frames carry at most 240 characters of payload. The frame number runs 1
                        // to 7 and then wraps to 0, and the checksum is taken over STX, payload
                        // and ETX (ETB for a piece that does not end its record).
                        bool recordEnds = sendData.Substring(0, 240).TrimEnd(' ').EndsWith("\r");
                        // Trim also removes the record's closing CR, which is why recordEnds adds
                        // it back; the TrimEnd(' ') above keeps the CR so the test can see it.
                        String sendData1 = Prefix + sendData.Substring(0, 240).Trim() + (recordEnds ? "\r" : "");
                        Prefix++;
                        if (Prefix > 7) Prefix = 0;
                        // With four slots (960 characters), ACKs one to three send H, P and O from
                        // here and leave 240 characters. The fourth ACK takes the else branch for
                        // L, and the fifth sends EOT.
                        sendData = sendData.Substring(240);
                        sendData1 = Convert.ToChar(2).ToString() + sendData1 + Convert.ToChar(recordEnds ? 3 : 23).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + sendData1 + Convert.ToChar(recordEnds ? 3 : 23).ToString()) + "\r\n";
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + sendData1);
                        GlobalData.DisplayDataReading(sendData1);
                        bytesToSend = Encoding.ASCII.GetBytes(sendData1);
                        port.Write(bytesToSend, 0, bytesToSend.Length);
                    }
                    else
                    {
                        // Last slot: Trim removes the padding and the closing CR, and the CR is
                        // put back before ETX.
                        String sendData1 = Prefix+sendData.Trim()+"\r";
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
                    // A reply other than ACK ends the transfer with EOT. isSent stays 0 and dtList
                    // keeps the row, so the next tick sends the same order again.
                    bytesToSend = Util.HexStringToByteArray("04");
                    port.Write(bytesToSend, 0, bytesToSend.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                    LastMsg = "";
                }
            }

            // Incoming data is kept only once it starts with ENQ; otherwise both buffers are
            // reset.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
                MsgData = "";
            }
        }

        public void Insert(string Data)
        {
            msg = "";
            try
            {
                // Removes the ENQ, EOT and STX hex tokens before the ASCII conversion. Each
                // '\n'-split line then begins with its frame number digit, which Substring(1)
                // skips.
                Data = Data.Replace("05", "").Replace("04", "").Replace("02", "");
                Data = Util.HexString2Ascii(Data.Trim());
                String[] str = Data.Split('\n');
                String LabNo = "";
                Mac_Observation objObservation = new Mac_Observation();
                // Stops before the last piece, the text after the final line feed.
                for (int i = 0; i < str.Length - 1; i++)
                {
                    if (str[i].Substring(1).StartsWith("O|"))
                    {
                        // The lab number is field 2 up to the first ^, so O|1|12345^X|... gives
                        // 12345. It applies to the R records that follow it.
                        LabNo = str[i].Split('|')[2].Split('^')[0].Trim();
                    }
                    else if (str[i].Substring(1).StartsWith("R|"))
                    {
                        // Param is component 3 of field 2 and val is field 3, so R|1|^^^GLU|98|...
                        // gives GLU and 98.
                        String Param = str[i].Split('|')[2].Split('^')[3].Trim();
                        String val = str[i].Split('|')[3].Trim();

                        // A 05A result is stored twice: once under 05ABUN here, and once under 05A
                        // below.
                        if (Param=="05A")
                        {
                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_05ABUN";
                            objObservation.Suffix = "";
                            objObservation.Reading = val;
                            objObservation.AddRecord();
                        }

                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Param;
                            objObservation.Suffix = "";
                            objObservation.Reading = val;
                            objObservation.AddRecord();
                        

                    }
                }

                // Rows go to Mac_Observation.Insert only when at least one R record was read.
                if (objObservation.dtRecord.Rows.Count > 0)
                {
                    objObservation.Insert();
                }
            }
            catch (Exception ex)
            {
                // Parse errors go to the Exception log, and the message is dropped because MsgData
                // is cleared after this call.
                DataLog dlMsgLog = new DataLog();
                dlMsgLog.strPrefix = "Exception";
                dlMsgLog.GeneralLog(ex.GetBaseException().ToString());
            }
        }
        public void sendMachineParam(DataRow dr)
        {
            String strReqCode = "";
            String strName = "";
            String strAge = "";
            String strGender = "";
            int age = 0;
            // Only the first word of the name is sent, followed by ^^ for the remaining name
            // components.
            strName = dr["Pname"].ToString();strName = strName.Split(' ')[0]+"^^"; 
            strAge = dr["Age"].ToString().Replace("-", "");
            // With dashes removed, the value is read as a yyyyMMdd number. Subtracting it from
            // today's yyyyMMdd and dividing by 10000 gives whole years, because the MMdd part
            // borrows a year only when the birthday has not yet come. A value that does not parse
            // gives 0.
            int.TryParse(dr["Age"].ToString().Replace("-", ""), out age);
            int age1 = age > 0 ? (int.Parse(DateTime.Now.ToString("yyyyMMdd")) - age) / 10000 : 0;
            strGender = dr["Gender"].ToString();
            // Male and Female map to M and F, an empty value to U; any other value is sent as
            // stored.
            if (strGender == "Male")
            {
                strGender = "M";
            }
            else if (strGender == "Female")
            {
                strGender = "F";
            }
            else if (strGender == "")
            {
                strGender = "U";
            }  
            
            _RequestCode = dr["Macno"].ToString();
            StringBuilder strOrder = new StringBuilder();
            StringBuilder strParam = new StringBuilder();
            strParam.Append(dr["Machine_param"].ToString());
            // An order with no parameters asks for ALL.
            if (strParam.ToString() == "")
            {
                strParam = new StringBuilder();
                strParam.Append("^^^ALL");
            }
            strOrder.Append("H|\\^&|||DxC^123||||||||1394-97|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
            // The request code is sent in single quotes. The age field holds the dash-free value,
            // the computed years, and Y.
            strOrder.Append("P|1||'" + _RequestCode + "'||" + strName.ToString() + "||" + strAge + "^" + age1 + "^Y|" + strGender.ToString() + "||||U\r\n");
            strOrder.Append("O|1|" + _RequestCode + "||" + strParam.ToString() + "|R|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||||N||||Serum|||\r\n");
            strOrder.Append("L|1|N\r");
            sendData = strOrder.ToString();
            strOrder = new StringBuilder();
            // Splitting on '\n' leaves each record ending in CR. PadLeft(240) right-aligns each
            // record in its own 240-character slot, and port_DataReceived sends one slot per ACK.
            String[] sendDataSplit = sendData.Split('\n');
            for (int i = 0; i < sendDataSplit.Length; i++)
            {
                String senddata = sendDataSplit[i];
                strOrder.Append(senddata.PadLeft(240));
            }
            sendData = strOrder.ToString();
            new DataLog() { strPrefix = "Order" }.GeneralLog(sendData);
            // ENQ goes out only if no chunk arrived after the timer cleared LastMsg; otherwise
            // isTransfer stays false and the next tick retries with the same row.
            if (LastMsg == "")
            {
                GlobalData.DisplayData("Order for = " + dr["macno"].ToString());
                // Frame numbering restarts at 1 for each order.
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
