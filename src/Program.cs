/*
 * Connects lab analyzers on a serial port to a MySQL result store through three protocol handlers.
 * Each handler opens the shared GlobalData.comPort in load and attaches its own DataReceived
 * handler. Incoming bytes are kept as space-separated hex text until a whole message is in the
 * buffer; results are then parsed into Mac_Observation records and inserted, and queries are
 * answered with an order built from pending assays. In XPandPlus_Remedies the reply goes out at
 * once. In XP_tellevik and AdviaCentura, sending an order writes ENQ, and each later ACK moves the
 * transfer on through the sendData, isTransfer and frame-number fields until EOT. SqlText escapes
 * every string value put into the SQL text here.
 */
using DataServer;
using System;
using System.Linq;
using System.Text;
using System.Data;
using Newtonsoft.Json;
using System.IO.Ports;
using System.Diagnostics;
using MySql.Data.MySqlClient;
using System.ComponentModel;
using Newtonsoft.Json.Linq;
using System.Threading;

/**
 * Machine Name: X Pand Plus Remedies
 * */
public class XPandPlus_Remedies
{

    /// <summary>
    /// Replaced in load by GlobalData.comPort, which every later read and write in this class uses.
    /// </summary>
    SerialPort port = new SerialPort();
    /// <summary>
    /// msg collects received bytes as hex pairs joined by spaces across DataReceived events until a
    /// complete STX...ETX message is present. Machine is the configured machine name, sent to the
    /// stored procedure and used as the prefix of each stored parameter name.
    /// </summary>
    string msg = "", Machine = "";
    Mac_Observation objMac = new Mac_Observation();
    /// <summary>
    /// Holds the barcode from the latest "I" message, so a later "M" message updates mac_batch_list
    /// for that barcode.
    /// </summary>
    string RequestCode = "";

    /// <summary>
    /// GlobalData.DtrEnable is set before GlobalData.OpenPort runs, and the handler is attached to
    /// the port that OpenPort leaves in GlobalData.comPort, so load must run before any traffic is
    /// handled.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    /// <summary>
    /// Each event appends the waiting bytes to msg and acts only when msg starts with 02 (STX) and
    /// ends with 03 (ETX). A partial message waits in msg for the next event. Any exception empties
    /// msg, so a broken message does not block the one after it.
    /// </summary>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            if (port.IsOpen)
            {
                int inBytes = port.BytesToRead;
                byte[] inbuffer = new byte[inBytes];
                port.Read(inbuffer, 0, inBytes);
                string inData = Util.ByteArrayToHexString(inbuffer).Trim();
                msg = msg.Trim() + " " + inData.Trim();
                msg = msg.Trim();
                // Text that does not begin with STX is dropped at once. For example, a lone "06"
                // arriving between messages leaves msg empty.
                if (!msg.StartsWith("02"))
                {
                    msg = "";
                }
                if (msg.StartsWith("02") && msg.EndsWith("03"))
                {
                    // ACK goes out before the content is examined, so any complete message is
                    // acknowledged, including type letters that none of the branches below
                    // handles.
                    GlobalData.DisplayData(msg);
                    SendACK();
                    // Replacing hex 1C (char 28) with 0A turns each field separator into '\n'
                    // before decoding. data[0] is then STX, data[1] is the message type letter,
                    // and Split('\n') yields the fields.
                    string data = Util.HexString2Ascii(msg.Replace("1C", "0A"));
                    GlobalData.DisplayDataReading(data);
                    // Default body "N" plus separator. Only the "P" branch sends it unchanged.
                    string GSS = "N" + Convert.ToChar(28).ToString();
                    // "M" message: the third character "R" records -1 in isSent, and anything else
                    // records 1, both against the barcode kept from the last "I" message.
                    if (data.Substring(1, 1) == "M")
                    {
                        string stat = "1";
                        if (data.Substring(2, 1) == "R")
                        {
                            stat = "-1";
                        }
                        Util_local.exeQuery("update mac_batch_list set isSent=" + stat + ",dtSent=now() where macno='" + SqlText.Escape(RequestCode) + "' ");
                    }
                    else if (data.Substring(1, 1) == "P")
                    {
                        // The reply is framed as STX, body, checksum computed over the body alone,
                        // then ETX.
                        GSS = Convert.ToChar(2).ToString() + GSS + Util.computeCheckSum(GSS) + Convert.ToChar(3).ToString();
                        byte[] msgBytes = System.Text.Encoding.ASCII.GetBytes(GSS);
                        port.Write(msgBytes, 0, msgBytes.Length);
                        GlobalData.DisplayDataReading(GSS);
                    }
                    else if (data.Substring(1, 1) == "R")
                    {
                        // "R" message: acknowledged with the fixed reply "M", "A" and two empty
                        // fields, then the raw hex msg is passed to Insert to store its readings.
                        // Insert clears msg itself.
                        GSS = "M" + Convert.ToChar(28).ToString() + "A" + Convert.ToChar(28).ToString() + Convert.ToChar(28).ToString();
                        GSS = Convert.ToChar(2).ToString() + GSS + Util.computeCheckSum(GSS) + Convert.ToChar(3).ToString();
                        byte[] msgBytes = System.Text.Encoding.ASCII.GetBytes(GSS);
                        port.Write(msgBytes, 0, msgBytes.Length);
                        GlobalData.DisplayDataReading(GSS);
                        Insert(msg);
                    }
                    else if (data.Substring(1, 1) == "C")
                    {
                        // "C" message gets the same fixed reply as "R", but nothing is stored.
                        GSS = "M" + Convert.ToChar(28).ToString() + "A" + Convert.ToChar(28).ToString() + Convert.ToChar(28).ToString();
                        GSS = Convert.ToChar(2).ToString() + GSS + Util.computeCheckSum(GSS) + Convert.ToChar(3).ToString();
                        byte[] msgBytes = System.Text.Encoding.ASCII.GetBytes(GSS);
                        port.Write(msgBytes, 0, msgBytes.Length);
                        GlobalData.DisplayDataReading(GSS);
                    }
                    else if (data.Substring(1, 1) == "I")
                    {
                        RequestCode = data.Split(new char[] { '\n' })[1];

                        // select_MachineOrder returns the pending assays for this machine and
                        // barcode. getOrderString turns those rows into the reply body.
                        GSS = getOrderString(Util_local.getDT("CALL select_MachineOrder('" + SqlText.Escape(Machine) + "','" + SqlText.Escape(RequestCode) + "','') "), RequestCode);
                        GSS = Convert.ToChar(2).ToString() + GSS + Util.computeCheckSum(GSS) + Convert.ToChar(3).ToString();
                        byte[] msgBytes = System.Text.Encoding.ASCII.GetBytes(GSS);
                        port.Write(msgBytes, 0, msgBytes.Length);
                        GlobalData.DisplayDataReading(GSS);
                    }
                    // The buffer is emptied only after a complete message has been handled,
                    // whichever branch ran.
                    msg = "";
                }
            }
        }
        catch (Exception err)
        {
            msg = "";
            DataLog dl = new DataLog() { strPrefix = "Exception" };
            dl.GeneralLog(err.Message);
        }
    }

    /// <summary>
    /// Builds a "D" body from fixed fields, the PName of the first row, the barcode r, the row
    /// count and then one AssayNo per row, with every field followed by char 28. For example, two
    /// rows with assays 11 and 12 end in "2", "11", "12", each followed by the separator. With no
    /// rows the "N" body is returned.
    /// </summary>
    private string getOrderString(DataTable dt, string r)
    {
        string GSS = "N" + Convert.ToChar(28).ToString();
        if (dt.Rows.Count > 0)
        {
            string col = dt.Rows[0]["PName"].ToString();
            GSS = "D" + Convert.ToChar(28).ToString() + "0" + Convert.ToChar(28).ToString() + "0" + Convert.ToChar(28).ToString() + "A" + Convert.ToChar(28).ToString()
                + col + Convert.ToChar(28).ToString() + r + Convert.ToChar(28).ToString() + "1" + Convert.ToChar(28).ToString() + Convert.ToChar(28).ToString() + "0" + Convert.ToChar(28).ToString() + "1" + Convert.ToChar(28).ToString() + "**" + Convert.ToChar(28).ToString()
                + "1" + Convert.ToChar(28).ToString() + dt.Rows.Count + Convert.ToChar(28).ToString();
            foreach (DataRow dr in dt.Rows)
            {
                GSS += dr["AssayNo"].ToString() + Convert.ToChar(28).ToString();
            }
        }
        return GSS;
    }

    /// <summary>
    /// Decodes the hex message with separators turned into '\n'. Field 3 is the lab number, and
    /// readings start at field 11, repeating every 4 fields as name then value. Empty names and the
    /// unit text "mg/dl" are skipped. Rows gather in objMac and are written in one Insert only when
    /// at least one was added.
    /// </summary>
    public void Insert(string Data)
    {
        // msg is emptied here as well, because Insert is called with a message that has already
        // been handled.
        msg = "";
        Mac_Observation objMac = new Mac_Observation();
        try
        {
            Data = Data.Replace("1C", "0A");
            Data = Util.HexString2Ascii(Data.Trim());

            string[] strDataArray = Data.Split(new char[] { '\n' });
            string PID = strDataArray[3];

            // The bound Length - 2 keeps i + 1 inside the array. For example, with 20 fields i
            // takes the values 11 and 15, reading fields 11–12 and 15–16.
            for (int i = 11; i < strDataArray.Length - 2; i = i + 4)
            {
                if (strDataArray[i] != "" && strDataArray[i] != "mg/dl")
                {
                    string param = strDataArray[i];
                    string reading = strDataArray[i + 1];

                    objMac.LabNo = PID;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + param;
                    objMac.Suffix = "";
                    objMac.Reading = reading;
                    objMac.AddRecord();
                }
            }
            if (objMac.dtRecord.Rows.Count > 0)
                objMac.Insert();
        }
        catch (Exception error)
        {
            DataLog dlResultServiceLog = new DataLog() { strPrefix = "_Exception" };
            dlResultServiceLog.GeneralLog(msg);
            GlobalData.DisplayDataReading(error.Message.ToString());
        }

    }

    /// <summary>
    /// Writes the single byte 06 (ACK).
    /// </summary>
    private void SendACK()
    {
        byte[] msgBytes = Util.HexStringToByteArray("06");
        port.Write(msgBytes, 0, msgBytes.Length);
    }
}


/*
 * Machine Name: XP tellevik
 */
public class XP_tellevik
{
    SerialPort port = new SerialPort();
    BackgroundWorker bwWork = new BackgroundWorker();
    public string RacNo, Pos;
    DataTable dt = new DataTable();
    /// <summary>
    /// msg holds the hex of the latest piece being classified, while MsgData gathers the whole
    /// session from ENQ to EOT.
    /// </summary>
    string msg = "", Machine = "";
    /// <summary>
    /// sendData is the order text not yet framed, isTransfer is true while the host is sending, and
    /// Prefix is the frame number, cycling 1 to 7 and then 0.
    /// </summary>
    string sendData = "";
    bool isTransfer = false;
    /// <summary>
    /// A non-empty value makes the next timer tick send an order for that barcode. Both mydata and
    /// the end of a transfer clear it.
    /// </summary>
    public static string myxpbarcode = "";
    string _RequestCode = "";
    int Prefix = 1;
    string MsgData = "";
    DataLog dlMsgLog = new DataLog(); //ASCII Msg

    /// <summary>
    /// The timer fires every SyncInterval milliseconds and starts bwWork, which runs mydata away
    /// from the timer thread.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace"; //ASCII
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        //active the dataReceived event.
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        System.Timers.Timer batchTimer = new System.Timers.Timer();
        batchTimer.Interval = (double)Util.GetInt(Util.getApp("SyncInterval"));
        batchTimer.Elapsed += new System.Timers.ElapsedEventHandler(time_Elapsed);
        batchTimer.Enabled = true;
        batchTimer.Start();
        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
    }

    private void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
        mydata();
    }

    private void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        // IsBusy keeps at most one mydata run going at a time, and a tick that arrives while it is
        // busy is skipped.
        if (!bwWork.IsBusy)
        {
            bwWork.RunWorkerAsync();
        }
    }

    /// <summary>
    /// Builds the order for myxpbarcode and writes ENQ. The frames themselves go out later from
    /// port_DataReceived, one per ACK. Assays 5 and 9 give test codes "^^^5^\^^^9^". With rows the
    /// message has H, P, O and "L|1|F" records, and without rows it has only H and "L|1|I".
    /// </summary>
    public void mydata()
    {
        try
        {
            if (String.IsNullOrEmpty(myxpbarcode))
                return;
            StringBuilder TestCodes = new StringBuilder();
            StringBuilder StrArray = new StringBuilder();
            _RequestCode = myxpbarcode;
            string RequestCode = _RequestCode;
            if (RequestCode != "")
            {

                _RequestCode = RequestCode;

                DataTable tmpTable = GlobalData.getOrder(RequestCode);
                StrArray = new StringBuilder();
                for (int i = 0; i < tmpTable.Rows.Count; i++)
                {
                    if (!(tmpTable.Rows.Count - 1 == i))
                    {
                        TestCodes.Append("^^^" + tmpTable.Rows[i]["AssayNo"].ToString() + "^\\");
                    }
                    else
                    {
                        TestCodes.Append("^^^" + tmpTable.Rows[i]["AssayNo"].ToString() + "^");
                    }
                }

                if (tmpTable.Rows.Count > 0)
                {
                    StrArray.Append("H|\\^&\r");
                    StrArray.Append("P|1|||||||U\r");
                    StrArray.Append("O|1|" + RequestCode + "||" + TestCodes.ToString() + "|R||||||||||||||||||||Q\r");
                    StrArray.Append("L|1|F\r");
                }
                else
                {
                    StrArray.Append("H|\\^&\r");
                    StrArray.Append("L|1|I\r");
                }
            }
            else
            {
                StrArray.Append("H|\\^&\r");
                StrArray.Append("L|1|I\r");
            }
            sendData = StrArray.ToString();
            DataLog dlOrderLog = new DataLog() { strPrefix = "BatchOrder" };
            dlOrderLog.GeneralLog(sendData);
            // Prefix and isTransfer are reset before ENQ is written, so the first ACK in reply
            // starts frame 1.
            Prefix = 1;
            isTransfer = true;
            GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
            byte[] msgBytes = Util.HexStringToByteArray("05");
            port.Write(msgBytes, 0, msgBytes.Length);
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
            // Cleared so the following tick does not send the same order again.
            myxpbarcode = "";
        }
        catch (Exception ex)
        {
            GlobalData.DisplayDataReading("BatchOrder: " + ex.Message);
        }
    }

    /// <summary>
    /// Every read is logged and classified into MsgData. A lone ENQ and any piece from STX through
    /// CR LF are ACKed, an EOT is kept without ACK, and anything containing 06 empties both
    /// buffers. The same read then drives an outgoing transfer if one is running.
    /// </summary>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int inBytes = port.BytesToRead;
            byte[] inbuffer = new byte[inBytes];
            port.Read(inbuffer, 0, inBytes);
            string inData = Util.ByteArrayToHexString(inbuffer).Trim();
            msg = msg.Trim() + " " + inData.Trim();
            msg = msg.Trim();
            dlMsgLog.GeneralLog("AdviaCentaurXP:".PadLeft(15, ' ') + Util.HexString2Ascii(inData));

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
            MsgData = MsgData.Trim();
            if (isTransfer)
            {
                // Only a read of exactly "06" advances the transfer, and any other read ends it
                // with EOT. For example, 300 characters of sendData go out as frame 1 with 240
                // characters and ETB, then frame 2 with 60 characters and ETX, and the third ACK
                // gets EOT.
                if (inData == "06")
                {
                    if (sendData.Length == 0)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] msgBytes = Util.HexStringToByteArray("04");
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(msgBytes, 0, msgBytes.Length);
                        isTransfer = false;
                        dt = new DataTable();
                        myxpbarcode = "";
                    }
                    else if (sendData.Length > 240)
                    {
                        string tmpCode = Prefix + sendData.Substring(0, 240);
                        Prefix++;
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }
                        sendData = sendData.Substring(240);
                        // The checksum covers STX, the frame number, the text and ETB, and CR LF
                        // follows it.
                        tmpCode = Convert.ToChar(2).ToString() + tmpCode + Convert.ToChar(23).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + tmpCode + Convert.ToChar(23).ToString()) + "\r\n";
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + tmpCode);
                        GlobalData.DisplayDataReading(tmpCode);
                        byte[] msgBytes = System.Text.Encoding.ASCII.GetBytes(tmpCode);
                        port.Write(msgBytes, 0, msgBytes.Length);
                    }
                    else
                    {
                        string tmpCode = Prefix + sendData;
                        Prefix++;
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }
                        tmpCode = Convert.ToChar(2).ToString() + tmpCode + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + tmpCode + Convert.ToChar(3).ToString()) + "\r\n";
                        GlobalData.DisplayDataReading(tmpCode);
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + tmpCode);
                        byte[] msgBytes = System.Text.Encoding.ASCII.GetBytes(tmpCode);
                        port.Write(msgBytes, 0, msgBytes.Length);
                        sendData = "";
                    }
                }
                else
                {
                    // Anything but a bare ACK during a transfer sends EOT and discards the rest of
                    // sendData.
                    byte[] msgBytes = Util.HexStringToByteArray("04");
                    port.Write(msgBytes, 0, msgBytes.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                }
            }

            // MsgData is kept only while it starts with ENQ. Once it also ends with EOT, the
            // session is logged to the daily file, displayed and parsed.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                GeneralLog(Util.HexString2Ascii(MsgData.Replace("05", "").Replace("04", "").Trim()));
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
            }
        }
    }

    /// <summary>
    /// Removes ENQ and EOT from the hex, decodes it and splits it into frames at CR LF. The text
    /// after the last CR LF is skipped. Substring(2, Length - 5) drops STX and the frame digit at
    /// the front and the ETX or ETB plus the two checksum characters at the end. The joined text is
    /// then split into records at CR.
    /// </summary>
    public void Insert(string Data)
    {
        try
        {
            MsgData = "";
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] u = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < u.Length - 1; i++)
            {
                Data += u[i].Substring(2, u[i].Length - 5);
            }
            u = Data.Split(new char[] { '\r' });
            string PID = "";
            Mac_Observation objMac = new Mac_Observation();
            for (int i = 0; i < u.Length; i++)
            {
                if (u[i].StartsWith("O|"))
                {
                    // The lab number is the first '^' component of field 2 of the O record, and it
                    // applies to the R records that follow it.
                    PID = u[i].Split(new char[] { '|' })[2].Trim().Split(new char[] { '^' })[0];
                }
                else if (u[i].StartsWith("R|"))
                {

                    // Only R records whose field 2 ends in "DOSE" are stored. The parameter is the
                    // fourth '^' component of field 2 before any '/', and the reading is field 3
                    // before any '/'.
                    if (u[i].Split(new char[] { '|' })[2].EndsWith("DOSE"))
                    {
                        string param = u[i].Split(new char[] { '|' })[2].Split(new char[] { '^' })[3].Split(new char[] { '/' })[0].Trim();
                        string reading = u[i].Split(new char[] { '|' })[3].Split(new char[] { '/' })[0].Trim();
                        objMac.LabNo = PID;
                        objMac.Machine = Machine;
                        objMac.Param = Machine + "_" + param;
                        objMac.Suffix = "";
                        objMac.Reading = reading;
                        objMac.AddRecord();
                    }

                }
                else if (u[i].StartsWith("Q|"))
                {
                    // When field 2 of the Q record is empty, PID keeps its earlier value, and
                    // sendMachineParam still answers; an empty PID gets the H and "L|1|I" reply.
                    if (u[i].Split(new char[] { '|' })[2] != "")
                    {
                        PID = u[i].Split(new char[] { '|' })[2].Split(new char[] { '^' })[1].Trim();
                    }
                    sendMachineParam(PID);
                }
            }
            if (objMac.dtRecord.Rows.Count > 0)
                objMac.Insert();
        }
        catch (Exception error)
        {
            DataLog dl = new DataLog() { strPrefix = "error" };
            dl.GeneralLog(error.GetBaseException().ToString());
        }
    }

    /// <summary>
    /// Builds the same message as mydata, but for the barcode passed in, then writes ENQ. The
    /// frames follow from port_DataReceived as ACKs arrive.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        StringBuilder TestCodes = new StringBuilder();
        StringBuilder StrArray = new StringBuilder();
        if (RequestCode != "")
        {
            _RequestCode = RequestCode;
            DataTable tmpTable = GlobalData.getOrder(RequestCode);
            for (int i = 0; i < tmpTable.Rows.Count; i++)
            {
                if (!(tmpTable.Rows.Count - 1 == i))
                {
                    TestCodes.Append("^^^" + tmpTable.Rows[i]["AssayNo"].ToString() + "^\\");
                }
                else
                {
                    TestCodes.Append("^^^" + tmpTable.Rows[i]["AssayNo"].ToString() + "^");
                }
            }
            if (tmpTable.Rows.Count > 0)
            {
                StrArray.Append("H|\\^&\r");
                StrArray.Append("P|1|||||||U\r");
                StrArray.Append("O|1|" + RequestCode + "||" + TestCodes.ToString() + "|R||||||||||||||||||||Q\r");
                StrArray.Append("L|1|F\r");
            }
            else
            {
                StrArray.Append("H|\\^&\r");
                StrArray.Append("L|1|I\r");
            }
        }
        else
        {
            StrArray.Append("H|\\^&\r");
            StrArray.Append("L|1|I\r");
        }
        sendData = StrArray.ToString();
        DataLog dlOrderLog = new DataLog() { strPrefix = "Order" };
        dlOrderLog.GeneralLog(sendData);
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] msgBytes = Util.HexStringToByteArray("05");
        port.Write(msgBytes, 0, msgBytes.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }

    /// <summary>
    /// Writes only when the CreateLog setting is "1", appending to one file per day named
    /// yyyyMMdd_QC.txt under DataLog in the base directory. The file is created on first use. Any
    /// error is ignored, so logging cannot stop message handling.
    /// </summary>
    public void GeneralLog(string exp)
    {
        try
        {
            if (Util.getApp("CreateLog") == "1")
            {
                if (!System.IO.Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/DataLog"))
                {
                    System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/DataLog");
                }
                string FilePath = AppDomain.CurrentDomain.BaseDirectory + "/DataLog/" + DateTime.Now.Date.ToString("yyyyMMdd") + "_QC.txt";
                if (System.IO.File.Exists(FilePath))
                {
                    System.IO.StreamWriter sw = System.IO.File.AppendText(FilePath);
                    //Write a line of text
                    sw.WriteLine(exp);
                    //Close the file
                    sw.Close();
                    sw.Dispose();
                }
                else
                {
                    System.IO.FileStream fs = System.IO.File.Create(FilePath);
                    System.IO.StreamWriter sw = new System.IO.StreamWriter(fs);
                    //Write a line of text      
                    sw.WriteLine(exp);
                    //Close the file
                    sw.Close();
                    sw.Dispose();
                    fs.Close();
                }
            }
        }
        catch (Exception)
        {

        }
    }

    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] msgBytes = Util.HexStringToByteArray("06");
        port.Write(msgBytes, 0, msgBytes.Length);
    }

}//XP_tellevik


public class AdviaCentura
{
    SerialPort port = new SerialPort();
    public string RacNo, Pos;
    string msg = "", Machine = "";
    /// <summary>
    /// Frame number of the next outgoing frame, wrapping from 7 to 0.
    /// </summary>
    int preFix = 1;
    string sendData = "";
    bool isTransfer = false;
    /// <summary>
    /// Index of the next line of sendData to send. It is reset to 0 with preFix when the transfer
    /// ends.
    /// </summary>
    int startIndex = 0;
    int _testCount = 0;
    string _RequestCode = "";
    string sequenceNo = "";
    public void load()
    {
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        Machine = Util.getApp("Machine");

    }


    /// <summary>
    /// Every read is logged. A bare ACK during a transfer sends the next line of sendData as a
    /// frame. Any other read is ACKed and added to the buffer, and a buffer holding both ENQ and
    /// EOT is decoded and passed to Insert.
    /// </summary>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;
        int inBytes = port.BytesToRead;
        byte[] inbuffer = new byte[inBytes];
        port.Read(inbuffer, 0, inBytes);
        string inData = Util.ByteArrayToHexString(inbuffer).Trim();

        DataLog abc = new DataLog();
        abc.GeneralLog(inData);

        msg = msg.Trim() + " " + inData.Trim();
        msg = msg.Trim();
        
        if (isTransfer && inData == "06")
        {
            DataLog dlResultServiceLog = new DataLog() { strPrefix = "1234" };
            string[] ss = sendData.Split(new char[] { '\n' });
            string code = "";
            // sendData ends in '\n', so its last element is empty and reaching it means all lines
            // are sent. For example, three CR LF records split into four elements: ACKs one to
            // three send frames 1 to 3, and the fourth sends EOT.
            if (startIndex == ss.Length - 1)
            {
                if (inData.Contains("06")) inData = "";

                msg = "";
                code = Convert.ToChar(4).ToString();
                isTransfer = false;
                startIndex = 0;
                preFix = 1;

            }
            else
            {
                if (inData.Contains("06")) inData = "";

                msg = "";
                // Each element keeps the '\r' left over from its CR LF, so the frame text ends in
                // CR before ETX.
                code = preFix.ToString() + ss[startIndex];
                // The checksum covers the frame number, the text and ETX. Each line of sendData
                // up to the last '\n' goes out as its own frame.
                code = Convert.ToChar(2).ToString() + preFix.ToString() + ss[startIndex] + Convert.ToChar(3).ToString() + Util.computeCheckSum(preFix.ToString() + ss[startIndex] + Convert.ToChar(3).ToString()) + "\r\n";
                startIndex++;
                preFix++;
                if (preFix > 7) preFix = 0;
            }
            dlResultServiceLog.GeneralLog(code);
            byte[] temp = System.Text.Encoding.ASCII.GetBytes(code);
            port.Write(temp, 0, temp.Length);
            DataLog dlLog = new DataLog() { strPrefix = "240" };
            dlLog.GeneralLog(code);
        }
        else
        {
            // ACK is sent for every read outside a transfer step, whether ENQ, frame or EOT.
            SendACK();
            if (!msg.StartsWith("05")) msg = "";
            if (msg.Contains("05") && msg.Contains("04"))
            {
                string objTempData = Util.HexString2Ascii(msg);
                // Each ENQ starts a new line and each EOT ends one, and STX bytes and spaces are
                // removed. For example, "05 02 41 03 04" becomes "05410304" plus CR. The pairs
                // after 05 are read up to 04, giving "4103", which decodes to "A" followed by ETX.
                msg = msg.Replace("05", "\r\n05");
                msg = msg.Replace("04", "04\r\n");
                msg = msg.Replace("02", "");
                msg = msg.Replace(" ", "");
                string[] mydata = msg.Split(new char[] { '\n' });
                for (int j = 0; j < mydata.Length; j++)
                {
                    string tempmyData = "";
                    if (mydata[j].StartsWith("05"))
                    {
                        for (int i = 2; i <= mydata[j].Length - 2; i = i + 2)
                        {
                            if (mydata[j].Substring(i, 2) == "04") i = mydata[j].Length;
                            else tempmyData = tempmyData + mydata[j].Substring(i, 2);
                        }
                        tempmyData = Util.HexString2Ascii(tempmyData);
                        Insert(tempmyData);
                    }
                    msg = "";
                }
            }
        }
    }

    /// <summary>
    /// Records come from splitting at CR. A Q record sets _RequestCode, an O record ending in "F"
    /// sets PID, and an R record containing "DOSE" is stored against that PID. PID "123-2" is
    /// stored as LabNo "123" with suffix "2". The reading has "//not" removed and is rounded to 2
    /// decimals, and each row is inserted on its own.
    /// </summary>
    public void Insert(string Data)
    {
        string PID = "";
        // Each frame's ETX, checksum and CR LF and the next frame's number are dropped, so every
        // record starts with its type letter.
        Data = System.Text.RegularExpressions.Regex.Replace(Data, "\u0003..\r\n[0-7]", "");
        string[] strDataArray = Data.Split(new char[] { '\r' });
        string prevparam = "";
        string prevPID = "";
        // Reset per call, so only a Q record in this message leads to an order being sent.
        _RequestCode = "";
        for (int i = 0; i < strDataArray.Length; i++)
        {
            try
            {
                if (strDataArray[i].StartsWith("Q|"))
                {
                    _RequestCode = strDataArray[i].Split(new char[] { '|' })[2].Split(new char[] { '^' })[1].Trim();
                }
                if (strDataArray[i].StartsWith("O|") && strDataArray[i].EndsWith("F"))
                {
                    PID = (strDataArray[i].Split(new char[] { '|' })[2].Split(new char[] { '^' })[0]).Trim();

                }
                else if (strDataArray[i].StartsWith("R|") && strDataArray[i].Contains("DOSE"))
                {
                    if (PID != "")
                    {
                        string suffix = "";
                        if (PID.Split(new char[] { '-' }).Length > 1)
                        {
                            suffix = PID.Split(new char[] { '-' })[1];
                        }

                        prevparam = "";

                        string param = strDataArray[i].Split(new char[] { '|' })[2];
                        param = param.Split(new char[] { '^' })[3];
                        string reading = strDataArray[i].Split(new char[] { '|' })[3];
                        reading = reading.Replace("//not", "");
                        if (prevparam != param)
                        {
                            prevparam = param;
                            prevPID = PID;
                            Mac_Observation objMac = new Mac_Observation();
                            objMac.LabNo = PID.Split(new char[] { '-' })[0];
                            objMac.Param = param;
                            objMac.Machine = Machine;
                            objMac.Reading = Util.GetString(Math.Round(Util.GetFloat(reading), 2));
                            objMac.Suffix=suffix;
                            objMac.AddRecord();
                            objMac.Insert();
                        }
                        else
                        {
                            prevparam = "";
                        }
                    }

                }
                // As soon as a Q record has set the code, the order is sent and the remaining
                // records are not parsed. An exception skips only the current record.
                if (_RequestCode != "")
                {
                    sendMachineParam(_RequestCode);
                    break;
                }
            }
            catch (Exception)
            { }
        }
    }
    /// <summary>
    /// Splits "123-2" into code "123" and suffix "2", then finds the active assays still waiting
    /// for a reading for that lab number, suffix and machine. If there are any, it builds H, P, O,
    /// C and L records, writes ENQ and sets isTransfer, and the frames go out on later ACKs. If
    /// there are none, nothing is sent.
    /// </summary>
    public void batchRequest(string RequestCodeBatch)
    {
        string suffix = "";
        _RequestCode = RequestCodeBatch;
        if (RequestCodeBatch.Split(new char[] { '-' }).Length > 1)
        {
            _RequestCode = RequestCodeBatch.Split(new char[] { '-' })[0];
            suffix = RequestCodeBatch.Split(new char[] { '-' })[1];
        }
        StringBuilder SQL = new StringBuilder();
        SQL.Append(" SELECT distinct(mpm.AssayNo) as AssayNo,md.pname FROM mac_param_master pm  ");
        SQL.Append(" INNER JOIN mac_data md ON md.LabObservation_ID=pm.LabObservation_id  ");
        SQL.Append(" INNER JOIN mac_machineparam mpm ON mpm.Machine_ParamID=pm.Machine_ParamID  ");
        SQL.Append(" INNER JOIN mac_machinemaster mm ON mm.MACHINEID=mpm.MACHINEID ");
        SQL.Append(" AND mm.MACHINENAME='" + SqlText.Escape(Machine) + "' AND md.Reading='' AND md.LabNo='" + SqlText.Escape(Util.getMachine_To_LabNo(_RequestCode)) + "' AND Suffix='" + SqlText.Escape(suffix) + "' and mpm.IsActive=1   ");

        DataTable dtOrder = Util_local.getDT(SQL.ToString());

        if (dtOrder.Rows.Count > 0)
        {
            StringBuilder TestCodes = new StringBuilder();
            SQL = new StringBuilder();
            for (int i = 0; i < dtOrder.Rows.Count; i++)
            {
                if (!(dtOrder.Rows.Count - 1 == i)) SQL.Append("^^^" + dtOrder.Rows[i]["AssayNo"].ToString() + "^\\"); else SQL.Append("^^^" + dtOrder.Rows[i]["AssayNo"].ToString() + "^");
            }
            // Each record ends in CR LF, so the transfer sends it as a frame of its own and puts
            // the frame number before it.
            TestCodes.Append("H|\\^&|||cobas-e411^1|||||host|TSDWN^BATCH|P|1\r\n");
            TestCodes.Append("P|1||" + RequestCodeBatch + "|||||U||||||40^Y\r\n");
            // The barcode is left-padded with spaces to 22 characters, and the current time is
            // written as yyyyMMddHHmmss.
            TestCodes.Append("O|1|" + RequestCodeBatch.PadLeft(22, ' ') + "|^^^^S1^SC|" + SQL.ToString() + "|R||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||||||||1||||||||||O\r\n");
            SQL = new StringBuilder();
            // Uses the Pname of the first row only.
            TestCodes.Append("C|1|L|" + dtOrder.Rows[0]["Pname"] + "^C2^C3^C4^C5|G\r\n");
            TestCodes.Append("L|1\r\n");
            sendData = TestCodes.ToString();
            DataLog dlResultServiceLog = new DataLog() { strPrefix = "1234" };
            dlResultServiceLog.GeneralLog("[ENQ]");
            byte[] trraaay = Util.HexStringToByteArray("05");
            port.Write(trraaay, 0, trraaay.Length);
            isTransfer = true;
        }
        else _testCount = 0;

    }

    /// <summary>
    /// Same split and lookup as batchRequest, but without the IsActive filter. It sends only H, P,
    /// O and L records. Assays 5 and 9 give "^^^5\^^^9" in the O record.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        string suffix = "";
        _RequestCode = RequestCode;
        if (RequestCode.Split(new char[] { '-' }).Length > 1)
        {
            _RequestCode = RequestCode.Split(new char[] { '-' })[0];
            suffix = RequestCode.Split(new char[] { '-' })[1];
        }
        StringBuilder SQL = new StringBuilder();
        SQL.Append(" SELECT distinct(mpm.AssayNo) as AssayNo FROM mac_param_master pm  ");
        SQL.Append(" INNER JOIN mac_data md ON md.LabObservation_ID=pm.LabObservation_id  ");
        SQL.Append(" INNER JOIN mac_machineparam mpm ON mpm.Machine_ParamID=pm.Machine_ParamID  ");
        SQL.Append(" INNER JOIN mac_machinemaster mm ON mm.MACHINEID=mpm.MACHINEID ");
        SQL.Append(" AND mm.MACHINENAME='" + SqlText.Escape(Machine) + "' AND md.Reading='' AND md.LabNo='" + SqlText.Escape(Util.getMachine_To_LabNo(_RequestCode)) + "' AND Suffix='" + SqlText.Escape(suffix) + "' ");
        
        DataTable dtOrder = Util_local.getDT(SQL.ToString());


        StringBuilder TestCodes = new StringBuilder();
        if (suffix == "")
        {
            TestCodes.Append("H|\\^&|\r\n");
            TestCodes.Append("P|1\r\n");
        }
        else
        {
            TestCodes.Append("H|\\^&|\r\n");
            TestCodes.Append("P|1\r\n");
        }
        SQL = new StringBuilder();
        // The barcode goes out as it was asked for, suffix included. When there are no pending
        // tests, "^^^0" is sent as a placeholder test.
        if (suffix == "") SQL.Append("O|1|" + RequestCode + "||"); else SQL.Append("O|1|" + RequestCode + "||");
        if (dtOrder.Rows.Count > 0)
        {
            for (int i = 0; i < dtOrder.Rows.Count; i++)
            {
                DataRow dr = dtOrder.Rows[i];
                if (i == (dtOrder.Rows.Count - 1))
                {
                    SQL.Append("^^^" + Util.GetString(dr["AssayNo"]));
                }
                else
                {
                    SQL.Append("^^^" + Util.GetString(dr["AssayNo"]) + "\\");
                }
            }

        }
        else SQL.Append("^^^0");
        SQL.Append("| R | | | | | | | | | | | | | | | | | | | | O");
        TestCodes.Append(SQL.ToString() + "\r\n");
        TestCodes.Append("L|1\r\n");
        sendData = TestCodes.ToString();
        DataLog dlResultLog = new DataLog() { strPrefix = "1234" };
        dlResultLog.GeneralLog(TestCodes.ToString());
        byte[] msgBytes = Util.HexStringToByteArray("05");
        port.Write(msgBytes, 0, msgBytes.Length);
        isTransfer = true;
    }

    private void SendACK()
    {
        byte[] msgBytes = Util.HexStringToByteArray("06");
        port.Write(msgBytes, 0, msgBytes.Length);
    }
}//Advia


/// <summary>
/// Returns "" for null and otherwise the result of MySqlHelper.EscapeString. Callers place the
/// result inside single-quoted SQL literals.
/// </summary>
internal static class SqlText
{
    public static string Escape(string value)
    {
        return value == null ? "" : MySqlHelper.EscapeString(value);
    }
}
