/*
 * Receives ASTM-style result sessions over the shared serial port and stores the reported values.
 * port_DataReceived keeps two buffers: msg holds the hex text of the current chunk and MsgData the
 * whole session, which must start with ENQ 05 and is complete once it ends with EOT 04. ENQ and
 * every frame ending in CR LF are answered with an ACK 06. A finished session goes to Insert,
 * which decodes it, takes the lab number from order lines and a parameter and value from result
 * lines, and inserts them as one batch.
 */
using System;
using System.IO.Ports;


namespace DataServer
{
   public class D10_New1
    {
        private SerialPort port = new SerialPort();
        private string msg = "";
        private String Machine = "";
        private string MsgData="";
   

        DataLog dlMsgLog = new DataLog();
        public void load()
        {
            Machine = Util.getApp("Machine");
            dlMsgLog.strPrefix = "Trace";
            // DtrEnable is set on GlobalData before OpenPort is called here.
            GlobalData.DtrEnable = true; 
            GlobalData.OpenPort();            
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived); ;
        }
        /***Sending data from Machine***/
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (port.IsOpen)
                { 
                    int bytes = port.BytesToRead;
                    byte[] hex = new byte[bytes];                    
                    port.Read(hex, 0, bytes);
                    string datahex = Util.ByteArrayToHexString(hex).Trim();
                    GlobalData.DisplayData(datahex);
                    // Every incoming chunk is written to the trace log as text, before any
                    // protocol handling.
                    dlMsgLog.GeneralLog(("D10:").PadLeft(15, ' ') + Util.HexString2Ascii(datahex));
                    msg = msg.Trim() + " " + datahex.Trim();

                    msg = msg.Trim();
                    // The branches are tested in order and only the first match applies; during a
                    // session, a chunk that matches none of them stays in msg and is joined with
                    // the next chunk, so a frame split across reads can still complete.
                    if (msg == "05")
                    {                        
                        MsgData = MsgData + " " + msg;
                        msg = "";
                        SendACK();
                    }
                    else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
                    {                        
                        MsgData = MsgData + " " + msg;
                        msg = "";
                        SendACK();
                    }
                    else if (msg.StartsWith("04"))
                    {
                        MsgData = MsgData + " " + msg;
                        msg = "";
                    }
                    else if (msg.Contains("06"))
                    {
                        // An ACK from the device clears both buffers and ends any session in
                        // progress.
                        msg = "";
                        MsgData = "";
                    }
                   
                    MsgData = MsgData.Trim();
                    // Data not preceded by ENQ is dropped here together with the pending chunk, so
                    // the handler waits for the next 05.
                    if (!MsgData.StartsWith("05"))
                    {
                        MsgData = "";
                        msg = "";
                    }
                    // Example: ENQ "05", one frame "02 ... 0D 0A" and EOT "04" build MsgData "05
                    // 02 ... 0D 0A 04", which passes this check and is inserted.
                    if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
                    {
                       
                        GlobalData.DisplayDataReading(Util.HexString2Ascii(MsgData));
                        DataLog dlNew = new DataLog() { strPrefix = "Hex" };
                        dlNew.GeneralLog(MsgData);
                        dlNew.GeneralLog(Util.HexString2Ascii(MsgData));
                        Insert(MsgData);
                        msg = "";
                        MsgData = "";
                    }
                }
            }
            catch (Exception exp)
            {
                DataLog dl = new DataLog() { strPrefix = "PortException" };
                dl.GeneralLog(exp.Message);
            }

        }
        /***DATA INSERT TO RUN PROGRAM*****/
        public void Insert(string Data)
        {
            MsgData = "";
            msg = "";
            try
            {
               
                // Only the ENQ and EOT bytes are removed; the frame bytes stay, so each line still
                // carries the frame start ahead of its record, and record types are found with
                // Contains.
                Data = Data.Replace("05", "").Replace("04", "");
                Data = Util.HexString2Ascii(Data.Trim());
                string[] strValues = Data.Split('\n');

                string LabNo = "";
                
                Mac_Observation objMac = new Mac_Observation();
                // The piece after the last line feed is not parsed.
                for (int index = 0; index < strValues.Length - 1; index++)
                {
                    // Checked before result lines, so a line containing both "O|" and "R|" only
                    // sets the lab number.
                    if (strValues[index].Contains("O|"))
                    {
                        LabNo = strValues[index].Split('|')[2].Trim();
                       
                    }
                    else if (strValues[index].Contains("R|"))
                    {
                        // For "R|1|^^^AB|5.6", field 2 "^^^AB" becomes param "AB" and field 3
                        // gives reading "5.6"; any param containing A1cAREA is stored as AREA.
                        string param = strValues[index].Split('|')[2].Replace("^", "").Trim();
                        string reading = strValues[index].Split('|')[3].Trim();
                        if(param.Contains("A1cAREA"))
                        {
                        param="AREA";
                        }
                        objMac.LabNo = LabNo;
                        objMac.Machine = Machine;
                        objMac.Param = Machine + "_" + param;
                        objMac.Suffix = "";
                        objMac.Reading = reading;
                        objMac.AddRecord();
                    }
                }
                if(objMac.dtRecord.Rows.Count>0)
                {
                objMac.Insert();
                objMac.dtRecord.Clear();
                }
               
            } 
            catch (Exception exInsert)
            {
                DataLog dlInsert = new DataLog() { strPrefix = "InsertException" };
                dlInsert.GeneralLog(exInsert.Message);
            }
        }
            
        /// <summary>
        /// Writes one ACK byte 06 to the shared port and traces it.
        /// </summary>
        private void SendACK()
        {
            dlMsgLog.GeneralLog(("Host:").PadLeft(15, ' ') + Util.HexString2Ascii("06"));
            byte[] hex = Util.HexStringToByteArray("06");
            port.Write(hex, 0, hex.Length);
        }
    }
}
