/*
 * Receives result frames from an instrument on the shared serial port and stores them as
 * observations, with no order handling. load sets DTR on GlobalData, opens the port and hooks
 * port_DataReceived. The handler acknowledges each chunk with 06 at once and builds msg until it
 * starts with '02 52' and ends with '17 03'. Insert then decodes the frame by fixed offsets and
 * '#' separators. Exceptions in the handler are logged, and the partial frame is dropped.
 */
using System;
using System.IO.Ports;

namespace DataServer
{
    public class Toshiba_pop
    {
        SerialPort port = new SerialPort();
        string msg = "";
        string Machine = "";
        Mac_Observation objMac = new Mac_Observation();

        public void load()
        {
            Machine = Util.getApp("Machine");
            GlobalData.DtrEnable = true;
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
        }

        private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            try
            {
                if (port.IsOpen)
                {
                    int n = port.BytesToRead;
                    byte[] comByte = new byte[n];
                    port.Read(comByte, 0, n);
                    string p = Util.ByteArrayToHexString(comByte).Trim();
                    GlobalData.DisplayData(p);
                    GlobalData.DisplayDataReading(Util.HexString2Ascii(p));
                    // 06 is written before the data is checked, so every chunk is acknowledged
                    // whether or not it belongs to a result frame.
                    SendACK();
                    msg = msg.Trim() + " " + p.Trim();
                    msg = msg.Trim();
                    // msg is kept while it is still a prefix of '02 52', for example '02' alone,
                    // so a frame start split over two events is not lost.
                    if (!msg.StartsWith("02 52") && !"02 52".StartsWith(msg))
                    {
                        msg = "";
                    }
                    if (msg.StartsWith("02 52") && msg.EndsWith("17 03"))
                    {
                        // Insert clears msg itself, ready for the next frame.
                        Insert(msg);
                    }
                }
            }
            catch (Exception ex)
            {
                DataLog dl = new DataLog();
                dl.strPrefix = "Exception";
                dl.GeneralLog(ex.Message);
                // Clearing msg makes the next '02 52' start a fresh frame after a failure.
                msg = "";
            }
        }

        /// <summary>
        /// Characters 7 to 16 of the decoded frame are the lab number, and results begin at
        /// character 49. Each result ends where the text '1A' or 'EXP1' appears. For a result such
        /// as 'GL 5.2', the first word is the parameter and the text from index 2 is the reading. A
        /// result that fails to parse is logged under Error, and the others are still stored.
        /// </summary>
        public void Insert(string Data)
        {
            msg = "";
            try
            {
                string labNo = "";
                Data = Util.HexString2Ascii(Data.Trim());
                labNo = Data.Substring(7, 10).Trim();
                Data = Data.Substring(49).Replace("1A", "#").Replace("EXP1", "#");
                Mac_Observation objMac = new Mac_Observation();

                string[] Param = Data.Split('#');
                for (int i = 0; i < Param.Length - 1; i++)
                {
                    Param[i] = Param[i].Trim();
                    if (labNo != "")
                    {
                        try
                        {
                            objMac.LabNo = labNo;
                            objMac.Machine = Machine;
                            objMac.Param = Machine + "_" + Param[i].Split(' ')[0].Trim();
                            objMac.Reading = Param[i].Substring(2).Trim();
                            objMac.Suffix = "";
                            objMac.AddRecord();
                        }
                        catch (Exception ex)
                        {
                            DataLog dl = new DataLog();
                            dl.strPrefix = "Error";
                            dl.GeneralLog(ex.GetBaseException().ToString());
                        }
                    }
                }
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                }
            }
            catch (Exception ex)
            {
                DataLog dl = new DataLog();
                dl.strPrefix = "Error";
                dl.GeneralLog(ex.GetBaseException().ToString());
            }
        }
        private void SendACK()
        {
            byte[] bytESend = Util.HexStringToByteArray("06");
            port.Write(bytESend, 0, bytESend.Length);
        }
    }
}
