/*
 * Reads fixed-width result lines from the shared serial port and stores each one as an A1c
 * observation. load reads the Machine setting, shows a timestamped start line, opens GlobalData's
 * port and attaches port_DataReceived. Each event adds the new hex text to msg, decodes the whole
 * buffer and splits it on newline. Every piece exactly 25 characters long goes to Insert, and msg
 * is rebuilt from what the loop leaves in tstring.
 */
using System;
using System.IO.Ports;

namespace DataServer
{
    public class Vasmetic_Evmeria_30
    {
        SerialPort port = new SerialPort();

        string msg = "";
        string Machine = "";
        Mac_Observation objmac = new Mac_Observation();


        public void load()
        {
            Machine = Util.getApp("Machine");
            GlobalData.DisplayData(DateTime.Now.ToString("dd:MM:yyyy , HH:mm:ss") + "RPS-TDOSE");
            GlobalData.DtrEnable = true;

            GlobalData.OpenPort();

            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
            new DataLog() { strPrefix="Ixreto"}.GeneralLog("Start");
        }

        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (port.IsOpen)
            {
                int bytes = port.BytesToRead;
                byte[] buffer = new byte[bytes];
                port.Read(buffer, 0, bytes);

                string res = Util.ByteArrayToHexString(buffer).Trim();
                GlobalData.DisplayData(res);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(res));
                
                msg = msg.Trim() + " " + res.Trim();
                msg = msg.Trim();
                string[] values = Util.HexString2Ascii(msg).Split('\n');
                // A 25-character piece clears tstring and a shorter one replaces it. After the
                // loop it holds the last short piece, or is empty if a complete line came last.
                string tstring = msg;
                for (int i = 0; i < values.Length; i++)
                {
                    // Only pieces of exactly 25 characters are treated as complete results; longer
                    // pieces are ignored.
                    if (values[i].Length == 25)
                    {
                        Insert(values[i]);
                        tstring = "";
                    }
                    else if (values[i].Length<25)
                    {
                        tstring = values[i];
                    }
                }
                msg = Util.ConvertToHex(tstring);
            }
        }
        public void Insert(string Data)
        {
            try
            {
                Mac_Observation objmac = new Mac_Observation();
                objmac.Machine = Machine;
                objmac.Param = Machine + "_A1c";
                
                // Characters 5 to 19 hold the sample number and characters 20 onward hold the
                // reading. Example: "xxxxx123456=========12.5 " gives LabNo "123456" and Reading
                // "12.5".
                string LabNo = Data.Substring(5, 15);
                LabNo = LabNo.Replace("=","");
                LabNo = LabNo.Replace(".","");
                LabNo = LabNo.TrimEnd('_');
                LabNo = LabNo.Trim();
                objmac.LabNo = LabNo;
                string Result = Data.Substring(20).Trim();
                objmac.Reading = Result.Trim();
                objmac.AddRecord();
                // Each line is inserted on its own with a fresh Mac_Observation, so one bad line
                // does not affect the others.
                objmac.Insert();
            }
           
            catch (Exception ex)
            {
                // Errors are both logged and shown in the reading display.
                new DataLog() { strPrefix = "EXceptionInsert" }.GeneralLog(ex.ToString());
                GlobalData.DisplayDataReading(ex.ToString());
            }
        }

       

        private void SendACK()
        {
            byte[] _result;

            _result = Util.HexStringToByteArray("06");

            port.Write(_result, 0, _result.Length);
        }

    }
}
