/*
 * Reads result messages from an analyzer on the shared serial port, acknowledging every received
 * chunk and collecting the hex text until the whole message is recognised by its first and last
 * bytes. load must run first: it reads the machine name from configuration and attaches the
 * receive handler to GlobalData.comPort. A complete message goes to Insert. Insert decodes it to
 * ASCII lines, builds observation rows from the lab-number and parameter lines, and hands the rows
 * to a barcode-mapping window on the UI thread.
 */
using System;
using System.Linq;
using System.IO.Ports;

using System.Text.RegularExpressions;



    public class AVL9180_max
    {

        #region "Declaration "
        /// <summary>
        /// Reassigned in load to GlobalData.comPort, which every read and write in this class then
        /// uses.
        /// </summary>
        SerialPort port = new SerialPort();
        /// <summary>
        /// Hex text of the chunks received since the last complete message; it is cleared whenever
        /// a message goes to Insert.
        /// </summary>
        string msg = "";
        string Machine = "";
        Mac_Observation objMac = new Mac_Observation();
        #endregion

        #region "Init Master Port"
        public void load()
        {
            Machine = Util.getApp("Machine");

            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }
        #endregion

        #region "Receive Hex from Machine"
      

        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (port.IsOpen)
            {
                int Length = port.BytesToRead;
                byte[] buffer = new byte[Length];

                port.Read(buffer, 0, Length);

                string _result = Util.ByteArrayToHexString(buffer).Trim();
                GlobalData.DisplayData(_result);

                GlobalData.DisplayDataReading(Util.HexString2Ascii(_result));
                // An ACK byte goes back after every chunk, before it is known whether the message
                // is complete.
                SendACK();
                msg = msg.Trim() + " " + _result.Trim();
                msg = msg.Trim();

                // A message is complete when the accumulated text starts with one of four lead
                // patterns and ends with the matching trailer; until then, chunks keep appending.
                // Example: chunks "02 41" and "42 03" join to "02 41 42 03", which matches the
                // third test.
                if (msg.StartsWith("34 02") && msg.EndsWith("03"))
                {
                    Insert(msg);
                    msg = "";
                }
                else if (msg.StartsWith("07") && msg.EndsWith("04"))
                {
                    Insert(msg);
                    msg = "";
                }
                else if (msg.StartsWith("02") && msg.EndsWith("03"))
                {
                    Insert(msg);
                    msg = "";
                }
                else if (msg.StartsWith("2D") && msg.EndsWith("03"))
                {
                    Insert(msg);
                    msg = "";
                }
            }
        }
        #endregion

        #region "Insert To DB "
        public void Insert(string Data)
        {
            msg = "";
            try
            {
                Data = Util.HexString2Ascii(Data);
                string[] arr = Regex.Split(Data, "\r\n");
                Data = "";
                objMac = new Mac_Observation();

                // The lab ID is the 11th CRLF-separated line from its 11th character on, and only
                // the lines after it are scanned for "=". A message with fewer than 11 lines
                // throws here and falls to the catch block.
                string LabID = arr[10].Substring(10);
                for (int i = 11; i < arr.Length; i++)
                {
                    if (arr[i].Contains("="))
                    {
                        objMac.Machine = Machine;
                        objMac.LabNo = LabID;
                        // The parameter code is the first two characters of the line, and the
                        // reading is the five characters from index 3. Example: "NA=140.25" gives
                        // "NA" and "140.2". A line shorter than 8 characters throws.
                        objMac.Param = Machine + "_" + arr[i].Substring(0, 2).Trim();
                        objMac.Reading = arr[i].Substring(3, 5).Trim().Replace("\x19mmol/L","");
                        objMac.AddRecord();
                    }
                }
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    // The window is created through txtAsciiData.Invoke because this code runs on
                    // the serial port's event thread; the window receives a copy of the table.
                    GlobalData.txtAsciiData.Invoke(
                            (EventHandler)(
                            (object sender, EventArgs e) =>
                            {
                                DataServer.win_Map_Barcode w = new DataServer.win_Map_Barcode();
                                w.dtRecord = objMac.dtRecord.Copy();
                                w.Show();
                            }));
                }
            }
            catch (Exception ex)
            {
                // If parsing fails partway, the rows already gathered are written with
                // objMac.Insert before the error is logged.
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                }
                DataLog dl = new DataLog();
                dl.strPrefix = "error";
                dl.GeneralLog(ex.ToString());
            }
        }
        #endregion

        #region "Send ACK "
        private void SendACK()
        {
            // Writes the single byte 0x06 to the port.
            port.Write(Util.HexStringToByteArray("06"), 0, Util.HexStringToByteArray("06").Length);
        }
        #endregion
    }
