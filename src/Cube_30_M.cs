/*
 * Reads ESR readings from an analyser that starts each record with '>'. port_DataReceived shows
 * every chunk on screen and keeps the hex text in msg only while it begins with '>'. Once a CR
 * byte has arrived, it passes the text to Insert. Insert converts the text, splits it on '>' and
 * stores one reading per record through Mac_Observation. Nothing is written back to the port.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Globalization;


public class Cube_30_M
{
    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    string msg = "";
    string Machine = "";
    Mac_Observation objMac = new Mac_Observation();
    public void load()
    {

        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
    }
    void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        try
        {
            if (port.IsOpen)
            {
                int count = port.BytesToRead;
                byte[] b = new byte[count];
                //If port is open then read the data
                port.Read(b, 0, count);
                string strAck = Util.ByteArrayToHexString(b).Trim();
                GlobalData.DisplayData(strAck);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(strAck));
                msg = msg.Trim() + " " + strAck.Trim();
                msg = msg.Trim();
                // Any buffer that does not start with '>' (0x3E) is dropped, so bytes received
                // before a record start are lost.
                if (!msg.StartsWith("3E"))
                    msg = "";
                // A CR anywhere completes the message; text after it in the same chunk also goes
                // to Insert, and msg is emptied afterwards.
                if (msg.StartsWith("3E") && msg.Contains("0D"))
                {
                    Insert(msg);
                    msg = "";
                }
            }
        }
        catch (Exception ex)
        {
            DataLog dlException = new DataLog();
            dlException.strPrefix = "Exception";
            dlException.GeneralLog(ex.Message);
        }
    }
     public void Insert(string Data)
    {
        msg = "";
        try
        {

            // Drops the ENQ and EOT bytes and turns byte 0x10 into '|' (0x7C), so the fields below
            // can be split on '|'.
            Data = Data.Replace("05", "").Replace("04", "").Replace("10", "7C");
            Data = Util.HexString2Ascii(Data.Trim());
           
            string[] dataSplit = Regex.Split(Data, ">");
            
            Mac_Observation objMac = new Mac_Observation();
            string babCode = "";string conResult = ""; string dtEntry = "";
            for (int i = 0; i < dataSplit.Length; i++)
            {
                // Pieces of 7 characters or fewer, such as the empty piece before the first '>',
                // are skipped.
                if (dataSplit[i].Length > 7)
                {
                    if (dataSplit[i].Contains("QC"))
                    {
                        string tmpDt = "";
                        // In QC records the barcode starts at character 22 and runs to the first
                        // '|'.
                        babCode = dataSplit[i].Substring(22).Split('|')[0].Trim().Replace("|", "");
                        // The result is characters 10 to 13 of field 1. If field 1 is shorter than
                        // 14 characters this throws, and the outer catch then discards every row
                        // of the message.
                        conResult = dataSplit[i].Split('|')[1].Substring(10, 4).Trim();
                        try
                        {
                           // Field 1 begins with a ddMMyyHHmm timestamp, which is stored as
                           // yyyyMMddHHmmss; if it does not parse, the current time is used
                           // instead.
                           tmpDt = DateTime.ParseExact(dataSplit[i].Split('|')[1].Split(' ')[0].Trim(), "ddMMyyHHmm", System.Globalization.CultureInfo.InvariantCulture).ToString("yyyyMMddHHmmss");
                            if (string.IsNullOrEmpty(tmpDt)) tmpDt = DateTime.Now.ToString("yyyyMMddHHmmss");
                        }
                        catch (Exception exDate)
                        {
                            GlobalData.DisplayData(exDate.Message); tmpDt = DateTime.Now.ToString("yyyyMMddHHmmss");
                        }
                        objMac.dtentry = tmpDt;
                        objMac.LabNo = babCode;
                        objMac.Machine = Machine;
                        objMac.Param = Machine + "_" + "ESR";
                        objMac.Suffix = "";
                        objMac.Reading = conResult.Trim();

                        objMac.AddRecord();
                    }
                    else
                    {
                        // In other records the barcode starts at character 10, and the entry time
                        // is the moment the record is received.
                        babCode = dataSplit[i].Substring(10).Split('|')[0].Trim();
                        conResult = dataSplit[i].Split('|')[1].Substring(10, 4).Trim();
                        objMac.LabNo = babCode;
                        objMac.Machine = Machine;
                        objMac.Param = Machine + "_" + "ESR";
                        objMac.Suffix = "";
                        objMac.Reading = conResult.Trim();
                        objMac.dtentry = DateTime.Now.ToString("yyyyMMddHHmmss");
                        objMac.AddRecord();

                    }

                }
            }
            // Rows are written together only after every piece has parsed.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog dlException = new DataLog();
            dlException.strPrefix = "Exception";
            dlException.GeneralLog(ex.Message );
        }
    }
    private void SendACK()
    { }
}
