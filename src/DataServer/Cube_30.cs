/*
 * Collects result messages from the shared serial port and stores one reading per sample under a
 * fixed parameter name. port_DataReceived appends each chunk as hex text to msg, keeps it only
 * while it begins with the '>' byte 3E, and passes it to Insert once a carriage return byte 0D has
 * arrived. Insert turns the hex back into text, splits it into '>'-delimited segments and takes
 * the lab number and reading from fixed character positions. Errors in either step are logged
 * rather than rethrown.
 */
using System;
using System.IO.Ports;
using System.Data;
using System.Text.RegularExpressions;


namespace DataServer
{
    public class Cube_30
    {
        private String Machine = "";
        private SerialPort port = new SerialPort();
        DataTable dtRef = null;
        private string msg = "";
        Mac_Observation objMac = new Mac_Observation();
        public void load()
        {
            Machine = Util.getApp("Machine");
            // The port is opened and held by GlobalData; this class reuses GlobalData.comPort and
            // only attaches its handler.
            GlobalData.OpenPort();
            port = GlobalData.comPort; 
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }       
            private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (!port.IsOpen)
                    return;
                int bytes = port.BytesToRead;
                byte[] hex = new byte[bytes];
                port.Read(hex, 0, bytes);
                string datahex = Util.ByteArrayToHexString(hex).Trim();
                GlobalData.DisplayData(datahex);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(datahex));
                msg = msg.Trim() + " " + datahex.Trim();
                msg = msg.Trim();
                // Buffered text that does not start with 3E is discarded, so bytes that arrive
                // before a '>' are lost.
                if(!msg.StartsWith("3E"))
                    msg="";

                if (msg.StartsWith("3E") && msg.Contains("0D"))
                {
                    Insert(msg);
                    msg = "";
                }

            }
            catch (Exception ex)
            {
                DataLog dm = new DataLog();
                dm.strPrefix = "Exception";
                dm.GeneralLog(ex.Message);
            }
        }

            public void Insert(string Data) {
                msg = "";           
                try
                {

                    // Removes the 05 and 04 bytes and turns each 10 byte into 7C, the hex code of
                    // '|', before the text is decoded.
                    Data = Data.Replace("05", "").Replace("04", "").Replace("10", "7C");
                    Data = Util.HexString2Ascii(Data.Trim());
                    
                    string[] strValues = Regex.Split(Data, ">");

                    Mac_Observation objMac = new Mac_Observation();
                    string LabNo = "";                   
                    string Reading = "";
                    string Result = "";
                    for (int i = 0; i < strValues.Length; i++)
                    {
                        // Segments of 7 characters or fewer are skipped; a longer segment needs at
                        // least 18 characters, since Substring(10, 8) reads positions 10 to 17, or
                        // the exception drops every record of this message.
                        if (strValues[i].Length > 7)
                        {
                              LabNo = strValues[i].Substring(10, 8).Replace("|", "").Trim();
                            // The reading is the four characters from position 10 of the second
                            // '|' field; a reading of exactly "0" is not recorded.
                            Reading = strValues[i].Split('|')[1].Substring(10, 4).Trim();

                            objMac.LabNo = LabNo;
                            objMac.Machine = Machine;
                            objMac.Param = Machine + "_ESR";
                            objMac.Suffix = "";
                            objMac.Reading = Reading.Trim();
                            if (Reading != "0")
                            objMac.AddRecord();
                        }
                    }
                    // All accepted segments go to the store in one Insert call.
                    if (objMac.dtRecord.Rows.Count > 0)
                    {
                        objMac.Insert();
                    }

                }
                catch (Exception ex)
                {

                    DataLog g = new DataLog();
                    g.strPrefix = "Exception";
                    g.GeneralLog(ex.Message);  
                }
                
            }

        private void SendACK()
        {
        }
    }
}
