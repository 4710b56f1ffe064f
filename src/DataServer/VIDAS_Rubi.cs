/*
 * Collects an analyser's serial output as hex text and stores the results parsed from each
 * complete message. load opens the shared port through GlobalData and subscribes
 * port_DataReceived. The handler shows each chunk, replies with a 06 byte and appends the chunk to
 * msg until the buffer starts with 05 and ends with 04. Insert then strips framing pairs, converts
 * the rest to ASCII, splits it into "%" sections and saves one observation row per valid section
 * in a single call.
 */
using System;
using System.Data;
using System.IO.Ports;

namespace DataServer
{
    public class VIDAS_Rubi
    {
        SerialPort port = new SerialPort();
        DataTable dtRef = null;
        /// <summary>
        /// Buffer of space-joined hex chunks shared by the handler and Insert; both clear it once a
        /// complete message is handled.
        /// </summary>
        string msg = "";
        string Machine = "";
        Mac_Observation objMac = new Mac_Observation();

        public void load()
        {
            Machine = Util.getApp("Machine");
            GlobalData.DtrEnable = true;
            GlobalData.OpenPort();
            // The handler reads and writes the port that GlobalData opened, not the instance from
            // the field initializer.
            port = GlobalData.comPort;

            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);


        }

        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            #region Try Catch
            try
            {
                if (port.IsOpen == false)
                    return;

                int nread = port.BytesToRead;
                byte[] RecData = (new byte[nread]);
                port.Read(RecData, 0, nread);
                string Readings_ = Util.ByteArrayToHexString(RecData).Trim();


                GlobalData.DisplayData(Readings_);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(Readings_));

                // The 06 reply goes out for every chunk, before the chunk is buffered or checked.
                SendACK();

                // For example, a chunk "05" then a chunk ending in "04" gives "05 ... 04", which
                // the test below sends to Insert.
                msg = msg.Trim() + " " + Readings_.Trim();
                msg = msg.Trim();
                // A buffer without a leading 05 is discarded, so stray bytes before ENQ are dropped.
                if (!msg.StartsWith("05"))
                    msg = "";
                if (msg.StartsWith("05") && msg.EndsWith("04"))
                {
                    Insert(msg);
                    msg = "";
                }
            }
            catch (Exception ex)
            {
                DataLog objlog = new DataLog();
                objlog.strPrefix = "Exception";
                objlog.GeneralLog(ex.Message);
            }
            #endregion

        }
        public void Insert(string Data)
        {
            msg = "";
            try
            {
                Data = Data.Replace("05", "").Replace("04", "").Replace("FD", "");
                Data = Data.Replace("02", "").Replace("03", "").Replace("04", "").Replace("1E", "").Trim();
                Data = Util.HexString2Ascii(Data.Trim());
                string[] arrOuts = Data.Split('%');

                string labno = "", param = "", reading = "";

                // Rows accumulate on one object through AddRecord and are written by a single
                // Insert after the loop; an exception anywhere is logged, and nothing from the
                // message is saved.
                Mac_Observation objmac = new Mac_Observation();
                for (int i = 0; i <= arrOuts.Length - 1; i++)
                {
                    // Each "%" section needs at least 14 pipe fields; a short one, such as an
                    // empty trailing section, is skipped.
                    if (arrOuts[i].Split('|').Length < 14)
                        continue;
                    // Field 7 is the lab number with every "ci" removed; for example, "ci12345"
                    // gives "12345".
                    labno = arrOuts[i].Split('|')[7].Replace("ci", "").Trim();
                    param = arrOuts[i].Split('|')[8].Replace("rn", "").Replace("rt", "").Trim();
                    // For example, "qn5.2 ng/ml" loses "qn" and "ng/ml" and trims to "5.2".
                    reading = arrOuts[i].Split('|')[13].Replace("3IS", "").Replace("ng/dl", "").Replace("kUI/l", "").Replace("qn", "").Replace("U/ml", "").Trim().Replace("3 IS", "").Replace("ql", "").Replace("ng/ml", "").Replace("pg/ml", "").Trim();

                    objmac.LabNo = labno;
                    objmac.Machine = Machine;
                    objmac.Param = Machine+"_"+param;
                    objmac.Suffix = ""; 
                    objmac.Reading = reading;
                    objmac.AddRecord();
                }
                if (objmac.dtRecord.Rows.Count > 0)
                {
                    objmac.Insert();

                }


            }
            catch (Exception ex)
            {
                DataLog objlog = new DataLog();
                objlog.strPrefix = "Exception";
                objlog.GeneralLog(ex.Message);
            }
        }

        private void SendACK()
        {
            byte[] data = Util.HexStringToByteArray("06");
            port.Write(data, 0, data.Length);
        }
    }
}
