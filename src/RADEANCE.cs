/*
 * Receives results from an analyzer over the shared serial port, acknowledging every chunk, and
 * saves each concentration as an observation row. port_DataReceived builds a hex buffer that must
 * begin with a 00 byte and hands it to Insert once it ends with four CR LF pairs. Insert splits
 * the decoded text into pages and lines. It reads the parameter from the third line after a
 * Calibrated line, the lab number from PATIENT ID and the reading from CONC.:, then saves the
 * collected rows. objMac is a field, so its LabNo and Param carry over to later frames.
 */
using System;
using System.Data;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Windows.Forms;

public class RADEANCE
{
      SerialPort port = new SerialPort();
      DataTable dtRef = null;
      string msg = "";
      string Machine = "";
      Mac_Observation objMac = new Mac_Observation();
    public void load()
    {
        Machine = Util.getApp("Machine");
        // Set in GlobalData before OpenPort opens the port.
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
                // ACK (06) goes out for every chunk, whether or not it completes a frame.
                SendACK();

                msg = msg.Trim() + " " + str.Trim();
                msg = msg.Trim();
                // A buffer whose first byte is not 00 is dropped, so a frame is kept only if its
                // first chunk starts with 00.
                if (!msg.StartsWith("00")) { msg = ""; } 
              
                if(msg.StartsWith("00") && msg.EndsWith("0D 0A 0D 0A 0D 0A 0D 0A"))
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
                    
                    int num;
                    if (array2[j].Contains("Calibrated"))
                    {
                        num = j + 3;
                        // E.g. a line "1) GLU mg/dL" three lines below gives Machine + "_GLU". The
                        // parse throws if that line is missing, has no ')', or is shorter than
                        // three characters after the ')'.
                        objMac.Param =Machine+"_"+ array2[num].ToString().Split(new char[]{')'})[1].Trim().Substring(0, 3);
                    }
                    else if (array2[j].Contains("PATIENT ID"))
                    {
                        objMac.LabNo = array2[j].Replace("PATIENT ID:", "").Trim();
                    }

                    else if (array2[j].Contains("CONC.:"))
                    {
                        // E.g. "CONC.: 98.40 mg/dL" gives " 98.40" from the six-character cut,
                        // then "98.40" after Trim.
                        objMac.Reading = array2[j].Replace("CONC.:", "").Replace("\n", "").Substring(0, 6).Trim();
                        if (objMac.LabNo != "")
                        {
                            objMac.AddRecord();
                        }
                    }

                }
            }

            if (objMac.dtRecord.Rows.Count >0)
            {
                objMac.Insert();
                // dtRecord outlives Insert calls, so it is emptied once its rows have been saved.
                objMac.dtRecord.Rows.Clear();
               
               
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
