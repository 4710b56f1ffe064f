/*
 * Collects an analyzer printout from the shared serial port as space-separated hex text and turns
 * its result lines into observation rows shown in a barcode-mapping window. load reads the machine
 * name, opens the port through GlobalData and hooks port_DataReceived. That handler appends each
 * chunk to msg until the buffer ends with a known trailer, then hands it to Insert. Insert empties
 * msg, decodes the text, drops the escape sequences, and reads the patient id plus up to four
 * results that follow the ANALYZE SAMPLE line. SampleID is a field, so a printout with no PATIENT
 * ID line keeps the id of the previous one.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using DataServer;

public class PSR_Daldadex
{
    /// <summary>
    /// Overwritten in load with GlobalData.comPort; port_DataReceived reads from whatever this
    /// holds when the event fires.
    /// </summary>
    SerialPort port = new SerialPort();
    /// <summary>
    /// Hex text of every chunk since the last reset, bytes separated by single spaces, e.g. "1B 21
    /// 00 ..."; emptied by Insert and by the SENSACORE branch.
    /// </summary>
    string msg = "";
    string Machine = "";
    /// <summary>
    /// Replaced by a fresh Mac_Observation at the start of each parse, so rows never carry over
    /// from one printout to the next.
    /// </summary>
    Mac_Observation objMac = new Mac_Observation();
    DataLog dlMsgLog = new DataLog();
    int i = 0;
    /// <summary>
    /// Survives between Insert calls; it changes only when a PATIENT ID line is parsed.
    /// </summary>
    string SampleID = "";
    public void load()
    {
        // Setting used as the prefix of every parameter name, giving Machine + "_" + code.
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "CHECK";
        // The port must be opened before comPort is copied, because the handler below is attached
        // to that copied reference.
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

        // Runs Insert with no data; what matters is that Insert empties msg before it parses
        // anything.
        Insert("");
         
    }
    
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
           
            if (port.IsOpen)
            {
                // Reads every byte waiting at this moment; a frame usually spans several events,
                // so the pieces are joined in msg.
                int bytes2 = port.BytesToRead;
                byte[] buffer2 = new byte[bytes2];
                port.Read(buffer2, 0, bytes2);
                string str = Util.ByteArrayToHexString(buffer2).Trim();
                dlMsgLog.GeneralLog(str);

                // Holds off appending while msg already holds a full frame that starts with ESC
                // (1B) and ends with the short trailer.
                if (!(msg.StartsWith("1B") && msg.EndsWith("21 00 20 0A")))
                {
                    GlobalData.DisplayData(str);
                    GlobalData.DisplayDataReading(Util.HexString2Ascii(str));
                    // Trimming both sides keeps exactly one space between old and new hex, so the
                    // EndsWith tests on multi-byte trailers line up.
                    msg = msg.Trim() + " " + str.Trim();
                    msg = msg.Trim();
                    DataLog dlog = new DataLog();
                    dlog.strPrefix = "StartUP";
                    dlog.GeneralLog(msg);
                    dlog.GeneralLog(msg.Length.ToString());
                    dlog.GeneralLog("NEXT");
                    // A buffer whose decoded text contains SENSACORE is written to the RAWDATA log
                    // and dropped without parsing.
                    if (Util.HexString2Ascii(msg).Contains("SENSACORE"))
                    {
                        DataLog dl = new DataLog();

                        dl.strPrefix = "RAWDATA";
                        dl.GeneralLog(msg);
                        msg = "";
                    }
                    else
                    {

                        // Insert empties msg, so the two tests below then see an empty string.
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
            // GetBaseException logs the innermost exception, so a wrapped error shows its root
            // cause.
            dlEx.GeneralLog(exc.GetBaseException().ToString());
        }
    }

    /// <summary>
    /// Parses one hex frame: decodes it to text, splits it into lines and fills a new objMac, then
    /// shows the rows in win_Map_Barcode on the UI thread. Within this method, objMac.Insert is
    /// called only from the catch block.
    /// </summary>
    public void Insert(string Data)
    {
        StringBuilder msg = new StringBuilder();

        msg.Append("1B 21 00 43 41 4C 49 42 52 41 54 49 4F 4E 20 53 4C 4F 50 45 0A 1B ");
        msg.Append("21 00 4E 61 20 3D 1B 21 20 34 39 2E 31 32 37 1B 21 00 1B 21 00 20 0A 1B 21 00 4B 20 20 3D 1B 21 20 35 34 2E 38 32 36 1B 21 00 1B 21 00 20 20 0A 1B 21 00 69 43 61 3D 1B 21 20 32 35 2E 35 30 34 1B 21 00 1B 21 00 20 20 0A 1B 21 00 4C 69 20 3D 1B 21 20 34 33 2E 35 39 36 1B 21 00 1B 21 00 20 20 20 0A ");
        msg.Append("1B "); 
        msg.Append("21 00 46 65 62 2D 31 37 2D 31 37 20 20 20 31 30 3A 30 36 3A 31 36 0A 1B 21 00 20 5F 20 5F 20 5F 20 5F 20 5F 20 5F 20 5F "); 
        msg.Append("20 5F 20 5F 20 "); 
        msg.Append("5F 20 5F 20 5F 20 "); 
        msg.Append("5F 20 5F 20 ");
        msg.Append("0A 1B 21 ");
        msg.Append("00 20 ");
        msg.Append("0A "); 

        DataLog dlData = new DataLog();
        dlData.strPrefix = "Insert function Data";
        dlData.GeneralLog(Data);

        // this.msg is the receive-buffer field, not the local builder above; it is cleared before
        // parsing so the next chunk starts a new frame even if the parse throws.
        this.msg = "";
        try
        {

            
            Data = Util.HexString2Ascii(Data);
            // Removes the ESC ! NUL and ESC ! printer sequences; the three-character form is
            // removed first so no stray NUL is left behind.
            Data = Data.Replace("\x1b!\0", "").Replace("\x1b!", "");
            string[] arrData = System.Text.RegularExpressions.Regex.Split(Data, @"\n");
            Data = "";
            // intFlag stays at 150 until ANALYZE SAMPLE is seen; together with IntCheckSampleID,
            // it keeps lines above that header from being read as results.
            int intFlag = 150;
            int IntCheckSampleID = 0;
             objMac = new Mac_Observation();
                
                // Stops at Length - 2, so the piece after the final LF is never parsed.
                for (int j = 0; j <= arrData.Length-2; j++)
                {
                   
                    if (arrData[j].Contains("PATIENT ID:"))
                    {
                          // E.g. "PATIENT ID:12345" gives "12345"; the label becomes a space,
                          // which Trim removes.
                          SampleID = arrData[j].Replace("PATIENT ID:", " ").Trim();

                    }
                        else if (arrData[j].Contains("ANALYZE SAMPLE"))
                        {
                            // Skips the line right after the header: the loop's own j++ then moves
                            // to j + 2, and intFlag holds the skipped index, so every later line
                            // passes j >= intFlag.
                            j = j + 1;
                            intFlag = j; 
                            IntCheckSampleID = 1;
                        }
                        else if (j >= intFlag && IntCheckSampleID == 1)
                        {
                            if (arrData[j].Contains("*"))
                            {
                                // Checked once per line, so a line with several '*' parts can
                                // still push the count past four.
                                if (objMac.dtRecord.Rows.Count >= 4)
                                    break;
                                String[] arrArraystring = arrData[j].Split('*');
                                for (int i1 = 0; i1 < arrArraystring.Length; i1++)
                                {
                                    // Substring(0, 5) throws on a part shorter than five
                                    // characters, which ends the whole parse in the catch block.
                                    string Param = arrArraystring[i1].Substring(0, 5).Replace("=", "").Trim();
                                    objMac.Machine = Machine;
                                    objMac.LabNo = SampleID;
                                    objMac.Param = Machine+"_"+Param;
                                    // E.g. "Na = 141.6 mmolL" gives Param "Na" and Reading
                                    // "141.6": the first five characters lose '=' and are trimmed,
                                    // and the rest loses its unit text.
                                    objMac.Reading = arrArraystring[i1].Substring(5, arrArraystring[i1].Length-5).Replace("mgdL", "").Replace("mmolL","").Replace("LOW","").Trim();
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
                                objMac.Param =  Machine+"_"+Param1;
                                // Also strips the slash forms mmol/L and mg/dL, which the '*'
                                // branch leaves in place.
                                objMac.Reading = arrData[j].Substring(5, arrData[j].Length - 5).Replace("mgdL", "").Replace("mmolL","").Replace("LOW","").Replace("mmol/L","").Replace("mg/dL","").Trim();
                                objMac.AddRecord();
                            }
                        }
                    
                }
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    // DataReceived runs off the UI thread, so the window is created through Invoke
                    // on an existing form control.
                    GlobalData.txtAsciiData.Invoke(new EventHandler(delegate
                    {
                        win_Map_Barcode obj = new win_Map_Barcode();
                        // Copy gives the window its own table, so a later parse that replaces
                        // objMac does not change what the window shows.
                        obj.dtRecord = objMac.dtRecord.Copy();
                        obj.txtSampleID.Text = SampleID;
                        obj.Show();
                    }));
                }
        }
        catch (Exception ex)
        {
            DataLog dlEx = new DataLog();
            if (objMac.dtRecord.Rows.Count > 0)
            {
                // Rows collected before the failure are saved; the "INSERT" line is written before
                // strPrefix is set to "Ex".
                objMac.Insert();
                dlEx.GeneralLog("INSERT");
            }
            dlEx.strPrefix = "Ex";
            dlEx.GeneralLog(ex.Message);
        }
    }
     
}
