/*
 * Reads a device's serial output as hex text, joins chunks in msg and hands a buffer to Insert
 * once it starts with 1B 21 00, ends with a long closing pattern and is over 210 characters.
 * Buffers whose text holds a certain marker are logged as raw data and dropped. Insert converts
 * the hex to text lines and takes the lab number from the PATIENT ID: line. It takes up to four
 * name/value readings from the lines after ANALYZE SAMPLE and shows them in a win_Map_Barcode
 * window built on the UI thread. If parsing throws, any rows already built are saved with
 * objMac.Insert.
 */
using MySql.Data.MySqlClient;
using System;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
namespace DataServer
{
    public class PSR_kc
    {
        #region Variables
        private SerialPort port = new SerialPort();

        //Common Variables

        private string msg = "";
        /// <summary>
        /// Set from the "Machine" setting in load; each row stores it and uses it as the prefix of
        /// its parameter name.
        /// </summary>
        private string Machine = "";
        //Monitor Testing

        Mac_Observation objMac = new Mac_Observation();
        /// <summary>
        /// Logs every raw chunk under the "CHECK" prefix that load sets.
        /// </summary>
        DataLog dlMsgLog = new DataLog();

        int i = 0;
        #endregion

        #region Genralized Functions
        /// <summary>
        /// Call once: each call adds another port_DataReceived subscription, and extra
        /// subscriptions make every chunk be handled again.
        /// </summary>
        public void load()
        {
            Machine = Util.getApp("Machine");

            dlMsgLog.strPrefix = "CHECK";
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

            Insert("");
        }
        /// <summary>
        /// Runs on the port's worker thread for each arrival. All exceptions are caught and logged
        /// with the base exception text under "Exception", so one bad chunk does not stop later
        /// ones.
        /// </summary>
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (port.IsOpen == true)
                {
                    int bytesToRead = port.BytesToRead;
                    Byte[] myByte = new Byte[bytesToRead];
                    port.Read(myByte, 0, bytesToRead);
                    string str = Util.ByteArrayToHexString(myByte).Trim();
                    dlMsgLog.GeneralLog(str);
                    // New data is appended only while the buffer is not already a finished frame.
                    // A finished frame is one that both starts with 1B 21 00 and ends with the
                    // closing pattern.
                    if (!msg.StartsWith("1B 21 00") || !msg.EndsWith("20 5F 20 5F 20 5F 20 5F 20 5F 20 5F 20 5F 20 5F 20 5F 20 5F 20 5F 20 5F 20 5F 20 5F 20 0A 1B 21 00"))
                    {
                        GlobalData.DisplayData(str);
                        GlobalData.DisplayDataReading(Util.HexString2Ascii(str));
                        // One space between chunks plus a trim keeps a single space-separated hex
                        // string whatever the chunk boundaries are; the start and end checks
                        // depend on that form.
                        msg = msg.Trim() + " " + str.Trim();
                        msg = msg.Trim();
                        // Every append logs the buffer, its length and a "NEXT" line under
                        // "StartUP", so the log records how each frame was built.
                        DataLog dlgt = new DataLog();
                        dlgt.strPrefix = "StartUP";
                        dlgt.GeneralLog(msg);
                        dlgt.GeneralLog(msg.Length.ToString());
                        dlgt.GeneralLog("NEXT");
                        // Below 210 characters nothing is checked, and the buffer keeps growing.
                        if (msg.Length >= 210)
                        {
                            // Text with this marker is kept only in the RAWDATA log; the buffer is
                            // cleared and never parsed.
                            if (Util.HexString2Ascii(msg).Contains("SENSACORE"))
                            {
                                 DataLog dl = new DataLog();
                                 dl.strPrefix = "RAWDATA";
                                dl.GeneralLog(msg);
                                msg = "";
                            }
                            else
                            {
                                // Besides the marker branch, only Insert clears msg. A buffer that
                                // does not match these start, end and length rules therefore stays
                                // and keeps growing.
                                if (msg.StartsWith("1B 21 00") && msg.EndsWith("20 5F 20 5F 20 5F 20 5F 20 5F 20 5F 20 5F 20 5F 20 5F 20 5F 20 5F 20 5F 20 5F 20 5F 20 0A 1B 21 00") && msg.Length > 210 )
                                {

                                    dlMsgLog.GeneralLog("1B and lenght >210");
                                    Insert(msg);
                                }
                            }
                        }

                    }

                }

            }
            catch (Exception ex)
            {
                DataLog dle = new DataLog();
                dle.strPrefix = "Exception";
                dle.GeneralLog(ex.GetBaseException().ToString());
            }
        }
        /// <summary>
        /// Logs the received hex and clears msg before parsing, so chunks that arrive next begin a
        /// new buffer.
        /// </summary>
        public void Insert(string Data)
        {

            DataLog dla = new DataLog();
            dla.strPrefix = "Insert function Data";
            dla.GeneralLog(Data);
            msg = "";
            StringBuilder sb1 = new StringBuilder();
            sb1.Append("1B 21 00 ");
            sb1.Append("50 41 54 49 45 4E 54 20 49 44 3A 30 30 30 30 32 ");
            sb1.Append("35 0A ");
            sb1.Append("1B ");
            sb1.Append("21 00 53 45 4E ");
            sb1.Append("53 41 43 4F 52 45 ");
            sb1.Append("0A ");
            sb1.Append("1B ");
            sb1.Append("21 00 2D 2D 2D 2D ");
            sb1.Append("2D 2D 2D 2D 2D 2D 2D 2D ");
            sb1.Append("2D 2D 2D 2D 2D 2D 2D ");
            sb1.Append("2D 2D 2D 0A 1B ");
            sb1.Append("21 00 41 ");
            sb1.Append("4E 41 4C 59 5A ");
            sb1.Append("45 20 53 41 ");
            sb1.Append("4D 50 4C 45 0A 1B 21 00 2D 2D 2D 2D ");
            sb1.Append("2D 2D 2D 2D 2D ");
            sb1.Append("2D 2D 2D 2D ");
            sb1.Append("2D 2D 2D 2D ");
            sb1.Append("2D 2D 2D 2D 2D ");
            sb1.Append("0A ");
            sb1.Append("1B ");
            sb1.Append("21 00 4E ");
            sb1.Append("61 20 3D ");
            sb1.Append("1B ");
            sb1.Append("21 20 ");
            sb1.Append("31 33 35 2E 38 34 33 1B 21 00 ");
            sb1.Append("20 6D 6D 6F 6C 2F 4C ");
            sb1.Append("1B 21 00 20 ");
            sb1.Append("20 0A ");
            sb1.Append("1B ");
            sb1.Append("21 00 4B 20 ");
            sb1.Append("20 3D ");
            sb1.Append("1B 21 20 ");
            sb1.Append("34 2E 39 36 31 1B 21 00 ");
            sb1.Append("20 6D 6D 6F 6C 2F 4C ");
            sb1.Append("1B 21 00 20 20 ");
            sb1.Append("0A ");
            sb1.Append("1B 21 00 ");
            sb1.Append("69 43 61 3D ");
            sb1.Append("1B ");
            sb1.Append("21 20 ");
            sb1.Append("33 2E 38 38 35 1B 21 00 ");
            sb1.Append("20 6D 67 2F 64 4C 20 ");
            sb1.Append("1B 21 00 20 20 ");
            sb1.Append("0A ");
            sb1.Append("1B ");
            sb1.Append("21 00 4A 61 6E 2D 30 35 2D 31 ");
            sb1.Append("37 20 20 20 31 33 3A 35 32 3A 33 35 ");
            sb1.Append("0A 1B 21 00 20 ");
            sb1.Append("5F 20 5F 20 5F 20 ");
            sb1.Append("5F 20 5F 20 5F ");
            sb1.Append("20 5F 20 5F 20 5F ");
            sb1.Append("20 5F 20 5F 20 5F ");
            sb1.Append("20 5F 20 5F 20 ");
            sb1.Append("0A 1B 21 ");
            sb1.Append("00 20 0A ");
            sb1.Append("1B ");
            sb1.Append("21 00 20 0A ");
            try
            {
                // After conversion, character 27 with '!' and a NUL is removed, then any remaining
                // 27 '!' pairs. The longer form goes first so its NUL is removed too.
                Data = Util.HexString2Ascii(Data);
                Data = Data.Replace("" + (char)(27) + "!" + (char)(00) + "", "");
                Data = Data.Replace("" + (char)(27) + "!", "");

                // The loop stops at Length - 2, so the last piece after the final newline is never
                // read.
                string[] result1 = System.Text.RegularExpressions.Regex.Split(Data, "\n");
                Data = "";

                string LabNo = "";
                // ss starts far ahead and flag at 0, so no line is taken as a reading until the
                // ANALYZE SAMPLE line sets both.
                int ss = 150;
                int flag = 0;
                string Param = "";
                objMac = new Mac_Observation();


                for (int i = 0; i <= result1.Length - 2; i++)
                {
                    if (result1[i].Contains("PATIENT ID:"))
                    {
                        // The label is replaced by a space and the result trimmed, so "PATIENT
                        // ID:A1" gives "A1". Readings copy whatever LabNo holds when they are
                        // read.
                        LabNo = result1[i].Replace("PATIENT ID:", " ").Trim();

                    }
                    else if (result1[i].Contains("ANALYZE SAMPLE"))
                    {
                        // This increment plus the loop's own one skips the line right after
                        // ANALYZE SAMPLE. Readings begin two lines below it, and ss holds the
                        // skipped line's index.
                        i = i + 1;
                        ss = i;
                        flag = 1;
                    }
                    else if (i >= ss && flag == 1)
                    {
                        // A line containing '*' holds several results, split and read one by one.
                        // The four-row limit is checked only before the line, so such a line can
                        // add past four.
                        if (result1[i].Contains("*"))
                        {
                            if (objMac.dtRecord.Rows.Count >= 4)
                            {
                                break;
                            }
                            string[] newstring = result1[i].Split('*');
                            for (int w = 0; w < newstring.Length; w++)
                            {
                                // Five characters hold the name; "=" and spaces are removed. The
                                // rest, with "mgdL", "mmolL" and "LOW" removed, is the value. A
                                // piece shorter than five characters makes Substring throw, and
                                // control goes to the catch.
                                Param = newstring[w].Substring(0, 5).Replace("=", "").Trim();
                                objMac.Machine = Machine;
                                objMac.LabNo = LabNo;
                                objMac.Param = Machine + "_" + Param;
                                objMac.Reading = newstring[w].Substring(5, newstring[w].Length - 5).Replace("mgdL", "").Replace("mmolL", "").Replace("LOW", "").Trim();
                                objMac.AddRecord();
                            }
                        }
                        else
                        {
                            // At four rows the loop stops, and any later lines are not read.
                            if (objMac.dtRecord.Rows.Count >= 4)
                            {
                                break;
                            }
                            Param = result1[i].Substring(0, 5).Replace("=", "").Trim();
                            objMac.Machine = Machine;
                            objMac.LabNo = LabNo;
                            objMac.Param = Machine + "_" + Param;
                            // For example, "Xy = 3.88 mg/dL" gives the name "Xy" and the value
                            // "3.88". This branch also removes the slashed units "mmol/L" and
                            // "mg/dL".
                            objMac.Reading = result1[i].Substring(5, result1[i].Length - 5).Replace("mgdL", "").Replace("mmolL", "").Replace("LOW", "").Replace("mmol/L", "").Replace("mg/dL", "").Trim();
                            objMac.AddRecord();
                        }
                    }

                }


                // This runs on the serial thread, so the window is created through Invoke on the
                // UI text box. It gets a DataTable.Copy of the rows, separate from objMac.
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    GlobalData.txtAsciiData.Invoke(new EventHandler(delegate
                    {
                        DataLog dlg1 = new DataLog();
                        dlg1.strPrefix = "Insert";
                        dlg1.GeneralLog("DATA is coorect");
                        DataServer.win_Map_Barcode mapBarcode = new DataServer.win_Map_Barcode();

                        mapBarcode.dtRecord = objMac.dtRecord.Copy();
                        mapBarcode.Show();
                    }));

                }


            }
            catch (Exception ex)
            {
                // If parsing fails, rows built so far are saved directly with objMac.Insert
                // instead of being shown in the window; the message is logged under "Ex".
                DataLog dll = new DataLog();
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                    dll.GeneralLog("INSERT");
                }
                dll.strPrefix = "Ex";


                dll.GeneralLog(ex.Message);
            }
        }


        #endregion


    }
}
