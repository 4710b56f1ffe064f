/*
 * Reads a text report from the shared serial port and sends an ACK for every chunk received. It
 * accumulates hex that begins with a 4D byte. Insert runs once the buffer ends in 0D and holds
 * more than 5000 hex characters. Insert splits the decoded text on CR, takes the barcode from an
 * ID line, and reads the name and value from the semicolon-separated lines. All rows are batched
 * in one Mac_Observation and saved together.
 */
using MySql.Data.MySqlClient;
using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace DataServer
{
    public class mythic18
    {
        SerialPort port = new SerialPort();
        string msg = "";
        string Machine = "";

        Mac_Observation objMac = new Mac_Observation();
        public void load()
        {
            Machine = Util.getApp("Machine");
            GlobalData.DisplayData("VALMEMEX  CALLARO \t \t" + System.DateTime.Now.ToString("HH:mm:ss"));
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
            SendACK();
            msg = msg.Trim() + " " + msg1.Trim();
            msg = msg.Trim();

            if (!msg.StartsWith("4D")) msg = "";
            // The handler does not clear msg after Insert; Insert clears it as its first step.
            if (msg.StartsWith("4D") && msg.EndsWith("0D") && msg.Length > 5000)
            {
                Insert(msg);
            }
        }
        public void Insert(string Data)
        {
            // The observation is created outside the try so the catch can still save the rows
            // collected before a failure.
            Mac_Observation objmac = new Mac_Observation();
            try
            {
                msg = "";
                
                // Every 02 and 03 pair in the hex text is removed before conversion.
                Data = Data.Replace("02", "").Replace("03", "").Trim();
                Data = Util.HexString2Ascii(Data);
                string[] arr = Data.Split('\r');
                string barcode = "";
                string reading = "";
                string column = "";
                int i = 5;
                // Only lines 5 to 29 are read; fewer than 30 lines makes indexing throw, and the
                // catch stores the rows read before that.
                for (i = 5; i < 30; i++)
                {
                    if (arr[i].StartsWith("ID"))
                    {
                        // The first three characters are skipped and any remaining "ID;" is
                        // removed to leave the barcode.
                        barcode = (arr[i].Substring(3).Replace("ID;", "")).Trim();
                        objmac.LabNo = barcode;
                    }
                    // Only lines longer than 20 and shorter than 40 characters, after a barcode
                    // has been seen, are read as results. The name is the text before the first
                    // ';' and the value is the second field.
                    if (barcode != "" && arr[i].Length > 20 && arr[i].Length < 40)
                    {
                       
                        column = (arr[i].Split(';'))[0].ToString().Trim();
                        reading = (arr[i].Split(';'))[1].Trim();
                        
                      
                    }
                    // The reading is cleared after each record, so a line that does not match adds
                    // nothing and cannot repeat the previous value.
                    if (reading != "")
                    {
                        objmac.LabNo = barcode;
                        objmac.Machine = Machine;
                        objmac.Param = Machine + "_" + column;
                        objmac.Suffix = "";
                        objmac.Reading = reading;
                        objmac.AddRecord();
                        reading = "";
                    }
                }
                if (objmac.dtRecord.Rows.Count > 0)
                {
                    objmac.Insert();
                    // The table is cleared after saving so the rows are not written twice.
                    objmac.dtRecord.Clear();
                }
            }
            catch (Exception ex)
            {
                if(objmac.dtRecord.Rows.Count>0)objmac.Insert();
                DataLog pp = new DataLog();
                pp.GeneralLog(ex.Message);
            }
        }
        
        private void SendACK()
        {
            byte[] byte1 = Util.HexStringToByteArray("06");
            port.Write(byte1, 0, byte1.Length);
        }
    }
}
