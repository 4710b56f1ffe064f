/*
 * Exchanges data with an instrument over the shared serial port: it receives framed result
 * messages and stores them, and it can begin sending a test order. load reads the Machine setting,
 * opens GlobalData's port and attaches port_DataReceived. That handler runs one event at a time,
 * waits briefly, acknowledges each chunk and appends it to msg as hex. A buffer that does not
 * begin with 05 is dropped, and one that begins with 05 and ends with 04 is logged, shown and
 * passed to Insert. Insert reads tagged '|' fields and stores either plain readings or grouped a1
 * results, first deactivating earlier rows for the sample. sendMachineParam builds an order into
 * sendData and writes one 05 byte.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Data;
namespace DataServer
{
    public class Vitech2C_TELTAVAN
    {
        SerialPort port = new SerialPort();
        string msg = "";
        string Machine = "";
        /// <summary>
        /// Holds the order text that sendMachineParam builds; Prefix and isTransfer are reset at
        /// the same time.
        /// </summary>
        string sendData = "";
        bool isTransfer = false;
        public string RacNo;
        public string Pos;
        string _RequestCode = "";
        int Prefix = 1;
        string MsgData="";
        
        DataLog dlMsgLog = new DataLog();

        public void load()
        {
            Machine = Util.getApp("Machine");
            dlMsgLog.strPrefix = "Trace";
            GlobalData.OpenPort();

            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
           

        }
        /// <summary>
        /// Synchronized locks on the instance, so overlapping DataReceived events wait their turn
        /// instead of changing msg at the same time.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!port.IsOpen) return;

            // The 100 ms pause lets more bytes arrive, so each read takes a larger piece of the
            // message.
            System.Threading.Thread.Sleep(100);
            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);

            // The chunk is acknowledged before any decoding or checks.
            SendACK();

            string res = Util.ByteArrayToHexString(buffer).Trim();
            msg = msg.Trim() + " " + res.Trim();
            msg = msg.Trim();

            if (!msg.StartsWith("05"))
            {
                msg = "";
            }

            if (msg.StartsWith("05") && msg.EndsWith("04"))
            {
                // The whole message is logged as text, shown, parsed, then logged again as hex
                // before the buffer is cleared.
                new DataLog() { strPrefix = "vitek" }.GeneralLog(Util.HexString2Ascii(msg));
                GlobalData.DisplayData(Util.HexString2Ascii(msg));
                Insert(msg);
                new DataLog() { strPrefix = "hex" }.GeneralLog(msg);
                
                msg = "";
            }
        }

        public void Insert(string Data)
        {
            try
            {
                MsgData = "";
                string AsciiMessageStx = "05,04,02,03,1D,1E";
                // Frame pairs are removed from the hex text before decoding: 05 and 04 anywhere,
                // 02 and 03 with their neighbouring space, 1D and 1E likewise, and every 27 and
                // 22.
                Data = Data.Replace("05", "").Replace("04", "").Trim();
                Data = Data.Replace("02 ", "").Replace(" 03", "").Replace("27", "").Trim();
                Data = Data.Replace("1D ", "").Replace(" 1E", "").Replace("22", "").Trim();

                string labno = "";
                string ObservationName = "";

                Data = Util.HexString2Ascii(Data);
                // The message is a list of '|' fields. The first two characters of each field are
                // its tag and the rest is its value. A field shorter than two characters is
                // skipped.
                string[] str = Data.Split('|');

                Mac_Observation_VitekTeltavan objMac= new Mac_Observation_VitekTeltavan();
                // Type stays "1" until the first a1 field; after that, fields outside an a1 group
                // are no longer stored as plain readings.
                string Type = "1";
                
                // First pass: the last pi field before the first o1 gives the sample number, and
                // that o1 gives the observation name, e.g. "|pi12345|o1ABC|" gives "12345" and
                // "ABC".
                for (int i = 0; i < str.Length; i++)
                {
                    string Value = str[i];
                    if (Value.Length < 2) continue;
                    string hItem = Value.Substring(0, 2).Trim();
                    string bItem = Value.Substring(2);

                    if(hItem=="pi")
                    {
                        labno = bItem;
                    }

                    if (hItem == "o1")
                    {
                        ObservationName = bItem;
                        break;
                    }
                }
                
                // The second pass stops before the final field.
                for (int i = 0; i < str.Length-1; i++)
                {
                    string Value = str[i];
                    if (Value.Length < 2) continue;
                    string hItem = Value.Substring(0, 2).Trim();
                    string bItem = Value.Substring(2);

                                    
                    // An a1 field starts a group: code, name, reading, interpretation, then a
                    // second interpretation. A field past the end reads as empty.
                    if (hItem == "a1")
                    {
                        Type = "2";
                        string type5 = "";

                        // The field before decides the prefix: ad gives "+", ae gives "#".
                        if (i > 0 && str[i - 1].StartsWith("ad"))
                            type5 = "+";
                        else if (i > 0 && str[i - 1].StartsWith("ae"))
                            type5 = "#";

                        int plus_index = 1;
                        objMac.LabNo = labno;
                        objMac.ObservationName = ObservationName;
                        objMac.Machine = Machine;
                        objMac.Param = bItem;
                        // The fields after a1 fill the name, reading and interpretation. When the
                        // second interpretation is non-empty and differs, the first gets a '*'
                        // prefix, e.g. S and R give "*S".
                        objMac.ParamName = Util.FieldValue(str, i + plus_index);
                        if (type5 != "")
                            objMac.ParamName = type5 + objMac.ParamName;
                        objMac.Reading = Util.FieldValue(str, i + plus_index + 1);
                        objMac.Interpretation = Util.FieldValue(str, i + plus_index + 2);
                        if (Util.FieldValue(str, i + plus_index + 3) != "")
                            if (objMac.Interpretation != Util.FieldValue(str, i + plus_index + 3))
                                objMac.Interpretation = "*" + objMac.Interpretation;
                        objMac.Type = Type;
                        objMac.dtrun = "";
                        objMac.AddRecord();

                    }
                    else
                    {

                        // Before any a1, each other field becomes its own reading, with the
                        // trimmed tag as Param.
                        if (Type == "1")
                        {

                            objMac.LabNo = labno;
                            objMac.ObservationName = ObservationName;
                            objMac.Machine = Machine;
                            objMac.Param = hItem.Trim();
                            // RemoveChar is a comma-separated setting; each non-empty entry is
                            // removed from the value, e.g. "mg,%" turns "5mg" into "5".
                            string[] rmChar = Util.getApp("RemoveChar").Split(',');
                            for (int j = 0; j < rmChar.Length; j++)
                            {
                                if (rmChar[j] != "" && bItem.Contains(rmChar[j]))
                                {
                                    bItem = bItem.Replace(rmChar[j], "").Trim();
                                }
                            }
                            objMac.Reading = bItem.Trim();
                            objMac.Type = Type;
                            objMac.dtrun = "";
                            objMac.AddRecord();
                        }
                    }
                    // Every field of two or more characters is logged with its tag, whether it was
                    // stored or not.
                    DataLog dlMsgLog = new DataLog();
                    dlMsgLog.strPrefix = "vitek_reading";
                    dlMsgLog.GeneralLog(hItem + " " + bItem);
                }
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    // Runs only when a record was built. Earlier rows for this sample are marked
                    // inactive, with the sample number escaped for the SQL literal, before the new
                    // rows are inserted.
                    Util.exeQuery("update mac_observation_vitek set isactive=0 where LabNo='" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(labno) + "'");
                    objMac.Insert();
                }
            }
            catch (Exception ex)
            {
                DataLog dlMsgLog = new DataLog();
                dlMsgLog.strPrefix = "vitek_error";
                dlMsgLog.GeneralLog(ex.GetBaseException().ToString());
            }
        }
       
        public void sendMachineParam(string RequestCode)
        {
            string ProfileID = "";
            _RequestCode = RequestCode;
            DataTable dt = GlobalData.getOrder(RequestCode);
            StringBuilder HeaderString = new StringBuilder();
            StringBuilder assylist = new StringBuilder();

            string PName = "";
            string barcode = "";
            string age = "";
            string gender = "";

            // Each order row adds one assay as ^^^AssayNo^, with '\' between them, e.g. assays 5
            // and 7 give "^^^5^\^^^7^". Name, ID, age and gender come from the last row.
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                if ((dt.Rows.Count - 1) != i)
                    assylist.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^\\");
                else
                    assylist.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^");
                PName = dt.Rows[i]["Pname"].ToString();
                barcode = dt.Rows[i]["PatientID"].ToString();
                age = dt.Rows[i]["Age"].ToString();
                gender = dt.Rows[i]["Gender"].ToString();
            }

            // The H, P, O, C and L records each end in a carriage return.
            HeaderString.Append("H|\\^&*|||PowerLink||||||TSDWN^REPLY|||\r");
            HeaderString.Append("P|1|||||||||||||||||||||||||||||||||\r");
            // The request code is left-padded with spaces to 22 characters. RacNo and Pos are
            // public fields set from outside, and they appear empty when unset.
            HeaderString.Append("O|1|" + RequestCode.PadLeft(22, ' ') + "|0^" + RacNo + "^" + Pos + "^^S1^SC|" + assylist.ToString() + "|R||||||A||||1||||||||||O|||||\r");

            HeaderString.Append("C|1|L|" + PName.Trim() + "^" + barcode + "^" + age + "^" + gender + "^|G\r");

            HeaderString.Append("L|1|N\r");

            sendData = HeaderString.ToString();
            new DataLog() { strPrefix = "Order" }.GeneralLog(sendData);
            // Only a single 05 byte is written here; the order text stays in sendData, with
            // isTransfer set and Prefix back at 1.
            Prefix = 1;
            isTransfer = true;

            GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
            byte[] _result = Util.HexStringToByteArray("05");
            port.Write(_result, 0, _result.Length);

            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
        }

        private void SendACK()
        {
            // The reply is logged before it is written, in the same trace log as load.
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));

            byte[] _result;

            _result = Util.HexStringToByteArray("06");

            port.Write(_result, 0, _result.Length);
        }

      

    }
}
