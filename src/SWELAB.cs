/*
 * Receives results one way over the serial port in HL7 messages framed by a 0B start byte and a 1C
 * 0D end marker. Each received chunk is acknowledged and added as hex text to msg. When msg runs
 * from start byte to end marker, Insert splits it into messages, reads OBR and OBX segments, and
 * writes one batch of results per message through Mac_Observation.
 */
using System;
using System.Text.RegularExpressions;

/// <summary>
/// Unidirectional 
/// </summary>
public class SWELAB
{
    System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();
    string msg = "";
    public void load()
    {
        Machine = Util.getApp("Machine");
        // Set ahead of OpenPort so the setting is in place when the shared port is opened.
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
    }
    string Machine = "";
    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        try
        {
            if (!port.IsOpen)
                return;
            Int32 bytes = port.BytesToRead;
            byte[] comBuffer = new byte[bytes];
            port.Read(comBuffer, 0, bytes);
            String fileData = Util.ByteArrayToHexString(comBuffer).Trim();
            GlobalData.DisplayData(fileData);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(fileData));
            // Every chunk gets an ACK as it arrives, before any framing check. A complete message
            // gets a second ACK after Insert.
            SendACK();
            msg = msg.Trim() + " " + fileData.Trim();
            msg = msg.Trim();
            // Data that does not begin with the 0B start byte is dropped.
            if (!msg.StartsWith("0B"))
            {
                msg = "";
            }
            DataLog dlFile = new DataLog();
            dlFile.strPrefix = "insertlog";
            // Start byte through end marker means a whole message; it is logged and parsed.
            if (msg.StartsWith("0B") && msg.EndsWith("1C 0D"))
            {
                dlFile.GeneralLog(msg + "\n");
                Insert(msg);
                SendACK();
            }
        }
        catch (Exception ex)
        {
            DataLog Log = new DataLog();
            Log.strPrefix = "Exception_port_DataReceived";
            Log.GeneralLog(ex.Message);
        }
    }
    /// <summary>
    /// Insert declares its own local objMac, so this field is not the one it fills.
    /// </summary>
    Mac_Observation objMac = new Mac_Observation();
    public void Insert(string Data)
    {
        msg = "";
        try
        {
            Mac_Observation objMac = new Mac_Observation();
            // Splitting on the end marker gives one hex block per message. Empty pieces, such as
            // the one after the last marker, are skipped.
            string[] blkMsg = Regex.Split(Data, "1C 0D");
            foreach (string Dt in blkMsg)
            {
                if (string.IsNullOrEmpty(Dt))
                {
                    continue;
                }
                Data = Util.HexString2Ascii(Dt.Trim());
                String[] HL7 = Data.Split('\r');
                String LabNo = "";
                String Reading = "";
                string AssayNo = "";
                // Segments are separated by CR; the text after the last CR is not read.
                for (int i = 0; i < HL7.Length - 1; i++)
                {
                    if (HL7[i].StartsWith("OBR"))
                    {
                        // LabNo is field 4 of OBR and applies to the OBX segments that follow it.
                        LabNo = HL7[i].Split('|')[4].Trim();
                    }
                    else if (HL7[i].StartsWith("OBX"))
                    {
                        // Example: "OBX|1|NM|A1||7.2|" gives AssayNo "A1" and Reading "7.2".
                        AssayNo = HL7[i].Split('|')[3].Trim();
                        Reading = HL7[i].Split('|')[5].Trim();
                        objMac.LabNo = LabNo;
                        objMac.Machine = Machine;
                        objMac.Param = Machine + "_" + AssayNo;
                        objMac.Suffix = "";
                        objMac.Reading = Reading;
                        objMac.AddRecord();
                    }
                }
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                    // Clearing dtRecord keeps rows of this message from being written again with
                    // the next block.
                    objMac.dtRecord.Clear();
                }
            }
        }
        catch (Exception ex)
        {
            DataLog Log = new DataLog();
            Log.strPrefix = "Insert_Exception";
            Log.GeneralLog(ex.ToString());
        }
    }
    private void SendACK()
    {
        byte[] data;
        data = Util.HexStringToByteArray("06");
        port.Write(data, 0, data.Length);
    }
}
