/*
 * Receives analyzer results over the shared serial port, acknowledging every chunk, and writes
 * each line it parses to a detail log. port_DataReceived keeps a hex buffer that must start with a
 * 00 byte and calls Insert when it ends with four CR LF pairs. Insert splits the decoded text on
 * "End of page" and then on CR. It takes the parameter three lines below "Calibrated", LabNo from
 * PATIENT ID and the reading from CONC.:, and saves the rows. objMac is shared by all calls, so
 * LabNo and Param persist from one frame to the next.
 */
using System;
using System.Data;
using System.IO.Ports;
using System.Windows.Forms;
using System.Text.RegularExpressions;

public class RADEANCEarogya
{
    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    string msg = "";
    string Machine = "";
    Mac_Observation objMac = new Mac_Observation();
    DataLog vallavex = new DataLog();
    public void load()
    {
        Machine = Util.getApp("Machine");
        vallavex.strPrefix = "Deatils";
        // The DTR flag must be set before OpenPort for it to apply to the port being opened.
        GlobalData.DtrEnable = true;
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
                int bytes2 = port.BytesToRead;
                byte[] buffer2 = new byte[bytes2];
                port.Read(buffer2, 0, bytes2);
                string str = Util.ByteArrayToHexString(buffer2).Trim();
                GlobalData.DisplayData(str);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(str));
                // Every chunk is acknowledged with 06 straight away.
                SendACK();

                msg = msg.Trim() + " " + str.Trim();
                msg = msg.Trim();
                
                // Discards the buffer whenever its first byte is not 00.
                if(!msg.StartsWith("00"))
                {
                    msg = "";
                }

                if (msg.StartsWith("00") && msg.EndsWith("0D 0A 0D 0A 0D 0A 0D 0A"))
                {
                    Insert(msg);
                    msg = "";
                }
            }
        }
        catch (Exception ex)
        {
            DataLog dlEx = new DataLog();
            dlEx.strPrefix = "Exception";
            dlEx.GeneralLog(ex.Message);
        }
    }
    public void Insert(string Data)
    {
        msg = "";
        try
        {
            Data = Util.HexString2Ascii(Data.Trim());
            string[] Msg = System.Text.RegularExpressions.Regex.Split(Data, "End of page");
            objMac.Machine = Util.getApp("Machine");

            for (int k = 0; k < Msg.Length; k++)
            {
                string[] array2 = Msg[k].Split('\r');
                for (int j = 0; j < array2.Length; j++)
                {
                    // Logs each line with its index, e.g. "4=>..."; the indexes line up with the j
                    // + 3 lookup below.
                    vallavex.GeneralLog(j+"=>"+ array2[j]);
                    int num;
                    if (array2[j].Contains("Calibrated"))
                    {
                        num = j + 3;
                        // E.g. "2) UREA" three lines down yields "URE" (first three characters
                        // after the ')'); an out-of-range index or a missing ')' throws and ends
                        // the whole parse.
                        objMac.Param =Machine+"_"+ array2[num].ToString().Split(new char[]{')'})[1].Trim().Substring(0, 3);
                        vallavex.GeneralLog("j=" + j + " Param=> " + objMac.Param + " num=> " + num + " array2[num]=> " + array2[num]);
                    }
                    else if (array2[j].Contains("PATIENT ID"))
                    {
                        objMac.LabNo = array2[j].Replace("PATIENT ID:", "").Trim();
                    }

                    else if (array2[j].Contains("CONC.:"))
                    {
                        // Keeps six characters after the label, e.g. "CONC.: 12.345 mmol" gives "
                        // 12.34", trimmed to "12.34".
                        objMac.Reading = array2[j].Replace("CONC.:", "").Replace("\n", "").Substring(0, 6).Trim();
                        // No row is added while LabNo is empty; Param is whatever the most recent
                        // Calibrated line set.
                        if (objMac.LabNo != "")
                        {
                            objMac.AddRecord();
                        }
                    }

                }
            }

            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();

                // Clears the saved rows so the next frame starts with an empty table.
                objMac.dtRecord.Clear();
            }
            
        }
        catch (Exception ex)
        {
            DataLog dlEx = new DataLog();
            dlEx.strPrefix = "Exception";
            dlEx.GeneralLog(ex.Message);
        }
    }
     
    private void SendACK()
    {
        byte[] writeBytes = Util.HexStringToByteArray("06");
        port.Write(writeBytes, 0, writeBytes.Length);
    }
    

}
