/*
 * Runs a timed request cycle with the analyzer over the shared serial port. A timer starts bwWork,
 * which sends a sync block. Each complete frame, starting with 01 and ending with 04 0A, is then
 * routed by the isSync, isSample and isResult flags. The sync reply triggers the sample-list
 * request (Req). The list reply is read for sample lines, and each sample gets an order built from
 * database rows. The result request follows, and its reply is parsed into observations. Every send
 * method sets exactly one flag and clears the other two, so the order of sends decides how the
 * next frame is read.
 */
using System;
using System.Data;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;

namespace DataServer
{
    public class Cobas400sampletype
    {
        /// <summary>
        /// load replaces this with GlobalData.comPort.
        /// </summary>
        SerialPort port = new SerialPort();
        DataTable dtRef = null;
        string msg = string.Empty;
        string Machine = string.Empty;
        /// <summary>
        /// Runs Send_SyncBlock off the timer thread; time_Elapsed starts it only when it is not
        /// already running.
        /// </summary>
        System.ComponentModel.BackgroundWorker bwWork = new System.ComponentModel.BackgroundWorker();
        bool isSync = false;
        bool isSample = false;
        bool isResult = false;
        /// <summary>
        /// Set after time_Elapsed has skipped one tick for a pending exchange; the next tick sends
        /// a sync block regardless.
        /// </summary>
        bool isTickSkipped = false;
        public void load()
        {
            Machine = Util.getApp("Machine");
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += port_DataReceived;

            System.Timers.Timer Timer1 = new System.Timers.Timer();
            // The tick period in milliseconds comes from the SyncInterval setting.
            Timer1.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            Timer1.Elapsed += new System.Timers.ElapsedEventHandler(time_Elapsed);
            Timer1.Enabled = true;
            Timer1.Start();
            bwWork.DoWork += new System.ComponentModel.DoWorkEventHandler(bwWork_DoWork);
            // The first sync block goes out at once, before the first tick.
            Send_SyncBlock();
        }

        void bwWork_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            Send_SyncBlock();
        }

        private void Send_SyncBlock()
        {
            try
            {
                string s = "14 COSIM-Host       00";
                // The header text is converted to hex and framed as 01 0A, header, 0A, an empty 02
                // 0A block and the 03 0A 04 0A ending.
                byte[] arrCmd = Util.HexStringToByteArray("01 0A " + Util.ConvertToHex(s) + " 0A 02 0A 03 0A 04 0A");
                GlobalData.DisplayData(Util.HexString2Ascii(Util.ByteArrayToHexString(arrCmd)));
                port.Write(arrCmd, 0, arrCmd.Length);
                isSync = true;
                isSample = false;
                isResult = false;
            }
            catch (Exception ex)
            {
                GlobalData.DisplayDataReading(ex.Message);
            }
        }

        void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (port.IsOpen)
            {
                try
                {
                    if (port.IsOpen)
                    {
                        int dataLength = port.BytesToRead;
                        byte[] data = new byte[dataLength];
                        port.Read(data, 0, dataLength);
                        string hexdata = Util.ByteArrayToHexString(data).Trim();
                        msg = msg + " " + hexdata;
                        msg = msg.Trim();
                        // A buffer that does not start with 01 is dropped, so a frame is collected
                        // only when its first chunk begins with 01.
                        if (!msg.StartsWith("01"))
                        {
                            msg = "";
                        }
                        else if (msg.StartsWith("01") && msg.EndsWith("04 0A"))
                        {
                            GlobalData.DisplayDataReading(Util.HexString2Ascii(msg));
                            // The frame is copied and msg cleared before handling, so bytes
                            // arriving meanwhile start a new buffer.
                            string mstmp = msg;
                            msg = "";
                            // isResult is tested first. After results are handled all three flags
                            // are false, so further frames are shown but otherwise ignored until
                            // the next sync block.
                            if (isResult)
                            {
                                processResult(mstmp);
                                isResult = false;
                            }
                            else if (isSync)
                            {
                                // Any complete frame while isSync is set counts as the sync reply,
                                // whatever it holds.
                                Req();
                            }
                            else if (isSample)
                            {
                                // Orders for every listed sample are written first, then the
                                // result request, with no wait for replies in between.
                                processSample(mstmp);
                                Result_Request();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    GlobalData.DisplayDataReading(ex.Message);
                }
            }
        }

        void processSample(string x_msg)
        {
            try
            {
                string[] arrstrIn = Util.HexString2Ascii(x_msg).Split('\n');
                // Stopping three short skips the tail: text ending in 03 0A 04 0A splits into a 03
                // piece, a 04 piece and an empty string after the last 0A.
                for (int i = 0; i < arrstrIn.Length - 3; i++)
                {
                    // Whitespace runs become one space so fields can be taken by position; "42  a
                    // b c  S100" gives "S100" at index 4.
                    string str = CollapseSpaces(arrstrIn[i].Trim()).Trim();
                    if (str.StartsWith("42"))
                    {
                        string SampleID = str.Split(' ')[4].Trim();
                        SendOrder(SampleID);
                    }
                }
            }
            catch (Exception ex)
            {
                GlobalData.DisplayDataReading(ex.Message);
            }
        }

        void processResult(string x_msg)
        {
            Mac_Observation objObservation = new Mac_Observation();
            try
            {
                string LabNo = "";
                string Param = "";
                string Reading = "";
                string[] arrstrIn = Util.HexString2Ascii(x_msg).Split('\n');
                // Lines are read in order as a small state machine: a 53 line sets the lab number,
                // a 55 line the parameter and a 00 line the reading.
                for (int i = 0; i < arrstrIn.Length - 3; i++)
                {
                    string str = CollapseSpaces(arrstrIn[i].Trim()).Trim();

                    if (str.StartsWith("53"))
                    {
                        LabNo = str.Split(' ')[1].Trim();
                    }
                    else if (str.StartsWith("55") && LabNo != "")
                    {
                        Param = str.Split(' ')[1].Trim();
                    }
                    else if (str.StartsWith("00") && LabNo != "" && Param != "")
                    {
                        Reading = str.Split(' ')[1].Trim();
                    }
                    // A row is added on the pass that supplies the reading. Param and Reading are
                    // then cleared but LabNo is kept, so later pairs stay under the last 53 line.
                    // For example, 53 L1, 55 A, 00 5, 55 B, 00 7 gives rows L1/A/5 and L1/B/7.
                    if (LabNo != "" && Param != "" && Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        // The reading is rounded to two decimals. A value that does not parse is
                        // stored as received.
                        decimal value;
                        // Math.Round without a mode rounds halves to even, so 1.245 gives 1.24;
                        // TryParse and ToString use the current culture.
                        objObservation.Reading = decimal.TryParse(Reading, System.Globalization.NumberStyles.Any, null, out value) ? Math.Round(value, 2).ToString() : Reading;
                        objObservation.Suffix = "";
                        objObservation.AddRecord();
                        Param = "";
                        Reading = "";
                    }
                }
                // No rows are saved when the frame held no complete lab, parameter and reading
                // triple.
                if (objObservation.dtRecord.Rows.Count > 0)
                {
                    objObservation.Insert();
                }
            }
            catch (Exception ex)
            {
                GlobalData.DisplayDataReading(ex.Message);
            }
        }

        void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // If a sample-list or result exchange is still pending, one timer tick is skipped.
            if ((isSample || isResult) && !isTickSkipped)
            {
                isTickSkipped = true;
                return;
            }
            // This is reached on the tick after a skip even if the exchange is still pending. The
            // sync block then resets the flags and drops it; for example, with isSample set, tick
            // one is skipped and tick two sends a sync.
            isTickSkipped = false;
            // IsBusy keeps overlapping ticks from starting a second worker run.
            if (!bwWork.IsBusy)
            {
                bwWork.RunWorkerAsync();
            }
        }

        private void Result_Request()
        {
            try
            {
                // Same framing as the sync block, with a data line added; setting isResult makes
                // the next complete frame be parsed as results.
                byte[] arrCmd = Util.HexStringToByteArray("01 0A " + Util.ConvertToHex("14 COSIM-Host       09") + " 0A 02 0A " + Util.ConvertToHex("10 05") + " 0A 03 0A 04 0A");
                GlobalData.DisplayData(Util.HexString2Ascii(Util.ByteArrayToHexString(arrCmd)));
                port.Write(arrCmd, 0, arrCmd.Length);
                isSync = false;
                isSample = false;
                isResult = true;
            }
            catch (Exception ex)
            {
                GlobalData.DisplayDataReading(ex.Message);
            }
        }

        private void Req()
        {
            try
            {
                StringBuilder cmd = new StringBuilder();
                // The hex is built as text, shown through HexString2Ascii, and only then converted
                // to bytes.
                cmd.Append("01 0A " + Util.ConvertToHex("14 COSIM-Host       60") + " 0A 02 0A " + Util.ConvertToHex("40 1") + " 0A 03 0A 04 0A");
                GlobalData.DisplayData(Util.HexString2Ascii(cmd.ToString()));
                byte[] arrCmd = Util.HexStringToByteArray(cmd.ToString());
                port.Write(arrCmd, 0, arrCmd.Length);
                isSync = false;
                isSample = true;
                isResult = false;
            }
            catch (Exception ex)
            {
                GlobalData.DisplayDataReading(ex.Message);
            }
        }

        bool isIdeal(string strmsg)
        {
            // Returns true whatever the argument.
            return true;
        }

        // Send Order
        private void SendOrder(string SampleID)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                string TestCode;
                string rvRaiseCount = "";
                // Both branches keep the whole ID, so TestCode equals SampleID and rvRaiseCount
                // stays empty.
                if (SampleID.Split('-').Length > 1)
                {
                    TestCode = SampleID;
                }
                else
                {
                    TestCode = SampleID;
                }
                // The select_MachineOrder procedure gets the machine, the escaped ID and the empty
                // count; the code reads an AssayNo column from each row it returns.
                sb.Append("CALL select_MachineOrder('" + Machine + "','" + MySqlHelper.EscapeString(SampleID) + "','" + MySqlHelper.EscapeString(rvRaiseCount) + "')  ");
                // The type defaults to SER. An ID containing -D gives PLA, and one containing -U
                // gives URI; -D is tested first.
                string SampleType = "SER";
                if (SampleID.Contains("-D"))
                {
                    SampleType = "PLA";
                }
                else if(SampleID.Contains("-U"))
                {
                    SampleType="URI";
                }
             DataLog _sampletypeinfo= new DataLog();
                _sampletypeinfo.strPrefix="sampletypeinfo";
                _sampletypeinfo.GeneralLog(SampleID + " =>"+SampleType);
                DataTable dtOrders = Util_local.getDT(sb.ToString());
                SampleID = TestCode;
                sb = new StringBuilder();
                sb.Append("01 0A " + Util.ConvertToHex("14 COSIM-Host       10") + " 0A");
                sb.Append(" 02 0A ");
                // The ID is padded on the right to 16 characters, so "S100" gets twelve spaces.
                // Longer IDs are not cut and push the date and type further right.
                sb.Append(Util.ConvertToHex("53 " + SampleID.PadRight(16, ' ') + "00/00/0000 " + SampleType ?? "") + " 0A ");
                sb.Append(Util.ConvertToHex("54 000 00 A                      ") + " 0A ");
                // One 55 line is sent per ordered assay, zero-padded to three digits, so AssayNo 7
                // becomes "55 007". With no rows, a single "55 000" line is sent.
                if (dtOrders.Rows.Count > 0)
                {
                    foreach (DataRow dr in dtOrders.Rows)
                    {
                        sb.Append(Util.ConvertToHex("55 " + Util.GetString(dr[@"AssayNo"]).PadLeft(3, '0')).PadLeft(3) + " 0A ");
                    }
                }
                else
                {
                    sb.Append(Util.ConvertToHex("55 000") + " 0A ");
                }
                // Appending ETX and EOT
                sb.Append("03 0A 04 0A");
         
                _sampletypeinfo.strPrefix = "ORderlist";
                // The whole outgoing frame is logged as hex under a second prefix before it is
                // written.
                _sampletypeinfo.GeneralLog(sb.ToString());
                byte[] arrCmd = Util.HexStringToByteArray(sb.ToString());
                GlobalData.DisplayData(Util.HexString2Ascii(Util.ByteArrayToHexString(arrCmd)));
                port.Write(arrCmd, 0, arrCmd.Length);
            }
            catch (Exception ex)
            {
                GlobalData.DisplayDataReading(ex.Message);
            }
        }

        private string CollapseSpaces(string value)
        {
            // Any run of whitespace, tabs and line breaks included, becomes a single space.
            return Regex.Replace(value, @"\s+", " ");
        }

        private void SendACK()
        {
            byte[] cmd = Util.HexStringToByteArray("06");
            port.Write(cmd, 0, cmd.Length);
        }
    }
}
