/*
 * Receives a serial message that begins with byte 05 and ends with 04, acknowledging each chunk,
 * and stores the readings found in it. Insert removes control bytes from the hex text, decodes it,
 * and passes each decoded line to ConvertHex, which reads it again as hex pairs and appends the
 * characters it keeps to the field sr. The third line of sr is split into "<AR" blocks, and the
 * lab number, parameter and reading are taken from their double-quoted parts. sr is cleared at the
 * start of each Insert because ConvertHex only appends to it.
 */
using System;
using System.IO.Ports;
using System.Text;

public class irsis1
    {
        private SerialPort port = new SerialPort();
        string msg = "";
        private string Machine = "";
        public string LabNo = "";
        private string Param = "";
        private string Reading = "";

        public void load()
        {
            Machine = Util.getApp("Machine");
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }

        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!port.IsOpen) return;
            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);

            string data = Util.ByteArrayToHexString(buffer).Trim();
            GlobalData.DisplayData(data);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(data));
            // Every chunk is acknowledged before the buffer is checked.
            SendACK();

            msg = msg.Trim() + " " + data.Trim();
            msg = msg.Trim();
            // Data that does not start with 05 is dropped, so a message can only begin with ENQ.
            if(!msg.StartsWith("05"))
            {
                msg = "";
            }
            if (msg.StartsWith("05") && msg.EndsWith("04"))
            {
                
                Insert(msg);
                msg = "";
            }
   
        }
       
        /// <summary>
        /// Replaced with a new instance on each Insert and cleared after its rows are written.
        /// </summary>
        Mac_Observation objObs = new Mac_Observation();
        /// <summary>
        /// Decoded text built up by ConvertHex.
        /// </summary>
        string sr = "";
        public void Insert( string Data)
        {
            try
            {
                msg = "";
                sr = "";
                // Removes the listed hex pairs anywhere in the text, not only at frame edges.
                string Data1 = Data.Replace("05", "").Replace("04", "").Replace("02", "").Replace("06", "").Replace("7E", "").Trim();
                string test = Util.HexString2Ascii(Data);
                // Spaces are removed as well, so the decoded text joins into continuous lines that
                // split on CRLF.
                string Data2 = Util.HexString2Ascii(Data1.Replace("17", "").Replace("05", "").Replace(" ", ""));
                string[] str1 = System.Text.RegularExpressions.Regex.Split(Data2, "\r\n");


                     // The last two pieces of the split are skipped, the first character of each
                     // line is dropped as the frame number, and a "D2" at its end is cut off.
                     for (int i = 0; i <= str1.Length - 3; i++)
                    {

                        string str2 = str1[i].EndsWith("D2") ? str1[i].Remove(str1[i].Length - 2) : str1[i];
                        ConvertHex(str2.Substring(1));
                    }

                    objObs = new Mac_Observation();
                string[] strdata = System.Text.RegularExpressions.Regex.Split(sr, "\r\n");
                // Only the third line of sr is parsed; with fewer than three lines this throws and
                // the catch logs the last LabNo.
                string[] str = System.Text.RegularExpressions.Regex.Split(strdata[2], "<AR");
                for (int i = 0; i < str.Length; i++)
                {
                    // Blocks of 35 characters or fewer are skipped.
                    if (str[i].Length > 35)
                    {
                        Param = "";
                        Reading = "";
                        // LabNo is checked before this block sets it, so it still holds the value
                        // from the previous block or the previous message.
                        if (LabNo != "" && str[i].Contains("Key"))
                        {
                            // The parameter is quoted part 5 with the listed characters removed;
                            // the reading is quoted part 10 with its own list removed.
                            Param = str[i].Split('"')[5].Replace("«", "").Replace("#", "").Replace("~", "").Replace("5", "").Replace("<", "").Trim();
                            Reading = str[i].Split('"')[10].Replace(">", "").Replace("<", "").Replace("/", "").Replace("ã", "").Replace("G", "").Replace("%", "").Replace("AR", "").Replace("ACAC AT=", "").Trim();
                            // Readings of the form "[n...]" or "[n...none" become empty, so no row
                            // is added for them.
                            if (Reading.StartsWith("[n") && (Reading.EndsWith("]") || Reading.Contains("none")))
                            {
                                Reading = "";
                            }
                        }
                        // LabNo comes from the first block, and Param and Reading are cleared for
                        // each block, so a block without "Key" adds no record.
                        LabNo = str[0].Split('"')[3].Trim();
                        objObs.LabNo = LabNo.Trim();
                        objObs.Machine = Machine;
                        objObs.Param = Machine + "_" + Param;
                        objObs.Suffix = "";
                        objObs.Reading = Reading.Trim();
                        // A row is added only when a reading remains.
                        if (objObs.Reading != "")
                        {
                            objObs.AddRecord();
                        }
                    }

                }
                objObs.Machine = Machine;
                if (objObs.dtRecord.Rows.Count > 0)
                {
                    objObs.Insert();
                    objObs.dtRecord.Clear();
                }


            
            }
            catch (Exception ex)
            {
                DataLog dtl = new DataLog();
                dtl.strPrefix = "ERRORalex";
                dtl.GeneralLog("BarcodeNo=" + LabNo.ToString());
                dtl.GeneralLog(ex.ToString());
            }

        }

        /// <summary>
        /// Reads the text two characters at a time as hex pairs. A pair that contains a space or
        /// one of the listed values, or that starts with 1, 8 or 9, is dropped. Any other pair
        /// starting with 0 or 2 to 7 is appended to sr as the character with that code, so "41"
        /// gives 'A'. Pairs starting with a letter meet neither test and are skipped too.
        /// </summary>
        public void ConvertHex(String hexString)
        {
            StringBuilder s = new StringBuilder();
            DataLog dtl = new DataLog();
            dtl.strPrefix = "my";
            for (int i = 0; i < hexString.Length; i+=2)
            {
                string h = hexString.Substring(i, 2).Trim();
              
                if (h.Contains(" ") | h.Contains("00") | h.Contains("5C") | h.Contains("7F") | h.Contains("10") |
                    h.Contains("06") | h.StartsWith("1") | h.StartsWith("8") | h.StartsWith("9") | h.Contains("1F") |
                    h.Contains("05") | h.Contains("01"))
                {
                    h = "";
                }
                else if (h.StartsWith("2") | h.StartsWith("3") | h.StartsWith("4") | h.StartsWith("0") | h.StartsWith("5") |
                    h.StartsWith("6") | h.StartsWith("7"))
                {
                    sr += Convert.ToChar(Convert.ToUInt32(h.Substring(0), 16)).ToString().Replace("ÿ", "");
                }
            }
        
        }

        /// <summary>
        /// Writes the single byte 06 to acknowledge a chunk.
        /// </summary>
        void SendACK()
        {
            byte[] ByteCOde = Util.HexStringToByteArray("06");
            port.Write(ByteCOde, 0, ByteCOde.Length);
        }
    }
