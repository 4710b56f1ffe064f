/*
 * Collects a whole transmission from the shared serial port in two stages, like a two-buffer
 * reader. Recognised pieces of chunk hex text move from msg into MsgData, and a transmission that
 * starts with "05" or "04" and ends with "04" goes to Insert. Insert takes the lab number from P
 * records and writes one row for each R record through Mac_Observation.Insert, keeping the
 * readings as sent apart from the removal of unit text.
 */
using System;
using System.Linq;
using System.IO.Ports;
using DataServer;

namespace DataServer
{
    public class ClinitekAdvantusonemg
    {
        SerialPort port = new SerialPort();

        string msg = "";
        string Machine = "";
        public string LabNo = "";
        string Param = "";
        string Reading = "";
        string MsgData = "";

        Mac_Observation objObservation = new Mac_Observation();
         public void load()
        {
            Machine = Util.getApp("Machine");
            GlobalData.DtrEnable = true;

            GlobalData.OpenPort();
            port = GlobalData.comPort;

            port.DataReceived += new SerialDataReceivedEventHandler(this.port_DataReceived);
        }
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // All of the handler's work sits inside this check; an event on a closed port does
            // nothing.
            if (port.IsOpen)
            {
            Int32 bytes = port.BytesToRead;
            Byte[] readBuffer = new Byte[bytes];

            port.Read(readBuffer, 0, bytes);

            string msgData = Util.ByteArrayToHexString(readBuffer);
            msgData = msgData.Trim();

            GlobalData.DisplayData(msgData);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(msgData));
            // Every chunk is acknowledged here, and the "05" and "02" cases below send a second
            // acknowledgement.
            SendACK();
            msg = msg.Trim() + " " + msgData.Trim();

            msg = msg.Trim();

            if (msg == "05")
            {
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
            {
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("04"))
            {
                MsgData = MsgData + " " + msg;
                msg = "";
            }

            else if (msg.Contains("06"))
            {
                // Text that contains "06" and matched none of the cases above resets both buffers;
                // text that matches nothing stays in msg.
                msg = "";
                MsgData = "";
            }

            MsgData = MsgData.Trim();

            // A lone "04" arriving while MsgData is empty also meets the second test below, so
            // Insert receives no records.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                    Insert(MsgData);
                    MsgData = "";
                    msg = "";
            }
            else if (MsgData.StartsWith("04") && MsgData.EndsWith("04"))
            {
                    Insert(MsgData);
                    MsgData = "";
                    msg = "";
            }
            }
        }
        /// <summary>
        /// Splits the hex text at each "02" and parses every part except the one after the last
        /// split. No prefix is added to the lab number and no reading wording is mapped.
        /// </summary>
        public void Insert(String Data)
        {
            msg = "";
            MsgData = "";
            try
            {
                string[] temp = System.Text.RegularExpressions.Regex.Split(Data, "02");

                for (int i = 0; i < temp.Length-1; i++)
                {
                    Data = temp[i].Replace("02", "").Trim();
                    Data = Util.HexString2Ascii(Data);
                    // Contains matches "P|" anywhere in the part. LabNo is a field kept between
                    // calls, so R records that come before any P record in a later transmission
                    // reuse the previous lab number.
                    if (Data.Contains("P|"))
                    {
                        LabNo = Data.Split('|')[4].Replace("\rP", "").Trim();
                    }

                    if (Data.Contains("R|"))
                    {
                        // The parameter name is field 3 and the reading is field 5, with its unit
                        // suffixes removed.
                        Param = Data.Split('|')[3].Trim();
                        Reading = Data.Split('|')[5].Replace("^E.U./dL", "").Replace("^mg/dL", "").Trim();

                        objObservation.LabNo = (LabNo);
                        objObservation.Machine = (Machine);
                        objObservation.Param = (Machine + "_" + Param);
                        objObservation.Reading = (Reading);
                        objObservation.Suffix = ("");
                  // A result is added only with a lab number and a reading.
                  if (LabNo != "" && Reading != "")
                        {
                            objObservation.AddRecord();
                        }
                    }
                }
                // Rows are written only when at least one R record has produced one; an exception
                // from a short record skips this step.
                if(objObservation.dtRecord.Rows.Count > 0)
                    objObservation.Insert();
            }
            catch (Exception ex)
            {
                DataLog objlog = new DataLog();
                objlog.GeneralLog(ex.Message);
            }
        }   
        /// <summary>
        /// Writes hex "06" as one byte on the shared port.
        /// </summary>
        void SendACK()
        {
            Byte[] Test = Util.HexStringToByteArray("06");
            port.Write(Test, 0, Test.Length);
        }
    }
}
