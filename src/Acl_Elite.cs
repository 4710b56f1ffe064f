/*
 * Reads bytes from the shared serial port, shows them as hex and as text, and answers every chunk
 * with one byte. Chunks are joined as space-separated hex in msg until a frame that starts with 05
 * and ends with 0D 0A 04 is complete. That frame is converted to text, and three fixed-position
 * readings from its first line are stored through one shared Mac_Observation. load must run first,
 * since it opens the port and attaches the handler.
 */
using System;
using System.Windows.Forms;
using System.IO.Ports;

public class Acl_Elite
    {
        /// <summary>
        /// load replaces this with the shared GlobalData.comPort, and this initial instance is
        /// never opened.
        /// </summary>
        SerialPort port = new SerialPort();
        /// <summary>
        /// Holds the hex frame across DataReceived events. It is cleared when a frame is processed
        /// or when it does not begin with 05.
        /// </summary>
        string msg = "";
        string Machine = "";
        Mac_Observation objMac = new Mac_Observation();
        public void load()
        {
         
            // This setting is used both as objMac.Machine and as the prefix of each parameter
            // name.
            Machine = Util.getApp("Machine");
           

            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }

        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!port.IsOpen)
                return;

            int iBytesToRead = port.BytesToRead;
            byte[] SerialInDatab = new byte[iBytesToRead];
            port.Read(SerialInDatab, 0, iBytesToRead);
            string SerialInData = Util.ByteArrayToHexString(SerialInDatab).Trim();
            GlobalData.DisplayData(SerialInData);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(SerialInData));
            // The reply goes out for each chunk, before the frame check and whether or not the
            // frame is complete.
            SendACK();
            // For example, msg "05 02 31" plus the chunk "48 7C" gives "05 02 31 48 7C". On an
            // empty buffer the Trim below removes the leading space.
            msg = msg.Trim() + " " + SerialInData.Trim();
            msg = msg.Trim();
            // When no frame is in progress, a chunk that does not start with 05 is dropped here.
            if (!msg.StartsWith("05"))           
                msg = "";
            
            if (msg.StartsWith("05") && msg.EndsWith("0D 0A 04"))
            {
                Insert(msg);           
            }            
        }

        public void Insert(string Data)
        {
            // The buffer is reset first so the next chunk starts a new frame, while Data still
            // holds this frame.
            msg = "";
            string sample = "05" + "02 31 48 7C 5C 5E 26 7C" + "7C 7C 41 43 4C 39 30 30" +
                   "30 7C 7C 7C 7C 7C 7C 7C" + "50 7C 31 7C 32 30 31 36" +
                   "30 37 31 39 31 36 35 30" + "31 39 0D 03 39 46 0D 0A" +
                   "02 32 50 7C 31 7C 7C 7C" + "7C 7C 7C 7C 55 7C 7C 7C" +
                   "7C 7C 7C 7C 7C 7C 7C 7C" + "7C 7C 7C 7C 7C 7C 7C 7C" +
                   "7C 7C 7C 7C 7C 7C 7C 0D" + "03 39 30 0D 0A 02 33 4F" +
                   "7C 31 7C 33 34 30 31 36" + "33 31 7C 7C 5E 5E 5E 30" +
                   "30 31 33 7C 7C 7C 7C 7C" + "7C 7C 7C 7C 7C 7C 5E 7C" +
                   "7C 7C 7C 7C 7C 7C 7C 7C" + "7C 7C 46 7C 7C 7C 7C 7C" +
                   "7C 0D 03 32 37 0D 0A 02" + "34 52 7C 31 7C 5E 5E 5E" +
                   "30 30 31 33 7C 31 37 2E" + "35 30 30 7C 73 7C 7C 7C" +
                   "7C 46 7C 7C 7C 7C 32 30" + "31 36 30 37 31 38 31 36" +
                   "32 32 34 34 7C 0D 03 41" + "31 0D 0A 02 35 52 7C 32" +
                   "7C 5E 5E 5E 30 30 31 33" + "7C 31 2E 34 35 37 7C 52" +
                   "7C 7C 7C 7C 46 7C 7C 7C" + "7C 32 30 31 36 30 37 31" +
                   "38 31 36 32 32 34 34 7C" + "0D 03 35 36 0D 0A 02 36" +
                   "52 7C 33 7C 5E 5E 5E 30" + "30 31 33 7C 31 2E 34 39" +
                   "30 7C 49 4E 52 7C 7C 7C" + "7C 46 7C 7C 7C 7C 32 30" +
                   "31 36 30 37 31 38 31 36" + "32 32 34 34 7C 0D 03 45" +
                   "43 0D 0A 02 37 52 7C 34" + "7C 5E 5E 5E 30 30 31 33" +
                   "7C 7C 25 7C 7C 7C 7C 46" + "7C 7C 7C 7C 32 30 31 36" +
                   "30 37 31 38 31 36 32 32" + "34 34 7C 0D 03 32 45 0D" +
                   "0A" +
                   "02 30 43 7C 31 7C 49 7C" + "33 30 31 5E 52 65 73 75" +
                   "6C 74 20 6F 75 74 20 6F" + "66 20 54 65 73 74 20 52" +
                   "61 6E 67 65 7C 49 0D 03" + "45 31 0D 0A" +
                   "02 31 4C 7C 31 7C 4E 0D" + "03 30 34 0D 0A 04";

            Data = Util.HexString2Ascii(Data);

            string[] value = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            // Offsets count characters of the first CRLF-separated line. That line needs at least
            // 68 characters (43 plus 25 for the last reading), or Substring throws outside the try
            // below.
            string Labno = value[0].Substring(23, 8).Trim();
            string Msgtoprocess = value[0].Substring(43);
            objMac.Machine = Machine;
            objMac.LabNo = Labno;
            objMac.Param = Machine + "_Na";
            // Readings come from Msgtoprocess at characters 2..6, 12..15 and 20..24. The same
            // objMac fields are overwritten before each AddRecord.
            objMac.Reading = Msgtoprocess.Substring(2, 5);
            objMac.AddRecord();

            objMac.Machine = Machine;
            objMac.LabNo = Labno;
            objMac.Param = Machine + "_K";
            objMac.Reading = Msgtoprocess.Substring(12, 4);            
            objMac.AddRecord();

            objMac.Machine = Machine;
            objMac.LabNo = Labno;
            objMac.Param = Machine + "_Cl";
            objMac.Reading = Msgtoprocess.Substring(20, 5);
            objMac.AddRecord();


            try
            {                
                // objMac.Insert runs only when dtRecord holds at least one row.
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                }
            }
            catch (Exception e)
            {
                if (objMac.dtRecord.Rows.Count > 0)
                    objMac.Insert();
                DataLog objLog = new DataLog();
                objLog.GeneralLog(e.Message);
            }
 

        }
        private void SendACK()
        {
            // Sends a single byte, 06, on each call.
            byte[] outData = Util.HexStringToByteArray("06");
            port.Write(outData, 0, outData.Length);
        }


    }
