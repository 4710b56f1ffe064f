/*
 * Collects serial chunks as hex text, acknowledging each with 06, until the buffer starts with 05
 * and ends with 04, and then parses it line by line. O| lines that contain ^^ set the lab number,
 * and R| lines that contain ^^^^ give a parameter and a value. Rows are stored through one
 * Mac_Observation and the lab number is written to a log, while errors are logged under a separate
 * prefix.
 */
using DataServer.MODEL;
using System.IO.Ports;

public class XP100_Real
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    string LabNo = "";
    string Param = "";
    string Reading = "";
    DataLog dd = new DataLog();
    Mac_Observation objObs = new Mac_Observation();

    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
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
        if (!msg.StartsWith("05"))
        {
            msg = "";
        }
        if (msg.StartsWith("05") && msg.EndsWith("04"))
        {
            Insert(msg);
            // A complete message is acknowledged twice, once for its last chunk above and again
            // after Insert.
            SendACK();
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
            string LabNo = "";
            string Param = "";
            string d = "";

            Mac_Observation objMac = new Mac_Observation();
            // Lines are split on '\n' only, and the loop skips the first two lines and the last
            // two lines.
            for (int i = 2; i < Line.Length - 2; i++)
            {
                if (Line[i].Contains("O|") && Line[i].Contains("^^"))
                {
                    // The lab number here is the whole trimmed component at index 2, with no fixed
                    // offset cut from it.
                    LabNo = Line[i].Split('|')[3].Split('^')[2].Trim();
                }
                if (Line[i].Contains("R|") && Line[i].Contains("^^^^"))
                {
                    Param = Line[i].Split('|')[2].Split('^')[4].Trim();
                    d = Line[i].Split('|')[3].Trim();
                    objMac.LabNo = LabNo;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + Param;
                    objMac.Suffix = "";
                    objMac.Reading = d;
                    if (LabNo != "")
                    {
                        if (objMac.Reading != "----")
                            objMac.AddRecord();
                    }
                }

            }
            if (objMac.dtRecord.Rows.Count > 0)
            {
                // dd is shared, so its prefix is set just before each GeneralLog call. The entry
                // is the current time as day:month:year:hour:minute:second followed by the last
                // lab number read.
                dd.strPrefix = "BarcodeDetails";
                dd.GeneralLog(System.DateTime.Now.ToString("dd:MM:yyyy:HH:mm:ss") + " =>  " + LabNo);
                objMac.Insert();
                
            }
        }
        catch (System.Exception ex)
        {

            dd.strPrefix = "EXceptioninsert";
            dd.GeneralLog( ex.ToString());
        }
    }
    void SendACK()
    {
        byte[] ACK = Util.HexStringToByteArray("06");
        port.Write(ACK, 0, ACK.Length);
    }

}
