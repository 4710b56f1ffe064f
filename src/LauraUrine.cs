using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Data;
using System.Text.RegularExpressions;

    public class LauraUrine
    {
        /// <summary>
        /// Replaced in load by the shared GlobalData.comPort.
        /// </summary>
        SerialPort port = new SerialPort();
        DataTable dtRef = null;
        string msg = "";
        string Machine = "";
        Mac_Observation objMac=new Mac_Observation();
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
                    string strBuff = Util.ByteArrayToHexString(buffer).Trim();
                    GlobalData.DisplayData(strBuff);
                    GlobalData.DisplayDataReading(Util.HexString2Ascii(strBuff));
                    // Each chunk is acknowledged before the buffer is checked.
                    SendACK();
                    msg = msg.Trim() + " " + strBuff.Trim();
                    msg = msg.Trim();
                    // Keeps the buffer only while it begins with a report's date (first digit 0-3),
                    // and clears it otherwise.
                    if (!Regex.IsMatch(msg, "^3[0-3]"))
                    {
                        msg = "";
                    }
                    // Insert empties msg, so the next chunk starts a new report.
                    if (msg.EndsWith("0D 0A 0D 0A"))
                    {
                        Insert(msg);
                    }
                }
            }
            catch (Exception ex)
            {
                DataLog dl = new DataLog();
                dl.GeneralLog(ex.Message);

            }
        }
        public void Insert(string Data)
        {
            msg = "";
            try
            {
                objMac.Machine = Machine;
                Data = Util.HexString2Ascii(Data.Trim());
                // Splitting on LF leaves CR at each line end; the Trim calls remove it, so the
                // word matches below see bare text.
                string[] st = Data.Split('\n');
                string ID = "";
                string parameter = "";
                string reading = "";
                string strReading = "";
                Mac_Observation objObservation = new Mac_Observation();

                // The lab number is the fourth line, trimmed.
                ID = st[3].Trim();

                // A report with fewer than 14 lines, or a result line shorter than four
                // characters, throws; the message is logged and nothing is stored.
                for (int i = 4; i <= 13; i++)
                {
                    parameter = st[i].Substring(1, 3).Trim();
                    // For " ABC neg.\r", the parameter is ABC, the text is "neg." and the reading
                    // becomes "Negative".
                    strReading = st[i].Substring(4).Replace("LEU/uL","").Trim();
                    if (strReading == "neg.")
                    {
                        reading = "Negative";
                    }
                    else if (strReading == "norm.")
                    {
                        reading = "Normal";
                    }
                    else if (strReading == "pos.")
                    {
                        reading = "Positive";
                    }
                    else
                    {
                        reading = strReading;
                    }

                    objObservation.LabNo = ID;
                    objObservation.Machine = Machine;
                    objObservation.Param = Machine + "_" + parameter;
                    objObservation.Suffix = "";
                    objObservation.Reading = reading.Replace("mg/dl", "").Replace("LEU/uL","");

                    if (i > 12)
                    {
                        parameter = st[i].Substring(1, 3).Trim();
                        string strReading2 = st[i].Substring(4).Replace("LEU/uL", "").Trim();
                        objObservation.LabNo = ID;
                        if (strReading2 == "neg.")
                        {
                            reading = "Negative";
                        }
                        else if (strReading2 == "norm.")
                        {
                            reading = "Normal";
                        }
                        else if (strReading2 == "pos.")
                        {
                            reading = "Positive";
                        }
                        else
                        {
                            reading = strReading2;
                        }
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + parameter;
                        objObservation.Suffix = "";
                        objObservation.Reading = reading.Replace("mg/dl", "").Replace("LEU/uL","");
                    }

                        // One row is added per line, including empty readings.
                        objObservation.AddRecord();
                }

                if (objObservation.dtRecord.Rows.Count > 0)
                {
                    // objObservation is new for each call, so only this report's rows are stored.
                    objObservation.Insert();
                }

            }
            catch (Exception ex)
            {
                DataLog dl = new DataLog();
                // Only the exception message is logged, not its stack trace.
                dl.GeneralLog(ex.Message);
            }

        }

        private void SendACK()
        {
            byte[] sendData = Util.HexStringToByteArray("06");
            port.Write(sendData, 0, sendData.Length);
        }
    }
