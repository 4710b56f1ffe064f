/*
 * Handles the host side of an ASTM serial session with an analyser. It collects ENQ, framed
 * records and EOT as hex, acknowledges each, and parses a full session into stored R results or a
 * Q query. A query is answered with an order message sent in frames of up to 240 characters, one
 * per analyser ACK, and closed with EOT. This variant takes the request code from the third ^
 * component of the query and picks sample group 2 for codes containing U. Parse errors are logged
 * under the errorinsert prefix.
 */
using DataServer;
using System;

public class CobasC311_Sampletype
{
    /// <summary>
    /// load swaps in the shared GlobalData.comPort, and all later reads and writes go through that
    /// port.
    /// </summary>
    private System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();
    private string msg = "";
    private string Machine = "";
    private string sendData = "";
    /// <summary>
    /// Set by sendMachineParam once ENQ is written; while true, each chunk read is taken as the
    /// answer to the last host frame.
    /// </summary>
    private bool isTransfer = false;
    private string _RequestCode = "";
    private int Prefix = 1;
    /// <summary>
    /// Rack and position from the last query, written back into the O record of the reply.
    /// </summary>
    public string RacNo;
    public string Pos;
    private string MsgData = "";
    DataLog dlMsgLog = new DataLog();

    #region Run Software
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;

        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
    }

    /// <summary>
    /// Each event drains whatever bytes are waiting, which may be part of a frame or several units,
    /// and updates the receive session before driving any send session.
    /// </summary>
    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int iBytesToRead = port.BytesToRead;

            byte[] buffer = new byte[iBytesToRead];
            port.Read(buffer, 0, iBytesToRead);

            string data = Util.ByteArrayToHexString(buffer).Trim();
            msg = msg.Trim() + " " + data.Trim();
            msg = msg.Trim();
            dlMsgLog.GeneralLog("COBASc311:".PadLeft(15, ' ') + Util.HexString2Ascii(data));
            // A lone ENQ starts the session and becomes its first token, which later checks use to
            // tell a session is open.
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
                // EOT closes the analyser's session; it is acknowledged, and its 04 makes the
                // completeness check below true.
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
            if (isTransfer)
            {
                byte[] bData;
                // data is only this read's hex, so an ACK that arrives together with other bytes
                // does not count.
                if (data == "06")
                {
                    // With nothing left to send, EOT ends the transfer and the flag is cleared.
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
                        if (sendData.Length > 240)
                        {
                            // The frame number goes first, e.g. 1 followed by the first 240
                            // characters, and the rest stays in sendData for the next ACK.
                            str = Prefix + sendData.Substring(0, 240);
                            Prefix++;
                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }
                            sendData = sendData.Substring(240);
                            // Frame is STX, number, text, ETB, checksum, CR LF; the checksum input
                            // runs from STX through ETB.
                            str = Convert.ToChar(2).ToString() + str + Convert.ToChar(23).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + str + Convert.ToChar(23).ToString()) + "\r\n";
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
                            {
                                Prefix = 0;
                            }
                            // The last piece ends with ETX (3), and sendData becomes empty so the
                            // following ACK brings EOT.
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
                    // A reply other than a single ACK aborts with EOT and resets the buffer and
                    // frame number.
                    bData = Util.HexStringToByteArray("04");
                    port.Write(bData, 0, bData.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                }
            }

            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }

            // Only a session running from ENQ to EOT is shown and parsed.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));


                Insert(MsgData);
            }
        }
    }
    #endregion

    #region SQL Insert
    public void Insert(string Data)
    {
        try
        {
            // Clearing MsgData here lets the next ENQ start a new session.
            MsgData = "";
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            // Splitting on CR LF gives one entry per frame and an empty tail, which the loop
            // skips.
            string[] s = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            Data = "";
            for (int j = 0; j < s.Length - 1; j++)
            {
                // Keeps text from index 2 and drops the last 3 characters, ETX or ETB and two
                // checksum characters, so record text split across frames joins again.
                Data += s[j].Substring(2, s[j].Length - 5);
            }
            string[] m_pMsg = Data.Split('\r');
            string LabNo = "";
            Mac_Observation machine = new Mac_Observation();
            for (int i = 0; i < m_pMsg.Length; i++)
            {
                if ((m_pMsg[i]).StartsWith("O|"))
                {
                    // An O record's field 2 id applies to the R records after it.
                    LabNo = (m_pMsg[i]).Split('|')[2].Trim();
                }
                else if ((m_pMsg[i]).StartsWith("R|"))
                {
                    string Parm = (m_pMsg[i]).Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                    string Result = (m_pMsg[i]).Split('|')[3].Split('/')[0].Trim();

                    machine.LabNo = LabNo;
                    machine.Machine = Machine;
                    // The stored parameter is the machine name, an underscore and the test code;
                    // each R record adds one row.
                    machine.Param = Machine + "_" + Parm;
                    machine.Suffix = "";
                    machine.Reading = Result;
                    machine.AddRecord();
                }
                else if ((m_pMsg[i]).StartsWith("Q|"))
                {
                    // The request code, rack and position are the third, fifth and sixth ^
                    // components of field 2; processing stops after the reply is started.
                    LabNo = (m_pMsg[i]).Split('|')[2].Split('^')[2].Trim();
                    RacNo = (m_pMsg[i]).Split('|')[2].Split('^')[4].Trim();
                    Pos = (m_pMsg[i]).Split('|')[2].Split('^')[5].Trim();
                    sendMachineParam(LabNo);
                    break;
                }
            }

            // Rows are written together, and only if any R record was parsed.
            if (machine.dtRecord.Rows.Count > 0)
            {
                machine.Insert();
            }
        }
        catch (Exception ex)
        {
            // Logs the full exception; rows staged before the failure are not written.
            new DataLog() { strPrefix = "errorinsert" }.GeneralLog(ex.ToString());
        }
    }
    #endregion

    #region Send Machine Parameter
    /// <summary>
    /// Builds the order reply for one request code and writes ENQ; the frames are then sent by the
    /// DataReceived handler as ACKs arrive.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        string SampleGroup = "S1";
        string sampleGroup = "1";
        _RequestCode = RequestCode.Trim();
        // A code containing U switches the O record to sample group S2 and the field value 2; any
        // other code uses S1 and 1.
        if (_RequestCode.Contains("U"))
        {
            SampleGroup = "S2";
            sampleGroup = "2";
        }
        
        // The query uses the trimmed code, but the O record below pads the code as it was passed
        // in.
        System.Data.DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + EscapeSql(Machine) + "','" + EscapeSql(_RequestCode) + "','') ");

        System.Text.StringBuilder sbParam = new System.Text.StringBuilder();
        System.Text.StringBuilder sbParam2 = new System.Text.StringBuilder();
        string pName = "";
        string patientID = "";
        string age = "";
        string gender = "";
        // Each row adds ^^^code^, with \ between tests; the patient fields keep the last row's
        // values.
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
        // Sample group appears twice: in the specimen field and again later in the record.
        sbParam.Append("O|1|" + RequestCode.PadLeft(22, ' ') + "|0^" + RacNo + "^" + Pos + "^^" + SampleGroup + "^SC|" + sbParam2.ToString() + "|R||||||A||||" + sampleGroup + "||||||||||O|||||\r");
        sbParam.Append("C|1|L|" + pName.Trim() + "^" + patientID + "^" + age + "^" + gender + "^|G\r");
        sbParam.Append("L|1|N\r");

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
        // Escaping keeps quotes in the value from ending the quoted SQL argument; null gives an
        // empty string.
        return MySql.Data.MySqlClient.MySqlHelper.EscapeString(value);
    }
    #endregion

    #region Send ACK
    /// <summary>
    /// Acknowledges the unit just received with a single ACK byte and logs it.
    /// </summary>
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));

        byte[] bData = Util.HexStringToByteArray("06");
        port.Write(bData, 0, bData.Length);
    }
    #endregion
}
