/*
 * Links a host to an analyzer on the shared serial port, both receiving result and query sessions
 * and sending test orders. port_DataReceived collects incoming bytes as space-separated hex text
 * in msg. It acknowledges ENQ and complete frames, and gathers a session in MsgData until it
 * starts with ENQ (05) and ends with EOT (04), then hands it to Insert. Insert unwraps the frames,
 * stores R results through Mac_Observation and, on a Q record, calls sendMachineParam. That method
 * queues an order in sendData, sets isTransfer and writes ENQ; each ACK from the analyzer then
 * makes the handler send the next frame, and EOT once sendData is empty.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Data;
using System.Text.RegularExpressions;

public class AdviaImmulite
{

    public string RacNo;
    public string Pos;
    SerialPort port = new SerialPort();
    /// <summary>
    /// Hex text received since the last recognised piece; cleared whenever a piece moves into
    /// MsgData or an ACK arrives.
    /// </summary>
    string msg = "";
    string Machine = "";
    /// <summary>
    /// Order text still to be framed; it shrinks by 240 characters per ETB frame and becomes empty
    /// after the final ETX frame.
    /// </summary>
    string sendData = "";
    bool isTransfer = false;
    private string _RequestCode = "";
    /// <summary>
    /// Frame number written before each outgoing frame's text; it counts 1 to 7, wraps to 0, and is
    /// set back to 1 when an order starts or a transfer is aborted.
    /// </summary>
    int Prefix = 1;
    /// <summary>
    /// Space-separated hex of the current inbound session, from ENQ up to EOT.
    /// </summary>
    string MsgData = "";
    private DataLog dlMsgLog = new DataLog();
  

    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";


        GlobalData.OpenPort();
        // The handler is attached to the shared GlobalData.comPort, so it must come after this
        // assignment.
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;

        #region 解码

        int bufferSize = 240;

        byte[] readBuffer = new byte[bufferSize];

        // Read fills at most 240 bytes, and any unfilled tail of the buffer stays zero.
        port.Read(readBuffer, 0, bufferSize);

        // Removing "00" drops those zero bytes, leaving the hex pairs of what actually arrived.
        string readString = Util.ByteArrayToHexString(readBuffer).Replace("00", "").Trim();

        msg = msg.Trim() + " " + readString.Trim();
        msg = msg.Trim();

        dlMsgLog.GeneralLog("AdviaImmulite:".PadLeft(15, ' ') + Util.HexString2Ascii(readString));

        // A lone ENQ opens a session and is answered with ACK; the test is an exact match, so ENQ
        // arriving with further bytes falls through.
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

        }
        else if (msg.Contains("06"))
        {
            msg = "";
            MsgData = "";
        }
        #endregion
        MsgData = MsgData.Trim();

        #region 发送订单
        if (isTransfer)
        {
            // Only a chunk that is exactly ACK advances the transfer; any other reply aborts it
            // below.
            if (readString == "06")
            {
                if (sendData.Length == 0)
                {
                    GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));

                    byte[] d = Util.HexStringToByteArray("04");
                     dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                    port.Write(d, 0, d.Length);

                    isTransfer = false;
                }
                else if (sendData.Length > 240)
                {
                    string text = Prefix + sendData.Substring(0, 240);
                    Prefix++;
                    if (Prefix > 7) Prefix = 0;
                    sendData = sendData.Substring(240);

                    text = Convert.ToChar(0x02) + text + Convert.ToChar(0x17);

                    text = text + Util.computeCheckSum(text) + "\r\n";

                     dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + text);

                    GlobalData.DisplayDataReading(text);

                    byte[] buffer = Encoding.ASCII.GetBytes(text);

                    port.Write(buffer, 0, buffer.Length);
                }
                else
                {
                    string text = Prefix + sendData;
                    Prefix++;
                    if (Prefix > 7) Prefix = 0;

                    text = Convert.ToChar(0x02) + text + Convert.ToChar(0x03);

                    text = text + Util.computeCheckSum(text) +"\r\n";

                    GlobalData.DisplayDataReading(text);
                   dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + text);

                    byte[] buffer = Encoding.ASCII.GetBytes(text);

                    port.Write(buffer, 0, buffer.Length);

                    sendData = "";
                }

            }
            else
            {
                // A reply other than ACK ends the exchange with EOT and resets the transfer state,
                // so the next order starts again at frame 1.
                byte[] d = Util.HexStringToByteArray("04");
                port.Write(d, 0, d.Length);

                isTransfer = false;
                sendData = "";
                Prefix = 1;
            }

        }
        #endregion

        // Anything gathered that did not begin with ENQ is dropped, so MsgData only ever holds a
        // session from its start.
        if (!MsgData.StartsWith("05"))
        {
            MsgData = "";
            msg = "";
        }
        // A full session goes to Insert, which also clears MsgData.
        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
        {
            GlobalData.DisplayData(Util.HexString2Ascii(MsgData));

            Insert(MsgData);


        }



    }


    public void Insert(string Data)
   {

        try
        {
            MsgData = "";
            // Removes the ENQ and EOT bytes while the text is still hex; in space-separated pairs
            // these patterns match whole bytes.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            // Every frame ends with CR LF, so each split item is one frame; the loop bound skips
            // the last item, which follows the final CR LF.
            string[] a1 = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");

            Data = "";
            for (int i = 0; i < a1.Length-1; i++)
            {
                if (a1[i].Length < 5) continue;
                // Substring(2, Length - 5) drops STX and the frame number at the front and ETX/ETB
                // plus two checksum characters at the end. Concatenating the bodies rejoins
                // records that ETB frames split apart; a 20-character frame contributes its 15
                // characters from index 2.
                Data +=a1[i].Substring(2,a1[i].Length-5);
            }
            a1 = Data.Split('\r');

            string LabNo = "", value = "", TestName = "";
            Mac_Observation objMac = new Mac_Observation();
            for (int i = 0; i < a1.Length; i++)
            {
                if (a1[i].StartsWith("O|"))
                {
                    // LabNo is the first ^ component of field 2 and carries over to the R records
                    // that follow.
                    LabNo = a1[i].Split('|')[2].Trim().Split('^')[0];
                }
                else if (a1[i].StartsWith("R|"))
                {
                    try
                    {
                        // A record too short for these indexes throws, and only that record is
                        // logged and skipped.
                        TestName = a1[i].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                        value = a1[i].Split('|')[3].Split('/')[0].Trim();
                        objMac.LabNo = LabNo;
                        objMac.Machine = Machine;
                        objMac.Param = Machine + "_" + TestName;
                        objMac.Suffix = "";
                        objMac.Reading = value;
                        objMac.AddRecord();
                    }
                    catch (Exception recEx)
                    {
                        DataLog dlRec = new DataLog();
                        dlRec.strPrefix = "error";
                        dlRec.GeneralLog(recEx.GetBaseException().ToString());
                    }
                }
                else if (a1[i].StartsWith("Q|"))
                {

                    // Field 2 such as "^123" gives LabNo "123"; when field 2 is empty, a LabNo
                    // from an earlier record is kept.
                    if (a1[i].Split('|')[2] != "")
                        LabNo = a1[i].Split('|')[2].Split('^')[1].Trim();

                    if (LabNo.Trim() != "")
                        sendMachineParam(LabNo);
                }
            }

            // Rows are written only when at least one R record was added.
            if (objMac.dtRecord.Rows.Count > 0)
                objMac.Insert();

        }
        catch (Exception ex)
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "error";
            dl.GeneralLog(ex.GetBaseException().ToString());
        }
    }

    /// <summary>
    /// Builds one O record from the assay numbers GlobalData.getOrder returns and starts the
    /// exchange by writing ENQ; framing happens later in port_DataReceived as ACKs arrive.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        _RequestCode = RequestCode;
        DataTable dt = GlobalData.getOrder(RequestCode);

        StringBuilder sbQueryParam = new StringBuilder();
        StringBuilder sbTestNo = new StringBuilder();

        for (int i = 0; i < dt.Rows.Count; i++)
        {
            // Assays are joined with a backslash between them, so rows TSH and FT4 give
            // "^^^TSH^\^^^FT4^"; with no rows the field stays empty.
            if (dt.Rows.Count - 1 == i)
                sbTestNo.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^");
            else
                sbTestNo.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^\\");

        }

        // This order text is stored as-is and framed later with a frame number, STX/ETX and a
        // checksum.
        sbQueryParam.Append("O|1|" + RequestCode + "||" + sbTestNo.ToString() + "|R|19931011091233|19931011091233\r");
        sendData = sbQueryParam.ToString();
        DataLog dl = new DataLog();
        dl.strPrefix = "Order";
        dl.GeneralLog(sendData);
        // Both are set before ENQ is written, so the analyzer's ACK finds isTransfer true and the
        // first frame is numbered 1.
        Prefix = 1;
        isTransfer = true;

        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));

        byte[] c = Util.HexStringToByteArray("05");

        port.Write(c, 0, c.Length);
         dlMsgLog.GeneralLog("Host:".PadLeft(15,' ') + Util.HexString2Ascii("05"));
    }

    //发送ACK
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] txdata = Util.HexStringToByteArray("06");
        port.Write(txdata, 0, txdata.Length);
    }
}
