/*
 * Receives comma-separated results wrapped in braces from an analyzer on the shared serial port
 * and answers each one. The receive handler keeps the hex text from the first 7B byte on and
 * passes it to Insert once it ends in 7D. Insert splits on 7D, decodes each piece, stores lab
 * number, parameter and reading as observation rows, and sends a brace-wrapped reply for each
 * result. load must run before data arrives so the handler is attached to GlobalData.comPort.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Text.RegularExpressions;

public class AutoLumo2000
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    DataLog dlMsgLog = new DataLog();
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {

        if (port.IsOpen)
        {

            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);
            string data = Util.ByteArrayToHexString(buffer).Trim();
            GlobalData.DisplayData(data);
            GlobalData.DisplayData(Util.HexString2Ascii(data));
            msg = msg.Trim() + " " + data.Trim();
            msg = msg.Trim();
            // Bytes before the first 7B are discarded, and with no 7B the buffer is emptied.
            // Example: "0D 7B 31" becomes "7B 31".
            int start = msg.IndexOf("7B", StringComparison.Ordinal);
            msg = start < 0 ? "" : msg.Substring(start);

            dlMsgLog.GeneralLog("2000:".PadLeft(15, ' ') + Util.HexString2Ascii(data));

            // Completion is checked only at the end of the buffer, so several records that finish
            // in one chunk go to Insert together.
            if (msg.StartsWith("7B") && msg.EndsWith("7D"))
            {
                DataLog dl = new DataLog();
                dl.strPrefix = "Hex";
                dl.GeneralLog(msg);
                dl.GeneralLog(Util.HexString2Ascii(msg));
                Insert(msg);

                msg = "";
            }
        }
    }

    public void Insert(string Data)
    {
        try
        {
            msg = "";
            // Each piece is one record without its closing 7D; the text after the last 7D is empty
            // and fails the length test.
            string[] arr = Regex.Split(Data, "7D");
            Data = "";
            Mac_Observation obRecord = new Mac_Observation();
            for (int i = 0; i < arr.Length; i++)
            {
                string str = Util.HexString2Ascii(arr[i]);
                // Pieces of 50 characters or fewer are ignored.
                if (str.Length > 50)
                {
                    try
                    {
                    string[] raw = str.Split(',');

                    // Fields used: 2 is the lab number, 3 the parameter, 4 the barcode and 6 the
                    // reading. "[S]" is removed from the first two, and every F or f is removed
                    // from the reading.
                    obRecord.LabNo = raw[2].Replace("[S]", "").Trim();
                    obRecord.Machine = Machine;
                    obRecord.Param = Machine + "_" + raw[3].Replace("[S]", "").Trim();
                    obRecord.Suffix = "";
                    obRecord.Reading = raw[6].Replace("F", "").Replace("f", "").Trim();

                    obRecord.AddRecord();

                    string barcode = raw[4];
                    string labid = raw[2];
                    string parm = raw[3];


                    // The reply echoes the barcode, lab ID and parameter as received, so a lab ID
                    // containing "[S]" keeps it. Example: fields "B1", "[S]12" and "NA" give
                    // {5,0,B1,[S]12,[S],NA}.
                    string ACK = "{5,0," + barcode + "," + labid + ",[S]," + parm + "}";

                    SendACK(ACK);
                    }
                    catch (Exception ex)
                    {
                        // A bad record is logged and the loop goes on to the next piece; no reply
                        // is sent for it.
                        DataLog dl = new DataLog();
                        dl.GeneralLog(ex.ToString());
                    }
                }
            }
            // Rows are written in one batch after the loop; a malformed line is logged and
            // skipped.
            if (obRecord.dtRecord.Rows.Count > 0)
            {
                obRecord.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog dl = new DataLog();
            dl.GeneralLog(ex.ToString());
        }
    }

    /// <summary>
    /// Sends the reply as plain ASCII text with no framing bytes added.
    /// </summary>
    private void SendACK(string data)
    {
        dlMsgLog.GeneralLog("HOST:".PadLeft(15, ' ') + data);
        byte[] arr = System.Text.Encoding.ASCII.GetBytes(data);
        port.Write(arr, 0, arr.Length);
    }
}
