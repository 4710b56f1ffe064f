using System;
using System.Linq;
using System.IO.Ports;
    /// <summary>
    /// Serial driver for a Lis-style analyser: ACKs each chunk and processes the buffer once it
    /// ends with the bytes "|M|" followed by CR.
    /// </summary>
    public class Autora
    {
        #region Declaration
        SerialPort port = new SerialPort();
        string msg = "";
        string Machine = "";
        string LabNo = "", Param = "", Reading = "";
        DataLog dd = new DataLog();
        Mac_Observation objObs = new Mac_Observation();
        #endregion

        #region ProgramStart
        public void load()
        {
            Machine = Util.getApp("Machine");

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
            if (port.IsOpen != true)
                return;
            int bytes = port.BytesToRead;

            byte[] comBuffer = new byte[bytes];

            port.Read(comBuffer, 0, bytes);

            string data = Util.ByteArrayToHexString(comBuffer).Trim();
            GlobalData.DisplayData(data);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(data));

            SendACK();
            msg = msg.Trim() + " " + data.Trim();
            msg = msg.Trim();

            // No start marker is checked, so any bytes received before the terminator become part
            // of the message.
            if (msg.EndsWith("7C 4D 7C 0D"))
            {
                Insert(msg);
                msg = "";
            }
        }
        #endregion

        #region Implement functionality

        public void Insert(string Data)
        {
            msg = "";
            //05 02 48 7C 5C 5E 5E 5E 7C 7C 5E 5E 7C 50 7C 31 7C 7C 32 33 30 36 31 31 7C 7C 20 0D 4F 7C 32 7C 20 20 20 20 20 31 32 32 32 7C 7C 52 7C 47 4C 55 2D 43 7C 31 30 30 7C 6D 67 2F 64 4C 7C 7C 2E 20 0D 52 7C 32 7C 5E 5E 5E 47 4C 55 2D 43 7C 31 30 30 7C 6D 67 2F 64 4C 7C 7C 20 0D 52 7C 33 7C 5E 5E 5E 43 48 4F 2D 43 7C 32 31 30 32 2C 37 7C 6D 67 2F 64 4C 7C 7C 20 0D 4C 7C 31 7C 30 0D 15
            try
            {
                Data = Data.Replace("05", "").Replace("04", "").Trim();
                Data = Util.HexString2Ascii(Data);
                string[] strArr = Data.Split('\r');
                string LabNo = "", Reading = "", TestName = "";
                Mac_Observation objMac = new Mac_Observation();

                // The last two CR-separated pieces are skipped, which in the sample are the L
                // record and the trailing NAK.
                for (int i = 0; i < strArr.Length - 2; i++)
                {
                    // The order record may follow a CR, an STX or a frame digit.
                    if (strArr[i].Contains("O|"))
                    {
                        LabNo = strArr[i].Split('|')[2].Split('^')[0].Trim() ;                        
                    }
                    // Only R records that contain the text "Autora" are stored; readings of "----"
                    // are skipped.
                    if(strArr[i].Contains("R|") && strArr[i].Contains("Autora"))
                    {
                        TestName = strArr[i].Split('|')[2].Trim();
                        Reading = strArr[i].Split('|')[3].Trim();
                        objMac.LabNo = LabNo;
                        objMac.Machine = Machine;
                        objMac.Param = Machine +"_"+ TestName;
                        objMac.Suffix = "";
                        objMac.Reading = Reading;
                        if(objMac.Reading!="----") 
                            objMac.AddRecord();
                    }
                }
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    dd.strPrefix = "BarcodeDetails";
                    // Logs only the last lab number seen, even when the message held several
                    // samples.
                    dd.GeneralLog(DateTime.Now.ToString("dd:MM:yyyy:HH:mm:ss")   + " =>  " + LabNo);

                    objMac.Insert();
                }
            }
            catch (Exception ex)
            {
                dd.strPrefix = "EXceptioninsert";
                dd.GeneralLog(ex.ToString());
            }
        }

        void SendACK()
        {
            byte[] comBuffer = Util.HexStringToByteArray("06");
            port.Write(comBuffer, 0, comBuffer.Length);
        }
        #endregion
    }
