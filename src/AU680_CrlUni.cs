/*
 * Receives result frames from an analyser over the shared serial port, acknowledging every read
 * with 06 and collecting the hex text until a buffer runs from 02 to 03. Buffers that begin 02 44
 * 20 go to Insert. Insert splits them into frames, takes a lab number and fixed-width parameter
 * fields from each, and saves the readings through Mac_Observation in one batch. load must run
 * first, because it opens the port and attaches the receive handler.
 */
using System;






using System.Net.Sockets;

using System.Text.RegularExpressions;

using System.IO.Ports;

public class AU680_CrlUni
{
    SerialPort port = new SerialPort();

    /// <summary>
    /// Hex text carried across DataReceived events until a complete 02…03 buffer has arrived; it is
    /// cleared whenever it does not start with 02.
    /// </summary>
    string msg = "";
    string Machine = "";
    public void load()
    {

        Machine = Util.getApp("Machine");

        GlobalData.OpenPort();
        port = GlobalData.comPort;

        port.DataReceived += port_DataReceived;

    }

    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
         if (!port.IsOpen) return; 

        int Bytes = port.BytesToRead;
        byte[] RXBuffer = new byte[Bytes];

        port.Read(RXBuffer, 0, Bytes);
        string message = Util.ByteArrayToHexString(RXBuffer).Trim();
        GlobalData.DisplayData(message);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(message));
        // The ACK goes out for every chunk read, before the buffer is checked for completeness.
        SendACK();
        msg = msg.Trim() + " " + message.Trim();

        msg = msg.Trim();

        if (!msg.StartsWith("02"))
            msg = "";

        if (msg.StartsWith("02") && msg.EndsWith("03"))
        {
            // Only frames starting "D " (02 44 20) are result data; other complete frames are
            // dropped.
            if (msg.StartsWith("02 44 20") && msg.EndsWith("03"))
            {
                try
                {
                    Insert(msg);
                }
                catch (Exception ex)
                {
                    GlobalData.DisplayDataReading(ex.Message);
                }
            }
            else msg = "";
        }


    }




    public void Insert(string Data)
    {

        Data = Data.Replace("02 44 42 03 05", "").Trim();
        msg = "";

        // Splitting on 03 leaves one piece per frame plus a trailing remainder, which the loop
        // skips by stopping at Length - 1.
        string[] datarray = Regex.Split(Data, "03");
        Data = "";

        Mac_Observation Observe = new Mac_Observation();
        Observe.Machine = Machine;

        for (int x = 0; x < datarray.Length - 1; x++)
        {

            Data = datarray[x].Replace("02", "").Trim();


            Data = Util.HexString2Ascii(Data);


            // Only decoded frames longer than 50 characters are parsed; the lab number is the 8
            // characters from offset 27, and the parameter fields start at offset 64.
            if (Data.Length > 50)
            {
                string LabNo = Data.Substring(27, 8).Trim();

                Observe.LabNo = LabNo;
                string ParameterReading = Data.Substring(64);


                // Fields are read in 10-character steps and a trailing partial field is skipped;
                // for example, 25 characters yield fields at 0 and 10 only.
                for (int i = 10, j = 0; j < ParameterReading.Length; j = j + i)
                {
                    if (!(j + i > ParameterReading.Length))
                    {
                        string s = ParameterReading.Substring(j, i);

                        Observe.Param = Machine+"_" + s.Substring(0, 2);
                        // A field is a 2-character code, then the reading from offset 2.
                        Observe.Reading = Regex.Replace(s.Substring(2, 6).Trim(), @"\s", "");
                        Observe.AddRecord();

                    }
                }


            }

        }

        // Nothing is written when no frame produced a field.
        if (Observe.dtRecord.Rows.Count > 0)
        {

            Observe.Insert();
        }
    }




    private void SendACK()
    {

        byte[] DataAck = Util.HexStringToByteArray("06");

        port.Write(DataAck, 0, DataAck.Length);

    }
}
