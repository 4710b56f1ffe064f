using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Windows.Forms;
using System.Data;
using System.Text.RegularExpressions;

    public class Laura_M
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
            // Runs Insert on empty input once the handler is attached; any exception it raises is
            // caught and logged inside Insert.
            Insert("");
            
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
                    // Insert clears msg, so the next chunk starts a new report.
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
            StringBuilder sb = new StringBuilder();
            sb.Append("31 38 2F 30 34 2F 32 30 ");
            sb.Append("31 37 0D 0A 31 34 3A 31 30 3A 32 34 0D 0A 20 20 ");
            sb.Append("20 20 20 20 0D 0A 30 30 ");
            sb.Append("31 30 33 35 31 36 34 38 ");
            sb.Append("52 0D 0A 20 42 4C 44 09 ");
            sb.Append("6E 65 67 2E 20 20 20 20 ");
            sb.Append("20 20 20 0D 0A 20 42 49 ");
            sb.Append("4C 09 6E 65 67 2E 20 20 ");
            sb.Append("20 20 20 20 20 0D 0A 20 ");
            sb.Append("55 52 4F 09 6E 6F 72 6D ");
            sb.Append("2E 20 20 20 20 20 20 0D ");
            sb.Append("0A 20 4B 45 54 09 6E 65 ");
            sb.Append("67 2E 20 20 20 20 20 20 ");
            sb.Append("20 0D 0A 20 47 4C 55 09 ");
            sb.Append("6E 65 67 2E 20 20 20 20 ");
            sb.Append("20 20 20 0D 0A 20 50 52 ");
            sb.Append("4F 09 6E 65 67 2E 20 20 ");
            sb.Append("20 20 20 20 20 0D 0A 20 ");
            sb.Append("50 48 09 36 20 20 20 20 ");
            sb.Append("20 20 20 20 20 20 0D 0A ");
            sb.Append("20 4E 49 54 09 6E 65 67 ");
            sb.Append("2E 20 20 20 20 20 20 20 ");
            sb.Append("0D 0A 20 4C 45 55 09 6E ");
            sb.Append("65 67 2E 20 20 20 20 20 ");
            sb.Append("20 20 0D 0A 20 53 47 09 ");
            sb.Append("31 2E 30 32 35 20 20 20 ");
            sb.Append("20 20 20 0D 0A 0D 0A ");
            // msg is emptied before parsing, so a failed parse still leaves the buffer empty.
            msg = "";
            try
            {
                objMac.Machine = Machine;
                Data = Util.HexString2Ascii(Data.Trim());
                // Results come from the LF split and the lab number from the CR LF split; the LF
                // pieces keep a trailing CR, which Trim removes.
                string[] st = Data.Split('\n');
                string[] st1 = Regex.Split(Data, "\r\n");
                string ID = "";
                string parameter = "";
                string reading = "";
                Mac_Observation objObservation = new Mac_Observation();

                // Every R in the line is removed, not only a trailing one; "123R" gives "123".
                ID = st1[3].Replace("R","").Trim();

                // A report with fewer than 14 lines, or a line shorter than five characters,
                // throws and is dropped after logging.
                for (int i = 4; i <= 13; i++)
                {
                    parameter = st[i].Substring(1, 3).Trim();
                    reading = st[i].Substring(5).Trim();

                    objObservation.LabNo = ID;
                    objObservation.Machine = Machine;
                    objObservation.Param = Machine + "_" + parameter;
                    objObservation.Suffix = "";
                    objObservation.Reading = reading.Replace("mg/dl", "");

                    if (i > 9)
                    {
                        parameter = st[i].Substring(1, 3).Trim();
                        reading = st[i].Substring(4).Trim();

                        objObservation.LabNo = ID;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + parameter;
                        objObservation.Suffix = "";
                        objObservation.Reading = reading.Replace("mg/dl", "");
                    }
                    // The Reading set above is replaced by this value, with the exact words neg.,
                    // pos. and norm. spelled out.
                    if (reading == "neg.")
                    {
                        reading = "Negative";
                    }
                    if (reading == "pos.")
                    {
                        reading = "Positive";
                    }
                    if (reading == "norm.")
                    {
                        reading = "Normal";
                    }
                    objObservation.Reading = reading;
                    // A row is added for each of the ten lines, even when the reading is empty.
                    objObservation.AddRecord();
                }

                if (objObservation.dtRecord.Rows.Count > 0)
                {
                    objObservation.Insert();
                }

            }
            catch (Exception ex)
            {
                DataLog dl = new DataLog();
                dl.GeneralLog(ex.Message);
            }

        }

        private void SendACK()
        {
            byte[] sendData = Util.HexStringToByteArray("06");
            port.Write(sendData, 0, sendData.Length);
        }
    }
