/*
 * Receives result sessions from the shared serial port with DTR enabled, acknowledging each chunk,
 * and stores them through a Mac_Observation. port_DataReceived keeps hex text that begins with ENQ
 * and calls Insert when it ends with EOT. Insert decodes the text, reads the lab number from an O
 * record, and takes results from R records.
 */
using System;
using System.Data;
using System.IO.Ports;
public class Arkray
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

        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            if (port.IsOpen)
            {
                int iBytesToRead = port.BytesToRead;
                byte[] arrByte = new byte[iBytesToRead];
                port.Read(arrByte, 0, iBytesToRead);

                string strHex = Util.ByteArrayToHexString(arrByte).Trim();
                GlobalData.DisplayData(strHex);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(strHex));
                SendACK();

                msg = msg.Trim() + " " + strHex.Trim();
                msg = msg.Trim();
                if (msg.StartsWith("05") == false)
                    msg = "";
                if (msg.StartsWith("05") && msg.EndsWith("04"))
                {
                    Insert(msg);

                }
            }
        }
        catch (Exception ex)
        {
            DataLog d = new DataLog();
            d.strPrefix = "Exception";
            d.GeneralLog(ex.Message);
        }

    }
    public void Insert(string Data)
    {
        msg = "";
        try
        {
            // Strips the ENQ and EOT codes, then splits the decoded text into lines on LF.
            Data = Data.Replace("05", "").Replace("04", "");
            Data = Util.HexString2Ascii(Data.Trim());
            string[] strFrame = Data.Split('\n');
            string labno = "";
            string Reading = "";
            string Param = "";
            // This local table is used instead of the objMac field.
            Mac_Observation objMac = new Mac_Observation();
            // Only the first five lines are read; a message with fewer lines throws and is logged,
            // and nothing is stored.
            for (int i = 0; i < 5; i++)
            {
                // The record type is the last character of the first field, so a frame number
                // before the O still matches.
                if (strFrame[i].Split('|')[0].EndsWith("O"))
                {
                    // The lab number is the first seven characters of the order's third field; a
                    // shorter field is taken whole.
                    string specimen = strFrame[i].Split('|')[2];
                    labno = specimen.Substring(0, Math.Min(7, specimen.Length)).Trim();
                }
                else if (strFrame[i].Contains("R|"))
                {
                    // The assay is the fourth caret component of the third field; the reading is
                    // the fourth field.
                    Param = strFrame[i].Split('|')[2].Split('^')[3].Trim();
                    Reading = strFrame[i].Split('|')[3].Trim();

                    objMac.LabNo = labno;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + Param;
                    objMac.Suffix = "";
                    objMac.Reading = Reading;
                    // Results seen before any O record, or with an empty reading, are skipped.
                    if (labno != "")
                    {
                       if(objMac.Reading!="") objMac.AddRecord();
                    }
                }
            }
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
 
        }
        catch (Exception ex)
        {
            DataLog d = new DataLog();
            d.strPrefix = "Exception";
            d.GeneralLog(ex.Message);
        }

    }

    private void SendACK()
    {
        byte[] arr = Util.HexStringToByteArray("06");
        port.Write(arr, 0, arr.Length);
    }

}
