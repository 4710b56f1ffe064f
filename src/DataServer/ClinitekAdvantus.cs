/*
 * Reads transmissions from the shared serial port and stores their results. The hex text of each
 * chunk builds up in msg until it starts with "05" and ends with "04". Insert then removes the
 * framing hex pairs, splits the text into lines, reads the lab number from the first line and
 * name/reading pairs from later lines, and writes the rows through Mac_Observation.Insert.
 */
using System;
using System.IO.Ports;

namespace DataServer
{
    /// <summary>
    /// Collects a whole ENQ..EOT transmission and parses it. Every chunk is acknowledged.
    /// </summary>
    public class ClinitekAdvantus
    {
        SerialPort port = new SerialPort();

        string msg = "";
        string Machine="";
        string LabNo = "";
        string Param = "";
        string Reading = "";

        Mac_Observation objObservation = new Mac_Observation();
        public void load()
        {
            Machine = Util.getApp("Machine");
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(this.port_DataReceived);
        }
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!port.IsOpen)
                return;

            Int32 bytes = port.BytesToRead;
            Byte[] readBuffer = new Byte[bytes];

            port.Read(readBuffer, 0, bytes);

            string msgData = Util.ByteArrayToHexString(readBuffer);
            msgData = msgData.Trim();

            GlobalData.DisplayData(msgData);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(msgData));
            SendACK();
            msg = msg.Trim() + " " + msgData.Trim();

            msg = msg.Trim();

            // A buffer that does not begin with "05" can never match and is not cleared anywhere
            // in this handler.
            if (msg.StartsWith("05") && msg.EndsWith("04"))
            {

                Insert(msg);
                
                msg = "";
            }
        }
        public void Insert(String Data)
        {
            msg = "";
            try
            {
                // Removes every occurrence of these five hex pairs from anywhere in the text, not
                // only at the ends, before converting it to characters.
                Data = Data.Replace("05", "").Replace("04", "").Replace("02", "").Replace("03", "").Replace("17", "");
                string StrDATA = Util.HexString2Ascii(Data.ToString());

                string[] temp = StrDATA.Split('\r');

                // The lab number is field 16 of the first line.
                string labino = temp[0].Split('|')[16].Trim();



                for (int i = 1; i < temp.Length - 1; i++)
                {
                    if (i == 1)
                    {
                        Param = temp[i].Split('|')[7].Trim();
                        Reading = temp[i].Split('|')[9].Trim();

                        objObservation.LabNo = (labino);
                        objObservation.Machine = (Machine);
                        objObservation.Param = (Machine + "_" + Param);
                        objObservation.Suffix = ("");
                        objObservation.Reading = (Reading);
                    }
                    else
                    {
                        Param = temp[i].Split('|')[3].Trim();
                        Reading = temp[i].Split('|')[5].Trim();

                        objObservation.LabNo = (labino);
                        objObservation.Machine = (Machine);
                        objObservation.Param = (Machine + "_" + Param);
                        objObservation.Reading = (Reading);
                        objObservation.Suffix = ("");
                    }
                    // A row needs both a lab number and a reading. A line that lacks a field
                    // throws, which ends the parse with nothing written.
                    if (labino != "" && Reading != "")
                    {
                        objObservation.AddRecord();
                    }
                    i++;
                }
                if (objObservation.dtRecord.Rows.Count > 0)
                {
                    objObservation.Insert();
                }
            }
            catch (Exception ex)
            {
                DataLog objlog = new DataLog();
                objlog.GeneralLog(ex.Message);
            }
        }
        void SendACK()
        {
            Byte[] Test = Util.HexStringToByteArray("06");
            port.Write(Test, 0, Test.Length);
        }
    }
}
