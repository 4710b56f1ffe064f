/*
 * Drives a serial analyser that takes test orders from the host and returns results. Frames start
 * with SOH and end with CR; the third character is echoed in replies and the fourth gives the
 * frame type. On each timer tick batchRequest reads one pending lab number and its assays from the
 * database, builds the order lines into sbOrder and writes an opening frame. port_DataReceived
 * answers every frame, sends one order line per 'Y' frame and marks the batch sent after the last
 * line. Result text from 'D' frames is joined in mdata until a ']' appears and is then parsed by
 * Insert. The order state and msg are shared between the timer thread and the receive thread.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Threading;
using MySql.Data;
using MySql.Data.MySqlClient;
using System.Windows;
using System.Data;
using System.Timers;
using System.ComponentModel;


    public class Vitros250_rallevio
    {
        SerialPort port = new SerialPort();
        DataTable dtRef = null;
        string msg = "";
        string Machine = "";
        /// <summary>
        /// Result text collected over consecutive 'D' frames until one of them contains ']'.
        /// </summary>
        string mdata = "";
     
        Mac_Observation objMac = new Mac_Observation();
        /// <summary>
        /// True from the moment an order is opened until its last line is sent or an 'E' frame
        /// arrives.
        /// </summary>
        private bool isTransfer = false;
        private StringBuilder sbOrder = new StringBuilder();
        private BackgroundWorker bwWork = new BackgroundWorker();
        /// <summary>
        /// _index is the next line of sbOrder to send. _tickIndex holds its value at the last tick,
        /// so a transfer that made no progress is opened again.
        /// </summary>
        private int _index = 0;
        private int _tickIndex = -1;
        private string LabNo = "";
        /// <summary>
        /// Rows of the batch being sent, kept so each can be marked sent after the last line.
        /// </summary>
        private DataTable dt = new DataTable();
        public void load()
        {
            // No poll runs at load; the first order is looked for when the timer first fires.
            Machine = Util.getApp("Machine");

            GlobalData.DtrEnable = true;
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
            System.Timers.Timer t = new System.Timers.Timer();
            // Timer.Interval must be above zero, so a setting that yields zero or less throws an
            // ArgumentException here.
            t.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            t.Elapsed += new ElapsedEventHandler(time_Elapsed);
            t.Enabled = true;
            t.Start();
            bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
        }

        void bwWork_DoWork(object sender, DoWorkEventArgs e)
        {
            batchRequest();
        }
        private void time_Elapsed(object sender, ElapsedEventArgs e)
        {
            batchRequest();
        }
        public void batchRequest()
        {
            if (port.IsOpen)
            {
                // A transfer that moved on since the last tick is left to finish; one that did not is
                // started again from its first line.
                if (isTransfer && _index != _tickIndex)
                    _tickIndex = _index;
                else if (msg == "")
                {
                    LabNo = "";
                    StringBuilder sb = new StringBuilder();
                    // Only one lab number is picked per pass; the next query fetches all its
                    // pending rows.
                    sb.Append(" SELECT Labno,macNo FROM Mac_Pending_Batch WHERE machine_ID=(select machineid from mac_machinemaster where machineName='" + SqlEscape(Util.getApp("Machine")) + "') LIMIT 1 ");
                    dt = DataServer.Util_local.getDT(sb.ToString());

                    sb = new StringBuilder();
                    if (dt.Rows.Count > 0)
                    {
                        sb.Append("  SELECT * FROM Mac_Pending_Batch WHERE machine_id=(select machineid from mac_machinemaster where machineName='" + SqlEscape(Util.getApp("Machine")) + "')    ");
                        // Rows are ordered by the numeric value of assayno, so assays go out in
                        // ascending number order, e.g. 9 before 10, not in text order.
                        sb.Append("  and labno='" + SqlEscape(dt.Rows[0]["LabNo"].ToString()) + "'  order by round(assayno) ");
                        dt = DataServer.Util_local.getDT(sb.ToString());
                    }
                    if (dt.Rows.Count > 0)
                    {

                        // The order record carries MacNo, padded to 15 characters. LabNo, also
                        // padded, is kept only to mark the batch rows sent.
                        string MacNo = dt.Rows[0]["MacNo"].ToString().PadLeft(15, ' ');
                      
                        LabNo = dt.Rows[0]["LabNo"].ToString().PadLeft(15, ' ');

                        StringBuilder sbSampleType = new StringBuilder();
                        sb = new StringBuilder();
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                          
                                // Each assay number becomes the character with that code, e.g. 65
                                // gives 'A'; Insert turns the character back into its number.
                                sb.Append((char)Util.GetInt(dt.Rows[i]["assayno"]));
                            
                        }
                        string AssayTest = sb.ToString();

                        // for 313# ; the application looks for '#' as a message terminator and hence 313## is send to fill 313 as the string value
                        if (AssayTest.Contains("#"))
                        {
                            AssayTest = AssayTest.Replace("#", "##");
                        }
                        // msg is checked again because the receive handler runs on another thread
                        // and may have begun a frame while the queries ran.
                        if (msg == "")
                        {
                            string temporder = "\"D" + MacNo + "10 1.000" + AssayTest + "]";
                            // The record is prefixed with the character whose code is its length
                            // plus 33, and the checksum of the prefixed record is appended. For
                            // example, with one assay the record is 2+15+8+1+1 = 27 characters,
                            // giving prefix code 60.
                            temporder = ((char)(temporder.Length + 33)).ToString() + temporder;
                            temporder = temporder + Util.computeCheckSum_ECI(temporder);
                            sbOrder = new StringBuilder();
                            // Four lines; the last has no CR, so Split('\r') yields exactly four
                            // entries and _index runs from 0 to 3.
                            sbOrder.Append("+!FS0000000" + "\r");
                            sbOrder.Append(temporder + "\r");
                            sbOrder.Append("##Z" + "\r");
                            sbOrder.Append("#$B");
                            new DataLog { strPrefix = "compileorders" }.GeneralLog(sbOrder.ToString());
                            isTransfer = true;
                            _index = 0;
                            // The opening frame gets the same SOH, checksum and CR framing as
                            // replies. It is shown on the display and written; the order lines
                            // follow one per 'Y' frame.
                            string pc = ", S~R @-#N1 ";
                            pc += Util.computeCheckSum_ECI(pc);
                            pc = "\x01" + pc + "\r";
                                GlobalData.DisplayDataReading(pc);
                            port.Write(pc);

                        }
                    }

                }
            }
        }

        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (port.IsOpen)
                {
                    // The pause lets the rest of a frame arrive before the bytes are counted.
                    Thread.Sleep(100);
                    int iq = port.BytesToRead;
                    byte[] b = new byte[iq];
                    port.Read(b, 0, iq);
                    string str = Util.ByteArrayToHexString(b).Trim();
                    // A chunk that is exactly one ACK byte is dropped without touching the buffer.
                    if (str != "06")
                    {

                        Util.Make_Log(Util.HexString2Ascii(str));
                        GlobalData.DisplayData(Util.HexString2Ascii(str));
                        msg = msg.Trim() + " " + str.Trim();
                        msg = msg.Trim();
                        if (!msg.StartsWith("01"))
                        {
                            msg = "";
                        }
                        string SendData = "";

                        // A frame is complete when the buffer starts with SOH (01) and ends with
                        // CR (0D). It is then handled as text.
                        if (msg.StartsWith("01") && msg.EndsWith("0D"))
                        {
                            msg = Util.HexString2Ascii(msg);
                            // Index 3 gives the frame type. Index 2 is copied into each reply, so
                            // the reply answers that frame.
                            string t = msg.Substring(3, 1);
                            if(t!=null)
                            {
                                if (t == "S")
                                {
                                    SendData = "," + msg.Substring(2, 1) + "Y~R @-#N1 ";

                                }
                                else if (t == "F")
                                {
                                    SendData = "#" + msg.Substring(2, 1) + "Y";

                                }
                                else if (t == "D")
                                {
                                    SendData = "#" + msg.Substring(2, 1) + "Y";
                                    msg = msg.Substring(4);
                                    // The first four characters are cut, then the last two, the CR
                                    // and the character before it. The rest is appended to mdata,
                                    // and a frame holding ']' closes the result, which is stored
                                    // and cleared.
                                    mdata += msg.Substring(0, msg.Length - 2);
                                    if (msg.Contains("]"))
                                    {
                                        new DataLog { strPrefix = "Result" }.GeneralLog(mdata);
                                        Insert(mdata);
                                        mdata = "";
                                    }


                                }
                                else if (t == "Z")
                                {
                                    SendData = "#" + msg.Substring(2, 1) + "Y";

                                }
                                else if (t == "B")
                                {
                                    SendData = "#" + msg.Substring(2, 1) + "Y";

                                }
                                else if (t == "Y")
                                {
                                    // An 'E' frame matches no branch here; it gets no reply, and
                                    // its state is left as it is.
                                    if (isTransfer)
                                    {
                                        // During a transfer each 'Y' frame gets the next order
                                        // line, e.g. with _index 3 it gets '#$B' and _index
                                        // becomes 4.
                                        SendData = sbOrder.ToString().Split('\r')[_index];
                                        _index++;
                                    }
                                    // Once _index reaches the line count, every row of dt is
                                    // marked sent in mac_batch_list and the transfer ends, so the
                                    // next tick may pick another lab number.
                                    if (_index >= sbOrder.ToString().Split('\r').Length)
                                    {
                                        for (int i = 0; i < dt.Rows.Count; i++)
                                        {
                                            string qry = "update mac_batch_list set isSent=1,dtSent=now() where labno='" + SqlEscape(LabNo.Trim()) + "' and labObservation_ID='" + SqlEscape(dt.Rows[i]["labObservation_ID"].ToString()) + "' and Machine_ID=(select machineid from mac_machinemaster where machineName='" + SqlEscape(Machine) + "')";
                                            DataServer.Util_local.exeQuery(qry);
                                        }
                                        isTransfer = false;
                                        _index = 0;
                                    }

                                }
                            }
                            // Two-character types are checked only when the one-character type
                            // gave no reply. 'SR' answers with '+!FS0000000', the same text as the
                            // first order line.
                            if (SendData == "")
                            {
                                string t1 = msg.Substring(3, 2);

                                if (t1 != null)
                                {
                                    if (t1 == "BB")
                                    {
                                        SendData = "#" + msg.Substring(2, 1) + "Y";

                                    }
                                    else if (t1 == "SR")
                                    {
                                        SendData = "+!FS0000000";

                                    }
                                }
                            }

                            // The buffer is cleared before replying, so the analyser's next chunk
                            // starts a new frame.
                            msg = "";
                            if (SendData != "")
                            {

                                // The reply is framed like the analyser's frames: SOH, the text,
                                // its checksum and CR.
                                string ack = "\x01" + SendData + Util.computeCheckSum_ECI(SendData) + "\r";
                                GlobalData.DisplayDataReading(ack);
                                Util.Make_Log(ack);
                                port.Write(ack);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                new DataLog { strPrefix = "Exception" }.GeneralLog(ex.Message);
            }
        }

        /// <summary>
        /// Parses one result. After '##' goes back to '#', characters 16–39 hold the lab number,
        /// and the text from 49 on holds '}'-terminated readings; text after the last '}' is
        /// ignored. A result too short for these positions throws, the exception is logged, and
        /// nothing is stored.
        /// </summary>
        public void Insert(string Data)
        {
            // ** message need conversion ##  ==== #
            Data = Data.Replace("##", "#");
            try
            {

                string LabNo = "";
                string testCode = "";
                string reading = "";
                
                LabNo = Data.Substring(16, 24).Trim();
                Data = Data.Substring(49);
                new DataLog { strPrefix = "HL" }.GeneralLog(LabNo);
                new DataLog { strPrefix = "HL" }.GeneralLog(Data);
                string[] arrData = Data.Split(new char[] { '}' });
                Mac_Observation objMac = new Mac_Observation();
                for (int i = 0; i < arrData.Length - 1; i++)
                {
                    // The reading's first character is its test, turned back into its character
                    // code, e.g. 'A' gives 65. The value is characters 2–8, trimmed.
                    testCode = arrData[i].Substring(0, 1);
                    reading = arrData[i].Substring(2, 7).Trim();
                    int test = char.Parse(testCode);
                    testCode = test.ToString();
                    // A bare decimal point gets a zero, e.g. '.5' becomes '0.5' and '12.' becomes
                    // '12.0'.
                    if (reading.StartsWith("."))
                        reading = "0" + reading;
                    else if (reading.EndsWith("."))
                        reading += "0";
                   
                    
                    objMac.LabNo = LabNo;
                    objMac.Machine = Machine;
                    // For example, machine 'V' and test code 65 give the parameter 'V_65'.
                    objMac.Param = Machine + "_" + testCode;
                   
                        objMac.Suffix = "";
                       
                        objMac.Reading = reading;
                        objMac.AddRecord();

                }
                // All readings of the result are written in one Insert call; a result with none
                // writes nothing.
                if (objMac.dtRecord.Rows.Count > 0)
                { objMac.Insert(); }
              
            }
            catch (Exception ex)
            {
                new DataLog { strPrefix = "Exception" }.GeneralLog(ex.Message);
            }
        }


        private void SendACK()
        {
            byte[] hexstring = Util.HexStringToByteArray("06");
            port.Write(hexstring, 0, hexstring.Length);

        }

        /// <summary>
        /// Escapes text for a MySQL string literal; null becomes an empty string.
        /// </summary>
        private static string SqlEscape(string value)
        {
            return value == null ? "" : MySqlHelper.EscapeString(value);
        }
    }
