/*
 * Collects an analyzer's serial output as hex text and acknowledges each chunk. Once a buffered
 * frame is complete and long enough, it decodes the frame's lines into lab number, parameter and
 * reading rows and stores them. load must run first: it opens the shared port and attaches
 * port_DataReceived, which grows msg and hands complete frames to Insert. msg and LabNo are
 * fields, so both carry over between events and between frames.
 */
using System;
using System.IO.Ports;

namespace DataServer
{
    public class NOVACRT
    { 
        #region connection
        SerialPort port = new SerialPort();
        string msg = "";
        string Machine = "";
        string LabNo = "";
        string Param="";
        string Reading = "";
        Mac_Observation objObs = new Mac_Observation();
        
        public void load()
        {
                 Machine = Util.getApp("Machine");  
                 GlobalData.OpenPort();
                 port = GlobalData.comPort;
                 port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }
        #endregion

        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!port.IsOpen) return;
            int byteCount = port.BytesToRead;
            byte[] buffer = new byte[byteCount];
            port.Read(buffer, 0, byteCount);
            string hexData = Util.ByteArrayToHexString(buffer).Trim();
            GlobalData.DisplayData(hexData);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(hexData));
            // The ACK byte 06 is written after every chunk is read, before the code knows whether
            // the frame is complete.
            SendACK();
            
            #region Processing
            msg = msg.Trim() + " " + hexData.Trim();
                msg = msg.Trim();
                // Text gathered before a 02 start byte is dropped, so a frame is only buffered
                // from its start.
                if (!msg.StartsWith("02"))
                {
                    msg = "";
                }                      
                DataLog dl = new DataLog();
                // The length counts hex text at about three characters per byte, so 1250
                // characters is roughly 417 bytes; a frame that ends in 0D 0A but is shorter keeps
                // buffering.
                if (msg.StartsWith("02") && msg.EndsWith("0D 0A") && msg.Length > 1250)
                {
                    dl.strPrefix = "IMSERTLOG"; dl.GeneralLog(msg + "\n msg length=> " + msg.Length);
                    Insert(msg);
                    msg = "";
                }
            #endregion
        }

        #region Save
        public void Insert(string Data)
        {
            try
            {
                 msg ="";               
                Mac_Observation objMac = new Mac_Observation();
                Data= Util.HexString2Ascii(Data);             
                var lines = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
                // The last piece after the final CR LF is never parsed.
                for (int i = 0; i < lines.Length - 1; i++)
                {
                    // The first character of each line is skipped before the line is tested for
                    // the P, R or C record marks.
                    if (lines[i].Substring(1).StartsWith("1P"))
                    {
                        // LabNo stays set from this P line for later R or C lines, including lines
                        // in a later frame that has no P line of its own.
                        LabNo = lines[i].Split('\\')[3].Trim();
                    }
                    else if (lines[i].Substring(1).StartsWith("1R") || lines[i].Substring(1).StartsWith("1C"))
                    {
                        // In an R or C line, the second and third backslash fields become the
                        // parameter and reading; the parameter is stored prefixed with the machine
                        // name.
                        Param = lines[i].Split('\\')[1].Trim();
                        Reading = lines[i].Split('\\')[2].Trim();
                        objMac.Machine = Machine.Trim();
                        objMac.LabNo=LabNo.Trim();                      
                        objMac.Param = Machine + "_" + Param.Trim();
                        objMac.Reading = Reading.Trim();
                        objMac.Suffix = "";
                        objMac.AddRecord();                       
                    }
                }
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                    objMac.dtRecord.Clear();
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a line with too few backslash fields, is logged, and the
                // rows gathered in this call are not inserted.
                DataLog dl = new DataLog();
                dl.strPrefix="error"; dl.GeneralLog(ex.ToString());
            }
        }
        #endregion
        private void SendACK()
        {
            byte[] sendString;
            sendString = Util.HexStringToByteArray("06");
            port.Write(sendString, 0, sendString.Length);
        }
    }
}
