/*
 * Runs the same timed sync, sample-list and result cycle with the analyzer as a lock-guarded
 * exchange over the shared serial port. A timer starts bwWork. Under syncLock, bwWork either skips
 * one run while a reply is awaited or sends a sync block. port_DataReceived collects frames that
 * start with 01 and end with 04 0A. Under the same lock it clears awaitingReply and routes the
 * frame by the isSync, isSample and isResult flags: Req after a sync reply, orders plus the result
 * request after a sample list, and parsing after results. The send methods set awaitingReply and
 * choose the state, so call order decides how the next frame is read.
 */
using System;
using System.Data;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;

namespace DataServer
{
    public class Cobas400plus
    {
        /// <summary>
        /// load replaces this with GlobalData.comPort.
        /// </summary>
        SerialPort port = new SerialPort();
        DataTable dtRef = null;
        string msg = string.Empty;
        string Machine = string.Empty;
        System.ComponentModel.BackgroundWorker bwWork = new System.ComponentModel.BackgroundWorker();
        bool isSync = false;
        bool isSample = false;
        bool isResult = false;
        /// <summary>
        /// bwWork_DoWork and the frame dispatch in port_DataReceived both hold this lock, so the
        /// worker cannot send a sync block while a reply is being handled there.
        /// </summary>
        readonly object syncLock = new object();
        /// <summary>
        /// Set after any request is written, and cleared when the next complete frame arrives.
        /// </summary>
        bool awaitingReply = false;
        /// <summary>
        /// Set after one worker run was skipped for a pending reply; the following run sends a sync
        /// block regardless.
        /// </summary>
        bool tickSkipped = false;
        public void  load()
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
            // The first sync block is sent here, outside the lock.
            Send_SyncBlock();
        }

        void bwWork_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            lock (syncLock)
            {
                // A tick that comes while a reply is still awaited is skipped once, so the
                // running cycle can finish.
                if (awaitingReply && !tickSkipped)
                {
                    tickSkipped = true;
                    return;
                }
                // Example: with a reply pending at ticks one and two, tick one only sets
                // tickSkipped, and tick two clears it and sends a new sync block, dropping the
                // pending exchange.
                tickSkipped = false;
                Send_SyncBlock();
            }
        }

        private void Send_SyncBlock()
        {
            try
            {
                string s = "14 COSIM-Host       00";
                byte[] arrCmd = Util.HexStringToByteArray("01 0A " + Util.ConvertToHex(s) + " 0A 02 0A 03 0A 04 0A");
                GlobalData.DisplayData(Util.HexString2Ascii(Util.ByteArrayToHexString(arrCmd)));
                port.Write(arrCmd, 0, arrCmd.Length);
                isSync = true;
                isSample = false;
                isResult = false;
                // These flags change only after the write succeeds; a failed write leaves the
                // earlier state in place.
                awaitingReply = true;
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
                        // A buffer that does not start with 01 is dropped, so collection restarts
                        // only with a chunk beginning 01.
                        if (!msg.StartsWith("01"))
                        {
                            msg = "";
                        }
                        if (msg.StartsWith("01") && msg.EndsWith("04 0A"))
                        {
                            GlobalData.DisplayDataReading(Util.HexString2Ascii(msg));
                            // The frame is copied and msg cleared before dispatch, so new bytes
                            // start a fresh buffer.
                            string mstmp = msg;
                            msg = "";
                            lock (syncLock)
                            {
                                // Any complete frame counts as the awaited reply, whatever state
                                // is set, so the next worker run will not skip.
                                awaitingReply = false;
                                if (isResult)
                                {
                                    // isResult is not cleared here, so each later complete frame
                                    // is also parsed as results until a sync block resets the
                                    // flags.
                                    processResult(mstmp);
                                }
                                else if (isSync)
                                {
                                    // While isSync is set, the reply's content is not read; the
                                    // sample-list request follows at once.
                                    Req();
                                }
                                else if (isSample)
                                {
                                    // Orders for each listed sample are written, then the result
                                    // request, all under the lock and with no wait between writes.
                                    processSample(mstmp);
                                    Result_Request();
                                }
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
                // The loop stops three short to skip the 03 piece, the 04 piece and the empty
                // string left after the final 0A.
                for (int i = 0; i < arrstrIn.Length - 3; i++)
                {
                    // Whitespace runs become one space so fields can be taken by position; "42  a
                    // b c  S100" yields "S100" at index 4.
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
                // A 53 line sets the lab number, a 55 line the parameter and a 00 line the
                // reading; a 55 or 00 line before any 53 line is ignored.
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
                    // The row is added on the pass that supplies the reading. LabNo is kept, so 53
                    // L1, 55 A, 00 5, 55 B, 00 7 gives rows L1/A/5 and L1/B/7.
                    if (LabNo != "" && Param != "" && Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        // The reading is rounded to two decimals. For example, "1.236" becomes
                        // "1.24". A value that does not parse is stored as received.
                        decimal value;
                        // Halves round to even, so 1.245 gives 1.24; parsing and formatting use
                        // the current culture.
                        objObservation.Reading = decimal.TryParse(Reading, System.Globalization.NumberStyles.Any, null, out value) ? Math.Round(value, 2).ToString() : Reading;
                        objObservation.Suffix = "";
                        objObservation.AddRecord();
                        Param = "";
                        Reading = "";
                    }
                }
                // No rows are saved when no complete triple was found.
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
            // This only starts the worker; whether to skip is decided inside bwWork_DoWork under
            // the lock.
            if (!bwWork.IsBusy)
            {
                bwWork.RunWorkerAsync();
            }
        }

        private void Result_Request()
        {
            try
            {
                // Same framing as the sync block, with a data line; awaitingReply is set again so
                // a tick arriving before the results is skipped once.
                byte[] arrCmd = Util.HexStringToByteArray("01 0A " + Util.ConvertToHex("14 COSIM-Host       09") + " 0A 02 0A " + Util.ConvertToHex("10 05") + " 0A 03 0A 04 0A");
                GlobalData.DisplayData(Util.HexString2Ascii(Util.ByteArrayToHexString(arrCmd)));
                port.Write(arrCmd, 0, arrCmd.Length);
                isSync = false;
                isSample = false;
                isResult = true;
                awaitingReply = true;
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
                // The hex is built as text, shown through HexString2Ascii, and then converted to
                // bytes.
                cmd.Append("01 0A " + Util.ConvertToHex("14 COSIM-Host       60") + " 0A 02 0A " + Util.ConvertToHex("40 1") + " 0A 03 0A 04 0A");
                GlobalData.DisplayData(Util.HexString2Ascii(cmd.ToString()));
                byte[] arrCmd = Util.HexStringToByteArray(cmd.ToString());
                port.Write(arrCmd, 0, arrCmd.Length);
                isSync = false;
                isSample = true;
                isResult = false;
                awaitingReply = true;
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
            string SampleType = "";
            try
            {
                // The type comes from letters anywhere in the ID, tested in order: S gives SER,
                // then U gives URI, then F or P gives PLA, and otherwise SER. Contains is
                // case-sensitive, so "P1S" gives SER and "p1" falls to SER.
                if (SampleID.Contains("S"))
                {
                    SampleType = "SER";
                }
                else if (SampleID.Contains("U"))
                {
                    SampleType = "URI";
                }
                else if (SampleID.Contains("F") || SampleID.Contains("P"))
                {
                    SampleType = "PLA";
                }
                else
                {
                    SampleType = "SER";
                }
                StringBuilder sb = new StringBuilder();
                string rvRaiseCount = "";
                string TestCode;
                // For "12345-2", SampleID becomes "12345" and rvRaiseCount "2". Only the first two
                // hyphen parts are read, so "12345-2-3" also gives "2".
                if (SampleID.Split('-').Length > 1)
                {
                    TestCode = SampleID;
                    SampleID = SampleID.Split('-')[0];
                    rvRaiseCount = TestCode.Split('-')[1];
                }
                else
                {
                    TestCode = SampleID;
                }
                // The procedure receives the full ID, "12345-2" in that example, with the count as
                // its third argument.
                sb.Append("CALL select_MachineOrder('" + Machine + "','" + MySqlHelper.EscapeString(TestCode) + "','" + MySqlHelper.EscapeString(rvRaiseCount) + "')  ");

                DataTable dtOrders = Util_local.getDT(sb.ToString());
                // The frame carries the full ID again, so the part before the hyphen is not used
                // after the split.
                SampleID = TestCode;
                sb = new StringBuilder();
                sb.Append("01 0A " + Util.ConvertToHex("14 COSIM-Host       10") + " 0A");
                sb.Append(" 02 0A ");
                // The ID is padded on the right to 16 characters, and longer IDs are not cut,
                // which shifts the date and type to the right.
                sb.Append(Util.ConvertToHex("53 " + SampleID.PadRight(16, ' ') + "00/00/0000 " + SampleType ?? "") + " 0A ");
                sb.Append(Util.ConvertToHex("54 000 00 A                      ") + " 0A ");
                // One 55 line is sent per ordered assay, zero-padded to three digits, so AssayNo
                // 12 becomes "55 012". With no rows, a single "55 000" line is sent.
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
