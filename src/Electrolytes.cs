using System;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Windows.Forms;

public class Electrolytes
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    Mac_Observation objMac = new Mac_Observation();
    string SampleID = "", Param = "", reading = "";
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
        SendACK();
        msg = msg.Trim() + " " + received.Trim();
        msg = msg.Trim();
        // A buffer that does not begin with 32 is dropped; Insert clears msg after a complete one.
        if (!msg.StartsWith("32"))
            msg = "";
        if (msg.StartsWith("32") && msg.EndsWith("0A"))
        {
            Insert(msg);
        }
    }
    public void Insert(string Data)
    {
        msg = "";

        try
        {
            Data = Util.HexString2Ascii(Data);
            string[] tokens = System.Text.RegularExpressions.Regex.Split(Data, "\n");
            Data = "";
            SampleID = tokens[2].Replace("Sample number:", "").Trim();
            objMac = new Mac_Observation();
            // Result lines run from index 3 up to the line before the last.
            for (int i = 3; i < tokens.Length - 1; i++)
            {
                string param = tokens[i].Replace("mmol/L ", "").Replace("mmol/L", "");
                // The first three characters give the name and the text from index 4 on is the
                // reading. For example, K  =4.1 mmol/L gives K and 4.1.
                Param = param.Substring(0, 3).Replace("=", "").Trim();
                reading = param.Substring(4).Replace("=", "");
                objMac.Machine = Machine.Trim();
                objMac.LabNo = SampleID.Trim();
                objMac.Param = Machine + "_" + Param.Trim();
                objMac.Reading = reading.Trim();
                objMac.AddRecord();
            }
            if (objMac.dtRecord.Rows.Count > 0)
            {

                GlobalData.txtAsciiData.Invoke(new EventHandler(delegate
                {
                    DataServer.win_Map_Barcode obj = new DataServer.win_Map_Barcode();
                    obj.dtRecord = objMac.dtRecord.Copy();
                    obj.Show();
                }));
            }
        }
        catch (Exception ex)
        {
        // On failure, rows parsed before the bad line are inserted directly, and then the message
        // is logged.
        if (objMac.dtRecord.Rows.Count > 0)
            objMac.Insert();
        DataLog dp = new DataLog();
            dp.GeneralLog(ex.Message);
        }

    }
    private void SendACK()
    {
        byte[] data = Util.HexStringToByteArray("06");
        port.Write(data, 0, data.Length);
    }
}
