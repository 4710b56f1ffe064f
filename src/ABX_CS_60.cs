/*
 * Receives ENQ-framed result messages from a serial analyser and saves their R records as
 * observations. load attaches port_DataReceived to the shared port. The handler ACKs each chunk
 * and keeps hex text in msg while it starts with 05. Once the text ends with 04, it passes the
 * message to Insert. Insert converts the message to ASCII, takes the lab number from one record
 * and stores one row for each R record through Mac_Observation.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;

public class ABX_CS_60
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
        int n = port.BytesToRead;
        byte[] buf = new byte[n];
        port.Read(buf, 0, n);
        string data = Util.ByteArrayToHexString(buf).Trim();
        GlobalData.DisplayData(data);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(data));
        SendACK();

        msg = msg.Trim() + " " + data.Trim();
        msg = msg.Trim();
        // A buffer starting with ENQ gets a second ACK in the same call, on top of the one sent
        // above.
        if (msg.StartsWith("05"))
        {
            SendACK();
        }
        if (!msg.StartsWith("05"))
        {
            msg = "";
        }
        // When the message ends with EOT it is parsed, acknowledged once more and the buffer is
        // emptied.
        if (msg.StartsWith("05") && msg.EndsWith("04"))
        {
            Insert(msg);
            SendACK();
            msg = "";
        }
    }

    public void Insert(string Data)
    {
        try
        {
            msg = "";
            // Removing every occurrence of the text 05 and 04 drops the ENQ and EOT tokens before
            // conversion.
            Data = Data.Replace("05","").Replace("04","").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] findMSG = Data.Split('\n');
            findMSG = Data.Split('\r');
            string LabNo = "";
            string Param = "";
            string Reading = "";
            // The lab number comes from field 2 of the fifth CR-separated record. A shorter
            // message throws and is dropped; the error is shown.
            LabNo = findMSG[4].Split('|')[2].Trim();             
            Mac_Observation obj = new Mac_Observation();
            for (int n = 2; n < findMSG.Length; n++)
            {
                if (findMSG[n].Contains("R|"))
                {
                    if (findMSG[n].Contains("WBC"))
                    {
                        // The parameter is the fourth '^' component of field 2, e.g. "^^^WBC"
                        // gives "WBC". The reading is field 3 as sent.
                        Param = findMSG[n].Split('|')[2].Split('^')[3];
                        Reading = findMSG[n].Split('|')[3];
                    }
                    else
                    {
                        Param = findMSG[n].Split('|')[2].Split('^')[3];
                        Reading = findMSG[n].Split('|')[3];

                    }
                    obj.LabNo = LabNo;
                    obj.Machine = Machine;
                    obj.Param = Machine + "_" + Param;
                    obj.Suffix = "";
                    obj.Reading = Reading;
                    // A row is added only when the lab number is not empty and the reading is not
                    // "----". All rows are saved in one Insert call after the loop.
                    if (LabNo != "")
                    {
                        if(obj.Reading !="----")
                        obj.AddRecord();
                    }
                }
            }
            if (obj.dtRecord.Rows.Count > 0) obj.Insert();
        }
        catch (Exception ex)
        {
            // Errors are shown on the reading display instead of being logged.
            GlobalData.DisplayDataReading("Result not saved: " + ex.Message);
        }
    }

    private void SendACK()
    {
        byte[] buffer = Util.HexStringToByteArray("06");
        port.Write(buffer, 0, buffer.Length);
    }

}
