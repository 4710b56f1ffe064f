/*
 * Receives frames on the shared serial port and stores readings cut from fixed character
 * positions, as listed in a parameter table that DataLog.ReadParam fills. port_DataReceived
 * acknowledges each chunk and gathers hex text in msg until the buffer starts with 05 and ends
 * with 04 03, then calls Insert. Insert clears msg, converts the frame to text, takes the sample
 * number from the labno row with leading zeros removed, and adds one Mac_Observation row per other
 * parameter before storing them.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Data;
public class BC3000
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

            // A buffer that does not begin with 05 is discarded, so gathering restarts only at a
            // frame start.
            if (!msg.StartsWith("05"))
                msg = "";

            if (msg.StartsWith("05") && msg.EndsWith("04 03"))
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

        // Cleared first, so the next chunk begins a new frame whatever happens below.
        msg = "";
        StringBuilder strBuilder = new StringBuilder(); ;
        try
        {
            // Every 05 and 03 byte is removed, not only the framing ones, and each '*' becomes
            // '0'; strIndex and strLength are character offsets into the resulting text.
            Data = Data.Replace("05", "").Replace("03", "");
            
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
            foreach (DataRow row in dt1.Rows)
            { 
                if (Util.GetString(row["Machine_Param"]).Replace("\t", "").ToLower() == "labno")
                {
                    strLabNo = Data.Substring(Util.GetInt(row["strIndex"]), Util.GetInt(row["strLength"]));
                    // Leading zeros are dropped, so "000457" becomes "457"; an all-zero field
                    // becomes empty, and nothing is stored for that frame.
                    strLabNo = strLabNo.TrimStart(new Char[] { '0' });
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
                            // The raw field is divided by strDecimal; for example, "0123" with
                            // strDecimal 10 gives 12.3 if GetFloat reads 123.
                            strReading = Util.GetString(Util.GetFloat(strReading) / Util.GetFloat(row["strDecimal"]));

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
                    // A field past the end of the text stops the loop; rows added so far are still
                    // stored by the check below.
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
            // Rows collected before a failure are stored before the error is logged.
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
