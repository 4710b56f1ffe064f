/*
 * Links an instrument over the shared serial port. It receives result and query sessions framed by
 * ENQ…EOT, and it answers a query by sending an order back. port_DataReceived acknowledges ENQ and
 * each complete frame, collects the session's hex text in MsgData, and calls Insert when EOT
 * arrives. Insert strips the framing, stores R results through Mac_Observation, and calls
 * SendMachineParam for a Q record. SendMachineParam places the order text in sendData, sets
 * isTransfer and writes ENQ. Later bare ACKs make port_DataReceived send one frame each, then EOT.
 * load must run first to bind Port to GlobalData.comPort.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Net.Sockets;

public class Immulite2000BI
{
    SerialPort Port = new SerialPort();
    string msg = "";
    string Machine = "";
    string sendData = "";
    bool isTransfer = false;
    string _RequestCode = "";
    int Prefix = 1;
    /// <summary>
    /// Hex text of the incoming session; kept only while it begins with ENQ and parsed once it ends
    /// with EOT.
    /// </summary>
    string MsgData = "";
    DataLog dlMsgLog = new DataLog();
    /// <summary>
    /// Index of the next '\n'-separated piece of sendData to send; reset to 0 at both ends of a
    /// transfer.
    /// </summary>
    private int strIndex = 0;
    public string RacNo;
    public string Pos;

    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        Port = GlobalData.comPort;
        Port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!Port.IsOpen) return;
        int bytes = Port.BytesToRead;
        byte[] buffer = new byte[bytes];
        Port.Read(buffer, 0, bytes);
        string recData = Util.ByteArrayToHexString(buffer).Trim();
        // Shows the raw hex of each read before it is joined to msg.
        GlobalData.DisplayData(recData);
        dlMsgLog.GeneralLog("AdviaImmulite:".PadLeft(15,' ') + Util.HexString2Ascii(recData));

        msg = msg.Trim() + " " + recData.Trim();
        msg = msg.Trim();
        // ENQ is matched on this read alone rather than on msg, so it is recognised even when
        // earlier unmatched text is still in msg; all of msg moves into MsgData.
        if (recData == "05")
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
            // EOT closes the session and is not acknowledged.
            MsgData = MsgData + " " + msg;
            msg = "";
        }
        else if (msg.Contains("06"))
        {
            // Any 06 in msg discards the collected incoming data.
            msg = "";
            MsgData = "";
        }
        MsgData = MsgData.Trim();

        // While an order is being sent, a bare ACK releases the next frame, and any other input
        // cancels with EOT.
        if (isTransfer)
        {
          
            if (recData == "06")
            {
                // sendData ends with 'L|1\r' and no '\n', so H, P, O and L make four pieces: ACKs
                // 1–4 send frames 1–4 and the fifth ACK sends EOT.
                if (sendData.Split('\n').Length == strIndex)
                {
                    GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                    byte[] EOT = Util.HexStringToByteArray("04");
                    Prefix = 1;
                    strIndex = 0;
                    dlMsgLog.GeneralLog("Host:".PadLeft(15,' ') + Util.HexString2Ascii("04"));
                    Port.Write(EOT, 0, EOT.Length);
                    isTransfer = false;
                    sendData = "";
                }
                else
                {
                    // Frame number first, so Prefix 2 and 'P|1|…\r' give '2P|1|…\r'.
                    string msgData = Prefix + sendData.Split('\n')[strIndex];
                    Prefix++;
                    // Frame numbers cycle 1 to 7 and then 0.
                    if (Prefix > 7)
                    {
                        Prefix = 0;
                    }
                    strIndex++;
                    // STX + number + record + ETX, then the checksum of that text and CR LF.
                    msgData = Convert.ToChar(0x02).ToString() + msgData + Convert.ToChar(0x03).ToString() +
                              Util.computeCheckSum(Convert.ToChar(0x02).ToString() + msgData + Convert.ToChar(0x03).ToString()) + "\r\n";
                    GlobalData.DisplayDataReading(msgData);
                    dlMsgLog.GeneralLog("Host:".PadLeft(15,' ') + msgData);
                    byte[] info = Encoding.ASCII.GetBytes(msgData);
                    Port.Write(info, 0, info.Length);
                }

            }
            else
            {
                // A reply other than a bare ACK ends the transfer and resets the counters for the
                // next order.
                dlMsgLog.GeneralLog("Host:".PadLeft(15,' ') + Util.HexString2Ascii("04"));
                byte[] EOT = Util.HexStringToByteArray("04");
                Port.Write(EOT, 0, EOT.Length);
                isTransfer = false;
                sendData = "";
                Prefix = 1;
                strIndex = 0;
            }

        }
        // Data outside an ENQ-started session is discarded.
        if (!MsgData.StartsWith("05"))
        {
            MsgData = "";
            msg = "";
        }
        // After parsing, both buffers are cleared here as well as at the start of Insert.
        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
        {

            GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
            Insert(MsgData);
            MsgData = "";
            msg = "";
           
        }

    }
    
    private void Insert(string Data)
    {
        try
        {
            MsgData = "";
            // Removes the ENQ and EOT codes from the hex text, then converts it to characters.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            // One entry per CR LF-terminated frame; the last piece after the final CR LF is
            // skipped by the loop.
            string[] Frames = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            Data = "";
            for (int k = 0; k < Frames.Length - 1; k++)
            {
                // Removes STX and the frame number in front, and ETX plus the two checksum
                // characters at the end, leaving the record text.
                Data += Frames[k].Substring(2, Frames[k].Length - 5);
            }
            // Records end in '\r', so this split rebuilds whole records from the joined frame
            // bodies.
            Frames = Data.Split('\r');
            string labNo;
            labNo = "";
            Mac_Observation obs = new Mac_Observation();
            string param;
            for (int i = 0; i < Frames.Length; i++)
            {
                if (Frames[i].StartsWith("O|"))
                {
                    // Order record: the part of field 2 before '^' is the lab number used by the
                    // following results.
                    labNo = Frames[i].Trim().Split('|')[2].Trim().Split('^')[0];
                }
                else if (Frames[i].StartsWith("R|"))
                {
                     // Test code is component 3 of field 2 up to '/'. The reading is field 3 up to
                     // '/': 'R|1|^^^TSH/1|2.4|…' gives TSH and 2.4.
                     param = Frames[i].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                    string post = Frames[i].Split('|')[3].Split('/')[0].Trim();
                    
                    string msgDate = "";
                    try
                    {
                        // Field 12 is the entry time. If it is empty, or the record is too short
                        // and indexing throws, the current time in yyyyMMddHHmmss is used.
                        msgDate = Frames[i].Split('|')[12].Trim();
                        if (string.IsNullOrEmpty(msgDate))
                            msgDate = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayData(ex.Message);
                        msgDate = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    
                    obs.dtentry = msgDate;
                    obs.LabNo = labNo;
                    obs.Machine = Machine;
                    obs.Param = Machine + "_" + param;
                    obs.Suffix = "";
                    obs.Reading = post;
                    obs.AddRecord();

                }
                else if (Frames[i].StartsWith("Q|"))
                {
                    DataLog dlData = new DataLog();
                    // When field 2 is empty, the lab number from the last O record, or '' if there
                    // was none, is kept.
                    if (Frames[i].Split('|')[2] != "")
                    {
                        labNo = Frames[i].Split('|')[2].Split('^')[1].Trim();
                    }
                    dlData.strPrefix = "Query";
                    dlData.GeneralLog("Query" + labNo);
                    // An order is sent only for a nonblank lab number, and the loop then goes on
                    // with the remaining records.
                    if (labNo.Trim() != "")
                    {
                        SendMachineParam(labNo);
                    }                   

                }
            }
            // Stores the collected results, then empties the table.
            if (obs.dtRecord.Rows.Count > 0)
            {
                obs.Insert();
                obs.dtRecord.Clear();
            }

        }
        catch (Exception er)
        {

            // Parsing errors are shown on screen only; results not yet stored are lost.
            GlobalData.DisplayData(er.GetBaseException().ToString());
        }
       

    }
    private void SendMachineParam(string RequestCode)
    {
        try
        {
            _RequestCode = RequestCode;
            DataTable dtParam = GlobalData.getOrder(RequestCode);
            StringBuilder MyStringBuilder = new StringBuilder();

            StringBuilder PARAM = new StringBuilder();

            string PtID = "";
            // Each test is written as '^^^' + AssayNo + '^' and the tests are joined by '\': 12
            // and 34 give '^^^12^\^^^34^'.
            for (int i = 0; i < dtParam.Rows.Count; i++)
            {
                if (dtParam.Rows.Count - 1 != i)
                {
                    PARAM.Append("^^^" + dtParam.Rows[i]["AssayNo"].ToString() + "^\\");
                }
                else
                {
                    PARAM.Append("^^^" + dtParam.Rows[i]["AssayNo"].ToString() + "^");
                }
                // The patient id is taken from the first row on every pass; with no rows it stays
                // empty and the test list is empty too.
                PtID = dtParam.Rows[0]["PatientID"].ToString();


            }


            // H, P and O end in CR LF and L ends in '\r' only, which fixes how many pieces
            // port_DataReceived sends.
            MyStringBuilder.Append("H|\\^&||||111 Canfield Ave^Randolph^NJ^07869||(201)927-2828|N81|||P|1|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
            MyStringBuilder.Append("P|1|" + PtID + "|||||||||||\r\n");
            MyStringBuilder.Append("O|1|" + _RequestCode + "||" + PARAM.ToString() + "|R|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
            MyStringBuilder.Append("L|1\r");
            sendData = MyStringBuilder.ToString();
            DataLog dlData = new DataLog();
            dlData.strPrefix = "Order";
            dlData.GeneralLog(sendData);

            // Resets the frame number and opens the transfer with ENQ; the instrument's ACK then
            // pulls the first frame.
            Prefix = 1;
            isTransfer = true;
            GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
            byte[] ENQ = Util.HexStringToByteArray("05");
            Port.Write(ENQ, 0, ENQ.Length);
            dlMsgLog.GeneralLog("Host:".PadLeft(15,' ') + Util.HexString2Ascii("05"));
        }
        catch (Exception er)
        {
            // A failed lookup or write is shown on screen, and no ENQ is sent.
            GlobalData.DisplayData("OrderError\t" + er.GetBaseException().ToString());
            GlobalData.DisplayData("OrderError\t" + er.Message);
        }
    }
    private void SendACK()
    {
       dlMsgLog.GeneralLog("Host:".PadLeft(15,' ') + Util.HexString2Ascii("06"));
        byte[] ACK = Util.HexStringToByteArray("06");
        Port.Write(ACK, 0, ACK.Length);
    }
}
