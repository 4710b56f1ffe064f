/*
 * Collects frames from an analyser on the shared serial port and turns them into observation
 * records. load opens the port through GlobalData and attaches port_DataReceived. The handler
 * acknowledges each chunk with 06, shows it, and appends its hex text to msg. When msg starts with
 * the 02 token and ends with 03, Insert converts it to ASCII, splits it on spaces, and writes the
 * sample number and readings through Mac_Observation. Insert clears msg first, so the next frame
 * starts empty.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;

namespace DataServer
{
    public class KX21_Apllo2
    {
        /// <summary>
        /// load replaces this with GlobalData.comPort; the handler and SendACK use whatever object
        /// it holds.
        /// </summary>
        SerialPort port = new SerialPort();
        /// <summary>
        /// Hex text of the frame received so far, with tokens separated by single spaces, e.g. "02
        /// 31 32"; the handler and Insert both use it.
        /// </summary>
        String msg = "";
        string Machine = "";
        /// <summary>
        /// Kept between frames; readings are recorded only while it is not empty.
        /// </summary>
        string LabNo;

        /// <summary>
        /// Insert is called once before the port opens, with an empty frame.
        /// </summary>
        public void load()
        {
            Machine = Util.getApp("Machine");
            Insert("");
            GlobalData.OpenPort();
            // The handler is attached only after OpenPort, to the port object that GlobalData
            // holds.
            port = GlobalData.comPort;
            port.DataReceived += port_DataReceived;
        }


        void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!port.IsOpen) return;

            int count = port.BytesToRead;

            byte[] bytes = new byte[count];

            port.Read(bytes, 0, count);

            string bytesString = Util.ByteArrayToHexString(bytes).Trim();
            GlobalData.DisplayData(bytesString);

            GlobalData.DisplayDataReading(Util.HexString2Ascii(bytesString));

            // Each chunk is acknowledged as it arrives, before it is known whether the frame is
            // complete.
            SendACK();
            msg = msg.Trim() + " " + bytesString.Trim();
            msg = msg.Trim();

            // A chunk that does not begin a frame is discarded together with everything collected
            // so far, e.g. msg "31 32" becomes empty.
            if (!msg.StartsWith("02")) msg = "";

            // The test looks at the last token of the accumulated text, so a frame spread over
            // several events is parsed only when a chunk ends in 03.
            if (msg.StartsWith("02") && msg.EndsWith("03")) {  Insert(msg);}
            
        }

        public void Insert(string Data)
        {
            msg = "";
            Mac_Observation Mac = new Mac_Observation();

            StringBuilder s = new StringBuilder();
            s.Append("02 31 39 2F 20 35 2F 32 32 20 39 3A 34 32 20 20 20 20 20 20 20 20 35 34 30 38 38 5A 00 7F 7F 00 7F 7F 00 7F 7F 00 00 20 00 5D 01 6D 00 06 01 27 03 5A 01 10 01 3D 00 4C 01 26 00 22 02 20 00 1B ");
            s.Append("00 03 00 3F 00 16 01 6D 00 67 00 4E 00 7F 02 0A 05 1A 20 20 39 2E 33 20 34 2E 39 33 20 31 33 2E 34 20 34 32 2E 33 20 38 35 2E 38 20 32 37 2E 32 20 33 31 2E 37 20 20 32 30 34 20 32 39 2E 34 20 ");
            s.Append("20 33 2E 34 20 36 37 2E 32 20 20 32 2E 37 20 20 30 2E 33 20 20 36 2E 33 20 31 35 2E 30 20 34 39 2E 33 20 31 30 2E 33 20 20 37 2E 38 20 31 32 2E 37 20 35 32 2E 32 31 34 33 2E 34 20 20 20 20 2D ");
            s.Append("20 20 20 20 20 20 20 20 20 20 20 20 2D 2D 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 00 00 00 00 00 00 00 00 00 00 00 00 00 00 ");
            s.Append("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 ");
            s.Append("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 ");
            s.Append("00 31 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 20 20 20 20 20 20 20 20 01 20 43 31 30 20 00 00 00 00 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 ");
            s.Append("20 20 00 00 55 00 00 7D 03 ");

            try
            {
                // Every 02 and 03 token is removed from the hex text before it is converted to
                // characters.
                Data = Data.Replace("02", "").Replace("03", "").Trim();
                Data = Util.HexString2Ascii(Data);

                String[] testLine = Data.Split(' ');

                string sParam = "";
                string sReading = "";
                int count = 1;

                if (LabNo != "")
                {
                    // Fields from 8 on are examined: the sample number, then the readings.
                    for (int i = 8; i < testLine.Length; i++)
                    {
                        // A field containing Z holds the sample number: non-word characters and
                        // the Z are removed, so "1234Z" gives "1234".
                        if (testLine[i].Contains("Z") & testLine[i] != "")
                        {//ID 
                            string sRemoveSplChar = System.Text.RegularExpressions.Regex.Replace(testLine[i], @"[^\w\d]", "");
                            if (!String.IsNullOrEmpty(sRemoveSplChar))
                            {
                                LabNo = sRemoveSplChar.Replace("Z", "").Trim();
                                Mac.LabNo = LabNo;
                            }
                        }
                        // Non-empty fields shorter than five characters are readings. count
                        // numbers them from 1, so the third gives the parameter Machine_3, e.g.
                        // KX_3 for machine KX.
                        if (testLine[i] != "" & testLine[i].Length < 5 && LabNo != "")
                        {
                            sParam = Util.GetString(Machine + "_" + count);
                            sReading = testLine[i].Trim().Split(' ')[0];

                            Mac.Param = sParam;
                            Mac.Machine = Machine;
                            Mac.Reading = sReading;
                            Mac.Suffix = "";

                            if (Mac.Reading != "")
                            {
                                Mac.AddRecord();
                            }
                            // count advances even when the trimmed reading is empty, so later
                            // readings keep their positions.
                            count++;
                        }
                    }
                    if (Mac.dtRecord.Rows.Count > 0)
                    {
                        // The collected rows are inserted in one call and the table is then
                        // cleared.
                        Mac.Insert();
                        Mac.dtRecord.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged by message only; the frame is lost because msg was
                // already cleared.
                DataLog dlLog = new DataLog();
                dlLog.GeneralLog(ex.Message);
            }

        }


        private void SendACK()
        {
            byte[] bytes = Util.HexStringToByteArray("06");
            port.Write(bytes, 0, bytes.Length);

        }


    }
}
