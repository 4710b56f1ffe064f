/*
 * Reads fixed-position results from the shared serial port, acknowledging each chunk with the byte
 * 06 and collecting the chunks as hex text until the buffer starts with 02 and ends with 03.
 * Insert converts the buffer to ASCII and cuts out fields by offset and length, using the
 * parameter table from DataLog.ReadParam. One row of that table names the lab number and the
 * others name readings. Each reading is scaled by its divisor and collected in objMac, which is
 * replaced for every message and stored at the end.
 */
using DataServer.MODEL;
using System.Data;
using System.IO.Ports;

public class XP100_Galnolia
{
    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    string msg = "";
    string Machine = "";
    Mac_Observation objMac = new Mac_Observation();
    public void load()
    {
        Machine = Util.getApp("Machine");
        // DtrEnable is set before OpenPort is called.
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            if (!port.IsOpen) return;
            int bytes = port.BytesToRead;
            byte[] comBuffer = new byte[bytes];
            port.Read(comBuffer, 0, bytes);
            string d = Util.ByteArrayToHexString(comBuffer).Trim();
            GlobalData.DisplayData(d);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(d));
            SendACK();
            msg = msg.Trim() + " " + d.Trim();
            msg = msg.Trim();
            if (!msg.StartsWith("02"))
                msg = "";
            // The handler leaves msg alone after this call because Insert clears msg as its first
            // step.
            if (msg.StartsWith("02") && msg.EndsWith("03"))
            {
                Insert(msg);
            }
        }
        catch (System.Exception ex)
        {
            new DataLog() { strPrefix = "Exception" }.GeneralLog(ex.Message);
        }

    }
    public void Insert(string Data)
    {
        msg = "";
        try
        {
            Data = Data.Replace("05","").Replace("03", "");
            Data = Util.HexString2Ascii(Data.Trim());
            // Every * becomes 0, so a field of *123 is read as 0123.
            Data = Data.Replace("*", "0");
            // Only the column schema is built here and ReadParam supplies the rows; each row gives
            // a name, a start offset and a length into the ASCII text, and a divisor in
            // strDecimal.
            DataTable dtParam = new DataTable();
            dtParam.Columns.Add("Machine_Param");
            dtParam.Columns.Add("strIndex");
            dtParam.Columns.Add("strLength");
            dtParam.Columns.Add("strDecimal");
            dtParam.Columns.Add("strMul");
            dtParam.AcceptChanges();
            DataLog dl = new DataLog();
            dtParam = dl.ReadParam(dtParam).Copy();

            objMac = new Mac_Observation();
            string LabNo = "";
            foreach (DataRow dr in dtParam.Rows)
            {
                // Tabs are removed here and in the exclusion check below.
                if (Util.GetString(dr["Machine_Param"]).Replace("\t", "").ToLower() == "labno")
                {
                    // With strIndex 10 and strLength 8 the lab number is characters 10 to 17 of
                    // the ASCII text, and only the first labno row is used.
                    LabNo = Data.Substring(Util.GetInt(dr["strIndex"]), Util.GetInt(dr["strLength"]));
                    break;
                }
            }
            try
            {
                LabNo = Util.GetString(LabNo);
            }
            catch (System.Exception ex)
            {
                if (!string.IsNullOrEmpty(ex.Message))
                { }
            }
            if (LabNo != "")
            {

                try
                {
                    foreach (DataRow dr in dtParam.Rows)
                    {
                        if (Util.GetString(dr["Machine_Param"]).Replace("\t", "").ToLower() != "labno")
                        {
                            // A field of 01234 with a strDecimal of 100 is stored as 12.34.
                            string param = Data.Substring(Util.GetInt(dr["strIndex"]), Util.GetInt(dr["strLength"]));
                            param = Util.GetString(Util.GetFloat(param) / Util.GetFloat(dr["strDecimal"]));
                            objMac.LabNo = LabNo;
                            objMac.Machine = Machine;
                            objMac.Param = Machine + "_" + Util.GetString(dr["Machine_Param"]);
                            objMac.Reading = param;
                            objMac.AddRecord();
                        }
                    }
                }
                catch (System.Exception ex)
                { dl.GeneralLog(ex.Message); }
            }
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
        }
        catch (System.Exception ex)
        {
            // If a step throws after rows were added, those rows are still stored before the error
            // is logged.
            if (objMac.dtRecord.Rows.Count > 0)
                objMac.Insert();
            new DataLog().GeneralLog(ex.Message);
        }
    }
    void SendACK()
    {
        byte[] ACK = Util.HexStringToByteArray("06");
        port.Write(ACK, 0, ACK.Length);
    }
}
