/*
 * Runs a two-way, record-based (H/P/O/R/Q/L) exchange with an analyzer over the shared serial
 * port. The receive handler joins incoming hex into msg, acknowledges each ENQ, framed line and
 * EOT, and collects them in MsgData. A full ENQ…EOT message goes to Insert, which unwraps the
 * frames, turns R records into observation rows and turns Q records into order requests.
 * sendMachineParam builds an order message and sets isTransfer; each lone ACK from the analyzer
 * then makes the handler send the next framed line, and EOT after the last. Prefix, strIndex,
 * isTransfer and lastmsg are shared by these paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Text.RegularExpressions;


public class AutQuant400
{
    SerialPort port = new SerialPort();

    /// <summary>
    /// Hex text of the chunks not yet classified; it is cleared once it is recognised as a control
    /// byte or a whole frame.
    /// </summary>
    string msg = "";
    string Machine = "";
    /// <summary>
    /// Order message being sent, one record per line. strIndex is the next line to frame, and
    /// Prefix is the frame number, running 1 to 7 and then 0.
    /// </summary>
    string sendData = "";
    /// <summary>
    /// True while an order message is being sent. sendMachineParam sets it; the closing EOT or any
    /// reply other than a lone ACK clears it.
    /// </summary>
    bool isTransfer = false;
    string _RequestCode = "";
    int Prefix = 1;
    /// <summary>
    /// Control bytes and frames of the message being received; it is kept only while it starts with
    /// ENQ (05).
    /// </summary>
    string MsgData = "";
    int strIndex = 0;
    DataLog dlMsgLog = new DataLog();

    System.Text.StringBuilder sbHash = new System.Text.StringBuilder();
    System.Text.StringBuilder sb = new System.Text.StringBuilder();

    public string RacNo,Pos;

    /// <summary>
    /// Set to 1 when a query record is followed by the L|1 terminator. sendMachineParam writes ENQ
    /// only while it is set.
    /// </summary>
    int lastmsg = 0;
  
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
            #region "Process"

            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);
            string data = Util.ByteArrayToHexString(buffer).Trim();
            msg = msg.Trim() + " " + data.Trim();
            msg = msg.Trim();
            dlMsgLog.GeneralLog("AutQuant400:".PadLeft(15, ' ') + Util.HexString2Ascii(data));
            // A lone ENQ, a frame that starts with STX and ends with CR LF, or an EOT is added to
            // MsgData and acknowledged. Text that is still mid-frame stays in msg for the next
            // event. A chunk containing 06 clears both buffers and drops any partial message.
            if (msg == "05")
            {
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
            {
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("04"))
            {
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.Contains("06"))
            {
                msg = "";
                MsgData = "";
            }
            MsgData = MsgData.Trim();
            #endregion

            if (isTransfer)
            {
                // Only a chunk that is exactly one ACK advances the transfer; data is this chunk
                // alone, not the accumulated msg.
                if (data == "06")
                {

                    // sendData ends with CR LF, so splitting on LF leaves one empty element after
                    // the last record, and Length - 1 is the record count. Example: H, P, one O
                    // and L give 5 elements, so after 4 frames strIndex is 4 and EOT is sent.
                    if (sendData.Split('\n').Length - 1 == strIndex)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] buffer1 = Util.HexStringToByteArray("04");
                        Prefix = 1; strIndex = 0;
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(buffer1, 0, buffer1.Length);
                        isTransfer = false;
                        sendData = "";
                        sbHash.Remove(0, sbHash.Length);
                    }
                    else
                    {
                        // Each split line keeps its trailing CR, so a frame is STX, frame digit,
                        // record text with CR, ETX, checksum and CR LF.
                        string data1 = Prefix + sendData.Split('\n')[strIndex];
                        Prefix++;
                        // Wraps the frame number: a frame sent with 7 leaves Prefix at 0 for the
                        // next one.
                        if (Prefix > 7) Prefix = 0;
                        strIndex++;
                        // The string passed to computeCheckSum already includes the STX and ETX.
                        data1 = Convert.ToChar(2) + data1 + Convert.ToChar(3);
                        data1 = data1 + Util.computeCheckSum(data1) + "\r\n";
                        GlobalData.DisplayDataReading(data1);
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + data1);
                        byte[] arr = System.Text.Encoding.ASCII.GetBytes(data1);
                        port.Write(arr, 0, arr.Length);
                    }
                }
                else
                {
                    // Any other reply during a transfer ends it with EOT, resets the frame state
                    // and drops the rest of the order.
                    byte[] buffer1 = Util.HexStringToByteArray("04");
                    port.Write(buffer1, 0, buffer1.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                    strIndex = 0;
                    sbHash.Remove(0, sbHash.Length);
                }
            }

            // Anything collected that does not begin with ENQ is thrown away, so the next message
            // starts clean.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }

            // The message is complete at EOT; Insert clears MsgData.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                GlobalData.DisplayData(MsgData);
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
            }





        }
    }

    public void Insert(string Data)
    {
        try
        {
            MsgData = "";

            // Removes the ENQ and EOT bytes from the hex text before decoding, so only the frames
            // remain.
            Data = Data.Replace("05", "").Replace("04", "").Trim();

            Data = Util.HexString2Ascii(Data);

            string[] arr = Regex.Split(Data, "\r\n");
            Data = "";
            // The last element is the empty text after the final CR LF, so the loop skips it. Each
            // frame loses its first two characters (STX and frame digit) and its last three (ETX
            // and the two checksum characters). Example: STX "1O|1|123" CR ETX "4A" becomes
            // "O|1|123" CR, so the records rejoin separated by CR.
            for (int i = 0; i < arr.Length - 1; i++)
            {
                Data += arr[i].Substring(2, arr[i].Length - 5);
            }
            arr = Data.Split('\r');

            string LabNo = "";
            string param = "";
            Mac_Observation obRecord = new Mac_Observation();
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i].StartsWith("O|"))
                {
                    // The lab number is the part of field 2 before the first caret; the R records
                    // that follow use it.
                    LabNo = arr[i].Split('|')[2].Split('^')[0].Trim();
                }
                else if (arr[i].StartsWith("R|"))
                {
                    // The parameter is component 3 of field 2, as in ^^^CODE, and the reading is
                    // field 3.
                    param = arr[i].Split('|')[2].Split('^')[3].Trim();
                    string reading = arr[i].Split('|')[3].Trim();

                    obRecord.LabNo = LabNo;
                    obRecord.Machine = Machine;
                    obRecord.Param = Machine + "_" + param;
                    obRecord.Suffix = "";
                    obRecord.Reading = reading;

                    obRecord.AddRecord();

                }
                else if (arr[i].StartsWith("Q|"))
                {

                    DataLog dl = new DataLog();


                    // A non-empty field 2 in the Q record replaces the lab number; otherwise the
                    // value from an earlier O record is kept.
                    if (arr[i].Split('|')[2] != "")
                    {
                        LabNo = arr[i].Split('|')[2].Trim();
                    }

                    dl.strPrefix = "Query";
                    dl.GeneralLog("Query" + LabNo);
                    if (LabNo.Trim() != "")
                    {
                        // A query followed by the L|1 terminator sets lastmsg, so sendMachineParam
                        // opens the transfer with ENQ at once.
                        if (arr[i + 1].StartsWith("L|1"))
                        {
                            lastmsg = 1;
                        }


                        // Orders accumulate in sbHash and are cleared only when a transfer ends,
                        // so repeated queries append.
                        sendMachineParam(LabNo);
                    }

                }

            }
            // Result rows are written once, after every record has been parsed.
            if (obRecord.dtRecord.Rows.Count > 0)
            {
                obRecord.Insert();
            }
        }
        catch (Exception ex)
        {

            GlobalData.DisplayDataReading(ex.ToString());
        }
    }

    public void sendMachineParam(string RequestCode)
    {
        // RequestCode may carry caret components; only the part before the first caret is used to
        // look up orders.
        _RequestCode = RequestCode;

        string lab_id = RequestCode.Split('^')[0].Trim();
        string tray_id = "";

        _RequestCode = RequestCode;

        System.Data.DataTable dt = GlobalData.getOrder(lab_id);


        string name = "";
        string pid = "";
        string age = "";
        string gender = "";
        // The header comes first, then the patient record, one O record per row from getOrder, and
        // the L terminator. With no rows, only H, P and L are sent.
        sbHash.Append("H|\\^&|||LIS|||||AQ400||1|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
        sbHash.Append("P|1||" + pid + "|||||||||||\r\n");
        for (int i = 0; i < dt.Rows.Count; i++)
        {
            if (dt.Rows.Count - 1 != i)
            {
                string Order2 = "^^^" + dt.Rows[i]["AssayNo"].ToString();

                sbHash.Append("O|1|" + RequestCode + "||" + Order2.ToString() + "|R|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||||||||1||||||||||O" + "\r\n");
            }
            else
            {
                string Order2 = "^^^" + dt.Rows[i]["AssayNo"].ToString();

                sbHash.Append("O|1|" + RequestCode + "||" + Order2.ToString() + "|R|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||||||||1||||||||||O" + "\r\n");
            }
            if (sb.ToString() == "")
                sb.Append("^^^0");

            name = dt.Rows[i]["Pname"].ToString();
            pid = dt.Rows[i]["PatientID"].ToString();
            age = dt.Rows[i]["Age"].ToString();
            gender = dt.Rows[i]["Gender"].ToString();
        }
        if (sb.ToString() == "")
            sb.Append("^^^0");
        sbHash.Append("L|1" + "\r\n");
        sendData = sbHash.ToString();




        DataLog dl = new DataLog();
        dl.strPrefix = "Order";
        dl.GeneralLog(sendData);

        // Frame numbering restarts at 1 for each order message.
        Prefix = 1;
        isTransfer = true;
        // Without lastmsg, no ENQ is written here. The next chunk from the analyzer then either
        // advances the transfer (a lone ACK) or ends it with EOT.
        if (lastmsg == 1)
        {
            GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
            byte[] buffer1 = Util.HexStringToByteArray("05");
            port.Write(buffer1, 0, buffer1.Length);
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
            lastmsg = 0;
        }
        

    }

    /// <summary>
    /// Logs the ACK, then writes the single byte to the port.
    /// </summary>
    private void SendACK()
    {

        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] buffer = Util.HexStringToByteArray("06");
        port.Write(buffer, 0, buffer.Length);
    }
}
