/*
 * Collects an instrument's serial output as hex text and, once a buffered message starts with hex
 * 02 and ends with 1A, decodes it and stores readings taken from fixed positions. load opens the
 * port through GlobalData and attaches port_DataReceived. That handler shows each chunk, answers
 * with byte 06 and appends the chunk to msg until a full message is present. Insert strips the 05
 * and 03 tokens, decodes to ASCII and reads the field layout from DataLog.ReadParam. It takes the
 * labno field as read, then adds one Mac_Observation record per other field, scaled by strDecimal,
 * and saves them in one batch.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Windows.Forms;
using System.Data;
using System.Net.Sockets;

 
public class BC3000_National
{
    /// <summary>
    /// Replaced in load by the port GlobalData opens; the handler reads from and replies on it.
    /// </summary>
    SerialPort port = new SerialPort(); 
    /// <summary>
    /// Hex text carried between DataReceived events; reset by Insert and whenever it does not start
    /// with 02.
    /// </summary>
    string msg = "";
    string Machine = "";
     
    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        // Taken after OpenPort so the event handler attaches to the opened port.
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            if (!port.IsOpen) return;
            // Only bytes buffered at this moment are read, so a message may span several events.
            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);
            string hexValue = Util.ByteArrayToHexString(buffer);

            hexValue = hexValue.Trim();
            GlobalData.DisplayData(hexValue);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(hexValue));
            // Byte 06 is written back for every chunk, complete message or not.
            SendACK();
            msg = msg.Trim() + " " + hexValue.Trim();
            msg = msg.Trim();
            // Drops a buffer that does not begin with 02, discarding bytes that arrive before a
            // start token.
            if (!msg.StartsWith("02")) msg = "";
            if (msg.StartsWith("02") && msg.EndsWith("1A"))
            {
                Insert(msg);  
            }
        }
        catch (Exception e1)
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "Exception";
            dl.GeneralLog(e1.Message);
        }
    }
    DataTable dtRef = null;

     
    Mac_Observation objMac = new Mac_Observation();
    public void Insert(string Data)
    {

        // Cleared first so the next chunk starts fresh even if this parse fails.
        msg = "";
        try
        {
            // Every "05" and "03" substring is removed before decoding, so strIndex values count
            // positions after these removals.
            Data = Data.Replace("05", "").Replace("03", "");
            Data = Util.HexString2Ascii(Data.Trim());
            // Asterisks become zeros so those positions parse as numbers.
            Data = Data.Replace("*", "0");
            DataTable dt = new DataTable();
            dt.Columns.Add("Machine_Param");
            dt.Columns.Add("strIndex");
            dt.Columns.Add("strLength");
            dt.Columns.Add("strDecimal");
            dt.Columns.Add("strMul");
            dt.AcceptChanges();
            DataLog dl = new DataLog();
            // ReadParam fills the prepared columns with one row per field; Copy gives a separate
            // table.
            dt = dl.ReadParam(dt).Copy();
            objMac = new Mac_Observation();
            // Local, so a message whose layout has no labno row leaves it empty and records
            // nothing.
            string LabNo = "";
            foreach (DataRow dr in dt.Rows)
            {
                if (Util.GetString(dr["Machine_Param"]).Replace("\t", "").ToLower() == "labno")
                {
                    // Leading zeros are kept as read.
                    LabNo = Data.Substring(Util.GetInt(dr["strIndex"]), Util.GetInt(dr["strLength"]));
                    break;
                }
            }
            try
            {
                LabNo = Util.GetString(LabNo);
            }
            catch (Exception)
            {
            }
            if (LabNo != "")
            {
                try
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        // Tabs are removed before comparing, so a tab-padded labno row is still
                        // skipped here.
                        if (Util.GetString(dr["Machine_Param"]).Replace("\t", "").ToLower() != "labno")
                        {
                            string strReading = Data.Substring(Util.GetInt(dr["strIndex"]), Util.GetInt(dr["strLength"]));
                            // Example: field text "0450" with strDecimal 10 gives reading 45.
                            strReading = Util.GetString(Util.GetFloat(strReading) / Util.GetFloat(dr["strDecimal"]));
                            objMac.LabNo = LabNo;
                            objMac.Machine = Machine;
                            objMac.Param = Machine + "_" + Util.GetString(dr["Machine_Param"]);
                            objMac.Reading = strReading;
                            objMac.AddRecord();
                        }
                    }
                   
                }
                catch (Exception ex)
                {
                    dl.GeneralLog(ex.Message);
                }
            }
            // Records added before an inner failure are still saved, since the inner catch only
            // logs.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
        }
        catch (Exception e1)
        {
            // Saves records collected before the failure, then logs the error.
            if (objMac.dtRecord.Rows.Count > 0) objMac.Insert();
            DataLog dl = new DataLog();
            dl.GeneralLog(e1.Message);
        }
         
    }

   
    private void SendACK()
    {
        byte[] sendB = Util.HexStringToByteArray("06");
        port.Write(sendB, 0, sendB.Length);
    }
}
