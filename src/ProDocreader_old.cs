/*
 * Collects a printed report arriving on the serial port as hex text. Once enough has built up, it
 * parses the report line by line at fixed columns into observations. Nothing is acknowledged or
 * sent back.
 */
using MySql.Data.MySqlClient;
using System;

public class ProDocreader_old
    {
        System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();
        string msg = "";
        string Machine = "";
        /// <summary>
        /// Kept across reports, so a report without a "Patient:" line reuses the previous lab
        /// number.
        /// </summary>
        string LabNo = "";
        string Param = "";
        string Reading = "";
        /// <summary>
        /// One instance is created here and used by every Insert call.
        /// </summary>
        Mac_Observation objObservation = new Mac_Observation();

        public void load()
        {
            Machine = Util.getApp("Machine");

            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
        }

        private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {

            if (port.IsOpen)
            {
                int bytes = port.BytesToRead;
                byte[] buffer = new byte[bytes];
                port.Read(buffer, 0, bytes);

                string result = Util.ByteArrayToHexString(buffer).Trim();


                DataLog dtHex = new DataLog();
                dtHex.strPrefix = "test1";
                dtHex.GeneralLog(msg + "->Lenght:" + msg.Length);
                GlobalData.DisplayData(result);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(result));

                msg = msg.Trim() + " " + result.Trim();
                msg = msg.Trim();

                // Text is kept only while msg starts with STX (02); otherwise it is logged and
                // dropped.
                if (!msg.StartsWith("02"))
                {
                    dtHex.strPrefix = "test2";
                    dtHex.GeneralLog(msg + "->Lenght:" + msg.Length);
                    msg = "";
                }

                if (msg.StartsWith("02"))
                {
                    dtHex.strPrefix = "hex";
                    dtHex.GeneralLog(msg + "->Lenght:" + msg.Length);
                    // A report is parsed once msg passes 2000 characters of hex text, not 2000
                    // bytes. Insert then clears msg, so later chunks of a longer report are
                    // dropped unless they start with 02.
                    if (msg.Length > 2000)
                    {
                        dtHex.strPrefix = "insert";
                        dtHex.GeneralLog(result + "->");
                        Insert(msg);
                    }
                }
            }
        }

        public void Insert(string Data)
        {
            msg = "";
            try
            {
                Data = Data.Trim();
                string DataConv = Util.HexString2Ascii(Data.ToString());

                string[] sp = DataConv.Split('\n');

                // The last six lines are never looked at, and result lines are read only from
                // index 7 on; the "Patient:" line must come before them.
                for (int i = 0; i < sp.Length - 6; i++)
                {
                    if (sp[i].Contains("Patient:"))
                    {
                        LabNo = sp[i].Replace("Patient:", "").Trim();
                    }
                    if (i > 6 && sp[i].Length >= 15)
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        // Fixed columns: characters 1–4 give the test name and 5–14 the reading,
                        // with "umol/L" removed. A reading column of "  neg     " becomes "neg"
                        // and is stored as "Negative".
                        objObservation.Param = Machine + "_" + sp[i].Substring(1, 4).Trim();
                        objObservation.Suffix = "";
                        // A line shorter than 15 characters is skipped.
                        Reading = sp[i].Substring(5, 10).Replace("umol/L", "").Trim();

                        if (Reading == "neg")
                        {
                            Reading = "Negative";
                        }
                        else if (Reading.Contains("norm"))
                        {
                            Reading = "Normal";
                        }
                        else if (Reading.Contains("pos"))
                        {
                            Reading = "Positive";
                        }

                        objObservation.Reading = Reading;
                        objObservation.AddRecord();

                    }
                }

                if (objObservation.dtRecord.Rows.Count > 0)
                {
                    objObservation.Insert();
                }
            }
            catch (Exception ex)
            {
                DataLog dt = new DataLog();
                // Only the exception message is logged, under the default prefix.
                dt.GeneralLog(ex.Message);
            }
            finally { }
        }

        private void SendACK()
        {
            byte[] hex = Util.HexStringToByteArray("06");
            port.Write(hex, 0, hex.Length);
        }
    }
