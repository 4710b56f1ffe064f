/*
 * Collects hex-encoded frames from the shared serial port and decodes one fixed-width result
 * record per frame into Mac_Observation rows. port_DataReceived appends each chunk to msg and
 * treats text that starts with "02" and ends with "1A" as a complete frame. Insert strips the
 * "05", "04" and "02" pairs and decodes the rest to ASCII. It reads an 8-character sample id at
 * offset 13 and walks a 67-character result block at offset 34. While isTransfer is true, an
 * incoming "06" instead triggers a single framed send of sendData.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
namespace Velrara_BS
{
    public class Cellenium
    {
        SerialPort port = new SerialPort();
        string msg = "";
        string Machine = "";
        public string RacNo;
        public int Prefix;
        public string Pos;
        string sendData = "";
        /// <summary>
        /// When true, a chunk equal to "06" leads to the send of sendData below instead of frame
        /// handling; startIndex changes from 0 to 1 once that send is done, so later "06" chunks do
        /// not repeat it.
        /// </summary>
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

                        // The outgoing frame is char 2, the payload, char 3, Util.computeCheckSum
                        // of the payload and CR LF, written as ASCII bytes.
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
            if (msg.StartsWith("02") && msg.EndsWith("1A"))
            {

                string dataString = msg;
                // The buffer is reset before decoding, so the next chunk starts a fresh frame
                // whatever Insert does.
                msg = "";
                Insert(dataString);
            }


        }
        /// <summary>
        /// Positions below are offsets into the decoded ASCII text; a shorter frame makes Substring
        /// throw, and the outer catch then logs the exception and drops the whole sample.
        /// </summary>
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

                // Decoded characters 13 to 20 form the sample id; Util.GetInt turns them into
                // number text, and if that call throws the raw 8 characters are kept.
                string machineId = Data.Substring(13, 8);
                try
                {
                    machineId = Util.GetInt(machineId).ToString();
                }
                catch (Exception)
                { }
                mac.LabNo = machineId;
                mac.Machine = Machine;

                string param = "";
                string reading = "";
                int i = 1;
                // EResult holds 67 characters, so flRes runs from 0 to 67; each field moves flRes
                // on by its width, and the loop increment supplies the last step.
                string EResult = Data.Substring(34, 67);
                int total = EResult.Length;
                // For a full block the offsets work out as follows: 0, 4, 8 and 12 give
                // 4-character fields (params 1 to 4), 16 to 28 step by 3 (params 5 to 9), 31, 35
                // and 39 give 4-character fields (10 to 12), and 43 and 46 give 3-character
                // fields. The step after 46 lands on 50, and then 50, 53, 56, 59 and 62 give
                // params 15 to 19. At 65 no width fits, so 19 values result.
                for (int flRes = 0; flRes <= total; flRes++)
                {
                    // 4-character fields sit at offsets 0 to 15 and 29 to 42; parameter 1 is
                    // multiplied by 100, and every other field here is divided by 10.
                    if (total >= flRes + 4 && ((flRes <=15) || (flRes >= 29 && flRes < 43)))
                    {
                        param = Machine + "_" + i;

                        mac.Param = param;
                        reading = EResult.Substring(flRes, 4);

                        // A field containing "*" is stored as raw text under its own parameter
                        // number.
                        if (reading.Contains("*"))
                        {
                            // A starred field still skips its full width, so the offsets after it
                            // stay aligned.
                            if (flRes != 16)
                                flRes = flRes + 3;
                            mac.Reading = reading;
                            mac.AddRecord();
                            i++;
                        }
                        else
                        {
                            double dblReading = Util.GetDouble(reading);
                            if (i == 1)
                                dblReading *= 100;
                            else
                                dblReading /= 10;

                            mac.Reading = dblReading.ToString();

                            i++;
                            mac.AddRecord();

                            if (flRes != 16)
                                flRes = flRes + 3;
                        }
                    }
                    else if (total >= flRes + 3 && ((flRes <= 28) || (flRes >= 43)))
                    {

                        // 3-character fields sit at offsets 16 to 28 and from 43 on; parameter 15,
                        // at offset 50, is instead read as the 4 characters starting at offset 49.
                        param = Machine + "_" + i;
                        mac.Param = param;
                        reading = EResult.Substring(flRes, 3);
                        if (i == 15)
                        {
                            reading = EResult.Substring(flRes - 1, 4);
                        }

                        if (reading.Contains("*"))
                        {
                            if (flRes == 46)
                                flRes = flRes + 3;
                            else if (flRes == 31 && flRes == 28)
                            { }
                            else
                                flRes = flRes + 2;
                            mac.Reading = reading;
                            mac.AddRecord();
                            i++;
                        }
                        else
                        {
                            
                            double dblReading = Util.GetDouble(reading);
                            // Offsets 25 and 50 divide by 100, 59 divides by 1000, 62 is kept as
                            // read and the rest divide by 10; for example, "123" at offset 16
                            // becomes 12.3 if Util.GetDouble reads it as 123.
                            if (flRes == 25 || flRes == 50)
                                dblReading /= 100;
                            else if (flRes != 50 && flRes != 59 && flRes != 62)
                                dblReading /= 10;
                            else if (flRes == 59)
                                dblReading /= 1000; 
                            mac.Reading = dblReading.ToString();


                            mac.AddRecord();
                            // Offset 46 moves one place further than the others, so the next
                            // 3-character field starts at 50 rather than 49.
                            if (flRes == 46)
                                flRes = flRes + 3;
                            else if (flRes == 31 && flRes == 28)
                            { }
                            else
                                flRes = flRes + 2;
                            i++;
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
