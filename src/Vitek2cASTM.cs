/*
 * Receives result messages from an instrument on the shared serial port, acknowledges every chunk,
 * and stores the parsed results in mac_observation_vitek. load must run first: it reads the
 * Machine setting, takes GlobalData.comPort and attaches port_DataReceived to it. The handler
 * gathers hex text in msg until the text starts with 05 and ends with 04, then logs it, shows it
 * and hands it to Insert. Insert splits the message into frames, strips each line's framing, reads
 * the '|' separated fields, and for each frame that yields records deactivates older rows for that
 * sample before inserting the new ones.
 */
using System;
using System.IO.Ports;
using System.Threading;
using MySql.Data.MySqlClient;

public class Vitek2cASTM{
System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();
        /// <summary>
        /// Hex text gathered across DataReceived calls. Only the handler touches it, under msgLock,
        /// and it is cleared once a complete message has been handed to Insert.
        /// </summary>
        string msg = "";
        private readonly object msgLock = new object();
        string Machine = "";
        string sendData = "";
        bool isTransfer = false;
        string _RequestCode = "";
       int Prefix = 1;
        public string RacNo;
        public string Pos;
         /// <summary>
         /// Trace log whose prefix is set in load; it records both directions with the sender name
         /// padded to 15 characters.
         /// </summary>
         DataLog dlMsgLog = new DataLog();
        public void load()
        {
            Machine = Util.getApp("Machine");
            dlMsgLog.strPrefix = "Trace";
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            // DataReceived is raised on a secondary thread, not on the thread that called load.
            port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
        }
        private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            // The lock serializes overlapping DataReceived events, so chunks are appended to msg
            // in arrival order and only one message is parsed at a time.
            lock (msgLock)
            if (port.IsOpen)
            {
                // The 100 ms pause lets more of the transmission arrive, so each read takes a
                // larger chunk. A message can still span several calls.
                System.Threading.Thread.Sleep(100);
                int bytes = port.BytesToRead;
                byte[] buffer = new byte[bytes];
                port.Read(buffer, 0, bytes);
                // Every chunk is acknowledged before it is examined, including chunks that are
                // later discarded.
                SendACK();
                string Data = Util.ByteArrayToHexString(buffer).Trim();
                msg = msg.Trim() + " " + Data.Trim();
                msg = msg.Trim();
                // Buffered text that does not begin with the 05 pair is dropped, so stray bytes
                // between messages cannot end up in front of the next one.
                if (!msg.StartsWith("05"))
                {
                    msg = "";
                }
                // Example: the chunks "05", "02 ... 03" and "04" build msg "05 02 ... 03 04". That
                // text ends with 04, so it is parsed, and msg is then cleared so the next message
                // starts empty.
                if (msg.StartsWith("05") && msg.EndsWith("04"))
                {
                    new DataLog() { strPrefix = "vitek" }.GeneralLog(Util.HexString2Ascii(msg));
                    new DataLog() { strPrefix = "Hex" }.GeneralLog(msg);
                    GlobalData.DisplayData(Util.HexString2Ascii(msg));
                    dlMsgLog.GeneralLog("Vitek:".PadLeft(15, ' ') + Util.HexString2Ascii(msg));
                    Insert(msg);
                    msg = "";
                }
                
            }
        }

        public void Insert(string Data)
        {
            // This also clears the shared buffer, so calling Insert directly discards any partly
            // received message.
            msg = "";
            try
            {
                // Splitting on 04 leaves the text after the last 04 as the final element, and the
                // loop skips it. A message that ends in 04 therefore produces one empty trailing
                // element.
                string[] frames = System.Text.RegularExpressions.Regex.Split(Data, "04");
                Data = "";
                for (int ii = 0; ii < frames.Length - 1; ii++)
                {
                    Data = frames[ii];

                    Data = Util.HexString2Ascii(Data);

                    // Each frame is broken at CR LF, and the part after the last CR LF is skipped.
                    // Each remaining line loses its first two and last three characters, and the
                    // rest is joined; a 10-character line contributes characters 2 to 6. A line
                    // shorter than 5 characters throws, and the catch then ends parsing of the
                    // whole message.
                    string[] lines = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
                    Data = "";

                    for (int k = 0; k < lines.Length - 1; k++)
                    {
                        Data += lines[k].Substring(2, lines[k].Length - 5);
                    }


                    string Sample_Id = "";
                    string ObservationName = "";
                    // Fields are split on '|'. Each field is a two-character code followed by its
                    // value; for example, "pi12345" gives code "pi" and value "12345". A field
                    // shorter than 2 characters is skipped.
                    string[] ss = Data.Split('|');
                    Mac_Observation_Vitek obj = new Mac_Observation_Vitek();
                    string type = "1";
                    // First pass: the pi field gives the sample id and the o1 field gives the
                    // observation name. The pass stops at o1, so a pi after it is ignored, and the
                    // element after the final '|' is never read.
                    for (int i = 0; i < ss.Length - 1; i++)
                    {
                        string Res = ss[i];
                        if (Res.Length < 2) continue;
                        string TEST_CODE = Res.Substring(0, 2).Trim();
                        string RESULTS = Res.Substring(2);

                        if (TEST_CODE == "pi")
                        {
                            Sample_Id = RESULTS;
                        }
                        if (TEST_CODE == "o1")
                        {
                            ObservationName = RESULTS;
                            break;
                        }
                    }
                    // Second pass: each field before the first a1 is stored as a type 1 record
                    // keyed by its two-character code. From the first a1 onward, type stays 2 and
                    // only a1 fields add records.
                    for (int i = 0; i < ss.Length - 1; i++)
                    {
                        string Res = ss[i];
                        if (Res.Length < 2) continue;
                        string TEST_CODE = Res.Substring(0, 2).Trim();
                        string RESULTS = Res.Substring(2);

                        if (TEST_CODE == "a1")
                        {
                            type = "2";
                            string namePrefix = "";
                            // The field just before a1 marks the drug name: "ad" prefixes "+" and
                            // "ae" prefixes "#".
                            if (i > 0 && ss[i - 1].StartsWith("ad"))
                            { namePrefix = "+"; }
                            else if (i > 0 && ss[i - 1].StartsWith("ae"))
                            { namePrefix = "#"; }

                            // An a1 record takes the three following fields as name, reading and
                            // interpretation. If the fourth following field is non-empty and
                            // differs from the interpretation, the interpretation gets a '*'
                            // prefix. Example: with values X, R, S and T after a1, the record gets
                            // ParamName X, Reading R and Interpretation *S.
                            int v = 1;
                            obj.LabNo = Sample_Id;
                            obj.ObservationName = ObservationName;
                            obj.Machine = Machine;
                            obj.Param = RESULTS;
                            obj.ParamName = Util.FieldValue(ss, i + v); //for ParamName
                            if (namePrefix != "") obj.ParamName = namePrefix + obj.ParamName;
                            obj.Reading = Util.FieldValue(ss, i + v + 1); // for test result 
                            obj.Interpretation = Util.FieldValue(ss, i + v + 2); // for interpretation
                            if (Util.FieldValue(ss, i + v + 3) != "" && obj.Interpretation != Util.FieldValue(ss, i + v + 3)) obj.Interpretation = "*" + obj.Interpretation; // for interpretation
                            obj.Type = type;
                            obj.dtrun = "";
                            obj.AddRecord();
                        }
                        else if (type == "1")
                        {
                            obj.LabNo = Sample_Id;
                            obj.ObservationName = ObservationName;
                            obj.Machine = Machine;
                            obj.Param = TEST_CODE.Trim();
                            obj.Reading = RESULTS.Trim();
                            obj.Type = type;
                            obj.dtrun = "";
                            obj.AddRecord();
                        }
                        new DataLog() { strPrefix = "vitek_reading" }.GeneralLog(TEST_CODE + " " + RESULTS);
                    }
                    // Older rows for this sample are deactivated before the insert, so the update
                    // reaches only rows stored by earlier messages. A frame that yields no records
                    // leaves the table unchanged.
                    if (obj.dtRecord.Rows.Count > 0)
                    {
                        Util.exeQuery("update mac_observation_vitek set isactive=0 where LabNo='" + MySqlHelper.EscapeString(Sample_Id) + "'");
                        obj.Insert();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the database calls, stops processing of the
                // remaining frames and is only logged.
                new DataLog() { strPrefix = "vitek_error" }.GeneralLog(ex.GetBaseException().ToString());
            }
        }

        /// <summary>
        /// Sends the single 06 byte and records it in the trace log.
        /// </summary>
        void SendACK()
        {
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
            byte[] ACK_BUFF = Util.HexStringToByteArray("06");
            port.Write(ACK_BUFF, 0, ACK_BUFF.Length);
        }
}
