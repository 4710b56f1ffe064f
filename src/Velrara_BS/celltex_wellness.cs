/*
 * Reads result frames from the shared serial port the same way CELLTEX does: it acknowledges every
 * chunk and decodes a frame running from "02" to "03" into per-line readings. Before saving, it
 * also strips H and L letters from each value. The handler ignores events while the port is
 * closed, and msg carries the partial frame from one event to the next.
 */
using System;
using System.Text;
using System.IO.Ports;
namespace Velrara_BS
{
    public class celltex_wellness
    {
        SerialPort port = new SerialPort();
        string msg = "";
        string Machine = "";
        
       
        public void load()
        {
            Machine = Util.getApp("Machine");
            
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

        }
        void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (port.IsOpen)
            {
                int byteCount = port.BytesToRead;
                byte[] buffer = new byte[byteCount];
                port.Read(buffer, 0, byteCount);

                string strData = Util.ByteArrayToHexString(buffer).Trim();
                GlobalData.DisplayData(strData);

                GlobalData.DisplayDataReading(Util.HexString2Ascii(strData));
                SendACK();
                msg = msg.Trim() + " " + strData.Trim();
                msg = msg.Trim();
                if (!msg.StartsWith("02"))
                {
                    msg = "";
                }
                if (msg.StartsWith("02") && msg.EndsWith("03"))
                {
                    Insert(msg);
                }
            }
        }
        public void Insert(string Data)
        {
            // Cleared first, so the next frame buffers from empty even if decoding throws.
            msg = "";
            try
            {

                Data = Data.Replace("02", "").Replace("03", "").Trim();
                Data = Util.HexString2Ascii(Data);

                string[] dataSplit = Data.Split('\r');

               string pid = dataSplit[17].Trim();
                Mac_Observation mac = new Mac_Observation();
                if (pid != "")
                {


                    for (int i = 18; i < 47; i++)
                    {
                        string param = Util.GetString(Machine + "_" + (i));
                        // The first space-separated token is taken, and any "L" or "H" is turned
                        // into a space and trimmed away, so "5.2H" becomes "5.2".
                        string reading = dataSplit[i].Trim().Split(' ')[0].Replace("L"," ").Replace("H", " ").Trim();
                        mac.LabNo = pid;
                        mac.Param = param;
                        mac.Machine = Machine;
                        mac.Reading = reading;
                        mac.Suffix = "";
                        // Lines with no value add no row, and Insert below runs only if at least
                        // one row was added.
                        if (mac.Reading != "")
                        {
                            mac.AddRecord();
                        }
                  }

                    if (mac.dtRecord.Rows.Count > 0)
                    {
                        mac.Insert();
                    }

                }



            }
            catch (Exception ex)
            {
                DataLog dLog = new DataLog();
                dLog.GeneralLog(ex.Message);
            }
        }
        private void SendACK()
        {
            byte[] buffer = Util.HexStringToByteArray("06");
            port.Write(buffer, 0, buffer.Length);
        }
    }
}
