/*
 * Reads analyzer printouts from the shared serial port as hex text, assembles them into frames in
 * msg, and parses each frame into at most four observation rows for a barcode-mapping window. load
 * first runs Insert with no data, which empties msg, then opens the port through GlobalData and
 * attaches port_DataReceived. The handler appends each chunk and calls Insert once the buffer ends
 * with one of the known trailers. Insert decodes the frame, strips escape sequences, and reads the
 * patient id and the lines after ANALYZE SAMPLE. Rows are shown but not saved here, and a parse
 * error still opens the window with the rows collected up to that point.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;
using DataServer;

/// <summary>
/// Same receive loop as PSR_Daldadex. The difference is that Insert here always opens the mapping
/// window, even after a parse error.
/// </summary>
public class PSR_Daldadex_new
{
    /// <summary>
    /// load replaces this with GlobalData.comPort, the reference the handler reads from.
    /// </summary>
    SerialPort port = new SerialPort();
    /// <summary>
    /// Space-separated hex of all chunks since the last Insert or SENSACORE reset.
    /// </summary>
    string msg = "";
    string Machine = "";
    /// <summary>
    /// Kept across frames; each PATIENT ID line overwrites it, and frames without one reuse it.
    /// </summary>
    string SampleID = "";
    /// <summary>
    /// Rebuilt at the start of every parse, so each window gets only one frame's rows.
    /// </summary>
    Mac_Observation objMac = new Mac_Observation();
    DataLog dlMsgLog = new DataLog();
    int i = 0;
    public void load()
    {
        Machine = Util.getApp("Machine");
        // Called before the port is opened, so msg is already empty when the first DataReceived
        // event fires.
        Insert("");
        dlMsgLog.strPrefix = "CHECK";
        // Opening must precede the read of comPort on the next line.
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        
        try
        {

            if (port.IsOpen)
            {
                // Takes every byte available now; one printout arrives over several events.
                int bytes2 = port.BytesToRead;
                byte[] buffer2 = new byte[bytes2];
                port.Read(buffer2, 0, bytes2);
                string str = Util.ByteArrayToHexString(buffer2).Trim();
                dlMsgLog.GeneralLog(str);

                // While msg still holds a full frame that starts with ESC (1B) and ends with the
                // short trailer, new chunks are not appended.
                if (!(msg.StartsWith("1B") && msg.EndsWith("21 00 20 0A")))
                {
                    GlobalData.DisplayData(str);
                    GlobalData.DisplayDataReading(Util.HexString2Ascii(str));
                    // Exactly one space between the old and new hex keeps the multi-byte EndsWith
                    // checks aligned.
                    msg = msg.Trim() + " " + str.Trim();
                    msg = msg.Trim();
                    DataLog dlog = new DataLog();
                    dlog.strPrefix = "StartUP";
                    dlog.GeneralLog(msg);
                    dlog.GeneralLog(msg.Length.ToString());
                    dlog.GeneralLog("NEXT");
                    // Buffers whose decoded text mentions SENSACORE go to the RAWDATA log and are
                    // discarded.
                    if (Util.HexString2Ascii(msg).Contains("SENSACORE")) 
                    {
                        DataLog dl = new DataLog();

                        dl.strPrefix = "RAWDATA";
                        dl.GeneralLog(msg);
                        msg = "";
                    }
                    else
                    {

                        // After this Insert, msg is empty, so neither test below matches on the
                        // same event.
                        if (msg.StartsWith("1B") && msg.EndsWith("21 00 20 0A"))
                        {
                            dlMsgLog.GeneralLog("start with 1B and and endwith 21 00 20 0A");
                            Insert(msg);
                        }
                        if (msg.StartsWith("1B") && msg.EndsWith("0A 1B 21 00 20 0A 1B 21 00 20 0A"))
                        {
                            dlMsgLog.GeneralLog("start with 1B and and endwith 0A 1B 21 00 20 0A 1B 21 00 20 0A");
                            Insert(msg);
                        }
                        else if (msg.EndsWith("0A 1B 21 00 20 0A 1B 21 00 20 0A"))
                        {
                            // Reached for a buffer that ends in the doubled trailer without an ESC
                            // start; buffers with both were already passed to Insert above.
                            dlMsgLog.GeneralLog("end with 21 00 20 0A");
                            Insert(msg);
                        }
                    }
                }
            }
        }
        catch (Exception exc)
        {
            DataLog dlEx = new DataLog();
            dlEx.strPrefix = "Exception";
            // The innermost exception is logged, not the wrapper.
            dlEx.GeneralLog(exc.GetBaseException().ToString());
        }
    }

    /// <summary>
    /// Decodes one frame to text, collects up to four results into a new objMac, and opens
    /// win_Map_Barcode with them on the UI thread.
    /// </summary>
    public void Insert(string Data)
    {
        // Clears the receive-buffer field first, before the local builder named msg shadows it, so
        // the next chunk starts a new frame whatever happens below.
        this.msg = "";
        StringBuilder msg = new StringBuilder();
        msg.Append("1B 21 00 50 41 54 49 45 4E 54 20 49 44 3A ");
        msg.Append("30 31 34 32 33 34 0A ");
        msg.Append("1B ");
        msg.Append("21 ");
        msg.Append("00 53 45 4E 53 41 43 4F ");
        msg.Append("52 ");
        msg.Append("45 ");
        msg.Append("0A ");
        msg.Append("1B ");
        msg.Append("21 00 ");
        msg.Append("2D 2D ");
        msg.Append("2D 2D ");
        msg.Append("2D 2D ");
        msg.Append("2D 2D 2D ");
        msg.Append("2D 2D ");
        msg.Append("2D 2D ");
        msg.Append("2D 2D 2D ");
        msg.Append("2D 2D ");
        msg.Append("2D 2D 2D ");
        msg.Append("2D ");
        msg.Append("0A 1B 21 00 ");
        msg.Append("41 4E 41 ");
        msg.Append("4C 59 5A ");
        msg.Append("45 20 53 ");
        msg.Append("41 4D 50 ");
        msg.Append("4C 45 ");
        msg.Append("0A ");
        msg.Append("1B 21 ");
        msg.Append("00 2D ");
        msg.Append("2D 2D ");
        msg.Append("2D 2D 2D ");
        msg.Append("2D 2D 2D ");
        msg.Append("2D 2D ");
        msg.Append("2D 2D 2D 2D ");
        msg.Append("2D 2D 2D ");
        msg.Append("2D 2D ");
        msg.Append("2D 2D 0A ");

        msg.Append("1B ");
        msg.Append("21 00 ");
        msg.Append("4E 61 20 ");
        msg.Append("3D ");
        msg.Append("1B ");
        msg.Append("21 20 ");
        msg.Append("31 34 31 2E 36 1B 21 00 ");
        msg.Append("20 6D 6D 6F 6C 2F 4C ");
        msg.Append("1B 21 00 ");
        msg.Append("20 ");
        msg.Append("20 0A "); 

        msg.Append("1B ");
        msg.Append("21 00 ");
        msg.Append("4B 20 ");
        msg.Append("20 3D ");
        msg.Append("1B ");
        msg.Append("21 20 ");
        msg.Append("34 2E 33 36 1B 21 00 ");
        msg.Append("20 20 20 6D 6D 6F 6C 2F 4C ");
        msg.Append("1B 21 ");
        msg.Append("00 20 20 ");
        msg.Append("0A "); 

        msg.Append("1B ");
        msg.Append("21 00 ");
        msg.Append("69 43 61 ");
        msg.Append("3D 1B 21 20 ");
        msg.Append("31 2E 31 38 1B 21 00 ");
        msg.Append("20 20 20 6D 6D 6F 6C 2F 4C ");
        msg.Append("1B 21 00 ");
        msg.Append("20 20 ");
        msg.Append("0A ");

        msg.Append("1B ");
        msg.Append("21 00 ");
        msg.Append("43 6C 20 ");
        msg.Append("3D ");
        msg.Append("1B ");
        msg.Append("21 20 ");
        msg.Append("31 30 32 2E 35 1B 21 00 ");
        msg.Append("20 6D 6D 6F 6C 2F 4C ");
        msg.Append("1B 21 00 ");
        msg.Append("20 20 20 ");
        msg.Append("0A ");

        msg.Append("1B ");
        msg.Append("21 00 ");
        msg.Append("2D 2D 2D ");
        msg.Append("2D 2D 2D 2D 2D ");
        msg.Append("2D 2D 2D 2D ");
        msg.Append("2D 2D 2D 2D ");
        msg.Append("2D 2D 0A "); 

        msg.Append("1B ");
        msg.Append("21 00 ");
        msg.Append("41 70 72 ");
        msg.Append("2D 30 38 2D 31 ");
        msg.Append("37 20 20 20 ");
        msg.Append("31 31 3A ");
        msg.Append("34 38 3A 33 ");
        msg.Append("32 0A ");

        msg.Append("1B 21 ");
        msg.Append("00 20 ");
        msg.Append("5F ");
        msg.Append("20 5F 20 5F ");
        msg.Append("20 5F 20 5F ");
        msg.Append("20 5F 20 ");
        msg.Append("5F 20 5F ");
        msg.Append("20 5F 20 ");
        msg.Append("5F 20 5F ");
        msg.Append("20 5F 20 ");
        msg.Append("5F 20 5F ");
        msg.Append("20 ");
        msg.Append("0A ");
        msg.Append("1B 21 00 ");
        msg.Append("20 ");
        msg.Append("0A ");
        msg.Append("1B 21 ");
        msg.Append("00 20 ");
        msg.Append("0A "); 

            try
            {

                Data = Util.HexString2Ascii(Data);
                // ESC ! NUL is removed before ESC !, so no NUL is left behind in the text.
                Data = Data.Replace("\x1b!\0", "").Replace("\x1b!", "");
                // Splits on LF; the loop below never reaches the piece after the last LF.
                string[] arrData = System.Text.RegularExpressions.Regex.Split(Data, @"\n");
                Data = "";
                // 150 is only a starting value; result lines are read only after ANALYZE SAMPLE
                // sets intFlag and IntCheckSampleID.
                int intFlag = 150;
                int IntCheckSampleID = 0;
                objMac = new Mac_Observation();

                for (int j = 0; j <= arrData.Length - 2; j++)
                {

                    if (arrData[j].Contains("PATIENT ID:"))
                    {
                        // The label is swapped for a space and trimmed away, e.g. "PATIENT
                        // ID:0042" gives "0042".
                        SampleID = arrData[j].Replace("PATIENT ID:", " ").Trim();

                    }
                    else if (arrData[j].Contains("ANALYZE SAMPLE"))
                    {
                        // Moves past the line under the header; after the loop's j++, reading
                        // resumes two lines below it, and every later index is at least intFlag.
                        j = j + 1;
                        intFlag = j;
                        IntCheckSampleID = 1;
                    }
                    else if (j >= intFlag && IntCheckSampleID == 1)
                    {
                        if (arrData[j].Contains("*"))
                        {
                            // The four-row limit is tested per line, not per '*' part.
                            if (objMac.dtRecord.Rows.Count >= 4)
                                break;
                            String[] arrArraystring = arrData[j].Split('*');
                            for (int i1 = 0; i1 < arrArraystring.Length; i1++)
                            {
                                // A part shorter than five characters makes Substring throw,
                                // sending control to the catch block.
                                string Param = arrArraystring[i1].Substring(0, 5).Replace("=", "").Trim();
                                objMac.Machine = Machine;
                                objMac.LabNo = SampleID;
                                objMac.Param = Machine + "_" + Param;
                                // E.g. "K  = 4.2 mmolL" gives Param "K" and Reading "4.2".
                                objMac.Reading = arrArraystring[i1].Substring(5, arrArraystring[i1].Length - 5).Replace("mgdL", "").Replace("mmolL", "").Replace("LOW", "").Trim();
                                objMac.AddRecord();
                            }
                        }
                        else
                        {
                            if (objMac.dtRecord.Rows.Count >= 4)
                                break;
                            string Param1 = arrData[j].Substring(0, 5).Replace("=", "").Trim();
                            objMac.Machine = Machine;
                            objMac.LabNo = SampleID;
                            objMac.Param = Machine + "_" + Param1;
                            // This branch also removes "mmol/L" and "mg/dL" before trimming.
                            objMac.Reading = arrData[j].Substring(5, arrData[j].Length - 5).Replace("mgdL", "").Replace("mmolL", "").Replace("LOW", "").Replace("mmol/L", "").Replace("mg/dL", "").Trim();
                            objMac.AddRecord();
                        }
                    }

                }
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    // The serial event runs on a worker thread, so the form is built through
                    // Invoke on a UI control.
                    GlobalData.txtAsciiData.Invoke(new EventHandler(delegate
                    {
                        win_Map_Barcode obj = new win_Map_Barcode();
                        // Copy detaches the window's table from objMac.
                        obj.dtRecord = objMac.dtRecord.Copy();
                        obj.txtSampleID.Text = SampleID;
                        obj.Show();

                    }));
                }
            }
            catch (Exception ex)
            {
                DataLog dlEx = new DataLog();

                dlEx.strPrefix = "Ex";
                dlEx.GeneralLog(ex.Message);
                // Opens the window from the catch as well, with the rows gathered before the
                // error; that table may be empty.
                GlobalData.txtAsciiData.Invoke(new EventHandler(delegate
                {
                    win_Map_Barcode obj = new win_Map_Barcode();
                    obj.dtRecord = objMac.dtRecord.Copy();
                    obj.txtSampleID.Text = SampleID;
                    obj.Show();

                }));
            }
    }
  
}
