/*
 * Receives result messages from an instrument on the shared serial port, acknowledges every chunk,
 * and collects the hex text from STX to ETX into one message. load must run first: it opens the
 * port through GlobalData and hooks port_DataReceived. That handler appends each chunk to msg and
 * calls Insert once the buffer starts with 02 and ends with 03. Insert turns the message into text
 * lines, takes the lab number from the line holding "No." and one reading from each later line,
 * then shows the rows in a win_Map_Barcode window on the UI thread.
 */
using System;
using System.IO.Ports;
using System.Data;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace DataServer
{
    public class URI200
    {
        SerialPort port = new SerialPort();
        DataTable dtRef = null;
        string msg = "";
        String Machine = "";
        Mac_Observation objMac = new Mac_Observation();
        public void load()
        {
            Machine = Util.getApp("Machine");            
            GlobalData.DtrEnable = true;
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }
        void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (port.IsOpen)
                {
                    int noOfBytes = port.BytesToRead;
                    byte[] received = new byte[noOfBytes];
                    port.Read(received, 0, noOfBytes);
                    String data = Util.ByteArrayToHexString(received).Trim();
                    GlobalData.DisplayData(data);
                    GlobalData.DisplayDataReading(Util.HexString2Ascii(data));
                    // The ACK goes out for every chunk, whether or not the message is complete,
                    // and before the buffer is checked.
                    SendACK();   
                    msg = msg.Trim() + " " + data.Trim();
                    msg = msg.Trim();                    
                    // Text that arrives before an STX (02) is thrown away, so a message is only
                    // ever built from its start.
                    if (!msg.StartsWith("02")) { msg = ""; }
                    if (msg.StartsWith("02") && msg.EndsWith("03"))
                    {
                        Insert(msg);
                    }
                }
            }
            catch(Exception ex)
            {
            }
        }
        public void Insert(string Data)
        {
            msg = "";
            try
            {                
                objMac.Machine = Machine;
                // Strips the ENQ, EOT and ETX hex tokens before the text is converted to ASCII;
                // the STX token is left in place.
                Data = Data.Replace("05", "").Replace("04", "").Replace("03", "");
                Data = Util.HexString2Ascii(Data.Trim());
                String[] str = Data.Split('\n');
                String[] str1 = Regex.Split(Data, "\r\n");
                String LabNo = "";
                Mac_Observation objObservation = new Mac_Observation();
                // Starts at 1 and stops before the last piece, so the first line and whatever
                // follows the final CR LF are never read.
                for (int i = 1; i < str1.Length - 1; i++)
                {
                    if (str1[i].Length > 3)
                    {
                        // The first character of the line is skipped before the search for "No.";
                        // the lab number found here applies to the reading lines after it.
                        if (str1[i].Substring(1).StartsWith("No."))
                        {
                            LabNo = str1[i].Replace("No.", "").Trim();
                            objMac.LabNo = LabNo;
                        }
                        else if (i > 3)
                        {
                            // Lines at index 4 and above are readings. Param uses characters 1 to
                            // 3 of the same index in the '\n' split, which lines up with str1 when
                            // every line ends in CR LF. Reading takes the first space-separated
                            // word after character 4 and removes unit text, so " 15 mg/dl" gives
                            // "15", and "15mg/dl" also gives "15".
                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + str[i].Substring(1, 3).Trim();
                            objObservation.Suffix = "";
                            objObservation.Reading = str[i].Substring(4).Trim().Split(' ')[0].Replace("mg/dl", "").Replace("umol/L", "").Replace("mmol/L", "").Replace("Ery/uL", "").Replace("g/L", "").Replace("Leu/uL","").Trim();
                            objObservation.AddRecord();
                        }
                    }
                }
                if (objObservation.dtRecord.Rows.Count > 0)
                {
                    // DataReceived runs off the UI thread, so the window is created through Invoke
                    // on a GlobalData control; the form is given a copy of the rows.
                    GlobalData.txtAsciiData.Invoke(new EventHandler(delegate
                    {
                        win_Map_Barcode frm = new win_Map_Barcode();
                        frm.dtRecord = objObservation.dtRecord.Copy();
                        frm.Show();
                    }));
                }
            }
            catch(Exception ex)
            {
            }
        }
        private void SendACK()
        {
            byte[] ack = Util.HexStringToByteArray("06");
            port.Write(ack, 0, ack.Length);
        }
    }
}
