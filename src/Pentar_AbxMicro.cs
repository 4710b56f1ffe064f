/*
 * Receives analyser results over the shared serial port and stores them as observations. load
 * reads the machine name, takes the port from GlobalData and subscribes port_DataReceived. Each
 * chunk that arrives is shown, acknowledged and appended to msg as hex text. Once a frame that
 * opens with 05 (ENQ) and closes with 04 (EOT) is complete, Insert decodes its R| result lines and
 * saves them through Mac_Observation.
 */
using System;
using System.Windows.Forms;
using System.Linq;
public class Pentar_AbxMicro
{

    /// <summary>
    /// load replaces this with GlobalData.comPort, so load must run before data arrives or SendACK
    /// writes.
    /// </summary>
    private System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();


    public void load()
    {
        Machine = Util.getApp("Machine");

        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);

    }
    /// <summary>
    /// Collects space-separated hex byte pairs across DataReceived events until a whole frame has
    /// arrived.
    /// </summary>
    private string msg = "";
    string Machine = "";
    string LabNo = "";
    string Param = "";
    string Reading = "";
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
        // An ACK (hex 06) is sent for every chunk read, before the code checks whether the frame
        // is complete.
        SendACK();

        msg = msg.Trim() + " " + str.Trim();
        msg = msg.Trim();
        // Text that does not begin with the ENQ pair is dropped, so bytes that come before a frame
        // starts are discarded.
        if (!msg.StartsWith("05"))
        {
            msg = "";
        }
        if (msg.StartsWith("05") && msg.EndsWith("04"))
        {
            this.Insert(msg);
            msg = "";

        }



    }
    public void Insert(string Data)
    {
        try
        {
            msg = "";
            // The control pairs are removed from the hex text before it is decoded to ASCII.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] Detstr = Data.Split('\n');

            // Records come from the carriage-return split; the newline split above is overwritten.
            Detstr = Data.Split('\r');
            Mac_Observation objOb = new Mac_Observation();
            string Prefix = "";
            string sReading = "";
            string sParam = "";

            // The lab number is the third '|' field of the fifth record. A frame with fewer
            // records throws, and the catch below shows the error.
            Prefix = Detstr[4].Split('|')[2].Trim();

            for (int i = 2; i < Detstr.Length; i++)
            {
                if (Detstr[i].Contains("R|"))
                {
                    if (Detstr[i].Contains("WBC"))
                    {
                        // For example, a field "^^^WBC" splits on '^' into four parts, and index 3
                        // gives WBC. It is stored as Param Machine_WBC, with field 3 as the
                        // reading.
                        sParam = Detstr[i].Split('|')[2].Split('^')[3];
                        sReading = Detstr[i].Split('|')[3];                    
                    }
                    else
                    {
                        sParam = Detstr[i].Split('|')[2].Split('^')[3];
                        sReading = Detstr[i].Split('|')[3];
                    }
                    objOb.LabNo = Prefix;
                    objOb.Machine = Machine;
                    objOb.Param = Machine + "_" + sParam;
                    objOb.Suffix = "";
                    objOb.Reading = sReading;

                    // A row is added only when a lab number was found and the reading is not
                    // "----". objOb is reused, so each AddRecord takes its current values.
                    if (Prefix != "")
                    {
                        if (objOb.Reading != "----")
                            objOb.AddRecord();
                    }
                }
            }

            // Nothing is written when no row qualified.
            if (objOb.dtRecord.Rows.Count > 0)
                objOb.Insert();
        }
        catch (Exception ex)
        {
            GlobalData.DisplayDataReading("Result not saved: " + ex.Message);
        }

    }
    private void SendACK()
    {
        byte[] dataString_ = Util.HexStringToByteArray("06");
        port.Write(dataString_, 0, dataString_.Length);
    }

}
