/*
 * Reads instrument output from the shared serial port and acknowledges every chunk. Once a message
 * opening with byte 40 and closing with byte 26 has been gathered, it decodes the message and cuts
 * readings out by position, using a layout table from DataLog.ReadParam. The rows are collected in
 * a Mac_Observation and written in one Insert. load must run first to open the port and attach the
 * handler.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Data;
using System.Net.Sockets;
using System.Windows.Forms;


public class SefiBio
{
    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    String msg = "";
    string Machine = "";
    Mac_Observation objMac = new Mac_Observation();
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
            if (port.IsOpen)
            {

                int dataLength = port.BytesToRead;
                byte[] data = new byte[dataLength];
                port.Read(data, 0, dataLength);
                string hexData = Util.ByteArrayToHexString(data).Trim();
                GlobalData.DisplayData(hexData);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(hexData));
                // Every chunk is acknowledged with byte 06 before it is checked, whether or not it
                // completes a message.
                SendACK();

                msg = msg.Trim() + " " + hexData.Trim();
                msg = msg.Trim();
                // A buffer that does not open with 40 is dropped, so a message must begin at the
                // start of a read.
                if (!msg.StartsWith("40"))
                    msg = "";
                if (msg.StartsWith("40") && msg.EndsWith("26"))
                {
                    // Insert clears msg itself.
                    Insert(msg);
                }
            }
        }
        catch (Exception ex)
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "Exception";
            dl.GeneralLog(ex.Message);
        }
    }
    public void Insert(string Data)
    {
        msg = "";
        try
        {
            // Removes the 02 and 03 bytes from the hex text before decoding. Afterwards '*'
            // characters become '0' so that padded numbers parse.
            Data = Data.Replace("02", "").Replace("03", "");
            Data = Util.HexString2Ascii(Data.Trim());
            Data = Data.Replace("*", "0");
            DataTable obj = new DataTable();
            obj.Columns.Add("Machine_Param");
            obj.Columns.Add("strIndex");
            obj.Columns.Add("strLength");
            obj.Columns.Add("strDecimal");
            obj.Columns.Add("strMul");
            obj.AcceptChanges();
            DataLog dl = new DataLog();
            // ReadParam fills the layout table. Each row names a parameter together with its start
            // index, length and divisor in the decoded text.
            obj = dl.ReadParam(obj).Copy();

            objMac = new Mac_Observation();
            DataTable dtRef = obj;
            String LabNo = "";
            foreach (DataRow dr in dtRef.Rows)
            {

                // The first row named labno (tabs removed, any case) gives the lab number. If
                // there is no such row, or the slice is empty, no readings are stored.
                if (Util.GetString(dr["Machine_Param"]).Replace("\t", "").ToLower() == "labno")
                {

                    LabNo = Data.Substring(Util.GetInt(dr["strIndex"]), (Util.GetInt(dr["strLength"])));
                    break;
                }
            }

            try
            {
                LabNo = Util.GetString(LabNo);
            }
            catch (Exception ex)
            {
                if (!String.IsNullOrEmpty(ex.Message))
                {
                }
            }

            if (LabNo != "")
            {
                foreach (DataRow dr in dtRef.Rows)
                {
                    try
                    {
                        if (Util.GetString(dr["Machine_Param"]).Replace("\t", "").ToLower() != "labno")
                        {
                            String Reading = Data.Substring(Util.GetInt(dr["strIndex"]), (Util.GetInt(dr["strLength"])));

                            // Each slice is parsed as a float and divided by strDecimal. For
                            // example, "01234" with strDecimal 100 becomes 12.34.
                            Reading = Util.GetString((Util.GetFloat(Reading)) / (Util.GetFloat(dr["strDecimal"])));
                            objMac.LabNo = LabNo;
                            
                                objMac.Machine = Machine;
                                objMac.Param = Machine + "_" + Util.GetString(dr["Machine_Param"]);
                                objMac.Reading = Reading;
                            objMac.AddRecord();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A row whose slice falls outside the text or fails to convert is logged
                        // and skipped; the other rows still count.
                        dl.GeneralLog(ex.Message);
                    }
                }
            }

            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }

        }
        catch (Exception ex)
        {
            // Rows gathered before an outer failure are still inserted.
            if (objMac.dtRecord.Rows.Count > 0)
                objMac.Insert();
            DataLog dl = new DataLog();
            dl.GeneralLog(ex.Message);
        }
    }
    private void SendACK()
    {
        byte[] buff = Util.HexStringToByteArray("06");
        port.Write(buff, 0, buff.Length);

    }

}
