/*
 * Receives fixed-width result records from an analyzer on the shared serial port.
 * port_DataReceived acknowledges every read, keeps hex text from an STX onward and passes it to
 * Insert once it ends with EOT. Insert splits the text at ETX and decodes each long piece to
 * ASCII. From fixed columns it cuts the sample number, date, ten test names and ten results,
 * storing each record's results separately.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text.RegularExpressions;
 
namespace DataServer
{
    public class MINICAP
    {
        SerialPort port = new SerialPort();
        String msg = "";
        string Machine = "";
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
                    // Text before an STX is dropped, so a block is only gathered once its start
                    // has been seen.
                    if (!msg.StartsWith("02"))
                    {
                        msg = "";
                    }
                    if (msg.StartsWith("02") && msg.EndsWith("04"))
                    {
                        Insert(msg);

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
                // Splitting the hex text at 03 separates records; pieces of 50 hex characters or
                // less are ignored.
                string[] spt = Regex.Split(Data, ("03"));
                Data = "";
                Mac_Observation objMac = new Mac_Observation();
                objMac.Machine = Machine;
                for (int i = 0; i < spt.Length; i++)
                {
                    if (spt[i].Length > 50)
                    {
                        Data = Util.HexString2Ascii(spt[i]);

                        // Fixed columns: sample number at 6 for 15 characters, date at 257 for 8,
                        // test names at 267 and results at 367, 100 characters each. A shorter
                        // record makes Substring throw, and the outer catch then skips the rest of
                        // the block.
                        string LabNo = Data.Substring(6, 15).Trim();
                        string Param = Data.Substring(267, 100);
                        string result = Data.Substring(367, 100);
                        int length = 0;
                        // Ten 10-character names are read, each paired with the next 5-character
                        // result slot, so only the first 50 characters of the result column are
                        // used.
                        for (int j = 0; j < Param.Length; j = j + 10)
                        {
                            string Parameter = Param.Substring(j, 10).Replace(" ", "");
                            // Leading zeros are stripped and a bare decimal point regains one:
                            // 00012 gives 12 and 00.45 gives 0.45.
                            string Result = result.Substring(length, 5).TrimStart('0');
                            length = length + 5;
                            if (Result.StartsWith("."))
                            {
                                Result = "0" + Result;
                            }

                            string dtEntry = Data.Substring(257, 8).Trim();

                            try
                            {
                                // The date is read as ddMMyyyy and stored as yyyyMMddHHmmss with a
                                // midnight time; an unreadable date falls back to the current
                                // time.
                                dtEntry = DateTime.ParseExact(dtEntry, "ddMMyyyy", CultureInfo.InvariantCulture).ToString("yyyyMMddHHmmss");
                                if (string.IsNullOrEmpty(dtEntry))
                                    dtEntry = DateTime.Now.ToString("yyyyMMddHHmmss");

                            }
                            catch (Exception ex)
                            {
                                GlobalData.DisplayData(ex.ToString());
                                dtEntry = DateTime.Now.ToString("yyyyMMddHHmmss");
                            }

                            objMac.LabNo = LabNo.Trim();
                            objMac.Machine = Machine;
                            objMac.Param = Machine + "_" + Parameter.Trim();
                            objMac.Reading = Result.Trim();
                            objMac.Suffix = "";
                            objMac.dtentry = dtEntry;
                            // Blank name slots are skipped, so fewer than ten tests are stored
                            // when the record has empty columns.
                            if (!string.IsNullOrEmpty(Parameter.Trim())) { 
                                objMac.AddRecord();
                            }

                        }

                        if (objMac.dtRecord.Rows.Count > 0)
                        {
                            // Results are stored per record, and clearing dtRecord keeps them from
                            // being stored again with the next record.
                            objMac.Insert();
                            objMac.dtRecord.Clear();
                        }

                    }

                }
            }
            catch (Exception ex)
            {
                DataLog dl = new DataLog();
                dl.GeneralLog(ex.Message);
            }
        }

        /// <summary>
        /// Writes one ACK byte.
        /// </summary>
        private void SendACK()
        {
            byte[] data = Util.HexStringToByteArray("06");
            port.Write(data, 0, data.Length);
        }

    }
}
