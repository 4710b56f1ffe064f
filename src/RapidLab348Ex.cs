/*
 * Reassembles instrument reports that arrive in pieces on the shared serial port, and stores the
 * readings found in them. load takes the port from GlobalData and hooks port_DataReceived. That
 * handler reads each chunk, shows it as hex and as text, and appends it to msg as space-separated
 * hex pairs. When msg starts with the header and ends with the trailer, Insert turns it back into
 * text, splits it into lines and walks the result blocks. It adds one Mac_Observation row per
 * reading and saves them all in one batch.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;

public class RapidLab348Ex
{
    /// <summary>
    /// Replaced in load by GlobalData.comPort, so all reads and writes go through the port that
    /// GlobalData opens.
    /// </summary>
    SerialPort port = new SerialPort();
    /// <summary>
    /// Holds received bytes as hex pairs separated by single spaces, across DataReceived calls,
    /// until a whole report is present; Insert also clears it.
    /// </summary>
    string msg = "";
    /// <summary>
    /// Name from the app settings; it is stored on each row and prefixes each parameter as
    /// Machine_TestCode.
    /// </summary>
    string Machine = "";
    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        // The handler is attached only after port is reassigned; attached earlier, it would listen
        // on the discarded SerialPort.
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        // The event can still fire after the port is closed, and BytesToRead would then throw.
        if (!port.IsOpen) return;
        // Reads only what is buffered at this moment, so one report may take several events to
        // arrive; msg joins the pieces.
        int i = port.BytesToRead;
        byte[] arb = new byte[i];
        port.Read(arb, 0, i);
        string st = Util.ByteArrayToHexString(arb).Trim();

        GlobalData.DisplayData(st);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(st));

        // Trimming both sides leaves exactly one space between the old buffer and the new chunk,
        // so StartsWith and EndsWith match across chunk boundaries; for example, "2D 2D" plus "2D
        // 20" gives "2D 2D 2D 20".
        msg = msg.Trim() + " " + st.Trim();
        // When msg was empty, the join above leaves a leading space, which this Trim removes.
        msg = msg.Trim();
        // A buffer that does not begin with the report header (or a leading part of it) is thrown
        // away. Bytes that arrive before a header, or between reports, never build up.
        if (!msg.StartsWith("2D 2D 2D 20 53 69 65 6D") && !"2D 2D 2D 20 53 69 65 6D".StartsWith(msg))
        
        {
            msg = "";
        }
        // A trailer that was split across two chunks still matches once the chunks are joined; msg
        // is cleared after the report is handed to Insert.
        if (msg.StartsWith("2D 2D 2D 20 53 69 65 6D") && msg.EndsWith("0A 0A 0A 0A"))
        {
            Insert(msg);
            msg = "";
        }
    }


    public void Insert(string Data)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("2D 2D 2D 20 53 69 65 6D ");
        sb.Append("65 6E 73 20 44 69 61 67 ");
        sb.Append("6E 6F 73 74 69 63 73 20 20 33 34 38 20 2D 2D 2D ");
        sb.Append("0D 0A 42 6C 6F 6F 64 20 47 61 73 20 52 65 70 6F 72 74 0D 0A 33 34 38 2D ");
        sb.Append("42 37 33 38 20 20 30 39 3A 33 37 20 20 20 20 32 ");
        sb.Append("30 20 44 65 63 20 32 30 31 36 0D 0A 53 61 6D 70 ");
        sb.Append("6C 65 20 4E 6F 2E 20 20 20 33 36 34 34 20 20 20 ");
        sb.Append("20 20 20 53 79 72 69 6E ");
        sb.Append("67 65 0D 0A 4F 70 65 72 ");
        sb.Append("61 74 6F 72 20 49 44 20 20 20 20 0D 0A 50 61 74 ");
        sb.Append("69 65 6E 74 20 20 49 44 ");
        sb.Append("20 20 20 20 31 38 39 30 ");
        sb.Append("34 0D 0A 0D 0A 4D 65 61 ");
        sb.Append("73 75 72 65 64 20 20 20 20 20 20 33 37 20 27 43 ");
        sb.Append("0D 0A 20 20 70 48 20 20 ");
        sb.Append("20 20 20 20 20 20 20 20 37 2E 33 37 33 20 20 20 ");
        sb.Append("20 20 20 0D 0A 20 20 70 ");
        sb.Append("43 4F 32 20 20 20 20 20 ");
        sb.Append("20 20 20 20 34 36 2E 35 ");
        sb.Append("5E 20 20 20 6D 6D 48 67 0D 0A 20 20 70 4F 32 20 ");
        sb.Append("20 20 20 20 20 20 20 20 ");
        sb.Append("31 31 31 2E 38 5E 20 20 ");
        sb.Append("20 6D 6D 48 67 0D 0A 20 20 4E 61 2B 20 20 20 20 ");
        sb.Append("20 20 20 20 20 20 20 31 ");
        sb.Append("33 37 20 20 20 20 6D 6D ");
        sb.Append("6F 6C 2F 4C 0D 0A 20 20 4B 2B 20 20 20 20 20 20 ");
        sb.Append("20 20 20 20 20 34 2E 34 ");
        sb.Append("31 20 20 20 20 6D 6D 6F ");
        sb.Append("6C 2F 4C 0D 0A 20 20 43 ");
        sb.Append("6C 2D 20 20 20 20 20 20 20 20 20 20 20 31 30 30 ");
        sb.Append("20 20 20 20 6D 6D 6F 6C ");
        sb.Append("2F 4C 0D 0A 5E 20 2C 76 ");
        sb.Append("20 20 3D 20 6F 75 74 73 69 64 65 20 72 65 66 2E ");
        sb.Append("20 72 61 6E 67 65 0D 0A ");
        sb.Append("0D 0A 52 65 66 65 72 65 ");
        sb.Append("6E 63 65 20 52 61 6E 67 65 73 0D 0A 20 20 70 43 ");
        sb.Append("4F 32 20 20 20 20 20 20 20 20 20 33 32 2E 30 20 2D 20 20 34 35 2E 30 0D ");
        sb.Append("0A 20 20 70 4F 32 20 20 ");
        sb.Append("20 20 20 20 20 20 20 20 37 35 2E 30 20 2D 20 31 ");
        sb.Append("30 30 2E 30 0D 0A 0D 0A ");
        sb.Append("43 61 6C 63 75 6C 61 74 65 64 20 44 61 74 61 0D ");
        sb.Append("0A 20 20 48 43 4F 33 61 63 74 20 20 20 20 20 20 ");
        sb.Append("32 36 2E 34 20 20 20 20 ");
        sb.Append("6D 6D 6F 6C 2F 4C 0D 0A ");
        sb.Append("20 20 48 43 4F 33 73 74 64 20 20 20 20 20 20 32 ");
        sb.Append("35 2E 31 20 20 20 20 6D ");
        sb.Append("6D 6F 6C 2F 4C 0D 0A 20 ");
        sb.Append("20 42 45 28 65 63 66 29 20 20 20 20 20 20 20 31 ");
        sb.Append("2E 32 20 20 20 20 6D 6D ");
        sb.Append("6F 6C 2F 4C 0D 0A 20 20 42 45 28 42 29 20 20 20 ");
        sb.Append("20 20 20 20 20 20 30 2E ");
        sb.Append("37 20 20 20 20 6D 6D 6F ");
        sb.Append("6C 2F 4C 0D 0A 20 20 63 74 43 4F 32 20 20 20 20 ");
        sb.Append("20 20 20 20 32 37 2E 39 ");
        sb.Append("20 20 20 20 6D 6D 6F 6C ");
        sb.Append("2F 4C 0D 0A 20 20 43 61 2B 2B 28 37 2E 34 29 0D ");
        sb.Append("0A 20 20 4F 32 53 41 54 ");
        sb.Append("20 20 20 20 20 20 20 20 39 38 2E 30 20 20 20 20 ");
        sb.Append("25 0D 0A 20 20 4F 32 43 ");
        sb.Append("54 0D 0A 20 20 63 74 48 ");
        sb.Append("62 28 65 73 74 29 0D 0A 20 20 70 4F 32 2F 46 49 ");
        sb.Append("4F 32 0D 0A 20 20 70 4F ");
        sb.Append("32 28 41 2D 61 29 20 20 ");
        sb.Append("20 0D 0A 20 20 70 4F 32 28 61 2F 41 29 20 20 20 ");
        sb.Append("0D 0A 0D 0A 0D 0A 2D 2D ");
        sb.Append("2D 2D 2D 2D 2D 2D 2D 2D ");
        sb.Append("2D 2D 2D 2D 2D 2D 2D 2D ");
        sb.Append("2D 2D 2D 2D 2D 2D 2D 2D ");
        sb.Append("2D 2D 2D 2D 2D 2D 0D 0A ");
        sb.Append("0D 0A 0A 0A 0A ");
        string sample = sb.ToString();
        try
        {
            msg = "";
            Data = Util.HexString2Ascii(Data);
            string[] rec_data = Data.Split('\n');
            rec_data = Data.Split('\r');
            string _Labno = "";
            string _TestCode = "";
            string _result = "";

            // One object gathers every row of this report in dtRecord: its fields are set before
            // each AddRecord, and Insert saves the batch at the end.
            Mac_Observation objMac = new Mac_Observation();
            // True while the current line lies inside a results block.
            bool _Is10_2 = false;


            // A report with fewer than six lines throws here; the catch logs it and nothing is
            // stored.
            _Labno = rec_data[5].Replace("Patient  ID", "").Trim();
            for (int i = 6; i < rec_data.Length; i++)
            {
                // A parsed value of "side" closes the block, and the check before AddRecord keeps
                // that value from being stored.
                if (_result == "side")
                {
                    _Is10_2 = false;
                }

                // A block heading has no value of its own, so it only turns parsing on and resets
                // _result.
                if (rec_data[i].Contains("Measured") || rec_data[i].Contains("Calculated Data"))
                {
                    _Is10_2 = true;
                    _result = "";
                    continue;
                }
                // Reference ranges and corrected values share the same column layout as results.
                // They must be excluded here, or they would be stored as readings. A blank line
                // ends a block too, so the closing dashes are not read as a result.
                if (rec_data[i].Contains("Reference Ranges") || rec_data[i].Contains("Corrected") || rec_data[i].Trim() == "")
                {
                    _Is10_2 = false;
                }
                if (_Is10_2)
                {

                    // These rows are marked NotAvailable and never stored.
                    if (rec_data[i].Contains("Ca++") || rec_data[i].Contains("O2CT") || rec_data[i].Contains("ctHb(est)"))
                        _result = "NotAvailable";
                    else if (rec_data[i].Contains("pO2(A-a)(T)") || rec_data[i].Contains("pO2(a/A)(T)"))
                    {
                        // These codes are wider than ten characters, so a 15-character code column
                        // is used and the value is read from index 16 of the trimmed line.
                        _TestCode = rec_data[i].Substring(0, 15).Trim();
                        string temp = rec_data[i].Trim().Substring(16).Trim();
                        // The first space-separated token is the value, with the ^ and v flags
                        // stripped; for example, "12.3^" becomes "12.3".
                        _result = temp.Split(' ')[0].Replace("^", "").Replace("v", "").Trim();
                    }
                    // A row with a name but no value after the code column is skipped.
                    else if (rec_data[i].Trim().Length <= 11)
                        _result = "NotAvailable";
                    else
                    {
                        // Default layout: the code is in the first 10 characters and the value
                        // starts at index 11 of the trimmed line; only trimmed lines of 12
                        // characters or more reach here.
                        _TestCode = rec_data[i].Substring(0, 10).Trim();
                        string temp = rec_data[i].Trim().Substring(11).Trim();
                        _result = temp.Split(' ')[0].Replace("^", "").Replace("v", "").Trim();

                    }
                    // _result keeps its value from an earlier line when no branch above assigns
                    // it.
                    if (_result != "NotAvailable")
                    {
                        objMac.LabNo = _Labno;
                        // For example, Machine "M1" and code "ABC" give Param "M1_ABC".
                        objMac.Machine = Machine; objMac.Param = Machine + "_" + _TestCode;
                        objMac.Suffix = "";
                        objMac.Reading = _result;
                        // Rows are stored only when the report carried a non-empty lab number.
                        if (_Labno != "")
                        {
                            if (objMac.Reading != "side") { 
                                objMac.AddRecord();
                            }
                        }

                        // This is the last code parsed; setting i to the length ends the loop.
                        if (_TestCode == "pO2(a/A)(T)")
                            i = rec_data.Length;
                    }
                }
            }
            // The batch is saved only when at least one reading was added.
            if (objMac.dtRecord.Rows.Count > 0)
                objMac.Insert();
        }
        catch (Exception ex)
        {
            // Any parse failure, such as a short line making Substring throw, is logged. The whole
            // report is dropped because rows are saved only after the loop.
            DataLog dl = new DataLog();
            dl.strPrefix = "Exception";
            dl.GeneralLog(ex.Message);
        }
    }


    /// <summary>
    /// Writes the single byte 0x06 to the port.
    /// </summary>
    private void SendACK()
    {
        byte[] arb = Util.HexStringToByteArray("06");
        port.Write(arb, 0, arb.Length);
    }
}
