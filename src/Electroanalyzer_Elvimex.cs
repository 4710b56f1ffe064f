/*
 * Reads electrolyte results from the shared serial port. Each chunk is acknowledged and buffered
 * as hex text until the buffer starts with 02 and ends with 03. Insert reads the sample ID and
 * three results from fixed line positions and shows them in the barcode mapping window.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;

public class Electroanalyzer_Elvimex
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    string LabNo = "", Param = "", Reading = "";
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
        if (!msg.StartsWith("02"))
        {
            msg = "";
        }
        // msg is cleared again after Insert, so the next frame starts with an empty buffer.
        if (msg.StartsWith("02") && msg.EndsWith("03"))
        {
            Insert(msg);
            msg = "";
        }
    }
    public void Insert(string Data)
    {
        try
        {
            msg = "";
            // The two byte pairs are removed from the hex text, which is then converted to ASCII
            // and split on newlines.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] tokens = Data.Split('\n');
            string SampleID = "";
            string Param = "";
            string reading = "";
            
            Mac_Observation objMac = new Mac_Observation();
            
            SampleID = tokens[9].Trim();
            for (int i = 11; i < 14; i++)
            {
                Param = tokens[i].Split('=')[0].Trim();
                // The reading is the text after the first =, with mmol/L and carriage returns
                // removed. It is not trimmed.
                reading = tokens[i].Split('=')[1].Replace("mmol/L", "").Replace("\r", "");
                
                objMac.LabNo = SampleID;
                objMac.Machine = Machine;
                objMac.Param = Machine + "_" + Param;
                objMac.Suffix = "";
                objMac.Reading = reading;
                // A row is added only when both the sample ID and the reading are non-empty.
                if (SampleID != "")
                {
                    if (objMac.Reading != "")
                        objMac.AddRecord();
                }
            }
            // The rows are shown in the mapping window on the thread that owns txtAsciiData; they
            // are not inserted here.
            if (objMac.dtRecord.Rows.Count > 0)
                GlobalData.txtAsciiData.Invoke(new EventHandler(delegate
                {
                    DataServer.win_Map_Barcode obj = new DataServer.win_Map_Barcode();
                    obj.dtRecord = objMac.dtRecord.Copy();
                    obj.Show();
                }));
        }
        catch (Exception)
        {
        }
       
    }
    private void SendACK()
    {
        byte[] data = Util.HexStringToByteArray("06");
        port.Write(data, 0, data.Length);
    }
}
