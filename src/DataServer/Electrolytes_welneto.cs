/*
 * Reads a plain-text electrolyte report from the shared serial port and passes its results to a
 * barcode mapping window instead of storing them directly. port_DataReceived ACKs every chunk and
 * keeps appending hex text to msg while msg starts with the pair 32. Once the gathered text ends
 * in LF (0A), msg goes to Insert. Insert splits the decoded text into lines: the third line holds
 * the sample number and the later lines hold one result each.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Text.RegularExpressions;
namespace DataServer
{
    public class Electrolytes_welneto
    {
        SerialPort port = new SerialPort();
        string msg = "";
        string Machine = "";
        Mac_Observation objMac = new Mac_Observation();
        string SampleID = "";
        string Param = "";
        string reading = "";

        public void load()
        {
            Machine = Util.getApp("Machine");
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }

        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!port.IsOpen)
                return;
            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);

            string str = Util.ByteArrayToHexString(buffer).Trim();

            //============ Message ==========
            GlobalData.DisplayData(str);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(str));
            SendACK();
            msg = msg.Trim() + " " + str.Trim();
            msg = msg.Trim();

            // Text not starting with 32 is discarded; Insert is the one that clears msg after a
            // report.
            if (!msg.StartsWith("32")) msg = "";

            if (msg.StartsWith("32") && msg.EndsWith("0A"))
            {
                Insert(msg);
            }
        }

        public void Insert(string Data)
        {
            msg = "";
            try
            {
                Data = Util.HexString2Ascii(Data);
                string[] strTemp = Regex.Split(Data, "\n");
                Data = "";
                // The sample number is found by position, on the third line, with its label
                // removed.
                SampleID = strTemp[2].Replace("Sample number:", "").Trim();

                objMac = new Mac_Observation();
                // Lines from the fourth to the next-to-last are results; the last is skipped
                // because the text after the final LF is empty. "Na= 140 mmol/L" loses its unit;
                // Substring(0,3) gives "Na" once '=' is removed, and Substring(4) gives "140". A
                // line under four characters throws.
                for (int i = 3; i < strTemp.Length - 1; i++)
                {
                    string str = strTemp[i].Replace("mmol/L ", "").Replace("mmol/L", "");
                    Param = str.Substring(0, 3).Replace("=", "").Trim();
                    reading = str.Substring(4).Replace("=", "");

                    objMac.Machine = Machine.Trim();
                    objMac.LabNo = SampleID.Trim();
                    objMac.Param = Machine + "_" + Param.Trim();
                    objMac.Reading = reading.Trim();
                    objMac.AddRecord();
                }
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    // The form is created on the UI thread through txtAsciiData.Invoke and gets a
                    // copy of the table.
                    GlobalData.txtAsciiData.Invoke((EventHandler)delegate
                    {
                        win_Map_Barcode objMach = new win_Map_Barcode();
                        objMach.dtRecord = objMac.dtRecord.Copy();
                        objMach.Show();
                        
                    });
                }

            }
            catch (Exception objEx)
            {
                // On a failure, the results read so far are stored directly, and then the error
                // message is logged.
                if (objMac.dtRecord.Rows.Count > 0)
                    objMac.Insert();
                DataLog dd = new DataLog();
                dd.GeneralLog(objEx.Message);
            }
        }

        private void SendACK()
        {
            byte[] array = Util.HexStringToByteArray("06");
            port.Write(array, 0, array.Length);
        }
    }
}
