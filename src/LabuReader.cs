/*
 * Reads report text from the shared serial port, answering every received chunk with 06 before
 * buffering it as space-separated hex. A report runs from 0D 55 up to one of two fixed trailing
 * byte sequences and is then passed to Insert. Insert converts it to text lines split on CR and
 * takes the lab number from a Pat.ID: line. Each later line becomes one row named by its
 * characters 1 to 3. Graded readings become value and grade, short words are spelled out, and all
 * rows are stored together.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Windows.Forms;
using System.Data;

public class LabuReader
    {
        /// <summary>
        /// Replaced in load by the shared GlobalData.comPort.
        /// </summary>
        SerialPort port = new SerialPort();
        DataTable dtRef = null;
        string msg = "";
        string Machine = "";
        DataLog dl = new DataLog();
        Mac_Observation objMac = new Mac_Observation();
        public void load()
        {
            Machine = Util.getApp("Machine");
            // Set before OpenPort is called.
            GlobalData.DtrEnable = true;
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
            // The sixth comma-separated field of GlobalData.ComStatus holds the port state.
            // "Close" shows a message box, but load still finishes with the handler attached.
            string status = GlobalData.ComStatus.Split(',')[5].Trim();
            if (status == "Close")
            {
                MessageBox.Show(Machine + " ComPort Is Not Working Please Contact Your IT Person\nRestart Application ");
            }
        }

        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (!port.IsOpen) return;
                int bytes = port.BytesToRead;
                byte[] buffer = new byte[bytes];
                port.Read(buffer, 0, bytes);
                string strBuff = Util.ByteArrayToHexString(buffer).Trim();
                GlobalData.DisplayData(strBuff);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(strBuff));
                // Acknowledged before the buffer checks, so a chunk gets 06 even if it is dropped
                // below.
                SendACK();
                msg = msg.Trim() + " " + strBuff.Trim();
                msg = msg.Trim();

                // Data not starting with 0D 55 is discarded.
                if (!msg.StartsWith("0D 55"))
                    msg = "";
                // Either trailing pattern completes a report. msg is cleared at the start of
                // Insert rather than here.
                if (msg.StartsWith("0D 55") && msg.EndsWith("0D 0D 2A 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2A 0D 0D 0D 0D"))
                {
                    Insert(msg);
                }
                else if (msg.StartsWith("0D 55") && msg.EndsWith("20 0D 0D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 0D 0D 0D 0D"))
                {
                    Insert(msg);
                }
            }
            catch (Exception ex)
            {
                dl.strPrefix = "Exception";
                // Only the exception message is logged here, not its stack trace.
                dl.GeneralLog(ex.Message);

            }
        }
        public void Insert(string Data)
        {
            msg = "";
            try
            {
                // Removes 02 and 03 tokens before conversion.
                Data = Data.Replace("02", "").Replace("03", "").Trim();
                Data = Util.HexString2Ascii(Data);
                string[] st = Data.Split('\r');
                string LabNo = "";
                string sendData = "";
                string strData = "";
                string strData1 = "";
                Mac_Observation objObservation = new Mac_Observation();
                string newRecord = "";
                // The first piece and the piece after the last CR are skipped.
                for (int i = 1; i < st.Length - 1; i++)
                {

                    // Lines of three characters or fewer count as blank or separator lines, as does
                    // the closing *---* line. This also keeps Substring(1, 3) below in range.
                    if (st[i].Length > 3 && st[i].Trim('*', '-') != "")
                    {
                        if (st[i].Contains("Pat.ID:"))
                        {
                            LabNo = st[i].Replace("Pat.ID:", "").Trim();
                            objMac.LabNo = LabNo;
                        }

                        else
                        {
                            // Lines at index 3 or below are not stored as results, unless they
                            // hold Pat.ID:.
                            if (i> 3)
                            {

                                // Rows use the LabNo seen so far, so a result line before the
                                // Pat.ID: line gets an empty lab number.
                                objObservation.LabNo = LabNo;
                                objObservation.Machine = Machine;
                                // For the line " ABC 100 mg/dl", the parameter is Machine_ABC.
                                objObservation.Param = Machine + "_" + st[i].Substring(1, 3).Trim();
                                objObservation.Suffix = "";
                                // A line with "+" holds a grade and a value. Units are stripped
                                // from column 6 on, and the first four characters are the grade.
                                // For example, "+++ 500" gives grade "+++", value "500" and
                                // reading "500 / +++". A remainder shorter than four characters
                                // is taken whole as the grade.
                                if (st[i].Contains("+"))
                                {
                                    sendData = st[i].Substring(6).Replace("umol/l", "").Replace("g/l", "").Replace("Ery/ul", "").Replace("Leu/ul", "").Replace("mg/dl", "").Replace("umol/L", "").Replace("mmol/L", "").Replace("Ery/uL","").Replace("g/L","").Replace("Leu/uL","").Trim();

                                    strData1 = sendData.Substring(0, Math.Min(4, sendData.Length)).Trim();
                                    strData = sendData.Replace(strData1, "").Trim();
                                    newRecord = strData + " / " + strData1.Trim();
                                }

                                else
                                {
                                    // Without a grade, the reading is the first word after column
                                    // 4, with units removed; " ABC 100 mg/dl" gives "100".
                                    newRecord = st[i].Substring(4).Trim().Split(' ')[0].Replace("umol/l", "").Replace("g/l", "").Replace("Ery/ul", "").Replace("mg/dl", "").Replace("Leu/ul", "").Replace("umol/L", "").Replace("mmol/L", "").Replace("Ery/uL", "").Replace("g/L", "").Replace("Leu/uL", "").Trim();
                                }
                                // The exact words neg, norm and pos are spelled out; other
                                // readings stay as they are.
                                if (newRecord == "neg")
                                {
                                    newRecord = "Negative";
                                }
                                else if (newRecord == "norm")
                                {
                                    newRecord = "Normal";
                                }
                                else if (newRecord == "pos")
                                {
                                    newRecord = "Positive";
                                }
                                objObservation.Reading = newRecord;
                               objObservation.AddRecord();

                                // Cleared so nothing carries over to the next line.
                                newRecord = "";
                                sendData = "";
                                strData1 = "";
                                strData = "";
                            }

                        }
                    }
                }

                // All rows of the report go in one Insert, and then the table is cleared.
                if (objObservation.dtRecord.Rows.Count > 0)
                {

                    objObservation.Insert();
                    objObservation.dtRecord.Clear();
                }
            }
            catch (Exception ex)
            {
                dl.strPrefix = "insert";
                // Full exception text is logged, and rows added before the failure are not stored.
                dl.GeneralLog(ex.ToString());
            }
        }
        private void SendACK()
        {
            byte[] sendData = Util.HexStringToByteArray("06");
            port.Write(sendData, 0, sendData.Length);
        }
    }
