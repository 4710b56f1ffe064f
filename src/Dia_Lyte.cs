/*
 * Reads K, Na and Cl results from a serial analyser and stores them. port_DataReceived
 * acknowledges every chunk at once and keeps the hex text only while it begins with STX. When the
 * text ends with CR LF, it hands it to Insert, which extracts the sample id and each K, Na and Cl
 * value. Exceptions in both methods are swallowed, so malformed data produces no rows and no log
 * entry.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.IO.Ports;
using System.Text.RegularExpressions;



    public class Dia_Lyte
    {
        SerialPort port = new SerialPort();
        DataTable dtRef = null;
        string msg = "";        string Machine = "";
        Mac_Observation objMac = new Mac_Observation();
        public void load()
        {
            Machine = Util.getApp("Machine");

            GlobalData.DtrEnable = true;
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
        }
        void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            try
            {
                if (port.IsOpen)
                {
                    int count = port.BytesToRead;
                    byte[] b = new byte[count];
                    //If port is open then read the data
                    port.Read(b, 0, count);
                    string strAck = Util.ByteArrayToHexString(b).Trim();
                    GlobalData.DisplayData(strAck);
                    GlobalData.DisplayDataReading(Util.HexString2Ascii(strAck));
                    // Every chunk is acknowledged, whatever it contains, before it is checked.
                    SendACK();
                    msg = msg.Trim() + " " + strAck.Trim();
                    msg = msg.Trim();
                    if (!msg.StartsWith("02"))
                    {
                        msg = "";
                    }
                    // msg is not cleared here; Insert empties it first.
                    if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
                    {
                        Insert(msg);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
        public void Insert(string Data)
        {
            msg = "";
            try
            {
                this.objMac.Machine = Machine;

                // Drops the STX and ETX bytes, and after conversion the first 30 characters of the
                // text.
                Data = Data.Replace("02", "").Replace("03", "").Trim();
                Data = Util.HexString2Ascii(Data);
                Data = Data.Substring(30);

                Mac_Observation objMac = new Mac_Observation();
                objMac.Machine = Machine;

                string barcode = Data;
                // The first 16 characters hold the sample id: "ID" is removed, then spaces and
                // leading zeros are trimmed, so "ID0000012345" becomes "12345".
                string sample_ID = barcode.Substring(0, 16).Replace("ID", "").Trim();
                string server_id = sample_ID.TrimStart('0');

                string R_Data = barcode.Substring(16);
                // Items are separated by two spaces, and a name token is followed by its value
                // token; for example, "Na" then "140 mmol/L" gives parameter Machine_Na with
                // reading "140".
                string[] strData = Regex.Split(R_Data, "  ");
                // Stops one short of the end so strData[i + 1] always exists; a name in the last
                // piece is ignored.
                for (int i = 0; i < strData.Length - 1; i++)
                {

                    string token = strData[i].Trim();
                    if (token.StartsWith("K") | token.StartsWith("Na") | token.StartsWith("Cl"))
                    {

                        objMac.LabNo = sample_ID.TrimStart('0');

                        string Key = strData[i].Trim();
                        string Value = strData[i + 1].Replace("mmol/L","").Trim();

                        objMac.Param = Machine + "_" + Key.Trim();
                        objMac.Reading = Value.Trim();
                        objMac.AddRecord();
                    }

                }
                // Rows are stored only after all tokens have parsed; an exception above discards
                // the whole message.
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                }
            }
            catch (Exception ex)
            {
                
            }
          
        }
        /// <summary>
        /// Writes a single ACK byte; it is called once per received chunk.
        /// </summary>
        private void SendACK()
        {
            byte[] b1 = Util.HexStringToByteArray("06");
            port.Write(b1, 0, b1.Length);
        }
    }
