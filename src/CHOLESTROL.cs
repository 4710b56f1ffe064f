/*
 * Reads results from a serial analyser. Every received chunk is acknowledged at once and appended
 * as hex text to msg. Once the buffer runs from STX (02) to ETX (03), Insert converts it to ASCII
 * lines and saves one observation for each semicolon-separated line that has a result. load must
 * be called first to take the shared port and attach the handler.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Text;

public class CHOLESTROL
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    Mac_Observation objMac = new Mac_Observation();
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
        
        int bytes = port.BytesToRead;
        byte[] buffer = new byte[bytes];
        port.Read(buffer, 0, bytes);
        string hexString = Util.ByteArrayToHexString(buffer).Trim();
        GlobalData.DisplayData(hexString);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(hexString));

        // An ACK is sent for every read, before the data is checked.
        SendACK();

        msg = msg.Trim() + " " + hexString.Trim();
        msg = msg.Trim();

        // Text that does not begin with STX is discarded, so a message is only collected when it
        // starts in an empty buffer.
        if (!msg.StartsWith("02")) msg = "";
        if (msg.StartsWith("02") && msg.EndsWith("03"))
        {
            Insert(msg);
        }
    }

    public void Insert(string Data)
    {
        // The fixed frame built below is a sample of the analyser, kept for reference; the received
        // data is what gets parsed.
        msg = "";
        StringBuilder sb_Data = new StringBuilder();
        sb_Data.Append("02 7B 52 3B 4E 3B 20 20");
        sb_Data.Append("20 20 20 20 20 20 20 20");
        sb_Data.Append("20 20 20 20 20 3B 20 20");
        sb_Data.Append("20 20 20 20 20 20 20 20");
        sb_Data.Append("20 20 20 20 20 3B 32 33");
        sb_Data.Append("34 34 35 36 36 38 3B 31");
        sb_Data.Append("3B 20 31 3B 47 4C 55 43");
        sb_Data.Append("4F 53 45 20 3B 30 2E 30");
        sb_Data.Append("30 35 36 3B 2D 32 30 2E");
        sb_Data.Append("37 33 3B 6D 67 2F 64 6C");
        sb_Data.Append("20 3B 20 4C 3B 7D 0D 0A");
        sb_Data.Append("03");

        try
        {
            // Removes the STX and ETX codes from the hex text before conversion.
            Data = Data.Replace("02", "").Replace("03", "").Trim();
            
            Data = Util.HexString2Ascii(Data);
            string[] Lines = Data.Split('\n');
            string LabNo = "";
            string Result = "";
            string Disc = "";
            Mac_Observation objObs = new Mac_Observation();
            // The piece after the last LF is ignored. Each line containing ';' is read with field
            // 4 as the lab number, field 7 as the test name and field 9 as the result; lines with
            // an empty result are skipped.
            for (int i = 0; i < Lines.Length - 1; i++)
            {
                if (Lines[i].Contains(";"))
                {
                    LabNo = Lines[i].Split(';')[4].Trim();
                    Disc = Lines[i].Split(';')[7].ToString().Trim();
                    Result = Lines[i].Split(';')[9].Trim();

                    if (Result != "") 
                    {
                        objObs.LabNo = LabNo;
                        objObs.Machine = Machine;
                        objObs.Param = Machine + "_" + Disc;
                        objObs.Suffix = "";
                        objObs.Reading = Result;
                        objObs.AddRecord();
                    }
                }
            }

            // All rows gathered by AddRecord are written in one Insert call.
            if (objObs.dtRecord.Rows.Count > 0) { objObs.Insert(); }
        }
        catch (Exception ex)
        {
            if (objMac.dtRecord.Rows.Count > 0) objMac.Insert();
            DataLog dl = new DataLog();
            dl.GeneralLog(ex.Message);
        }
    }

    private void SendACK()
    {
        byte[] myBuffer = Util.HexStringToByteArray("06");
        port.Write(myBuffer, 0, myBuffer.Length);

    }

}
