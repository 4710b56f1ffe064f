/*
 * Reads electrolyte results from the shared serial port. It acknowledges each chunk and buffers
 * hex text until the buffer starts with 02 and ends with 03. Insert converts the data to
 * space-separated ASCII tokens. Tokens 0, 1 and 2 are stored as NA, K and CL readings for the
 * sample ID found in token 3, and the rows are inserted directly.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Windows.Forms;

public class Electrolytemolq
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    string LabNo = "", Param = "", Reading = "";
    Mac_Observation objObs = new Mac_Observation();

    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen == false)
            return;
        int n = port.BytesToRead;
        byte[] buf = new byte[n];
        port.Read(buf, 0, n);
        string received = Util.ByteArrayToHexString(buf).Trim();
        GlobalData.DisplayData(received);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(received));
        SendACK();
        msg = msg.Trim() + " " + received.Trim();
        msg = msg.Trim();
        // A buffer that does not begin with 02 is discarded.
        if (!msg.StartsWith("02"))
        {
            msg = "";
        }
        if (msg.StartsWith("02") && msg.EndsWith("03"))
        {
            // msg is cleared after Insert so the next frame starts fresh.
            Insert(msg);
            msg = "";
        }
    }
    public void Insert(string Data)
    {
        try
        {

            msg = "";
            // Removes the framing pairs from the hex text before the header is skipped.
            Data = Data.Replace("02", "").Replace("03", "").Trim();
            // Drops the first 23 characters of hex text before converting the rest to ASCII.
            string data = Util.HexString2Ascii(Data.Substring(23));
            string[] tokens = data.Split(' ');
            string[] token = Data.Split(' ');
            List<string> valList = new List<string>();
            // Repeated spaces would produce empty tokens, so those are dropped. This keeps the
            // readings and the sample ID at fixed indices.
            foreach (string s in tokens)
            {
                if(!string.IsNullOrEmpty(s))
                valList.Add(s);
            }
            tokens = valList.ToArray();
            string SampleID = "";
            string Param = "";
            string reading = "";
            Mac_Observation objMac = new Mac_Observation();

            // The sample ID is token 3. With fewer than four tokens this throws, and the exception
            // text is shown on the display.
            SampleID = tokens[3].Trim();
            DataLog dl = new DataLog();
            dl.strPrefix = "LOGLOOP";
            // Only indices 0 to 2 produce rows. The loop stops before the last token.
            for (int i = 0; i < tokens.Length - 1; i++)
            {
            // Each token is logged with its index under the LOGLOOP prefix.
            dl.GeneralLog(i + " " + tokens[i]);
                if (i == 0)
                {
                    Param = "NA".Trim();
                    reading = tokens[i].Replace("mmol/L", "").Replace("\r", "");

                    objMac.LabNo = SampleID;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + Param;
                    objMac.Suffix = "";
                    objMac.Reading = reading;
                    if (objMac.Reading != "")
                        objMac.AddRecord();
                }
                else if (i == 1)
                {
                    Param = "K".Trim();
                    reading = tokens[i].Replace("mmol/L", "").Replace("\r", "");

                    objMac.LabNo = SampleID;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + Param;
                    objMac.Suffix = "";
                    objMac.Reading = reading;
                    if (objMac.Reading != "")
                        objMac.AddRecord();
                }
                else if (i == 2)
                {
                    Param = "CL".Trim();
                    reading = tokens[i].Replace("mmol/L", "").Replace("\r", "");

                    objMac.LabNo = SampleID;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + Param;
                    objMac.Suffix = "";
                    objMac.Reading = reading;
                    if (objMac.Reading != "")
                        objMac.AddRecord();
                }

            }
            // Unlike the other serial readers, these rows go straight to Insert without the
            // mapping window.
            if (objMac.dtRecord.Rows.Count > 0)
                objMac.Insert();
        }
        catch (Exception ex)
        {
            // Exception text is written to the reading display instead of a log file.
            GlobalData.DisplayDataReading(ex.ToString());
        }
    }
    private void SendACK()
    {
        byte[] data = Util.HexStringToByteArray("06");
        port.Write(data, 0, data.Length);
    }
}
