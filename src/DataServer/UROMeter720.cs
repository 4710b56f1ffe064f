using System;
using System.IO.Ports;
using System.Data;
namespace DataServer
{
    public class UROMeter720
    {
        SerialPort port = new SerialPort();
        DataTable dtRef = null;
        /// <summary>
        /// Space-separated hex pairs gathered across events; reset when the buffer does not begin
        /// with 7E and at the start of Insert.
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
                    int bytes = port.BytesToRead;
                    byte[] buffer = new byte[bytes];
                    port.Read(buffer, 0, bytes);

                    string res = Util.ByteArrayToHexString(buffer).Trim();
                    GlobalData.DisplayData(res);
                    GlobalData.DisplayDataReading(Util.HexString2Ascii(res));

                    SendACK();

                    msg = msg.Trim() + " " + res.Trim();
                    msg = msg.Trim();

                    // Data before a 7E start is thrown away, so a report is only gathered from a
                    // chunk that begins with 7E.
                    if (!msg.StartsWith("7E"))
                    {
                        msg = "";
                    }

                    // Either branch calls Insert, so the length check does not change the outcome.
                    if (msg.StartsWith("7E") && msg.Length > 1000)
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
                new DataLog() { strPrefix = "portexceptionsection" }.GeneralLog(ex.ToString());
            }
        }

        public void Insert(string Data)
        {
            // Cleared first, so the next chunk starts a new buffer even when parsing fails.
            msg = "";
            try
            {
                this.objMac.Machine = Machine;
                Data = Util.HexString2Ascii(Data.Trim());
                string[] lines = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");

                string LabNo = "";
                // This local hides the objMac field. Records are collected and inserted from the
                // local, while the field only receives Machine and LabNo.
                Mac_Observation objMac = new Mac_Observation();
                string Value_String = "";
                
                // Every line is logged with its index under the URO prefix.
                for (int j = 0; j < lines.Length;j++)
                {
                    DataLog dl = new DataLog();
                    dl.strPrefix = "URO";
                    dl.GeneralLog(j + " => " + lines[j].ToString());
                   
                }
                for (int j = 1; j < lines.Length - 1; j++)
                {
                     LabNo = lines[15].Replace("(SN=", "").Replace(")", "").Trim();
                     this.objMac.LabNo = LabNo;
                    if (j > 3)
                    {
                        objMac.LabNo = LabNo;
                        objMac.Machine = Machine;
                        // Example: "GLU  1+" gives the code "GLU" from its first four characters.
                        string Param_index = lines[j].Substring(0, 4).Trim();
                        string Param = Machine + "_" + Param_index.Trim();
                        objMac.Param = Machine + "_" + Param_index.Trim();
                        objMac.Suffix = "";

                        // The reading is the text from column 7 on, with unit text, RB/WB and ')'
                        // removed. '-' is kept, because the sign checks below depend on it.
                        Value_String = lines[j].Substring(7).Replace("RB", "").Replace("WB", "").Replace("\r", "").Replace("umol/l", "").Replace("g/l", "").Replace("Ery/ul", "").Replace("mg/dl", "").Replace("C/ul", "").Replace("umol/L", "").Replace("mmol/L", "").Replace("Ery/uL", "").Replace("g/L", "").Replace("Leu/uL", "").Replace(")", "").Trim();

                        // For these strip codes the signs decide the word: "+" and "-" together
                        // give TRACE, "-" alone NEGATIVE, and "+" alone POSITIVE, e.g. "2+" gives
                        // "POSITIVE 2+". Otherwise norm, pos or neg text is mapped, and any other
                        // value is kept.
                        if (Param_index.Contains("BLD") | Param_index.Contains("BIL") | Param_index.Contains("PRO") | Param_index.Contains("GLU") | Param_index.Contains("URO") | Param_index.Contains("KET") | Param_index.Contains("NIT")
                            | Param_index.Contains("LEU"))
                        {
                            if (Value_String.Contains("+") && Value_String.Contains("-"))
                            {
                                Value_String = "TRACE";
                            }
                            else if (Value_String.Contains("-"))
                            {
                                Value_String = "NEGATIVE";
                            }
                            else if (Value_String.Contains("+"))
                            {
                                // At most the first five characters of the value are kept.
                                Value_String = "POSITIVE " + Value_String.Substring(0, Math.Min(5, Value_String.Length)).Replace("+", "+").Trim();
                            }
                            else if (Value_String.Contains("norm"))
                            {
                                Value_String = "NORMAL";
                            }
                            else if (Value_String.Contains("pos"))
                            {
                                Value_String = "POSITIVE";
                            }
                            else if (Value_String.Contains("neg"))
                            {
                                Value_String = "NEGATIVE";
                            }
                        }
                        else if (Param_index.Contains("pH") | Param_index.Contains("S.G"))
                        {
                            // pH and S.G keep their numeric text as it is.
                            Value_String = Value_String.Trim();

                        }

                        objMac.Reading = Value_String.Trim();

                        // Records are only added once a sample number is known.
                        if (LabNo != "")
                        {
                            if (objMac.Reading != "")
                                objMac.AddRecord();
                            Value_String = "";
                        }

                    }
                }
                // Inserts only when at least one record was added.
                if (objMac.dtRecord.Rows.Count > 0)
                    objMac.Insert();
            }
            catch (Exception ex)
            {
                // Parse errors are logged under their own prefix; the buffer has already been
                // cleared.
                DataLog dl = new DataLog();
                dl.strPrefix = "Innsertsection";
                dl.GeneralLog(ex.ToString());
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
