/*
 * Runs a serial link in both directions: incoming bytes are gathered as hex text, each control
 * byte and frame is acknowledged, and a finished message running from 05 to 04 is parsed into
 * Mac_Observation rows. SendMachineParam builds an order message, writes 05 and sets isTransfer;
 * each 06 then read in port_DataReceived releases the next framed chunk of sendData, and 04
 * follows once nothing is left. msg, MsgData, sendData, isTransfer and Prefix are shared by the
 * handler and SendMachineParam, so load must run first to attach the handler to GlobalData's port.
 */
using System;
using MySql.Data.MySqlClient;
using System.IO.Ports;
using System.Diagnostics;
using System.Data;
using System.Text.RegularExpressions;
using System.Text;

public class NEPH630
{
    /// <summary>
    /// load replaces this with the shared GlobalData.comPort, which is the port read and written
    /// afterwards.
    /// </summary>
    SerialPort port = new SerialPort();
    private string msg = "";    // HexString of command or data
    private string Machine = "";
    private string sendData = "";
    private bool isTransfer = false;
    private string _RequestCode = "";
    /// <summary>
    /// Frame number written before each outgoing chunk: starts at 1, counts up to 7, then wraps to
    /// 0.
    /// </summary>
    int Prefix = 1;
    public string RacNo;
    public string Pos;
    /// <summary>
    /// Accepted pieces of the incoming message as hex text, starting with 05 and growing until 04
    /// is added.
    /// </summary>
    string MsgData = "";
    DataLog dlMsgLog = new DataLog();

    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        // The port is opened and shared through GlobalData, and the handler is attached to that
        // shared port, so every write in this class goes to it.
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            // Reads only the bytes already buffered; a frame split across several events is
            // rebuilt in msg.
            int n = port.BytesToRead;
            byte[] comBuffer = new byte[n];
            port.Read(comBuffer, 0, n);

            string data = Util.ByteArrayToHexString(comBuffer).Trim();

            GlobalData.DisplayData(data);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(data));
            msg = msg.Trim() + " " + data.Trim();
            msg = msg.Trim();
            
            // A lone 05 or a frame from 02 to CR LF is added to MsgData and answered with 06; a 04
            // is added with no reply; otherwise text containing 06 clears both buffers. Anything
            // else stays in msg to be joined with the next read.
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
            // While an order is being sent, only a read equal to exactly 06 moves the transfer on;
            // any other bytes make the host send 04 and drop the rest of sendData.
            if (isTransfer)
            {
                if (data == "06")
                {
                    if (sendData.Length == 0)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] msg = Util.HexStringToByteArray("04");
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(msg, 0, msg.Length);
                        isTransfer = false;
                    }
                    else if (sendData.Length > 240)
                    {
                        string exp = Prefix + sendData.Substring(0, 240);
                        Prefix++;
                        if (Prefix > 7)
                            Prefix = 0;
                        sendData = sendData.Substring(240);
                        // Frame layout: 0x02, frame number, text, end byte, the checksum from
                        // Util.computeCheckSum over 0x02 through the end byte, then CR LF.
                        exp = Convert.ToChar(0x02).ToString() + exp + Convert.ToChar(0x17).ToString() + Util.computeCheckSum(Convert.ToChar(0x02).ToString() + exp + Convert.ToChar(0x17).ToString()) + "\r\n";
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + exp);
                        GlobalData.DisplayDataReading(exp);
                        byte[] msg = System.Text.Encoding.ASCII.GetBytes(exp);
                        port.Write(msg, 0, msg.Length);
                    }
                    else
                    {
                        string exp = Prefix + sendData;
                        Prefix++;
                        if (Prefix > 7)
                            Prefix = 0;
                        exp = Convert.ToChar(0x02).ToString() + exp + Convert.ToChar(0x03).ToString() + Util.computeCheckSum(Convert.ToChar(0x02).ToString() + exp + Convert.ToChar(0x03).ToString()) + "\r\n";
                        GlobalData.DisplayDataReading(exp);
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + exp);
                        byte[] msg = System.Text.Encoding.ASCII.GetBytes(exp);
                        port.Write(msg, 0, msg.Length);
                        // With sendData empty, the next 06 makes the host send 04 and end the
                        // transfer.
                        sendData = string.Empty;
                    }
                }
                else
                {
                    byte[] msg = Util.HexStringToByteArray("04");
                    port.Write(msg, 0, msg.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                }
            }

            // Frames that arrive without a preceding 05 are dropped here, together with any
            // partial bytes still in msg.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }
            
            // Once MsgData runs from 05 to 04 it is written to the trace log, its text without the
            // 05 and 04 tokens goes to the daily QC file, and Insert stores its results.
            if ((MsgData.StartsWith("05") && MsgData.EndsWith("04")))
            {
                dlMsgLog.GeneralLog("NEPH360:".PadLeft(15, ' ') + Util.HexString2Ascii(MsgData));
                GeneralLog(Util.HexString2Ascii(MsgData.Replace("05", "").Replace("04", "").Trim()));
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
                MsgData = "";
            }

            
        }
    }

    public void Insert(string Data)
    {
        try
        {
            MsgData = "";
            Data = Data.Replace("05", "");
            Data = Data.Replace("04", "");
            Data = Data.Trim();

            Data = Util.HexString2Ascii(Data);
            string[] str1 = Regex.Split(Data, "\r\n");

            Data = "";
            // Splitting on CR LF leaves an empty last element, so the loop stops one short.
            // Substring(2, Length - 5) drops the leading 0x02 and frame number and the trailing
            // end byte and two checksum characters, so a 20-character frame keeps characters 2
            // through 16.
            for (int i = 0; i < str1.Length - 1; i++)
            {
                Data += str1[i].Substring(2, str1[i].Length - 5);
            }
            // The frame pieces are joined before this split on CR, so a record that runs across a
            // frame border comes out whole.
            str1 = Data.Split('\r');

            string labNo = "";
            string result1 = "";
            Mac_Observation dl = new Mac_Observation();
            for (int i = 0; i < str1.Length; i++)
			{
                // The specimen id is field 2 of an O record and applies to each following R record
                // until the next O record.
                if (str1[i].StartsWith("O|") )
                {
                    labNo = str1[i].Split('|')[2].Trim();
                }
                else if (str1[i].StartsWith("R|"))
                {
                    try
                    {
                        // Field 12 of an R record is the time stamp; if it is empty or the record
                        // has fewer fields, the current time in yyyyMMddHHmmss form is used.
                        result1 = str1[i].Split('|')[12].Trim();
                        if (string.IsNullOrEmpty(result1))
                            result1 = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayData(ex.Message);
                        result1 = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    dl.dtentry = result1;
                    // The test code is the fifth ^ part of field 2, so "^^^^ABC" gives ABC, stored
                    // as the machine name, an underscore and ABC.
                    string param = str1[i].Split('|')[2].Split('^')[4].Trim();
                    string reading = str1[i].Split('|')[3].Trim();

                    dl.LabNo = labNo;
                    dl.Machine = Machine;
                    dl.Param = Machine + "_" + param;
                    dl.Suffix = "";
                    dl.Reading = reading;
                    dl.AddRecord();
                }
			}

            // The rows are inserted in one call, and only when at least one R record was read.
            if (dl.dtRecord.Rows.Count > 0)
            {
                dl.Insert();
                dl.dtRecord.Clear();
            }
        }
        catch (Exception ec)
        {
            DataLog errorLog = new DataLog() { strPrefix = "InsertError" };
            errorLog.GeneralLog(ec.GetBaseException().ToString());
        }
    }

    public void SendMachineParam(string RequestCode)
    {
        StringBuilder sbHeader = new StringBuilder();
        StringBuilder sb = new System.Text.StringBuilder();

        // Each ordered assay from GlobalData.getOrder becomes ^^^assay^, joined by a backslash;
        // assays 10 and 20 give ^^^10^\^^^20^.
        if (RequestCode != "")
        {
            _RequestCode = RequestCode;
            DataTable dtOrder = GlobalData.getOrder(RequestCode);
            for (int i = 0; i < dtOrder.Rows.Count; i++)
            {
                if ((dtOrder.Rows.Count - 1) != i)
                {
                    sb.Append("^^^" + dtOrder.Rows[i]["AssayNo"].ToString() + "^\\");
                }
                else
                {
                    sb.Append("^^^" + dtOrder.Rows[i]["AssayNo"].ToString() + "^");
                }
            }
            if (dtOrder.Rows.Count > 0)
            {
                sbHeader.Append("H|\\^&\r");
                sbHeader.Append("P|1|||||||U\r");
                sbHeader.Append("O|1|" + RequestCode + "||" + sb.ToString() + "|R||||||||||||||||||||Q\r");
                sbHeader.Append("L|1|F\r");
            }
            else
            {
                sbHeader.Append("H|\\^&\r");
                sbHeader.Append("L|1|I\r");
            }
            

        }
        else
        {
            sbHeader.Append("H|\\^&\r");
            sbHeader.Append("L|1|I\r");
        }
        // Nothing is framed yet: the text waits in sendData, the frame counter restarts at 1 and
        // only 05 is written, so the instrument's 06 replies drive the frames in
        // port_DataReceived.
        sendData = sbHeader.ToString();
        new DataLog { strPrefix = "Order" }.GeneralLog(sendData);
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] msg = Util.HexStringToByteArray("05");
        port.Write(msg, 0, msg.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }

    /// <summary>
    /// Appends a line to a per-day file yyyyMMdd_QC.txt in a DataLog folder under the application
    /// directory, creating the folder if needed; it writes only when CreateLog is "1" and discards
    /// any error.
    /// </summary>
    public void GeneralLog(string exp)
    {
        try
        {
            if (Util.getApp("CreateLog") == "1")
            {
                if (!System.IO.Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/DataLog"))
                    System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/DataLog");

                string Log = AppDomain.CurrentDomain.BaseDirectory + "/DataLog/" + DateTime.Now.ToString("yyyyMMdd") + "_QC.txt";
                if (System.IO.File.Exists(Log))
                {
                    using (System.IO.StreamWriter w = System.IO.File.AppendText(Log))
                    {
                        w.WriteLine(exp);
                        w.Close();
                        w.Dispose();
                    }
                }
                else
                {
                    using (System.IO.FileStream sr = System.IO.File.Create(Log))
                    {
                        using (System.IO.StreamWriter w = new System.IO.StreamWriter(sr))
                        {
                            w.WriteLine(exp);
                            w.Close();
                            w.Dispose();
                            sr.Close();
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {

        }
    }

    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] msg = Util.HexStringToByteArray("06");
        port.Write(msg, 0, msg.Length);
    }
}
