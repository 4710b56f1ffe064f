/*
 * Drives an ASTM exchange with one analyzer over a serial port. Received bytes are buffered as hex
 * text, ENQ and frames are acknowledged, and a full ENQ…EOT transmission is parsed into result
 * rows or answered with an order message. load hooks getData to the port's DataReceived event, so
 * all receiving happens inside that handler, as does all frame sending after the first ENQ. Insert
 * stores results through Mac_Observation and calls sendMachineParam for query records.
 * sendMachineParam fills sendData, sets isTransfer and writes ENQ, and each later ACK from the
 * analyzer releases one frame until EOT. Requests that arrive during a transfer wait in
 * pendingRequests.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Data;

public class AdviaCentaurXPT
{
    /// <summary>
    /// This instance is replaced in load by the shared GlobalData.comPort, so load must run before
    /// any read or write.
    /// </summary>
    SerialPort port = new SerialPort();

    /// <summary>
    /// Hex text of the frame still being received. Bytes from several DataReceived events are
    /// joined with single spaces until a frame boundary is recognized.
    /// </summary>
    string msg = "";
    string Machine = "";
    /// <summary>
    /// Order text not yet sent. Each ACK during a transfer removes up to 240 characters from the
    /// front, and an empty value means the next ACK ends the transfer with EOT.
    /// </summary>
    private string sendData = "";
    /// <summary>
    /// True from the ENQ written by sendMachineParam until EOT is sent. While it is set, incoming
    /// ACKs drive frame sending and any other received data aborts the transfer.
    /// </summary>
    private bool isTransfer = false;
    /// <summary>
    /// Sample codes from query records that arrived while a transfer was running. One is taken
    /// after each completed transfer, and all are dropped when a transfer is aborted.
    /// </summary>
    private System.Collections.Generic.Queue<string> pendingRequests = new System.Collections.Generic.Queue<string>();
    private string _RequestCode = "";
    /// <summary>
    /// ASTM frame number of the next outgoing frame; it starts at 1 for each message, counts up to
    /// 7 and then wraps to 0.
    /// </summary>
    private int Prefix = 1;
    /// <summary>
    /// Hex text of the whole transmission from ENQ onward, built by appending each completed frame;
    /// it is discarded whenever it does not start with 05.
    /// </summary>
    string MsgData = "";

    DataLog dlMsgLog = new DataLog();
    System.Timers.Timer timer1 = new System.Timers.Timer();
    public string RacNo = "";

    public string Pos = "";

    public void load()
    {
        Machine = Util.getApp("Machine");

        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);               
      
    }

    /// <summary>
    /// SerialPort raises DataReceived on a secondary thread, so getData runs there and not on the
    /// UI thread.
    /// </summary>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        getData();
    }

    private void getData()
    {
        if (port.IsOpen)
        {
            // Only the bytes already buffered are read; a frame split across several events is
            // pieced together later through msg.
            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);
            string data = Util.ByteArrayToHexString(buffer).Trim();
            if (data != "")
            {
                // Joining with one space keeps the text as space-separated byte pairs, so
                // comparisons such as "04 05" still match when the bytes came in separate reads.
                msg = msg.Trim() + " " + data.Trim();
                msg = msg.Trim();
                GlobalData.DisplayData(data);

                dlMsgLog.GeneralLog("AdviaCentaurXP:".PadLeft(15, ' ') + Util.HexString2Ascii(data));


                // A lone ENQ opens a transmission: it is copied into MsgData and acknowledged.
                if (msg == "05")
                {
                    MsgData += " " +msg;
                    msg = "";
                    SendACK();
                }
                else if (msg == "04 05")
                {
                    // EOT and ENQ arriving together in one read are appended and acknowledged as
                    // one unit.
                    MsgData += " " + msg;
                    msg = "";
                    SendACK();
                }
                else if(msg.StartsWith("02") && msg.EndsWith("0D 0A"))
                    {
                        // A complete frame (STX … CR LF) is added to the transmission and
                        // acknowledged, so the analyzer sends the next one.
                        MsgData += " " + msg;
                        msg = "";
                        SendACK();
                    }
                    
                else
                {
                    if (msg.StartsWith("05 02") && msg.EndsWith("0D 0A"))
                    {
                        MsgData += " " + msg;
                        msg = "";
                        SendACK();
                    }
                    // A frame whose start arrived in an earlier event is recognized by its CR LF
                    // ending alone.
                    if (msg.EndsWith("0D 0A"))
                    {
                        MsgData += " " + msg;
                        msg = "";
                        SendACK();
                    }
                    else if (msg.Contains("04"))
                    {
                        // EOT ends the transmission. The ACK is withheld when the buffered text
                        // holds a query record, so the host's next write is the ENQ that Insert
                        // triggers below through sendMachineParam, unless a running transfer makes
                        // it queue the request.
                        MsgData += " " + msg;
                        msg = "";
                        if(!Util.HexString2Ascii(MsgData.Trim()).Contains("Q|"))
                        {
                            SendACK();
                        }
                    }
                    else if (msg.Contains("06"))
                    {
                        // A received ACK is not part of a transmission, so both buffers are reset;
                        // during a transfer the ACK is handled below through data.
                        msg = "";
                        MsgData = "";
                    }
                }
                MsgData = MsgData.Trim();

                // On the sending side, data (the bytes of this read alone) decides whether the
                // next frame goes out.
                if (isTransfer)
                {
                    if (data == "06")
                    {
                        // When nothing is left, EOT closes the message, and the next queued query,
                        // if any, starts a new ENQ at once.
                        if (sendData.Length == 0)
                        {
                            GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                            byte[] dataTo = Util.HexStringToByteArray("04");        //EOT
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                            port.Write(dataTo, 0, dataTo.Length);
                            isTransfer = false;
                            if (pendingRequests.Count > 0) sendMachineParam(pendingRequests.Dequeue());

                        }
                        else if (sendData.Length > 240)
                        {

                            // Text longer than 240 characters goes out as 240-character
                            // intermediate frames ending in ETB. For 500 characters, frame 1
                            // carries 240 and leaves 260, frame 2 carries 240 and leaves 20, frame
                            // 3 is the final ETX frame, and the ACK after that sends EOT.
                            string senddata = Prefix + sendData.Substring(0, 240);
                            Prefix++;
                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }
                            sendData = sendData.Substring(240);
                            // The checksum is computed over STX, frame number, text and ETB, and
                            // is followed by CR LF.
                            senddata = Convert.ToChar(2).ToString() + senddata + Convert.ToChar(23).ToString() +
                                Util.computeCheckSum(Convert.ToChar(2).ToString() + senddata + Convert.ToChar(23).ToString()) + "\r\n";
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + senddata);
                            GlobalData.DisplayDataReading(senddata);
                            byte[] dataTo = System.Text.Encoding.ASCII.GetBytes(senddata);        //STX Frame# Data ETB  Cs  CR LF
                            port.Write(dataTo, 0, dataTo.Length);
                        }
                        else
                        {

                            // Last piece of the message: ETX marks the final frame, and emptying
                            // sendData makes the next ACK end the transfer.
                            string senddata = Prefix + sendData;
                            Prefix++;
                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }
                            senddata = Convert.ToChar(2).ToString() + senddata + Convert.ToChar(3).ToString() +
                                Util.computeCheckSum(Convert.ToChar(2).ToString() + senddata + Convert.ToChar(3).ToString()) + "\r\n";
                            GlobalData.DisplayDataReading(senddata);
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + senddata);
                            byte[] dataTo = System.Text.Encoding.ASCII.GetBytes(senddata);        //STX Frame# Data ETX  Cs  CR LF
                            port.Write(dataTo, 0, dataTo.Length);
                            sendData = "";
                        }
                    }
                    else
                    {
                        // Any reply other than a single ACK (a NAK, for example) ends the transfer
                        // with EOT. It discards the unsent text, resets the frame counter and
                        // drops every queued request.
                        byte[] dataTo = Util.HexStringToByteArray("04");        //EOT
                        port.Write(dataTo, 0, dataTo.Length);
                        isTransfer = false;
                        sendData = "";
                        Prefix = 1;
                        pendingRequests.Clear();
                    }
                }

                // Data outside a transmission that started with ENQ is dropped here.
                if (!MsgData.StartsWith("05"))
                {
                    MsgData = "";
                    msg = "";
                }
                
                // A transmission is complete once it runs from ENQ to EOT. It is logged without
                // those control bytes and then parsed by Insert.
                if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
                {
                    GeneralLog(Util.HexString2Ascii(MsgData.Replace("05", "").Replace("04", "").Trim()));
                    GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                    Insert(MsgData);
                }
            }
        }
    }

    /// <summary>
    /// Parses one complete ENQ…EOT transmission given as space-separated hex text. MsgData is
    /// cleared first so the next transmission starts empty.
    /// </summary>
    public void Insert(string Data)
    {
        MsgData = "";

        try
        {
            MsgData = "";
            // Removing the 05 and 04 byte pairs drops ENQ and EOT before the hex text is turned
            // back into characters.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] records = Regex.Split(Data, "\r\n");
            Data = "";
            // Each CR LF-terminated frame loses its first two characters (STX and the frame
            // number) and its last three (ETX or ETB plus two checksum characters); from STX 1
            // R|…CR ETX c c only R|…CR is kept. The empty element after the final CR LF is
            // skipped, and text split across ETB frames is joined back together.
            for (int i = 0; i < records.Length - 1; i++)
            {
                Data += records[i].Substring(2, records[i].Length - 5);
            }
            // The joined text is then split into ASTM records on CR.
            records = Data.Split(new char[] { '\r' });
            string SID = "";
            Mac_Observation OBX = new Mac_Observation();
            
            for (int i = 0; i < records.Length; i++)
            {

                if (records[i].StartsWith("O|"))
                {
                    // The specimen ID is the first component of field 2, so O|1|S100^x gives S100;
                    // later result records use it until the next order record.
                    SID = records[i].Split(new char[] { '|' })[2].Trim().Split(new char[] { '^' })[0];
                }
                else if (records[i].StartsWith("R|"))

                {
                    string dtentry = "";
                    try
                    {
                        // Field 12 becomes the result time. When it is empty, or missing so that
                        // the index error is caught, the current time in yyyyMMddHHmmss form is
                        // used.
                        dtentry = records[i].Split(new char[] { '|' })[12].Trim();
                        if (string.IsNullOrEmpty(dtentry))
                            dtentry = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayData(ex.Message);
                        dtentry = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    OBX.dtentry = dtentry;

                   
                    // Only test IDs ending in DOSE or INDX are stored. For R|1|^^^TSH^DOSE|2.5/x
                    // the parameter is the machine name plus _TSH and the reading is 2.5, because
                    // both are cut at the first '/'.
                    if (records[i].Split(new char[] { '|' })[2].EndsWith("DOSE")|| records[i].Split(new char[] { '|' })[2].EndsWith("INDX"))
                    {
                        string param = records[i].Split(new char[] { '|' })[2].Split(new char[] { '^' })[3].Split(new char[] { '/' })[0].Trim();
                        string reading = records[i].Split(new char[] { '|' })[3].Split(new char[] { '/' })[0].Trim();
                        OBX.LabNo = SID;
                        OBX.Machine = Machine;
                        OBX.Param = Machine + "_" + param;
                        OBX.Suffix = "";
                        OBX.Reading = reading;
                        OBX.AddRecord();
                    }
                }
                else if (records[i].StartsWith("Q|"))
                {
                    if (records[i].Split(new char[] { '|' })[2] != "")
                    {
                        // The sample code is component 1 of field 2. When field 2 is empty the
                        // earlier SID is kept, and even an empty SID still gets a reply.
                        SID = records[i].Split(new char[] { '|' })[2].Split(new char[] { '^' })[1].Trim();
                    }


                    sendMachineParam(SID);
                }
            }
            // Collected rows are written in one call, and only when at least one result passed the
            // filters.
            if (OBX.dtRecord.Rows.Count > 0)
            {
                OBX.Insert();
            }
        }
        catch (Exception ex)
        {
            // Any parse failure abandons the whole transmission and is logged under the error
            // prefix; rows added before the failure are not inserted.
            DataLog dldata = new DataLog();
            dldata.strPrefix = "error";
            dldata.GeneralLog(ex.GetBaseException().ToString());
        }
    }

    /// <summary>
    /// Starts an order reply for one sample code. While a transfer is running, the code is only
    /// queued, and getData dequeues it after EOT.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        StringBuilder MSH = new StringBuilder();
        StringBuilder ORC = new StringBuilder();
        if (isTransfer) { pendingRequests.Enqueue(RequestCode); return; }
        if (RequestCode != "")
        {
            _RequestCode = RequestCode;

            DataTable dtListdata = GlobalData.getOrder(RequestCode);

            // Assays become universal test IDs joined by the repeat delimiter '\': for assays 10
            // and 20 the field is ^^^10^\^^^20^.
            for (int i = 0; i < dtListdata.Rows.Count; i++)
            {
                if (!((dtListdata.Rows.Count - 1) == i))
                {
                    ORC.Append(@"^^^" + dtListdata.Rows[i]["AssayNo"].ToString() + @"^\");
                }
                else
                {
                    ORC.Append(@"^^^" + dtListdata.Rows[i]["AssayNo"].ToString()+@"^");
                }
            }
            // With orders, the message is a header, patient, order and terminator record, each
            // ending in CR.
            if (dtListdata.Rows.Count > 0)
            {
                MSH.Append("H|\\^&\r");
                MSH.Append("P|1|||||||U\r");
                MSH.Append("O|1|" + RequestCode + "||" + ORC.ToString() + "|R||||||||||||||||||||Q\r");
                MSH.Append("L|1|F\r");
            }
            else
            {
                // When the code has no orders, or the code is empty, the message holds only a
                // header and a terminator with code I.
                MSH.Append("H|\\^&\r");                
                MSH.Append("L|1|I\r");
            }
        }
        else
        {
            MSH.Append("H|\\^&\r");
            MSH.Append("L|1|I\r");
        }
        // The message is not written here: only ENQ goes out, and getData sends sendData frame by
        // frame as ACKs arrive, starting at frame number 1.
        sendData = MSH.ToString();
        // strPrefix stays Order for every later dlMsgLog call.
        dlMsgLog.strPrefix = "Order";
        dlMsgLog.GeneralLog(MSH.ToString());
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] dataTo = Util.HexStringToByteArray("05");        //ENQ
        port.Write(dataTo, 0, dataTo.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
       

    }

  
    /// <summary>
    /// Appends one line to a daily DataLog/yyyyMMdd_QC.txt file below the application folder, only
    /// when the CreateLog setting is "1". The folder and file are created when missing, and every
    /// exception is swallowed so a logging failure never reaches the caller.
    /// </summary>
    public void GeneralLog(string exp)
    {
        try
        {
            if (Util.getApp("CreateLog") == "1")
            {
                if (!System.IO.Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/DataLog"))
                    System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/DataLog");

                string path = AppDomain.CurrentDomain.BaseDirectory + "/DataLog/" + DateTime.Now.ToString("yyyyMMdd") + "_QC.txt";
                if (System.IO.File.Exists(path))
                {
                    System.IO.StreamWriter sd = System.IO.File.AppendText(path);
                    sd.WriteLine(exp);
                    sd.Close();
                    sd.Dispose();
                }
                else
                {
                    System.IO.FileStream fs = System.IO.File.Create(path);
                    System.IO.StreamWriter writer = new System.IO.StreamWriter(fs);
                    writer.WriteLine(exp);
                    writer.Close();
                    writer.Dispose();
                    fs.Close();
                }
            }
        }
        catch (Exception)
        {
        }
    }


    /// <summary>
    /// Writes a single ACK byte to the port and logs it.
    /// </summary>
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] dataTo = Util.HexStringToByteArray("06");
        port.Write(dataTo, 0, dataTo.Length);      
    }
}
