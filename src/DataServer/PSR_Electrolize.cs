/*
 * Gathers a device's serial hex output in msg, logs every chunk, and decides at fixed buffer
 * lengths whether to parse, keep waiting or drop. A buffer containing a certain marker text is
 * logged as raw data and discarded. A long enough buffer that starts with 1B and ends with the
 * closing bytes goes to Insert. Insert turns the hex into text lines, takes the lab number from
 * the PATIENT ID line and up to four readings from the lines after ANALYZE SAMPLE. It then opens
 * win_Map_Barcode with a copy of them on the UI thread. If parsing throws after rows were built,
 * those rows are saved with objMac.Insert instead.
 */
using MySql.Data.MySqlClient;
using System;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace DataServer
{
    public class PSR_Electrolize
    {
        #region Variables
        private SerialPort port = new SerialPort();

        //Common Variables

        private string msg = "";
        /// <summary>
        /// Read from the "Machine" setting in load; it prefixes each parameter name and is stored
        /// on each row.
        /// </summary>
        private string Machine = "";
        //Monitor Testing

        Mac_Observation objMac = new Mac_Observation();
        /// <summary>
        /// Logs every raw chunk as it arrives, under the "CHECK" prefix set in load.
        /// </summary>
        DataLog dlMsgLog = new DataLog();

        int i = 0;
        #endregion

        #region Genralized Functions
        /// <summary>
        /// Call once. Each call adds another port_DataReceived subscription, so repeated calls
        /// handle each chunk more than once.
        /// </summary>
        public void load()
        {
            Machine = Util.getApp("Machine");

            dlMsgLog.strPrefix = "CHECK";
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            int i = 0;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }
        /// <summary>
        /// Runs on the port's event thread for every arrival. All exceptions here are caught and
        /// logged with the base exception text under "Exception".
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
                    if (!msg.StartsWith("1B 2") || !msg.EndsWith("09 09 0A "))
                    {
                        GlobalData.DisplayData(str);
                        GlobalData.DisplayDataReading(Util.HexString2Ascii(str));
                        // Joining with one space and trimming keeps the buffer a single
                        // space-separated hex string, which the StartsWith and EndsWith checks
                        // rely on.
                        msg = msg.Trim() + " " + str.Trim();
                        msg = msg.Trim();
                        // Each call logs the buffer, its length and a "NEXT" separator under
                        // "StartUP", so the log shows how a frame grew chunk by chunk.
                        DataLog dlgt = new DataLog();
                        dlgt.strPrefix = "StartUP";
                        dlgt.GeneralLog(msg);
                        dlgt.GeneralLog(msg.Length.ToString());
                        dlgt.GeneralLog("NEXT");
                        // Below 494 characters of hex text nothing is decided, and the buffer
                        // simply keeps growing.
                        if (msg.Length >= 494)
                        {
                            // A buffer whose text contains this marker is only written to the
                            // RAWDATA log and then discarded; it is never parsed.
                            if (Util.HexString2Ascii(msg).Contains("SENSACORE"))
                            {
                                DataLog dl = new DataLog();
                                dl.strPrefix = "RAWDATA";
                                dl.GeneralLog(msg);
                                msg = "";
                            }
                            else
                            {
                                // Only buffers longer than 826 characters that start with 1B and
                                // end with the closing bytes are parsed; Insert clears msg itself.
                                if (msg.StartsWith("1B") && msg.EndsWith("09 09 0A") && msg.Length > 826)
                                {

                                    dlMsgLog.GeneralLog("1B and lenght >650");
                                    Insert(msg);
                                }
                                else if (!msg.StartsWith("1B") || (msg.EndsWith("09 09 0A") && msg.Length <= 826))
                                {
                                    // A buffer that does not start with 1B, or that has ended at
                                    // 826 characters or fewer, is dropped so the next frame starts
                                    // empty. One that starts with 1B but has not ended keeps
                                    // growing.
                                    msg = "";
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
        /// Logs the received hex under "Insert function Data" and clears msg before parsing, so new
        /// chunks start a fresh buffer.
        /// </summary>
        public void Insert(string Data)
        {
            DataLog dla = new DataLog();
            dla.strPrefix = "Insert function Data";
            dla.GeneralLog(Data);
            msg = "";
            try
            {

                Data = Util.HexString2Ascii(Data);
                // Character 27 followed by '!' and a NUL is removed first, then any remaining 27
                // '!' pairs. Removing the longer form first takes its NUL out with it.
                Data = Data.Replace("" + (char)(27) + "!" + (char)(00) + "", "");
                Data = Data.Replace("" + (char)(27) + "!", "");

                // The loop below stops at Length - 2, so the last piece after the final newline is
                // never examined.
                string[] result1 = System.Text.RegularExpressions.Regex.Split(Data, "\n");
                Data = "";

                string LabNo = "";
                // ss starts far ahead and flag at 0, so no line counts as a reading until the
                // ANALYZE SAMPLE line sets both.
                int ss = 150;
                int flag = 0;
                string Param = "";
                objMac = new Mac_Observation();


                for (int i = 0; i <= result1.Length - 2; i++)
                {
                    if (result1[i].Contains("PATIENT ID"))
                    {
                        LabNo = result1[i].Replace(" PATIENT ID:", "").Trim();
                    }
                    else if (result1[i].Contains("ANALYZE SAMPLE"))
                    {
                        // Adding 1 here, plus the loop's own increment, skips the line right after
                        // ANALYZE SAMPLE; readings start two lines below it, and ss holds the
                        // skipped line's index.
                        i = i + 1;
                        ss = i;
                        flag = 1;
                    }
                    else if (i >= ss && flag == 1)
                    {
                        // A line with '*' carries several results, each read like a single line.
                        // The four-row check runs only before the line, so such a line can take
                        // the count past four.
                        if (result1[i].Contains("*"))
                        {
                            if (objMac.dtRecord.Rows.Count >= 4)
                            {
                                break;
                            }
                            string[] newstring = result1[i].Split('*');
                            for (int w = 0; w < newstring.Length; w++)
                            {
                                // The first five characters are the name once "=" and spaces are
                                // removed, and the rest is the value with unit words and "LOW"
                                // removed. A piece shorter than five characters makes Substring
                                // throw and sends control to the catch.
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
                            // Once four rows exist the loop ends, and later lines are ignored.
                            if (objMac.dtRecord.Rows.Count >= 4)
                            {
                                break;
                            }
                            // For example, "Xy = 4.56 mmol/L" gives the name "Xy" from "Xy = ",
                            // and the value "4.56" once "mmol/L" is removed from the remaining
                            // text.
                            Param = result1[i].Substring(0, 5).Replace("=", "").Trim();
                            objMac.Machine = Machine;
                            objMac.LabNo = LabNo;
                            objMac.Param = Machine + "_" + Param;
                            objMac.Reading = result1[i].Substring(5, result1[i].Length - 5).Replace("mgdL", "").Replace("mmolL", "").Replace("LOW", "").Replace("mmol/L", "").Replace("mg/dL", "").Trim();
                            objMac.AddRecord();
                        }
                    }

                }


                // The window is created through Invoke because this runs on the serial worker
                // thread; the rows passed in are a DataTable.Copy, detached from objMac.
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
                // On error, rows built before the failure skip the mapping window and go straight
                // to objMac.Insert; the exception message is then logged under the "Ex" prefix.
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
