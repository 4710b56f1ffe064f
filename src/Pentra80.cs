/*
 * Receives analyser results over the shared serial port, acknowledges them and stores them as
 * observations. load sets the machine name and subscribes port_DataReceived to GlobalData's port.
 * Hex chunks collect in msg until a frame runs from 05 (ENQ) to 04 (EOT). Insert then reads the
 * lab number from O| order lines and readings from R| result lines, and saves them through
 * Mac_Observation.
 */
using System;
using System.Windows.Forms;
using System.Linq;

public class Pentra80
{

    private System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();


    public void load()
    {
        Machine = Util.getApp("Machine");

        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);


    }
    private string msg = "";
    string Machine = "";
    string LabNo = "";
    string Param = "";
    string Reading = "";
    /// <summary>
    /// Writes barcode and exception entries to the log; strPrefix is set before each GeneralLog
    /// call.
    /// </summary>
    DataLog dd = new DataLog();
    Mac_Observation objObs = new Mac_Observation();

    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {

        if (!port.IsOpen)
            return;


        int bytes = port.BytesToRead;
        byte[] buffer = new byte[bytes];
        port.Read(buffer, 0, bytes);
        string str = Util.ByteArrayToHexString(buffer).Trim();
        GlobalData.DisplayData(str);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(str));
        SendACK();

        // The chunk is appended as hex text; any accumulation that does not start with 05 is
        // cleared.
        msg = msg.Trim() + " " + str.Trim();
        msg = msg.Trim();
        if (!msg.StartsWith("05"))
        {
            msg = "";
        }
        if (msg.StartsWith("05") && msg.EndsWith("04"))
        {
            this.Insert(msg);
            // A second ACK follows a processed frame, in addition to the ACK sent for each chunk.
            this.SendACK();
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
            // Records are split on newline.
            string[] Detstr = Data.Split('\n');
            string Prefix = "";
            string sReading = "";
            string sParam = "";
            Mac_Observation objOb = new Mac_Observation();

            // The loop skips the first two records and the last two.
            for (int i = 2; i < Detstr.Length - 2; i++)
            {
                // An order record sets the lab number: the third '|' field up to its first '^', so
                // "12345^" gives 12345. Later R| records use the most recent value, and results
                // that come before any order line have an empty prefix and are skipped.
                if (Detstr[i].Contains("O|")  && Detstr[i].Contains("^^^"))
                {
                    Prefix = Detstr[i].Split('|')[2].Split('^')[0].Trim();
                }
                if (Detstr[i].Contains("R|") && Detstr[i].Contains("^^^"))
                {
                    // A field "^^^HGB" gives HGB at '^' index 3, stored as Param Machine_HGB; '|'
                    // field 3 is the reading.
                    sParam = Detstr[i].Split('|')[2].Split('^')[3];
                    sReading = Detstr[i].Split('|')[3];
                    objOb.LabNo = Prefix;
                    objOb.Machine = Machine;
                    objOb.Param = Machine + "_" + sParam;
                    objOb.Suffix = "";
                    objOb.Reading = sReading;
                    if (Prefix != "")
                    {
                        if (objOb.Reading != "----")
                            objOb.AddRecord();
                    }
                }
            }

            if (objOb.dtRecord.Rows.Count > 0)
            {
                dd.strPrefix = "BarcodeDetails";
                // The lab number and a timestamp are logged under BarcodeDetails before the rows
                // are saved.
                dd.GeneralLog(DateTime.Now.ToString("dd:MM:yyyy:HH:mm:ss") + " =>  " + Prefix);
                objOb.Insert();
            }
        }
        catch (Exception ex)
        {
            // Exceptions go only to the log under their own prefix and are not shown on screen.
            dd.strPrefix = "EXceptioninsert";
            dd.GeneralLog(ex.ToString());

        }

    }
    private void SendACK()
    {
        byte[] dataString_ = Util.HexStringToByteArray("06");
        port.Write(dataString_, 0, dataString_.Length);
    }

}
