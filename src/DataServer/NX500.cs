/*
 * Reads an analyzer's serial output as hex text and acknowledges each chunk. When a buffer runs
 * from a 02 byte to a 03 byte, it decodes the buffer into one lab number with a list of parameter
 * readings and stores them. load opens the shared port with DTR enabled and wires
 * port_DataReceived, which grows msg and passes complete frames to Insert. Insert clears msg
 * before parsing. Errors in either step are logged by message only.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Data;

namespace DataServer
{
     public class NX500
    {
        #region Variable Declaration
        SerialPort port = new SerialPort();
        DataTable dtRef = null;
         string msg = "";
        string Machine = "";
        Mac_Observation objMac = new Mac_Observation();  
        #endregion 
        #region Port Open and Initial settings
        public void load()
        {
            Machine = Util.getApp("Machine");
            // DtrEnable is set before OpenPort is called, so the setting is in place when the port
            // opens.
            GlobalData.DtrEnable = true;
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }       
        #endregion     
        #region port_DataReceived
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (!port.IsOpen) return;
                int byteCount = port.BytesToRead;
                byte[] buffer = new byte[byteCount];
                port.Read(buffer, 0, byteCount);
                string hexData = Util.ByteArrayToHexString(buffer).Trim();
                GlobalData.DisplayData(hexData);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(hexData));
                SendACK();
                msg = msg.Trim() + " " + hexData.Trim();  
                msg = msg.Trim();
                // Anything received before a 02 byte is discarded.
                if (!msg.StartsWith("02"))
                    msg = "";
                // msg is not cleared here; Insert empties it as its first step.
                if (msg.StartsWith("02") && msg.EndsWith("03"))
                {
                    Insert(msg);
                   
                }
            }
            catch (Exception ex)
            {
                DataLog dl = new DataLog();
                dl.strPrefix = "Exception";
                dl.GeneralLog(ex.Message);
            }

        } 
        #endregion
        #region Function Insert
        public void Insert(string Data)
        {
            msg = "";
            try
            {
                // Control bytes 05, 04, 02 and 03 are removed from the spaced hex text before the
                // text is turned into ASCII.
                Data = Data.Replace("05", "").Replace("04", "").Replace("02", "").Replace("03", "");
                Data = Util.HexString2Ascii(Data.Trim());
                string hospital_name = "";
                string param = "";
                string reading = "";
                // Positions are fixed: characters 23 to 44 hold the lab number and results start
                // at character 47. A shorter text throws, and the exception is logged.
                hospital_name = Data.Substring(23, 22).Trim();
                // The local objMac hides the field, so each frame starts with an empty row set.
                Mac_Observation objMac = new Mac_Observation();
                objMac.LabNo = hospital_name;
                Data = Data.Substring(47);
                // Results are separated by " 1 "; the last piece is never parsed.
                string[] lines = System.Text.RegularExpressions.Regex.Split(Data, " 1 ");
                for (int i = 0; i < lines.Length - 1; i++)
                {
                    if (lines[i].Contains("-P"))
                    {
                        // Spaces, "=" and "mg/dl" are removed, and the piece is split on "-P". For
                        // example, "GLU -P 95 mg/dl" becomes "GLU-P95", which gives parameter GLU
                        // and reading 95.
                        string[] d = System.Text.RegularExpressions.Regex.Split(lines[i].Replace(" ", "").Replace("=", "").Replace("mg/dl", ""), "-P");
                        param = d[0].Trim();
                        reading = d[1].Trim();
                        // Digits are stripped from the parameter name, so "2GLU" becomes "GLU".
                        param = System.Text.RegularExpressions.Regex.Replace(param, "[0-9]", string.Empty);
                        objMac.Machine = Machine;
                        objMac.Param = Machine + "_" + param;
                        objMac.Suffix = "";
                        objMac.Reading = reading.Replace("U/l", "");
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
                DataLog dl = new DataLog();
                dl.strPrefix = "Exception";
                dl.GeneralLog(ex.Message);
            }
        }        
        #endregion
        #region Send ACK
        private void SendACK()
        {
            byte[] sendString;
            sendString = Util.HexStringToByteArray("06");
            port.Write(sendString, 0, sendString.Length);
        }       
        #endregion  
    } 
}
