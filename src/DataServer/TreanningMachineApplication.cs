/*
 * Gathers a message from the shared serial port between a 05 byte and a 04 byte, answering each
 * chunk with 06, and stores its results. port_DataReceived keeps hex text in msg, clears it when
 * it does not begin with 05, and passes the complete message to Insert. Insert decodes it and
 * takes the lab number from O records and the parameter and reading from R records. It then
 * inserts them through Mac_Observation; errors in this path are swallowed without logging.
 */
using System;
using System.IO.Ports;

namespace DataServer
{
    public class TreanningMachineApplication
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
            port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
        }

        private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            if (!port.IsOpen) return;
            int n = port.BytesToRead;
            byte[] comByte = new byte[n];
            port.Read(comByte, 0, n);
            string p = Util.ByteArrayToHexString(comByte).Trim();
            GlobalData.DisplayData(p);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(p));
            // Every chunk is acknowledged at once, before the message is checked.
            SendACK();
            msg = msg.Trim() + " " + p.Trim();
            msg = msg.Trim();

            // Anything before a 05 is thrown away, so msg always begins at the start of a message.
            if (!msg.StartsWith("05"))
            {
                msg = "";
            }
           
            if (msg.StartsWith("05")  && msg.EndsWith("04"))
            {
                Insert(msg);
                msg = "";
            }
        }

        /// <summary>
        /// Removing the 05 and 04 pairs leaves the frame hex, which is decoded and split into
        /// records on CR. The loop starts at k = 2, so the first two records are skipped. A record
        /// counts as O or R if it contains 'O|' or 'R|' anywhere, not only at its start.
        /// </summary>
        public void Insert(string Data)
        {
            try
            {
                msg="";
                Data = Data.Replace("05", "").Replace("04", "").Trim();

                Data = Util.HexString2Ascii(Data);

                string[] str = Data.Split('\n');

                str = Data.Split('\r');
                 LabNo = "";
                Param = "";
                 Reading = "";

                Mac_Observation objMac = new Mac_Observation();

                for (int k = 2; k < str.Length; k++)
                {
                    if (str[k].Contains( "O|"))
                    {
                        // Unlike the parameter, the lab number is the whole of field 2, with no
                        // split on '^'.
                        LabNo = str[k].Split('|')[2].Trim();
                    }
                    else if (str[k].Contains("R|"))
                    {
                        // The fourth '^' part of field 2 is the parameter and field 3 is the
                        // reading; 'R|1|^^^GLU|5.2' gives GLU and 5.2.
                        Param = str[k].Split('|')[2].Split('^')[3].Trim();
                        Reading = str[k].Split('|')[3].Trim();

                        objMac.LabNo = LabNo;
                        objMac.Machine = Machine;
                        objMac.Param = Machine + "_" + Param;
                        objMac.Suffix = "";
                        objMac.Reading = Reading;
                        // A row needs a lab number from an earlier O record and a non-empty
                        // reading.
                        if (LabNo != "")
                        {
                            if (objMac.Reading != "")
                                objMac.AddRecord();
                        }
                    }
                }
                // All rows go to the database in one Insert call.
                if (objMac.dtRecord.Rows.Count > 0)
                    objMac.Insert();
            }
            catch (Exception)
            {
                
               
            }
          

        }
        private void SendACK()
        {
            byte[] bytESend = Util.HexStringToByteArray("06");
            port.Write(bytESend, 0, bytESend.Length);
        }
    }
}
