/*
 * Receives a quote-delimited, semicolon-separated result message on the shared serial port and
 * saves each numeric field as an observation. port_DataReceived logs and shows each chunk and
 * collects hex text in msg until a frame runs from 22 to 0A. While isTransfer is set, it answers
 * the device's 06 once with a framed sendData. Insert decodes the frame, reads the lab number,
 * cuts a fixed slice of fields, and stores one rounded reading per non-empty field through
 * Mac_Observation.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.Text;

public class PentraDx120
{

    private System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();

    /// <summary>
    /// These fields control the single reply in port_DataReceived; once startIndex is set to 1,
    /// sendData is not sent again.
    /// </summary>
    string sendData = "";
    bool isTransfer = false;
    int startIndex = 0;
    string _RequestCode = "";

    public string RacNo;
    /// <summary>
    /// This is an int; the string Prefix local in Insert hides it.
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
        // Only a chunk that is exactly the hex pair 06 counts. The reply is STX (2), sendData, ETX
        // (3), the checksum of sendData and CR LF, in ASCII. The handler returns before any frame
        // handling.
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
        // 22 is a double quote and 0A a line feed in hex; text that does not start with 22 is
        // discarded.
        if (!msg.StartsWith("22"))
            msg = "";
        if (msg.StartsWith("22") && msg.EndsWith("0A"))
        {
           
            // msg is copied and cleared before Insert, so a failure in Insert does not leave stale
            // text behind.
            string strResult = msg;
            msg = "";
            this.Insert(strResult);
            
        }



    }
    public void Insert(string Data)
    {
        DataLog objLog = new DataLog();
        Mac_Observation objOb = new Mac_Observation();
        // The machine name is read again from settings each time a frame is inserted.
        Machine = Util.getApp("Machine");
        try
        {

            objLog.strPrefix = "IN";
            objLog.GeneralLog(Data.ToString());

            // The control pairs are stripped from the hex text, then it is decoded and its double
            // quotes are removed.
            Data = Data.Replace("05", "").Replace("04", "");
            Data = Util.HexString2Ascii(Data);

            Data = Data.Replace("\"", "");
            // The lab number is the fifth ';' field of the full decoded text, taken before the
            // slice.
            string Prefix = Data.Split(';')[4].Trim();
            // The numbers 105 and 1702 are fixed positions in the decoded text. Data.Length must
            // be at least 1702, otherwise Substring throws and the message is lost; the error is
            // written to the log.
            int length = Data.Length - 1702;


            // For example, a decoded text of 1900 characters gives a length of 198, which keeps
            // characters 105 through 302.
            Data = Data.Substring(105, length);

            string[] dataStr = Data.Split(';');

            if (Prefix != "")
            {
                objOb.LabNo = Prefix;
                objOb.Machine = Machine;

                // The parameter number is the 1-based field position, so an empty field is skipped
                // but still uses up its number.
                for (int i = 0; i < dataStr.Length; i++)
                {
                    string str = dataStr[i].Trim();
                    if (str != "")
                    {
                        // The first field keeps one decimal and the rest keep two. A value parsed
                        // as 4.567 becomes 4.6 at index 0 and 4.57 elsewhere, before
                        // Util.GetString turns it into text.
                        if (i == 0)
                        {
                            objOb.Reading = Util.GetString(Math.Round(Util.GetDouble(str), 1));
                        }
                        else
                        {
                            objOb.Reading = Util.GetString(Math.Round(Util.GetDouble(str), 2));                        
                        }
                        objOb.Param = Machine + "_" + (i + 1);

                        objOb.AddRecord();
                    }
                }                
            }
            // Rows are saved only when there are any; an empty lab number adds none.
            if (objOb.dtRecord.Rows.Count > 0)
            {
                objOb.Insert();
            }
        }
        catch (Exception ex)
        {
            // Any error, including a message shorter than the fixed offsets, goes to the log under
            // the IN prefix.
            objLog.GeneralLog(ex.ToString());
        }
    }

}
