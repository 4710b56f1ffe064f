/*
 * Reads fixed-layout Na, K and Cl results from the shared serial port. Each read is acknowledged,
 * and hex text from STX (02) to ETX (03) is collected in msg. Insert converts that text and cuts
 * the lab number and three readings out of fixed character positions in the first line.
 */
using DataServer;
using System;
using System.IO.Ports;
using System.Text.RegularExpressions;

public class ExDx_Urin
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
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
        int dataLength = port.BytesToRead;
        byte[] data = new byte[dataLength];
        port.Read(data, 0, dataLength);
        string Hexdata = Util.ByteArrayToHexString(data).Trim();
        GlobalData.DisplayData(Hexdata);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(Hexdata));
        SendACK();
        msg = msg.Trim() + " " + Hexdata.Trim();
        msg = msg.Trim();
        // Text that does not begin with STX is dropped, so collection only starts at an STX.
        if (!msg.StartsWith("02"))
            msg = "";
        if (msg.StartsWith("02") && msg.EndsWith("03"))
        {
            Insert(msg);
        }
    }
    Mac_Observation objMac = new Mac_Observation();
    public void Insert(string Data)
    {
        msg = "";
        Data = Util.HexString2Ascii(Data);
        string[] register = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
        // The last position read is index 67 (43 + 20 + 4), so first lines shorter than 68
        // characters are logged and skipped.
        if (register[0].Length < 68)
        {
            new DataLog().GeneralLog("Message shorter than the fixed layout: " + register[0]);
            return;
        }
        // The lab number is 8 characters from index 23. Readings start at index 43, which puts Na
        // at 45–49, K at 55–58 and Cl at 63–67 of the line.
        string LabNo = register[0].Substring(23, 8).Trim();
        string Readings = register[0].Substring(43);
        objMac.Machine = Machine;
        objMac.LabNo = LabNo;
        objMac.Param = Machine + "_Na";
        objMac.Reading = Readings.Substring(2, 5);
        objMac.AddRecord();
        objMac.Machine = Machine;
        objMac.LabNo = LabNo;
        objMac.Param = Machine + "_K";
        objMac.Reading = Readings.Substring(12, 4);
        objMac.AddRecord();
        objMac.Machine = Machine;
        objMac.LabNo = LabNo;
        objMac.Param = Machine + "_Cl";
        objMac.Reading = Readings.Substring(20, 5);
        objMac.AddRecord();
        try
        {
            if(objMac.dtRecord.Rows.Count >0)
            {
                objMac.Insert();
            }
        }
        catch(Exception Ex)
        {
            if(objMac.dtRecord.Rows.Count >0) objMac.Insert();
            DataLog log = new DataLog();
            log.GeneralLog(Ex.Message);
        }
    }
    private void SendACK()
    {
        Byte[] Resp = Util.HexStringToByteArray("06");
        port.Write(Resp, 0, Resp.Length);
    }
}
