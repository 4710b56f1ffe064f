/*
 * Collects serial chunks as hex text, acknowledging each one with 06, until the buffer starts with
 * 05 and ends with 04. Insert then reads the ASCII lines, taking lab numbers from O| lines and
 * parameter values from R| lines, and stores all rows through one Mac_Observation.
 */
using DataServer.MODEL;
using System.IO.Ports;

public class XP100_NewApp{
        SerialPort port = new SerialPort();
        string msg = "";
        string Machine = "";
        string LabNo = "";
        string Param = "";
        string Reading = "";

        Mac_Observation objObs = new Mac_Observation();

        public void load()
        {
            Machine = Util.getApp("Machine");
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }

        void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!port.IsOpen) return;
            int bytes = port.BytesToRead;
            byte[] comBuffer = new byte[bytes];
            port.Read(comBuffer, 0, bytes);
            string d = Util.ByteArrayToHexString(comBuffer).Trim();
            GlobalData.DisplayData(d);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(d));
            SendACK();
            msg = msg.Trim() + " " + d.Trim();
            msg = msg.Trim();
            if (!msg.StartsWith("05")) {
                msg = "";
            }
            if (msg.StartsWith("05") && msg.EndsWith("04"))
            {
                Insert(msg);
                msg = "";
            }
        }
        public void Insert(string Data)
        {
            try
            {
                msg = "";
                // The 05 and 04 pairs are not removed here, so they stay in the ASCII text as
                // characters, and the lines are split on '\r'.
                Data = Util.HexString2Ascii(Data);
                string[] Line = Data.Split('\n');
                Line = Data.Split('\r');
                string LabNo = "";
                string Param = "";
                string d = "";

                Mac_Observation objMac = new Mac_Observation();

                // Scanning starts at the fourth line. LabNo keeps the value from the last O| line,
                // so each R| line is filed under the most recent order, and R| lines that come
                // before any O| line are skipped.
                for (int i = 3; i < Line.Length; i++)
                {
                    if (Line[i].Contains("O|"))
                    {
                        // Seven characters are taken from offset 8 of component index 2, so
                        // ABCDEFGH1234567 gives 1234567.
                        LabNo = Line[i].Split('|')[3].Split('^')[2].Substring(8, 7).Trim();
                    }
                    if (Line[i].Contains("R|"))
                    {
                        Param = Line[i].Split('|')[2].Split('^')[4];
                        // The characters %, ! and Z are removed from the value, so 12.3% becomes
                        // 12.3.
                        d = Line[i].Split('|')[3].Replace("%", "").Replace("!", "").Replace("Z", "").Trim();
                        objMac.LabNo = LabNo;
                        objMac.Machine = Machine;
                        objMac.Param = Machine + "_" + Param;
                        objMac.Suffix = "";
                        objMac.Reading = d;
                        if (LabNo != "")
                        {
                            if (objMac.Reading != " ")
                                objMac.AddRecord();
                        }
                    }
                }
                if(objMac.dtRecord.Rows.Count>0)

                
                objMac.Insert();
            }
            catch (System.Exception ex)
            {
                GlobalData.DisplayData("Insert error: " + ex.Message);


            }
        }
        void SendACK()
        {
            byte[] ACK = Util.HexStringToByteArray("06");
            port.Write(ACK, 0, ACK.Length);
        }
    
}
