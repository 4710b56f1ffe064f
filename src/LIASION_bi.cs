/*
 * Serial-port host link for an analyzer that exchanges pipe-delimited H, P, O, R, Q and L records
 * using the ASCII control bytes ENQ, STX, ACK and EOT (hex 05, 02, 06, 04). load attaches
 * port_DataReceived to the shared GlobalData port. Each event appends the received bytes as hex
 * text to msg, acknowledges complete pieces, and collects them in MsgData until a message runs
 * from ENQ to EOT, which Insert then parses. Result records become Mac_Observation rows, while a
 * query record makes sendMachineParam look up pending tests, build an order message and send ENQ.
 * port_DataReceived then sends the order one frame per ACK, sharing sendData, strIndex, Prefix and
 * isTransfer with sendMachineParam.
 */
using System;
using System.IO.Ports;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.Text.RegularExpressions;

public class LIASION_bi
{
    public string RacNo;
    public string Pos;
    SerialPort port = new SerialPort();
    #region  Variables

    /// <summary>
    /// Hex text of bytes received but not yet classified; a frame that arrives in several chunks
    /// builds up here until it ends with 0D 0A.
    /// </summary>
    string msg = "";
    string Machine = "";
    string sendData = "";
    /// <summary>
    /// True from the ENQ written by sendMachineParam until EOT ends the order transfer; while it is
    /// set, each incoming chunk is treated as the reply to the last frame sent.
    /// </summary>
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// Frame number put before each order line; it counts 1 to 7 and then wraps, so after the frame
    /// numbered 7 the next one is numbered 0.
    /// </summary>
    int Prefix = 1;
    /// <summary>
    /// Hex text of the current inbound message from its ENQ onward; Insert parses it once it also
    /// ends with EOT.
    /// </summary>
    string MsgData = "";
    /// <summary>
    /// Index, into the '\n'-split lines of sendData, of the next line to send.
    /// </summary>
    int strIndex = 0;
    DataLog dlMsgLog = new DataLog();
    #endregion
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        // The first step of Insert clears MsgData, so calling it with an empty string starts the
        // session with no partial message.
        Insert("");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen)
            return;
        // Reads everything buffered at this moment; because a message may span many events, the
        // state kept in msg and MsgData joins the pieces.
        int length = port.BytesToRead;
        byte[] msgByte = new byte[length];
        port.Read(msgByte, 0, length);
        string msg1 = Util.ByteArrayToHexString(msgByte).Trim();
        msg = msg.Trim() + " " + msg1.Trim();
        msg = msg.Trim();
        dlMsgLog.GeneralLog("LIASION:" + DateTime.Now.ToString("dd:MM:yyyy , HH:mm:ss") + ":".PadLeft(15, ' ') + Util.HexString2Ascii(msg1));

        // A chunk that is only ENQ starts an inbound message; it is acknowledged and becomes the
        // start of MsgData.
        if (msg == "05")
        {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
        {
            // A frame counts as complete only when the buffer starts with STX and ends with 0D 0A;
            // until then it stays in msg and no ACK is sent.
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("04"))
        {
            // EOT is appended so that MsgData ends with 04, which lets the completion check at the
            // end of this method fire.
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.Contains("06"))
        {
            // An ACK chunk discards any inbound buffer; during an order transfer it is also the
            // go-ahead handled below.
            msg = "";
            MsgData = "";
        }
        MsgData = MsgData.Trim();
        if (isTransfer)
        {            
            // Only a chunk that is exactly ACK moves the transfer on; any other reply falls to the
            // else branch, which sends EOT and abandons the order.
            if (msg1 == "06")
            {               
                // Split('\n') leaves the '\r' at the end of each line, and sendData ends with
                // "L|1|N\r" and no '\n', so the count equals the number of records. With no
                // pending tests it is 2 (H and L): the first ACK sends H, the second sends L, and
                // the third reaches this branch and sends EOT.
                if ((sendData.Split('\n').Length) == strIndex)
                {
                    //Process End
                    GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                    byte[] data = Util.HexStringToByteArray("04");
                    Prefix = 1;
                    strIndex = 0;
                    dlMsgLog.GeneralLog("Host:" + DateTime.Now.ToString("yyyyMMddHHmmss") + ":".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                    port.Write(data, 0, data.Length);
                    isTransfer = false;
                    sendData = "";

                }
                else
                {
                    // The frame text is the frame number followed by the record, which still
                    // carries its trailing '\r'.
                    string cmd = Prefix + sendData.Split('\n')[strIndex];
                    Prefix++;
                    if (Prefix > 7)
                        Prefix = 0;
                    strIndex++;
                    // Wraps the text as STX, the text, ETX, then Util.computeCheckSum over
                    // STX+text+ETX, then "\r\n".
                    cmd = (Convert.ToChar(2) + cmd + Convert.ToChar(3) + Util.computeCheckSum(Convert.ToChar(2) + cmd + Convert.ToChar(3)) + "\r\n");
                    GlobalData.DisplayDataReading(cmd);
                    dlMsgLog.GeneralLog("Host:" + DateTime.Now.ToString("yyyyMMddHHmmss") + ":".PadLeft(15, ' ') + cmd);
                    byte[] data = System.Text.Encoding.ASCII.GetBytes(cmd);
                    port.Write(data, 0, data.Length);
                }
            }
            else
            {
                // The analyzer answered with something other than ACK, so EOT is sent and the
                // transfer state is reset.
                byte[] data = Util.HexStringToByteArray("04");
                port.Write(data, 0, data.Length);
                isTransfer = false;
                sendData = "";
                Prefix = 1;
                strIndex = 0;
                
            }
        }
        // Anything not begun by ENQ is dropped, so stray bytes or ACKs never start an inbound
        // message.
        if (!MsgData.StartsWith("05"))
        {
            MsgData = "";
            msg = "";
        }
        // A whole message runs from ENQ to EOT; it is logged as hex, shown as text and parsed.
        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
        {
            DataLog objLog = new DataLog();
            objLog.strPrefix = "Hex";
            objLog.GeneralLog(MsgData);
            GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
            Insert(MsgData);
        }       

    }
    public void Insert(string Data)
    {
        try
        {
            // Cleared first, so the next ENQ starts a new message even if the parsing below
            // throws.
            MsgData = "";
            // Removes the ENQ and EOT hex pairs before the rest is converted to characters.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            // Splits the text into transmitted frames; the piece after the last "\r\n" is excluded
            // by the loop bound.
            string[] strLIS = Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < strLIS.Length-1; i++)
            {
                // Drops the first two characters (STX and frame number) and the last three (ETX
                // and two checksum characters). For a frame of length 20, Substring(2, 15) keeps
                // indexes 2 to 16, which end with the record's own '\r'.
                Data += strLIS[i].Substring(2, strLIS[i].Length - 5);
            }
            // The joined frame bodies are split back into records on their '\r' terminators.
            strLIS = Data.Split('\r');
            string Reading = "";
            string Assay = "";
            string AssayNo = "";
            Mac_Observation objMac = new Mac_Observation();
            for (int i = 0; i < strLIS.Length; i++)
            {
                if (strLIS[i].StartsWith("O|"))//Request
                {
                    // For an O record, field 2 becomes the lab number for the R records that
                    // follow it.
                    Assay = strLIS[i].Split('|')[2].Trim();

                }
                else if (strLIS[i].StartsWith("R|"))//Result
                {
                    // The assay number is the fourth '^' component of field 2, so "^^^12" gives
                    // "12", and Param becomes Machine + "_12".
                    AssayNo = strLIS[i].Split('|')[2].Split('^')[3].Trim();
                    Reading = strLIS[i].Split('|')[3].Trim();
                    objMac.LabNo = Assay;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + AssayNo;
                    objMac.Suffix = "";
                    objMac.Reading = Reading;
                    // Rows are only collected here and are written together after the loop.
                    objMac.AddRecord();
                }
                else if (strLIS[i].StartsWith("Q|"))//Qurey
                {
                    // A Q record's field 2 is the request code; sendMachineParam starts an order
                    // transfer and parsing stops.
                    Assay = strLIS[i].Split('|')[2].Trim();                    
                    sendMachineParam(Assay);
                    break;
                }
            }
            // Results read before a Q record are still written, because this runs after the break.
            if (objMac.dtRecord.Rows.Count > 0)
                objMac.Insert();
            
        }
        catch (Exception ex) 
        {
            // A parse failure, such as a frame shorter than five characters or a record with too
            // few fields, is only logged, and rows collected so far are not written.
            DataLog objLog = new DataLog();
            objLog.strPrefix = "Error";
            objLog.GeneralLog(ex.GetBaseException().ToString());        
        }

    }
    public void sendMachineParam(string RequestCode)
    {
        // A backslash separates several codes in one query, and each becomes its own quoted item,
        // so 123\456 turns into '123','456' for the IN list below.
        _RequestCode = RequestCode.Replace("'", "''").Replace("\\", "','").Trim();
        _RequestCode = "'" + _RequestCode + "'";
        StringBuilder objSb = new StringBuilder();
        string ORF = "";
        objSb.Append("SELECT mpm.AssayNo AS AssayNo,md.LedgerTransactionNo AS PatientID,md.PName,md.Age,md.Gender,md.LabNo FROM mac_param_master pm ");
        objSb.Append("INNER JOIN mac_data md ON md.LabObservation_ID=pm.LabObservation_id  INNER JOIN mac_machineparam mpm ON mpm.Machine_ParamID=pm.Machine_ParamID  ");
        // Only tests for this machine that still have no reading (md.Reading='') are selected,
        // ordered by lab number.
        objSb.Append("AND mpm.MACHINEID='" + EscapeSql(Machine.Trim()) + "' AND md.LabNo IN (" + _RequestCode.Trim() + ") AND md.Reading='' ORDER BY md.LabNo ");
        DataTable dt = Util.getDT(objSb.ToString());
        StringBuilder sb = new StringBuilder();
        sb.Append("H|\\^&|||Host|||||Liaison||P|1|\r\n");
        // Each pending test adds a P record and an O record; with no rows only H and L are sent.
        foreach (DataRow dr in dt.Rows)
        {
            sb.Append("P|1||||DUMMY||35|F\r\n");
            sb.Append("O|1|" + dr["LabNo"].ToString() + "||^^^" + dr["AssayNo"].ToString() + "|||||||||||||||||||||\r\n");
        }
        // The last record ends with '\r' only, so the '\n' split in port_DataReceived yields no
        // empty trailing line.
        sb.Append("L|1|N\r");
        sendData = sb.ToString();
        DataLog objLog = new DataLog();
        objLog.strPrefix = "Order";
        objLog.GeneralLog(sendData);
        Prefix = 1;
        // port_DataReceived drives the transfer from here on: each ACK after this ENQ sends the
        // next frame.
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] arrMsgSend = Util.HexStringToByteArray("05");
        port.Write(arrMsgSend, 0, arrMsgSend.Length);
        dlMsgLog.GeneralLog("Host:" + DateTime.Now.ToString("yyyyMMddHHmmss") + ":".PadLeft(15, ' ') + Util.HexString2Ascii("05")); 
    }

    void SendACK()
    {
        dlMsgLog.GeneralLog("Host:" + DateTime.Now.ToString("yyyyMMddHHmmss") + ":".PadLeft(15, ' ') + Util.HexString2Ascii("06")); 
        byte[] arrMsgSend = Util.HexStringToByteArray("06");
        port.Write(arrMsgSend, 0, arrMsgSend.Length);
    }

    /// <summary>
    /// Doubles backslashes and single quotes so the value can sit inside a quoted SQL literal; null
    /// becomes an empty string.
    /// </summary>
    private static string EscapeSql(string value)
    {
        if (value == null)
            return "";
        return value.Replace("\\", "\\\\").Replace("'", "''");
    }
}
