/*
 * Receives a quote-delimited, semicolon-separated result message on the shared serial port and
 * stores each numeric field as an observation. port_DataReceived logs and shows every chunk and
 * collects hex text in msg until a frame opens with 22 and ends with 0A. It can also send sendData
 * once when the device replies 06 while isTransfer is set. Insert decodes the frame, takes the lab
 * number and a fixed slice of fields, and saves one reading per non-empty field through
 * Mac_Observation.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.Text;

public class PentraDF120
{

    private System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();

    /// <summary>
    /// sendData, isTransfer and startIndex drive the single reply in port_DataReceived; once
    /// startIndex is 1, nothing more is sent.
    /// </summary>
    string sendData = "";
    bool isTransfer = false;
    int startIndex = 0;
    string _RequestCode = "";

    public string RacNo;
    /// <summary>
    /// This is an int; Insert declares its own string Prefix, which hides it.
    /// </summary>
    public int Prefix;
    public string Pos;
    public void load()
    {


        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
        Machine = Util.getApp("Machine");
    }
    private string msg = "";
    string Machine = "";

    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {

        if (!port.IsOpen)
            return;

        int bytes = port.BytesToRead;
        byte[] buffer = new byte[bytes];
        port.Read(buffer, 0, bytes);
        string str = Util.ByteArrayToHexString(buffer).Trim();
        DataLog dlog = new DataLog();
        dlog.GeneralLog(str);
        GlobalData.DisplayData(str);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(str));

        msg = msg.Trim() + " " + str.Trim();
        msg = msg.Trim();
        // Only a chunk that is exactly the hex pair 06 triggers the reply. sendData is framed with
        // STX (2) and ETX (3), followed by Util.computeCheckSum of sendData and CR LF, then
        // written as ASCII. The handler returns without handling the frame.
        if (isTransfer && str == "06")
        {

            DataLog objLog = new DataLog();
            objLog.strPrefix = "1234";
            if (startIndex == 0)
            {
                string tosendACk = (char)2 + sendData + (char)3 + Util.computeCheckSum(sendData) + "\r\n";

                objLog.GeneralLog(tosendACk);
                startIndex = 1;
                byte[] dataString_ = System.Text.Encoding.ASCII.GetBytes(tosendACk);
                port.Write(dataString_, 0, dataString_.Length);
                return;
            }
        }
        // Frames start with hex 22, a double quote, and end with 0A, a line feed. msg is cleared
        // before Insert, so the next frame starts fresh.
        if (!msg.StartsWith("22"))
            msg = "";
        if (msg.StartsWith("22") && msg.EndsWith("0A"))
        {

            string strResult = msg;
            msg = "";
            this.Insert(strResult);

        }



    }


    public void Insert(string Data)
    {
        DataLog objLog = new DataLog();
        Mac_Observation objOb = new Mac_Observation();
        // The machine name is read again from settings on each insert.
        Machine = Util.getApp("Machine");
        try
        {

            objLog.strPrefix = "IN";
            objLog.GeneralLog(Data.ToString());

            // The control pairs are removed from the hex text, which is then decoded, and its
            // double quotes are stripped.
            Data = Data.Replace("05", "").Replace("04", "");
            Data = Util.HexString2Ascii(Data);

            Data = Data.Replace("\"", "");
            // The lab number is the fifth ';' field of the whole decoded text, read before the
            // slice below is taken.
            string Prefix = Data.Split(';')[4].Trim();
            // Fixed offsets: the first 105 characters and the last 1597 are skipped. A decoded
            // message shorter than 1702 characters throws, and the exception is logged.
            int length = Data.Length - 1702;


            // For example, a 2000-character text gives a length of 298, which keeps characters 105
            // through 402.
            Data = Data.Substring(105, length);

            string[] dataStr = Data.Split(';');

            if (Prefix != "")
            {
                objOb.LabNo = Prefix;
                objOb.Machine = Machine;

                // Each non-empty value becomes Param Machine_n, where n is its 1-based position,
                // so empty fields still advance the numbering. Readings are rounded to one
                // decimal.
                for (int i = 0; i < dataStr.Length; i++)
                {
                    string str = dataStr[i].Trim();
                    if (str != "")
                    {

                        objOb.Reading = Util.GetString(Math.Round(Util.GetDouble(str), 1));
                        objOb.Param = Machine + "_" + (i + 1);

                        objOb.AddRecord();
                    }
                }                
            }
            // Rows are inserted only when at least one qualified; an empty lab number leaves none.
            if (objOb.dtRecord.Rows.Count > 0)
            {
                objOb.Insert();
            }
        }
        catch (Exception ex)
        {
            // Failures, including a message that is too short, are logged by objLog under the IN
            // prefix.
            objLog.GeneralLog(ex.ToString());

            
        }


    }

}
