/*
 * Collects transmissions framed by ENQ (05) and EOT (04) from the shared serial port and stores
 * the pipe-delimited results in them. port_DataReceived acknowledges each chunk and drops anything
 * before the first 05. When the text ends with 04, it hands the text to Insert and clears msg.
 * Insert reads order lines for the sample number and result lines for the test name and value.
 */
using System;
using System.IO.Ports;


    public class KX21sigma
    {
        SerialPort port = new SerialPort();
        String msg = "";
        string Machine = "";
        string LabNo = "", Param = "", Reading = "";
        Mac_Observation objObs = new Mac_Observation();


        public void load()
        {
            Machine = Util.getApp("Machine");
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += port_DataReceived;
        }


        void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (port.IsOpen)
            {
                int count = port.BytesToRead;

                byte[] bytes = new byte[count];

                port.Read(bytes, 0, count);

                string bytesString = Util.ByteArrayToHexString(bytes).Trim();
                GlobalData.DisplayData(bytesString);

                GlobalData.DisplayDataReading(Util.HexString2Ascii(bytesString));

                SendACK();
                msg = msg.Trim() + " " + bytesString.Trim();
                msg = msg.Trim();

                // Text before the first 05 token is cut off; if there is no 05, the text is
                // cleared.
                if (!msg.StartsWith("05"))
                {
                    int start = msg.IndexOf("05");
                    msg = start >= 0 ? msg.Substring(start) : "";
                }

                // The transmission is complete only when a chunk ends in 04.
                if (msg.StartsWith("05") && msg.EndsWith("04"))
                {
                    Insert(msg);
                    msg = "";
                }
            }
        }



        public void Insert(string Data)
        {
            try
            {
                Data = Util.HexString2Ascii(Data);

                // Records are separated by CR; the first two are not examined.
                String[] testLine = Data.Split('\r');

                string sLabNo = "";

                // This local hides the objObs field, so each transmission collects its rows in a
                // fresh object.
                Mac_Observation objObs = new Mac_Observation();

                for (int i = 2; i < testLine.Length; i++)
                {
                    try
                    {
                        // An O line sets the sample number used by the R lines that follow it.
                        if (testLine[i].StartsWith("O|"))
                        {
                            // The sample number is at most the first eight characters of field 2.
                            string sField = testLine[i].Split('|')[2];
                            sLabNo = sField.Substring(0, Math.Min(8, sField.Length)).Trim();
                        }
                        else if (testLine[i].Contains("R|"))
                        {
                            // The test name is component 6 of field 2: "R|1|^^^^^^WBC|7.2|" gives
                            // WBC and the reading 7.2, stored as Machine_WBC.
                            string sTest = testLine[i].Split('|')[2].Split('^')[6].Trim();
                            string sResult = testLine[i].Split('|')[3];

                            objObs.LabNo = sLabNo;
                            objObs.Param = Machine + "_" + sTest;
                            objObs.Machine = Machine;
                            objObs.Reading = sResult;

                            // Results are kept only once a sample number is known and when the
                            // value is not "----".
                            if (sLabNo != "")
                            {
                                if (objObs.Reading != "----")
                                {
                                    objObs.AddRecord();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A malformed line is logged and skipped; the rest of the transmission is
                        // still read.
                        DataLog dlLog = new DataLog();
                        dlLog.GeneralLog(ex.Message);
                    }
                }

                if (objObs.dtRecord.Rows.Count > 0)
                {
                    // The rows are inserted in one call and then cleared.
                    objObs.Insert();
                    objObs.dtRecord.Clear();
                }
            }
            catch (Exception ex)
            {
                DataLog dlLog = new DataLog();
                dlLog.GeneralLog(ex.Message);
            }
        }

        private void SendACK()
        {
            byte[] bytes = Util.HexStringToByteArray("06");
            port.Write(bytes, 0, bytes.Length);
        }

    }
