/*
 * Host side of an ASTM serial exchange with an analyser. Incoming ENQ, CR LF-terminated frames and
 * EOT are acknowledged and collected as hex, and a full session goes to Insert. Insert stores R
 * results via Mac_Observation or, for a Q query, has sendMachineParam build an order and send ENQ.
 * Unlike the size-based split, the order goes out one record per frame: strIndex counts records
 * sent, each analyser ACK brings the next, and EOT follows the last.
 */
using DataServer;
using System;

using System.Text;
public class Cobase411
{
    private System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();
    private string msg = "";
    private string Machine = "";
    private string sendData = "";
    private bool isTransfer = false;
    private string _RequestCode = "";
    private int preFix = 1;
    public string RacNo;
    public string Pos;
    private int _starIndex = 0;
    private int Prefix = 1;
    /// <summary>
    /// Index of the next record of sendData to send; reset to 0 when the transfer ends or aborts.
    /// </summary>
    private int strIndex = 0;
    private string MsgData = "";
    DataLog dlMsgLog = new DataLog();
    private StringBuilder sbOrder;

    #region Run Software
    public void load()
    {
        Machine = Util.getApp("Machine");
        // Runs the parser once on empty input; no record type matches, so nothing is stored or
        // sent.
        Insert("");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;

        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
    }

    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;

        int iBytesToRead = port.BytesToRead;

        byte[] buffer = new byte[iBytesToRead];
        port.Read(buffer, 0, iBytesToRead);

        string data = Util.ByteArrayToHexString(buffer).Trim();
        msg = msg.Trim() + " " + data.Trim();
        msg = msg.Trim();
        dlMsgLog.GeneralLog("Cobase411".PadLeft(15, ' ') + Util.HexString2Ascii(data));
        // Reads are buffered in msg as hex pairs until a full ENQ, frame or EOT is present, and
        // each is acknowledged.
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
            // An ACK received here, e.g. for a host frame, clears both receive buffers.
            msg = "";
            MsgData = "";
        }

        MsgData = MsgData.Trim();
        if (isTransfer)
        {
            byte[] bData;
            // Only a read that is exactly one ACK advances the send; any other reply aborts it
            // below.
            if (data == "06")
            {
                // Records are split on LF. For the four records built by sendMachineParam this
                // gives 4 entries, each still ending in CR, so the last one is also a complete
                // record.
                string[] m_pMsg = sendData.Split('\n');

                // After every entry is sent, the next ACK gets EOT and the counters and buffer are
                // reset.
                if (m_pMsg.Length == strIndex)
                {

                    GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                    bData = Util.HexStringToByteArray("04");
                    Prefix = 1;
                    strIndex = 0;
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                    port.Write(bData, 0, bData.Length);
                    isTransfer = false;
                    sendData = "";
                }
                else
                {
                    string str;

                    // Sends entry strIndex with the frame number in front; numbers run 1 to 7 and
                    // then wrap to 0.
                    str = Prefix + sendData.Split('\n')[strIndex];
                    Prefix++;
                    if (Prefix > 7)
                        Prefix = 0;
                    strIndex++;

                    // Every record is a final frame, ending with ETX, checksum and CR LF; the
                    // checksum input spans STX through ETX.
                    str = Convert.ToChar(2).ToString() + str + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + str + Convert.ToChar(3).ToString()) + "\r\n";
                    GlobalData.DisplayDataReading(str);
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + str);
                    bData = System.Text.Encoding.ASCII.GetBytes(str);
                    port.Write(bData, 0, bData.Length);
                }
            }
            else
            {
                // Any reply other than a single ACK ends with EOT and resets the send state,
                // without retrying.
                bData = Util.HexStringToByteArray("04");
                port.Write(bData, 0, bData.Length);
                isTransfer = false;
                sendData = "";
                Prefix = 1;
                strIndex = 0;
            }
        }

        // Input outside a session opened by ENQ is dropped, together with any partial frame.
        if (!MsgData.StartsWith("05"))
        {
            MsgData = "";
            msg = "";
        }

        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
        {
            GlobalData.DisplayData(Util.HexString2Ascii(MsgData));


            Insert(MsgData);
        }
    }
    #endregion

    #region SQL Insert
    public void Insert(string Data)
    {
        // A sample query session of the analyser, kept for reference; Data is what gets parsed.
        StringBuilder sb3 = new StringBuilder();
        sb3.Append("05 ");
        sb3.Append("02 31 48 7C 5C 5E 26 7C ");
        sb3.Append("7C 7C 7C 7C 7C 7C 70 7C ");
        sb3.Append("7C 50 7C 7C 0D 03 30 20 ");
        sb3.Append("0D 0A 02 32 51 7C 31 5C ");
        sb3.Append("5C 32 30 31 35 38 37 36 ");
        sb3.Append("36 52 32 5E 30 5E 31 5E ");
        sb3.Append("06 53 41 4D 50 4C 45 5E ");
        sb3.Append("4E 4F 02 4D 41 4C 7C 7C ");
        sb3.Append("41 4C 4C 7C 78 7C 7C 7C ");
        sb3.Append("7C 7C 7C 4F 0D 03 20 46 0D 0A 02 33 4C 7C 31 0C ");
        sb3.Append("03 33 43 0D 0A 04 ");
        try
        {
            MsgData = "";
            // Removes ENQ and EOT bytes and converts the hex to text; each CR LF-terminated frame
            // then loses STX, the frame number, ETX or ETB and the checksum.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] s = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            Data = "";
            for (int j = 0; j < s.Length - 1; j++)
            {
                Data += s[j].Substring(2, s[j].Length - 5);
            }

            // Split on CR, each element is one record whose first field gives its type.
            string[] m_pMsg = Data.Split('\r');
            string LabNo = "";
            Mac_Observation machine = new Mac_Observation();

            for (int i = 0; i < m_pMsg.Length; i++)
            {
                if ((m_pMsg[i]).StartsWith("O|"))
                {
                    LabNo = (m_pMsg[i]).Split('|')[2].Trim();
                }
                else if ((m_pMsg[i]).StartsWith("R|"))
                {
                    // The test code is the fourth ^ component of field 2 up to any /; the reading
                    // is field 3 up to any /.
                    string Parm = (m_pMsg[i]).Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                    string Result = (m_pMsg[i]).Split('|')[3].Split('/')[0].Trim();

                    machine.LabNo = LabNo;
                    machine.Machine = Machine;
                    machine.Param = Machine + "_" + Parm;
                    machine.Suffix = "";
                    machine.Reading = Result;
                    machine.AddRecord();
                }
                else if ((m_pMsg[i]).StartsWith("Q|"))
                {
                    // In this layout the request code, rack and position are the second, third and
                    // fifth ^ components of field 2; the reply starts at once and later records
                    // are skipped.
                    LabNo = (m_pMsg[i]).Split('|')[2].Split('^')[1].Trim();
                    RacNo = (m_pMsg[i]).Split('|')[2].Split('^')[2].Trim();
                    Pos = (m_pMsg[i]).Split('|')[2].Split('^')[4].Trim();
                    sendMachineParam(LabNo);
                    break;
                }
            }

            // Staged results are written only when at least one R record was parsed.
            if (machine.dtRecord.Rows.Count > 0)
            {
                machine.Insert();
            }
        }
        catch (Exception s)
        {
            // Logs the innermost exception; results staged before it are not written.
            new DataLog() { strPrefix = "Error" }.GeneralLog(s.GetBaseException().ToString());
        }
    }
    #endregion

    #region Send Machine Parameter
    public void sendMachineParam(string RequestCode)
    {
        _RequestCode = RequestCode;

        // Both values pass through EscapeSql before going into the quoted CALL arguments.
        System.Data.DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + EscapeSql(Machine) + "','" + EscapeSql(RequestCode) + "','') ");


        System.Text.StringBuilder sbParam = new System.Text.StringBuilder();
        System.Text.StringBuilder sbParam2 = new System.Text.StringBuilder();

        // Each row adds ^^^code^, with \ between tests, e.g. ^^^10^\^^^20^ for codes 10 and 20.
        for (int i = 0; i < dt.Rows.Count; i++)
        {
            if (dt.Rows.Count - 1 == i)
                sbParam2.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^");
            else
                sbParam2.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^\\");
        }
        // Records end with CR LF so the handler can split them on LF into one frame each; the last
        // record ends with CR only, so splitting leaves no empty entry.
        sbParam.Append("H|\\^&||||||||||P||\r\n");
        sbParam.Append("P|1|||||||||||||||||||||||||||||||||\r\n");
        // The O record puts rack before position, and both come from the query.
        sbParam.Append("O|1|" + RequestCode + "|" + RacNo + "^0^" + Pos + "^^SAMPLE^NORMAL|" + sbParam2.ToString() + "|R||||||N||||||||||||||Q\r\n");
        sbParam.Append("L|1|\r");

        sendData = sbParam.ToString();
        new DataLog() { strPrefix = "Order" }.GeneralLog(sendData);
        // Numbering and the transfer flag are set before ENQ, so the first ACK sends record 0;
        // strIndex was already reset when the previous transfer ended.
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] bData = Util.HexStringToByteArray("05");
        port.Write(bData, 0, bData.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }

    private static string EscapeSql(string value)
    {
        if (value == null)
            return "";
        // MySqlHelper.EscapeString escapes quotes in the value; null is mapped to an empty string
        // first.
        return MySql.Data.MySqlClient.MySqlHelper.EscapeString(value);
    }
    #endregion

    #region Send ACK
    /// <summary>
    /// Writes and logs a single ACK byte for the unit just received.
    /// </summary>
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] bData = Util.HexStringToByteArray("06");
        port.Write(bData, 0, bData.Length);
    }
    #endregion
}
