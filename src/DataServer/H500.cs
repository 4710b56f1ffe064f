/*
 * Listens on the shared serial port, sends an ACK for every chunk received, and gathers the hex
 * text of a frame that opens with a 05 byte until the buffer ends in 04. The frame is decoded to
 * text and split into lines. Each R| line that follows an O| line becomes one reading, keyed by
 * that order's barcode. The readings are buffered in one Mac_Observation and saved with a single
 * Insert call. The msg field is the only state that carries from one DataReceived event to the
 * next.
 */
using MySql.Data.MySqlClient;
using System;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;

namespace DataServer
{
    public class H500
    {
        SerialPort port = new SerialPort();
        string msg = "";
        string Machine = "";
        string LabNo = "";
        string Param = "";
        string Reading = "";

        Mac_Observation objObs = new Mac_Observation();

        /// <summary>
        /// Call load before any data arrives. It reads the Machine setting, asks GlobalData to open
        /// the port, and attaches the handler to the SerialPort that GlobalData exposes.
        /// </summary>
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
            int noOfBytes = port.BytesToRead;
            byte[] buffer = new byte[noOfBytes];
            port.Read(buffer, 0, noOfBytes);
            string msg1 = Util.ByteArrayToHexString(buffer).Trim();
            GlobalData.DisplayData(msg1);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(msg1));
            // The ACK goes out before the framing is checked, so the device is acknowledged for
            // partial chunks as well.
            SendACK();
            msg = msg.Trim() + " " + msg1.Trim();
            msg = msg.Trim();

            // A buffer that does not open with 05 is dropped, so stray bytes before an enquiry are
            // discarded. An open frame keeps growing across events until it ends in 04.
            if (!msg.StartsWith("05"))
            {
                msg = "";
            }
            if (msg.StartsWith("05") && msg.EndsWith("04"))
            {
                Insert(msg);
                msg = "";
            }
        }

        public void Insert(string Data)
        {
            try
            {
                msg = "";
                Data = Data.Replace("05", "").Replace("04", "").Trim();
                Data = Util.HexString2Ascii(Data);
                string[] arr = Data.Split('\n');
                string barcode = "";
                string reading = "";
                string column = "";
                Mac_Observation objmac = new Mac_Observation();
                // The loop starts at index 1, so the first line is never examined. The barcode
                // from the latest O| line applies to every R| line after it.
                for (int i = 1; i < arr.Length; i++)
                {
                    if (arr[i].Contains("O|"))
                    {
                        barcode = arr[i].Split('|')[2].Trim();
                    }
                    else if (arr[i].Contains("R|"))
                    {
                        // The parameter is the fourth caret piece of the third pipe field, and the
                        // reading is the fourth pipe field. For example, "R|1|^^^GLU|5.2" gives
                        // column GLU and reading 5.2.
                        column = arr[i].Split('|')[2].Split('^')[3];
                        reading = arr[i].Split('|')[3];
                        objmac.LabNo = barcode;
                        objmac.Machine = Machine;
                        objmac.Param = Machine + "_" + column;
                        objmac.Suffix = "";
                        objmac.Reading = reading;
                        
                        // A reading is kept only when a barcode has already been seen and the
                        // value is not "----".
                        if (barcode != "")
                        {
                            if (objmac.Reading != "----")
                                objmac.AddRecord();
                        }
                    }
                }
                // Nothing is written until every line has been parsed. An exception anywhere skips
                // saving the whole frame and is logged instead.
                if (objmac.dtRecord.Rows.Count > 0)
                {
                    objmac.Insert();
                }
            }
            catch (Exception ex)
            {
                new DataLog() { strPrefix = "Error" }.GeneralLog(ex.ToString());
            }
        }
        /// <summary>
        /// Writes a single 06 byte back to the device.
        /// </summary>
        private void SendACK()
        {
            byte[] byte1 = Util.HexStringToByteArray("06");
            port.Write(byte1, 0, byte1.Length);
        }

    }
}
