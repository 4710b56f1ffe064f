/*
 * Listens on the shared serial port for an analyser message, acknowledges every chunk, and gathers
 * the hex text of a frame that runs from 05 to 04. Insert then turns the frame into ASCII lines,
 * takes the lab number from one line and a parameter and reading from each result line, and stores
 * them through Mac_Observation. load must run first, so that Machine is set and the receive
 * handler is attached.
 */
using System;
using System.Linq;
using System.IO.Ports;

public class XS800i_Daldadex
{
    /// <summary>
    /// Replaced in load by GlobalData.comPort. The handler and SendACK both use whatever port
    /// points to at that moment.
    /// </summary>
    private SerialPort port = new SerialPort();
    /// <summary>
    /// Holds the hex text of the frame being received, across DataReceived events, until the frame
    /// is complete or is dropped.
    /// </summary>
    string msg = "";
    string Machine = "";
    string LabNo = "";
    string Param = "";
    string Reading = "";
    Mac_Observation objObs = new Mac_Observation();


    public void load()
    {
        Machine = Util.getApp("Machine");

        GlobalData.OpenPort();
        port = GlobalData.comPort;
        // The handler is attached after Machine is read, so every frame it parses gets the machine
        // prefix.
        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen)
            return;

        int bytes = port.BytesToRead;
        byte[] buffer = new byte[bytes];
        port.Read(buffer, 0, bytes);

        string data =  Util.ByteArrayToHexString(buffer).Trim();

        GlobalData.DisplayData(data);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(data));

        // An acknowledgement goes out for every chunk, before the code checks whether the chunk
        // completes a frame.
        SendACK();

        msg = msg.Trim() + " " + data.Trim();

        msg = msg.Trim(); 

        // Text that gathers without a leading 05 is discarded, so chunks that arrive before a
        // frame start are ignored.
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

    public void Insert(string Data)
    {
        try
        {
            msg = "";

            Data = Data.Replace("05", "").Replace("04", "").Trim();

            Data = Util.HexString2Ascii(Data);

            string[] lines = Data.Split('\n');

            // Elements come from the carriage-return split, so a line feed may stay at the start
            // of the next element. Contains and the trimmed lab number still match.
            lines = Data.Split('\r');


            string LabNo = "", Param = "", Reading = "", Machine = "", Suffix = "";

            LabNo = lines[6].Split('|')[3].Split('^')[2].Trim();
             

            Mac_Observation objObs = new Mac_Observation();

            // The scan stops at index 59 or at the end of lines, whichever comes first.
            for (int i = 10; i < 60 && i < lines.Length; i++)
            {
                if (lines[i].Contains("R|"))
                {
                    if (lines[i].Contains("WBC"))
                    {
                        // Example: for "R|1|^^^^X^1|5.2|", splitting on '|' gives "^^^^X^1" at
                        // index 2, whose fifth '^' part is "X". The reading is "5.2".
                        Param = lines[i].Split('|')[2].Split('^')[4];

                        Reading = lines[i].Split('|')[3];


                    }
                    else
                    {
                        Param = lines[i].Split('|')[2].Split('^')[4];

                        Reading = lines[i].Split('|')[3];
                    }

                    objObs.LabNo = LabNo;
                    objObs.Machine = this.Machine;
                    objObs.Param = this.Machine + "_" + Param;
                    objObs.Suffix = Suffix;
                    objObs.Reading = Reading;

                    if (LabNo != "")
                    {

                        if (objObs.Reading != "----")
                            objObs.AddRecord();


                    }
                }
            }
            if (objObs.dtRecord.Rows.Count > 0)
                objObs.Insert();
        }
        catch (Exception ex)
        {
            // Malformed frames, such as ones with fewer than seven lines or a missing field, end
            // here, and no records are stored.
            GlobalData.DisplayData("Insert error: " + ex.ToString());
        }
    }
    
    void SendACK()
    {
        byte[] ACK = Util.HexStringToByteArray("06");
        port.Write(ACK, 0, ACK.Length);
    }
} 
