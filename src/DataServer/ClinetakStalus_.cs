/*
 * Buffers the hex text of each chunk from the shared serial port, acknowledges each chunk, and
 * passes a frame that starts with "30", "35" or "00" and ends in "0D" to Insert. Insert reads the
 * lab number, cuts off a fixed-length header, adds a row for each name/reading pair, and writes
 * the rows through Mac_Observation.Insert.
 */
using System;
using System.Linq;
using System.IO.Ports;

namespace DataServer
{
    public class ClinetakStalus_
    {
        SerialPort port = new SerialPort();

        string msg = "";

        string Machine = "";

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

            // A buffer with another start is kept until it ends in "0D" and is then dropped by the
            // last branch.
            if (msg.StartsWith("30") && msg.EndsWith("0D"))
            {
                Insert(msg);
                msg = "";
            }

            else if (msg.StartsWith("35") && msg.EndsWith("0D"))
            {
                Insert(msg);
                msg = "";
            }

            else if (msg.StartsWith("00") && msg.EndsWith("0D"))
            {
                Insert(msg);
                msg = "";
            }

            else if (msg.EndsWith("0D"))
            {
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
                // The lab number is comma field 5, taken before the header is cut off.
                LabNo = StrDATA.Split(',')[5].Trim();

                objObservation.Machine = Machine;
                objObservation.LabNo = LabNo;

                // Drops the first 61 characters so that the name/value pairs start at index 0. A
                // shorter text throws; the exception is caught and logged, and nothing is written.
                StrDATA =StrDATA.Substring(61);

                string[] temp = StrDATA.Split(',');

                if (!LabNo.Contains("NULL") && !(LabNo == ""))
                {
                    // The loop steps by three: the name is at 0, 3, 6 and so on, and the reading
                    // is the next field with "umol/L" removed.
                    for (int i = 0; i < temp.Length - 1; i++)
                    {
                        Param = temp[i].Trim();
                        Reading = temp[i + 1].Replace("umol/L", "").Trim();
                        objObservation.Param = (Machine  + "_" + Param);
                        objObservation.Reading = (Reading);

                        // Only empty names are skipped; there is no length limit here.
                        if (Param != "")
                            objObservation.AddRecord();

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
