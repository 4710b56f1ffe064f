/*
 * Reads result reports from the shared serial port, acknowledges each chunk and stores the parsed
 * results as observation records. load must run first: it reads the Machine setting, opens
 * GlobalData's port and attaches port_DataReceived. Each event appends the chunk's hex text to msg
 * and, once msg begins with 7E, hands it to Insert. Insert clears msg, turns the hex back into
 * text and reads each line from index 4 on as a parameter code and a reading. The readings are
 * collected on a Mac_Observation_URO and stored in one batch at the end.
 */
using System;
using System.IO.Ports;
using System.Data;

namespace DataServer
{
    public class URO120
    {
        /// <summary>
        /// Replaced in load by GlobalData.comPort, so reads and the acknowledgement both use that
        /// shared port.
        /// </summary>
        SerialPort port = new SerialPort();
        DataTable dtRef = null;
        /// <summary>
        /// Space-separated hex pairs gathered across DataReceived events; cleared at the start of
        /// Insert.
        /// </summary>
        string msg = "";

        string Machine = "";
        Mac_Observation objMac = new Mac_Observation();
        public void load()
        {
            Machine = Util.getApp("Machine");

            GlobalData.DtrEnable = true;

            GlobalData.OpenPort();

            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);


        }
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {

            try
            {
                if (port.IsOpen)
                {
                    // Only the bytes already buffered are read, so a report can arrive over
                    // several events; msg joins the pieces.
                    int bytes = port.BytesToRead;
                    byte[] buffer = new byte[bytes];
                    port.Read(buffer, 0, bytes);

                    string res = Util.ByteArrayToHexString(buffer).Trim();
                    GlobalData.DisplayData(res);
                    GlobalData.DisplayDataReading(Util.HexString2Ascii(res));

                    // Every chunk is acknowledged before it is parsed, whether or not it completes
                    // a report.
                    SendACK();

                    // Example: msg "7E 44" and res "45 0D" give "7E 44 45 0D".
                    msg = msg.Trim() + " " + res.Trim();
                    msg = msg.Trim();
                     
                    // Either branch passes the buffer to Insert, so any buffer that begins with 7E
                    // is parsed at once.
                    if (msg.StartsWith("7E 44 45") && msg.Length > 1000)
                    {
                        Insert(msg);
                    }
                    else if (msg.StartsWith("7E"))
                    {
                        Insert(msg);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        public void Insert(string Data)
        {
            // Cleared first, so the next chunk starts a fresh buffer even if parsing throws.
            msg = "";
            try
            {
                this.objMac.Machine = Machine;
                Data = Util.HexString2Ascii(Data.Trim());
                // Value gives the four-character parameter code for line j, and lines gives that
                // line's reading text.
                string[] Value = Data.Split((char)0x0D);
                string[] lines = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");

                string LabNo = "";
                Mac_Observation_URO objMac = new Mac_Observation_URO();
                // Each line except the last is logged with its index under the ITD prefix.
                for (int i = 0; i < lines.Length - 1; i++)
                {
                    new DataLog() { strPrefix = "ITD" }.GeneralLog(i + "=>" + lines[i].ToString());
                }
                string Value_String = "";
                for (int j = 1; j < lines.Length - 1; j++)
                {
                    // A line with ID sets LabNo, e.g. "ID(123)" gives "123"; it stays in effect
                    // for all later lines.
                    if (lines[j].Contains("ID"))
                    {
                        LabNo = lines[j].Replace("ID(", "").Replace(")", "").Trim();

                    }
                    // Only lines from index 4 on are read as results; the loop never looks at the
                    // first or the last line.
                    if (j > 3)
                    {
                        objMac.LabNo = LabNo;
                        objMac.Machine = Machine;

                        // Example: Machine "M" and a code field "GLU " give Param "M_GLU".
                        string Param = Machine + "_" + Value[j].Substring(0, 4).Trim();
                        objMac.Suffix = "";

                        if (Param == "ZALTAVAN_GARBERIO_URO720_URO")
                        {
                            // For this one parameter the reading is the eight characters from
                            // column 4, with units and markers removed; anything other than "norm"
                            // becomes "Increased".
                            Value_String = lines[j].Substring(4, 8).Replace("RB", "").Replace("WB", "").Replace("\r", "").Replace("umol/l", "").Replace("g/l", "").Replace("Ery/ul", "").Replace("mg/dl", "").Replace("C/ul", "").Replace("umol/L", "").Replace("mmol/L", "").Replace("Ery/uL", "").Replace("g/L", "").Replace("Leu/uL", "").Replace(")", "").Replace("-", "").Trim();
                            if (Value_String == "norm")
                            {
                                Value_String = "Normal";
                            }
                            else
                            {
                                Value_String = "Increased";
                            }
                        }
                        else
                        {
                            // Other parameters take the text from column 8 on; neg, norm and pos
                            // become words, and any other value is kept unchanged.
                            Value_String = lines[j].Substring(8).Replace("RB", "").Replace("WB", "").Replace("\r", "").Replace("umol/l", "").Replace("g/l", "").Replace("Ery/ul", "").Replace("mg/dl", "").Replace("C/ul", "").Replace("umol/L", "").Replace("mmol/L", "").Replace("Ery/uL", "").Replace("g/L", "").Replace("Leu/uL", "").Replace(")", "").Replace("-", "").Trim();
                            if (Value_String == "neg")
                            {
                                Value_String = "Negative";
                            }
                            else if (Value_String == "norm")
                            {
                                Value_String = "Normal";
                            }
                            else if (Value_String == "pos")
                            {
                                Value_String = "Positive";
                            }
                        }

                        objMac.Param = Param;
                        objMac.Reading = Value_String;
                        // Reset so that the next line cannot reuse this value.
                        Value_String = "";
                        if (objMac.Reading != "")
                            objMac.AddRecord();
                    }

                }
                // Storing happens only when at least one non-empty reading was added.
                if (objMac.dtRecord.Rows.Count > 0)
                    objMac.Insert();
            }
            catch (Exception ex)
            {
            }
        }

        private void SendACK()
        {
            byte[] _result;

            _result = Util.HexStringToByteArray("06");

            port.Write(_result, 0, _result.Length);
        }
    }
}
