/*
 * Receives result messages from an instrument on the shared serial port and stores them as
 * observations. After load opens the port and attaches port_DataReceived, each chunk is shown,
 * ACKed and appended as hex text to msg. A message running from ENQ (05) to EOT (04) goes to
 * Insert. Insert decodes it and splits it on CR without removing frame wrappers. It takes one lab
 * number from a fixed record and stores each result record under that number.
 */
using System;
using System.IO.Ports;

using System.Windows.Forms;
 

namespace DataServer
{
    public class E411_Elvimex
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
            if (!port.IsOpen)
                return;
            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);

            string str = Util.ByteArrayToHexString(buffer).Trim();
            GlobalData.DisplayData(str);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(str));

            SendACK();
            msg = msg.Trim() + " " + str.Trim();
            msg = msg.Trim();

            // Chunks gathered before an ENQ are dropped.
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

        public void Insert(string Data)
        {
            try
            {
                msg = "";
                Data = Data.Replace("05", "").Replace("04", "").Trim();
                Data = Util.HexString2Ascii(Data);
                // Records are split on CR only, so frame characters stay attached to the pieces.
                string[] strArr = Data.Split('\r');

                LabNo = "";
                Param = "";
                Reading = "";

                objObs = new Mac_Observation();
                // The lab number is the first 8 characters of field 3 of the fifth CR-separated
                // record. A shorter field throws, and the whole message is then dropped and logged.
                LabNo = strArr[4].Split('|')[3].Substring(0, 8).Trim();
                // Results are searched from the sixth piece onward. Contains is used so a record
                // still matches when frame characters come before "R|". For "R|1|^^^TSH|2.5",
                // Param is "TSH" and Reading is "2.5", with the reading kept untrimmed.
                for (int i = 5; i < strArr.Length; i++)
                {
                   
                    if (strArr[i].Contains("R|"))
                    {
                        Param = strArr[i].Split('|')[2].Split('^')[3].Trim();
                        Reading = strArr[i].Split('|')[3];

                        objObs.LabNo = LabNo;
                        objObs.Machine = Machine;
                        objObs.Param = Machine + "_" + Param;
                        objObs.Suffix = "";
                        objObs.Reading = Reading;
                        // A result is skipped when the lab number or the reading is empty.
                        if (LabNo != "")
                        {
                            if (objObs.Reading != "")
                                objObs.AddRecord();
                        }
                    }
                }

                if (objObs.dtRecord.Rows.Count > 0)
                {
                    objObs.Insert();
                }
            }
            catch (Exception ex)
            {
                new DataLog() { strPrefix = "Error" }.GeneralLog(ex.ToString());
            }

        }

        private void SendACK()
        {
            byte[] array = Util.HexStringToByteArray("06");
            port.Write(array, 0, array.Length);
        }
    }
}
