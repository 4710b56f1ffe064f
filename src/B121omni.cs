/*
 * Receives ASTM-style records from an instrument over the shared serial port and stores the
 * results. load takes the port opened by GlobalData and hooks port_DataReceived. That handler
 * acknowledges each chunk, appends its hex text to msg, and calls Insert once msg runs from 05
 * (ENQ) to 04 (EOT). Insert strips the control codes and converts the text to ASCII. It then reads
 * the patient record for the lab number and each result record for assay and reading, and saves
 * them through the shared Mac_Observation.
 */
using System;
using System.Net.Sockets;
using System.IO.Ports;
using System.Data;

public class B121omni
{

#region Variable Declaration

    SerialPort port = new SerialPort( );
    DataTable dtRef = null;
    string msg = "";
    string Machine = "";

    /// <summary>
    /// Created once and reused by every Insert call, so rows added through AddRecord are held in
    /// the same dtRecord across transmissions.
    /// </summary>
    Mac_Observation obj = new Mac_Observation();

#endregion

#region Start Up Events

    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        // load must run before data arrives, because port_DataReceived and SendACK use this
        // reference.
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    #endregion


    #region Serial Events

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {

        if (!port.IsOpen) return;

        int bytes = port.BytesToRead;
        byte[] k = new byte[bytes];
        port.Read(k, 0, bytes);
        string readBuffer = Util.ByteArrayToHexString(k).Trim();
        GlobalData.DisplayData(readBuffer);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(readBuffer));

        SendACK();
        msg = msg.Trim() + " " + readBuffer.Trim();
        msg = msg.Trim();
        // Text gathered before an ENQ is thrown away, so stray bytes ahead of a transmission never
        // reach Insert.
        if (!msg.StartsWith("05")) msg = "";


        if (msg.StartsWith("05") && msg.EndsWith("04"))
        {
            Insert(msg);
        }
    }

    #endregion

    #region Record Insert

    public void Insert(string Data)
    {
        msg = "";
        try
        {
            Data = Data.Replace("05", "").Replace("02", "").Replace("03", "").Replace("04", "")
                            .Replace("0A", "").Trim();
            Data = Util.HexString2Ascii(Data);

            string[] LineData = Data.Split('\r');
            string LabNo = "";
            for (int i = 0; i < LineData.Length; i++)
            {
                string Assays = "";
                string Reading = "";
                // Substring(1) skips the frame number digit before each record type, so a line
                // such as 1P|... is treated as a patient record.
                if (LineData[i].Substring(1).StartsWith("P|"))
                {
                    // The fourth pipe field of the patient record becomes the lab number for every
                    // result record that follows it.
                    LabNo = LineData[i].Split('|')[3].Trim();
                }
                else if (LineData[i].Substring(1).StartsWith("R|"))
                {
                    // The assay code is the fourth caret component of the third field. For
                    // example, 1R|1|^^^GLU|5.2 gives GLU, with reading 5.2.
                    Assays = LineData[i].Split('|')[2].Split('^')[3].Trim();
                    Reading = LineData[i].Split('|')[3].Trim();
                    obj.LabNo = LabNo;
                    obj.Param = Machine + "_" + Assays;
                    obj.Machine = Machine;
                    obj.Reading = Reading;
                    if(obj.Reading != "-" && obj.Param != "")
                        obj.AddRecord();
                }
            }


            if (obj.dtRecord.Rows.Count > 0)
                obj.Insert();


        }
        catch (Exception ex)
        {
            // If parsing fails partway, the rows already added are still inserted. Both the parse
            // error and any insert error are logged.
            DataLog dl = new DataLog();
            try
            {
                if (obj.dtRecord.Rows.Count > 0)
                    obj.Insert();
            }
            catch (Exception ex2)
            {
                dl.GeneralLog(ex2.Message);
            }
           
            dl.GeneralLog(ex.Message);
            
        }
    }

    #endregion


    private void SendACK()
    {
        byte[] ACK = Util.HexStringToByteArray("06");
        port.Write(ACK, 0, ACK.Length);
    }

}
