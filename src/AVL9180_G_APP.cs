using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Data.SqlClient;
using DataServer;

public class AVL9180_g
{

    SerialPort port = new SerialPort();

    string msg = "";
    String Machine = "";

    Mac_Observation objMac = new Mac_Observation();
    public void load()
    {

        Machine = Util.getApp("Machine");
        // Insert runs once with an empty string before the port opens, clearing msg and replacing
        // objMac; if the converted text has fewer than ten lines it ends in the catch.
        Insert("");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;
        int n = port.BytesToRead;
        byte[] buf = new byte[n];
        port.Read(buf, 0, n);

        string s = Util.ByteArrayToHexString(buf).Trim();
        GlobalData.DisplayData(s);

        GlobalData.DisplayDataReading(Util.HexString2Ascii(s));
        SendACK();

        msg = msg.Trim() + " " + s.Trim();
        msg = msg.Trim();
        // A buffer not starting with 02 is dropped, so a frame's first chunk must begin with that
        // byte.
        if (!msg.StartsWith("02")) msg = "";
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
            Data = Util.HexString2Ascii(Data);
            string[] msgSplit = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            Data = "";
            objMac = new Mac_Observation();
            string id = msgSplit[9].Substring(10);
            for (int f = 11; f <= 13; f++)
            {
                objMac.Machine = Machine;
                objMac.LabNo = id;
                objMac.Param = Machine + "_" + msgSplit[f].Substring(0, 2).Trim();
                objMac.Reading = msgSplit[f].Substring(4, 4).Trim();
                objMac.AddRecord();
            }
            if (objMac.dtRecord.Rows.Count > 0)
            {
                GlobalData.txtAsciiData.Invoke(new EventHandler(delegate
                {
                    win_Map_Barcode w = new win_Map_Barcode();
                    w.dtRecord = objMac.dtRecord.Copy ();
                    w.Show();
                }));
            }
        }
        catch (Exception ex)
        {
            if (objMac.dtRecord.Rows.Count > 0) objMac.Insert();
            DataLog _DataLog = new DataLog();
            _DataLog.GeneralLog(ex.Message);
        }
    }



    private void SendACK()
    {
        byte[] ACK = Util.HexStringToByteArray("06"); //ACK-Hex value
        port.Write(ACK, 0, ACK.Length);
    }
}
