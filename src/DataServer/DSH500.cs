/*
 * Receives result messages from an instrument on the shared serial port, acknowledges every chunk,
 * and stores the results as observations. load must run first: it opens the port through
 * GlobalData and attaches port_DataReceived. port_DataReceived keeps appending each chunk's hex
 * text to msg. Once msg runs from an ENQ pair "05" to an EOT pair "04", Insert decodes the text,
 * strips the frame wrappers, reads lab numbers and results from the O and R records, and hands
 * them to Mac_Observation, logging any parse error.
 */
using System;
using System.IO.Ports;
using System.Text.RegularExpressions;
 
using System.Windows.Forms;
 

namespace DataServer
{
    public class DSH500
    {
        SerialPort port = new SerialPort();
        string msg = "";
        string Machine = "";

        string LabNo = "";
        string Param = "";
        string Reading = "";

        DataLog dd = new DataLog();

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
           
            // An ACK goes out for every received chunk, before the code knows whether the chunk
            // belongs to a message.
            SendACK();
            msg = msg.Trim() + " " + str.Trim();
            msg = msg.Trim();

            // Anything gathered before an ENQ is dropped, so a message builds up only when its
            // first chunk starts with 05.
            if (!msg.StartsWith("05"))
            {
                msg = "";
            }
            
            if (msg.StartsWith("05") && msg.EndsWith("04"))
            {
               
                Insert(msg);
                SendACK();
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

                string[] strTemp = Regex.Split(Data, "\r\n");
                Data = "";
                // The last split piece is whatever follows the final CR LF, so it is skipped. Each
                // frame loses its first two characters (STX and frame number) and its last three
                // (ETX or ETB plus two checksum characters). A 20-character frame keeps characters
                // 2 to 16, and a frame shorter than five characters throws.
                for (int i = 0; i < strTemp.Length - 1; i++)
                {
                    Data += strTemp[i].Substring(2, strTemp[i].Length - 5);
                }

                string[] strArr = Data.Split('\r');

                objObs = new Mac_Observation();
                LabNo = "";
                Param = "";
                Reading = "";

                // The first two and last two CR-separated records are skipped. An R record takes
                // the lab number of the latest O record before it.
                for (int i = 2; i < strArr.Length-2; i++)
                {
                    if (strArr[i].StartsWith("O|"))
                    {
                        LabNo = strArr[i].Split('|')[2].Split('!')[0].Trim();
                    }
                    if (strArr[i].StartsWith("R|"))
                    {
                        // For "R|1|!!!WBC|7.5", field 2 splits on '!' into three empty strings and
                        // "WBC", so Param is "WBC" and Reading is "7.5".
                        Param = strArr[i].Split('|')[2].Split('!')[3].Trim();
                        Reading = strArr[i].Split('|')[3].Split('!')[0].Trim();

                        objObs.LabNo = LabNo;
                        objObs.Machine = Machine;
                        objObs.Param = Machine + "_" + Param;
                        objObs.Suffix = "";
                        objObs.Reading = Reading;
                        if (LabNo != "")
                        {
                            if (objObs.Reading != "----")
                                objObs.AddRecord();
                        }
                    }
                }

                if (objObs.dtRecord.Rows.Count > 0)
                {
                    dd.strPrefix = "BarcodeDetails";
                    dd.GeneralLog(DateTime.Now.ToString("dd:MM:yyyy:HH:mm:ss") + " =>  "+ LabNo);
                    objObs.Insert();
                }
            }
            catch (Exception ex)
            {
                dd.strPrefix = "EXceptioninsert";
                dd.GeneralLog(ex.ToString());
            }

        }

        private void SendACK()
        {
            byte[] array = Util.HexStringToByteArray("06");
            port.Write(array, 0, array.Length);
        }
    }
}
