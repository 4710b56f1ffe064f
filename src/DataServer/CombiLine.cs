/*
 * Receives result blocks from an instrument on the shared serial port. Every read is acknowledged,
 * and hex text is collected in msg from an STX to an ETX. Insert turns a block into CR-separated
 * comma records, takes the lab number from the second record and readings from seven fixed
 * records. Instead of storing the rows directly, it opens a win_Map_Barcode window with them on
 * the UI thread. load must run before data arrives.
 */
using System;
using System.Text;
using System.IO.Ports;

namespace DataServer
{
    public class Combiline
    {
        #region VariableDeclaration
        private SerialPort port = new SerialPort();
        private string msg = "";
        private string Machine = "";
        private string LabNo = "";
        private string Param = "";
        private string Reading = "";
        private Mac_Observation objObs = new Mac_Observation();
        #endregion

        #region Main Function
        public void load()
        {
            Machine = Util.getApp("Machine");
            // Called once at startup with an empty string, which stores nothing.
            Insert("");
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }

        /// <summary>
        /// Acknowledges each read before looking at it, then keeps msg only while it starts with
        /// STX.
        /// </summary>
        void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!port.IsOpen) return;
            int noOfBytes = port.BytesToRead;
            byte[] data = new byte[noOfBytes];
            port.Read(data, 0, noOfBytes);
            string ReceivedMessage = Util.ByteArrayToHexString(data).Trim();
            GlobalData.DisplayData(ReceivedMessage);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(ReceivedMessage));
            SendACK();
            msg = msg.Trim() + ' ' + ReceivedMessage.Trim();
            msg = msg.Trim();         
            if (!msg.StartsWith("02"))
            {
                // Purge Message Which is not Valid
                msg = "";
            }
            // A block is complete when the text so far ends with ETX; a partial block stays in
            // msg.
            if (msg.StartsWith("02") && msg.EndsWith("03"))
            {

                Insert(msg);
                msg = "";
            }
        }

        public void Insert(string Data)
        {
            StringBuilder str = new StringBuilder();
            str.Append("02 38 30 2C 43 4C 33 30 30 30 0D 38 31 2C 39 34 20 20 20 20 20 20 20 20 0D 38 32 2C 32 30 3A 32 36 2C 31 35 2E 31 31 2E 31 36 0D 30 2C 30 2E 30 0D 31 2C 30 2E 30 0D 32 2C 37 2E 34 30 30 0D 33 2C 34 2E 37 0D 34 2C 31 33 36 0D 35 2C 31 2E 31 35 0D 36 2C 30 0D 37 2C 30 2E 34 30 0D 38 2C 30 2E 30 0D 39 2C 30 2E 30 0D 31 30 2C 31 35 2E 30 0D 31 31 2C 30 2E 30 0D 31 32 2C 30 2E 30 0D 31 ");
            str.Append("33 2C 31 2E 31 35 0D 31 34 2C 30 0D 31 35 2C 33 37 2E 30 0D 31 36 2C 32 30 2E 39 0D 31 37 2C 30 2E 38 35 0D 31 38 2C 30 2E 30 0D 31 39 2C 30 2E 30 0D 32 30 2C 30 2E 30 0D 32 31 2C 30 2E 30 0D 32 32 2C 30 2E 30 0D 32 33 2C 30 2E 30 0D 32 34 2C 30 2E 30 0D 32 35 2C 30 2E 30 0D 32 36 2C 30 2E 30 30 0D 32 37 2C 30 2E 30 30 0D 32 38 2C 30 2E 30 0D 32 39 2C 30 2E 30 0D 33 30 2C 30 2E 30 ");
            str.Append("0D 33 31 2C 30 2E 30 30 0D 33 32 2C 30 2E 30 0D 33 33 2C 30 2E 30 30 0D 33 34 2C 37 2E 34 30 30 0D 33 35 2C 30 2E 30 30 0D 33 36 2C 30 2E 30 30 0D 33 37 2C 2D 31 31 0D 33 38 2C 2D 31 2E 35 0D 36 35 0D 30 0D 31 38 34 0D 03 ");
            // Any exception ends the parse with no message or log.
            try
            {
                msg = "";

                // Convert Hex to Data
                Data = Data.Replace("05", "").Replace("04", "").Trim();
                // Only ENQ and EOT pairs are removed, so the STX and ETX characters remain in the
                // first and last records.
                Data = Util.HexString2Ascii(Data);

                string[] Msg = Data.Split('\r');
                
                string LabNo = "";
                string Reading = "";
                string Param = "";
                Mac_Observation objObservation = new Mac_Observation();

                // The lab number is the text after the first comma of the second record. Input
                // with fewer than two records, such as the empty string from load, throws here and
                // is caught.
                LabNo = Msg[1].Split(',')[1].Trim();

                // Records 3 to 9 are read by position: the part before the comma is the parameter
                // and the part after it is the reading.
                for (int i = 3; i < 10; i++)
                {
                    Param = Msg[i].Split(',')[0].Trim();
                    Reading = Msg[i].Split(',')[1];

                    objObservation.LabNo = LabNo;
                    objObservation.Machine = Machine;
                    objObservation.Param = Machine + "_" + Param;
                    objObservation.Suffix = "";
                    objObservation.Reading = Reading;
                    
                    // A row is added only when both the lab number and the reading are non-empty.
                    if (LabNo != "")
                    {
                        if(objObservation.Reading !="")
                        objObservation.AddRecord();
                    }
                }

                // Invoke runs the window code on the thread that owns txtAsciiData. The table is
                // copied, so the window keeps its own rows.
                if (objObservation.dtRecord.Rows.Count > 0) 
                  GlobalData.txtAsciiData.Invoke(new EventHandler(delegate
            {
            win_Map_Barcode objMap = new win_Map_Barcode();
            objMap.dtRecord = objObservation.dtRecord.Copy();
            objMap.Show();
            }));
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Writes one ACK byte.
        /// </summary>
        private void SendACK()
        {
            byte[] sendByte = Util.HexStringToByteArray("06");
            port.Write(sendByte, 0, sendByte.Length);
        }
        #endregion
    }
}
