/*
 * Buffers the hex text of each chunk from the shared serial port and acknowledges each chunk. A
 * frame that starts with "34" or "35" and ends in "2C 0D" is logged and passed to Insert. Insert
 * takes the lab number from comma field 4 and adds one row for each name/reading pair, three
 * fields apart from field 9 onward, then writes the rows through Mac_Observation.Insert.
 */
using System;
using System.Linq;
using System.IO.Ports;

namespace DataServer
{
    public class ClinetakStalus20
    {
        SerialPort port = new SerialPort();

        string msg = "";
       
        string Machine = "";
        string StartValue = "";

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


            DataLog objDataLog = new DataLog();
            objDataLog.strPrefix = "insertdata";


            // The buffer is not checked for its start on every chunk; text keeps growing until one
            // of the endings below is reached.
            if (msg.StartsWith("34") && msg.EndsWith("2C 0D"))
            {
                objDataLog.GeneralLog("start 34 :=> " + msg);
                Insert(msg);
                msg = "";
            }
            else if(msg.StartsWith("35") && msg.EndsWith("2C 0D"))
            {
                objDataLog.GeneralLog("StartValue35 :=> " + msg);
                Insert(msg);
                msg = "";

            }
            else if (!msg.StartsWith("34") && !msg.StartsWith("35") && msg.EndsWith("0D"))
            {
                // Only a buffer that ends in "0D" and starts with neither "34" nor "35" is
                // dropped. A "34" or "35" buffer that ends in "0D" without a preceding "2C" is
                // kept and grows further.
                msg = "";
            }
            
        }
        public void Insert(String Data)
        {
            msg = "";
            try
            {
                Data = Data.Trim();

                string StrDATA = Util.HexString2Ascii(Data.ToString());
                // A frame with fewer than five fields throws; the catch logs the exception and
                // nothing is written.
                LabNo = StrDATA.Split(',')[4].Trim();


                objObservation.Machine = Machine;
                objObservation.LabNo = LabNo;

                string[] temp = StrDATA.Split(',');

                if (!LabNo.Contains("NULL") && !(LabNo == ""))
                {
                    // The loop steps by three through i++ plus i = i + 2, reading name and value
                    // at 9/10, 12/13 and so on.
                    for (int i = 9; i < temp.Length - 1; i++)
                    {
                        Param = temp[i].Trim();
                        Reading = temp[i + 1].Replace("E.U./dL", "").Trim();

                        objObservation.Param = (Machine + "_" + Param);
                        objObservation.Reading = (Reading.Replace("mg/dL", "").Replace("E.U./dL", "").Trim());
                        // Empty names and names of 25 or more characters are skipped.
                        if (Param != "" && Param.Length < 25)
                        {
                            objObservation.AddRecord();
                        }

                        i = i + 2;
                    }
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

        /// <summary>
        /// Writes hex "06" as one byte for every received chunk.
        /// </summary>
        void SendACK()
        {
            Byte[] Test = Util.HexStringToByteArray("06");
            port.Write(Test, 0, Test.Length);
        }
    }
}
