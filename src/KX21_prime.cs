/*
 * Receives frames between 02 and 03 from the shared serial port and extracts readings at fixed
 * character positions taken from a layout table. port_DataReceived acknowledges each chunk, drops
 * anything before the first 02, and calls Insert once the text ends with 03. Insert converts the
 * hex to ASCII and gets each parameter's start, length and divisor through DataLog.ReadParam. It
 * gathers Mac_Observation rows and shows them in a win_Map_Barcode window on the UI thread.
 * objMac.Insert runs only when the outer catch is reached with rows collected.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Data;
using DataServer;





    public class KX21_prime
    {
        SerialPort port = new SerialPort();

        DataTable dtRef = null;
        string msg = "";
        string Machine = "";
        /// <summary>
        /// Replaced at each Insert; the outer catch in Insert reads the rows gathered so far.
        /// </summary>
        Mac_Observation objMac = new Mac_Observation();


        public void load()
        {
            Machine = Util.getApp("Machine");
            // DTR is set on GlobalData before OpenPort is called.
            GlobalData.DtrEnable = true;
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += port_DataReceived;
        }


        void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (port.IsOpen)
                {
                    int count = port.BytesToRead;

                    byte[] bytes = new byte[count];

                    port.Read(bytes, 0, count);

                    string bytesString = Util.ByteArrayToHexString(bytes).Trim();

                    GlobalData.DisplayData(bytesString);
                    GlobalData.DisplayDataReading(Util.HexString2Ascii(bytesString));

                    SendACK();

                    msg = msg.Trim() + " " + bytesString.Trim();

                    msg = msg.Trim();

                    // Text before the first 02 token is cut off, e.g. "06 02 31" becomes "02 31".
                    // If there is no 02 at all, the text is cleared.
                    if (!msg.StartsWith("02"))
                    {
                        int start = msg.IndexOf("02");
                        msg = start >= 0 ? msg.Substring(start) : "";
                    }


                    // Insert clears msg, so the next frame starts fresh.
                    if (msg.StartsWith("02") && msg.EndsWith("03"))
                    {
                        Insert(msg);
                    }



                }
            }
            catch(Exception ex)
            {
                // Read or write failures are logged with the Exception prefix instead of escaping
                // the handler.
                DataLog objLog = new DataLog();
                objLog.strPrefix = "Exception"; ;
                objLog.GeneralLog(ex.Message);
            }
        }



        public void Insert(string Data)
        {
            msg = "";

            try
            {


                Data = Data.Replace("02", "").Replace("03", "");


                Data = Util.HexString2Ascii(Data.Trim());


                // Asterisks become zeros so the fixed fields parse as numbers.
                Data = Data.Replace("*", "0");


                // The columns hold, for each field in the ASCII text, the parameter name, start
                // index, length and divisor.
                DataTable dt = new DataTable();

                dt.Columns.Add("Machine_Param");
                dt.Columns.Add("strIndex");
                dt.Columns.Add("strLength");
                dt.Columns.Add("strDecimal");
                dt.AcceptChanges();


                DataLog dl = new DataLog();
                dt = dl.ReadParam(dt).Copy();

                objMac = new Mac_Observation();

                string LabNo = "";
                foreach (DataRow r in dt.Rows)
                {
                    // The lab number row is matched ignoring tabs and case. A position outside the
                    // text throws here and ends Insert in the outer catch.
                    if (Util.GetString(r["Machine_Param"]).Replace("\t", "").ToLower() == "labno")
                    {
                        LabNo = Data.Substring(Util.GetInt(r["strIndex"]), (Util.GetInt(r["strLength"])));
                        break;
                    }
                }

                try
                {
                    LabNo = Util.GetString(LabNo);
                }
                catch (Exception ex)
                {
                    if (!string.IsNullOrEmpty(ex.Message))
                    { }
                }

                if (LabNo != "")
                {
                    try
                    {
                        foreach (DataRow r in dt.Rows)
                        {
                            if (Util.GetString(r["Machine_Param"]).ToLower() != "labno")
                            {
                                // Fields that would run past the end of the text are logged and
                                // skipped instead of throwing.
                                if (Util.GetInt(r["strIndex"]) + Util.GetInt(r["strLength"]) > Data.Length)
                                {
                                    dl.GeneralLog("Parameter " + Util.GetString(r["Machine_Param"]) + " lies outside the received frame");
                                    continue;
                                }
                                string ReadingParam = Data.Substring(Util.GetInt(r["strIndex"]), (Util.GetInt(r["strLength"])));
                                // The raw digits are divided by strDecimal, e.g. "0134" with a
                                // divisor of 10 gives 13.4.
                                ReadingParam = Util.GetString(Util.GetFloat(ReadingParam) / Util.GetFloat(r["strDecimal"]));

                                objMac.LabNo = LabNo;
                                objMac.Machine = Util.getApp("Machine");
                                objMac.Param = Util.getApp("Machine") + "_" + Util.GetString(r["Machine_Param"]);
                                objMac.Reading = ReadingParam;
                                objMac.AddRecord();
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        dl.GeneralLog(ex.Message);
                    }

                }

                if (objMac.dtRecord.Rows.Count > 0)
                {
                    // Invoke creates the window on the thread that owns txtAsciiData, because the
                    // serial event arrives on another thread.
                    GlobalData.txtAsciiData.Invoke((EventHandler)delegate
                    {
                        win_Map_Barcode objMapping = new win_Map_Barcode();
                        objMapping.dtRecord = objMac.dtRecord.Copy();
                        objMapping.Show();
                    });

                }
            }
            catch(Exception ex)
            {
                // Rows collected before a failure are inserted directly here.
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                }

                DataLog dl = new DataLog();
                dl.GeneralLog(ex.Message);

            }
        }

        private void SendACK()
        {
            byte[] bytes = Util.HexStringToByteArray("06");
            port.Write(bytes, 0, bytes.Length);
        }


    }
