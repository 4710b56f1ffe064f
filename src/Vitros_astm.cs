/*
 * Handles an exchange the analyzer starts, for both result upload and order query, on the shared
 * serial port, with no timer. port_DataReceived buffers received hex in msg, ACKs the ENQ and each
 * frame ending in CR LF, and gathers the session in MsgData until EOT. Insert then unwraps the
 * frames, stores R results under the latest O lab number and, on a Q record, calls
 * sendMachineParam. That method reads the order from the select_MachineOrder procedure, puts the
 * records in sendData and writes ENQ; later ACKs in port_DataReceived send one framed record each
 * and then EOT, with isTransfer, strIndex and Prefix carrying the download across events.
 */
using DataServer;
using System;
using System.Text;
using System.Data;
using System.Data.OleDb;
using System.IO.Ports;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Timers;
using MySql.Data.MySqlClient;
//* VITROS 5,1 USCN       LIS manual of 5.1FS analyzer
public class Vitros_astm
{
    SerialPort port = new SerialPort();
    string msg = "";
    //* Machine bring data
    string Machine = "";
    /// <summary>
    /// Order records separated by CR LF, the last ending in CR only; split on LF on every ACK.
    /// </summary>
    string sendData = "";
    bool isTransfer = false;

    //* Parameter of Download information
    DataLog dlMsgLog = new DataLog();
    string _RequestCode = "";
    /// <summary>
    /// Frame number for the next outgoing frame, cycling 1 to 7 and then 0.
    /// </summary>
    int Prefix = 1;
    /// <summary>
    /// Hex text of the inbound session from ENQ through EOT, built from msg pieces joined by
    /// spaces.
    /// </summary>
    string MsgData = "";

    public string RacNo;
    public string Pos;
    
    /// <summary>
    /// Index of the next record to send from the LF-split sendData.
    /// </summary>
    int strIndex = 0;
    /// <summary>
    /// Only hooks the receive handler to the shared port; nothing is sent until the analyzer sends
    /// a query.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    /// <summary>
    /// Each chunk is appended to msg, and msg moves into MsgData only once it forms a control byte
    /// or a whole frame, so a frame split across events is ACKed only after its CR LF arrives.
    /// </summary>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int num = port.BytesToRead;
            byte[] rxTemp = new byte[num];
            port.Read(rxTemp, 0, num);
            string rxData = Util.ByteArrayToHexString(rxTemp).Trim();
            msg = msg.Trim() + " " + rxData.Trim();
            msg = msg.Trim();

            dlMsgLog.GeneralLog("COBAS6000:".PadLeft(15, ' ') + Util.HexString2Ascii(rxData));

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
                // An ACK from the analyzer means the host is the sender, so any partial inbound
                // session is dropped.
                msg = "";
                MsgData = "";
            }
            MsgData = MsgData.Trim();
            // Download state is checked on the same chunk after buffering: the exact text "06"
            // moves the order on, any other chunk aborts it with EOT.
            if (isTransfer)
            {

                //* 判斷機器送來的查詢條碼是否正確，規則是LIS 送條碼H後，Machine 接著送 Ack 來表示收到請求.
                if (rxData == "06")
                {
                    //* 如果指令已送完,送查詢空指令*/
                    if (sendData.Split('\n').Length == strIndex)
                    {
                        // Because the L record ends in CR only, the LF split gives exactly four
                        // parts, so after four frames strIndex is 4 and this ACK sends EOT and
                        // resets the counters.
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] @sbyte = Util.HexStringToByteArray("04");

                        Prefix = 1;
                        strIndex = 0;
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));                        port.Write(@sbyte, 0, @sbyte.Length);
                        isTransfer = false;
                        sendData = "";
                    }
                    else
                    {
                        // The frame is STX, Prefix, the record with its CR, ETX, a checksum from
                        // Util.computeCheckSum over STX through ETX, then CR LF; Prefix wraps 7 to
                        // 0, so frame numbers stay one digit.
                        String s = Prefix + sendData.Split('\n')[strIndex];
                        Prefix = Prefix + 1;
                        if (Prefix > 7) Prefix = 0;
                        strIndex++;
                        s = System.Convert.ToChar(2).ToString() +
                            s +
                            System.Convert.ToChar(3).ToString() +
                            Util.computeCheckSum(System.Convert.ToChar(2).ToString() + s + System.Convert.ToChar(3).ToString()) +
                            "\r\n";
                        GlobalData.DisplayDataReading(s);
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + s);                        byte[] @sbyte = Encoding.ASCII.GetBytes(s);
                        port.Write(@sbyte, 0, @sbyte.Length);
                    }
                }
                else
                {
                    // Any reply other than a lone ACK, a NAK included, ends the download with EOT
                    // and clears its state.
                    byte[] @sbyte = Util.HexStringToByteArray("04");
                    port.Write(@sbyte, 0, @sbyte.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                    strIndex = 0;
                }
            }
            // A buffered session that does not begin with ENQ is thrown away.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }
            // When MsgData ends with EOT the whole session is decoded; Insert clears MsgData
            // first.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
            }
        }
    }
    /// <summary>
    /// Session text is hex, so removing "05" and "04" also strips those digit pairs inside data.
    /// Each CR LF line is unwrapped by removing two leading characters and three trailing ones
    /// before records are rejoined. Errors are logged.
    /// </summary>
    public void Insert(string Data)
    {
        try
        {
            MsgData = "";
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] lines = Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < lines.Length - 1; i++)
            {
                Data += lines[i].Substring(2, lines[i].Length - 5);
            }
            // Joining the unwrapped frames makes records that spanned frames whole again, so
            // splitting on CR gives one record per element.
            lines = Data.Split('\r');

            string LabNo = "";
            Mac_Observation observation = new Mac_Observation();
            for (int i = 0; i < lines.Length; i++)
            {
                // Field 2 of the O record, up to the first '^', is the lab number used by the R
                // records after it.
                if (lines[i].StartsWith("O|"))
                {
                    LabNo = lines[i].Split('|')[2].Trim();

                    LabNo = LabNo.Split('^')[0];
                }
                else if (lines[i].StartsWith("R|"))
                {
                    string assayNo, reading;
                    try
                    {
                        // The assay number is the part after '+' in component 3 of field 2, so
                        // ^^^1.0+20 gives 20; a malformed R record is logged and skipped without
                        // losing the others.
                        assayNo = lines[i].Split('|')[2].Split('^')[3].Split('+')[1].Trim();
                        reading = lines[i].Split('|')[3].Trim();
                    }
                    catch (Exception exRec)
                    {
                        dlMsgLog.GeneralLog("Insert error:".PadLeft(15, ' ') + exRec.ToString());
                        continue;
                    }

                    observation.LabNo = LabNo;
                    observation.Machine = Machine;
                    observation.Param = Machine + "_" + assayNo;
                    observation.Suffix = "";
                    observation.Reading = reading;
                    observation.AddRecord();
                }
                else if (lines[i].StartsWith("Q|"))
                {
                    // For a Q record the lab number is component 1 of field 2; the order is sent
                    // at once and later records are not read, though results already added are
                    // still inserted below.
                    LabNo = lines[i].Split('|')[2].Trim();
                    LabNo = LabNo.Split('^')[1];
                    sendMachineParam(LabNo);

                    break;
                }
            }
            if (observation.dtRecord.Rows.Count > 0)
            {
                observation.Insert();
            }
        }
        catch (Exception ex)
        {
            dlMsgLog.GeneralLog("Insert error:".PadLeft(15, ' ') + ex.ToString());
        }
    }

   
  
    
    /// <summary>
    /// Returns right after writing ENQ and leaves the frames to port_DataReceived, which sends one
    /// per ACK; strIndex and Prefix are not reset here, only on EOT or abort.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        string pName = string.Empty;
        _RequestCode = RequestCode;
        DataTable dtKey = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + MySqlHelper.EscapeString(RequestCode) + "','') ");
        StringBuilder sql = new StringBuilder();
        StringBuilder sample = new StringBuilder();
        sql = new StringBuilder();
        if (dtKey.Rows.Count > 0)
        {
            // Assays are joined with a backslash; with no order rows the test field falls back to
            // 0.0+1.0.
            for (int k = 0; k < dtKey.Rows.Count; k++)
            {
                if (!(k + 1 == dtKey.Rows.Count))
                {
                    sql.Append(dtKey.Rows[k]["assayno"].ToString() + "+1.0\\");
                }
                else
                {
                    sql.Append(dtKey.Rows[k]["assayno"].ToString() + "+1.0");
                }

            }
        }
        else
            sql.Append("0.0+1.0");
        
        sample.Append("H|\\^&|||V51||||||||E 1394-97|" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
        sample.Append("P|1\r\n");
        sample.Append("O|1|" + RequestCode + "||^^^1.0+");
        sample.Append(sql.ToString());
        sample.Append("|R||" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "||||N||||5||||||||||O\r\n");
        // Ending L with CR and no LF is what makes the LF split give exactly four parts.
        sample.Append("L\r");

        sendData = sample.ToString();
        DataLog dlMsgLog = new DataLog();
        dlMsgLog.strPrefix = "1234";
        dlMsgLog.GeneralLog("[ENQ]");
        byte[] @sbyte = Util.HexStringToByteArray("05");
        port.Write(@sbyte, 0, @sbyte.Length);
        isTransfer = true;
    }
    /// <summary>
    /// Logs and writes one ACK byte on the shared port.
    /// </summary>
    void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] @sbyte = Util.HexStringToByteArray("06");
        port.Write(@sbyte, 0, @sbyte.Length);
    }
    /// <summary>
    /// CHECKSUM COMPUTATION
    /// </summary>
    /// <param name="frame"></param>
    /// <returns></returns>
    public string computeCheckSum(string frame)
    {
        // Sums character codes from the last STX up to and including ETX (0x03) or ETB (0x17),
        // adds 3 and returns the low byte as two hex digits; for STX, "1L", CR, ETX the sum is
        // 49+76+13+3 = 141, plus 3 gives 144, which is "90".
        string result = "00";
        int count = 0;
        bool endPass = false;
        for (int i = 0; i < frame.Length; i++)
        {
            int charAt = Convert.ToInt32(frame[i]);
            switch (charAt)
            {
                case 0x02:
                    count = 0;
                    break;
                case 0x03:
                    count = count + charAt;
                    endPass = true;
                    break;
                case 0x17:
                    count = count + charAt;
                    endPass = true;
                    break;
                default:
                    count = count + charAt;
                    break;
            }
            if (endPass)
            {
                break;
            }
        }

        count = count + 3;
        if (count > 0)
        {
            result = Convert.ToString(count % 256, 16).ToUpper();
        }

        return (result.Length == 1 ? "0" + result : result); ;
    }
}
