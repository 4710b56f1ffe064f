/*
 * Reads results from an instrument on the shared serial port and stores them as observations per
 * lab number. port_DataReceived acknowledges each chunk, gathers the hex text of a message
 * beginning with 0x40, and hands it to Insert once it ends in 0x26 or 0x00. Insert turns it back
 * into text, cuts the lab number and each reading out of the fixed positions given by the
 * parameter layout, and saves them through Mac_Observation.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Text;
using System.Data;

public class PCI20
{
    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    string msg = "";
    string Machine = "";
    Mac_Observation objMac = new Mac_Observation();
    public void load()
    {
        Machine = Util.getApp("Machine");
        // DTR is set before the shared port is opened, and this class then reads and sends ACKs
        // through GlobalData.comPort.
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
    }
    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        try
        {
            if (!port.IsOpen) { return; }
            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);
            string M = Util.ByteArrayToHexString(buffer).Trim();
            GlobalData.DisplayData(M);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(M));
            // Every chunk is ACKed as soon as it is read, whether or not it completes a message.
            SendACK();
            msg = msg.Trim() + " " + M.Trim();
            msg = msg.Trim();
            // Text that does not start with 0x40 is dropped, so a message is collected only from
            // its first byte; e.g. a chunk starting "40" and a later one ending "26" are joined
            // and passed to Insert.
            if (!msg.StartsWith("40"))
            {
                msg = "";
            }
            if (msg.StartsWith("40") && msg.EndsWith("26"))
            {
                Insert(msg);
            }
            else
                if (msg.StartsWith("40") && msg.EndsWith("00"))
                {
                    Insert(msg);
                }



        }
        catch (Exception ex)
        {
            DataLog dm = new DataLog();
            dm.strPrefix = "Exception";
            dm.GeneralLog(ex.Message);
        }
    }
    public void Insert(string Data)
    {
        // msg is cleared first, so the next message starts empty even if parsing fails.
        msg = "";
        try
        {
            // An "@" is prepended, and the strIndex and strLength values from the layout are
            // offsets into this prefixed text.
            Data = "@" + Util.HexString2Ascii(Data.Trim());

            DataTable dt = new DataTable();
            dt.Columns.Add("Machine_Param");
            dt.Columns.Add("strIndex");
            dt.Columns.Add("strLength");
            dt.Columns.Add("strDecimal");
            dt.Columns.Add("strMul");
            dt.AcceptChanges();
            DataLog dl = new DataLog();
            // ReadParam fills the layout: one row per parameter with its position, length and
            // divisor, where the labno row locates the sample number.
            dt = dl.ReadParam(dt).Copy();
            objMac = new Mac_Observation();
            DataTable dtTemp = dt;
            string labno = "";
            foreach (DataRow dr in dtTemp.Rows)
            {
                if (Util.GetString(dr["Machine_Param"]).Replace("\t", "").ToLower() == "labno")
                {
                    // A position past the end throws here and goes to the outer catch, so nothing
                    // is stored for this message.
                    labno = Data.Substring(Util.GetInt(dr["strIndex"]), Util.GetInt(dr["strLength"]));
                    break;
                }
            }
            try
            {
                labno = Util.GetString(labno);

            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(ex.Message))
                {
                }
            }
            // Without a lab number, no readings are parsed.
            if (labno != "")
            {
                try
                {
                    foreach (DataRow dr in dtTemp.Rows)
                    {
                        if (Util.GetString(dr["Machine_Param"]).Replace("\t", "").ToLower() != "labno")
                        {
                            // The characters h, l and # are stripped before parsing, and the value
                            // is divided by strDecimal; e.g. "125h" with strDecimal 10 gives 12.5.
                            string R = Data.Substring(Util.GetInt(dr["strIndex"]), Util.GetInt(dr["strLength"])).Replace("h", "").Replace("#", "").Replace("l", "");
                            R = Util.GetString(Util.GetFloat(R) / Util.GetFloat(dr["strDecimal"]));
                            if (R.Length < 3 && !R.Contains(".")) { }
                            // Leading zeros are dropped, e.g. lab number "000452" is stored as
                            // 452, and each parameter name gets the machine as its prefix.
                            objMac.LabNo = labno.TrimStart(new char[] { '0' }).Trim();
                            objMac.Machine = Machine;
                            objMac.Param = Machine + "_" + Util.GetString(dr["Machine_Param"]);
                            objMac.Reading = R;
                            objMac.AddRecord();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure stops the loop, but readings already added are still saved below.
                    GlobalData.DisplayData(ex.Message);
                }
            }
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }

        }
        catch (Exception ex)
        {
            // Readings gathered before the failure are saved before the error is logged.
            if (objMac.dtRecord.Rows.Count > 0) objMac.Insert();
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
