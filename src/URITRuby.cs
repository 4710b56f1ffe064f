/*
 * Receives result messages from a serial-connected analyser in the same way as the other readers,
 * but treats a buffer that ends in "03" as complete. Insert cuts the hex text into frames at each
 * "03", decodes each frame into text lines and records the result lines that follow each "ID:"
 * line. The records go through the shared Mac_Observation, and the batch is saved once at the end.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Windows.Forms;
using System.Data.SqlClient;
 
public class URITRuby
{
    #region Variable Declaration
    private SerialPort port = new SerialPort();
    private string msg = "";
    private string Machine = "";
    private string LabNo = "";
    private string Param = "";
    private string Reading = "";
    private Mac_Observation objObservation = new Mac_Observation();
    #endregion

    #region Functions
    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
           
            port.Read(buffer, 0, bytes);
            string data = Util.ByteArrayToHexString(buffer).Trim();
            GlobalData.DisplayData(data);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(data));
            SendACK();
            msg = msg.Trim() + " " + data.Trim();
            msg = msg.Trim();
            if (!msg.StartsWith("02"))
                msg = "";
            if (msg.StartsWith("02") && msg.EndsWith("03"))
            {
                Insert(msg);
                msg = "";
            }
        }
    }

    public void Insert(string Data)
    {
        msg = "";
        try
        {
            string m = Util.HexString2Ascii(Data.ToString());
            // Splitting on "03" gives one piece per frame; any remaining "02", "03" and "0A" pairs
            // are stripped before decoding.
            string[] d = System.Text.RegularExpressions.Regex.Split(Data, "03");
            for (int j = 0; j < d.Length; j++)
            {
                int readingOn = 0;
                string strData = Util.HexString2Ascii(d[j].Replace("02", "").Replace("03", "").Replace("0A",""));
                string[] Dataarr = strData.Split(new char[1] { '\r' });
                // The last line of each frame is never read.
                for (int i = 0; i < Dataarr.Length - 1; i++)
                {
                    // readingOn starts at 0 for every frame, while objObservation.LabNo keeps its
                    // value from earlier frames and earlier calls.
                    if (readingOn == 1 && objObservation.LabNo!="")
                    {
                        // Lines of 16 characters or fewer are ignored. Otherwise characters 10 to
                        // 14 are the reading, and characters 0 to 4 without '*' are the parameter
                        // name.
                        if (Dataarr[i].Length > 16)
                        {
                            objObservation.Reading = Dataarr[i].Substring(10, 5).Trim();
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Dataarr[i].Substring(0, 5).Replace("*", "").Trim();
                            objObservation.AddRecord();
                        }
                    }
                    if (Dataarr[i].Contains("ID:"))
                    {
                        objObservation.LabNo = Dataarr[i].Replace("ID:", "").Trim();
                        readingOn = 1;
                        // Together with the loop's own increment, this skips three lines: an ID at
                        // index 2 resumes reading at index 6.
                        i = i + 3;
                    }
                }
            }
            if (objObservation.dtRecord.Rows.Count > 0)
                objObservation.Insert();
        }
        catch (Exception ex)
        {
            DataLog objLog = new DataLog();
            objLog.GeneralLog(ex.GetBaseException().ToString());
            GlobalData.DisplayDataReading(ex.GetBaseException().ToString());
        }
    }

    private void SendACK()
    {
        byte[] ACK = Util.HexStringToByteArray("06");
        port.Write(ACK, 0, ACK.Length);
    }

    #endregion
}
