/*
 * Decodes framed results from the shared serial port into Mac_Observation rows, with the same
 * buffering and one-time send as Cellenium but a different record layout. Frames are hex text from
 * "02" to "1A". Insert strips the "05", "04" and "02" pairs, decodes to ASCII, keeps characters 1
 * to 8 as the sample id and parses a 66-character block at offset 23. The loop index is both the
 * offset into that block and the parameter number, so keys have the form "<Machine>_<offset>".
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
namespace Velrara_BS
{
    public class CelleniumNEW
    {
        SerialPort port = new SerialPort();
        string msg = "";
        string Machine = "";
        public string RacNo;
        public int Prefix;
        public string Pos;
        string sendData = "";
        bool isTransfer = false;
        int startIndex = 0;
        string _RequestCode = "";
        public void load()
        {
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
            Machine = Util.getApp("Machine");
        }
        void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
         if(!port.IsOpen)
                return;
            int byteCount = port.BytesToRead;
            byte[] buffer = new byte[byteCount];
            port.Read(buffer, 0, byteCount);

            string strData = Util.ByteArrayToHexString(buffer).Trim();
            DataLog dl = new DataLog();
            dl.GeneralLog(strData);
            GlobalData.DisplayData(strData);

            GlobalData.DisplayDataReading(Util.HexString2Ascii(strData));
            msg = msg.Trim() + " " + strData.Trim();
            msg = msg.Trim();

            if (isTransfer)
            {
                if (strData == "06")
                {
                    DataLog dl1 = new DataLog();
                    dl1.strPrefix = "1234";

                    if (startIndex == 0)
                    {

                        string str = Convert.ToChar(2).ToString() + sendData + Convert.ToChar(3).ToString() + Util.computeCheckSum(sendData) + "\r\n";
                        dl1.GeneralLog(str);
                        startIndex = 1;
                        byte[] ba = Encoding.ASCII.GetBytes(str);
                        port.Write(ba, 0, ba.Length);
                        return;
                    }
                }
            }

            if (!msg.StartsWith("02"))
                msg = "";
            // A frame is complete when the buffered hex text ends with "1A"; it is copied and the
            // buffer cleared before Insert runs.
            if (msg.StartsWith("02") && msg.EndsWith("1A"))
            {

                string dataString = msg;
                msg = "";
                Insert(dataString);
                msg = "";
            }


        }
        public void Insert(string Data)
        {
            DataLog dl = new DataLog();
            Mac_Observation mac = new Mac_Observation();
            Machine = Util.getApp("Machine");

            try
            {
                dl.strPrefix = "IN";
                dl.GeneralLog(Data.ToString());

                Data = Data.Replace("05", "").Replace("04", "").Replace("02", "");
                Data = Util.HexString2Ascii(Data);

                // The id is stored exactly as these 8 characters, without the numeric conversion
                // Cellenium applies.
                string machineId = Data.Substring(1, 8);


                mac.LabNo = machineId;
                mac.Machine = Machine;

                string param = "";
                string reading = "";
                int i = 0;
                // This requires at least 89 decoded characters; a shorter frame throws, is
                // logged and is dropped.
                string EResult = Data.Substring(23, 66);
                int total = EResult.Length;
                // For a full block the fields fall as follows: 4 characters at 0, 4 and 8; 3
                // characters at 12, 15, 18, 21, 24 and 27; 4 characters at 30, 34 and 38; 3
                // characters at 42 and 45; 4 characters at 48; and 3 characters at 52, 55, 58 and
                // 61. From 64 on nothing fits, giving 19 keys such as "<Machine>_30".
                for (i = 0; i <= total; i++)
                {
                    // 4-character fields sit at offsets below 12, from 29 to 41, and at 48.
                    if (total >= i + 4 && ((i < 12) || (i >= 29 && i < 42)||(i==48)))
                    {
                        param = Machine + "_" + i;

                        mac.Param = param;
                        reading = EResult.Substring(i, 4);

                        if (reading.Contains("*"))
                        {
                            if (i != 11)
                                i = i + 3;
                            mac.Reading = reading;
                            mac.AddRecord();
                        }
                        else
                        {
                            double dblReading = Util.GetDouble(reading);
                           
                            // Offsets 30, 34 and 38 divide by 10, 48 is kept as read and the rest
                            // divide by 100; for example, "0450" at offset 0 becomes 4.5 if
                            // Util.GetDouble reads it as 450.
                            if (i == 30 || i == 34 || i == 38)
                                dblReading /= 10;
                            else if (i != 48)
                                dblReading /= 100;
                                
                            mac.Reading = dblReading.ToString();

                            mac.AddRecord();

                            if (i != 11)
                                i = i + 3;
                        }
                    }
                    else if (total >= i + 3 && (i <= 27 || i >= 42))
                    {

                        param = Machine + "_" + i;
                        mac.Param = param;
                        reading = EResult.Substring(i, 3);
                      

                        if (reading.Contains("*"))
                        {
                             // A starred 3-character field still skips its width, so later offsets
                             // stay aligned.
                             i = i + 2;
                             mac.Reading = reading;
                             mac.AddRecord();
                        }
                        else
                        {
                            double dblReading = Util.GetDouble(reading);
                            // Offset 24 divides by 100, 58 by 1000, 61 is kept as read and all
                            // other 3-character fields divide by 10.
                            if (i == 24)
                                dblReading /= 100;
                            else if (i == 58)
                                dblReading /= 1000;
                            else if (i != 50 && i != 59 && i != 61)
                                dblReading /= 10;
                            mac.Reading = dblReading.ToString();


                            mac.AddRecord();
                            i = i + 2;
                           
                        }


                    }
                }

                if (mac.dtRecord.Rows.Count > 0)
                    mac.Insert();

            }
            catch (Exception ex)
            {
                dl.GeneralLog(ex.ToString());
            }
        }
    }
}
