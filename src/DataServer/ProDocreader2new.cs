/*
 * Reads the same kind of report over serial. It logs the buffer at each step under "test1",
 * "test2", "hex" and "insert", and drops any buffer that does not start with 02. Insert converts
 * the report to text lines and takes the lab number from the "Patient:" line. It reads a name and
 * a value from each later line, removing units and turning short words like "neg" into full words.
 * A value carrying '+' is combined with the text after it. All rows of a report are saved together
 * with objObservation.Insert.
 */
using MySql.Data.MySqlClient;
using System;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DataServer
{
    /// <summary>
    /// This handles the same strip-reader report as ProDocreader2, but a report counts as complete
    /// by length rather than by an end byte.
    /// </summary>
    public class ProDocreader2new
    {

        #region Variables
        private SerialPort port = new SerialPort();

        //Common Variables

        private string msg = "";
        /// <summary>
        /// Read from the "Machine" setting; it forms the Machine + "_" + name prefix on each row
        /// and is stored on each row.
        /// </summary>
        private string Machine = "";

        /// <summary>
        /// LabNo persists between reports, so a report without a "Patient:" line reuses the last
        /// lab number seen.
        /// </summary>
        private string LabNo = "";
        private string Param = "";
        private string Reading = "";

        //Monitor Testing

        Mac_Observation objObservation = new Mac_Observation();


        #endregion

        #region Genralized Functions
        /// <summary>
        /// Call once, since each call adds another handler subscription.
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
                DataLog dl = new DataLog();
                dl.strPrefix = "test1";

                // The buffer is logged before the new chunk is appended, with its length, so the
                // log shows the state each chunk arrived to.
                dl.GeneralLog(msg + "->" + "Lenght:" + msg.Length);

                GlobalData.DisplayData(str);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(str));
                msg = msg.Trim() + " " + str.Trim();
                msg = msg.Trim();
                // A buffer not starting with 02 is logged under "test2" and cleared.
                if (!msg.StartsWith("02"))
                {
                    dl.strPrefix = "test2";

                    dl.GeneralLog(msg + "->" + "Lenght:" + msg.Length);
                    msg = "";
                }
                if (msg.StartsWith("02"))
                {
                    dl.strPrefix = "hex";

                    dl.GeneralLog(msg + "->" + "Lenght:" + msg.Length);
                    // Parsing starts once the buffer passes 2000 characters of hex text; Insert
                    // clears msg, and shorter buffers keep growing.
                    if (msg.Length > 2000)
                    {

                        dl.strPrefix = "insert";
                        dl.GeneralLog(str + "->");
                        Insert(msg);
                    }
                }

            }

        }

        public void Insert(string Data)
        {

            msg = "";
            try
            {

                Data = Data.Trim();
                string Finalresult = Util.HexString2Ascii(Data.ToString());
                string[] Listdata = Finalresult.Split('\n');
                // The last six lines of the split are never examined.
                for (int i = 0; i < Listdata.Length - 6; i++)
                {
                    if (Listdata[i].Contains("Patient:"))
                    {
                        LabNo = Listdata[i].Replace("Patient:", "").Trim();
                    }

                    // Lines from index 7 with at least five characters count. Characters 1 to 4
                    // are the name, and the rest, with the listed unit words removed, is the
                    // value.
                    if (i > 6 && Listdata[i].Length >= 5)
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Listdata[i].Substring(1, 4).Trim();
                        objObservation.Suffix = "";
                        Reading = Listdata[i].Substring(5).Replace("umol/l", "").Replace("g/l", "").Replace("Ery/ul", "").Replace("Leu/ul", "").Replace("mg/dl", "").Replace("umol/L", "").Replace("mmol/L", "").Replace("Ery/uL", "").Replace("g/L", "").Replace("Leu/uL", "").Replace("Leu/µl", "").Replace("Ery/µl", "").Trim();
                        // For a value with '+', read2 is the text from character 4 on, without
                        // parentheses. With a '-' the first four characters are kept; otherwise
                        // the first three are mapped to a word. The result is "read2 / word", so
                        // "pos (1+)" becomes "1+ / Positive".
                        if (Reading.Contains("+"))
                        {
                            string read1 = Reading.Substring(0, 4).Trim();
                            string read2 = Reading.Substring(4).Replace("(", "").Replace(")", "").Trim();
                            if (Reading.Contains("-"))
                            {
                                Reading = Reading.Substring(0, 4).Trim();
                            }
                            else
                            {
                                Reading = Reading.Substring(0, 3).Trim();

                                if (Reading == "neg")
                                {
                                    Reading = "Negative";
                                }
                                else if (Reading == "norm")
                                {
                                    Reading = "Normal";
                                }
                                else if (Reading == "pos")
                                {
                                    Reading = "Positive";
                                }
                            }
                            Reading = read2 + " / " + Reading.Trim();
                            // If the combined text contains a lowercase "l", its first eight
                            // characters are dropped.
                            if (Reading.Contains("l"))
                            {
                                Reading = Reading.Substring(8).Trim();
                            }

                        }

                        // Values without '+' that are exactly "neg", "norm" or "pos" are turned
                        // into full words here.
                        if (Reading == "neg")
                        {
                            Reading = "Negative";
                        }
                        else if (Reading == "norm")
                        {
                            Reading = "Normal";
                        }
                        else if (Reading == "pos")
                        {
                            Reading = "Positive";
                        }

                        // "Leu/µl" is removed once more after the combining step, and then the row
                        // is added.
                        objObservation.Reading = Reading.Replace("Leu/µl", "").Trim();
                        objObservation.AddRecord();
                    }

                }

                // All rows of the report are saved together, and only if at least one was added.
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
