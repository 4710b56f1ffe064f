/*
 * Acts as the host on a serial link to an analyser, using the ASTM handshake of ENQ, ACK and EOT
 * around framed records. The DataReceived handler acknowledges each incoming unit and collects the
 * session as hex text, then passes a full ENQ…EOT session to Insert. Insert stores each R result
 * through Mac_Observation, and on a Q query calls sendMachineParam. sendMachineParam loads the
 * order, fills sendData and writes ENQ, after which the handler answers every analyser ACK with
 * the next frame and ends with EOT. All of these steps share the instance fields.
 */
using DataServer;
using System;

public class CobasC311_Immuno
{
    private System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();
    /// <summary>
    /// Hex text of bytes received since the last recognised unit; a frame can arrive over several
    /// reads, so it builds up here until it forms an ENQ, a whole STX…CR LF frame or an EOT.
    /// </summary>
    private string msg = "";
    private string Machine = "";
    private string sendData = "";
    private bool isTransfer = false;
    private string _RequestCode = "";
    /// <summary>
    /// Frame number put in front of each sent frame; it runs 1 to 7, then wraps to 0, and is reset
    /// to 1 when a send starts or aborts.
    /// </summary>
    private int Prefix = 1;
    public string RacNo;
    public string Pos;
    /// <summary>
    /// Space-separated hex of the current incoming session, starting with the ENQ token 05; Insert
    /// gets it once it also ends with 04.
    /// </summary>
    private string MsgData = "";
    DataLog dlMsgLog = new DataLog();

    #region Run Software
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        // Runs the parser once on empty input; no record type can match, so nothing is stored or
        // sent.
        Insert("");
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

        // Bytes become hex pairs such as 02 31 48, so every check below compares hex text, not
        // characters.
        string data = Util.ByteArrayToHexString(buffer).Trim();
        msg = msg.Trim() + " " + data.Trim();
        msg = msg.Trim();
        dlMsgLog.GeneralLog("CobasC311:".PadLeft(15, ' ') + Util.HexString2Ascii(data));
        if (msg == "05")
        {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
        {
            // Only a complete frame, from STX to CR LF, is acknowledged; a partial one waits in
            // msg for later reads.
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
            // An ACK, such as the analyser's reply to a host frame, empties both receive buffers.
            msg = "";
            MsgData = "";
        }

        MsgData = MsgData.Trim();
        if (isTransfer)
        {
            byte[] bData;
            // The send session continues only if this chunk is exactly one ACK.
            if (data == "06")
            {
                if (sendData.Length == 0)
                {
                    GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                    bData = Util.HexStringToByteArray("04");
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                    port.Write(bData, 0, bData.Length);
                    isTransfer = false;
                }
                else
                {
                    string str;
                    // Long text is split, with ETB (23) ending every frame but the last; e.g. 300
                    // characters go out as 240 with ETB, then 60 with ETX on the next ACK.
                    if (sendData.Length > 240)
                    {
                        str = Prefix  + sendData.Substring(0, 240);
                        Prefix++;
                        if (Prefix > 7)
                            Prefix = 0;

                        sendData = sendData.Substring(240);

                        str = Convert.ToChar(2).ToString() + str + Convert.ToChar(23).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + str + Convert.ToChar(23).ToString())+"\r\n";
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + str);
                        GlobalData.DisplayDataReading(str);
                        bData = System.Text.Encoding.ASCII.GetBytes(str);
                        port.Write(bData, 0, bData.Length);
                    }
                    else
                    {
                        str = Prefix + sendData;
                        Prefix++;
                        if (Prefix > 7)
                            Prefix = 0;

                        str = Convert.ToChar(2).ToString() + str + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + str + Convert.ToChar(3).ToString()) + "\r\n";
                        GlobalData.DisplayDataReading(str);
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + str);
                        bData = System.Text.Encoding.ASCII.GetBytes(str);
                        port.Write(bData, 0, bData.Length);

                        sendData = "";
                    }
                }
            }
            else
            {
                // Any other reply ends the send session with EOT and drops the order without
                // retrying it.
                bData = Util.HexStringToByteArray("04");
                port.Write(bData, 0, bData.Length);
                isTransfer = false;
                sendData = "";
                Prefix = 1;
            }
        }

        // Data outside a session opened by ENQ is discarded, along with any partial frame in msg.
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
        #region Simulator (a sample query session of the analyser, kept for reference)

        System.Text.StringBuilder sb3 = new System.Text.StringBuilder();
        sb3.Append("05 02 31 48 7C 5C 5E 26 7C 7C 7C 48 37 36 30 30 5E 31 7C 7C 7C 7C 7C 68 6F 73 74 7C 54 53 52 45 51 5E 52 45 41 4C 7C 50 7C 31 0D 50 7C 31 0D 51 7C 31 7C 5E 5E 30 2F 20 20 20 20 20 20 20 20 20 20 20 20 31 37 30 36 30 34 31 39 34 34 2F 30 2F 2F 30 30 34 2F 52 31 2F 52 7C 7C 7C 7C 7C 7C 7C 7C 7C 7C 4F 0D 4C 7C 31 7C 4E 0D 03 44 38 0D 0A 04");

        #endregion

        // Any exception, e.g. a short record lacking a field, is swallowed, and results staged
        // before it are then not written.
        try
        {
            MsgData = "";
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);

            // Every frame ends with CR LF, so the split leaves an empty last entry, which the loop
            // skips.
            string[] s = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            Data = "";
            for (int j = 0; j < s.Length - 1; j++)
            {
                // Drops STX and the frame number in front, and ETX or ETB plus two checksum
                // characters behind; e.g. an 11-character frame keeps 6 characters from index 2.
                // Joining the pieces rejoins records split across frames.
                Data += s[j].Substring(2, s[j].Length - 5);
            }

            string[] m_pMsg = Data.Split('\r');
            string LabNo = "";
            Mac_Observation machine = new Mac_Observation();
            for (int i = 0; i < m_pMsg.Length;i++ )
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
                    // For a query, the code after the first / in field 2 is the request code, and
                    // rack and position are the fifth and sixth ^ components; the reply starts at
                    // once and later records are ignored.
                    LabNo = (m_pMsg[i]).Split('|')[2].Split('/')[1].Trim();
                    RacNo = (m_pMsg[i]).Split('|')[2].Split('^')[4].Trim();
                    Pos = (m_pMsg[i]).Split('|')[2].Split('^')[5].Trim();
                    sendMachineParam(LabNo);
                    break;
                }
            }
            
            if (machine.dtRecord.Rows.Count > 0)
                 machine.Insert();
        }
        catch
        {
        }

        
    }
    #endregion

    #region Send Machine Parameter
    public void sendMachineParam(string RequestCode)
    {

        string sampleType = "";
        _RequestCode = RequestCode;

        System.Data.DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + EscapeSql(Machine) + "','" + EscapeSql(RequestCode) + "','') ");
        System.Text.StringBuilder sbParam = new System.Text.StringBuilder();
        System.Text.StringBuilder sbParam2 = new System.Text.StringBuilder();
        string pName = "";
        string patientID = "";
        string age = "";
        string gender = "";
        // Each row adds one test as ^^^code^, joined by \; e.g. codes 10 and 20 give
        // ^^^10^\^^^20^. Patient fields come from the last row and stay empty if no row is found.
        for (int i = 0; i < dt.Rows.Count; i++)
        {
            if (dt.Rows.Count - 1 == i)
                sbParam2.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^");
            else
                sbParam2.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^\\");

            pName = dt.Rows[i]["Pname"].ToString();
            patientID = dt.Rows[i]["PatientID"].ToString();
            age = dt.Rows[i]["Age"].ToString();
            gender = dt.Rows[i]["Gender"].ToString();
        }

        sbParam.Append("H|\\^&*|||PowerLink||||||TSDWN^REPLY|||\r");
        sbParam.Append("P|1|||||||||||||||||||||||||||||||||\r");
        // The request code is left-padded to 22 characters, and the rack and position come from
        // the query.
        sbParam.Append("O|1|"+RequestCode.PadLeft(22,' ')+"|0^"+RacNo+"^"+Pos+"^^S1^SC|" + sbParam2.ToString() + "|R||||||A||||1||||||||||O|||||\r");
        sbParam.Append("C|1|L|" + pName.Trim() + "^" + patientID + "^" + age + "^" + gender + "^|G\r");
        sbParam.Append("L|1|N\r");

        // The frame number and the transfer flag are set before ENQ goes out, so the analyser's
        // ACK finds the send session ready.
        sendData = sbParam.ToString();
        new DataLog() { strPrefix = "Order" }.GeneralLog(sendData);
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
        // Escaping keeps quotes in the value from ending the quoted SQL argument; null becomes an
        // empty string.
        return MySql.Data.MySqlClient.MySqlHelper.EscapeString(value);
    }
    #endregion

    #region Send ACK
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));

        byte[] bData = Util.HexStringToByteArray("06");
        port.Write(bData, 0, bData.Length);
    }
    #endregion
}
