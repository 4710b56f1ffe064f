/*
 * Reads bytes from the shared serial port, writes 0x06 back for each chunk, and gathers hex text
 * until a frame starts with "02" and ends with "1A". It then decodes the frame as fixed-position
 * text. The position, length, multiplier and divisor of each field come from a table loaded
 * through DataLog.ReadParam. The row named "labno" gives the lab number, and every other row gives
 * one scaled reading, queued in the shared objObs and written in one Insert call. load has to run
 * first, because it opens the port and attaches the handler.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Data;
using System.Windows.Forms;


public class LabLife
{
    SerialPort port = new SerialPort();
    private string msg = "";
    private string Machine = "";
    private string LabNo = "";
    private string Param = "";
    private string Reading = "";
    Mac_Observation objObs = new Mac_Observation();


    public void load()
    {
        Machine = Util.getApp("Machine");

        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

    }


    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen)
            return;
        int bytes = port.BytesToRead;
        byte[] buffer = new byte[bytes];
        port.Read(buffer, 0, bytes);
        string strMsg = Util.ByteArrayToHexString(buffer).Trim();
        GlobalData.DisplayData(strMsg);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(strMsg));
        SendACK();

        msg = msg.Trim() + " " + strMsg.Trim();
        msg = msg.Trim();
        // Unlike a search for the start byte, this throws away the whole buffer, so a "02" that
        // appears after other bytes in the same buffer is lost too.
        if (!msg.StartsWith("02"))
        {
            msg = "";
        }
        // For example, the chunks "02 41" and "42 1A" build "02 41 42 1A", which starts with "02"
        // and ends with "1A", so it is inserted.
        if (msg.StartsWith("02") && msg.EndsWith("1A"))
        {
            Insert(msg);
            msg = "";
        }
    }


    public void Insert(string Data)
    {
        Data = Util.HexString2Ascii(Data.Trim());
        string strLabNo = "";


        DataTable dtMachineParams = new DataTable();
        dtMachineParams.Columns.Add("Machine_Param");
        dtMachineParams.Columns.Add("strIndex");
        dtMachineParams.Columns.Add("strLength");
        dtMachineParams.Columns.Add("strMul");
        dtMachineParams.Columns.Add("strDecimal");
        dtMachineParams.AcceptChanges();

        DataLog objLog1 = new DataLog();
        // ReadParam is given a table that has only the five columns read below; the copy is what
        // the loops iterate.
        dtMachineParams = objLog1.ReadParam(dtMachineParams).Copy();


        foreach (DataRow r in dtMachineParams.Rows)
        {
            if (Util.GetString(r["Machine_Param"]).ToLower() == "labno")
            {
                // Returns without logging or writing when the lab-number slice would run past the
                // data. With strIndex 10, strLength 8 and a Data length of 15, 18 > 15, so the
                // call returns.
                if (Util.GetInt(r["strIndex"]) + Util.GetInt(r["strLength"]) > Data.Length)
                    return;
                strLabNo = Data.Substring(Util.GetInt(r["strIndex"]), Util.GetInt(r["strLength"]));
                break;
            }
        }
     

        try
        {

            // If the conversion throws, the catch logs it and strLabNo keeps the raw sliced text.
            strLabNo = Util.GetString(Util.GetInt(strLabNo));

        }
        catch (Exception ex)
        {
            objLog1.strPrefix = "_Exception";
            objLog1.GeneralLog(ex.Message);
        }


        try
        {


            // If no "labno" row exists, strLabNo stays empty and no readings are queued.
            if (strLabNo != "")
            {
                string strValue = "";
                foreach (DataRow r in dtMachineParams.Rows)
                {
                    if (Util.GetString(r["Machine_Param"]).ToLower() != "labno")
                    {

                        // These slices are not bounds-checked. One that runs past Data throws,
                        // which skips the remaining rows, but records already queued are still
                        // written below.
                        strValue = Data.Substring(Util.GetInt(r["strIndex"]), Util.GetInt(r["strLength"]));
                        // Scales the slice as value × strMul ÷ strDecimal. For example, if
                        // GetFloat reads "00123" as 123, then with strMul 1 and strDecimal 10 the
                        // reading is 12.3.
                        strValue = Util.GetString(Util.GetFloat(strValue) * Util.GetInt(r["strMul"]) / Util.GetFloat(r["strDecimal"]));
                        // This removes all leading "0" characters, so every parameter row uses
                        // the same lab number.
                        while (strLabNo.StartsWith("0"))
                        {
                            strLabNo = strLabNo.Substring(1);
                        }

                        // objObs here is the class field, shared across calls, and AddRecord is
                        // called with these values once per parameter row.
                        objObs.LabNo = strLabNo;
                        objObs.Machine = Machine;
                        objObs.Param = Machine + "_" + Util.GetString(r["Machine_Param"]);
                        objObs.Reading = strValue;
                        objObs.AddRecord();
                    }

                }
            }

        }
        catch (Exception ex)
        {
            objLog1.strPrefix = "_Exception";
            objLog1.GeneralLog(ex.Message);
        }


        // Written only when at least one row was queued. This line is reached after either catch
        // as well, so partial results are still inserted.
        if (objObs.dtRecord.Rows.Count > 0)
        {
            objObs.Insert();
        } 

    }
  

    #region    sendACK


    /// <summary>
    /// Writes the single byte 0x06 to the shared port for every received chunk, before the framing
    /// checks.
    /// </summary>
    private void SendACK()
    {
        byte[] sendBytes = Util.HexStringToByteArray("06");
        port.Write(sendBytes, 0, sendBytes.Length);
    }
    #endregion
}
