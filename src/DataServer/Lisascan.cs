/*
 * Reads fixed-width text lines from the shared serial port, with DTR enabled, and turns each
 * 49-character line into one reading. Incoming hex is appended to msg, decoded, and split on line
 * feeds. Full lines go to Insert. A shorter trailing line is re-encoded as hex and kept in msg for
 * the next event. Insert does not write to the database; it opens a win_Map_Barcode window on the
 * UI thread with a copy of the record table.
 */
using MySql.Data.MySqlClient;
using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace DataServer
{
    public class Lisascan
    {
        SerialPort port = new SerialPort();
        string msg = "";
        string Machine = "";
        Mac_Observation objmac = new Mac_Observation();
        public void load()
        {
            Machine = Util.getApp("Machine");
            GlobalData.DtrEnable = true;
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
            new DataLog() { strPrefix = "Shree" }.GeneralLog("Start");
        }
       
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (port.IsOpen)
            {
                int noOfBytes = port.BytesToRead;
                byte[] buffer = new byte[noOfBytes];
                port.Read(buffer, 0, noOfBytes);
                string raw_msg = Util.ByteArrayToHexString(buffer).Trim();
                GlobalData.DisplayData(raw_msg);

                GlobalData.DisplayDataReading(Util.HexString2Ascii(raw_msg));
                msg = msg.Trim() + " " + raw_msg.Trim(); msg = msg.Trim();              
                string[] arr = Util.HexString2Ascii(msg).Split('\n');
                string s = Util.HexString2Ascii(msg);
                // A line of exactly 49 characters, after removing CR, counts as a complete record.
                // A shorter line is remembered in s as the possible start of the next record, and
                // a longer line is ignored. Each complete line clears s, so only a short line that
                // comes after the last complete one survives.
                for (int i = 0; i < arr.Length; i++)
                {
                     string s1 = arr[i].Replace("\r","");
                     if ( s1.Length == 49 )
                     {
                         Insert(s1);
                         s = "";
                     }
                     else if (s1.Length < 49) s = s1;
                }
                // The leftover is turned back into hex so the next chunk can be appended to it in
                // the same form.
                msg = Util.ConvertToHex(s);
            }
        }

        public void Insert(string Data)
        {
            new DataLog() { strPrefix = "lisascan" }.GeneralLog(Data.ToString());
            try
            {
                Mac_Observation objmac = new Mac_Observation();
                objmac.Machine = Machine;
                // Fields are cut by fixed position. The parameter is the first word from column
                // 20, and the lab number is the first word from column 13 with '=' and '.'
                // removed.
                objmac.Param = Machine + "_" + (Data.Substring(20)).Split(' ')[0].Trim();
                objmac.LabNo = (Data.Substring(13)).Split(' ')[0].Replace("=","").Replace(".","").Trim();
                // The reading is the 8 characters from column 32 with unit text and minus signs
                // stripped. For example, " 12.5IU " becomes "12.5".
                objmac.Reading = (Data.Substring(32,8)).Replace("-", "").Replace("IU/ml", "").Replace("IU", "").Replace("I", "").Replace("U","").Replace("/ml","").Trim();
                objmac.AddRecord();
                if (objmac.dtRecord.Rows.Count > 0)
                {
                    // The window is created through Invoke on the ASCII text control, so it runs
                    // on that control's thread rather than the serial event thread. The table is
                    // copied so the window holds its own rows.
                    GlobalData.txtAsciiData.Invoke(new EventHandler(delegate
                    {
                       

                        new win_Map_Barcode() { dtRecord = objmac.dtRecord.Copy() }.Show();
                    }));
                }
            }
            catch (Exception ex)
            {
                // Any failure while parsing or showing the window is logged and also written to
                // the reading display.
                new DataLog() { strPrefix = "EXceptionInsert" }.GeneralLog(ex.ToString());
                GlobalData.DisplayDataReading(ex.ToString());
            }
        }

       
        private void SendACK()
        {
            byte[] byte1 = Util.HexStringToByteArray("06");
            port.Write(byte1, 0, byte1.Length);
        }
    }
}
