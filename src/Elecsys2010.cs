/*
 * Receives pipe-delimited result and query records from an analyzer over the shared serial port.
 * port_DataReceived acknowledges every chunk, buffers the hex text and calls Insert once the
 * buffer both starts with 02 and ends with 03. Insert stores result records as observation rows.
 * For query records it builds an order message listing the assays returned by select_MachineOrder.
 */
using DataServer;
using System;
using System.IO.Ports;
using System.Text;
using System.Data;

public class Elecsys2010
{
    SerialPort port = new SerialPort();
    StringBuilder sbOrder;
    string msg = "";
    string Machine = "";

    bool isTransfer = false;
    int _starIndex = 0;
    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen == false)
            return;
        int n = port.BytesToRead;
        byte[] buf = new byte[n];
        port.Read(buf, 0, n);
        string received = Util.ByteArrayToHexString(buf).Trim();
        GlobalData.DisplayData(received);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(received));
        // Every chunk is acknowledged as it arrives, before any check of the buffer.
        SendACK();
        msg = msg.Trim() + " " + received.Trim();
        msg = msg.Trim();
        // A buffer that does not begin with 02 is thrown away, so leading bytes outside a frame
        // are dropped.
        if (!msg.StartsWith("02"))
            msg = "";
        if (msg.StartsWith("02") && msg.EndsWith("03"))
        {
            Insert(msg);
        }
    }
    public void Insert(string Data)
    {
        msg = "";
        
        try
        {
            // The Replace calls work on the hex text. The text is then converted to ASCII and
            // split into records on carriage returns.
            Data = Data.Replace("05", "").Replace("02", "").Replace("03", "").Replace("04", "").Replace("0A", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] tokens = Data.Split('\r');
            // The lab number comes from the seventh record, field 3, component 2. Fewer records
            // throws, and the exception message is logged.
            string LabNo = tokens[6].Split('|')[3].Split('^')[2].Trim();
            Mac_Observation objMac = new Mac_Observation();
            for (int i = 0; i < tokens.Length - 1; i++)
            {
                string Param = "";
                string Reading = "";
                // Substring(1) skips the first character of each record before the record type is
                // checked.
                if (tokens[i].Substring(1).StartsWith("R|"))
                {
                    Param = tokens[i].Split('|')[2].Split('^')[4].Trim();
                    Reading = tokens[i].Split('|')[3];
                    objMac.LabNo = LabNo;
                    objMac.Param = Machine + "_" + Param;
                    objMac.Machine = Machine;
                    objMac.Reading = Reading;
                    // Readings of ---- are not stored.
                    if (objMac.Reading != "----")
                        objMac.AddRecord();
                }
                else if (tokens[i].Substring(1).StartsWith("Q|") == true)
                {
                    // A query record replaces LabNo and builds an order for that sample.
                    LabNo = tokens[i].Substring(1).Split('|')[2].Split('^')[1].ToString();
                    sendOrder(LabNo);
                }
            }
            if (objMac.dtRecord.Rows.Count > 0)
                objMac.Insert();

        }
        catch (Exception ex)
        {
            DataLog dp = new DataLog();
            dp.GeneralLog(ex.Message);
        }
    }
    private void sendOrder(string LabNo)
    {
        // Machine and LabNo are escaped with MySqlHelper.EscapeString before being put into the
        // CALL text.
        DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(Machine ?? "") + "','" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(LabNo ?? "") + "','') ");
        string Assaynos = "";
        foreach (DataRow dr in dt.Rows)
        {
            // Assays 10 and 20 give ^^^10^0\^^^20^0\, and the final backslash is then cut off.
            Assaynos += "^^^" + dr["AssayNo"].ToString() + "^0\\";
        }
        if (Assaynos != "")
            Assaynos = Assaynos.Substring(0, Assaynos.Length - 1);
        sbOrder = new StringBuilder();
        sbOrder.Append("H|\\^&|||CALLARO\r\n");
        sbOrder.Append("P|1\r\n");
        sbOrder.Append("O|1|" + LabNo + "||" + Assaynos + "|R||||||N||||||||||||||O\r\n");
        sbOrder.Append("L|1\r\n");


        // Marks an order as ready and resets _starIndex together with the freshly built sbOrder.
        isTransfer = true;
        _starIndex = 0;
    }
    private void SendACK()
    {
        byte[] data = Util.HexStringToByteArray("06");
        port.Write(data, 0, data.Length);
    }
}
