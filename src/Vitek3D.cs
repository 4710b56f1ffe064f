/*
 * Receives result messages from the instrument on the shared serial port and stores them in
 * mac_observation_vitek; it can also start sending an order for a request code. load must run
 * first; it reads the Machine setting and attaches port_DataReceived to GlobalData.comPort. The
 * handler acknowledges every chunk and buffers hex text until the text runs from 05 to 04. Insert
 * then strips framing pairs, reads the '|' fields and writes records under the pi sample id.
 * sendMachineParam builds H, P, O, C and L records from GlobalData.getOrder into sendData, sets
 * isTransfer and writes ENQ.
 */
using System;
using System.Data;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using MySql.Data.MySqlClient;

public class Vitek3D{
    System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();
        string msg = "";
        private readonly object msgLock = new object();
        string Machine = "";
        string sendData = "";
        bool isTransfer = false;
        string _RequestCode = "";
       int Prefix = 1;
        string MsgData = "";
        /// <summary>
        /// RacNo and Pos are written into the O record by sendMachineParam, so callers set them
        /// first.
        /// </summary>
        public string RacNo;
        public string Pos;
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
            // Serializes overlapping handler calls so msg is appended to and parsed by one thread
            // at a time.
            lock (msgLock)
            if (port.IsOpen)
            {
                // The 100 ms pause gathers more bytes per read; a message may still span several
                // calls.
                System.Threading.Thread.Sleep(100);
                int bytes = port.BytesToRead;
                byte[] buffer = new byte[bytes];
                port.Read(buffer, 0, bytes);
                // Every chunk is acknowledged before it is examined.
                SendACK();
                string Data = Util.ByteArrayToHexString(buffer).Trim();
                msg = msg.Trim() + " " + Data.Trim();
                msg = msg.Trim();
                // A buffer that does not begin with the 05 pair is discarded.
                if (!msg.StartsWith("05"))
                {
                    msg = "";
                }
                // Parsed once the buffer runs from 05 to 04; msg is then cleared for the next
                // message.
                if (msg.StartsWith("05") && msg.EndsWith("04"))
                {
                    new DataLog() { strPrefix = "vitek" }.GeneralLog(Util.HexString2Ascii(msg));
                    GlobalData.DisplayData(Util.HexString2Ascii(msg));
                    Insert(msg);
                    msg = "";
                }
                
            }
        }
            /// <summary>
            /// Parses the received hex message.
            /// </summary>
            public void Insert(string Data)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("05 ");
            sb.Append("02 ");
            sb.Append("1E 6D 74 72 73 6C 7C 69 ");
            sb.Append("69 56 32 7C 69 73 30 30 ");
            sb.Append("30 30 31 36 46 45 30 39 ");
            sb.Append("39 34 7C 69 74 53 55 7C ");
            sb.Append("70 69 30 31 32 39 30 30 ");
            sb.Append("31 37 7C 70 6E 44 52 2E "); 
            sb.Append("20 5A 45 54 41 20 34 39 ");
            sb.Append("2F 4D 7C 70 70 43 2F 4F ");
            sb.Append("20 5A 45 54 41 20 4C 41 ");
            sb.Append("42 7C 70 35 43 2F 4F 20 ");
            sb.Append("5A ");
            sb.Append("1E 45 54 41 20 4C 41 42 ");
            sb.Append("7C 73 69 7C 73 30 32 31 ");
            sb.Append("37 7C 73 73 55 52 49 4E ");
            sb.Append("45 20 43 2F 4F 20 5A 45 ");
            sb.Append("54 41 20 7C 73 35 55 52 ");
            sb.Append("49 4E 45 20 43 2F 4F 20 ");
            sb.Append("5A 45 54 41 20 4C 41 42 ");
            sb.Append("7C 73 31 30 37 2F 32 39 ");
            sb.Append("2F 32 30 31 36 7C 73 33 ");
            sb.Append("30 37 2F 32 39 2F 32 30 ");
            sb.Append("31 ");
            sb.Append("1E 36 7C 63 69 30 31 32 ");
            sb.Append("39 30 30 31 37 7C 63 30 ");
            sb.Append("32 31 37 7C 63 74 55 52 ");
            sb.Append("49 4E 45 7C 63 6E 55 52 ");
            sb.Append("49 4E 45 7C 74 61 7C 72 ");
            sb.Append("74 41 53 54 2D 4E 32 38 ");
            sb.Append("31 7C 72 72 31 31 30 38 ");
            sb.Append("30 38 7C 74 31 31 7C 6F ");
            sb.Append("31 65 73 63 63 6F 6C 7C ");
            sb.Append("6F 32 45 73 63 68 65 72 ");
            sb.Append("69 ");
            sb.Append("1E 63 68 69 61 20 63 6F ");
            sb.Append("6C 69 7C 7A 7A 7C ");
            sb.Append("1D 35 63 ");
            sb.Append("03 ");
            sb.Append("04 ");
            
            string sample = sb.ToString();
            try
            {
                MsgData = "";

                // The whole message is treated as one frame. Framing pairs are removed by
                // replacement on the hex text, which affects every match, not only those at the
                // edges.
                Data = Data.Replace("05", "").Replace("04", "").Trim();
                Data = Data.Replace("02 ", "").Replace(" 03", "").Trim();
                Data = Data.Replace("1D ", "").Replace(" 1E", "").Trim();

                string Sample_Id = "";
                Data = Util.HexString2Ascii(Data);
                string[] ss = Data.Split('|');
                Mac_Observation_Vitek obj = new Mac_Observation_Vitek();
                string type = "1";

                // Only pi is looked for, stopping at the first one, so these records get no
                // observation name.
                for (int i = 0; i < ss.Length; i++)
                {
                    string Res = ss[i];
                    if (Res.Length < 2) continue;
                    string TEST_CODE = Res.Substring(0, 2).Trim();
                    string RESULTS = Res.Substring(2);

                    if (TEST_CODE == "pi")
                    {
                        Sample_Id = RESULTS;
                        break;
                    }
                }
                // Fields before the first a1 become type 1 records keyed by their code. After it,
                // only a1 fields add records, as type 2.
                for (int i = 0; i < ss.Length; i++)
                {
                    string Res = ss[i];
                    if (Res.Length < 2) continue;
                    string TEST_CODE = Res.Substring(0, 2).Trim();
                    string RESULTS = Res.Substring(2);

                    if (TEST_CODE == "a1")
                    {
                        type = "2";
                        string namePrefix = "";
                        if (i > 0 && ss[i - 1].StartsWith("ad")) { namePrefix = "+"; }
                        else if (i > 0 && ss[i - 1].StartsWith("ae")) { namePrefix = "#"; }

                        // The three fields after a1 give name, reading and interpretation.
                        // Example: with X, R, S and T after a1, the record gets ParamName X,
                        // Reading R and Interpretation *S, because T is non-empty and differs from
                        // S.
                        int v = 1;
                        obj.LabNo = Sample_Id;                        
                        obj.Machine = Machine;
                        obj.Param = RESULTS;
                        obj.ParamName = Util.FieldValue(ss, i + v);
                        if (namePrefix != "") obj.ParamName = namePrefix + obj.ParamName;
                        obj.Reading = Util.FieldValue(ss, i + v + 1);
                        obj.Interpretation = Util.FieldValue(ss, i + v + 2);
                        if (Util.FieldValue(ss, i + v + 3) != "" && obj.Interpretation != Util.FieldValue(ss, i + v + 3)) obj.Interpretation = "*" + obj.Interpretation;
                        obj.Type = type;
                        obj.dtrun = "";
                        obj.AddRecord();
                    }
                    else if (type == "1")
                    {
                        obj.LabNo = Sample_Id;
                        obj.Machine = Machine;
                        obj.Param = TEST_CODE.Trim();
                        obj.Reading = RESULTS.Trim();
                        obj.Type = type;
                        obj.dtrun = "";
                        obj.AddRecord();
                    }
                    new DataLog() { strPrefix = "vitek_reading" }.GeneralLog(TEST_CODE + " " + RESULTS);
                }
                // Older rows for the sample are deactivated before the new rows are inserted.
                if (obj.dtRecord.Rows.Count > 0)
                {
                    Util.exeQuery("update mac_observation_vitek set isactive=0 where LabNo='" + MySqlHelper.EscapeString(Sample_Id) + "'");
                    obj.Insert();
                }
            }
            catch (Exception ex)
            {
                // Any exception ends parsing of this message and is only logged.
                new DataLog() { strPrefix = "vitek_error" }.GeneralLog(ex.GetBaseException().ToString());
            }
        }

        /// <summary>
        /// Each order row adds an ^^^AssayNo^ component, followed by a backslash except after the
        /// last; assays 10 and 20 give ^^^10^\^^^20^. Name, patient id, age and gender come from
        /// the last row, and with no rows they stay empty.
        /// </summary>
        public void sendMachineParam(string RequestCode)
        {
            _RequestCode = RequestCode;
            DataTable dt = GlobalData.getOrder(RequestCode);
            StringBuilder sb = new StringBuilder();
            StringBuilder sb1 = new StringBuilder();
            string lastname = "";
            string patId = "";
            string age = "";
            string gender = "";

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                if ((dt.Rows.Count - 1) != i)
                {
                    sb1.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^\\");
                }
                else
                {
                    sb1.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^");
                }
                lastname = dt.Rows[i]["Pname"].ToString();
                patId = dt.Rows[i]["PatientID"].ToString();
                age = dt.Rows[i]["Age"].ToString();
                gender = dt.Rows[i]["Gender"].ToString();
            }

            // Records are separated by CR. The request code is left-padded with spaces to 22
            // characters.
            sb.Append("H|\\^&*|||PowerLink||||||TSDWN^REPLY|||\r");
            sb.Append("P|1|||||||||||||||||||||||||||||||||\r");
            sb.Append("O|1|" + RequestCode.PadLeft(22, ' ') + "|0^" + RacNo + "^" + Pos + "^^S1^SC|" + sb1.ToString() + "|R||||||A||||1||||||||||O|||||\r");
            sb.Append("C|1|L|" + lastname.Trim() + "^" + patId + "^" + age + "^" + gender + "^|G\r");
            sb.Append("L|1|N\r");

            sendData = sb.ToString();
            new DataLog() { strPrefix = "Order" }.GeneralLog(sendData);

            // Prefix is reset and isTransfer set before ENQ is written, and the full message stays
            // in sendData.
            Prefix = 1;
            isTransfer = true;
            GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
            byte[] ENQ_BUFF = Util.HexStringToByteArray("05");
            port.Write(ENQ_BUFF, 0, ENQ_BUFF.Length);
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
        }

        void SendACK()
        {
            // Logs the 06 byte in the trace, then writes it.
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
            byte[] ACK_BUFF = Util.HexStringToByteArray("06");
            port.Write(ACK_BUFF, 0, ACK_BUFF.Length);
        }
    }
