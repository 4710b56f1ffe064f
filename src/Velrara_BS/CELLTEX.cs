using System;
using System.Text;
using System.IO.Ports;
namespace Velrara_BS
{
    public class CELLTEX
    {
        SerialPort port = new SerialPort();
        /// <summary>
        /// Space-separated hex text of the frame gathered so far; it is the only state kept between
        /// events, and Insert resets it.
        /// </summary>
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
if(!port.IsOpen)
                return;
            int byteCount = port.BytesToRead;
            byte[] buffer = new byte[byteCount];
            port.Read(buffer, 0, byteCount);

            string strData = Util.ByteArrayToHexString(buffer).Trim();
            GlobalData.DisplayData(strData);

            GlobalData.DisplayDataReading(Util.HexString2Ascii(strData));
            // The byte 06 is written back for every chunk, before and regardless of whether the
            // chunk completes a frame.
            SendACK();
            msg = msg.Trim() + " " + strData.Trim();
            msg = msg.Trim();
            // Buffered text that does not open with "02" is dropped, so stray bytes ahead of a
            // frame start are discarded.
            if (!msg.StartsWith("02"))
                msg = "";
            if (msg.StartsWith("02") && msg.EndsWith("03"))
            {

                Insert(msg);


            }


        }
        public void Insert(string Data)
        {

            msg = "";
            try
            {
                



                Data = Data.Replace("02", "").Replace("03", "").Trim();
                Data = Util.HexString2Ascii(Data);
                
                // Lines are split on carriage return only; a frame with fewer than 47 lines makes
                // the indexing below throw, and the catch logs just the message.
                string[] dataSplit = Data.Split('\r');

                string pid = dataSplit[17].Trim();
                string param = "";
                string reading = "";
                Mac_Observation mac = new Mac_Observation();
                if (pid != "")
                {

                    
                    for (int i = 18; i < 47; i++)
                    {
                        // The parameter name for each line comes from Util.GetString of
                        // "<Machine>_<line index>", for example "<Machine>_18" for the first
                        // reading, and only the first space-separated token of the line is kept as
                        // the value.
                        param = Util.GetString(Machine + "_" + (i));
                        reading = dataSplit[i].Trim().Split(' ')[0];

                        mac.LabNo = pid;
                        mac.Param = param;
                        mac.Machine = Machine;
                        mac.Reading = reading;
                        mac.Suffix = "";
                        if (mac.Reading != "")
                            mac.AddRecord();
                        

                    }

                    if (mac.dtRecord.Rows.Count > 0)
                        mac.Insert();

                  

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
