/*
 * Reads a serial frame that starts with hex 02 and ends with 03 and passes the whole frame to
 * Insert. Insert converts it to text, takes the lab number from a fixed position, and reads
 * numbered readings from the '+'-separated text that follows. It saves them with objmac.Insert.
 * Errors are logged with their full text under "EROR" or "Error_Data".
 */
using System;
using System.Data;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;

namespace DataServer
{
    public class Prolight
    {
        #region Variable
        SerialPort Port = new SerialPort();
        string Machine = "";
        string msg = "";
        DataTable dt = new DataTable();
        DataLog dl = new DataLog();
        Mac_Observation objmac = new Mac_Observation();
        /// <summary>
        /// Labno, Param and Reading are fields, so they keep the last frame's values between calls.
        /// </summary>
        string Labno = "";
        string Param = "";
        string Reading = "";
        #endregion
        #region Basic
        /// <summary>
        /// Call once: each call attaches port_received again, and then every chunk is handled once
        /// per subscription.
        /// </summary>
        public void load()
        {
            Machine = Util.getApp("Machine");
            GlobalData.OpenPort();
            Port = GlobalData.comPort;
            Port.DataReceived += new SerialDataReceivedEventHandler(port_received);
        }
        private void port_received(object sender, SerialDataReceivedEventArgs e)
        {
            if (!Port.IsOpen) return;

            int bytesToRead = Port.BytesToRead;
            Byte[] myByte = new Byte[bytesToRead];
            Port.Read(myByte, 0, bytesToRead);
            string str = Util.ByteArrayToHexString(myByte).Trim();
            GlobalData.DisplayData(str);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(str));
            // Chunks are appended with no separating space, unlike the other readers, so the frame
            // is tested as one run of hex text.
            msg += str.Trim();
            if (!msg.StartsWith("02")) msg = "";

            try
            {
                // A buffer starting with 02 and ending with 03 is a whole frame: it is parsed and
                // then cleared.
                if (msg.StartsWith("02") && msg.EndsWith("03"))
                {
                    Insert(msg);
                    msg = "";
                }
            }
            catch (Exception ex)
            {
                dl.strPrefix = "EROR";
                dl.GeneralLog(ex.ToString());

            }
            
        }

        public void Insert(string Data)
        {
            try
            {
                string text1 = Util.HexString2Ascii(Data);

                // This local msg hides the field of the same name, so parsing never touches the
                // receive buffer.
                string msg = Util.HexString2Ascii(Data);
                // The lab number is ten characters from position 36, trimmed.
                Labno = msg.Substring(36, 10).Trim(); //LabNO is fetch from the Hex
                // Text from position 68 is cut at '+'. The piece after the last '+' is skipped by
                // the loop.
                string temp5 = msg.Substring(68);
                string[] b = temp5.Split('+');
                int i = 1;
                objmac.LabNo = Labno;
                objmac.Machine = Machine;
                for (int x = 0; x < b.Length - 1; x++)
                {
                    // The first six characters, without "M", are parsed and divided by 100;
                    // "001250" gives 12.5. Parameters are numbered 1, 2, 3 in order, as Machine +
                    // "_" + i.
                    string temp1 = b[x].Substring(0, 6).Replace("M", "");
                    temp1 = ((double.Parse(temp1) / 100.00)).ToString();
                    Reading = temp1.Trim();
                    Param = Machine + "_" + i;
                    objmac.Param = Param;
                    objmac.Reading = Reading.Trim();
                    objmac.AddRecord();
                    i = i + 1;
                }
               
                // Rows are saved only if at least one reading was parsed.
                if (objmac.dtRecord.Rows.Count > 0)
                {
                    objmac.Insert();
                }
            }
            catch (Exception ex)
            {
                dl.strPrefix = "Error_Data";
                dl.GeneralLog(ex.ToString());
            }


        }
        #endregion
    }
}
