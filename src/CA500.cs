/*
 * Collects serial chunks into one hex-text frame that begins with 02 and ends with 03, then slices
 * fixed-width results out of it. load must run first: it opens the shared GlobalData port and
 * hooks port_DataReceived, which acknowledges each chunk and appends it to msg. A complete frame
 * goes to Insert, which clears msg, reads lab numbers and readings by position, and stores them
 * through objMac.
 */
using System;
using System.Data;
using System.Linq;
using System.IO.Ports;

public class CA500 
{
    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    string msg = "";
    string Machine = "";
    Mac_Observation objMac = new Mac_Observation();
    public void load() 
    {
        Machine = Util.getApp("Machine");
        GlobalData.DtrEnable = true;

        GlobalData.OpenPort();
        port = GlobalData.comPort;

        port.DataReceived +=new SerialDataReceivedEventHandler(port_DataReceived);            
    }

    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            if (!port.IsOpen) return;

            int count = port.BytesToRead;

            byte[] bbInput = new byte[count];


            port.Read(bbInput, 0, count);

            string Data = Util.ByteArrayToHexString(bbInput).Trim();
            GlobalData.DisplayData(Data);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(Data));

            // The acknowledgement goes out for every chunk read, before the buffer is checked for
            // a complete frame.
            SendACK();

            msg = msg.Trim() + " " + Data.Trim();
            msg = msg.Trim();
            // Anything before the first 02 is dropped, and with no 02 at all the buffer is
            // emptied, so stray bytes never sit in front of a frame.
            if (!msg.StartsWith("02"))
            {
                int start = msg.IndexOf("02");
                msg = start >= 0 ? msg.Substring(start) : "";
            }

            if (msg.StartsWith("02") && msg.EndsWith("03"))
            {
                Insert(msg);
            }
        }
        catch (Exception exp) 
        {
            DataLog objWriteLog = new DataLog();
            objWriteLog.strPrefix = "Exception";
            objWriteLog.GeneralLog(exp.Message);
        }
    }

    public void Insert(String Data)
    {
        msg = "";
        try
        {
           
            String[] sample = Data.Split(new string[] { "0D" }, StringSplitOptions.None);
            string LabNo = "";
            for (int j = 0; j < sample.Length; j++)
            {
                Data = sample[j].Replace("02", "").Trim();
                Data = Util.HexString2Ascii(Data);

                if (Data.Length > 50 && Data.Contains("M") && Data.Contains("^6"))
                {
                    // The lab number sits at characters 30 to 37, and results start at character
                    // 50.
                    LabNo = Data.Substring(30, 8).Trim();
                    objMac.LabNo = LabNo;
                    Data = Data.Substring(50);
                    // Each 9-character block is one result: characters 0 to 2 give the parameter
                    // code and 3 to 7 the reading with whitespace removed, while character 8 is
                    // ignored. With 23 characters after offset 50, the blocks at 0 and 9 are read,
                    // and the 5 characters left at 18 are skipped by the bound check.
                    for (int i = 9, k = 0; k < Data.Length; k += i)//9 = listing data length
                    {
                        if (k + i <= Data.Length)
                        {

                            objMac.Machine = Machine;
                            String tempdata = Data.Substring(k, i);
                            objMac.Param = Machine + "_" + tempdata.Substring(0, 3);
                            objMac.Reading = System.Text.RegularExpressions.Regex.Replace(tempdata.Substring(3, 5).Trim(), @"\s", "");
                            objMac.AddRecord();
                        }
                    }
                }
            }

            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
        }
        catch (Exception exp)
        {
            DataLog objWriteLog = new DataLog();
            objWriteLog.strPrefix = "Exception";
            objWriteLog.GeneralLog(exp.Message);
        }
    }

    private void SendACK()
    {
        
        byte[] response = Util.HexStringToByteArray("06");

        port.Write(response, 0, response.Length);

    }

}
