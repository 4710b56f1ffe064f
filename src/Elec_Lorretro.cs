/*
 * Reads a printer-style result stream from the shared serial port and turns the lines after a
 * SAMPLE marker into observation rows. port_DataReceived converts each chunk to hex text, logs it
 * and appends it to msg until the buffer begins and ends with the expected byte sequences. Insert
 * then strips control byte pairs, converts the buffer to ASCII, takes the patient ID and up to
 * about four results, and opens the barcode mapping window with a copy of the rows. If parsing
 * fails, the rows gathered so far are inserted directly.
 */
using System;
using System.IO.Ports;
using System.Text.RegularExpressions;

public class Elec_Lorretro
{
    SerialPort port = new SerialPort();
    /// <summary>
    /// Holds the hex text gathered across DataReceived events. It is emptied by Insert or when a
    /// SAMPLE buffer without the leading marker is discarded.
    /// </summary>
    string msg = "";
    string Machine = "";
    Mac_Observation objMac = new Mac_Observation();
    DataLog dlMsgLog = new DataLog();
    int i = 0;
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "CHECK";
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
                int n = port.BytesToRead;
                byte[] buf = new byte[n];
                port.Read(buf, 0, n);
                string received = Util.ByteArrayToHexString(buf).Trim();
                   dlMsgLog.GeneralLog(received);
                // New data is appended only while msg is not already a complete framed buffer.
                // Because Insert clears msg, a later chunk starts a fresh buffer.
                if (!(msg.StartsWith("1B 21 00") && msg.EndsWith("56 0A")))
                {
         
                    
                    GlobalData.DisplayData(received);
                    GlobalData.DisplayDataReading(Util.HexString2Ascii(received));
                   
                    // Hex pairs from successive chunks are joined with a single space, so the
                    // start and end checks can compare whole byte pairs.
                    msg = msg.Trim() + " " + received.Trim();
                   
                    msg = msg.Trim();
                    DataLog dp = new DataLog();
                    dp.strPrefix = "StartUP";
                    dp.GeneralLog(msg);
                    dp.GeneralLog(msg.Length.ToString());
                    dp.GeneralLog("NEXT");
                    // The length is counted in characters of hex text, about three per byte. So 70
                    // characters is roughly 23 bytes.
                    if (!(msg.Length < 70))
                    {
                        // A buffer containing the text SAMPLE that does not start with 1B is logged
                        // and discarded here rather than parsed.
                        if (Util.HexString2Ascii(msg).Contains("SAMPLE") && !msg.StartsWith("1B"))
                        {
                            DataLog dl1 = new DataLog();
                            dl1.strPrefix = "RAWDATA";
                            dl1.GeneralLog(msg);
                            msg = "";
                         }
                        else
                        {
                            // Parsing waits until the buffer has both the leading and trailing
                            // byte sequences and is longer than 70 characters.
                            if (msg.StartsWith("1B") && msg.EndsWith("56 0A") && msg.Length > 70)
                            {
                                dlMsgLog.GeneralLog("1B and lenght >70");
                                Insert(msg);
                            }
                        }
                    }
                }
            }
        }
        catch(Exception ex)
        {
            DataLog dp = new DataLog();
            dp.strPrefix = "Exception";
            dp.GeneralLog(ex.GetBaseException().ToString());
        }
    }
    public void Insert(string Data)
    {
        DataLog dl = new DataLog();
        dl.strPrefix = "Insert function Data";
        dl.GeneralLog(Data);
        // msg is cleared before parsing, so the next chunk starts a new buffer even if this parse
        // throws.
        msg = "";

        try
        {
            // These Replace calls act on the hex text, removing the listed byte pairs before the
            // ASCII conversion.
            Data = Data.Replace("06", "").Replace("1B", "").Replace("21", "").Replace("3A 30", "");
            Data = Util.HexString2Ascii(Data);
            string[] tokens = System.Text.RegularExpressions.Regex.Split(Data, "\n");
            Data = "";
            
            string SampleID = "";
            int sampleRow = 150;
            int start_Flag = 0;
            objMac = new Mac_Observation();
            Machine = Util.getApp("Machine");
            // The last token, the text after the final newline, is never parsed.
            for (int i = 0; i <= tokens.Length - 2; i++)
            {
                if (tokens[i].Contains("PATIENT ID"))
                {
                    // The patient ID line sets the lab number that is stored on every later row.
                    SampleID = tokens[i].Replace(" PATIENT ID:", "").Replace("PATIENT ID", "").Replace("\0","").Trim();
                }
                else
                {
                     
                    if (tokens[i].Contains("SAMPLE"))
                    {
                        // Result lines are read only after the SAMPLE line has been seen.
                        sampleRow = i;
                        start_Flag = 1;
                    }
                        else
                    {
                        if (i >= sampleRow && start_Flag == 1)
                        {
                            if (tokens[i].Contains("*"))
                            {
                                // The four-row limit is checked before each line, so a line split
                                // by * can push the count past four.
                                if (objMac.dtRecord.Rows.Count >= 4)
                                { break; }
                                string[] star_token = tokens[i].Split('*');
                                for (int x = 0; x < star_token.Length; x++)
                                {
                                    
                                    // The first five characters give the parameter name and the
                                    // rest is the reading. A segment shorter than five characters
                                    // throws, which sends control to the catch.
                                    string Param = star_token[x].Substring(0, 5).Replace("=", "").Replace("\0", "").Trim();
                                    objMac.Machine = Machine;
                                    objMac.LabNo = SampleID;
                                    objMac.Param = Machine + "_" + Param;
                                    objMac.Reading = star_token[x].Substring(5, star_token[x].Length - 5).Replace("mgdL", "").Replace("mmolL", "").Replace("LOW", "").Replace("HIGH", "").Trim();
                                    objMac.AddRecord();
                                }
                            }
                            else
                            {
                                if (objMac.dtRecord.Rows.Count >= 4)
                                { break; }
                                string Param = tokens[i].Substring(0, 5).Replace("=", "").Replace("\0", "").Trim();
                                objMac.Machine = Machine;
                                objMac.LabNo = SampleID;
                                objMac.Param = Machine + "_" + Param;
                                objMac.Reading = tokens[i].Substring(5, tokens[i].Length - 5).Replace("mgdL", "").Replace("mmolL", "").Replace("LOW", "").Replace("mmol/L", "").Replace("mg/dL", "").Replace("HIGH", "").Replace("mV", "").Trim();
                                objMac.AddRecord();
                            }
                        }
                    }
                }
            }
            if (objMac.dtRecord.Rows.Count > 0)
            {
                // Invoke runs the window creation on the thread that owns txtAsciiData. The window
                // gets a copy of the rows, and they are not inserted here.
                GlobalData.txtAsciiData.Invoke(new EventHandler(delegate
                {
                    DataLog dl1 = new DataLog();
                    dl1.strPrefix = "Insert";
                    dl1.GeneralLog("DATA is coorect");
                    DataServer.win_Map_Barcode obj = new DataServer.win_Map_Barcode();
                    obj.dtRecord = objMac.dtRecord.Copy();
                    obj.Show();
                }));
            }
        }
        catch (Exception ex)
        {
            DataLog dlexception = new DataLog();
            // On failure, any rows already parsed are inserted directly rather than shown in the
            // window.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
                dlexception.GeneralLog("INSERT");
            }
            dlexception.strPrefix = "Ex";
            dlexception.GeneralLog(ex.Message);
        }

    }
    
}
