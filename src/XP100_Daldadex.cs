/*
 * Takes instrument output from the shared serial port, answers every chunk with the byte 06, and
 * collects the chunks as hex text until the buffer begins with 05 and ends with 04. Insert turns
 * that buffer into ASCII lines of '|'-separated fields, reads one lab number and the parameter and
 * value of each R| line, and stores them through one Mac_Observation. load must run first, because
 * it sets Machine and attaches the handler.
 */
using DataServer.MODEL;
using System.IO.Ports;

public class XP100_Daldadex
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    string LabNo = "";
    string Param = "";
    string Reading = "";

    Mac_Observation objObs = new Mac_Observation();

    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        // Each call of load adds another handler, so calling it twice would process and
        // acknowledge every chunk twice.
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;
        int bytes = port.BytesToRead;
        byte[] comBuffer = new byte[bytes];
        port.Read(comBuffer, 0, bytes);
        string d = Util.ByteArrayToHexString(comBuffer).Trim();
        GlobalData.DisplayData(d);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(d));
        SendACK();
        msg = msg.Trim() + " " + d.Trim();
        msg = msg.Trim();
        // Chunks are joined with single spaces, and a buffer that does not start with 05 is
        // discarded whole, so a message is caught only if its first chunk begins with 05.
        if (!msg.StartsWith("05"))
        {
            msg = "";
        }
        if (msg.StartsWith("05") && msg.EndsWith("04"))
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
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] Line = Data.Split('\n');
            Line = Data.Split('\r');
            string LabNo = "";
            string Param = "";
            string d = "";

            Mac_Observation objMac = new Mac_Observation();
            // The lab number comes from the fifth line only: field 3, component index 2, eight
            // characters from offset 7, so a component ABCDEFG12345678 gives 12345678.
            LabNo = Line[4].Split('|')[3].Split('^')[2].Substring(7, 8).Trim();
            for (int i = 6; i < Line.Length; i++)
            {
                if (Line[i].Contains("R|"))
                {
                    if (Line[i].Contains("WBC"))
                    {
                        Param = Line[i].Split('|')[2].Split('^')[4].Trim();
                        d = Line[i].Split('|')[3].Trim();
                    }
                    else
                    {
                        Param = Line[i].Split('|')[2].Split('^')[4].Trim();
                        d = Line[i].Split('|')[3].Trim();
                    }
                    objMac.LabNo = LabNo;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + Param;
                    objMac.Suffix = "";
                    objMac.Reading = d;
                    // A row is added only with a lab number and a value other than ----, and it is
                    // named Machine_Param, for example M1_WBC.
                    if (LabNo != "")
                    {
                        if (objMac.Reading != "----")
                            objMac.AddRecord();
                    }
                }
            }
            if (objMac.dtRecord.Rows.Count > 0)
                objMac.Insert();
        }
        catch (System.Exception ex)
        {
            GlobalData.DisplayData("Insert error: " + ex.ToString());


        }
    }
    void SendACK()
    {
        byte[] ACK = Util.HexStringToByteArray("06");
        port.Write(ACK, 0, ACK.Length);
    }

}
