/*
 * Reads printed text lines from an analyzer over the shared serial port and turns them into
 * results that a user maps to a sample. port_DataReceived collects hex text in msg until the text
 * ends with LF (0A) and sends no acknowledgement. Insert then converts the text to ASCII, takes
 * the sample number and the "name = value" lines, and opens a win_Map_Barcode window with the
 * collected rows on the UI thread. SampleID is a field, so a sample number read in one call still
 * applies to result lines that arrive in later calls.
 */
using MySql.Data.MySqlClient;
using System;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;

public class Accurex
{
    SerialPort port = new SerialPort();

    private string msg = "";
    private string Machine = "";
    private string SampleID = "";
    Mac_Observation objMac = new Mac_Observation();
    DataLog dlMsgLog = new DataLog();

    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "CHECK";
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += port_DataReceived;
    }

    int i = 0;
    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            if (port.IsOpen)
            {
                int bytes = port.BytesToRead;
                byte[] buffer = new byte[bytes];
                port.Read(buffer, 0, bytes);
                string data = Util.ByteArrayToHexString(buffer).Trim();

                dlMsgLog.GeneralLog(data);

                if (!(msg.StartsWith("32") && msg.EndsWith("0A")))
                {
                    {
                        GlobalData.DisplayData(data);
                        GlobalData.DisplayDataReading(Util.HexString2Ascii(data));

                        msg = msg.Trim() + " " + data.Trim();
                        msg = msg.Trim();

                        DataLog dlAcc = new DataLog();
                        dlAcc.strPrefix = "StartUP";
                        dlAcc.GeneralLog(msg);
                        dlAcc.GeneralLog(msg.Length.ToString());
                        dlAcc.GeneralLog("NEXT");
                        

                        // Both branches do the same thing: accumulated text ending in LF is parsed
                        // and msg is cleared.
                        if (msg.StartsWith("32 30") && msg.EndsWith("0A"))
                        {
                            dlAcc.strPrefix = "StartUP3230";
                            Insert(msg);                            
                            msg = "";
                        }
                        else
                        {
                            if (msg.EndsWith("0A"))
                            {
                                dlAcc.strPrefix = "Start0A";
                                Insert(msg);                                
                                msg = "";       
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
             DataLog dlMsgLog = new DataLog();
            dlMsgLog.strPrefix = "Exception";
            dlMsgLog.GeneralLog(ex.GetBaseException().ToString());
        }
    }

    public void Insert(string Data)
    {
        msg = "";
        try
        {
            
            Data = Util.HexString2Ascii(Data);
            // Strips the ESC '!' printer control sequence, with or without a trailing NUL, before
            // splitting into lines on LF.
            Data = Data.Replace(((char)27).ToString() + "!" + ((char)0), "").Replace(((char)27).ToString() + "!", "");
            string[] strMsg = Regex.Split(Data, "\n");
            Data = "";
            objMac = new Mac_Observation();
            for (int i = 0; i <= strMsg.Length - 1; i++)
            {         
                if (strMsg[i].Contains("Sample number:"))
                {
                    // Kept in the field, so results in later chunks are tied to this sample number
                    // until another one is printed.
                    SampleID = strMsg[i].Replace("Sample number:", " ").Trim();
                }            

                if (strMsg[i].Contains("="))
                {
                    // The first five characters hold the assay name and '='; the rest, with unit
                    // text and LOW removed, is the reading. For "GLU = 95 mg/dL" the assay is
                    // "GLU" and the reading is "95". A '=' line shorter than five characters
                    // throws and lands in the catch block.
                    String AssayNo = strMsg[i].Substring(0, 5).Replace("=", "").Trim();                  

                    objMac.Machine = Machine;
                    objMac.LabNo = SampleID;
                    objMac.Param = Machine + "_" + AssayNo;
                    Data = strMsg[i].Substring(5, strMsg[i].Length - 5).Replace("mgdL", "").Replace("mmolL", "").Replace("LOW", "").Replace("mmol/L", "").Replace("mg/dL", "").Replace("mEq/L", "").Trim();

                    

                    objMac.Reading = Data;
                    // Empty readings are not recorded.
                    if (Data != "")
                    {
                        objMac.AddRecord();
                    }
                }
            }

            if (objMac.dtRecord.Rows.Count > 0)
            {
                // Rows are not saved here. A copy goes to the mapping window, which is created
                // through Invoke on GlobalData.txtAsciiData so it runs on that control's UI
                // thread.
                EventHandler handler = new EventHandler(delegate(object o, EventArgs e)
                {
                    DataServer.win_Map_Barcode win = new DataServer.win_Map_Barcode();
                    win.dtRecord = objMac.dtRecord.Copy();
                    win.txtSampleID.Text = SampleID;
                    win.Show();
                });
                GlobalData.txtAsciiData.Invoke(handler);
            }
        }
        catch (Exception ex)
        {
            DataLog dlEvvobex = new DataLog();
            // Only when parsing throws are the rows collected so far saved directly.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
                dlEvvobex.GeneralLog("INSERT");
            }           
            dlEvvobex.strPrefix = "Ex";
            dlEvvobex.GeneralLog(ex.Message);
        }
    }
}
