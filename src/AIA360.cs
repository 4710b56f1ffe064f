/*
 * Receives results from an analyzer over the shared serial port and stores them as observations.
 * load must run first: it opens the port through GlobalData and subscribes port_DataReceived. That
 * handler appends each chunk as hex text to msg until a frame starting with byte 05 and ending
 * with byte 04 is complete, and answers byte 06 to each chunk while such a frame is being built.
 * The finished frame goes to Insert, which parses pipe-delimited O and R lines and saves one
 * record per result line.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Data;
using System.Windows.Forms;

public class AIA360
{
    #region Connection

    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    /// <summary>
    /// Space-separated hex tokens of the frame being assembled; emptied by a chunk that does not
    /// continue a 05 frame and at the start of Insert.
    /// </summary>
    string msg = "";
    String Machine = "";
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
            if (!port.IsOpen)
                return;
            int bytes = port.BytesToRead;
            byte[] comBuffer = new byte[bytes];
            port.Read(comBuffer, 0, bytes);
            string hex = Util.ByteArrayToHexString(comBuffer).Trim();
            GlobalData.DisplayData(hex);

            GlobalData.DisplayDataReading(Util.HexString2Ascii(hex));
            msg = msg.Trim() + " " + hex.Trim();
            msg = msg.Trim();

            // Bytes arriving between frames are discarded here. Example: chunks '05 4F' then '7C
            // 04' build '05 4F 7C 04', which starts with 05 and ends with 04 and goes to Insert.
            if (!msg.StartsWith("05"))
            {
                msg = "";
            }
            if (msg.StartsWith("05") && msg.EndsWith("04"))
            {
                SendACK();
                Insert(msg);
            }
            else if (msg.StartsWith("05"))
            {
                SendACK();
            }
        }
        catch (Exception ex)
        {
            DataLog objLog = new DataLog();
            objLog.strPrefix = "Exception";
            objLog.GeneralLog(ex.Message);
        }
    }
#endregion

    public void Insert(string Data)
    {
        msg = "";
        try
        {
            // Each whole 05 and 04 token is stripped from the hex text before conversion to ASCII.
            Data = Data.Replace("05", "").Replace("04","");
            Data = Util.HexString2Ascii(Data.Trim());
            string[] Datasplit = Data.Split('\n');


            string _LabNo = "";
            string TestCode = "";
            string Reading = "";

            Mac_Observation objMac = new Mac_Observation();


            // The segment after the last newline is skipped. An O line sets the lab number for the
            // R lines after it; an R line before any O line is saved with an empty lab number.
            for (int i = 0; i < Datasplit.Length - 1; i++)
            {

                if (Datasplit[i].Contains("O|"))
                {
                    _LabNo = Datasplit[i].Split('|')[2].Trim();

                }
                else if (Datasplit[i].Contains("R|"))
                {
                    // Example: 'R|1|^^^AFP|12.3' gives TestCode 'AFP', Reading '12.3' and Param
                    // Machine + '_AFP'.
                    TestCode = Datasplit[i].Split('|')[2].ToString().Trim().Replace("^","").Trim();
                    Reading = Datasplit[i].Split('|')[3].Trim();
                    objMac.LabNo = _LabNo;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + TestCode;
                    objMac.Suffix = "";
                    objMac.Reading = Reading;
                    objMac.AddRecord();

                }

            }

            // AddRecord only appends rows to dtRecord; they are saved in one call here, and an
            // exception anywhere earlier loses the whole frame.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }

        }
        catch (Exception ex)
        {
            DataLog objLog = new DataLog();
            objLog.strPrefix = "Exception";
            objLog.GeneralLog(ex.Message);
        }

    }

    private void SendACK()
    {
        byte[] buffer = Util.HexStringToByteArray("06");
        port.Write(buffer, 0, buffer.Length);
    }

}
