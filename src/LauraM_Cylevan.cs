using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Data;
using System.Text.RegularExpressions;
using DataServer;

public class LauraM_Cylevan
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
                    // Every chunk read is answered with 06 before the buffer checks.
                    SendACK();
                    msg = msg.Trim() + " " + strBuff.Trim();
                    msg = msg.Trim();
                    // Keeps the buffer only while it begins with a report's date (first digit 0-3),
                    // and clears it otherwise.
                    if (!Regex.IsMatch(msg, "^3[0-3]"))
                    {
                        msg = "";
                    }
                    // A complete report is inserted and the buffer emptied; Insert also clears msg
                    // itself.
                    if (msg.EndsWith("0A 0D 0A"))
                    {
                        Insert(msg);
                        msg = "";
                    }
                    if (msg.StartsWith("32") && msg.EndsWith("0A 0D 0A"))
                    {
                        Insert(msg);
                        msg = "";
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
                // Splitting on LF leaves a CR at the end of each line, and the Trim calls remove
                // it.
                string[] st = Data.Split('\n');
                string[] st1 = Regex.Split(Data, "\r\n");
                string ID = "";
                string parameter = "";
                string reading = "";
                Mac_Observation objObservation = new Mac_Observation();

                // The lab number is the whole third line, trimmed.
                ID = st[2].Trim();

                // A report with fewer than 14 lines, or a result line shorter than five
                // characters, throws; only the message is logged and nothing is stored.
                for (int i = 4; i <= 13; i++)
                {
                    parameter = st[i].Substring(1, 3).Trim();
                    reading = st[i].Substring(5).Trim();

                    objObservation.LabNo = ID;
                    objObservation.Machine = Machine;
                    objObservation.Param = Machine + "_" + parameter;
                    objObservation.Suffix = "";
                    objObservation.Reading = reading.Replace("mg/dl", "");

                    if (i > 11)
                    {
                         parameter = st[i].Substring(1, 3).Trim();
                        reading = st[i].Substring(4).Trim();

                        objObservation.LabNo = ID;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + parameter;
                        objObservation.Suffix = "";
                        objObservation.Reading = reading.Replace("mg/dl", "");
                    }

                    // A row is added for every line, even when the reading is empty.
                    objObservation.AddRecord();

                }

                if (objObservation.dtRecord.Rows.Count > 0)
                {
                    // In popup mode the rows are not stored here. A copy goes to a win_Map_Barcode
                    // window, which is created inside GlobalData.txtAsciiData.Invoke rather than
                    // on the serial event's thread.
                    if (Util.getApp("ApplicationType") == "popup")
                    {
                        GlobalData.txtAsciiData.Invoke(new EventHandler(delegate
                        {
                            win_Map_Barcode win = new win_Map_Barcode();
                            {
                                win.dtRecord = objObservation.dtRecord.Copy();
                                win.Show();
                            }
                        }));
                    }
                    else
                    {
                        // Otherwise all rows are stored in one call.
                        objObservation.Insert();
                    }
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
