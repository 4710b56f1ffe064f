/*
 * Receives result frames from a serial analyser, acknowledges every chunk of bytes, and stores the
 * readings of complete result frames. load attaches port_DataReceived to the shared port. The
 * handler keeps a running hex buffer in msg, and once a whole frame passes validateMsg it hands
 * the buffer to Insert. Insert clears msg, cuts fixed-position fields from each '!'-separated
 * record and writes them through Mac_Observation.
 */
using System;
using System.IO.Ports;
using MySql.Data;
using MySql.Data.MySqlClient;
using System.Windows;
using System.Data;
using System.Timers;

namespace DataServer
{
    public class Vitros250_MM
    {
        SerialPort port = new SerialPort();
        DataTable dtRef = null;
        string msg = "";
        string Machine = "";
       
        Mac_Observation objMac = new Mac_Observation();
        public void load()
        {
            Machine = Util.getApp("Machine");

            GlobalData.DtrEnable = true;
            GlobalData.OpenPort();
            // port is taken from GlobalData only after OpenPort, so the handler is attached to the
            // opened shared port and not to the SerialPort created with the field.
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }

        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (!port.IsOpen) return;
                 // All waiting bytes are read at once. A frame may arrive over several events, so
                 // chunks are joined in msg as space-separated hex pairs, e.g. '21 30'.
                 int iq = port.BytesToRead;
                byte[] b = new byte[iq];
                port.Read(b, 0, iq);
                string str = Util.ByteArrayToHexString(b).Trim();
                GlobalData.DisplayData(str);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(str));
                // The acknowledgement goes out for every chunk, before any check on the buffer.
                SendACK();
                msg = msg.Trim() + " " + str.Trim();
                msg = msg.Trim();
                // A complete frame that is not a result ("!000a") is dropped.
                if (!msg.StartsWith("21") || (!msg.StartsWith("21 30 30 30 61") && msg.EndsWith("0D 0A"))) 
                    msg = "";
                // A whole frame starts with the result header and ends in CR LF (0D 0A); msg is
                // cleared by Insert, not here.
                if (msg.StartsWith("21 30 30 30 61") && msg.EndsWith("0D 0A"))
                {
                    if (validateMsg(msg.ToString()))
                    {
                        new DataLog { strPrefix = "DataLength" }.GeneralLog(msg.Length.ToString());

                        Insert(msg);
                        
                    }
                }
            }
            catch (Exception ex)
            {
                new DataLog { strPrefix = "Exception" }.GeneralLog(ex.Message);
            }
        }

        /// <summary>
        /// Converts the frame to text, turns LF into a space and splits at CR. The frame is valid
        /// as soon as one trimmed line longer than four characters has 'h' at index 4.
        /// </summary>
        private bool validateMsg(string msg)
        {
            msg = Util.HexString2Ascii(msg);
            msg = msg.Replace('\n', ' ');
            string[] msgs = msg.Split('\r');
            for (int i = 0; i < msgs.Length; i++)
            {
                if ( msgs[i].Trim().Length>4)
                {
                    if((msgs[i]).Trim().Substring(4,1)=="h")
                    return true;
                    
                }
            }
            return false;
        }

        /// <summary>
        /// After conversion the frame is split at '!', so arrData[0] is the empty text before the
        /// leading '!'. The lab number comes once from characters 28–40 of the first record. Each
        /// record gives a test code at 43–44 and a reading at 65–68. A record too short throws, the
        /// exception is logged, and nothing from the frame is stored.
        /// </summary>
        public void Insert(string Data)
        {
            msg = "";
            Data = Util.HexString2Ascii(Data.Trim());
            try
            {
                Data = Data.Replace("0D 0A", "").Replace("20 20", "").Replace("30 30", "");
                string[] arrData = Data.Split('!');
                string LabNo = "";
                string Reading = "";
                string Test = "";
                LabNo = arrData[1].Substring(0 +28, 13).Trim();
                Mac_Observation objMac = new Mac_Observation();
                for (int i = 1; i < arrData.Length; i++)
                {
                    Test = arrData[i].Substring(43, 2).Trim();
                    
                    Reading = arrData[i].Substring(0 +65, 4).Trim();
                    if (Reading != "99999.99")
                    {
                    objMac.LabNo = LabNo;
                    objMac.Machine = Machine;
                    // For example, machine 'V' and test 'GL' give the parameter 'V_GL'.
                    objMac.Param = Machine + "_" + Test;

                        objMac.Suffix = "";
                        objMac.Reading = Math.Round( Util.GetDouble(Reading),2).ToString();
                        objMac.AddRecord();
                }

                }
                // Every record of the frame goes out in one Insert call; a frame with no rows
                // writes nothing.
                if (objMac.dtRecord.Rows.Count > 0)
                { objMac.Insert(); }      
            }
            catch (Exception ex)
            {
                new DataLog { strPrefix = "Exception" }.GeneralLog(ex.Message);
            }
        }

        private void SendACK()
        {
            byte[] ack = Util.HexStringToByteArray("06");
            port.Write(ack, 0, ack.Length);

        }

    }
}
