/*
 * Reads serial data from the shared GlobalData port as hex text. It writes back a 06 byte per
 * chunk and keeps the buffer only while it begins with pair 02. Util.TakeHexFrames cuts whole
 * frames from the buffer, and Insert handles each frame. Insert removes fixed hex pairs, decodes
 * the rest to text, splits it on carriage returns and maps fixed field positions to eighteen
 * parameters, lab number at field 17. Readings lose their L and H letters and gather as rows in
 * the shared objObservation, which Insert stores through its own Insert method. load must run
 * first so the handler is attached.
 */
using System;
using System.IO.Ports;
using System.Data.Odbc;

namespace DataServer
{
    public class Koden3Part
    {
        SerialPort port = new SerialPort();
        /// <summary>
        /// Hex text of a frame still being received; frames may span several DataReceived calls.
        /// </summary>
        string msg = "";
        string Machine = "";
        string LabNo = "";
        string Param = "";
        string Reading = "";

        /// <summary>
        /// One instance for the whole class, so rows from every frame go into the same dtRecord.
        /// </summary>
        Mac_Observation objObservation = new Mac_Observation();

        /// <summary>
        /// Opens the shared port and then takes it from GlobalData, so the handler is attached to
        /// that port. Each extra call to load adds another handler.
        /// </summary>
        public void load()
        {

            Machine = Util.getApp("Machine");

            GlobalData.OpenPort();

            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);


        }
        /// <summary>
        /// Runs for each burst of bytes, reading all that is waiting. The chunk is shown as hex and
        /// as text, and acknowledged, before it is added to msg.
        /// </summary>
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!port.IsOpen) return;

            int bytes = port.BytesToRead;
            byte[] comBuffer = new byte[bytes];

          
            port.Read(comBuffer, 0, bytes);
            string sData = Util.ByteArrayToHexString(comBuffer).Trim();
            GlobalData.DisplayData(sData);
            GlobalData.DisplayDataReading((Util.HexString2Ascii(sData)));
            SendACK();
            msg = msg.Trim() + " " + sData.Trim();
            msg = msg.Trim();
            // A buffer that does not start with 02 is discarded, so bytes ahead of a frame start
            // never reach Insert.
            if (!msg.StartsWith("02"))
            {
                msg = "";
            }

            // Each whole frame, up to a pair "03", is handled; what follows is put back in msg, which
            // Insert clears, as the start of the next frame.
            string rest = msg;
            foreach (string frame in Util.TakeHexFrames(ref rest))
            {
                Insert(frame);
            }
            msg = rest;
        }

        /// <summary>
        /// Each field index below must exist. A frame with fewer fields throws, and the catch logs
        /// only the message.
        /// </summary>
        public void Insert(string Data)
        {
            msg = "";
            try
            {
                // Removes the listed pairs and every "20 20" run from the hex text before
                // decoding. Characters between the fields therefore do not reach the split.
                Data = Data.Replace("03", "").Replace("02", "").Replace("20 20", "").Replace("0A", "").Trim();

                string strData1 = Util.HexString2Ascii(Data.ToString());
                
                // Fields come from splitting on carriage return alone. Index 17 is the lab number
                // and indices 18 and 27 to 43 hold the readings.
                string[] strData = strData1.Split('\r');
                
                LabNo = strData[17].Trim();
                
                // With an empty lab number, nothing is added or stored for the frame.
                if (LabNo != "")
                {
                       
                        // Field 18 is read first. If the frame has fewer than 39 fields, its row
                        // is already in dtRecord when the read of field 38 throws.
                        Param = "WBC";
                        Reading = strData[18].Trim();

                        if (Reading != "")
                        {
                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Param;
                            objObservation.Suffix = "";
                            // Every L and H letter in the reading is removed, so 5.2H becomes 5.2.
                            // The same strip is applied to each parameter below.
                            objObservation.Reading = Reading.Replace("L","").Replace("H","");
                            objObservation.AddRecord();
                        }

                        // Fields 38 to 43 are read before fields 27 to 37, so a short frame fails
                        // here before any of the RBC group is read.
                        Param = "LY_PER";
                        Reading = strData[38].Trim();

                        if (Reading != "")
                        {
                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Param;
                            objObservation.Suffix = "";
                            objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                            objObservation.AddRecord();
                        }
                        Param = "MO_PER";
                        Reading = strData[39].Trim();

                        if (Reading != "")
                        {
                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Param;
                            objObservation.Suffix = "";
                            objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                            objObservation.AddRecord();
                        }

                        // Percent fields run from 38 to 40 and absolute counts from 41 to 43, in
                        // the order LY, MO, NE.
                        Param = "NE_PER";
                        Reading = strData[40].Trim();

                        if (Reading != "")
                        {
                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Param;
                            objObservation.Suffix = "";
                            objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                            objObservation.AddRecord();
                        }

                        Param = "LY_ABS";
                        Reading = strData[41].Trim();

                        if (Reading != "")
                        {
                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Param;
                            objObservation.Suffix = "";
                            objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                            objObservation.AddRecord();
                        }
                        Param = "MO_ABS";
                        Reading = strData[42].Trim();

                        if (Reading != "")
                        {
                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Param;
                            objObservation.Suffix = "";
                            objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                            objObservation.AddRecord();
                        }

                        Param = "NE_ABS";
                        Reading = strData[43].Trim();

                        if (Reading != "")
                        {
                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Param;
                            objObservation.Suffix = "";
                            objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                            objObservation.AddRecord();
                        }

                        // Fields 27 to 37 are read in order, one parameter each, up to PDW.
                        Param = "RBC";
                        Reading = strData[27].Trim();

                        if (Reading != "")
                        {
                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Param;
                            objObservation.Suffix = "";
                            objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                            objObservation.AddRecord();
                        }
                        // A field that is empty after Trim gives no row, and the next parameter is
                        // still read.
                        Param = "HGB";
                        Reading = strData[28].Trim();

                        if (Reading != "")
                        {
                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Param;
                            objObservation.Suffix = "";
                            objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                            objObservation.AddRecord();
                        }

                        Param = "HCT";
                        Reading = strData[29].Trim();

                        if (Reading != "")
                        {
                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Param;
                            objObservation.Suffix = "";
                            objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                            objObservation.AddRecord();
                        }
                        Param = "MCV";
                        Reading = strData[30].Trim();

                        if (Reading != "")
                        {
                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Param;
                            objObservation.Suffix = "";
                            objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                            objObservation.AddRecord();
                        }
                        Param = "MCH";
                        Reading = strData[31].Trim();

                        if (Reading != "")
                        {
                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Param;
                            objObservation.Suffix = "";
                            objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                            objObservation.AddRecord();
                        }

                        // Field 32; like the others, its row is skipped when the field is empty.
                        Param = "MCHC";
                        Reading = strData[32].Trim();

                        if (Reading != "")
                        {
                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Param;
                            objObservation.Suffix = "";
                            objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                            objObservation.AddRecord();
                        }

                        Param = "RDW_CV";
                        Reading = strData[33].Trim();

                        if (Reading != "")
                        {
                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Param;
                            objObservation.Suffix = "";
                            objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                            objObservation.AddRecord();
                        }
                        // Fields 34 to 37 finish the list with the platelet group.
                        Param = "PLT";
                        Reading = strData[34].Trim();

                        if (Reading != "")
                        {
                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Param;
                            objObservation.Suffix = "";
                            objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                            objObservation.AddRecord();
                        }
                        Param = "PCT";
                        Reading = strData[35].Trim();

                        if (Reading != "")
                        {
                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Param;
                            objObservation.Suffix = "";
                            objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                            objObservation.AddRecord();
                        }

                        Param = "MPV";
                        Reading = strData[36].Trim();

                        if (Reading != "")
                        {
                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Param;
                            objObservation.Suffix = "";
                            objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                            objObservation.AddRecord();
                        }

                        Param = "PDW";
                        Reading = strData[37].Trim();

                        if (Reading != "")
                        {
                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Param;
                            objObservation.Suffix = "";
                            objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                            objObservation.AddRecord();
                        }
                    
                    // Stores the rows gathered so far through Mac_Observation.Insert; this method
                    // does not clear dtRecord afterwards.
                    if (objObservation.dtRecord.Rows.Count > 0)
                    {
                        objObservation.Insert();
                    }
                }
            }
            catch (Exception E)
            {
                // Only E.Message is logged, not the lab number or frame text.
                DataLog pd = new DataLog();
                pd.GeneralLog(E.Message);
            }
        }

      

        /// <summary>
        /// Writes the byte 0x06 to the shared port once for each chunk read.
        /// </summary>
        private void SendACK()
        {
            byte[] array = Util.HexStringToByteArray("06");
            port.Write(array, 0, array.Length);
        }

    }
}
