/*
 * Receives results from an analyser on the shared serial port. Every read is acknowledged and
 * added as hex to msg, which is kept only while it starts with ENQ and is handed to Insert once it
 * ends with EOT. Insert converts the message to text, takes the lab number from a fixed record and
 * stores each R result through Mac_Observation. load must run before data arrives.
 */
using System;
using System.IO.Ports;

namespace DataServer
{
    public class CoulterAc_T
    {
        #region VariableDeclaration
        private SerialPort port = new SerialPort();
        private string msg = "";
        private string Machine = "";
        private string LabNo = "";
        private string Param = "";
        private string Reading = "";
        private Mac_Observation objObs = new Mac_Observation();
        #endregion

        #region Main Function
        public void load()
        {
            Machine = Util.getApp("Machine");
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }

        void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!port.IsOpen) return;
            int noOfBytes = port.BytesToRead;
            byte[] data = new byte[noOfBytes];
            port.Read(data, 0, noOfBytes);
            string ReceivedMessage = Util.ByteArrayToHexString(data).Trim();
            GlobalData.DisplayData(ReceivedMessage);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(ReceivedMessage));
            SendACK();
            msg = msg.Trim() + ' ' + ReceivedMessage.Trim();
            msg = msg.Trim();
            if (!msg.StartsWith("05"))
            {
                // Purge Message Which is not Valid
                msg = "";
            }
            
            // A message is complete when the text so far ends with EOT; until then it keeps
            // growing across reads.
            if (msg.StartsWith("05") && msg.EndsWith("04"))
            {
                Insert(msg);
                msg = "";
            }
        }

        public void Insert(string Data)
        {
            // Any exception ends the parse with no log, and nothing is stored for that message.
            try
            {
                msg = "";


                // Convert Hex to Data
                Data = Data.Replace("05", "").Replace("04", "").Trim();
                // Only ENQ and EOT are removed, so STX, frame numbers, checksums and LF stay in
                // the text.
                Data = Util.HexString2Ascii(Data);

                // Splitting on CR alone leaves the LF and the next frame's STX and number at the
                // start of records, which is why R records are found with Contains rather than
                // StartsWith.
                string[] DataArr = Data.Split('\r');



                string LabNo = "";
                string Reading = "";
                string Param = "";
                Mac_Observation objObservation = new Mac_Observation();

                // The lab number is read by position from the fifth record, field 2 before any
                // '^'. A message with fewer records throws, and nothing is stored.
                LabNo = DataArr[4].Split('|')[2].Split('^')[0].Trim();

                for (int i = 2; i < DataArr.Length; i++)
                {
                    if (DataArr[i].Contains("R|"))
                    {
                        if (DataArr[i].Contains("WBC"))
                        {
                            // The parameter is the fourth '^' component of field 2 and the reading
                            // is field 3; leftover framing characters at the record's start stay
                            // in field 0.
                            Param = DataArr[i].Split('|')[2].Split('^')[3];
                            Reading = DataArr[i].Split('|')[3];
                        }
                        else
                        {
                            Param = DataArr[i].Split('|')[2].Split('^')[3];
                            Reading = DataArr[i].Split('|')[3];
                        }

                                objObservation.LabNo = LabNo;
                                objObservation.Machine = Machine;
                                objObservation.Param = Machine + "_" + Param;
                                objObservation.Reading = Reading;
                        
                        // Rows are added only when there is a lab number and the reading is not
                        // "----".
                        if (LabNo != "")
                        {
                            if(objObservation.Reading !="----") 
                            objObservation.AddRecord();
                        }
                    }
                }

                if (objObservation.dtRecord.Rows.Count > 0) objObservation.Insert();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Writes one ACK byte.
        /// </summary>
        private void SendACK()
        {
            byte[] sendByte = Util.HexStringToByteArray("06");
            port.Write(sendByte, 0, sendByte.Length);
        }
        #endregion
    }
}
