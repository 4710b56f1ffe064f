/*
 * Collects result messages from a serial analyser and turns them into observation rows. load
 * attaches port_DataReceived to the shared port from GlobalData. Each chunk of received bytes is
 * shown as hex and as text, answered with an ACK and added to the msg buffer as hex text. When the
 * buffer holds a whole message, Insert decodes it to ASCII, splits it into CR-separated records
 * and cuts the lab number and reading out of each record at fixed character offsets. Both methods
 * share msg, and Insert empties it before parsing.
 */
using System;
using System.Text;
using System.IO.Ports;
using DataServer;

public class ABXMICROS
{
    /// <summary>
    /// This instance is replaced in load by GlobalData.comPort, so the handler and SendACK both use
    /// that shared port.
    /// </summary>
    SerialPort port = new SerialPort();
    /// <summary>
    /// Hex text received so far. It is reset by Insert and whenever it does not start with 02.
    /// </summary>
    string msg = "";
    /// <summary>
    /// Machine name from the app settings. It is stored on each row and prefixes each parameter
    /// name.
    /// </summary>
    string Machine = "";
    Mac_Observation objMac = new Mac_Observation();
    /// <summary>
    /// Must run before data arrives. It reads the machine name before the handler is attached, so
    /// every parsed row carries it.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        Insert("");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    /// <summary>
    /// Runs on the serial port's event thread for each batch of arrived bytes. Only BytesToRead
    /// bytes are taken, so one message can span several calls and is rebuilt in msg.
    /// </summary>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;
        int n = port.BytesToRead;
        byte[] buf = new byte[n];
        port.Read(buf, 0, n);
        string data = Util.ByteArrayToHexString(buf).Trim();
        GlobalData.DisplayData(data);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(data));
        // An ACK goes out for every chunk, including partial fragments, before the buffer is
        // checked.
        SendACK();
        // Joining with a space and then trimming keeps tokens space-separated even when msg is
        // empty, e.g. "" + " " + "02 30" gives "02 30".
        msg = msg.Trim() + " " + data.Trim();
        msg = msg.Trim();
        // The buffer is kept only while it starts with STX. The message is complete when it ends
        // with "0D 03".
        if (!msg.StartsWith("02")) msg = "";
        // msg is not cleared here because Insert clears it as its first step.
        if (msg.StartsWith("02") && msg.EndsWith("0D 03"))
        {
            Insert(msg);
        }
    }

    /// <summary>
    /// Decodes one buffered message and records its results. It also clears the shared buffer so
    /// the next message starts fresh.
    /// </summary>
    public void Insert(string Data)
    {
        msg = "";
        StringBuilder sb = new StringBuilder();

        sb.Append("02 30 30 37 36 32 0D FF ");
        sb.Append("20 52 45 53 55 4C 54 20 20 0D 70 20 34 31 0D 71 20 33 31 2F 30 33 2F 31 38 20 31 35 68 31 32 6D ");
        sb.Append("6E 30 30 73 0D 75 20 30 ");
        sb.Append("30 30 30 30 30 30 30 30 ");
        sb.Append("30 30 30 30 30 31 31 0D ");
        sb.Append("73 20 30 30 31 31 0D 76 ");
        sb.Append("20 39 31 36 31 37 33 20 ");
        sb.Append("20 20 20 20 20 20 20 20 ");
        sb.Append("20 20 20 20 20 20 20 20 ");
        sb.Append("20 20 20 20 20 20 20 0D ");
        sb.Append("74 20 4D 0D 80 20 44 0D ");
        sb.Append("21 20 ");
        sb.Append("30 30 34 2E 35 20 20 0D ");
        sb.Append("32 20 ");
        sb.Append("30 33 2E 37 32 20 6C 0D ");
        sb.Append("33 20 ");
        sb.Append("30 30 36 2E 38 20 6C 0D ");
        sb.Append("34 20 ");
        sb.Append("30 32 33 2E 33 20 6C 0D ");
        sb.Append("35 20 ");
        sb.Append("30 30 30 36 33 20 6C 0D ");
        sb.Append("36 20 ");
        sb.Append("30 31 38 2E 32 20 6C 0D ");
        sb.Append("37 20 ");
        sb.Append("30 32 39 2E 31 20 6C 0D ");
        sb.Append("38 20 ");
        sb.Append("30 32 30 2E 30 20 68 0D ");
        sb.Append("40 20 ");
        sb.Append("30 30 32 31 32 20 20 0D ");
        sb.Append("41 20 ");
        sb.Append("30 31 30 2E 38 20 20 0D ");
        sb.Append("42 20 ");
        sb.Append("20 2E 32 33 30 20 20 0D ");
        sb.Append("43 20 ");
        sb.Append("30 31 32 2E 31 20 20 0D ");
        sb.Append("23 20 ");
        sb.Append("30 34 36 2E 39 20 20 0D ");
        sb.Append("25 20 30 31 30 2E 30 20 ");
        sb.Append("20 0D 27 20 ");
        sb.Append("30 34 33 2E 31 20 20 0D ");
        sb.Append("22 20 ");
        sb.Append("30 30 32 2E 31 20 20 0D ");
        sb.Append("24 20 ");
        sb.Append("30 30 30 2E 34 20 20 0D ");
        sb.Append("26 20 30 30 32 2E 30 20 ");
        sb.Append("20 0D 57 20 ");
        sb.Append("20 20 20 20 20 20 2F 49 ");
        sb.Append("68 76 78 78 7A 89 A0 C3 D9 E8 EF F6 FF F6 E6 CA B3 A0 89 73 66 5B 59 54 ");
        sb.Append("52 4C 49 4C 4E 4E 4C 4E 50 52 52 59 59 5B 57 60 ");
        sb.Append("62 64 66 62 5D 5B 60 66 ");
        sb.Append("66 60 5D 60 60 59 57 54 59 5B 5D 5B 59 54 54 52 ");
        sb.Append("4E 50 52 50 47 41 41 45 ");
        sb.Append("45 45 3E 3C 3A 3A 3C 3A 3A 36 33 31 31 2F 2B 2B ");
        sb.Append("28 28 28 26 24 24 24 24 22 22 22 22 22 22 22 22 ");
        sb.Append("22 20 20 20 20 20 20 20 20 20 20 20 20 20 20 24 ");
        sb.Append("0D 58 20 ");
        sb.Append("20 20 20 20 20 20 20 20 ");
        sb.Append("20 20 20 24 29 2C 2F 37 3E 55 6C 86 A6 C1 DA F1 F5 FF FC E6 E3 D8 BD BD A9 9E 90 88 81 85 70 70 ");
        sb.Append("68 5D 57 51 4C 47 44 39 ");
        sb.Append("38 34 2E 2E 2C 2C 26 29 28 24 23 23 22 22 23 23 ");
        sb.Append("21 23 21 21 21 21 21 21 ");
        sb.Append("21 20 20 20 20 20 20 20 ");
        sb.Append("20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 ");
        sb.Append("20 20 20 20 20 20 20 20 ");
        sb.Append("20 20 20 20 20 20 20 20 ");
        sb.Append("20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 22 0D 59 20 ");
        sb.Append("20 20 20 20 20 20 20 20 ");
        sb.Append("24 2E 49 57 5B 4F 48 44 45 47 48 43 41 44 4B 4D 4C 4B 4F 4D 50 4C 56 4D 4D 47 49 47 43 45 4C 4C ");
        sb.Append("48 43 41 40 38 38 35 41 3D 3C 31 32 34 36 39 36 ");
        sb.Append("34 31 30 30 2C 2C 2C 2E 2E 2A 28 26 29 29 2A 29 ");
        sb.Append("2C 2A 2D 2D 2D 2D 2A 28 ");
        sb.Append("28 29 2C 2A 29 29 28 28 28 29 2C 2D 2A 26 26 2E ");
        sb.Append("31 31 2E 30 30 31 32 35 ");
        sb.Append("32 34 34 3B 36 39 3B 45 ");
        sb.Append("45 44 3B 40 48 4D 48 44 4B 51 53 53 4F 54 58 62 ");
        sb.Append("0D 53 20 20 20 20 20 20 ");
        sb.Append("20 0D 5F 20 31 30 35 0D ");
        sb.Append("50 20 4C 31 20 20 20 20 47 31 20 20 20 20 0D 5D ");
        sb.Append("20 30 30 30 20 30 30 30 ");
        sb.Append("20 30 30 30 20 30 32 38 ");
        sb.Append("20 30 34 30 0D FB 20 4D ");
        sb.Append("49 43 52 4F 53 36 30 0D ");
        sb.Append("FE 20 56 32 2E 38 20 0D FD 20 41 38 42 38 0D 03 ");


        try
        {
            // Every occurrence of the text 05, 02, 03 and 04 is removed before conversion, so
            // framing bytes do not reach the decoded records.
            Data = Data.Replace("05", "").Replace("02", "").Replace("03", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] findMSG = Data.Split('\r');
            Data = "";
            // A new Mac_Observation for each message, so dtRecord only gathers rows from this
            // message.
            objMac = new Mac_Observation();
            for (int n = 0; n <= findMSG.Length - 1; n++)
            {
                // The lab number is the two characters at offset 20. A record shorter than 22
                // characters throws, and control goes to the catch block.
                string LabNo = findMSG[n].Substring(20, 2).Trim();

                objMac.Machine = Machine;
                objMac.LabNo = LabNo;
                objMac.Param = Machine + "_" + findMSG[n].Substring(72, 0).Trim();
                // The reading is the three characters starting at offset 5, trimmed.
                objMac.Reading = findMSG[n].Substring(5, 3).Trim();
                // The same object is reused, so its fields are overwritten for each record before
                // AddRecord is called.
                objMac.AddRecord();
            }
            if (objMac.dtRecord.Rows.Count > 0)
            {
                // This runs on the serial event thread, so the window is created through Invoke on
                // the thread that owns txtAsciiData.
                GlobalData.txtAsciiData.Invoke(new EventHandler(delegate
                {
                    win_Map_Barcode win = new win_Map_Barcode();
                    // The window gets a copy of the table, not the rows held by objMac.
                    win.dtRecord = objMac.dtRecord.Copy();
                    win.Show();
                }));
               
            }
        }
        catch (Exception ex)
        {
            // On failure, any rows parsed before the error are still saved through objMac.Insert,
            // and then the message is logged.
            if (objMac.dtRecord.Rows.Count > 0) objMac.Insert();
            DataLog dl = new DataLog();
            dl.GeneralLog(ex.Message);
        }
    }

    /// <summary>
    /// Writes the single ACK byte 06 to the shared port.
    /// </summary>
    private void SendACK()
    {
        byte[] buffer = Util.HexStringToByteArray("06");
        port.Write(buffer, 0, buffer.Length);
    }
}
