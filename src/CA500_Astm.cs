/*
 * Collects serial chunks into one hex-text transmission that begins with 05 and ends with 04, then
 * parses it as pipe-delimited records. load opens the shared port and hooks port_DataReceived,
 * which acknowledges every chunk. Insert converts the transmission to text, splits it at carriage
 * returns and stores results through a fresh Mac_Observation.
 */
using System;
using System.Linq;
using System.IO.Ports;

public class CA500_Astm 
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    string LabNo="",Param="",Reading="";
    Mac_Observation objObs = new Mac_Observation();
    
    public void load() 
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;

        port.DataReceived +=new SerialDataReceivedEventHandler(port_DataReceived);            
    }

    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;

        int count = port.BytesToRead;

        byte[] bbInput = new byte[count];


        port.Read(bbInput, 0, count);

        string Data = Util.ByteArrayToHexString(bbInput).Trim();
        GlobalData.DisplayData(Data);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(Data));

        SendACK();

        msg = msg.Trim() + " " + Data.Trim();
        msg = msg.Trim();

        // A chunk that does not continue a transmission starting with 05 empties the buffer, so
        // data arriving mid-transmission is discarded.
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

    public void Insert(String Data)
    {
        try{
            msg = "";
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            String[] sample = Data.Split('\r');

            String LabNo="",Param="",Reading="";
            
            Mac_Observation objMac = new Mac_Observation();
            for (int j = 0; j < sample.Length; j++)
            {
                Param = ""; Reading = "";
                if (sample[j].Contains("O|"))
                {
                    // The lab number is the third caret part of pipe field 3, e.g. O|1||^^S1 gives
                    // S1, and it carries over to the result lines that follow.
                    LabNo = sample[j].Split('|')[3].Split('^')[2].Trim();
                }

                // Only result lines containing ^100^6 yield a parameter and reading, e.g.
                // R|1|^^^P1^100^6|5.2 gives parameter P1 and reading 5.2. Other lines leave
                // Reading empty, so nothing is added for them.
                if (sample[j].Contains("R|")&&sample[j].Contains("^100^6"))
                {
                    Param = sample[j].Split('|')[2].Split('^')[3];
                    Reading = sample[j].Split('|')[3];
                }

                objMac.LabNo = LabNo;
                objMac.Machine = Machine;
                objMac.Param = Machine + "_" + Param;
                objMac.Suffix = "";
                objMac.Reading = Reading;

                if (LabNo != "")
                {
                    if(objMac.Reading != "")objMac.AddRecord(); Reading = "";
                }
                
            }


            if (objMac.dtRecord.Rows.Count > 0) objMac.Insert();
        }
        catch (Exception)
        {
        }
    }

    private void SendACK()
    {
        
        byte[] response = Util.HexStringToByteArray("06");

        port.Write(response, 0, response.Length);

    }

}
