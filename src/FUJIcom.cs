/*
 * Reads results from the shared serial port with DTR enabled. Each read is acknowledged, and hex
 * text from STX to ETX is collected in msg. Insert converts that text, takes a timestamp and a lab
 * number from fixed positions, and stores each fixed 36-character reading block through
 * Mac_Observation.
 */
using DataServer;
using System;
using System.IO.Ports;

public class FUJIcom
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    public void load()
    {
      Machine= Util.getApp("Machine");
        // DtrEnable is set on GlobalData before OpenPort is called.
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
   
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {

        try
        {
            if (port.IsOpen)
            {
                if (!port.IsOpen) return;
                int dataLength = port.BytesToRead;
                byte[] data = new byte[dataLength];
                port.Read(data, 0, dataLength);
                string Hexdata = Util.ByteArrayToHexString(data).Trim();
                GlobalData.DisplayData(Hexdata);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(Hexdata));
                SendACK();
                msg = msg.Trim() + " " + Hexdata.Trim();
                msg = msg.Trim();
                // Text that does not begin with STX is dropped, so collection only starts at an
                // STX.
                if(!msg.StartsWith("02")) { 
                    msg = "";
                }
                if (msg.StartsWith("02") && msg.EndsWith("03"))
                {
                    Insert(msg);
                }


            }
        }
        catch (Exception ex)
        {
            // Port errors are logged under their own prefix, so the handler never throws to the
            // port.
            DataLog dl = new DataLog();
            dl.strPrefix = "portexceptionsection";

            dl.GeneralLog(ex.ToString());
        }
        
    }
   
    Mac_Observation objMac = new Mac_Observation();
    public void Insert(string Data)
    {
            msg = "";        
        try
        {
            // Removes the 02 pairs and converts to text; the full text is kept in temp for the
            // timestamp.
            Data = Data.Replace("02", "");
            Data = Util.HexString2Ascii(Data);
            string LabNo = "";
            Machine = Util.getApp("Machine");
            string temp = Data;
            // After the first 35 characters, the lab number is the next 12 and the readings start
            // 15 characters in, at index 50 of the converted text.
            Data = Data.Substring(35);
             LabNo = Data.Substring(0, 12).Trim();
            string Readings = Data.Substring(15);
            int step = 36;
            Mac_Observation objMac = new Mac_Observation();
            try
            {
                // Characters 7–23 hold the date and time. With - and : removed, they are parsed
                // with the format ddMMyyyyHHmms and written back as yyyyMMddHHmmss; on any failure
                // the current time is used.
                temp = temp.Substring(7, 17).Replace("-", "").Replace(":", "").Trim();
                temp = DateTime.ParseExact(temp, "ddMMyyyyHHmms", System.Globalization.CultureInfo.InvariantCulture).ToString("yyyyMMddHHmmss");
                if (string.IsNullOrEmpty(temp)) temp = DateTime.Now.ToString("yyyyMMddHHmmss");
            }
            catch(Exception E)
            {
                GlobalData.DisplayData(E.Message);
                temp = DateTime.Now.ToString("yyyyMMddHHmmss");
            }
            objMac.dtentry = temp;
            // Readings come in 36-character blocks, and an incomplete block at the end is skipped.
            // For example, 80 characters give blocks at 0 and 36 and leave 8 unused.
            for (int i = 0; i < Readings.Length; i+=step)
            {
                if (i + step > Readings.Length) continue;
                string temp1 = Readings.Substring(i, step);                
                    objMac.LabNo = LabNo.Trim();
                    objMac.Machine = Machine.Trim();
                    // The parameter is the block's first 6 characters without =, > or <. The
                    // reading is characters 7–11 without =.
                    objMac.Param = Machine + "_" + temp1.Substring(0, 6).Replace("=","").Replace(">","").Replace("<","").Trim();
                    objMac.Reading = temp1.Substring(7, 5).Replace("=", "").Trim();
                    objMac.AddRecord();
               
               
            }
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
                objMac.dtRecord.Clear();
            }


        }
        catch (Exception ex)
        {
            // Parse errors are logged under the Data_insert prefix and not rethrown.
            DataLog dl = new DataLog();
            dl.strPrefix = "Data_insert";
            dl.GeneralLog(ex.Message.ToString());
        }
    }
    private void SendACK()
    {
        Byte[] Resp = Util.HexStringToByteArray("06");
        port.Write(Resp, 0, Resp.Length);
    }
}
