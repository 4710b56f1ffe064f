/*
 * Reads fixed-position result frames from the shared serial port and acknowledges every chunk it
 * receives. Chunks gather in msg until a frame starts with 02 and ends with 0D 0A. Insert then
 * decodes the frame and gets a column layout (name, start, length, divisor) from
 * DataLog.ReadParam. It cuts out the lab number and each reading by position and, on the UI
 * thread, opens a win_Map_Barcode window holding the collected rows.
 */
using System;
using System.Data;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;
using DataServer;

public class GE200
{
    private SerialPort port = new SerialPort();
    DataTable dtRef = null;
    String msg = "";
    string Machine = "";
    Mac_Observation objMac = new Mac_Observation();
    public void load()
    {
        Machine = Util.getApp("Machine");
        // DTR is enabled before the shared port is opened, so the port opens with DTR set.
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
                int bytes = port.BytesToRead;
                byte[] buffer = new byte[bytes];
                port.Read(buffer, 0, bytes);
                string data = Util.ByteArrayToHexString(buffer).Trim();
                 GlobalData.DisplayData(data);
                 GlobalData.DisplayDataReading(Util.HexString2Ascii(data));
               
                // An ACK goes out for every chunk, partial frames included, before the frame is
                // checked.
                SendACK();
                msg = msg.Trim() + " " + data.Trim();
                msg = msg.Trim();

                // Text that does not begin with 02 is dropped, so each buffered frame begins at
                // the first chunk that starts with 02.
                if (!msg.StartsWith("02"))
                {
                    msg = "";
                }
                if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
                {
                    Insert(msg);
                }
            }
        }
        catch (Exception ex)
        {
            new DataLog() { strPrefix = "Exception" }.GeneralLog(ex.Message);
        }
    }
    public void Insert(string Data)
    {
        msg = "";
        try
        {
            // Strips the 02 and 03 pairs from the hex text before it is decoded to ASCII.
            Data = Data.Replace("02", "").Replace("03","");
            Data = Util.HexString2Ascii(Data.Trim());
            // Asterisks become zeros before the fixed-width fields are parsed as numbers.
            Data = Data.Replace("*", "0");
            DataTable objDT = new DataTable();
            objDT.Columns.Add("Machine_Param");
            objDT.Columns.Add("strIndex");
            objDT.Columns.Add("strLength");
            objDT.Columns.Add("strDecimal");
            objDT.AcceptChanges();
            DataLog dl = new DataLog();
            objDT = dl.ReadParam(objDT).Copy();
            objMac = new Mac_Observation();
            DataTable dt = objDT;
            string SID = "";
            // The labno row is matched without case and with tabs removed, and its start and
            // length give the sample id.
            foreach (DataRow dr in dt.Rows)
            {
                if (Util.GetString(dr["Machine_Param"]).Replace("\t", "").ToLower() == "labno")
                {
                    SID = Data.Substring(Util.GetInt(dr["strIndex"]), Util.GetInt(dr["strLength"]));

                    break;
                }
            }
            try
            {
                SID = Util.GetString(SID);
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(ex.Message))
                {

                }
            }
            if (SID != "")
            {
                try
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        // Each non-labno row yields a reading scaled by its strDecimal, so a
                        // divisor of 100 turns a parsed 1234 into 12.34.
                        if (Util.GetString(dr["Machine_Param"]).ToLower()!="labno")
                        {
                            string r = Data.Substring(Util.GetInt(dr["strIndex"]), Util.GetInt(dr["strLength"]));
                            r = Util.GetString(Util.GetFloat(r) / Util.GetFloat(dr["strDecimal"]));
                           
                            objMac.LabNo = SID;
                            objMac.Machine = Util.getApp("Machine");
                            objMac.Param = Util.getApp("Machine") + "_" + Util.GetString(dr["Machine_Param"]);
                            objMac.Reading =r;
                            objMac.AddRecord();
                        }
                        
                    }
                }
                catch (Exception)
                {
                }
            }
            if (objMac.dtRecord.Rows.Count > 0)
            {
                // DataReceived runs on a worker thread, so the window is created through Invoke on
                // a UI control. On success the rows go to the window rather than to objMac.Insert.
                GlobalData.txtAsciiData.Invoke((EventHandler)((object s, EventArgs e) =>
                {
                    win_Map_Barcode win_Barcode = new win_Map_Barcode();
                    win_Barcode.dtRecord = objMac.dtRecord.Copy();
                    win_Barcode.Show();
                }));
            }

        }
        catch (Exception ex)
        {
            // Rows are written straight to storage only when a later step throws.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();

            }
            DataLog dl = new DataLog();
            dl.GeneralLog(ex.Message);
        }
    }
    private void SendACK()
    {
        byte[] buffer = Util.HexStringToByteArray("06");
        port.Write(buffer, 0, buffer.Length);
    }
}
