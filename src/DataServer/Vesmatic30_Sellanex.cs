/*
 * Receives result lines from an analyzer on the shared serial port, each starting with '>' and
 * complete once a CR has arrived. port_DataReceived replies to every read with an acknowledgement
 * string and sends each complete line to Insert. Insert turns every record into one reading stored
 * under the parameter name Machine_ESR, with sample number, value and date cut from fixed places.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace DataServer
{
    public class Vesmatic30_Sellanex
    {
        SerialPort port = new SerialPort();
        DataTable dtRef = null;
        String msg = "";
        string Machine = "";
        Mac_Observation objMac = new Mac_Observation();
        public void load()
        {
            Machine = Util.getApp("Machine");

            GlobalData.DtrEnable = true;
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += port_DataReceived;
        }

        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (port.IsOpen)
                {
                    int bytes = port.BytesToRead;
                    byte[] comBuffer = new byte[bytes];
                    port.Read(comBuffer, 0, bytes);
                    string tmp = Util.ByteArrayToHexString(comBuffer).Trim();

                    GlobalData.DisplayData(tmp);
                    GlobalData.DisplayDataReading(Util.HexString2Ascii(tmp));

                    SendACK();
                    msg = msg.Trim() + " " + tmp.Trim();
                    msg = msg.Trim();
                    // Text is kept only from a '>' (3E) onward, and the first CR (0D) anywhere in
                    // it completes the line.
                    if (!msg.StartsWith("3E"))
                    {
                        msg = "";
                    }
                    if (msg.StartsWith("3E") && msg.Contains("0D"))
                    {
                        Insert(msg);
                        msg = "";
                    }
                }
            }
            catch (Exception ex)
            {
                new DataLog() { strPrefix = "Exception" }.GeneralLog(ex.Message);
            }
        }


        public void Insert(string Data)
        {
            msg = "";
            try
            {
                // Control codes 05 and 04 are removed and each 10 byte becomes '|' (7C), so that
                // byte works as a field separator after decoding.
                Data = Data.Replace("05", "").Replace("04", "").Replace("10", "7C");
                Data = Util.HexString2Ascii(Data.Trim());
                // Splitting at '>' gives one piece per record; pieces of 7 characters or less, or
                // without '|', are skipped.
                string[] spt = Regex.Split(Data, (">"));
                Mac_Observation objMac = new Mac_Observation();
                for (int i = 0; i < spt.Length; i++)
                {
                    // Records starting with 00320152 read the sample number from 9 characters at
                    // position 24, with any '|' removed.
                    if (spt[i].Length > 7 && spt[i].Contains("|") && spt[i].StartsWith("00320152"))
                    {
                        string LabNo = spt[i].Substring(24, 9).Replace("|", "").Trim();
                        // The value is 4 characters at offset 10 of the text after the first '|'.
                        string result = spt[i].Split('|')[1].Substring(10, 4).Trim();
                        string dtEntry = "";

                        try
                        {
                            // The date is the text after the first '|' up to the first space, read
                            // as ddMMyyHHmm and stored as yyyyMMddHHmmss with zero seconds; a
                            // value that does not parse falls back to the current time.
                            dtEntry = DateTime.ParseExact(spt[i].Split(' ')[0].Split('|')[1].Trim(), "ddMMyyHHmm", CultureInfo.InvariantCulture).ToString("yyyyMMddHHmmss");
                            if (string.IsNullOrEmpty(dtEntry))
                                dtEntry = DateTime.Now.ToString("yyyyMMddHHmmss");

                        }
                        catch (Exception ex)
                        {
                            GlobalData.DisplayData(ex.Message);
                            dtEntry = DateTime.Now.ToString("yyyyMMddHHmmss");
                        }

                        objMac.dtentry = dtEntry;
                        objMac.LabNo = LabNo;
                        objMac.Machine = Machine;
                        // Every reading goes under the single parameter Machine_ESR.
                        objMac.Param = Machine + "_ESR";
                        objMac.Suffix = "";
                        objMac.Reading = result.Trim();
                        objMac.AddRecord();
                    }
                    else if (spt[i].Length > 7 && spt[i].Contains("|"))
                    {
                        // Other records read the sample number from 11 characters at position 10;
                        // value, date and parameter are handled as in the branch above.
                        string LabNo = spt[i].Substring(10, 11).Replace("|", "").Trim();
                        string result = spt[i].Split('|')[1].Substring(10, 4).Trim();
                        string dtEntry = "";

                        try
                        {
                            dtEntry = DateTime.ParseExact(spt[i].Split(' ')[0].Split('|')[1].Trim(), "ddMMyyHHmm", CultureInfo.InvariantCulture).ToString("yyyyMMddHHmmss");
                            if (string.IsNullOrEmpty(dtEntry))
                                dtEntry = DateTime.Now.ToString("yyyyMMddHHmmss");

                        }
                        catch (Exception ex)
                        {
                            GlobalData.DisplayData(ex.Message);
                            dtEntry = DateTime.Now.ToString("yyyyMMddHHmmss");
                        }

                        objMac.dtentry = dtEntry;
                        objMac.LabNo = LabNo;
                        objMac.Machine = Machine;
                        objMac.Param = Machine + "_ESR";
                        objMac.Suffix = "";
                        objMac.Reading = result.Trim();
                        objMac.AddRecord();
                    }
                }

                // All readings from the line are stored together, then dtRecord is cleared.
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                    objMac.dtRecord.Clear();
                }
            }
            catch (Exception ex)
            {
                new DataLog() { strPrefix = "Exception" }.GeneralLog(ex.Message);
            }
        }

        /// <summary>
        /// The reply is ACK followed by the ASCII characters 0 and 1 and a CR, shown on screen
        /// before it is written.
        /// </summary>
        private void SendACK()
        {
            GlobalData.DisplayDataReading(Util.HexString2Ascii("06 30 31 0D"));

            byte[] data = Util.HexStringToByteArray("06 30 31 0D");
            port.Write(data, 0, data.Length);
        }

    }
}
