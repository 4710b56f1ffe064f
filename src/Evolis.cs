/*
 * Receives results over the shared serial port and acknowledges each read. Hex text from ENQ to
 * EOT is collected in msg. Insert then strips each frame's header and trailer, splits the text
 * into records and stores each R record under the lab number from the latest P record.
 */
using DataServer;
using System;
using System.IO.Ports;
using System.Text.RegularExpressions;

public class Evolis
{
    private SerialPort port = new SerialPort();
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
        // Each read is acknowledged before its content is examined.
        SendACK();
        msg = msg.Trim() + " " + Hexdata.Trim();
        msg = msg.Trim();
        // Text that does not begin with ENQ is dropped, so collection starts only at an ENQ.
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
    string LabNo = "";
    string Param = "";
    string Reading = "";
    Mac_Observation objObs = new Mac_Observation();
    public void Insert(string Data)
    {
        try
        {
            msg = "";
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            // Frames end in CR LF; the loop below skips the element after the last CR LF.
            string[] register = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            string LabNo = "";
            string Reading = "";
            string Param = "";
            string temp ="";
            Mac_Observation objObs = new Mac_Observation();
            for (int i = 0; i < register.Length-1; i++)
            {
            // Each frame loses its first two and last three characters, dropping the frame header
            // and trailer before the frame texts are joined.
            temp+=	register[i].Substring(2,register[i].Length-5);
            }
            string[] tm = System.Text.RegularExpressions.Regex.Split(temp, "\r");

            // Records are split at CR; the last element, the text after the final CR, is left out.
            for (int i = 0; i < tm.Length-1; i++)
            {
                if (tm[i].StartsWith("P|"))
                {
                    // The lab number is field 3 of the P record and applies to the R records that
                    // follow it.
                    LabNo = tm[i].Split('|')[3].Trim();
                }
                else if (tm[i].StartsWith("R|"))
                {
                    // The parameter is the fourth ^ part of field 2, and the reading is field 3 as
                    // it stands.
                    Param = tm[i].Split('|')[2].Split('^')[3];
                    Reading = tm[i].Split('|')[3];
                    objObs.LabNo = LabNo;
                    objObs.Machine = Machine;
                    objObs.Param = Machine + "_" + Param;
                    objObs.Suffix = "";
                    objObs.Reading = Reading;
                   
                    objObs.AddRecord();
                }
            }

            if(objObs.dtRecord.Rows.Count>0)  objObs.Insert();
            
        }
        catch(Exception Ex)
        {
            // Errors are logged under the error prefix and not rethrown.
            DataLog dl = new DataLog();
            dl.strPrefix = "error";
            dl.GeneralLog(Ex.ToString());
        }
    }

    private void SendACK()
    {
        Byte[] Resp = Util.HexStringToByteArray("06");
        port.Write(Resp, 0, Resp.Length);
    }
}
