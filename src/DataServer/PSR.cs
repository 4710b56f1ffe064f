/*
 * Reads serial output from an analyzer as hex text and joins the chunks in msg until a buffer
 * starts with 1B and ends with a fixed closing byte pattern. load reads the machine name, opens
 * the shared port through GlobalData and attaches port_DataReceived. That handler passes each
 * complete buffer to Insert. Insert converts the hex to text, cuts it at '!', and reads a lab
 * number and parameter readings from the pieces. If any rows were built, it opens a
 * win_Map_Barcode window on the UI thread with a copy of them. Errors inside Insert are written to
 * the general log and not rethrown.
 */
using MySql.Data.MySqlClient;
using System;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace DataServer
{
    public class PSR
    {

        #region Variables
        /// <summary>
        /// load replaces this instance with GlobalData.comPort, and the data handler is attached
        /// only to that port.
        /// </summary>
        private SerialPort port = new SerialPort();

        //Common Variables

        private string msg = "";
        /// <summary>
        /// Filled from the "Machine" setting in load; every stored parameter name is built as
        /// Machine + "_" + name, and the value is also stored on each observation.
        /// </summary>
        private string Machine = "";

        /// <summary>
        /// Insert declares locals with these same names, so these fields are never read or written
        /// by it.
        /// </summary>
        private string LabNo = "";
        private string Param = "";
        private string Reading = "";

        //Monitor Testing

        Mac_Observation objObs = new Mac_Observation();
        DataLog dlMsgLog = new DataLog();



        #endregion

        #region Genralized Functions
        /// <summary>
        /// Call this once before data is expected. Each call adds another port_DataReceived
        /// subscription, and a second call would make every chunk be handled twice.
        /// </summary>
        public void load()
        {
            Machine = Util.getApp("Machine");
            Insert("");
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }
        /// <summary>
        /// SerialPort raises this on a worker thread whenever bytes arrive. Only the bytes
        /// available at that moment are read, so one frame usually arrives over several calls and
        /// must be joined in msg.
        /// </summary>
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!port.IsOpen) return;

            int bytesToRead = port.BytesToRead;
            Byte[] myByte = new Byte[bytesToRead];
            port.Read(myByte, 0, bytesToRead);
            // Only the new chunk, not the joined buffer, is sent to the two display panes, once as
            // hex and once converted to text.
            string str = Util.ByteArrayToHexString(myByte).Trim();
            GlobalData.DisplayData(str);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(str));
            // Chunks are joined with a single space so the buffer stays one space-separated hex
            // string whatever the chunk boundaries are. The trim keeps leading and trailing spaces
            // out, which the EndsWith checks below depend on.
            msg = msg.Trim() + " " + str.Trim();
            msg = msg.Trim();
            // A buffer that starts with 1B and ends with the closing pattern is a whole frame:
            // Insert parses it and the buffer starts over empty.
            if (msg.StartsWith("1B") && msg.EndsWith("09 09 09 09 0A"))
            {
                Insert(msg);
                msg = "";
            }
            if (msg.StartsWith("1B") && msg.EndsWith("09 09 0A ") && msg.Length < 237)
            {
                Insert(msg);
                msg = "";
            }

            if (msg.StartsWith("1B") && msg.EndsWith("09 09 0A ") && msg.Length > 237)
            {
                Insert(msg);
                msg = "";
            }

        }

        /// <summary>
        /// Data is a whole hex frame; msg is cleared first, and everything after that works only on
        /// the argument.
        /// </summary>
        public void Insert(string Data)
        {
            msg = "";
            StringBuilder sb1 = new StringBuilder();
            sb1.Append("1B ");
            sb1.Append("21 00 ");
            sb1.Append("50 61 74 69 65 ");
            sb1.Append("6E ");
            sb1.Append("74 ");
            sb1.Append("20 49 44 3A ");
            sb1.Append("30 30 30 30 32 35 0A ");
            sb1.Append("1B 21 00 4E 61 20 3D ");
            sb1.Append("20 ");
            sb1.Append("31 33 35 2E 38 34 1B 21 00 20 20 6D 6D 6F 6C 2F ");
            sb1.Append("4C 0A ");
            sb1.Append("1B 21 00 ");
            sb1.Append("4B 20 20 ");
            sb1.Append("3D 20 ");
            sb1.Append("34 2E 39 36 00 34 1B 21 00 ");
            sb1.Append("20 20 6D 6D ");
            sb1.Append("6F 6C 2F 4C ");
            sb1.Append("0A 1B 21 00 ");
            sb1.Append("69 43 ");
            sb1.Append("61 3D 20 ");
            sb1.Append("33 2E 38 39 00 34 1B 21 ");
            sb1.Append("00 20 20 6D 6D ");
            sb1.Append("6F 6C 2F 4C ");
            sb1.Append("0A 1B 21 00 43 6C 20 3D 20 ");
            sb1.Append("30 2E 30 30 00 34 1B 21 00 20 20 ");
            sb1.Append("6D 6D 6F 6C 2F 4C 0A ");
            sb1.Append("1B 21 00 4C 69 20 3D ");
            sb1.Append("20 ");
            sb1.Append("30 2E 30 30 00 34 1B 21 00 20 20 6D 6D 6F 6C 2F 4C 0A 1B 21 00 70 48 20 ");
            sb1.Append("3D 20 30 2E 30 30 00 34 0A 1B 21 00 44 61 ");
            sb1.Append("74 65 3A 20 1B 21 00 4A 61 6E 2D 30 35 2D ");
            sb1.Append("31 37 20 20 20 31 33 3A 35 32 ");
            sb1.Append("3A 31 36 0A 1B ");
            sb1.Append("21 00 20 5F 20 5F 20 ");
            sb1.Append("5F 20 5F 20 5F 20 5F ");
            sb1.Append("20 5F 20 5F 20 5F 20 5F 20 5F 20 5F 20 5F 20 5F 20 ");
            sb1.Append("0A 1B 21 00 20 0A 1B 21 00 20 0A 1B ");
            sb1.Append("21 00 09 09 09 09 09 09 0A ");
            try
            {
                // These byte values are cut from the hex text before conversion, so those
                // characters never reach the '!' split below.
                Data = Data.Replace("1B", "").Replace("06","").Replace("0A","").Replace("09","");
                Data = Util.HexString2Ascii(Data.Trim());
                Data = Data.Replace("\04", ""); // removes the null and "4" the device adds after values
                Mac_Observation objObs1 = new Mac_Observation();
                string LabNo = "";
                string Param = "";
                string Reading = "";
                // The loop reads pieces 0 to 7. A frame that splits into fewer than eight pieces
                // makes Split[i] throw, and the catch only logs the message, so nothing is shown.
                string[] Split = Data.Split('!');
                for (int i=0;i<=7;i++)
                {
                    // Each reading copies the current LabNo, so the piece with the "PATIENT ID:"
                    // label must come before the reading pieces for them to carry it.
                    if (Split[i].Contains("PATIENT ID:"))
                    {
                        LabNo = Split[i].Replace(" PATIENT ID:", "").Replace("\x00PATIENT ID:", "").Trim();
                    }
                    // Words are split on single spaces: word 0 is the name and word 2 the value.
                    // For example, "Na = 1.5" splits into "Na", "=", "1.5".
                    if(Split[i].Contains("Na"))
                    {
                        Param = Split[i].Split(' ')[0].Replace("\x00", "").Trim();
                        Reading = Split[i].Split(' ')[2].Replace("!\x00PATIENT ID:", "").Trim();
                        objObs1.LabNo = LabNo;
                        objObs1.Param = Machine + "_" + Param;
                        objObs1.Machine = Machine;
                        objObs1.Reading = Reading;
                    }
                    // This matches any piece with an uppercase K. The value is word 3 because a
                    // name followed by two spaces, as in "K  = 4.5", splits into "K", "", "=",
                    // "4.5".
                    if (Split[i].Contains("K"))
                    {
                        Param = Split[i].Split(' ')[0].Replace("\x00", "").Trim();
                        Reading = Split[i].Split(' ')[3].Replace("\06", "").Trim();
                        objObs1.LabNo = LabNo;
                        objObs1.Param = Machine + "_" + Param;
                        objObs1.Machine = Machine;
                        objObs1.Reading = Reading;
                    }
                    // The name and "=" form one word here, so "i" and "=" are stripped from word 0
                    // ("iCa=" becomes "Ca") and the value is word 1.
                    if (Split[i].Contains("Ca"))
                    {
                        Param = Split[i].Split(' ')[0].Replace("i", "").Replace("\x00", "").Replace("=","").Trim();
                        Reading = Split[i].Split(' ')[1].Replace("\06", "").Trim();
                        objObs1.LabNo = LabNo;
                        objObs1.Param = Machine + "_" + Param;
                        objObs1.Machine = Machine;
                        objObs1.Reading = Reading;
                    }

                    // A row is added only when this piece set a parameter and its value is not
                    // "----". Clearing Param afterwards stops the same values from being added
                    // again by a following piece that matches nothing.
                    if(objObs1.Param != "")
                    {
                        if (objObs1.Reading != "----")
                        {
                            objObs1.AddRecord();
                            objObs1.Param = "";
                        }
                    }
                } 
                // The window must be created on the UI thread, so the work goes through Invoke on
                // the shared text box. DataTable.Copy gives the window its own rows, which later
                // use of objObs1 does not change.
                if (objObs1.dtRecord.Rows.Count > 0)
                {
                    GlobalData.txtAsciiData.Invoke(new EventHandler(delegate
                    {
                     
                        DataServer.win_Map_Barcode mapBarcode = new DataServer.win_Map_Barcode();
        
                        mapBarcode.dtRecord = objObs1.dtRecord.Copy();
                        mapBarcode.Show();
                    }));
                }

            }catch(Exception ex)
            {
                DataLog dl = new DataLog();
                dl.GeneralLog(ex.Message);
            }
            

        } 

        private void SendACK()
        {
            byte[] ack = Util.HexStringToByteArray("06");
            port.Write(ack, 0, ack.Length);
        }
        #endregion

        #region Main Function

        #endregion



    }
}
