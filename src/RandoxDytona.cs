/*
 * Runs the host side of an ASTM-style serial exchange with an analyser. It acknowledges the
 * instrument's ENQ, its frames and its EOT, and builds up the hex text of a whole session. When
 * the EOT arrives it either stores R-record readings as Mac_Observation rows or answers a Q record
 * by sending an order. load must be called first to attach the handler to the shared GlobalData
 * port. After that, port_DataReceived is the only entry point: it handles incoming data and, while
 * isTransfer is set, sends one order frame per incoming event.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Data;
using System.Text.RegularExpressions;

public class RandoxDytona
{
    private SerialPort port = new SerialPort();
    /// <summary>
    /// Hex text that has arrived but is not yet recognised as an ENQ, a whole frame or an EOT. It
    /// grows across events.
    /// </summary>
    private String msg = "";
    private string Machine = "";
    private string sendData = "";
    /// <summary>
    /// Set by sendMachineParam. Cleared when EOT goes out after the last frame, or when a NAK
    /// arrives.
    /// </summary>
    private bool isTransfer = false;
    private string _RequestCode = "";
    public string RacNo;
    public string Pos;
    /// <summary>
    /// Frame number placed after STX. It runs 1 to 7, then 0, and repeats.
    /// </summary>
    private int Prefix = 1;
    private String MsgData = "";
    private int strIndex = 0;
    DataLog dlMsgLog = new DataLog();
    /// <summary>
    /// Must run before any data arrives. It replaces the port created at construction with
    /// GlobalData.comPort.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DtrEnable = true;
        port.RtsEnable = true;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;
        int byteCount = port.BytesToRead;
        Byte[] bytedata = new Byte[byteCount];
        port.Read(bytedata, 0, byteCount);
        String strData1 = Util.ByteArrayToHexString(bytedata).Trim();
        // Example: the events "02 31 48" and then "0D 0A" leave msg as "02 31 48 0D 0A", which the
        // frame rule below then matches.
        msg = msg.Trim() + " " + strData1.Trim();
        msg = msg.Trim();
        dlMsgLog.GeneralLog("Randox:".PadLeft(15, ' ') + Util.HexString2Ascii(strData1));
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
            // EOT closes the session, so MsgData now ends with "04", which the check at the end of
            // this method looks for.
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.Contains("06"))
        {
            // An ACK from the instrument answers the host's own ENQ or frame. Clearing both
            // buffers keeps it out of the received session.
            msg = "";
            MsgData = "";
        }
        MsgData = MsgData.Trim();
        // While an order is pending, each incoming event (normally the instrument's ACK) moves the
        // transfer one step on.
        if (isTransfer)
        {
            // A NAK aborts the transfer: EOT is written and the counters are reset for the next
            // order.
            if (strData1 == "15")
            {
                Byte[] bytedata1 = Util.HexStringToByteArray("04");

                port.Write(bytedata1, 0, bytedata1.Length);
                isTransfer = false;
                sendData = "";
                Prefix = 1;
                strIndex = 0;
            }
            else
                if (sendData.Split('\n').Length == strIndex)
                {
                    // With the five pieces that sendMachineParam builds, strIndex reaches 5 here
                    // and EOT ends the transfer.
                    GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                    Byte[] bytedata1 = Util.HexStringToByteArray("04");
                    Prefix = 1;
                    strIndex = 0;
                    GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                    port.Write(bytedata1, 0, bytedata1.Length);
                    isTransfer = false;
                    sendData = "";
                }
                else
                {
                    String Data = Prefix + sendData.Split('\n')[strIndex];
                    Prefix++;
                    if (Prefix > 7)
                        Prefix = 0;
                    strIndex++;
                    // A frame is STX, the number and record text, ETX, a checksum over the number
                    // and text, then CR LF. For example, Prefix 1 and the piece "H|...\r" are sent
                    // as "1H|...\r" inside the frame.
                    Data = Convert.ToChar(2).ToString() + Data + Convert.ToChar(3) + Util.computeCheckSum_Elecsys(Data) + "\r\n";
                    GlobalData.DisplayDataReading(Data);
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Data);
                    byte[] stdata = Encoding.ASCII.GetBytes(Data);
                    port.Write(stdata, 0, stdata.Length);
                }
        }
        // Data not opened by an ENQ is dropped, including any partial frame still held in msg.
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
    /// <summary>
    /// Parses a finished session and stores its readings, or answers a query. MsgData is cleared
    /// first, so when an exception is logged the session is lost.
    /// </summary>
    public void Insert(string Data)
    {
        try
        {

            MsgData = "";

            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);

            // Each piece still carries its STX, frame digit, ETX and checksum. The piece after the
            // final LF is skipped by the loop bound.
            string[] listData = Regex.Split(Data, "\n");
            Data = "";
            string labno = "";
            string readval = "";
            string testname = "";

            Mac_Observation obj = new Mac_Observation();

            for (int j = 0; j < listData.Length - 1; j++)
            {
                if (listData[j].Contains("P|"))
                {
                    labno = listData[j].Split('|')[2].Trim();
                }

                else if (listData[j].IndexOf("R|") == 2)
                {
                    // The record type must sit at index 2, just after STX and the frame digit.
                    // Example: "R|1|^^^GLU/1|5.4|" gives test "GLU" and reading "5.4", stored
                    // under the most recent lab number.
                    testname = listData[j].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                    readval = listData[j].Split('|')[3].Split('/')[0].Trim();

                    obj.LabNo = labno;
                    obj.Machine = Machine;
                    obj.Param = Machine + '_' + testname;
                    obj.Suffix = "";
                    obj.Reading = readval;
                    obj.AddRecord();
                }
                else if (listData[j].Contains("Q|"))
                {
                    // The order reply starts at once, and the rest of the session is not parsed.
                    labno = listData[j].Split('|')[2].Trim();
                    sendMachineParam(labno);
                    break;
                }
            }
            if (obj.dtRecord.Rows.Count > 0)
                obj.Insert();
        }
        catch (Exception ex)
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "Innsertsection";
            dl.GeneralLog(ex.ToString());
        }
    }
    /// <summary>
    /// Builds the order from GlobalData.getOrder and sends ENQ. port_DataReceived then sends the
    /// frames as the instrument acknowledges them, relying on strIndex being 0 from the end of the
    /// previous transfer.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        
        string sampletype = "";
        _RequestCode = RequestCode;
        
        DataTable dt = GlobalData.getOrder(RequestCode);
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        System.Text.StringBuilder sbASTM = new System.Text.StringBuilder();
        string pname = "";
        string ptype = "";
        string page = "";
        string Pgender = "";
        for (int i = 0; i < dt.Rows.Count; i++)
        {
            // Test IDs are joined with '\'; for example, 12 and 15 give "^^^12\^^^15". With no
            // rows, both this field and pname stay empty.
            if (dt.Rows.Count - 1 != i)
                sbASTM.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + '\\');
            else
                sbASTM.Append("^^^" + dt.Rows[i]["AssayNo"].ToString());


            pname = dt.Rows[i]["Pname"].ToString();
            ptype = dt.Rows[i]["PatientID"].ToString();
            page = dt.Rows[i]["Age"].ToString();
            Pgender = dt.Rows[i]["Gender"].ToString();
        }

        // Every record except L ends in CR LF, so splitting on '\n' gives five pieces, with L
        // keeping its lone CR.
        sb.Append("H|\\^&|||Host|||||||||" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
        sb.Append("P|1|" + RequestCode + "|||^^|||||||||\r\n");
        sb.Append("O|1|" + RequestCode + "||" + sbASTM.ToString() + "\r\n");
        sb.Append("C|1|I|" + pname.Trim() + "|G\r\n");
        sb.Append("L|1\r");

        sendData = sb.ToString();
        DataLog dlOrder = new DataLog();
        dlOrder.strPrefix = "Order";
        dlOrder.GeneralLog(sendData);

        Prefix = 1;
        isTransfer = true;

        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));

        Byte[] bytedata = Util.HexStringToByteArray("05");
        port.Write(bytedata, 0, bytedata.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }

    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] ACKbyt = Util.HexStringToByteArray("06");
        port.Write(ACKbyt, 0, ACKbyt.Length);
    }
}
