/*
 * Reads a strip-reader report over serial as hex text that starts with 02. It treats the buffer as
 * complete as soon as "03" appears, and both logs and parses it then. Insert converts the report
 * to text lines, takes the lab number from the "Patient:" line and reads a fixed-width name and
 * value from each later line. Words such as "neg" are mapped to full words before the rows are
 * saved with objObservation.Insert.
 */
using MySql.Data.MySqlClient;
using System;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DataServer
{
    public class ProDocreader2
    {

        #region Variables
        private SerialPort port = new SerialPort();

        //Common Variables
      
        private string msg = "";
        /// <summary>
        /// From the "Machine" setting; each stored parameter name is Machine + "_" + the name read
        /// from the line.
        /// </summary>
        private string Machine = "";

        /// <summary>
        /// LabNo is a field kept between reports, so a report without a "Patient:" line reuses the
        /// previous lab number.
        /// </summary>
        private string LabNo = "";
        private string Param = "";
        private string Reading = "";

        //Monitor Testing

        Mac_Observation objObservation = new Mac_Observation();


        #endregion

        #region Genralized Functions
        /// <summary>
        /// Call once; each call adds another handler subscription, and each chunk would then be
        /// handled once per subscription.
        /// </summary>
        public void load()
        {
            Machine = Util.getApp("Machine");
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (port.IsOpen == true)
            {
                int bytesToRead = port.BytesToRead;
                Byte[] myByte = new Byte[bytesToRead];
                port.Read(myByte, 0, bytesToRead);
                string str = Util.ByteArrayToHexString(myByte).Trim();
                GlobalData.DisplayData(str);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(str));
                msg = msg.Trim() + " " + str.Trim();
                msg = msg.Trim();
                // Data that does not begin with 02 is discarded immediately rather than kept.
                if (!msg.StartsWith("02"))
                {
                    msg = "";
                }
                // "03" anywhere in the buffer marks it complete. The hex and the converted text
                // are logged under "InsertData" before parsing, then the buffer is cleared.
                if (msg.StartsWith("02") && msg.Contains("03"))
                {

                    DataLog dl = new DataLog();
                    dl.strPrefix = "InsertData";
                    dl.GeneralLog(msg);
                    dl.GeneralLog(Util.HexString2Ascii(msg));
                    Insert(msg);
                    msg = "";
                }
            }

        }

        /// <summary>
        /// Clears msg, converts the hex report to text and splits it into lines. Parse errors are
        /// logged by message only.
        /// </summary>
        public void Insert(string Data)
        {
           
            msg = "";
            try
            {

                Data = Data.Trim();
                string Finalresult = Util.HexString2Ascii(Data.ToString());
                string[] Listdata = Finalresult.Split('\n');
                // The last three lines of the split are never examined.
                for (int i = 0; i < Listdata.Length - 3; i++)
                {
                    if (Listdata[i].Contains("Patient:"))
                    {
                        LabNo = Listdata[i].Replace("Patient:", "").Trim();
                    }

                    // Lines 0 to 6 are treated as header. From index 7 on, characters 1 to 4 hold
                    // the parameter and 5 to 14 hold the value. A line shorter than 15 characters
                    // is skipped.
                    if (i > 6 && Listdata[i].Length >= 15)
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Listdata[i].Substring(1, 4).Trim();
                        objObservation.Suffix = "";
                        // The value is characters 5 to 14 with "umol/L" removed. Exactly "neg"
                        // becomes "Negative", text containing "norm" becomes "Normal", and text
                        // containing "pos" becomes "Positive", checked in that order.
                        Reading = Listdata[i].Substring(5, 10).Replace("umol/L", "").Trim();
                        if(Reading== "neg")
                        {
                            Reading = "Negative";
                        }
                        else if(Reading.Contains("norm"))
                        {
                            Reading = "Normal";
                        }
                        else if (Reading.Contains("pos"))
                        {
                            Reading = "Positive";
                        }

                        objObservation.Reading = Reading;
                        objObservation.AddRecord();
                    }

                }

                // Rows are saved only when at least one line produced one.
                if (objObservation.dtRecord.Rows.Count > 0)
                {
                    objObservation.Insert();
                }
            }


           
            catch (Exception ex)
            {
                DataLog dl = new DataLog();
                dl.GeneralLog(ex.Message);
            }
        }

       private void SendACK()
        {
            byte[] ack = Util.HexStringToByteArray("06");
            port.Write(ack, 0, ack.Length);
        }
       
        #endregion



    }
}
