/*
 * Plays the host in an ASTM-style serial dialogue with an analyser. It acknowledges ENQ, whole
 * frames and EOT, and collects the session as hex text. At EOT it rebuilds the records and either
 * stores R readings as Mac_Observation rows or answers a Q record. The order it answers with
 * carries a sample-type field, set by comparing the first order row's VialID with the "SampleType"
 * setting. load wires port_DataReceived to the shared port. That handler also sends the order one
 * frame per incoming event while isTransfer is true.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Data;
using System.Text.RegularExpressions;

public class Randox_sampletype
{
    private SerialPort port = new SerialPort();
    /// <summary>
    /// Unmatched incoming hex text. It is kept across events until it forms an ENQ, a CR LF-ended
    /// frame or an EOT.
    /// </summary>
    private String msg = "";
    private string Machine = "";
    private string sendData = "";
    /// <summary>
    /// True from the host's ENQ until the final EOT, or until a NAK arrives.
    /// </summary>
    private bool isTransfer = false;
    private string _RequestCode = "";
    public string RacNo;
    public string Pos;
    private int Prefix = 1;
    private String MsgData = "";
    private int strIndex = 0;
    DataLog dlMsgLog = new DataLog();
    /// <summary>
    /// Needs to run before any data arrives. The handler uses GlobalData.comPort from then on.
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
        if (port.IsOpen)
        {
            int byteCount = port.BytesToRead;
            Byte[] bytedata = new Byte[byteCount];
            port.Read(bytedata, 0, byteCount);
            String strData1 = Util.ByteArrayToHexString(bytedata).Trim();
            // Partial frames are joined; for example, "02 31" and then "50 0D 0A" form one frame.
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
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.Contains("06"))
            {
                // The instrument's ACK of a host ENQ or frame is not stored; both buffers are
                // reset.
                msg = "";
                MsgData = "";
            }
            MsgData = MsgData.Trim();
            if (isTransfer)
            {
                // A NAK stops the transfer with EOT and resets the counters for the next order.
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
                        // All pieces are sent; for a five-record order, strIndex is 5 here.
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
                        // After frame 7, the next frame is numbered 0.
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }
                        strIndex++;
                        // Layout: STX, frame number and record text, ETX, checksum, CR LF. The
                        // checksum input is the number plus the text.
                        Data = Convert.ToChar(2).ToString() + Data + Convert.ToChar(3) + Util.computeCheckSum_Elecsys(Data) + "\r\n";
                        GlobalData.DisplayDataReading(Data);
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Data);
                        byte[] stdata = Encoding.ASCII.GetBytes(Data);
                        port.Write(stdata, 0, stdata.Length);
                    }
            }
            // Traffic outside an ENQ-opened session, including a partial frame in msg, is
            // discarded.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }
            // The EOT was acknowledged earlier in this call, so any ENQ sent through Insert
            // follows that ACK.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
            }
        }
    }
    /// <summary>
    /// Rebuilds the session's records and stores readings, or answers a query. Errors are logged
    /// under "Error:", and the session is not kept.
    /// </summary>
    public void Insert(string Data)
    {
        try
        {
            MsgData = "";
            // ENQ and EOT stay in the text here. The EOT falls in the last CR LF piece, which the
            // loop bound skips.
            Data = Util.HexString2Ascii(Data);

            string[] listData = Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < listData.Length - 1; i++)
            {
                // Cuts two leading and three trailing characters from each frame. In the first
                // piece the leading ENQ uses up one of those two, so the frame digit stays on the
                // header record, which no branch below matches.
                Data += listData[i].Substring(2, listData[i].Length - 5);
            }
            // Joining frame bodies before splitting on CR rebuilds records that span frames.
            listData = Data.Split('\r');

            string labno = "";

            Mac_Observation obj = new Mac_Observation();
            for (int j = 0; j < listData.Length; j++)
            {
                if (listData[j].StartsWith("P|"))
                {
                    // Lab number from the P record's third field; for example, "P|1|B9|" gives
                    // "B9".
                    labno = listData[j].Split('|')[2].Trim();
                }
                else if (listData[j].StartsWith("R|"))
                {
                    // Example: "R|1|^^^TP/1|71|" gives test "TP" and reading "71". Each is saved
                    // with the current lab number.
                    String testname = listData[j].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                    String readval = listData[j].Split('|')[3].Split('/')[0].Trim();

                    obj.LabNo = labno;
                    obj.Machine = Machine;
                    obj.Param = Machine + '_' + testname;
                    obj.Suffix = "";
                    obj.Reading = readval;
                    obj.AddRecord();
                }
                else if (listData[j].StartsWith("Q|"))
                {
                    // A query's third field becomes the request code, and the order reply starts
                    // at once.
                    labno = listData[j].Split('|')[2].Trim();
                    sendMachineParam(labno);
                    break;
                }
            }
            // Saves only when some R record was read.
            if (obj.dtRecord.Rows.Count > 0)
            {
                obj.Insert();
            }
        }
        catch (Exception ex)
        {
            dlMsgLog.GeneralLog("Error:".PadLeft(15, ' ') + ex.ToString());
        }
    }
    /// <summary>
    /// Builds and logs the order for RequestCode and then sends ENQ. port_DataReceived delivers the
    /// frames afterwards, one per instrument reply.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        _RequestCode = RequestCode;
        string sampletype = "04";
        
        DataTable dt = GlobalData.getOrder(RequestCode);
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        System.Text.StringBuilder sbASTM = new System.Text.StringBuilder();
        string pname = "";
        for (int i = 0; i < dt.Rows.Count; i++)
        {
            if (dt.Rows.Count - 1 != i)
            {
                // Assays are joined with '\'. For example, 4 and 6 give "^^^4\^^^6".
                sbASTM.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + '\\');
            }
            else
            {
                sbASTM.Append("^^^" + dt.Rows[i]["AssayNo"].ToString());
            }


            // The name sent comes from the last row.
            pname = dt.Rows[i]["Pname"].ToString();
            string ptype = dt.Rows[i]["PatientID"].ToString();
            string page = dt.Rows[i]["Age"].ToString();
            string Pgender = dt.Rows[i]["Gender"].ToString();
        }
        // The "SampleType" setting is a comma-separated list of VialID values.
        string[] sampletypes = Util.getApp("SampleType").Split(',');

        for (int i = 0; i < sampletypes.Length; i++)
        {
            // Reads the first order row, so it expects getOrder to return at least one row. With
            // none, the exception reaches Insert's handler and is logged there.
            if (dt.Rows[0]["VialID"].ToString() == sampletypes[i].ToString())
            {
                // Both the starting value and a matched value are "04".
                sampletype = "04";
            }
        }
        sb.Append("H|\\^&|||Host|||||||||" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
        sb.Append("P|1|" + RequestCode + "|||^^|||||||||\r\n");
        // sampletype sits twelve '|' separators after the test list, followed by fourteen more.
        sb.Append("O|1|" + RequestCode + "||" + sbASTM.ToString() + "||||||||||||"+ sampletype +"||||||||||||||" + "\r\n");
        sb.Append("C|1|I|" + pname.Trim() + "|G\r\n");
        // L ends with CR only, so the order splits on '\n' into five pieces, one per frame.
        sb.Append("L|1\r");

        sendData = sb.ToString();
        DataLog dlOrder = new DataLog();
        dlOrder.strPrefix = "Order";
        dlOrder.GeneralLog(sendData);

        // Frame numbers restart at 1 for each order.
        Prefix = 1;
        isTransfer = true;

        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));

        Byte[] bytedata1 = Util.HexStringToByteArray("05");
        port.Write(bytedata1, 0, bytedata1.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] ACKbyt = Util.HexStringToByteArray("06");
        port.Write(ACKbyt, 0, ACKbyt.Length);
    }
}
