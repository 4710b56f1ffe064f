/*
 * Receives text reports on the shared serial port, acknowledges each chunk and stores one reading
 * per report. Chunks collect as hex text in msg until it starts with 54, ends with 0A and holds
 * more than three lines. The report is then logged and passed to Insert.
 */
using System;
using Newtonsoft.Json;
using System.IO.Ports;

public class MISPA
{
    #region DeviceConnection
    private SerialPort port = new SerialPort();

    private string msg = "";
    private string Machine = "";

    private string LabNo = "";
    private string Param = "";
    private string Reading = "";

    Mac_Observation objObservation = new Mac_Observation();
    public void load()
    {


        Machine = Util.getApp("Machine");


        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int numBytesRead = port.BytesToRead;
            Byte[] recievedData = new Byte[numBytesRead];

            port.Read(recievedData, 0, numBytesRead);
            string tex = Util.ByteArrayToHexString(recievedData).Trim();
            GlobalData.DisplayData(tex);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(tex));
            SendACK();
            msg = msg.Trim() + " " + tex.Trim();
            msg = msg.Trim();
            // Text not opening with 54 is discarded, so only a report start begins a buffer.
            if (!msg.StartsWith("54"))
            {
                msg = "";
            }
            if (msg.StartsWith("54") && msg.EndsWith("0A") && Util.HexString2Ascii(msg).Split('\n').Length > 3)
            {
                new DataLog { strPrefix = "31_0D" }.GeneralLog(msg);
                new DataLog { strPrefix = "Length" }.GeneralLog(msg.Length.ToString());
                Insert(msg);
                msg = "";
            }
        }
    }
    public void Insert(string Data)
    {
        msg = "";

        msg = "";
        try
        {
            string str = Util.HexString2Ascii(Data.ToString());


            string[] arrdata = str.Split('\n');

            LabNo = arrdata[2].Substring(0, 9).Replace("s", "").Trim();
            Param = arrdata[0].Substring(7, arrdata[0].Length - 7).Trim();
            Reading = arrdata[2].Substring(9, arrdata[2].Length - 9).Replace("IU/mL", "").Replace("%", "").Replace("H", "").Trim().Replace("mg/L", "").Trim();

            objObservation.LabNo = LabNo;
            objObservation.Machine = Machine;
            objObservation.Param = Machine + "_" + Param;
            objObservation.Suffix = "";
            objObservation.Reading = Reading;
            // objObservation is one field reused for every report; AddRecord followed by Insert
            // writes each report as it arrives.
            objObservation.AddRecord();

            objObservation.Insert();


        }
        catch (Exception ex)
        {
            DataLog dl = new DataLog();
            dl.GeneralLog(ex.Message);
        }

    }

    private void SendACK()
    {
        Byte[] value = Util.HexStringToByteArray("06");

        port.Write(value, 0, value.Length);
    }

    #endregion
}
