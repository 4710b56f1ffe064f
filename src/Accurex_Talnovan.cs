/*
 * Receives result reports from the shared serial port, acknowledging each chunk, and hands the
 * parsed results to a barcode-mapping window. port_DataReceived keeps hex text that starts with 32
 * and calls Insert once it exceeds 540 characters. Insert decodes it, reads the sample ID from the
 * third line, and treats each later line containing '=' as one result.
 */
using System;
using System.IO.Ports;
using DataServer;
public class Accurex_Talnovan
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    DataLog d1 = new DataLog();
    Mac_Observation objMac = new Mac_Observation();
    string SampleID = "";
    string Param = "";
    string reading = "";

    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;

        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int iBytesToRead = port.BytesToRead;
            byte[] arrByte = new byte[iBytesToRead];
            port.Read(arrByte, 0, iBytesToRead);

            string strHex = Util.ByteArrayToHexString(arrByte).Trim();
            GlobalData.DisplayData(strHex);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(strHex));
            // Every chunk is acknowledged before it is checked, including chunks that are then
            // discarded.
            SendACK();

            msg = msg.Trim() + " " + strHex.Trim();
            msg = msg.Trim();
            if (msg.StartsWith("32") == false)
                msg = "";
            // The length counts characters of the space-separated hex text, not bytes.
            if (msg.StartsWith("32") && msg.Length > 540)
            {
                Insert(msg);

            }
        }
    }
    public void Insert(string Data)
    {
        // Clearing msg first means the next chunk starts a fresh message even if parsing fails.
        msg = "";
        try
        {
            Data = Util.HexString2Ascii(Data);
            d1.strPrefix = "data";
            d1.GeneralLog(Data.ToString());
            string[] strdata = Data.Split('\n');
            Data = "";
            SampleID = strdata[2];
            objMac = new Mac_Observation();
            for (int i = 3; i <= strdata.Length - 1; i++)
            {
                d1.strPrefix = "insertloop";
                d1.GeneralLog(i + "=> " + strdata[i].ToString());
                if (strdata[i].Contains("=") == true)
                {
                    // The name is the first five characters without '='; the reading is the rest
                    // with unit words and LOW removed: "GLU= 105 mg/dL" gives GLU and 105.
                    string Param = strdata[i].Substring(0, 5).Replace("=", "").Trim();
                    objMac.Machine = Machine;
                    objMac.LabNo = SampleID;
                    objMac.Param = Machine + "_" + Param;

                    string Reading = strdata[i].Substring(5, strdata[i].Length - 5).Replace("mgdL", "").Replace("mmolL", "").Replace("LOW", "").Replace("mmol/L", "").Replace("mg/dL", "").Replace("mEq/L", "").Trim();
                    objMac.Reading = Reading;
                    // Lines whose reading is empty after stripping are skipped.
                    if (Reading != "")
                    {
                        objMac.AddRecord();
                    }
                }
            }
            if (objMac.dtRecord.Rows.Count > 0)
            {

                // Results are not saved here: a copy of the table is shown in win_Map_Barcode,
                // created on the UI thread through Invoke on txtAsciiData.
                GlobalData.txtAsciiData.Invoke(new EventHandler(delegate
                {
                    win_Map_Barcode _barcode = new win_Map_Barcode();
                    _barcode.dtRecord = objMac.dtRecord.Copy();
                    _barcode.Show();
                }));
            }
        }
        catch (Exception ex)
        {
            // On an exception, the rows parsed so far are inserted directly instead.
            if (objMac.dtRecord.Rows.Count > 0)
                objMac.Insert();
            DataLog d = new DataLog();
            d.GeneralLog(ex.Message);
        }
    }
    private void SendACK()
    {
        byte[] arr = Util.HexStringToByteArray("06");
        port.Write(arr, 0, arr.Length);
    }
}
