/*
 * Buffers chunks from the shared serial port, acknowledging each, and parses a complete frame into
 * up to three results for one sample id. On success the rows are shown as a copy in a
 * win_Map_Barcode window. They are inserted directly only when parsing throws after some rows were
 * gathered.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Data.SqlClient;
using DataServer;

public class AVL9180
{

    SerialPort port = new SerialPort();
    string msg = "";
    String Machine = "";

    Mac_Observation objMac = new Mac_Observation();


    public void load()
    {

        Machine = Util.getApp("Machine");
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

        // The buffer is never reset here, so a stream that starts with other bytes keeps growing
        // until its ends match one of the two pairs.
        if (msg.StartsWith("02") && msg.EndsWith("03"))
        {
            Insert(msg);

        }
        else if (msg.StartsWith("07") && msg.EndsWith("04"))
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
                if (msgSplit[f].Contains("="))
                {
                    objMac.Machine = Machine;
                    objMac.LabNo = id;
                    objMac.Param =Machine +"_"+ msgSplit[f].Substring(0, 2).Trim();
                    // A line XY= 13.5 gives parameter XY and reading 13.5, taken from positions 4
                    // to 7.
                    objMac.Reading = msgSplit[f].Substring(4, 4).Trim();
                    objMac.AddRecord();
                }
            }
            if (objMac.dtRecord.Rows.Count > 0)
            {
                // Invoke runs the window code on the thread owning txtAsciiData, and the window
                // gets its own copy of the table.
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
            if (objMac.dtRecord.Rows.Count > 0)   objMac.Insert();
            DataLog _DataLog = new DataLog();
            _DataLog.strPrefix = "error";
            _DataLog.GeneralLog(ex.ToString());
        }
    }



    private void SendACK()
    {
        byte[] ACK = Util.HexStringToByteArray("06"); //ACK-Hex value
        port.Write(ACK, 0, ACK.Length);
    }
}
