/*
 * Exchanges framed records with a device on the shared serial port in both directions. It receives
 * results and stores them, and on a timer it sends pending test orders taken from mac_batch_list.
 * The timer handler and the serial handler both run under syncLock, so they never change the
 * shared state at the same time. An order is sent as a handshake: byte 05 first, then one frame
 * per device acknowledgement of 06, then byte 04, after which the batch rows are marked as sent.
 * Incoming bytes gather in msg, complete pieces move to MsgData, and a message running from 05 to
 * 04 goes to Insert.
 */
using DataServer;
using System;
using System.Text;
using System.IO.Ports;
using System.Data;
using System.Windows.Forms;
using System.Timers;
using System.Diagnostics;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;

public class Spaplus_batchHCG
{
    private SerialPort port = new SerialPort();
    private string msg = string.Empty;
    private string Machine = string.Empty;
    /// <summary>
    /// Order text still to be sent; each acknowledgement takes up to 240 characters off its front.
    /// </summary>
    private string sendData = string.Empty;
    /// <summary>
    /// True from the opening byte 05 of an order until byte 04 is written, whether the order
    /// finished or was cut off.
    /// </summary>
    private bool isTransfer = false;
    private string _RequestCode = string.Empty;
    public string RacNo;
    public string Pos;
    /// <summary>
    /// Frame number written after the start byte of each outgoing frame; it runs 1 to 7 and then
    /// wraps to 0.
    /// </summary>
    private int Prefix = 1;
    private string MsgData = string.Empty;
    /// <summary>
    /// The last chunk received, as hex; the timer starts a new order only while this is "04" or
    /// empty.
    /// </summary>
    private string LastMsg = string.Empty;
    private readonly object syncLock = new object();
    DataLog dlMsgLog = new DataLog();
    /// <summary>
    /// Holds the Macno of the order in progress. It is cleared only after that order is marked as
    /// sent, so an order cut off midway is picked again on the next tick.
    /// </summary>
    DataTable dtList = new DataTable();
    DataTable dtList1 = new DataTable();

    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

        System.Timers.Timer tmr = new System.Timers.Timer();
        tmr.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        tmr.Elapsed += new System.Timers.ElapsedEventHandler(time_Elapsed);
        tmr.Enabled = true;
        tmr.Start();
    }

    private static string EscapeSql(string value)
    {
        return value == null ? "" : MySqlHelper.EscapeString(value);
    }

    private void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        // The lock covers the whole if statement below, so no serial event can change LastMsg or
        // isTransfer while a new order is being chosen.
        lock (syncLock)
        if ((LastMsg == "04" || LastMsg == "") && !isTransfer)
        {
            if (dtList.Rows.Count == 0)
            {
                dtList = Util_local.getDT("SELECT Macno FROM `mac_batch_list` WHERE isSent=0 AND machine_id='" + EscapeSql(Machine) + "' GROUP BY Macno LIMIT 1");
            }
            if (dtList.Rows.Count > 0)
            {
                // Builds the test list in one row: each parameter gets a "^^^" prefix and they are
                // joined by a single backslash, because the four in the C# literal reach MySQL as
                // an escaped pair. Parameters A and B therefore give "^^^A\^^^B".
                dtList1 = Util_local.getDT("SELECT Macno,GROUP_CONCAT(DISTINCT CONCAT('^^^',Machine_param) SEPARATOR '\\\\') Machine_param FROM (SELECT Macno,Machine_ID,Machine_param FROM `mac_batch_list` WHERE isSent=0 AND machine_id='" + EscapeSql(Machine) + "' AND MacNo='" + EscapeSql(dtList.Rows[0]["Macno"].ToString()) + "') t;");
                // LastMsg is cleared first because sendMachineParam only starts the transfer when
                // LastMsg is empty.
                LastMsg = "";
                if (dtList1.Rows.Count > 0)
                {
                    sendMachineParam(dtList1.Rows[0]);
                }
                
            }
        }
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        lock (syncLock)
        if (port.IsOpen)
        {
            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);

            string data = Util.ByteArrayToHexString(buffer).Trim();

            // Each event records its own chunk, not the whole frame, for the timer's check.
            LastMsg = data.Trim();
            msg = msg.Trim() + " " + data.Trim();
            msg = msg.Trim();

           
           dlMsgLog.GeneralLog("Spaplus:".PadLeft(15,' ') + Util.HexString2Ascii(data));

            // A lone 05, a frame from 02 to a closing CR LF, and a piece starting with 04 are each
            // added to MsgData and acknowledged. While a message that began with 05 is open,
            // pieces matching none of these stay in msg and are joined with the next chunk.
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
            // While an order is being sent, an acknowledgement of exactly 06 releases the next
            // frame. Any other chunk ends the transfer with byte 04 and resets the frame number;
            // dtList is left as it is, so the same order is retried.
            if (isTransfer)
            {
                if (data == "06")
                {
                    // With nothing left to send, byte 04 closes the transfer and every unsent row
                    // for this Macno is marked sent. dtList is then cleared so the timer fetches
                    // the next Macno.
                    if (sendData.Length == 0)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] outBuffer = Util.HexStringToByteArray("04");
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(outBuffer, 0, outBuffer.Length);
                        isTransfer = false;
                        
                        Util_local.exeQuery("update mac_batch_list set isSent=1,dtSent=now() where machine_id='" + EscapeSql(Machine) + "' and macno='" + EscapeSql(dtList.Rows[0]["macno"].ToString()) + "' ");
                        dtList = new DataTable();
                        LastMsg = "";
                       
                    }
                   
                    else if (sendData.Length > 240)
                    {
                        // Worked case with four short records: each is padded to 240, so sendData
                        // starts at 960 characters. Acknowledgements send the H, P and O records
                        // as frames 1, 2 and 3, which leaves exactly 240 characters, and the else
                        // branch sends those as frame 4.
                        string singleData = Prefix + sendData.Substring(0, 240).Trim() + "\r";
                        Prefix = Prefix + 1;
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }
                        sendData = sendData.Substring(240);
                        // Frame layout is byte 02, the frame number, the text and a carriage
                        // return, then byte 03, the value of Util.computeCheckSum over everything
                        // from 02 to 03, and CR LF.
                        singleData = Convert.ToChar(2) + singleData + Convert.ToChar(3) + Util.computeCheckSum(Convert.ToChar(2) + singleData + Convert.ToChar(3)) + "\r\n";
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + singleData);
                        GlobalData.DisplayDataReading(singleData);
                        byte[] outBuffer = System.Text.Encoding.ASCII.GetBytes(singleData);
                        port.Write(outBuffer, 0, outBuffer.Length);
                    }
                    else
                    {
                        // The last piece is sent whole and sendData is emptied, so the next
                        // acknowledgement closes the transfer.
                        string singleData = Prefix + sendData.Trim() + "\r";
                        Prefix = Prefix + 1;
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }
                        singleData = Convert.ToChar(2) + singleData + Convert.ToChar(3) + Util.computeCheckSum(Convert.ToChar(2) + singleData + Convert.ToChar(3)) + "\r\n";

                        GlobalData.DisplayDataReading(singleData);
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + singleData);
                        byte[] outBuffer = System.Text.Encoding.ASCII.GetBytes(singleData);
                        port.Write(outBuffer, 0, outBuffer.Length);
                        sendData = string.Empty;
                    }

                }
                else
                {
                    byte[] outBuffer = Util.HexStringToByteArray("04");
                    port.Write(outBuffer, 0, outBuffer.Length);
                    isTransfer = false;
                    sendData = string.Empty;
                    Prefix = 1;
                }
            }
            // Collected text that does not open with 05 is dropped, so a message is only kept from
            // its 05 onward.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }
            // A message is complete once it runs from 05 to 04; Insert clears MsgData at its
            // start.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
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
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);

            string[] strInTemp = Regex.Split(Data, "\r\n");
            Data = "";
            // Frames are split on CR LF and the final piece is not used. From each frame the first
            // two and last three characters are cut, so a 12-character frame keeps its characters
            // at indexes 2 to 8. The kept text is joined and split again on carriage returns into
            // records.
            for (int i = 0; i < strInTemp.Length - 1; i++)
            {
                Data += strInTemp[i].Substring(2, strInTemp[i].Length - 5);
            }
            strInTemp = Data.Split('\r');
            string labno = string.Empty;
            string reading = string.Empty;
            string param = string.Empty;

            Mac_Observation dm = new Mac_Observation();

            for (int i = 0; i < strInTemp.Length; i++)
            {
                if (strInTemp[i].StartsWith("O|"))
                {
                    // The third field of an O record sets the lab number for all R records after
                    // it.
                    labno = strInTemp[i].Split('|')[2].Trim();
                }
                else if (strInTemp[i].StartsWith("R|"))
                {
                    // The parameter is the fifth caret piece of the third field and the reading is
                    // the fourth field, so "R|1|^^^^GLU|5.4" gives parameter GLU and reading 5.4.
                    param = strInTemp[i].Split('|')[2].Split('^')[4].Trim();
                    reading = strInTemp[i].Split('|')[3].Trim();

                    dm.LabNo = labno;
                    dm.Machine = Machine;
                    dm.Param = Machine + "_" + param;
                    dm.Suffix = "";
                    dm.Reading = reading;
                    dm.AddRecord();
                }
            }

            if (dm.dtRecord.Rows.Count > 0)
            {
                dm.Insert();
            }
        }
        catch (Exception ex)
        {
            dlMsgLog.GeneralLog("Insert error: " + ex.ToString());
        }
    }

    public void sendMachineParam(DataRow dr)
    {
        _RequestCode = dr["Macno"].ToString();

        StringBuilder sbOrder = new StringBuilder();

        string testArr = dr["Machine_param"].ToString();
        // The H, P, O and L records are written in that order; the O record carries Macno as its
        // request code and the caret list built by the timer query as its tests.
        sbOrder.Append("H|\\^&|||HOST^P_1|||||Prestige24i^SYSTEM1||P|1|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
        sbOrder.Append("P|1|" + "\r\n");
        sbOrder.Append("O|1|" + _RequestCode + "|^1^4|" + testArr + "|R||||||N||||Serum||||||||||O\r\n");
        sbOrder.Append("L|1|" + "N" + "\r");

        sendData = sbOrder.ToString();

        sbOrder = new StringBuilder();
        // Splitting on line feeds leaves each carriage return in place. Each record is then
        // left-padded with spaces to at least 240 characters, so a record of up to 240 characters
        // fills exactly one 240-character slice, and the padding is trimmed off when it is sent.
        string[] strInTemp = sendData.Split('\n');
        foreach (string strTemp in strInTemp)
        {
            sbOrder.Append(strTemp.PadLeft(240));
        }
        sendData = sbOrder.ToString();
        DataLog dlm = new DataLog();
        dlm.strPrefix = "Order";
        dlm.GeneralLog(sendData);
        // The handshake starts only when LastMsg is empty: the frame number is reset to 1,
        // isTransfer is set and byte 05 is written, and each later 06 drives the frames out of
        // port_DataReceived. When called from the timer this always holds, since LastMsg was just
        // emptied under the same lock.
        if (LastMsg == "")
        {
            GlobalData.DisplayData("Order for = "+dr["macno"].ToString());
            Prefix = 1;
            isTransfer = true;
            GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
            byte[] buffer = Util.HexStringToByteArray("05");
            port.Write(buffer, 0, buffer.Length);
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
        }
    }

    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] buffer = Util.HexStringToByteArray("06");
        port.Write(buffer, 0, buffer.Length);
    }
}
