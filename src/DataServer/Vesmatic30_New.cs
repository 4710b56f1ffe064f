using System;
using System.IO.Ports;
using System.Data;

namespace DataServer
{
    public class Vesmatic30_New
    {
        SerialPort port = new SerialPort();
        DataTable dtRef = null;
        string msg = "";

        string Machine = "";
        Mac_Observation objMac = new Mac_Observation();


        public void load()
        {
            Machine = Util.getApp("Machine");

            GlobalData.OpenPort();

            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);


        }

        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
                   
                    if (port.IsOpen)
                    {
                        int bytes = port.BytesToRead;
                        byte[] buffer = new byte[bytes];
                        port.Read(buffer, 0, bytes);

                        string res = Util.ByteArrayToHexString(buffer).Trim();
                        // Both views get the chunk followed by the current time.
                        GlobalData.DisplayData(res + "\r\n" + DateTime.Now + "\r\n");
                        GlobalData.DisplayDataReading(Util.HexString2Ascii(res) + "\r\n" + DateTime.Now + "\r\n");

                        SendACK();

                        msg = msg.Trim() + " " + res.Trim();
                        msg = msg.Trim();
                       
                        string msg1 = Util.HexString2Ascii(msg);
                        // A buffer that begins with four 20 pairs is dropped, and so is any buffer
                        // that does not begin with 20; e.g. "20 31 ..." is kept.
                        if (msg.StartsWith("20 20 20 20 20 20") || msg.StartsWith("20 20 20 20"))
                        {
                            msg = "";
                        }
                        if (!msg.StartsWith("20"))
                        {
                            msg = "";
                        }

                        // A block is parsed only when it ends in 0D 0A and contains a 3D pair;
                        // otherwise chunks keep accumulating.
                        if (msg.StartsWith("20") && msg.EndsWith("0D 0A") && msg.Contains("3D"))
                        {
                            Insert(msg);
                            msg = "";
                        }
                    }
        }

        public void Insert(string Data)
        {
            msg = "";

            try
            {


                Data = Data.Replace("02", "").Replace("03", "").Replace("*", "0").Trim();
                Data = Util.HexString2Ascii(Data);

                // Lines are split on CRLF, so the line indices below count from the start of the
                // decoded block.
                string[] lines = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
                Data = "";

                // A new object for each block, so records from the previous block are not inserted
                // again.
                objMac = new Mac_Observation();
                // Lines 10 to 14 are each stored as an ESR reading under the same parameter. The
                // sample number is that line's text after column 6, up to the first '.'; the value
                // comes from column 20 on.
                for (int i = 10; i <= 14; i++)
                {

                    {
                        objMac.Machine = Machine;
                        objMac.LabNo = lines[i].Substring(6).Split('.')[0];
                        objMac.Param = Machine + "_ESR";
                        objMac.Reading = lines[i].Substring(20).Trim();
                        objMac.AddRecord();

                    }
                }
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                }
            }
            catch (Exception ex)
            {
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                }
                DataLog dlMsgLog = new DataLog();
                dlMsgLog.GeneralLog(ex.Message);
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
