/*
 * Reads raw bytes from the shared serial port, acknowledges every chunk, and collects them as a
 * hex string until a message starting with 21 and ending with 0D 0A is complete. Insert then turns
 * that message into text, takes one lab number and a list of parameter/reading pairs from it, and
 * stores them through Mac_Observation. load must run first, since it opens the port and attaches
 * the handler.
 */
using System;
using System.Data;
using System.IO.Ports;

public class Vitros250_ni
{
    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    string msg = "";
    string Machine = "";

    Mac_Observation objMac = new Mac_Observation();
    
    public void load()
    {
        Machine = Util.getApp("Machine");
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
            int k = port.BytesToRead;
            byte[] d = new byte[k];
            port.Read(d, 0, k);

            string s = Util.ByteArrayToHexString(d).Trim();

            GlobalData.DisplayData(s);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(s));

            SendACK();

            msg = msg.Trim() + " " + s.Trim();
            msg = msg.Trim();

            // A buffer that does not begin with the 21 byte is dropped, so bytes before a message
            // start are thrown away chunk by chunk.
            if (!msg.StartsWith("21")) msg = "";

            if (msg.StartsWith("21") && msg.EndsWith("0D 0A"))
            {
                Insert(msg);
            }


        }
        catch (Exception ex)
        {
            DataLog objDataLog = new DataLog();
            objDataLog.strPrefix = "Exception";
            objDataLog.GeneralLog(ex.Message);
        }

    }

    public void Insert(string Data)
    {
        // The buffer is cleared first, so the next message starts fresh even if parsing below
        // throws.
        msg = "";

        try
        {
            Data = Data.Replace("21", "").Replace("0D 0A", "");
            Data = Util.HexString2Ascii(Data.Trim());
            // The text is cut on the 'f' character: the first piece holds the lab number at offset
            // 28, 13 characters long, and each later piece is one result.
            string[] all = Data.Split('f');
            string LabNo = "";
            string Reading = "";
            string Param = "";
            LabNo = all[0].Substring(28, 13).Trim();
            Mac_Observation objMac = new Mac_Observation();
            for (int i = 1; i < all.Length; i++)
            {
                Param = all[i].Substring(0, 6).Trim();
                // Characters 0-5 are the parameter and 6-10 the reading, so 1.236 is stored as
                // 1.24; a piece shorter than 11 characters throws, and the rest of the message is
                // lost.
                Reading = all[i].Substring(6, 5).Trim();

                objMac.LabNo = LabNo;
                objMac.Machine = Machine;
                objMac.Param = Machine + "_" + Param;
                objMac.Suffix = "";
                objMac.Reading = Math.Round(Util.GetDouble(Reading), 2).ToString();
                objMac.AddRecord();
            }
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();

            }

        }
        catch (Exception ex)
        {
            DataLog objDataLog = new DataLog();
            objDataLog.strPrefix = "Exception";
            objDataLog.GeneralLog(ex.Message);
        }

    }
  
    private void SendACK()
    {
        byte[] cmd = Util.HexStringToByteArray("06");
        port.Write(cmd, 0, cmd.Length);
    }
}
