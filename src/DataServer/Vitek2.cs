/*
 * Reads a serial instrument stream, acknowledges each chunk it receives and buffers the hex text
 * until a frame that starts with 02 and ends with 04 is complete. That frame is then parsed into
 * observation rows. load must run first: it opens the shared port through GlobalData and attaches
 * port_DataReceived. The handler accumulates into msg and calls Insert, which clears msg, splits
 * the decoded text on '|' and passes the rows to Mac_Observation.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Data;
using MySql.Data;
using MySql.Data.MySqlClient;
namespace DataServer
{
    public class Vitek2
    {
        SerialPort port = new SerialPort();
        DataTable dtRef = null;
        string msg = "";
        string Machine = "";
        Mac_Observation objMac = new Mac_Observation();
        #region Com_Port
        public void load()
        {
            Machine = Util.getApp("Machine");
            
            GlobalData.DtrEnable = true;
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (!port.IsOpen) return;
                int bytes = port.BytesToRead;
                byte[] buffer = new byte[bytes];
                port.Read(buffer, 0, bytes);
                String receipt_string = Util.ByteArrayToHexString(buffer).Trim();
                GlobalData.DisplayData(receipt_string);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(receipt_string));
                SendACK();
                // Chunks are joined with single spaces, so msg holds space-separated hex pairs.
                msg = msg .Trim()+ " " + receipt_string.Trim();
                msg = msg.Trim();
                // A buffer that does not begin with 02 is discarded, so a frame is only collected
                // if its first chunk starts with 02.
                if (!msg.StartsWith("02"))
                    msg = "";
                if ((msg.StartsWith("02") )&& (msg.EndsWith("04")))
                {
                    Insert(msg);                    
                }
            }
            catch (Exception ex)
            {
                DataLog objLog = new DataLog();
                objLog.strPrefix = "Exception";
                objLog.GeneralLog(ex.Message);
                // The partial frame is dropped after any failure.
                msg = "";
            }
        }
        public void Insert(string Data)
        {
            msg = "";
            try
            {
                // The 1E, 02 and 05 codes are stripped from the hex text before it is converted to
                // ASCII.
                Data = Data.Replace("1E", "").Replace("02", "").Replace("05", "");
                Data = Util.HexString2Ascii(Data.Trim());
                string patientId = "";
                Mac_Observation objObservation = new Mac_Observation();
                string[] fields = Data.Split(new char[] { '|' });
                for (int index = 0; index < fields.Length; index++)
                {
                    if (fields[index].StartsWith("pi"))
                    {
                        patientId = fields[index].Substring(2).Trim();
                    }
                    // Every field longer than two characters becomes a row once a pi field has
                    // been seen, including the pi field itself. For example, with Machine "V2",
                    // the field "abXYZ" gives Param "V2_ab" and Reading "XYZ".
                    if (patientId != "" && fields[index].Length > 2)
                    {
                        objObservation.LabNo = patientId; objObservation.Machine = Machine; objObservation.Param = Machine + "_" + fields[index].Substring(0, 2); objObservation.Reading = fields[index].Substring(2).Trim();
                        objObservation.AddRecord();
                    }
                }
                // Nothing is written if no pi field was found.
                if (objObservation.dtRecord.Rows.Count > 0)
                {
                    objObservation.Insert();
                }
            }
            catch (Exception ex)
            {
                DataLog objLog = new DataLog();
                objLog.strPrefix = "Exception";
                objLog.GeneralLog(ex.Message);
            }
        }
        private void SendACK()
        {
            // A single 06 byte is written after every received chunk.
            byte[] ack = Util.HexStringToByteArray("06");
            port.Write(ack, 0, ack.Length);
        }
        #endregion
    }
}
