/*
 * Reads a fixed-position result block from the shared serial port, acknowledging each chunk with
 * 06 and holding the chunks as space-separated hex text. When the buffer starts with 02 and is
 * long enough, it goes to Insert, which converts it to ASCII and cuts out fields by offset and
 * length from the DataLog.ReadParam table. One row of that table names the lab number. Every other
 * row yields a reading divided by its strDecimal and collected in objMac, which is replaced for
 * every message and stored at the end.
 */
using DataServer.MODEL;
using System.Data;
using System.IO.Ports;

public class XS1000i_Belbera
{
    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    string msg = "";
    string Machine = "";
    Mac_Observation objMac = new Mac_Observation();
    DataLog dl = new DataLog();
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
            // A buffer that does not start with 02 is dropped up to the next 02. Any length over
            // 1200 hex characters, which is more than 400 bytes, triggers processing, so the
            // configured offsets must fall within that first part.
            if (msg.StartsWith("02") && msg.Length > 1200)
            {
                Insert(msg);
                msg = "";
            }
            else if (!msg.StartsWith("02"))
            {
                // The buffer is moved forward to the next 02. For 41 42 02 30, IndexOf finds the
                // match at 5 and Substring(6) keeps 02 30, without its leading space. With no 02
                // at all, the buffer is emptied.
                int stx = msg.IndexOf(" 02");
                msg = stx >= 0 ? msg.Substring(stx + 1) : "";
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
            // Every 02 and 03 pair is removed before the ASCII conversion, and each * then becomes
            // 0.
            Data = Data.Replace("02", "").Replace("03", "");
            Data = Util.HexString2Ascii(Data.Trim());
            Data = Data.Replace("*", "0");
            DataTable dtParam = new DataTable();
            dtParam.Columns.Add("Machine_Param");
            dtParam.Columns.Add("strIndex");
            dtParam.Columns.Add("strLength");
            dtParam.Columns.Add("strDecimal");
            dtParam.Columns.Add("strMul");
            dtParam.AcceptChanges();
            // ReadParam fills the schema built above. Each row gives a start offset and a length
            // into the ASCII text, plus a divisor in strDecimal.
            dtParam = dl.ReadParam(dtParam).Copy();

            objMac = new Mac_Observation();
            string LabNo = "";
            foreach (DataRow dr in dtParam.Rows)
            {
                if (Util.GetString(dr["Machine_Param"]).Replace("\t","").ToLower() == "labno")
                {
                    // With strIndex 10 and strLength 8 the lab number is characters 10 to 17,
                    // trimmed, and only the first labno row is used.
                    LabNo = Data.Substring(Util.GetInt(dr["strIndex"]), Util.GetInt(dr["strLength"])).Trim();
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
                        if (Util.GetString(dr["Machine_Param"]).ToLower() != "labno")
                        {
                            // Both the cut text and the scaled result are trimmed, so a field of
                            // 01234 with a strDecimal of 100 is stored as 12.34.
                            string param = Data.Substring(Util.GetInt(dr["strIndex"]), Util.GetInt(dr["strLength"])).Trim();
                            param = Util.GetString(Util.GetFloat(param) / Util.GetFloat(dr["strDecimal"])).Trim();
                            objMac.LabNo = LabNo;
                            objMac.Machine = Machine;
                            objMac.Param = Machine + "_" + Util.GetString(dr["Machine_Param"]);
                            objMac.Reading = param;
                            objMac.AddRecord();
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    DataLog dllog = new DataLog();
                    dllog.GeneralLog(ex.Message);
                }
            }
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
               
            }
        }
        catch (System.Exception ex)
        {
            // Rows collected before the failure are still stored, and then the error is logged.
            if(objMac.dtRecord.Rows.Count > 0)
            objMac.Insert();
            DataLog dl = new DataLog();
            dl.GeneralLog(ex.Message);
        }
    }
    void SendACK()
    {
        byte[] ACK = Util.HexStringToByteArray("06");
        port.Write(ACK, 0, ACK.Length);
    }
}
