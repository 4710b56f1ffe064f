/*
 * Listens on the shared serial port, sends an ACK for every chunk received, and collects a frame
 * from an opening 05 byte until the buffer ends in 04. The frame is decoded into text lines. An
 * order line supplies the barcode. Each result line after it becomes a reading whose name is the
 * caret part of the third field. A '<' or '>' flag from the seventh field is put in front of the
 * reading. The readings are batched in one Mac_Observation and saved once per frame.
 */
using MySql.Data.MySqlClient;
using System;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;

namespace DataServer
{
    public class liaison_torbenia
    {
        SerialPort port = new SerialPort();
        string msg = "";
        string Machine = "";
        string LabNo = "";
        string Param = "";
        string Reading = "";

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
            if(port.IsOpen)
            {
                int noOfBytes = port.BytesToRead;
                byte[] buffer = new byte[noOfBytes];
                port.Read(buffer, 0, noOfBytes);
                string msg1 = Util.ByteArrayToHexString(buffer).Trim();
                GlobalData.DisplayData(msg1);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(msg1));
            
                SendACK();
                msg = msg.Trim() + " " + msg1.Trim();
                msg = msg.Trim();

                // A buffer that does not begin with 05 is discarded, so only a frame opened by an
                // enquiry accumulates.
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
        }
        
        public void Insert(string Data)
        {
            try
            {
                msg = "";
                // The framing bytes are removed from the hex text before it is converted to
                // characters.
                Data = Data.Replace("05", "").Replace("04", "").Trim();
                Data = Util.HexString2Ascii(Data);
                string[] arr = Data.Split('\n');
                string barcode = "";
                string reading = "";
                string column = "";
                Mac_Observation objmac = new Mac_Observation();
                int i = 0;
                for (i = 0; i < arr.Length; i++)
                {
                    // The record type is matched at the end of the first pipe field, so a leading
                    // frame digit such as "1O" still counts as an order line.
                    if (arr[i].Split('|')[0].EndsWith("O"))
                    {
                        barcode = arr[i].Split('|')[2].Trim();
                    }
                    else if (arr[i].Contains("R|"))
                    {
                        column = arr[i].Split('|')[2].Split('^')[3].Trim();
                        // Result lines need at least seven pipe fields. A shorter one throws, and
                        // the whole frame goes to the catch without being saved.
                        string flag = arr[i].Split('|')[6].Trim();
                        reading = arr[i].Split('|')[3].Trim();

                        // A '<' or '>' flag is put in front of the value. For example, flag "<"
                        // and reading "0.5" give "<0.5".
                        if (flag.Contains("<") | flag.Contains(">"))
                        { reading = flag + reading; }

                        objmac.LabNo = barcode;
                        objmac.Machine = Machine;
                        objmac.Param = Machine + "_" + column;
                        objmac.Suffix = "";
                        objmac.Reading = reading.Trim();
                        
                        // A reading is stored only when a barcode has been seen and the value is
                        // not empty.
                        if (barcode != "")
                        {
                            if (objmac.Reading != "")
                            {
                                objmac.AddRecord();
                            }
                        }
                    }
                }
                // All rows of the frame go to the database in a single Insert call.
                if (objmac.dtRecord.Rows.Count > 0)
                {
                    objmac.Insert();
                }
            }
            catch (Exception ex)
            {
                DataLog pp = new DataLog() { strPrefix = "Innsertsection" };
                pp.GeneralLog(ex.ToString());
            }
        }
        private void SendACK()
        {
            byte[] byte1 = Util.HexStringToByteArray("06");
            port.Write(byte1, 0, byte1.Length);
        }
    }
}
