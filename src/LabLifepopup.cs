/*
 * Receives fixed-position result records from an analyser over the shared serial port and shows
 * them in a barcode-mapping window instead of storing them directly. The DataReceived handler ACKs
 * every chunk and collects hex text from an STX byte until a chunk ends with SUB ("1A"), then
 * passes the message to Insert. Insert reads a field layout of name, start, length, multiplier and
 * divisor rows, cuts the lab number and each reading out of the text, and opens the window on the
 * UI thread with the records.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Data;
using DataServer;

public class LabLifepopup
    {
        SerialPort port = new SerialPort();
        string msg = "";
        string Machine = "";
        string LabNo = "";
        string Param = "";
        string Reading = "";
        /// <summary>
        /// Shared across messages; its dtRecord is cleared after each window receives a copy.
        /// </summary>
        Mac_Observation objObs = new Mac_Observation();

        public void load()
        {
            Machine = Util.getApp("Machine");

            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }

        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!port.IsOpen) return;

            int length = port.BytesToRead;
            byte[] array = new byte[length];
            port.Read(array, 0, length);
            string s = Util.ByteArrayToHexString(array).Trim();
            GlobalData.DisplayData(s);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(s));
            // The ACK goes out for every chunk before its content is checked, including chunks
            // that are later discarded.
            SendACK();
            msg = msg.Trim() + " " + s.Trim();
            msg = msg.Trim( );

            // Text that does not begin with STX is dropped, so a message is only collected from
            // its STX onward.
            if (!msg.StartsWith("02"))
            {
                msg = "";
            }

            if (msg.StartsWith("02") && msg.EndsWith("1A"))
            {
                Insert(msg);
                msg = "";
            }
        }
        public void Insert(string Data)
        {
            msg = "";
            Data = Util.HexString2Ascii(Data.Trim());
            string LabNo = "";
            DataTable dtParam = new DataTable();
            dtParam.Columns.Add("Machine_Param");
            dtParam.Columns.Add("strIndex");
            dtParam.Columns.Add("strLength");
            dtParam.Columns.Add("strMul");
            dtParam.Columns.Add("strDecimal");

            dtParam.AcceptChanges();
            DataLog dl = new DataLog();
            // The layout rows come from DataLog.ReadParam, which is given the empty table with
            // these five columns; a copy of its result is used.
            dtParam = dl.ReadParam(dtParam).Copy();
         
            try
            {
            foreach (DataRow dr in dtParam.Rows)
            {
                if (Util.GetString(dr["Machine_Param"]).ToLower() == "labno")
                {
                    // The first "labno" row gives the lab number's position. An out-of-range
                    // substring is logged, LabNo stays empty, and nothing is recorded.
                    LabNo = Data.Substring(Util.GetInt(dr["strIndex"]), Util.GetInt(dr["strLength"]));
                    break;
                }
            }
            }
            catch (Exception ex) { dl.strPrefix = "_Exception"; dl.GeneralLog(ex.Message); }
            try
            {
            LabNo = Util.GetString(Util.GetInt(LabNo));
            }
            catch (Exception ex) { dl.strPrefix = "_Exception"; dl.GeneralLog(ex.Message); }
            try
            {
                // With an empty lab number, no record is added and no window opens.
                if (LabNo != "")
                {
                    string Reading = "";
                    foreach (DataRow dr in dtParam.Rows)
                    {
                        if (Util.GetString(dr["Machine_Param"]).ToLower() != "labno")
                        {
                            // A field "*12.5 " becomes "12.5". With strMul 10 and strDecimal 100
                            // the stored reading is 12.5*10/100 = 1.25.
                            Reading = Data.Substring(Util.GetInt(dr["strIndex"]), Util.GetInt(dr["strLength"])).Replace("*", "").Trim();
                            Reading = Util.GetString(Util.GetFloat(Reading) * Util.GetInt(dr["strMul"]) / Util.GetFloat(dr["strDecimal"]));
                            // Strips leading zeros, so "00123" becomes "123".
                            while (LabNo.StartsWith("0"))
                            {
                                LabNo = LabNo.Substring(1);
                            }

                            objObs.LabNo = LabNo;
                            objObs.Machine = Machine;

                            objObs.Param = Machine + "_" + Util.GetString(dr["Machine_Param"]);
                            objObs.Reading = Reading;
                            objObs.AddRecord();

                        }       
                    }
                }
            }
            catch (Exception ex) { dl.strPrefix = "_Exception"; dl.GeneralLog(ex.Message); }


            if (objObs.dtRecord.Rows.Count > 0)
            {
                // Control.Invoke runs the window creation on the thread that owns txtAsciiData,
                // because this code runs on the serial port's event thread.
                GlobalData.txtAsciiData.Invoke(new EventHandler(delegate
                {
                    win_Map_Barcode obj = new win_Map_Barcode();
                    obj.dtRecord = objObs.dtRecord.Copy();
                    obj.txtSampleID.Text = LabNo;
                    obj.Show();
                }));
                // Cleared after copying so the next message starts with no records.
                objObs.dtRecord.Clear();
            }

        }

        /// <summary>
        /// Writes a single ACK byte.
        /// </summary>
        private void SendACK()
        {
            byte[] msg = Util.HexStringToByteArray("06");
            port.Write(msg, 0, msg.Length);
        }
    }
