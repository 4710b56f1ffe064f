/*
 * Receives result sessions from an analyzer over the shared serial port, acknowledging ENQ and
 * each frame, and stores every result reading once a session ends with EOT. Only ACKs are sent.
 */
using System;
using System.Linq;
using System.IO.Ports;

public class VitrosECI
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";

    public void load()
    {
       
        Machine = Util.getApp("Machine");
        // DTR is set on GlobalData before the port is opened through it.
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        
        port = GlobalData.comPort; 
         
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {       
        try
        {
            if (!port.IsOpen) return;
            int noOfBytes = port.BytesToRead;
            byte[] data = new byte[noOfBytes];
            port.Read(data, 0, noOfBytes);
            String strReadData = Util.ByteArrayToHexString(data).Trim();
            // The raw hex and its ASCII form are both shown.
            GlobalData.DisplayData(strReadData);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(strReadData));
            msg = msg.Trim() + " " + strReadData.Trim();
            msg = msg.Trim();
            // Bytes not preceded by ENQ are discarded.
            if (!msg.StartsWith("05"))
                msg = "";
            // The ENQ and each frame, once its closing LF has arrived, are acknowledged, so the
            // analyzer sends the next one.
            if (msg == "05" || msg.EndsWith("0A"))
                SendACK();
            // Once the session reaches EOT, the whole hex text in msg is parsed.
            if (msg.StartsWith("05") && msg.EndsWith("04"))
            {
                Insert(msg);
            }

        }
        catch (Exception e1)
        {
            DataLog log = new DataLog(); log.strPrefix = "Exception"; log.GeneralLog(e1.Message);
        }
    }

   
    /// <summary>
    /// Shared across sessions; each reading is added and written at once.
    /// </summary>
    Mac_Observation objMac = new Mac_Observation();
    /// <summary>
    /// Removes the CR LF, 7C 7C and ENQ pairs from the hex, converts it and splits it on CR,
    /// skipping the first and last pieces. Records are found with Contains because each still
    /// carries its frame prefix. The lab number is O field 2 up to ^, the assay is the second
    /// +-separated part of R field 2, and the reading is R field 3.
    /// </summary>
    public void Insert(string Data)
    {
        // msg is cleared so the next session starts fresh.
        msg = "";
        try
        {
            Data = Data.Replace("0D 0A", "").Replace("7C 7C", "").Replace("05","");
            Data = Util.HexString2Ascii(Data.Trim());
            string[] s = Data.Split('\r');
            string labno = "", value = "", Assayno = "";
            for (int i = 1; i < s.Length - 1; i++)
            {
                if (s[i].Contains("O|"))
                {
                    labno= s[i].Split('|')[2].Split('^')[0].Trim(); 
                }
                else if (s[i].Contains("R|"))
                {
                    Assayno = s[i].Split('|')[2].Split('+')[1].Trim();
                    value = s[i].Split('|')[3];                   
                }
                // An R line is saved once: its reading is cleared after it is stored.
                if (labno != "" && Assayno != "" && value != "")
                {
                    objMac.LabNo = labno;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + Assayno;
                    objMac.Suffix = "";
                    objMac.Reading = value;
                    objMac.AddRecord();
                    objMac.Insert();
                    value = "";

                }
            }

           
        }
        catch (Exception cvc)
        {
            // Only the exception message is logged.
            DataLog log = new DataLog(); log.strPrefix = "Exception"; log.GeneralLog(cvc.Message);
        }
    }

  
  
    private void SendACK()
    {

        byte[] senddata1 = Util.HexStringToByteArray("06");
        port.Write(senddata1, 0, senddata1.Length);
    }
}
