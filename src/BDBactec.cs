/*
 * Receives analyzer output on the shared serial port, acknowledges each chunk, and gathers the
 * chunks' hex text from a chunk starting with "05" until the text ends with "04". Insert turns
 * that hex back into text, trims each frame and rebuilds the records. Each O record adds a row
 * with Type "1" and a Param ending in "_ORG". Each later R record containing "MIC^" adds a Type
 * "2" row tied to that O record's lab number and code. load must run first, since it opens the
 * port and hooks the receive handler.
 */
using System;
using System.IO.Ports;

/// <summary>
/// Serial driver for a BDBactec analyzer: buffers hex-encoded bytes between a "05" start and a "04"
/// end, then parses O and R records into BectionDicion_observation rows.
/// </summary>
public class BDBactec
{
    #region BDBactec
    SerialPort port = new SerialPort();

    string msg = "";
    string Machine = "";
    string sendData = "";
    bool isTransfer = false;
    string _RequestCode = "";
    int Prefix = 1;
    public string RacNo;
    public string Pos;

    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        // DTR is set before OpenPort so it applies to the port GlobalData opens; the handler then
        // attaches to that shared port, replacing the placeholder created with the field.
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    string MsgData = "";
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;    //if not open return

        // One event may carry only part of a transmission, so each call takes just the bytes
        // waiting and the message is built up across calls in msg.
        int bytes = port.BytesToRead; //get bytes to read from incoming
        byte[] comBuffer = new byte[bytes]; //buffer to hold byte array
        port.Read(comBuffer, 0, bytes); //read bytes to buffer
        string data = Util.ByteArrayToHexString(comBuffer).Trim(); //convert bytein string

        GlobalData.DisplayData(data);//display input string.
        GlobalData.DisplayDataReading(Util.HexString2Ascii(data));//display input string.
        // An ACK goes back for every chunk, whether or not the chunk completes a message.
        SendACK();
        msg = msg.Trim() + " " + data.Trim();
        msg = msg.Trim();
        // Gathered text that does not begin with "05" is dropped, so bytes arriving before a start
        // chunk never reach Insert.
        if (!msg.StartsWith("05"))
        {
            msg = "";
        }
        if (msg.StartsWith("05") && msg.EndsWith("04"))
        {
            new DataLog { strPrefix = "BD" }.GeneralLog(Util.HexString2Ascii(msg));
            GlobalData.DisplayData(Util.HexString2Ascii(msg));
            Insert(msg);
            new DataLog { strPrefix = "portdatainsert" }.GeneralLog(msg);
            msg = "";
        }
    }
    DataLog dlMsgLog = new DataLog();
    public void Insert(string Data)
    {
        try
        {

            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            // Frames end in CR LF, so splitting on "\r\n" leaves an empty last piece that the loop
            // bound skips.
            string[] param = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");

            Data = "";
            for (int i = 0; i < param.Length - 1; i++)
            {
                // Each frame loses its first two and last three characters: the 12-character piece
                // "AB" + "O|1|x^y" + "CDE" yields "O|1|x^y". A piece under five characters throws,
                // and the whole message is only logged.
                Data += param[i].Substring(2, param[i].Length - 5);
            }

            // The last piece after the final CR is never examined, so a record is read only if a
            // CR follows it.
            param = Data.Split('\r');

            BectionDicion_observation objBact = new BectionDicion_observation();

            string labNo = "";
            string param_seq = "";
            string param_code = "";
            string param_suffix = "";
            string param_Reading = "";
            string param_type = "";

            for (int i = 0; i < param.Length - 1; i++)
            {
                if (param[i].StartsWith("O|"))
                {
                    // For "O|1|123^A^B", field 2 gives lab number "123" and code "B". Both are
                    // kept for the R records that follow.
                    labNo = param[i].Split('|')[2].Split('^')[0].Trim();
                    param_code = param[i].Split('|')[2].Split('^')[2].Trim();

                    param_type = "1";
                    objBact.Type = param_type;
                    objBact.ParamName = param_code.ToString();
                    objBact.LabNo = labNo.Trim();
                    objBact.Machine = this.Machine.Trim();
                    objBact.Param = this.Machine + "_" + "ORG".Trim();
                    objBact.Reading = param_code.Trim();

                    // The same objBact is refilled before every AddRecord, so Type is set in each
                    // branch to mark the row kind.
                    objBact.AddRecord();

                }
                if (param[i].StartsWith("R|"))
                {
                    // R records take their lab number and ParamName from the last O record, so one
                    // read before any O record gets an empty lab number.
                    if (param[i].Contains("MIC^"))
                    {
                        // For field 2 "^^^^^7", the sixth component "7" becomes the Param suffix.
                        // For field 3 "x^S^0.5", the reading is "S" and the MIC is "0.5".
                        param_seq = param[i].Split('|')[2].Split('^')[5].Trim();
                        param_suffix = param[i].Split('|')[3].Split('^')[1].Trim();
                        param_Reading = param[i].Split('|')[3].Split('^')[2].Trim();

                        objBact.LabNo = labNo.Trim();
                        objBact.Machine = this.Machine.Trim();
                        objBact.Param = this.Machine + "_" + param_seq.Trim();
                        objBact.Reading = param_suffix.Trim();
                        objBact.ParamName = param_code.Trim();
                        objBact.mic = param_Reading.Trim();
                        param_type = "2";
                        objBact.Type = param_type;

                        objBact.AddRecord();
                    }
                }
            }
            // Rows are stored only after every record has parsed; an exception midway loses the
            // rows added so far.
            if (objBact.dtRecord.Rows.Count > 0)
            {
                objBact.Insert();
            }
        }
        catch (Exception exp)
        {
            new DataLog { strPrefix = "Exception" }.GeneralLog(exp.GetBaseException().ToString());
        }
    }
    private void SendACK()
    {
        // The ACK is logged under the "Trace" prefix that load sets.
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] buff = Util.HexStringToByteArray("06");
        port.Write(buff, 0, buff.Length);
    }



    #endregion
}
