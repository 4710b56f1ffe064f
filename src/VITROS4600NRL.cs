/*
 * Runs a serial link with an analyzer. It collects the analyzer's framed transmissions, stores the
 * results they carry and answers sample queries with test orders. port_DataReceived builds a hex
 * string of the current piece in msg and of the whole ENQ-to-EOT transmission in MsgData, and
 * acknowledges each piece. A complete transmission goes to Insert, which parses its records and
 * either saves results or, on a query record, calls sendMachineParam. That method only queues the
 * order text in sendData, sends ENQ and sets isTransfer. After that, each ACK handled in
 * port_DataReceived sends the next numbered frame until EOT.
 */
using DataServer;
using DataServer.Classes;
using MySql.Data.MySqlClient;
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Data;
using System.IO.Ports;
using System.Text.RegularExpressions;

public class VITROS4600NRL
{
    #region static
    SerialPort port = new SerialPort();
    /// <summary>
    /// Hex text of bytes received since the last recognised piece, space-separated, for example "02
    /// 31 48".
    /// </summary>
    string msg = "";
    string Machine = "";
    /// <summary>
    /// Order lines separated by '\n' that go out one frame per ACK; cleared after EOT.
    /// </summary>
    string sendData = "";
    /// <summary>
    /// True from the ENQ sent in sendMachineParam until EOT is sent; while it is set, incoming ACKs
    /// drive the next frame.
    /// </summary>
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// Frame number placed before each outgoing line; it runs 1 to 7 and then wraps to 0.
    /// </summary>
    private int Prefix = 1;
    /// <summary>
    /// Hex of the whole inbound transmission, kept only while it starts with ENQ ("05").
    /// </summary>
    string MsgData = "";
    /// <summary>
    /// Index into the lines of sendData of the next line to send.
    /// </summary>
    int strIndex = 0;
    DataLog dlMsgLog = new DataLog();
    #endregion

    public string RacNo = null;
    public string Pos = null;
    public void load()
    {
        // Must run before any traffic: it opens the shared port, takes GlobalData.comPort as port
        // and hooks the receive handler.
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    /// <summary>
    /// Receiving data from the analyzer
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            // Reads everything buffered now; a frame may arrive over several events, so msg
            // accumulates until a branch below recognises it.
            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);

            string result = Util.ByteArrayToHexString(buffer).Trim();
            GlobalData.DisplayData(result);
            msg = msg.Trim() + " " + result.Trim();
            msg = msg.Trim();
            {
                dlMsgLog.GeneralLog("Vitros4600:".PadLeft(15, ' ') + Util.HexString2Ascii(result));
                // A lone ENQ opens an analyzer transmission and is acknowledged at once.
                if (msg == "05")
                {
                    this.MsgData = this.MsgData + " " + msg;
                    msg = "";
                    SendACK();
                }
                else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
                {
                    // A full frame, STX through CR LF, is added to the transmission and
                    // acknowledged; a partial frame stays in msg for the next event.
                    MsgData = MsgData + " " + msg;
                    msg = "";
                    SendACK();
                }
                else if (msg.StartsWith("04"))
                {
                    // EOT closes the transmission and gets no ACK.
                    MsgData = MsgData + " " + msg;
                    msg = "";
                }
                else if (msg.Contains("06"))
                {
                    // Any piece holding an ACK byte clears both buffers.
                    msg = "";
                    MsgData = "";
                }

                MsgData = MsgData.Trim();
                if (isTransfer)
                {
                    // Only an ACK advances the order; result holds this event's bytes alone, so
                    // the ACK must arrive in its own read.
                    if (result == "06")
                    {
                        // All lines are sent once strIndex equals the line count. sendData ends in
                        // "L|1|N\r" with no '\n', so the H, P, O and L lines give a count of 4,
                        // and EOT follows the fourth ACK.
                        if (sendData.Split('\n').Length == strIndex)
                        {
                            GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                            byte[] buff = Util.HexStringToByteArray("04");
                            // Counters reset so the next order starts again at frame 1 and its
                            // first line.
                            this.Prefix = 1;
                            this.strIndex = 0;
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                            this.port.Write(buff, 0, buff.Length);
                            this.isTransfer = false;
                            this.sendData = "";

                        }
                        else
                        {

                            // The frame number comes first: Prefix 1 and line "H|..." give
                            // "1H|...".
                            string strOrderData = this.Prefix + this.sendData.Split('\n')[this.strIndex];
                            this.Prefix++;
                            // After frame 7 the number wraps to 0, giving the sequence 1, 2, …, 7,
                            // 0, 1.
                            if (this.Prefix > 7)
                            {
                                this.Prefix = 0;
                            }
                            this.strIndex++;
                            // Framed as STX, text, ETX, a checksum over STX through ETX, then CR
                            // LF. Each text keeps the '\r' of its source line, except the last
                            // line, which has none.
                            strOrderData = Convert.ToChar(0x02) + strOrderData + Convert.ToChar(0x03) + Util.computeCheckSum(Convert.ToChar(0x02) + strOrderData + Convert.ToChar(0x03)) + "\r\n";
                            GlobalData.DisplayDataReading(strOrderData);
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + strOrderData);
                            byte[] buff = Encoding.ASCII.GetBytes(strOrderData);
                            this.port.Write(buff, 0, buff.Length);
                        }
                    }
                    else
                    {
                        // Any reply other than ACK ends the transfer with EOT and discards the
                        // rest of the order.
                        byte[] buff = Util.HexStringToByteArray("04");
                        this.port.Write(buff, 0, buff.Length);
                        this.isTransfer = false;
                        this.sendData = "";
                        this.Prefix = 1;
                        this.strIndex = 0;
                    }
                }
                // A transmission must begin with ENQ; anything else is dropped, including
                // leftovers from host-side exchanges.
                if (!MsgData.StartsWith("05"))
                {
                    MsgData = "";
                    msg = "";
                }
                // ENQ first and EOT last means a complete transmission is in hand.
                if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
                {
                    GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                    Insert(MsgData);
                }
            }
        }
    }

    /// <summary>
    /// Save result and also convert raw data to string
    /// </summary>
    /// <param name="Data"></param>
    public void Insert(string Data)
    {
        try
        {
            // MsgData is cleared first so the next transmission starts empty even if parsing
            // throws.
            MsgData = "";
            // Removes ENQ and EOT before the hex is converted to text.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            // Splits into frames on CR LF; the piece after the last CR LF is empty or partial, and
            // the loop skips it.
            string[] result = System.Text.RegularExpressions.Regex.Split(Data, "\x000d\x000a");
            Data = "";
            
            for (int t = 0; t < result.Length - 1; t++)
            {
                // Drops STX and the frame number from the front, and ETX plus two checksum
                // characters from the back. "\x021P|1\r\x03AB" has length 9, so 4 characters are
                // kept: "P|1\r".
                Data += result[t].Substring(2, result[t].Length - 5);
            }
            // Frames are joined first and then split into records on CR, so a record spread over
            // two frames comes back together.
            result = Data.Split(new char[] { '\x000d' });
            string strLabNo = "";
            Mac_Observation mysql = new Mac_Observation();
            for (int k = 0; k < result.Length; k++)
            {
                if (result[k].StartsWith("O|"))
                {
                    // O record: the lab number is the part of field 2 before the first '^', and it
                    // applies to the R records after it.
                    strLabNo = result[k].Split(new char[] { '|' })[2].Trim().Split(new char[] { '^' })[0];
                }
                else if (result[k].StartsWith("R|"))
                {
                    string pdate = "";
                    try
                    {
                        // Field 12 is the result date-time; a missing or empty field falls back to
                        // the current time.
                        pdate = result[k].Split(new char[] { '|' })[12].Trim();
                        if (string.IsNullOrEmpty(pdate))
                        {
                            pdate = DateTime.Now.ToString("yyyyMMddHHmmss");
                        }
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayData(ex.Message);
                        pdate = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    
                    mysql.dtentry = pdate;
                    string Param, Reading;
                    try
                    {
                        // The test code is the text after the first '+' in component 3 of field 2,
                        // so "^^^1.0+X+1.0" gives "X". A record too short for this is shown and
                        // skipped.
                        Param = result[k].Split(new char[] { '|' })[2].Split(new char[] { '^' })[3].Split(new char[] { '+' })[1].Trim();
                        Reading = result[k].Split(new char[] { '|' })[3].Trim();
                    }
                    catch (Exception exRec)
                    {
                        GlobalData.DisplayData(exRec.Message);
                        continue;
                    }
                    mysql.LabNo = strLabNo;
                    mysql.Machine = Machine;
                    // The stored test name is machine-prefixed: machine "M1" and code "X" give
                    // "M1_X".
                    mysql.Param = Machine + "_" + Param;
                    mysql.Suffix = "";
                    mysql.Reading = Reading;
                    mysql.AddRecord();
                }
                else if (result[k].StartsWith("Q|"))
                {
                    // Q record: the sample id is component 1 of field 2. The order is sent at
                    // once, and records after the query are not read.
                    strLabNo = result[k].Split(new char[] { '|' })[2].Trim().Split(new char[] { '^' })[1];
                    sendMachineParam(strLabNo);
                    break;
                }
            }

            // Rows gathered by AddRecord are written in one Insert call, and only when at least
            // one result was added.
            if (mysql.dtRecord.Rows.Count > 0)
            {
                mysql.Insert();
            }
        }
        catch (Exception ex)
        {
            // Any failure is only shown; results gathered before it are not written.
            GlobalData.DisplayData(ex.Message);
        }

    }
    /// <summary>
    /// Sends the pending order of the requested sample to the analyzer
    /// </summary>
    /// <param name="RequestCode"></param>
    public void sendMachineParam(string RequestCode)
    {
        // Priority code for the order record. It is "5" by default and "3" when the first row's
        // VialID is in the SampleType setting. VialID "13" gives "6"; that check comes last and
        // wins.
        string isEmer = "5";
        _RequestCode = RequestCode;
        // Pending tests for this machine and sample; the request code is escaped for the SQL
        // string.
        DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + MySqlHelper.EscapeString(RequestCode) + "','') ");
        string[] vialID = Util.getApp("SampleType").Split(new char[] { ',' });
        if (dt.Rows.Count > 0)
        {
            for (int j = 0; j < vialID.Length; j++)
            {
                if (dt.Rows[0]["VialID"].ToString() == vialID[j].ToString())
                {
                    isEmer = "3";
                }
            }

            if (dt.Rows[0]["VialID"].ToString() == "13")
            {
                isEmer = "6";
            }
        }
        StringBuilder sbResult = new StringBuilder();
        StringBuilder sbOrder = new StringBuilder();
        sbResult = new StringBuilder();
        if (dt.Rows.Count > 0)
        {
            // Tests are joined with backslashes, each as the assay number plus "+1.0": rows 12 and
            // 34 give "12+1.0\34+1.0". With no rows, the placeholder "0.0+1.0" is sent.
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                if (dt.Rows.Count - 1 == i)
                {
                    sbResult.Append(dt.Rows[i]["assayno"].ToString() + "+1.0");
                }
                else
                {
                    sbResult.Append(dt.Rows[i]["assayno"].ToString() + "+1.0" + @"\");
                }
            }
        }
        else
        {
            sbResult.Append("0.0+1.0");
        }
        // Four records: header, patient, order and terminator. Lines end with CR LF except the
        // last, which ends with CR, matching the '\n' split in port_DataReceived.
        sbOrder.Append("H|\\^&|||V51||||||||E 1394-97|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
        sbOrder.Append("P|1\r\n");
        sbOrder.Append("O|1|" + RequestCode + "||^^^1.0+");
        sbOrder.Append(sbResult.ToString());
        sbOrder.Append("|R||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||||N||||" + isEmer + "||||||||||O\r\n");
        sbOrder.Append("L|1|N\r");
        // Only the text is stored here; its frames go out later, one per ACK, after the ENQ below.
        this.sendData = sbOrder.ToString();
        new DataLog() { strPrefix = "1234" }.GeneralLog("[ENQ]");
        byte[] buff = Util.HexStringToByteArray("05");
        this.port.Write(buff, 0, buff.Length);
        this.isTransfer = true;

    }

    private void SendACK()
    {
        // Logs and writes a single ACK byte to the analyzer.
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] buff = Util.HexStringToByteArray("06");
        port.Write(buff, 0, buff.Length);
    }

    /*Explanation about computeCheckSum: Add the byte value of each character of the string starting from the STX until the ETX (inclusive). 
    Note that the ETX itself is a character (byte 0x03). Along with the sums, add 3. In 0102-Test, the result would be 0 x 02 + M + E + T+ C + L + E + 
    A + R + 0 x 03 + 0 x 03 Then add 0 x 03’s again because 3 extra needs to be added along with the 0 x 02 + 0 x 03’s. 
    Then with the sum provided, do a modulus operation (%) with 256. 
    The result will be greater than 0. Convert that value to hex and the result would be the checksum.*/
    public string computeCheckSum(string frame)
    {
        // Sums character codes after the last STX through the first ETX or ETB inclusive, adds 3,
        // and returns the sum mod 256 as two upper-case hex digits. For "\x021A\x03": 49 + 65 + 3
        // = 117, plus 3 is 120, returned as "78".
        string returnValue = "00";
        int sum = 0;
        bool isEtx = false;
        for (int i = 0; i < frame.Length; i++)
        {
            int lineChar = Convert.ToInt32(frame[i]);
            switch (lineChar)
            {
                // STX resets the sum, so STX itself is not counted.
                case 0x02: { sum = 0; } break;
                case 0x03: { sum += lineChar; isEtx = true; } break;
                case 0x17: { sum += lineChar; isEtx = true; } break;
                default: sum += lineChar; break;
            }
            if (isEtx)
            {
                break;
            }
        }
        sum += 3;
        if (sum > 0)
        {
            returnValue = Convert.ToString((sum % 256), 16).ToUpper();
        }
        // Pads to two digits, so 10 becomes "0A".
        return (returnValue.Length == 1 ? "0" + returnValue : returnValue);
    }
}
