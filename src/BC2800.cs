/*
 * Reads result frames from an analyser over the shared serial port and shows the parsed values in
 * a mapping window instead of storing them at once. load opens the port held by GlobalData and
 * subscribes port_DataReceived. Each received chunk is echoed to the display, acknowledged and
 * appended to the msg buffer as hex text. When the buffer holds a whole frame it goes to Insert,
 * which turns the hex into text, splits out the sample number and parameter segments, and collects
 * rows in a Mac_Observation. Those rows are passed to a win_Map_Barcode form on the UI thread.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using DataServer;
public class BC2800
{
    /// <summary>
    /// Overwritten in load by GlobalData.comPort, so the handler reads from and writes to the port
    /// that GlobalData opened.
    /// </summary>
    SerialPort port = new SerialPort();
    /// <summary>
    /// Hex text of the frame gathered so far across DataReceived calls, with bytes separated by
    /// single spaces; it is cleared when it does not begin with 10 and after a complete frame is
    /// parsed.
    /// </summary>
    string msg = "";
    /// <summary>
    /// Read from the app setting in load, and used as the prefix of every parameter name in the
    /// form Machine_Param.
    /// </summary>
    string Machine = "";
    string LabNo = "";
    string Param = "";
    string Reading = "";
    Mac_Observation objObs = new Mac_Observation(); 
    /// <summary>
    /// Call once only: each call adds another DataReceived subscription, and every chunk would then
    /// be handled once per subscription.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        // Runs one parse of an empty message before the port opens; it finds no sample number.
        Insert("");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
      
    }

    /// <summary>
    /// A frame can span many calls, so this only appends to msg and hands the buffer to Insert once
    /// the end bytes are seen.
    /// </summary>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;
        // Reads exactly the bytes available at this moment; they may hold only part of a frame.
        int bytes = port.BytesToRead;
        byte[] buffer = new byte[bytes];
        port.Read(buffer, 0, bytes);
        string data = Util.ByteArrayToHexString(buffer).Trim();

        GlobalData.DisplayData(data);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(data));

        // An acknowledgement is written after every chunk, whether or not the frame is complete.
        SendACK();
        msg = msg.Trim() + " " + data.Trim();
        msg = msg.Trim();

        // The buffer is kept only while it opens with the 10 start byte; a chunk that arrives
        // mid-frame without a start is dropped, and gathering begins again at the next start byte.
        if (!msg.StartsWith("10"))
        {
            msg = "";
        }

        // Example: chunks "10 05 ..." and then "... 0A 0F" join into one msg that starts with 10
        // and ends with 0A 0F, so it is parsed and the buffer is cleared.
        if (msg.StartsWith("10") && msg.EndsWith("0A 0F"))
        {            
            Insert(msg);
            msg = "";
        }

    }

    /// <summary>
    /// Takes hex text as collected by port_DataReceived. All parsing runs inside the try, so a
    /// short or malformed frame is logged and opens no window.
    /// </summary>
    public void Insert(string Data)
    {
        StringBuilder strBuilder = new StringBuilder();
        strBuilder.Append("10 05 43 54 52 03 53 61 ");
        strBuilder.Append("6D 70 6C 65 49 6E 66 6F 0C 53 61 6D 70 6C 65 49 44 16 34 33 30 30 30 36 08 4D 6F 64 65 16 30 08 54 65 73 74 54 69 6D 65 ");
        strBuilder.Append("16 32 30 31 36 2D 30 37 ");
        strBuilder.Append("2D 33 30 20 31 31 3A 34 ");
        strBuilder.Append("30 3A 32 35 08 4E 61 6D 65 16 08 47 65 6E 64 65 ");
        strBuilder.Append("72 16 30 08 47 72 6F 75 70 16 30 08 41 67 65 56 ");
        strBuilder.Append("61 6C 16 30 08 41 67 65 54 79 70 65 16 30 08 44 ");
        strBuilder.Append("65 70 74 16 08 43 68 61 72 74 4E 6F 16 08 42 65 ");
        strBuilder.Append("64 4E 6F 16 08 53 65 6E ");
        strBuilder.Append("64 65 72 16 08 54 65 73 74 65 72 16 08 43 68 65 ");
        strBuilder.Append("63 6B 65 72 16 08 04 57 42 43 0C 56 61 6C 16 38 ");
        strBuilder.Append("2E 36 08 4C 6F 77 16 34 2E 30 08 48 69 67 68 16 31 30 2E 30 08 55 6E 69 ");
        strBuilder.Append("74 16 31 30 5E 39 2F 4C 08 04 4C 79 6D 70 68 23 ");
        strBuilder.Append("0C 56 61 6C 16 32 2E 32 08 4C 6F 77 16 30 2E 38 08 48 69 67 68 16 34 2E ");
        strBuilder.Append("30 08 55 6E 69 74 16 31 30 5E 39 2F 4C 08 04 4D 69 64 23 0C 56 61 6C 16 ");
        strBuilder.Append("30 2E 34 08 4C 6F 77 16 30 2E 31 08 48 69 67 68 16 31 2E 32 08 55 6E 69 ");
        strBuilder.Append("74 16 31 30 5E 39 2F 4C 08 04 47 72 61 6E 23 0C 56 61 6C 16 36 2E 30 08 ");
        strBuilder.Append("4C 6F 77 16 32 2E 30 08 48 69 67 68 16 37 2E 30 08 55 6E 69 74 16 31 30 ");
        strBuilder.Append("5E 39 2F 4C 08 04 4C 79 6D 70 68 25 0C 56 61 6C 16 32 36 2E 31 08 4C 6F 77 16 32 30 2E 30 08 48 69 67 68 16 34 30 2E 30 08 55 6E 69 74 16 25 08 04 4D 69 64 25 0C 56 61 6C 16 34 2E 37 08 4C 6F 77 16 33 2E 30 08 48 69 ");
        strBuilder.Append("67 68 16 31 34 2E 30 08 55 6E 69 74 16 25 08 04 47 72 61 6E 25 0C 56 61 6C 16 36 39 2E 32 08 4C 6F 77 16 35 30 2E 30 08 ");
        strBuilder.Append("48 69 67 68 16 37 30 2E 30 08 55 6E 69 74 16 25 08 04 48 47 42 0C 56 61 6C 16 31 30 32 08 4C 6F ");
        strBuilder.Append("77 16 31 31 30 08 48 69 67 68 16 31 36 30 08 55 6E 69 74 16 67 2F 4C 08 04 52 42 43 0C 56 61 6C 16 34 2E 32 39 08 4C 6F 77 16 33 2E 35 30 08 48 69 67 68 16 35 2E 35 30 08 55 6E 69 74 16 31 30 ");
        strBuilder.Append("5E 31 32 2F 4C 08 04 48 43 54 0C 56 61 6C 16 33 35 2E 30 08 4C 6F 77 16 33 37 2E 30 08 48 69 67 68 16 35 34 2E 30 08 55 6E 69 74 16 25 08 04 4D ");
        strBuilder.Append("43 56 0C 56 61 6C 16 38 31 2E 36 08 4C 6F 77 16 38 30 2E 30 08 48 69 67 68 16 31 30 30 2E 30 08 55 6E 69 74 16 66 4C 08 04 4D 43 48 0C 56 61 6C 16 32 33 2E 37 08 4C 6F ");
        strBuilder.Append("77 16 32 37 2E 30 08 48 69 67 68 16 33 34 2E 30 08 55 6E 69 74 16 70 67 08 04 4D 43 48 43 0C 56 61 6C 16 32 39 31 08 4C 6F 77 16 33 32 30 08 48 ");
        strBuilder.Append("69 67 68 16 33 36 30 08 55 6E 69 74 16 67 2F 4C 08 04 52 44 57 2D 43 56 0C 56 61 6C 16 31 35 2E 32 08 4C 6F 77 16 31 31 2E 30 08 48 69 67 68 16 ");
        strBuilder.Append("31 36 2E 30 08 55 6E 69 74 16 25 08 04 52 44 57 2D 53 44 0C 56 61 6C 16 34 37 2E 31 08 4C 6F 77 16 33 35 2E 30 08 48 69 67 68 16 35 36 2E 30 08 55 6E 69 74 16 66 4C 08 ");
        strBuilder.Append("04 50 4C 54 0C 56 61 6C 16 33 32 36 08 4C 6F 77 16 31 30 30 08 48 69 67 68 16 33 30 30 08 55 6E 69 74 16 31 30 5E 39 2F 4C 08 04 4D 50 56 0C 56 ");
        strBuilder.Append("61 6C 16 31 30 2E 33 08 4C 6F 77 16 36 2E 35 08 48 69 67 68 16 31 32 2E 30 08 55 6E 69 74 16 66 4C 08 04 50 44 57 0C 56 61 6C 16 31 34 2E 37 08 4C 6F 77 16 39 2E 30 08 48 69 67 68 16 31 37 2E 30 08 55 6E 69 74 16 20 ");
        strBuilder.Append("08 04 50 43 54 0C 56 61 6C 16 30 2E 33 33 35 08 4C 6F 77 16 30 2E 31 30 38 08 48 69 67 68 16 30 2E 32 38 32 08 55 6E 69 74 16 25 08 04 41 6C 61 72 6D 46 6C 61 67 0C 52 ");
        strBuilder.Append("6D 16 30 08 52 31 16 30 08 52 32 16 30 08 52 33 16 30 08 52 34 16 30 08 50 6D 16 30 08 50 6C 16 30 08 50 73 16 30 08 04 53 65 70 4C 69 6E 65 0C 53 65 70 57 42 43 4C 79 4C 65 66 74 16 31 31 08 53 65 70 57 42 43 4C 79 4D 69 64 16 34 38 08 53 ");
        strBuilder.Append("65 70 57 42 43 47 72 61 6E 4D 69 64 16 36 37 08 53 65 70 57 42 43 47 72 61 6E 52 69 67 68 74 16 32 35 35 08 53 65 70 52 42 43 4C 65 66 74 16 31 37 08 53 65 70 52 42 43 52 69 67 68 74 16 31 34 ");
        strBuilder.Append("36 08 53 65 70 50 4C 54 4C 65 66 74 16 31 33 08 53 65 70 50 4C 54 52 69 67 68 74 16 31 30 37 08 04 57 42 43 48 69 73 74 6F 0C 44 61 74 61 4C 65 6E 16 32 35 36 08 4D 65 74 61 44 61 74 61 4C 65 6E 16 31 08 57 48 69 73 74 6F 44 61 74 61 16 00 00 00 00 00 00 00 00 00 00 00 01 01 02 03 05 08 0D 16 25 39 55 76 9A BC DA F0 FC FF F9 EB D9 C4 AE 99 86 74 65 58 4E 46 41 3E 3C 3A 39 37 36 34 ");
        strBuilder.Append("33 32 31 2F 2D 2B 29 26 24 22 21 1F 1E 1D 1B 19 18 16 15 14 13 13 14 15 15 16 16 16 16 16 15 15 16 16 16 17 18 19 1A 1C 1E 20 22 25 27 29 2B 2D 2F 31 34 36 39 3C 3F 42 ");
        strBuilder.Append("45 49 4C 4F 52 56 59 5C 60 64 69 6D 71 76 7A 7E 81 85 88 8A 8B 8C 8D 8D 8D 8C 8C 8C 8D 8E 8F 90 91 91 91 91 91 90 8F 8D 8C 8A 88 86 84 82 7F 7C 79 76 73 70 6D 6A 68 65 62 5F 5C 59 56 52 4F 4B 47 44 40 3D 3A 38 36 34 32 30 2E 2D 2B 2A 28 26 24 22 20 1E 1C 1A 18 17 ");
        strBuilder.Append("15 14 13 11 10 0F 0F 0E 0D 0C 0C 0B 0A 0A 09 08 08 07 07 06 06 05 05 05 05 04 04 04 03 03 03 03 03 02 02 02 02 02 02 02 02 01 01 01 01 01 01 01 ");
        strBuilder.Append("01 01 01 01 01 01 01 01 01 01 01 01 01 01 01 08 04 52 42 43 48 69 73 74 6F 0C 44 61 74 61 4C 65 6E 16 32 35 36 08 4D 65 74 61 44 61 74 61 4C 65 6E 16 31 08 52 48 69 73 74 6F 44 61 74 61 16 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 01 02 03 03 04 05 05 06 06 05 05 04 03 03 03 03 03 04 04 05 06 08 09 0C 0E 12 17 1D 24 2D 38 43 53 64 76 89 9C AD BD D0 DD E9 F4 F8 FE FF FF FA F4 EB DE D5 C8 BE B3 A6 9A ");
        strBuilder.Append("8E 86 7C 73 6B 63 5D 58 53 4F 4D 4B 48 46 45 42 40 3E 3B 39 37 35 32 31 2F 2C 29 28 25 23 21 1E 1C 19 16 14 13 11 10 0F 0E 0E 0E 0C 0C 0B 0B 0A 09 08 07 07 07 06 06 05 ");
        strBuilder.Append("05 05 05 05 04 04 04 04 03 03 04 04 04 03 03 03 03 03 02 02 02 02 02 02 02 02 02 02 02 02 02 02 02 02 02 01 01 01 01 01 01 01 01 01 01 01 01 01 01 01 01 01 01 01 01 01 01 01 01 01 01 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 ");
        strBuilder.Append("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 08 04 50 4C 54 48 69 73 74 6F 0C 44 61 74 61 4C 65 6E 16 32 35 36 08 4D 65 74 61 44 61 74 61 4C 65 6E 16 31 08 50 48 69 73 74 6F 44 61 74 61 16 00 00 00 00 00 00 00 00 00 00 00 00 00 02 0A 14 1E 2E 41 52 61 70 83 96 AC ");
        strBuilder.Append("BD CE D9 E4 E8 EC EF F7 FC FE FF F8 F5 EC EB E4 ");
        strBuilder.Append("DD D4 CB C1 BC B1 A4 9E 99 93 89 80 79 74 72 6B 61 5D 5C 59 53 4F 4A 4A 49 48 42 41 41 3F 3E 38 37 32 30 2E 29 24 24 23 22 21 1F 1F 1D 1F 1E 1D 1F 20 20 1E 1C 1A 17 17 18 16 16 17 17 15 14 13 13 13 13 13 11 10 10 0E 0C 0C 0B 0A 0B 0B 0A 0A 09 09 09 09 09 09 09 00 56 01 B0 01 4E 0B 11 07 ");
        strBuilder.Append("63 00 19 00 44 04 D7 04 CF 00 05 64 F2 00 11 CC 5E 00 00 00 00 00 00 01 64 00 00 01 50 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 ");
        strBuilder.Append("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 08 04 0A 0F ");

        // The sequence built above is a sample message of the analyser, kept for reference; the
        // argument passed in is what gets parsed.
        try
        {
            // A single local collector: its fields are overwritten for each parameter, and each
            // AddRecord call adds one row to dtRecord.
            Mac_Observation obj = new Mac_Observation();

            string strLabNo = "";
            string strParam = "";
            string strReading = "";

            // Each 04 byte becomes 0D, a carriage return, and each 16 byte becomes 0C, a form
            // feed. The text can then be split with '\r' into segments and with '\f' into fields;
            // this changes every matching byte, not only separators.
            Data = Data.Replace("04", "0D").Replace("16", "0C");

            Data = Util.HexString2Ascii(Data);

            // Segment 0 holds the sample header; segments 1 to 20 are read as parameter blocks.
            string[] aTmpLab = Data.Split(new char[] { '\r' });

            // The sample number is the third form-feed field of the header, with the "\bMode" text
            // after it removed; a header with fewer than three fields throws, and control goes to
            // the catch.
            strLabNo = aTmpLab[0].Split(new char[] { '\f' })[2].Replace("\bMode","").Trim();

            // The count of 20 parameter segments is fixed. A frame with fewer segments throws
            // IndexOutOfRangeException, and the rows gathered so far are lost, because the window
            // is shown only on success.
            for (int i = 1; i < 21; i++)
            {

                string[] aTmp = aTmpLab[i].Split(new char[] { '\f' });

                // The parameter name is the first field with "Val" removed; the reading is the
                // third field with backspace characters and "Low" removed.
                strParam = aTmp[0].Replace("Val", "").Trim();
                strReading = aTmp[2].Replace("\b", "").Replace("Low", "").Trim();

                obj.LabNo = strLabNo;
                obj.Param = Machine + "_" + strParam;
                obj.Machine = Machine;
                obj.Reading = strReading;
                // A row is added only when there is a sample number and the reading is not the
                // literal "----".
                if (strLabNo != "")
                {
                    if (obj.Reading != "----")
                    obj.AddRecord();
                } 

            }

            // The window opens only if at least one row was added.
            if (obj.dtRecord.Rows.Count > 0)
            {

                // Invoke on the text box runs the delegate on that control's UI thread, because
                // SerialPort raises DataReceived on a secondary thread and forms must be created
                // on the UI thread.
                GlobalData.txtAsciiData.Invoke(new EventHandler(delegate
                    {
                        win_Map_Barcode win_map = new win_Map_Barcode();

                        // Copy gives the form its own table, separate from obj.
                        win_map.dtRecord = obj.dtRecord.Copy();
                        win_map.Show();

                    }));


            }

        }
        catch (Exception ex)
        {
            // Any parsing failure ends here: only the exception message is logged, and nothing is
            // shown.
            DataLog objLog = new DataLog();
            objLog.GeneralLog(ex.Message); 
        }
    }

    /// <summary>
    /// Writes the single byte 06 back on the shared port.
    /// </summary>
    private void SendACK()
    {
        byte[] OutData = Util.HexStringToByteArray("06");
        port.Write(OutData,0,OutData.Length);
      
    }
}
