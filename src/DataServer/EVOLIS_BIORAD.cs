/*
 * Receives result messages from an instrument over the shared serial port and stores them as
 * observations. load opens the port and attaches port_DataReceived, which shows and ACKs every
 * chunk and appends its hex text to msg. An ENQ-to-EOT message goes to Insert and is ACKed once
 * more. Insert decodes it, splits it on LF, takes the lab number from the P record, and stores
 * each test result under it, logging the lab number when any result was added.
 */
using System;
using System.IO.Ports;
 
using System.Windows.Forms;
 
namespace DataServer
{
    public class EVOLIS_BIORAD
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

            SendACK();
            msg = msg.Trim() + " " + str.Trim();
            msg = msg.Trim();

            // Chunks that arrive before an ENQ are discarded.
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

                string[] strArr = Data.Split('\n');

                objObs = new Mac_Observation();
                LabNo = "";
                Param = "";
                Reading = "";

                // Frame wrappers are not removed, so matching uses Contains, and the last two
                // LF-separated pieces are skipped. The lab number is field 3 of a P record, cut at
                // the first CR.
                for (int i = 0; i < strArr.Length-2; i++)
                {
                    if (strArr[i].Contains("P|"))
                    {
                        LabNo = strArr[i].Split('|')[3].Split('\r')[0].Trim();
                    }
                    // Only result records with a "^^^" test field count. "R|1|^^^HIV|0.12" gives
                    // Param "HIV" and Reading "0.12". A reading of "----" or an empty lab number
                    // skips the result.
                    if (strArr[i].Contains("R|") && strArr[i].Contains("^^^"))
                    {
                        Param = strArr[i].Split('|')[2].Split('^')[3].Trim();

                        Reading = strArr[i].Split('|')[3].Trim();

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
