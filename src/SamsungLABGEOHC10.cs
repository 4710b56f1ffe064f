/*
 * Collects hex-encoded chunks from the shared serial port into one frame and, once the frame
 * begins with byte 01 and ends with byte 04, turns its text into readings for one sample. load
 * takes the already opened port from GlobalData and subscribes port_DataReceived, so it must run
 * before any data can arrive. Every chunk is shown, acknowledged with byte 06 through SendACK and
 * appended to msg. Insert parses the finished frame's lines and hands all rows to one
 * Mac_Observation, which writes them in a single Insert call.
 */
using System;
using System.IO.Ports;
using MySql.Data.MySqlClient;
using System.Data.OleDb;
using Microsoft.Win32;

/// <summary>
/// Reads framed results from a serial line and stores each reading against its sample.
/// </summary>
public class SamsungLABGEOHC10
{
    private SerialPort port = new SerialPort();
    private string msg = string.Empty;
    private string Machine = string.Empty;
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
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);

            string data = Util.ByteArrayToHexString(buffer).Trim();

            GlobalData.DisplayData(data);

            GlobalData.DisplayDataReading(Util.HexString2Ascii(data));


            // An acknowledgement goes out for every chunk, before anyone knows whether the frame
            // is complete.
            SendACK();

            // Chunks are kept as space-separated hex pairs, so a frame split over several events
            // is rebuilt as one string such as "01 41 ... 04".
            msg = msg.Trim() + " " + data.Trim();
            msg = msg.Trim();

            // Text that does not start with byte 01 is dropped, so stray bytes before a frame
            // never reach Insert.
            if (!msg.StartsWith("01"))
            {
                msg = "";
            }

            if (msg.StartsWith("01") && msg.EndsWith("04"))
            {
                Insert(msg);
                msg = "";
            }
        }
        catch (Exception ex)
        {

            DataLog dl = new DataLog();
            dl.strPrefix = "Exception";
            dl.GeneralLog(ex.Message);
        }
    }

    public void Insert(string Data)
    {
        msg = "";

        try
        {
            // The hex pairs are turned back into characters, and lines are split on line feeds
            // only.
            Data = Util.HexString2Ascii(Data.Trim());

            string[] strInTemp = Data.Split('\n');

            string labno = string.Empty;
            string reading = string.Empty;
            string param = string.Empty;

            Mac_Observation dm = new Mac_Observation();

            // The first seven lines and the last line are never searched. A Sample ID line sets
            // labno for every row read after it, so rows found before any such line carry an empty
            // lab number.
            for (int i = 7; i < strInTemp.Length - 1; i++)
            {

                if (strInTemp[i].Contains("Sample ID:"))
                {
                    // The lab number is the text after the first tab, so "Sample ID:\tS1001" gives
                    // S1001.
                    labno = strInTemp[i].Split('\t')[1].Trim();
                }

                if (strInTemp[i].Contains("Param"))
                {

                    // The outer index i is moved past the header line as well, and rows are read
                    // up to the line before the last one; rows with fewer than three fields are
                    // skipped.
                    for (int j = i = i + 1; j < strInTemp.Length - 1; j++)
                    {
                        string[] fields = strInTemp[j].Split('\t');
                        if (fields.Length < 3)
                            continue;
                        // Field 0 is the parameter and field 2 the reading, so "GLU\tx\t5.4" is
                        // stored as Param Machine_GLU with reading 5.4.
                        param = fields[0].Trim();
                        reading = fields[2].Trim();

                        dm.LabNo = labno;
                        dm.Machine = Machine;
                        dm.Param = Machine + "_" + param;
                        dm.Suffix = "";
                        dm.Reading = reading;
                        dm.AddRecord();

                    }
                }


            }

            // AddRecord appends to dtRecord, and the database Insert runs only when at least one
            // row was collected.
            if (dm.dtRecord.Rows.Count > 0)
            {
                dm.Insert();
            }
        }
        catch (Exception)
        {
            DataLog dlm = new DataLog();
            dlm.strPrefix = "_Exception";
            dlm.GeneralLog(msg);
        }

    }

    private void SendACK()
    {
        byte[] buffer = Util.HexStringToByteArray("06");
        port.Write(buffer, 0, buffer.Length);
    }

}
