using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace DataServer
{
    public class act_diff
        {
            System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();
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
                port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
            }



            /// <summary>
            /// Runs on the serial event thread for each chunk; the ACK is sent before the data is
            /// examined.
            /// </summary>
            void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
                {
                if (port.IsOpen)
                    {
                    int bytes = port.BytesToRead;
                    byte[] buffer = new byte[bytes];
                    port.Read(buffer, 0, bytes);
                    string strOut = Util.ByteArrayToHexString(buffer).Trim();
                    GlobalData.DisplayData(strOut);
                    GlobalData.DisplayDataReading(Util.HexString2Ascii(strOut));
                    SendACK();

                    msg = msg.Trim() + " " + strOut.Trim();
                    msg = msg.Trim();
                    // Data that does not begin with a start byte cannot form a message; drop it.
                    if (!msg.StartsWith("02") && !msg.StartsWith("01"))
                        msg = "";
                   
                    if (msg.StartsWith("02") && msg.EndsWith("03"))
                        {
                        Insert(msg);  
                        msg = "";
                    }
                    if (msg.StartsWith("01") && msg.EndsWith("04"))
                    {
                       DataLog dl=new DataLog ();
                       dl.strPrefix="01";
                       dl.GeneralLog("01");
                       Insert(msg);  
                        msg = "";
                    }
                }
                }
            /// <summary>
            /// Parses a complete message into CR-separated lines; fewer than 40 lines makes s[i]
            /// throw, and the exception is logged with nothing saved.
            /// </summary>
            public void Insert(string Data)
                {
                try
                {
                        msg = "";
                        Data = Data.Replace("05", "").Replace("04", "").Trim();

                        Data = Util.HexString2Ascii(Data);
                        string[] s = Data.Split('\r');
                        string labno="";
                        string param = "";

                        string result = "";

                        int count = 1;
                        Mac_Observation obs=new Mac_Observation();

                        labno = s[2].Trim();
                        for (int i = 6; i < 40; i++)
                        {

                            if (!s[i].Contains("....."))
                            {
                                obs.LabNo = labno.Trim();
                                obs.Machine = Machine.Trim();
                                param = count.ToString();
                                obs.Param = Machine + "_" + param;
                                // Removes '*' and the H/L flags, then rounds to 2 decimal places.
                                result = s[i].Replace("*", "").Replace("H", "").Replace("L", "").Trim();
                                result = Util.GetString(Math.Round(Util.GetDouble(result), 2));
                                result = result.Trim();
                                obs.Reading = result.Trim();
                                // With an empty lab number no record is added and count stays at
                                // 1.
                                if (labno != "") {
                                    if (obs.Reading != "") obs.AddRecord();
                                    count++;
                                    result = "";
                                }
                            }
                        }
                        if(obs.dtRecord.Rows.Count>0)obs.Insert();
                    
                        count = 1;
                    }
                    catch (Exception ex)
                    {
                        DataLog dl = new DataLog();
                        dl.strPrefix = "exceptioninsert";
                        dl.GeneralLog(ex.ToString());
                    }
               
            }

            /// <summary>
            /// Writes a single ACK byte (06), without logging it.
            /// </summary>
            private void SendACK()
                {
                byte[] ack = Util.HexStringToByteArray("06");
               
                port.Write(ack, 0, ack.Length);
              
                
        }
        }
    
}
