using System;
using System.Linq;
using System.IO.Ports;
using System.Net.Sockets;
using System.Data;

    /// <summary>
    /// Serial driver for an ASTM-style analyser: the buffer is kept only while it starts with ENQ
    /// (05) and is processed once it ends with EOT (04).
    /// </summary>
    public class AutoQuant100
    {
        #region Declaration
        SerialPort port = new SerialPort();
        DataTable dtRef = null;
        string msg = "";
        string Machine = "";
        Mac_Observation objMac = new Mac_Observation();
        #endregion

        #region ProgramStart
        public void load()
        {
            Machine = Util.getApp("Machine");
            GlobalData.DtrEnable = true;

            //Open comport   
            GlobalData.OpenPort();

            //Assign opened port for working
            port = GlobalData.comPort;

            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }
        #endregion

        #region Common Function

        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (port.IsOpen != true)
                    return;
                int bytes = port.BytesToRead;

                byte[] comBuffer = new byte[bytes];

                port.Read(comBuffer, 0, bytes);

                string data = Util.ByteArrayToHexString(comBuffer).Trim();
                GlobalData.DisplayData(data);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(data));

                // Every chunk is acknowledged, and a complete message gets a second ACK.
                SendACK();
                msg = msg.Trim() + " " + data.Trim();
                msg = msg.Trim();

                if (!msg.StartsWith("05"))
                {
                    msg = "";
                }

                if ((msg.StartsWith("05") && msg.EndsWith("04")))
                {
                    SendACK();
                    Insert(msg);
                }
            }
            catch (Exception ex)
            {
                DataLog objlog = new DataLog { strPrefix = "Exception" };
                objlog.GeneralLog(ex.Message);
            }
        }
        #endregion

        #region Implement functionality
        /* Sample Data
         * 05 02 48 7C 5C 5E 5E 5E 7C 7C 5E 5E 7C 50 7C 31 7C 7C 30 32 31 32 39 30 31 37 31 32 36 37 35 39 0D 30 41 0D 02 4F 7C 31 7C 20 20 20 20 20 20 37 37 31 32 30 31 7C 7C 52 7C 43 43 52 2D 45 7C 31 30 32 2C 30 30 30 7C 6D 67 2F 64 4C 7C 7C 20 7C 4E 7C 20 7C 46 7C 20 20 20 20 20 20 20 20 20 20 20 20 7C 20 20 20 20 20 20 20 20 20 20 20 20 20 20 7C 7C 7C 7C 31 43 35 42 36 30 42 32 39 30 35 7C 30 31 32 35 31 30 35 06 34 45 0D 02 52 7C 31 7C 5E 5E 5E 43 43 52 2D 45 7C 31 30 32 2C 30 30 30 7C 6D 67 2F 64 4C 7C 7C 0D 02 4C 7C 31 0D 03 32 39 0D 0A 05
         */

        public void Insert(string Data)
        {
            DataLog dlog = new DataLog { strPrefix = "DATA RECEIVE" };
            dlog.GeneralLog(Data);
            msg = "";
            try
            {
                // Control bytes are removed and STX is turned into CR so each record splits on
                // '\r'. Replace works on the hex text, so a "05", "04" or "02" formed across the
                // space between two bytes would also be changed.
                Data = Data.Replace("05", "").Replace("04", "").Replace("02", "0D");
                Data = Util.HexString2Ascii(Data.Trim());
                string[] strArr = Data.Split('\r');
                string LabNo = "";
                string Reading = "";
                string TestName = "";
                Mac_Observation objMac = new Mac_Observation();
                // The last piece after the final CR is skipped.
                for (int i = 0; i < strArr.Length - 1; i++)
                {
                    if (strArr[i].Split('|')[0].EndsWith("H"))
                    {
                        // The lab number is taken from the fifth field of the H record, third '^'
                        // component, and applies to every R record that follows it.
                        LabNo = strArr[i].Split('|')[4].Split('^')[2].Trim();
                    }
                    else if (strArr[i].Split('|')[0].EndsWith("R"))
                    {
                        // The test name is the second '^' component of the R record's third field;
                        // the reading is the fourth field.
                        TestName = strArr[i].Split('|')[2].ToString().Split('^')[1].Trim();
                        Reading = strArr[i].Split('|')[3].Trim();
                        objMac.LabNo = LabNo;
                        objMac.Machine = Machine;
                        objMac.Param = Machine + "_" + TestName;
                        objMac.Suffix = "";
                        objMac.Reading = Reading;
                        objMac.AddRecord();
                    }
                }
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                }
            }
            catch (Exception ex)
            {
                DataLog objlog = new DataLog { strPrefix = "Exception" };
                objlog.GeneralLog(ex.Message);
            }
        }

        void SendACK()
        {
            byte[] comBuffer = Util.HexStringToByteArray("06");
            port.Write(comBuffer, 0, comBuffer.Length);
        }

        #endregion
    }
