/*
 * Receives a report from a serial instrument, acknowledges every chunk as it arrives, and stores
 * the results once the whole report has come in. port_DataReceived appends each chunk as hex pairs
 * to msg. A buffer that does not begin with byte 01 is dropped, and one that begins with 01 and
 * ends with 04 goes to Insert. Insert clears msg, decodes the report to text, reads the lab number
 * from the "Patient ID:" line and takes each result from the tab-separated table that follows the
 * "Param" line.
 */
using System;
using System.IO.Ports;

public class ICount3CP
    {
        private SerialPort port = new SerialPort();
        string msg = "";
        private string Machine = "";
        Mac_Observation objMac = new Mac_Observation();

        public void load()
        {
            Machine = Util.getApp("Machine");
            // DtrEnable is set before the shared port is opened, and the opened port is then taken
            // from GlobalData.
            GlobalData.DtrEnable = true;
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }

        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {


                if (!port.IsOpen) return;
                // Reads only the bytes available now; one report usually arrives over several
                // events.
                int bytes = port.BytesToRead;
                byte[] buffer = new byte[bytes];
                port.Read(buffer, 0, bytes);

                string data = Util.ByteArrayToHexString(buffer).Trim();
                GlobalData.DisplayData(data);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(data));
                // Every chunk is acknowledged before the code checks whether the report is
                // complete.
                SendACK();

                // Chunks are joined as space-separated hex text; for example "01 41" followed by
                // "42 04" gives "01 41 42 04".
                msg = msg.Trim() + " " + data.Trim();
                msg = msg.Trim();
                if (!msg.StartsWith("01"))
                {
                    msg = "";
                }
                if (msg.StartsWith("01") && msg.EndsWith("04"))
                {
                    Insert(msg);
                }
            }
            catch (Exception ex)
            {
                DataLog dtl = new DataLog();
                dtl.strPrefix = "Exception";
                dtl.GeneralLog(ex.Message);
            }
        }

        public void Insert( string Data)
        {
            
            // msg is cleared before parsing, so the next report starts from an empty buffer even
            // when this one fails.
            msg = "";
            try
            {
                Data = Util.HexString2Ascii(Data.Trim());

                string[] strdata = Data.Split('\n');
                string LabNo = "";
                string para = "";
                string read = "";

                Mac_Observation objMac = new Mac_Observation();
                for (int i = 7; i < strdata.Length - 1; i++)
                {

                    if (strdata[i].Contains("Patient ID:"))
                    {
                        // The lab number is the second tab-separated field of the "Patient ID:"
                        // line.
                        LabNo = strdata[i].Split('\t')[1].Trim();
                    }
                    if (strdata[i].Contains("Param"))
                    {
                        i = i + 1;
                        // Result lines run from the line after "Param" up to line 41, or to the end of
                        // a shorter report.
                        for (int j = i; j < Math.Min(42, strdata.Length - 1); j++)
                        {
                            if (strdata[j].Split('\t').Length < 3) continue;
                            string p = strdata[j].Split('\t')[0].Trim();
                            // Column 2 holds the value; lines with fewer than three
                            // tab-separated columns are skipped.
                            string r = strdata[j].Split('\t')[2].Trim();
                            objMac.LabNo = LabNo;
                            objMac.Machine = Machine;
                            objMac.Param = Machine + "_" + p;
                            objMac.Suffix = "";
                            objMac.Reading = r;
                            objMac.AddRecord();
                            
                        }
                    }
                }
                // Results are written in one batch and only when at least one row was collected.
                if(objMac.dtRecord.Rows.Count>0)
                objMac.Insert();
            }
            catch (Exception ex)
            {
                // Errors are logged with the decoded report text.
                DataLog dtl = new DataLog();
                dtl.strPrefix = "_Exception";
                dtl.GeneralLog(ex.Message + " " + Data);
            }
        }
        /// <summary>
        /// Writes the single byte 06 to acknowledge a chunk.
        /// </summary>
        void SendACK()
        {
            byte[] ByteCOde = Util.HexStringToByteArray("06");

            port.Write(ByteCOde, 0, ByteCOde.Length);
            
        }
    }
