/*
 * Reads records from a serial device that begin with hex 02 and end with 03, and acknowledges
 * every received chunk with byte 06. When the buffer holds a complete frame, Insert splits it into
 * records. For each record it reads a lab number and one HBA1C value from comma-separated fields
 * and saves it at once with objMac.Insert. Errors are logged in both methods; in Insert, any rows
 * already added are saved first.
 */
using MySql.Data.MySqlClient;
using System;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Data;

namespace DataServer
{
    public class PrimeHbA1c9120
    {

        #region Variables
        private SerialPort port = new SerialPort();

        //Common Variables
        private DataTable dtRef = null;
        private DataTable dt = new DataTable();
        private string msg = "";
        /// <summary>
        /// Read from the "Machine" setting in load; it is the prefix of the stored parameter name,
        /// as in Machine + "_HBA1C".
        /// </summary>
        private string Machine = "";

        //Monitor Testing

        Mac_Observation objMac = new Mac_Observation();

        #endregion

        #region Genralized Functions
        /// <summary>
        /// GlobalData.DtrEnable is set before OpenPort is called; none of the other readers in
        /// these files set it. Call load once, since each call adds another handler subscription.
        /// </summary>
        public void load()
        {
            Machine = Util.getApp("Machine");
            GlobalData.DtrEnable = true;
            GlobalData.OpenPort();
            port= GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (port.IsOpen == true)
                {
                    int bytesToRead = port.BytesToRead;
                    Byte[] myByte = new Byte[bytesToRead];
                    port.Read(myByte, 0, bytesToRead);
                    string str = Util.ByteArrayToHexString(myByte).Trim();
                    GlobalData.DisplayData(str);
                    GlobalData.DisplayDataReading(Util.HexString2Ascii(str));
                    // The acknowledgement goes out for every chunk, before any framing check, so
                    // partial frames are acknowledged too.
                    SendACK();
                    msg = msg.Trim() + " " + str.Trim();
                    msg = msg.Trim();
                    // A buffer that does not start with 02 is cleared at once, so bytes that come
                    // before a frame are dropped rather than kept.
                    if (!msg.StartsWith("02"))
                    {
                        msg = "";
                    }
                    if (msg.StartsWith("02") && msg.EndsWith("03"))
                    {
                        Insert(msg);
                        msg = "";
                    }
                }
            }
            catch (Exception ex)
            {
                DataLog dl = new DataLog();
                dl.strPrefix = "Exception";
                dl.GeneralLog(ex.Message);
            }
        }
        public void Insert(string Data)
        
        {
            msg = "";
            try
            {
                // Splitting the hex text at "03" gives one piece per record plus the piece after
                // the last 03, which the loop skips.
                string[] result1 = System.Text.RegularExpressions.Regex.Split(Data, "03");
                Data = "";
                Mac_Observation objNewMac = new Mac_Observation();
                objNewMac.Machine = Machine;
                for (int i = 0; i < (result1.Length - 1); i++)
                {
                    Data = result1[i].Replace("02", "").Trim();
                    Data = Util.HexString2Ascii(Data);
                    string[] Listdata = Data.Split(',');
                    // Field 10 without its first character is the lab number, and field 11 is the
                    // reading; for example, "006.1" becomes "6.1" once leading zeros are trimmed.
                    // A record with fewer than 12 fields throws and goes to the catch.
                    string LabNo = Listdata[10].Trim().Substring(1).Trim();                    
                    objMac.Machine = Machine.Trim();
                    string Param = "HBA1C";
                    string Reading = Listdata[11].Trim();
                    if (Reading.StartsWith("0"))
                    {
                        Reading = Reading.TrimStart('0').Trim();
                    }                    
                    objMac.LabNo = LabNo;
                    objMac.Param = Machine + "_" + Param.Trim();
                    objMac.Reading = Reading;
                    objMac.AddRecord();

                     // Each record is saved as soon as it is added, inside the loop.
                     if (objMac.dtRecord.Rows.Count > 0)
                        {
                            objMac.Insert();
                            LabNo = "";
                        Reading = "";
                    }


                }

            }

            catch (Exception ex)
            {
                // Rows added before the failure are still saved, then the exception message is
                // logged.
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                }
              DataLog   dlm = new DataLog();
                dlm.GeneralLog(ex.Message);
            }



        }
        /// <summary>
        /// Writes the single byte 06 to the port.
        /// </summary>
        private void SendACK()
        {
            byte[] ack = Util.HexStringToByteArray("06");
            port.Write(ack, 0, ack.Length);
        }
        #endregion

        #region Main Function

        #endregion



    }
}
