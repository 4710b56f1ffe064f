/*
 * Receives results from a serial analyzer. port_DataReceived ACKs every chunk and appends its hex
 * to msg. Once msg runs from ENQ to EOT, it hands msg to Insert, which turns the text into one
 * Mac_Observation row per '%'-separated result and saves them in a single call.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;
using System.Data;

public class BiomEriuxvidas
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
        port.DataReceived += port_DataReceived;
    }

    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        try
        {
            if (!port.IsOpen)
                return;
            int bytes = port.BytesToRead;
            byte[] comBuffer = new byte[bytes];
            port.Read(comBuffer, 0, bytes);
            string strReadHex = Util.ByteArrayToHexString(comBuffer).Trim();
            GlobalData.DisplayData(strReadHex);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(strReadHex));
            SendACK();
            // Input is kept whatever it starts with. A message is passed on only when the whole
            // buffer begins with ENQ and ends with EOT, after which msg is cleared.
            msg = msg.Trim() + " " + strReadHex.Trim();
            msg = msg.Trim();
            if (msg.StartsWith("05") && msg.EndsWith("04"))
            {
                Insert(msg);
                msg = "";
            }
        }
        catch (Exception ex)
        {
            DataLog dlMsgLog = new DataLog();
            dlMsgLog.strPrefix = "Exception";

            dlMsgLog.GeneralLog(ex.Message);

        }
    }
    public void Insert(string Data)
    {
        msg = "";
        System.Text.StringBuilder filecontent = new StringBuilder();
        try
        {
            // Framing bytes are removed as hex tokens before conversion, so only record text
            // reaches the split.
            Data = Data.Replace("05", "").Replace("04", "").Replace("FD", "");
            Data = Data.Replace("02", "").Replace("03", "").Replace("04", "").Replace("1E", "").Trim();
            Data = Util.HexString2Ascii(Data.Trim());
            // Fields 2, 9 and 13 of each part give lab number, parameter and reading, after the
            // two-letter field prefixes and the listed unit strings are removed. Every part adds a
            // row. A part with fewer than 14 '|' fields throws, and the catch logs it without
            // saving any of the batch.
            string[] lines = Data.Split('%');
            string leftSet = "";
            string param = "";
            string result = "";
            Mac_Observation objMac = new Mac_Observation();
            for (int i = 0; i <= lines.Length - 1; i++)
            {
                leftSet = lines[i].Split('|')[2].Replace("pi", "").Replace("pn","").Trim();
                param = lines[i].Split('|')[9].Replace("rn", "").Trim();
                result = lines[i].Split('|')[13].Replace("qn", "").Replace("uUI/ml", "").Replace("3 IS", "").Trim().Replace("ng/ml", "").Trim().Replace("ug/dl", "").Trim().Replace("pmol/l", "").Replace("ug/l", "").Replace("IU/ml", "").Replace("U/ml", "").Replace("IU/ml", "").Replace("3IS", "").Replace("ng/dl","").Replace("pg/ml", "").Trim();
                                
                objMac.LabNo = leftSet;
                objMac.Machine = Machine; ;
                objMac.Param =Machine +"_"+ param;
                objMac.Suffix = "";
                objMac.Reading = result;
                objMac.AddRecord();
            }
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog dlMsgLog = new DataLog();
            dlMsgLog.strPrefix = "Exception";

            dlMsgLog.GeneralLog(ex.Message);
        }
    }

  

    private void SendACK()
    {
        byte[] sendBuffer = Util.HexStringToByteArray("06");
        port.Write(sendBuffer, 0, sendBuffer.Length);
    }
    
}
