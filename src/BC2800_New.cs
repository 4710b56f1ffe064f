/*
 * Receives frames on the shared serial port, cuts fixed-position fields out of each one using a
 * parameter table read through DataLog, and stores the readings through Mac_Observation.
 * port_DataReceived acknowledges every chunk and gathers hex text in msg until the buffer starts
 * with 02 and ends with 1A, then calls Insert. Insert clears msg, converts the frame to text,
 * finds the sample number through the row named labno, and adds one row for each other parameter
 * before calling objMac.Insert.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Data;
public class BC2800_New
{
    private SerialPort port = new SerialPort();
    DataTable dtRef = null;
    string msg = "";
    string Machine = "";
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
            string data = Util.ByteArrayToHexString(buffer).Trim();

            GlobalData.DisplayData(data);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(data));

            SendACK();
            msg = msg.Trim() + " " + data.Trim();
            msg = msg.Trim();

            // A buffer that does not open with 02 is discarded, so partial data ahead of a frame
            // start is dropped.
            if (!msg.StartsWith("02"))
                msg = "";

            if (msg.StartsWith("02") && msg.EndsWith("1A"))
            {
                Insert(msg);

            }
        }
        catch (Exception ex)
        {
            DataLog objLog = new DataLog();
            objLog.strPrefix = "Exception";
            objLog.GeneralLog(ex.Message);
        }
    }

    public void Insert(string Data)
    {

        // Cleared first, so the next chunk starts a new frame even if parsing below fails.
        msg = ""; 
        try
        {
            // Every 02 and 1A byte is removed, not only the frame ends, and each '*' becomes '0'
            // so padded numbers parse; strIndex and strLength count characters of this cleaned
            // text.
            Data = Data.Replace("02", "").Replace("1A", "");
            Data = Util.HexString2Ascii(Data.Trim());
            Data = Data.Replace("*", "0");

            DataTable dt = new DataTable();


            dt.Columns.Add("Machine_Param");
            dt.Columns.Add("strIndex");
            dt.Columns.Add("strLength");
            dt.Columns.Add("strDecimal");
            dt.Columns.Add("strMul");
            dt.AcceptChanges();
            DataLog objLog = new DataLog();

            dt = objLog.ReadParam(dt).Copy();
            objMac = new Mac_Observation();

            DataTable dt1 = dt;

            string strLabNo = "";
            // The name match ignores case and tabs. With no labno row the number stays empty, and
            // no reading is stored.
            foreach (DataRow row in dt1.Rows)
            { 
                if (Util.GetString(row["Machine_Param"]).Replace("\t", "").ToLower() == "labno")
                {
                    strLabNo = Data.Substring(Util.GetInt(row["strIndex"]), Util.GetInt(row["strLength"]));                    
                    break;
                }
            }

            try
            {
                strLabNo = Util.GetString(strLabNo);
            }
            catch(Exception ex)
            {
                if (!string.IsNullOrEmpty(ex.Message))
                {

                }

            }

            if (strLabNo != "") 
            {
                try
                {

                    foreach (DataRow row in dt1.Rows)
                    {

                        if (Util.GetString(row["Machine_Param"]).Replace("\t", "").ToLower() != "labno")
                        {
                            string strReading = Data.Substring(Util.GetInt(row["strIndex"]), Util.GetInt(row["strLength"]));
                            // The reading is the raw field divided by strDecimal; for example, a
                            // field "0123" with strDecimal 10 gives 12.3 if GetFloat reads it as
                            // 123.
                            strReading = Util.GetString(Util.GetFloat(strReading) / Util.GetFloat(row["strDecimal"]));
                            // Short results get a decimal part: "12" becomes "12.0" and "5"
                            // becomes "5.0", while "0.5" has three characters and stays as it is.
                            if (strReading.Length < 3)
                            {
                                strReading = strReading + ".0";
                            }

                            objMac.LabNo = strLabNo;
                            objMac.Machine = Machine;
                            objMac.Param = Machine + "_" + Util.GetString(row["Machine_Param"]);
                            objMac.Reading = strReading;
                            objMac.AddRecord();

                        }
                    }
                }
                catch (Exception exp)
                {
                    // A field that runs past the end of the text stops the loop; rows added before
                    // it stay in objMac and are still stored below.
                    objLog.GeneralLog(exp.Message);
                }
            }

            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            } 
        }
        catch (Exception ex)
        {
            // On any other failure, rows already collected are stored before the error is logged.
            if (objMac.dtRecord.Rows.Count > 0)
                objMac.Insert();

            DataLog objLog = new DataLog();
            objLog.GeneralLog(ex.Message); 
        }
    }

    private void SendACK()
    {
        byte[] OutData = Util.HexStringToByteArray("06");
        port.Write(OutData,0,OutData.Length);

    }
    /// <summary>
    /// Replaced with a new instance by each Insert call.
    /// </summary>
    Mac_Observation objMac = new Mac_Observation(); 
}
