/*
 * Receives analyzer results over the shared serial port and acknowledges every read as it arrives.
 * Hex text is collected in msg from ENQ (05) to EOT (04). Insert then turns the whole transmission
 * into text, splits it into records and stores each R record through Mac_Observation under a lab
 * number read from one fixed record.
 */
using DataServer;
using System;
using System.IO.Ports;
using System.Linq;

public class ES60
{
    private SerialPort port = new SerialPort();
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
        // Every read is acknowledged before its content is checked, whether or not it completes
        // anything.
        SendACK();
        msg = msg.Trim() + " " + Hexdata.Trim();
        msg = msg.Trim();
        // Text that does not begin with ENQ is dropped, so collection only starts at an ENQ.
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
            // Removes the ENQ and EOT hex pairs before converting to text; the records are then
            // split at CR.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] register = Data.Split('\n');
            register = Data.Split('\r');
            string LabNo = "";
            string Param = "";
            string Reading = "";

            Mac_Observation objObs = new Mac_Observation();
            // The lab number is field 2 of the fifth record (index 4); with fewer records the
            // exception is logged and nothing is stored.
            LabNo = register[4].Split('|')[2].Trim();
            // Records from index 2 on that contain R| are results: the parameter is the fourth ^
            // part of field 2 and the reading is field 3.
            for (int i = 2; i < register.Length; i++)
            {
                if (register[i].Contains("R|"))
                {

                    if (register[i].Contains("WBC"))
                    {
                        Param = register[i].Split('|')[2].Split('^')[3];

                        Reading = register[i].Split('|')[3];
                    }
                    else
                    {
                        Param = register[i].Split('|')[2].Split('^')[3];

                        Reading = register[i].Split('|')[3];
                    }

                    objObs.LabNo = LabNo;

                    objObs.Machine = Machine;
                    objObs.Param = Machine + "_" + Param;
                    objObs.Suffix = "";
                    objObs.Reading = Reading;
                    // A row is added only when there is a lab number and the reading is not ----.
                    if(LabNo != "") {
                        if (objObs.Reading != "----")
                            objObs.AddRecord();
                    }

                }
            }
            if(objObs.dtRecord.Rows.Count >0)
            objObs.Insert();
        }
        catch(Exception Ex)
        {
            new DataLog().GeneralLog(Ex.ToString());
        }
    }

    private void SendACK()
    {
        Byte[] Resp = Util.HexStringToByteArray("06");
        port.Write(Resp, 0, Resp.Length);
    }
}
