/*
 * Collects a whole transmission from the shared serial port in two stages and stores its results.
 * Chunk hex text builds up in msg until it forms a recognised piece: a lone "05", a block that
 * starts with "02" and ends with "0D 0A", or anything that starts with "04". That piece is then
 * moved into MsgData. When MsgData starts with "05" or "04" and ends with "04", Insert parses it:
 * it reads lab numbers from P records and results from R records, maps some qualitative readings
 * to report wording, and writes the rows through Mac_Observation.Insert.
 */
using System;
using System.Linq;
using System.IO.Ports;

namespace DataServer
{
    public class ClientikAdvantus_Beas
    {
        SerialPort port = new SerialPort();
        String msg = "";
        string Machine = "";
        string MsgData = "";

        Mac_Observation objObservation = new Mac_Observation();
         public void load()
        {

            Machine = Util.getApp("Machine");
            // Set before OpenPort is called on the shared port.
            GlobalData.DtrEnable = true;

            GlobalData.OpenPort();
            port = GlobalData.comPort;

            port.DataReceived += new SerialDataReceivedEventHandler(this.port_DataReceived);
        }
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!port.IsOpen)
                return;

            Int32 bytes = port.BytesToRead;
            Byte[] readBuffer = new Byte[bytes];

            port.Read(readBuffer, 0, bytes);

            string msgData = Util.ByteArrayToHexString(readBuffer);
            msgData = msgData.Trim();

            GlobalData.DisplayData(msgData);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(msgData));
            // Every chunk is acknowledged here, and the "05" and "02" cases below send a second
            // acknowledgement.
            SendACK();
            msg = msg.Trim() + " " + msgData.Trim();

            msg = msg.Trim();

            // Only an exact "05" counts here; a "05" that arrives together with other bytes in one
            // chunk falls through and stays in msg.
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
            }

            else if (msg.Contains("06"))
            {
                // Text that contains "06" and matched none of the cases above resets both buffers
                // and abandons a partial transmission. Text that matches nothing at all stays in
                // msg and keeps growing.
                msg = "";
                MsgData = "";
            }

            MsgData = MsgData.Trim();

            // A lone "04" that arrives while MsgData is empty also meets the second test below, so
            // Insert receives a string with no records.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                Insert(MsgData);
                MsgData = "";
                msg = "";
            }
            else if (MsgData.StartsWith("04") && MsgData.EndsWith("04"))
            {
                Insert(MsgData);

                MsgData = "";
                msg = "";
            }
        }
        /// <summary>
        /// Splits the hex text at each "02", converts each part to characters and examines it; the
        /// part after the last "02" is not read by the loop. objObservation is created once per
        /// instance and reused by every call.
        /// </summary>
        public void Insert(String Data)
        {
            string labino = "";
            string param = "";
            string reading = "";
            msg = "";
            MsgData = "";
            try
            {
                string[] temp = System.Text.RegularExpressions.Regex.Split(Data, "02");
                for (int i = 0; i < temp.Length-1; i++)
                {
                   
                    Data = temp[i].Replace("02", "").Trim();

                    Data = Util.HexString2Ascii(Data);
                    // Substring(1) skips the part's first character before the record type is
                    // tested. The lab number from a P record is the "labno" setting followed by
                    // field 4, and it applies to the R records that follow in the same call.
                    if (Data.Substring(1).StartsWith("P|"))
                    {
                        labino = Util.getApp("labno")+Data.Split('|')[4].Replace("\rP", "").Trim();
                    }
                    if (Data.Substring(1).StartsWith("R|"))
                    {
                        param = Data.Split('|')[3].Trim();
                        // The parameter name is field 3 and the reading is field 5, with its unit
                        // suffixes removed.
                        reading = Data.Split('|')[5].Replace("^E.U./dL", "").Replace("^mg/dL", "").Trim();

                        if (param.Contains("SG"))
                        {
                            // For parameters containing "SG", the characters "<" and "=" are
                            // stripped, so "<=1.005" becomes "1.005".
                            reading = reading.Replace("<", "").Replace("<", "").Replace("=", "").Trim();

                        }
                        else if (param.Contains("GLU") || param.Contains("PRO") || param.Contains("KET") || param.Contains("BIL"))
                        {
                            // The checks run in order and use Contains, so "TRACE" wins over a
                            // "1+" in the same text; a reading that matches none of them passes
                            // through trimmed.
                            if (reading.Contains("NEGATIVE"))
                            {
                                reading = "Not Detected";

                            }
                            else if (reading.Contains("TRACE"))
                            {
                                reading = "Detected Trace";

                            }
                            else if (reading.Contains("1+"))
                            {
                                reading = "Detected +";

                            }
                            else if (reading.Contains("2+"))
                            {
                                reading = "Detected ++";

                            }
                            else if (reading.Contains("3+"))
                            {
                                reading = "Detected +++";

                            }
                            else
                            {
                                reading = reading.Trim();
                            }

                        }
                        else if (param.Contains("URO"))
                        {
                            // Parsing uses the current culture, so a non-numeric reading such as
                            // "<0.2" throws and the catch skips objObservation.Insert for this
                            // transmission. Example: "0.2" gives Normal and "1.0" gives Increased;
                            // only NaN reaches the last branch.
                            double uro_reading = Double.Parse(reading);
                            if (uro_reading <= 0.2)
                            {
                                reading = "Normal";
                            }
                            else if (uro_reading >= 0.2)
                            {
                                reading = "Increased";
                            }
                            else
                            {
                                reading = reading.Trim();
                            }
                        }
                        else if (param.Contains("NIT"))
                        {
                            if (reading.Contains("NEGATIVE"))
                            {
                                reading = "Not Detected";

                            }
                            else if (reading.Contains("POSITIVE"))
                            {
                                reading = "Detected";
                            }
                            else
                            {
                                reading = reading.Trim();
                            }
                        }
                        objObservation.LabNo = labino.Trim();
                        objObservation.Machine = Machine.Trim();
                        objObservation.Param = Machine + "_" + param.Trim();
                        objObservation.Reading = reading.Trim();
                        objObservation.Suffix = "";
                        objObservation.AddRecord();
                    }
                }
                // Rows are written only when at least one R record has produced one.
                if (objObservation.dtRecord.Rows.Count > 0)
                {
                    objObservation.Insert();
                }
            }
            catch (Exception ex)
            {
                DataLog objlog = new DataLog();
                objlog.GeneralLog(ex.Message);
            }
        }   
        /// <summary>
        /// Sends hex "06" as one byte on the shared port.
        /// </summary>
        void SendACK()
        {
            Byte[] Test = Util.HexStringToByteArray("06");
            port.Write(Test, 0, Test.Length);
        }      
    }
}
