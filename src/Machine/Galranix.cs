/*
 * Receives result messages from an analyser on a serial port and stores the AREA and TIME readings
 * they carry. load opens the shared port through GlobalData and attaches port_DataReceived. That
 * handler acknowledges every incoming chunk, appends its hex text to msg, and hands a message that
 * starts with ENQ (05) and ends with EOT (04) to Insert. Insert converts the hex back to text,
 * splits it into records, and takes the lab number from the order record. It then adds one
 * observation per AREA or TIME result. msg is the state the two methods share, and Insert clears
 * it so the next message starts empty.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Data;

namespace Machine
{
    public class Galranix
    {
        /// <summary>
        /// Replaced in load by the shared GlobalData.comPort before the handler is attached.
        /// </summary>
        SerialPort port = new SerialPort();
        DataTable dtRef = null;
        /// <summary>
        /// Hex text of the message being assembled, with chunks joined by spaces. It is reset by
        /// Insert, or as soon as it doesn't start with 05.
        /// </summary>
        string msg = "";
        /// <summary>
        /// Name read from the Machine setting; it prefixes every parameter name Insert stores.
        /// </summary>
        string Machine = "";
        Mac_Observation objMac = new Mac_Observation();
        public void load()
        {
            Machine = Util.getApp("Machine");
            // Called with no data here only so that msg is empty before any bytes arrive.
            Insert("");
            GlobalData.DtrEnable = true;
            GlobalData.OpenPort();
            // Taken after OpenPort so the handler below is attached to the port GlobalData opened.
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }
        void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // A late event after the port has closed returns without reading.
                if (!port.IsOpen) return;
                // A message may span several events, so this reads only the bytes buffered now and
                // leaves assembly to msg.
                int byteCount = port.BytesToRead;
                byte[] buffer1 = new byte[byteCount];
                port.Read(buffer1, 0, byteCount);
                string strData = Util.ByteArrayToHexString(buffer1).Trim();
                GlobalData.DisplayData(strData);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(strData));

                // Every chunk is acknowledged with ACK (06) before it is inspected, whatever it
                // contains.
                SendACK();

                // Chunks are joined with one space, e.g. msg "05" plus chunk "02 31" gives "05 02
                // 31".
                msg = msg.Trim() + " " + strData.Trim();
                msg = msg.Trim();
                // Text that doesn't begin with ENQ is dropped, so stray bytes between messages
                // don't prefix the next one.
                if (!msg.StartsWith("05")) msg = "";
                // The message is complete only when the latest chunk ends with EOT; Insert then
                // empties msg.
                if (msg.StartsWith("05") && msg.EndsWith("04"))
                {
                    Insert(msg);
                }
            }
            catch (Exception ex)
            {
                // A failure in reading, display or ACK is logged and ends this event; msg keeps
                // whatever was appended before it.
                DataLog dl = new DataLog();
                dl.strPrefix = "Exception";
                dl.GeneralLog(ex.Message);
            }
        }

        /// <summary>
        /// Parses one complete ENQ…EOT message. Records are walked in order so that each result
        /// picks up the lab number of the order record before it.
        /// </summary>
        public void Insert(string Data)
        {
            // Cleared first so the receive handler starts a new message even if parsing below
            // fails.
            msg = "";
            StringBuilder sb = new StringBuilder();
            sb.Append("05");
            sb.Append("02 31 48 7C 5C 5E 26 7C 7C 7C 44 31 30 5E 30 31 5E 33 2E 30 30 7C 7C 7C 7C 7C 7C 7C 7C 7C 32 30 31 36 30 32 32 39 31 35 32 34 31 33 0D 03 46 45 0D 0A");
            sb.Append("02 32 50 7C 31 0D 03 ");
            sb.Append("46 0D 0A 02 33 4F 7C ");
            sb.Append("7C 34 31 30 31 30 38 ");
            sb.Append("7C 34 31 30 31 30 38 ");
            sb.Append("2D 30 31 2D 30 31 37 2D");
            sb.Append("32 30 31 36 30 32 32 39");
            sb.Append("2D 30 31 7C 5E 5E 5E 34");
            sb.Append("7C 7C 7C 7C 7C 7C 7C 7C");
            sb.Append("7C 7C 7C 7C 7C 7C 7C 7C");
            sb.Append("7C 7C 7C 7C 7C 7C 7C 46");
            sb.Append("0D 03 44 39 0D 0A 02 34");
            sb.Append("52 7C 31 7C 5E 5E 5E 41");
            sb.Append("31 61 5E 41 52 45 41 7C");
            sb.Append("31 2E 34 7C 7C 7C 7C 7C");
            sb.Append("7C 7C 7C 7C 32 30 31 36");
            sb.Append("30 32 32 39 31 35 32 34");
            sb.Append("31 32 0D 03 35 33 0D 0A");
            sb.Append("02 35 52 7C 32 7C 5E 5E");
            sb.Append("5E 41 31 61 5E 54 49 4D");
            sb.Append("45 7C 30 2E 32 30 7C 7C");
            sb.Append("7C 7C 7C 7C 7C 7C 7C 32");
            sb.Append("30 31 36 30 32 32 39 ");
            sb.Append("35 32 34 31 32 0D 03 39");
            sb.Append("38 0D 0A 02 36 52 7C ");
            sb.Append("7C 5E 5E 5E 41 31 62 5E");
            sb.Append("41 52 45 41 7C 31 2E ");
            sb.Append("7C 7C 7C 7C 7C 7C 7C 7C");
            sb.Append("7C 32 30 31 36 30 32 32");
            sb.Append("39 31 35 32 34 31 32 0D");
            sb.Append("03 35 35 0D 0A 02 37 52");
            sb.Append("7C 34 7C 5E 5E 5E 41 ");
            sb.Append("62 5E 54 49 4D 45 7C 30");
            sb.Append("2E 32 38 7C 7C 7C 7C 7C");
            sb.Append("7C 7C 7C 7C 32 30 31 36");
            sb.Append("30 32 32 39 31 35 32 34");
            sb.Append("31 32 0D 03 41 35 0D 0A");
            sb.Append("02 30 52 7C 35 7C 5E 5E");
            sb.Append("5E 55 6E 6B 6E 6F 77 6E");
            sb.Append("5E 41 52 45 41 7C 31 2E");
            sb.Append("35 7C 7C 7C 7C 7C 7C 7C");
            sb.Append("7C 7C 32 30 31 36 30 32");
            sb.Append("32 39 31 35 32 34 31 32");
            sb.Append("0D 03 37 31 0D 0A 02 ");
            sb.Append("52 7C 36 7C 5E 5E 5E 55");
            sb.Append("6E 6B 6E 6F 77 6E 5E 54");
            sb.Append("49 4D 45 7C 30 2E 33 ");
            sb.Append("7C 7C 7C 7C 7C 7C 7C 7C");
            sb.Append("7C 32 30 31 36 30 32 32");
            sb.Append("39 31 35 32 34 31 32 0D");
            sb.Append("03 42 44 0D 0A 02 32 52");
            sb.Append("7C 37 7C 5E 5E 5E 4C 41");
            sb.Append("31 63 2F 43 48 62 2D ");
            sb.Append("5E 41 52 45 41 7C 32 2E");
            sb.Append("33 7C 7C 7C 7C 7C 7C 7C");
            sb.Append("7C 7C 32 30 31 36 30 32");
            sb.Append("32 39 31 35 32 34 31 32");
            sb.Append("0D 03 31 46 0D 0A 02 ");
            sb.Append("52 7C 38 7C 5E 5E 5E 4C");
            sb.Append("41 31 63 2F 43 48 62 2D");
            sb.Append("31 5E 54 49 4D 45 7C 30");
            sb.Append("2E 36 37 7C 7C 7C 7C 7C");
            sb.Append("7C 7C 7C 7C 32 30 31 36 30 32 32 39 31 35 32 34");
            sb.Append("31 32 0D 03 36 46 0D 0A");
            sb.Append("02 34 52 7C 39 7C 5E 5E");
            sb.Append("5E 41 31 63 5E 41 52 45");
            sb.Append("41 7C 31 33 2E 30 7C 7C");
            sb.Append("7C 7C 7C 7C 7C 7C 7C 32");
            sb.Append("30 31 36 30 32 32 39 31 35 32 34 31 32 0D 03 38");
            sb.Append("43 0D 0A 02 35 52 7C ");
            sb.Append("30 7C 5E 5E 5E 41 31 63");
            sb.Append("5E 54 49 4D 45 7C 30 2E");
            sb.Append("38 38 7C 7C 7C 7C 7C 7C");
            sb.Append("7C 7C 7C 32 30 31 36 30");
            sb.Append("32 32 39 31 35 32 34 ");
            sb.Append("32 0D 03 44 37 0D 0A 02");
            sb.Append("36 52 7C 31 31 7C 5E 5E");
            sb.Append("5E 50 33 5E 41 52 45 41");
            sb.Append("7C 37 2E 36 7C 7C 7C 7C");
            sb.Append("7C 7C 7C 7C 7C 32 30 ");
            sb.Append("36 30 32 32 39 31 35 32");
            sb.Append("34 31 32 0D 03 33 45 0D");
            sb.Append("0A 02 37 52 7C 31 32 7C");
            sb.Append("5E 5E 5E 50 33 5E 54 49");
            sb.Append("4D 45 7C 31 2E 33 38 7C");
            sb.Append("7C 7C 7C 7C 7C 7C 7C 7C");
            sb.Append("32 30 31 36 30 32 32 39");
            sb.Append("31 35 32 34 31 32 0D 03");
            sb.Append("38 35 0D 0A 02 30 52 7C");
            sb.Append("31 33 7C 5E 5E 5E 41 30");
            sb.Append("5E 41 52 45 41 7C 37 36");
            sb.Append("2E 37 7C 7C 7C 7C 7C 7C");
            sb.Append("7C 7C 7C 32 30 31 36 30");
            sb.Append("32 32 39 31 35 32 34 31");
            sb.Append("32 0D 03 35 46 0D 0A 02");
            sb.Append("31 52 7C 31 34 7C 5E 5E");
            sb.Append("5E 41 30 5E 54 49 4D 45");
            sb.Append("7C 31 2E 34 37 7C 7C 7C");
            sb.Append("7C 7C 7C 7C 7C 7C 32 30");
            sb.Append("31 36 30 32 32 39 31 35");
            sb.Append("32 34 31 32 0D 03 36 46");
            sb.Append("0D 0A 02 32 52 7C 31 35");
            sb.Append("7C 5E 5E 5E 54 4F 54 41");
            sb.Append("4C 5E 41 52 45 41 7C 31");
            sb.Append("35 34 30 36 38 31 7C 7C");
            sb.Append("7C 7C 7C 7C 7C 7C 7C 32");
            sb.Append("30 31 36 30 32 32 39 31");
            sb.Append("35 32 34 31 32 0D 03 30");
            sb.Append("44 0D 0A 02 33 4C 7C 31");
            sb.Append("7C 4E 0D 03 30 36 0D 0A");
            sb.Append("04");

            try
            {
                // Removes the 05 and 04 pairs, i.e. the ENQ and EOT bytes around the records.
                Data = Data.Replace("05", "").Replace("04", "");
                Data = Util.HexString2Ascii(Data.Trim());
                // The loop bound skips the piece after the final LF; a message with no LF at all
                // yields no records.
                string[] dataPkt = Data.Split('\n');
                string labNo = "", strResult = "", paramName = "";
                // A fresh collector for each message; it shadows the field of the same name.
                Mac_Observation objMac = new Mac_Observation();
                for (int i = 0; i < dataPkt.Length - 1; i++)
                {
                    // Field 2 of the order line becomes the lab number for every later R line.
                    // This test comes first, so a line containing both O| and R| is treated as an
                    // order.
                    if (dataPkt[i].Contains("O|"))
                    {
                        labNo = dataPkt[i].Split('|')[2].Trim();
                    }
                    else if (dataPkt[i].Contains("R|"))
                    {
                        if (dataPkt[i].Contains("AREA"))
                        {
                            // The test code is the fourth ^-component of field 2. For example,
                            // "R|3|^^^X^AREA|12.5" gives name "X_Area" and reading "12.5", stored
                            // as Machine_X_Area.
                            paramName = (dataPkt[i].Split('|')[2].Split('^')[3]).Trim() + "_Area";
                            strResult = dataPkt[i].Split('|')[3].Trim();
                            objMac.LabNo = labNo;
                            objMac.Machine = Machine;
                            objMac.Param = Machine + "_" + paramName;
                            objMac.Suffix = "";
                            objMac.Reading = strResult;
                            objMac.AddRecord();
                        }
                        // Not an else: a line containing both AREA and TIME adds two records.
                        if (dataPkt[i].Contains("TIME"))
                        {
                            paramName = (dataPkt[i].Split('|')[2].Split('^')[3]).Trim() + "_Time";
                            strResult = dataPkt[i].Split('|')[3].Trim();
                            objMac.LabNo = labNo;
                            objMac.Machine = Machine;
                            objMac.Param = Machine + "_" + paramName;
                            objMac.Suffix = "";
                            objMac.Reading = strResult;
                            objMac.AddRecord();
                        }
                    }
                

                    if (objMac.dtRecord.Rows.Count > 0)
                    {
                        objMac.Insert();
                    }
                }
            }
            catch (Exception ex)
            {
                // A parse error, such as an R line with too few fields, abandons the rest of the
                // message. Records already passed to objMac.Insert inside the loop stay stored.
                DataLog dl = new DataLog();
                dl.strPrefix = "Exception";
                dl.GeneralLog(ex.Message);
            }
        }

        
        /// <summary>
        /// Sends a single ACK byte (06) on the shared port; it is called once per received chunk.
        /// </summary>
        private void SendACK()
        {
            byte[] retVal2 = Util.HexStringToByteArray("06");
            port.Write(retVal2, 0, retVal2.Length);
        }
    }
}
