/*
 * Reads serial data from the shared GlobalData port as hex text, gathers it into frames and turns
 * each frame into Na, K and Cl observation rows. The DataReceived handler appends each chunk to
 * msg and writes back a 06 byte. Once msg starts with pair 30 and ends with 0D 0A, it passes the
 * frame to Insert. Insert decodes the frame, reads fixed space-separated fields, adds a
 * Mac_Observation record per reading and shows the rows on a win_Map_Barcode form. load must run
 * before any data arrives.
 */
using System;
using System.IO.Ports;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Data.Odbc;


namespace DataServer
{
    public class Ions
    {
        SerialPort port = new SerialPort();
        /// <summary>
        /// Hex text gathered across DataReceived calls. It is reset when it does not start with 30,
        /// after a frame goes to Insert, and at the start of Insert.
        /// </summary>
        string msg = "";
        string Machine = "";
        string LabNo = "";
        string Param = "";
        string Reading = "";
        Mac_Observation objObs = new Mac_Observation();

        /// <summary>
        /// Opens the shared port before taking it, so the handler is attached to the port
        /// GlobalData holds. Calling load twice would attach the handler twice.
        /// </summary>
        public void load()
        {

            Machine = Util.getApp("Machine");

            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

        }
        /// <summary>
        /// Reads every byte waiting on the port and shows the chunk both as hex and as decoded
        /// text. It acknowledges the chunk before any framing check.
        /// </summary>
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!port.IsOpen) return;

            int bytes = port.BytesToRead;
            byte[] comBuffer = new byte[bytes];
            port.Read(comBuffer, 0, bytes);
            string sData = Util.ByteArrayToHexString(comBuffer).Trim();
            GlobalData.DisplayData(sData);
            GlobalData.DisplayDataReading((Util.HexString2Ascii(sData)));
         
            SendACK();
         
            msg = msg.Trim() + " " + sData.Trim();
            msg = msg.Trim();
            // Bytes before a frame start are lost: chunk 41 42 leaves msg as 41 42, which is
            // cleared here, while 30 31 is kept for later chunks to join.
            if (!msg.StartsWith("30"))
            {
                msg = "";
            }

            // Chunks 30 31 and then 32 0D 0A make msg 30 31 32 0D 0A, which goes to Insert whole.
            if (msg.StartsWith("30") && (msg.EndsWith("0D 0A")))
            {
             
                    Insert(msg);
                    msg = "";
              
            }
        }

        /// <summary>
        /// Any exception, such as a frame with fewer than eight fields, ends Insert without
        /// logging. Rows added before the failing index are not shown.
        /// </summary>
        public void Insert(string Data)
        {
            try
            {
                msg = "";
                Data = Data.Replace("05", "").Replace("04","").Trim();
                Data = Util.HexString2Ascii(Data);

                string[] strvTest1=Data.Split('\n');
                
                // Split keeps empty entries, so two spaces in a row shift every later index by
                // one.
                string[] strData = Data.Split(' ');


                string strLabNo = "", Reading = "", Param = "";
            
               
                    Mac_Observation objObservation = new Mac_Observation();
                    
                    strLabNo = strData[0].Trim();
                    
                        Param = "Na";

                        // Fields 0, 5, 6 and 7 give the lab number, Na, K and Cl. For text S1 a b
                        // c d 140 4.1 102, the rows get 140, 4.1 and 102 under lab number S1.
                        if (Param == "Na")
                        {
                            Reading = strData[5].Trim();

                            objObservation.LabNo = strLabNo;
                            
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Param;
                            objObservation.Suffix = "";
                            objObservation.Reading = Reading;

                            if (strLabNo != "")
                            {
                                if (objObservation.Reading != "")
                                    objObservation.AddRecord();
                            }
                        }

                        Param = "K";

                        if (Param == "K")
                        {
                            Reading = strData[6].Trim();

                            objObservation.LabNo = strLabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Param;
                            objObservation.Suffix = "";
                            objObservation.Reading = Reading;

                            if (strLabNo != "")
                            {
                                if (objObservation.Reading != "")
                                    objObservation.AddRecord();
                            }
                        }
                        Param = "Cl";

                        if (Param == "Cl")
                        {
                           
                                Reading = strData[7].Trim();
                                objObservation.LabNo = strLabNo;
                                objObservation.Machine = Machine;
                                objObservation.Param = Machine + "_" + Param;
                                objObservation.Suffix = "";
                                objObservation.Reading = Reading;

                                if (strLabNo != "")
                                {
                                    if (objObservation.Reading != "")
                                        objObservation.AddRecord();
                                }
                        

                        }
                        // DataReceived is raised off the UI thread, so the form is built through
                        // Invoke on a control and given a copy of dtRecord.
                        if (objObservation.dtRecord.Rows.Count > 0)
                            GlobalData.txtAsciiData.Invoke(new EventHandler(delegate
                            {
                                win_Map_Barcode frm = new win_Map_Barcode();
                                frm.dtRecord = objObservation.dtRecord.Copy();
                                frm.Show();
                            }));
                    
             
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes the single byte 0x06 to the shared port.
        /// </summary>
        private void SendACK()
        {
            byte[] array = Util.HexStringToByteArray("06");
            port.Write(array, 0, array.Length);
        }
        
       
      

    }
}
