/*
 * Collects records from the analyzer on the shared serial port and turns each one into observation
 * rows. load takes the port that GlobalData opens and subscribes port_DataReceived. That handler
 * acknowledges every chunk and appends it to msg as spaced hex. Once the buffer starts with 33 39
 * and ends with 0D, it passes the buffer to Insert. Insert converts the hex back to text, reads
 * fixed line and comma-field positions, fills objObservation once per non-empty reading, and then
 * calls objObservation.Insert for the whole record.
 */
using System;
using System.IO.Ports;

namespace DataServer
{
    public class CLNITEKUrineAnalyzer
    {
        /// <summary>
        /// load replaces this with GlobalData.comPort, so the instance created here is never read
        /// or written.
        /// </summary>
        SerialPort port = new SerialPort();
        /// <summary>
        /// Hex text of the record being assembled, as space-separated byte pairs; it is cleared
        /// after a complete record and again inside Insert.
        /// </summary>
        string msg = string.Empty;
        string Machine = string.Empty;
        string LabNo = string.Empty;
        string Param = string.Empty;
        string Reading = string.Empty;
        /// <summary>
        /// One instance is shared by every record, and each of its fields is set again before every
        /// AddRecord call.
        /// </summary>
        Mac_Observation objObservation = new Mac_Observation();
        /// <summary>
        /// Must run before data arrives, since Machine is read here and is the prefix of every
        /// parameter name.
        /// </summary>
        public void load()
        {
            Machine = Util.getApp("Machine");
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += port_DataReceived;
        }

        void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!port.IsOpen) return;
            int dataLength = port.BytesToRead;
            byte[] data = new byte[dataLength];
            port.Read(data, 0, dataLength);
            string hexdata = Util.ByteArrayToHexString(data).Trim();
            GlobalData.DisplayData(hexdata);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(hexdata));
            // The acknowledgement goes out for every chunk, before the code knows whether the
            // record is complete.
            SendACK();
            msg = msg.Trim() + " " + hexdata.Trim();
            msg = msg.Trim();
            // A buffer that does not open with "33 39" is dropped, so a chunk that arrives
            // mid-record discards everything collected before it. A lone first byte 33 is kept.
            if (!msg.StartsWith("33 39") && msg != "33")
            {
                msg = "";
            }
            // A record counts as complete as soon as the buffer ends with byte 0D, whatever came
            // before it.
            if (msg.StartsWith("33 39") && msg.EndsWith("0D"))
            {
                Insert(msg);
                msg = "";
            }
        }

        public void Insert(string Data)
        {
            msg = "";
            try
            {
                // Remove(0, 5) drops the first five hex characters, the leading "33 39". Each "2C
                // 2C" pair becomes one 0D byte, which HexString2Ascii turns into the carriage
                // return the next Split uses, so every such point starts a new line.
                Data = Data.Remove(0, 5).Replace("2C 2C", "0D").Trim();
                string hexString = Util.HexString2Ascii(Data.ToString());
                string[] strArr = hexString.Split('\r');
                // Field 4 of the first line is the lab number; for "a,b,c,d,L100" it is "L100". A
                // shorter line throws, and the catch logs it.
                LabNo = strArr[0].Split(',')[4];
                if (!LabNo.Contains("NULL") && LabNo != "")
                {
                    // Fields 3 and 4 of the second line are colour and clarity, saved under fixed
                    // names such as Machine + "_Color".
                    Reading = strArr[1].Split(',')[3];
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_Color";
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading;
                        objObservation.AddRecord();
                    }
                    Reading = strArr[1].Split(',')[4];
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_Clarity";
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading;
                        objObservation.AddRecord();
                    }
                    // Fields 5 and 8 of the second line hold parameter names, each followed by its
                    // reading; a pair is kept only when both are non-empty.
                    Param = strArr[1].Split(',')[5];
                    Reading = strArr[1].Split(',')[6];
                    if (Reading != "" && Param != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading;
                        objObservation.AddRecord();
                    }
                    Param = strArr[1].Split(',')[8];
                    Reading = strArr[1].Split(',')[9];
                    if (Reading != "" && Param != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading;
                        objObservation.AddRecord();
                    }
                    for (int i = 2; i <= 6; i++)
                    {
                        Param = strArr[i].Split(',')[0];
                        Reading = strArr[i].Split(',')[1];
                        if (Reading != "" && Param != "")
                        {
                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Param;
                            objObservation.Suffix = "";
                            objObservation.Reading = Reading;
                            objObservation.AddRecord();
                        }
                    }
                    Param = strArr[6].Split(',')[3];
                    Reading = strArr[6].Split(',')[4];
                    if (Reading != "" && Param != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("E.U./dL","");
                        objObservation.AddRecord();
                    }
                    objObservation.Insert();
                }
            }
            catch (Exception x)
            {
                // Only the exception message is written to the general log, and
                // objObservation.Insert is skipped for that record.
                DataLog log = new DataLog();
                log.GeneralLog(x.Message);
            }
        }
        private void SendACK()
        {
            byte[] cmd = Util.HexStringToByteArray("06");
            port.Write(cmd, 0, cmd.Length);
        }
    }
}
