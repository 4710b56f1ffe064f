/*
 * Serial-port host link for an analyzer that sends pipe-delimited records between ENQ and EOT and
 * can query for orders. port_DataReceived acknowledges ENQ, STX, ETX and EOT chunks, appends every
 * chunk's hex text to MsgData, and hands a message that runs from ENQ to EOT to Insert. Insert
 * batches result rows into Mac_Observation. On a query record it calls sendMachineParam, which
 * gets orders from GlobalData.getOrder, stores them in sendData and writes ENQ. NextMsg then steps
 * the outbound message forward: each ACK from the analyzer sends the next part, which is STX, then
 * all order lines, then ETX, then EOT.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Data;

public class Maglumi_BI
{
    SerialPort port = new SerialPort();
    /// <summary>
    /// An extra log of every byte group received and sent, under the prefix TEST that is set on
    /// each event.
    /// </summary>
    DataLog CHK = new DataLog();
    #region Variables

    string msg = "";
    string Machine = "";
    string sendData = "";
    bool isTransfer = false;
    string _RequestCode = "";
    string _OrderAck = "";
    string _OrderEOT = "";
    string Ack = "1";
    int Prefix = 1;
    /// <summary>
    /// Hex text of the inbound message from ENQ onward; it is cleared whenever it does not start
    /// with ENQ.
    /// </summary>
    string MsgData = "";
    int strIndex = 0;
    DataLog dlMsgLog = new DataLog();
    public string RacNo;
    public string Pos;
    /// <summary>
    /// Next step of the outbound transfer: "02" sends STX, "" sends the order lines, "03" sends ETX
    /// and "04" sends EOT.
    /// </summary>
    string NextMsg="";
    #endregion
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            CHK.strPrefix = "TEST";
            int length = port.BytesToRead;
            byte[] msgByte = new byte[length];
            port.Read(msgByte, 0, length);
            string msg1 = Util.ByteArrayToHexString(msgByte).Trim();
            CHK.GeneralLog(msg1);
            DataLog log = new DataLog();
            log.strPrefix = "rec";
            log.GeneralLog(msg1);
            // Every chunk is appended, including ACKs received during an order transfer; the ENQ
            // check further down drops those.
            MsgData = MsgData.Trim() + " " + msg1.Trim();
            MsgData = MsgData.Trim();
            dlMsgLog.GeneralLog("Maglumi_BI:".PadLeft(15, ' ') + Util.HexString2Ascii(msg1));

            #region
            // Only a chunk that is exactly one of these single control bytes gets an ACK; a chunk
            // of record text gets none.
            if (msg1 == "05")
            {               
                SendACK();
                CHK.GeneralLog("06");
            }  
            else if (msg1 == "02")
            {
                SendACK();  
                CHK.GeneralLog("06"); 
            }  
            else if (msg1 == "03")
            { 
                SendACK();            
               CHK.GeneralLog("06");
            }
            
            else if (msg1 == "04")
            {
                SendACK();
                CHK.GeneralLog("06");
            }
            #endregion
            if (isTransfer)
            {
                // Any chunk containing the ACK pair moves the transfer forward; anything else
                // sends EOT and abandons it.
                if (msg1.Contains("06"))
                {
                    // This is the first ACK after the ENQ from sendMachineParam: STX is sent and
                    // NextMsg becomes "", so the next ACK sends the records.
                    if (NextMsg == "02")
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii(NextMsg));
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii(NextMsg));
                        byte[] data = Util.HexStringToByteArray(NextMsg);
                        port.Write(data, 0, data.Length);
                        CHK.GeneralLog(NextMsg);
                        NextMsg = "";
                    }
                    else if (NextMsg == "04")
                    {
                        // On the fourth ACK, EOT closes the transfer.
                        GlobalData.DisplayDataReading(Util.HexString2Ascii(NextMsg));
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii(NextMsg));
                        byte[] data1 = Util.HexStringToByteArray(NextMsg);
                        CHK.GeneralLog(NextMsg);
                        port.Write(data1, 0, data1.Length);
                        isTransfer = false;
                        NextMsg = "";
                    }
                    else if (NextMsg == "03")
                    {
                        // On the third ACK, ETX is sent and NextMsg moves to "04", so the ACK
                        // after it finishes with EOT.
                        NextMsg = "04";
                          GlobalData.DisplayDataReading(Util.HexString2Ascii("03"));
                    byte[] data = Util.HexStringToByteArray("03");
                    CHK.GeneralLog(NextMsg);
                    Prefix = 1;
                    strIndex = 0;
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("03"));
                    port.Write(data, 0, data.Length);
                    sendData = "";
                    }
                    else
                    {
                        // On the second ACK every line of sendData is written in one go, each
                        // given back the '\n' that the split removed. Each record in sendData ends
                        // with '\r', so every line goes out ending in "\r\n", including the last
                        // one, "L|1|N\r\n".
                        for (int i = 0; i < sendData.Split('\n').Length; i++)
                       {
                           string cmd = sendData.Split('\n')[i];
                           strIndex++;
                           cmd = cmd + "\n";
                           GlobalData.DisplayDataReading(cmd);
                           dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + cmd);
                           byte[] data = System.Text.Encoding.ASCII.GetBytes(cmd);
                           port.Write(data, 0, data.Length);
                           CHK.GeneralLog(NextMsg);
                       }
                        NextMsg = "03";
                    }

                }
                else
                {
                    // A reply other than ACK ends the transfer with EOT and clears the pending
                    // order.
                    byte[] data = Util.HexStringToByteArray("04");
                    CHK.GeneralLog("04");
                    port.Write(data, 0, data.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                    NextMsg = "";
                }

            }

            // Clears the buffer unless it began with ENQ.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }
            // A message from ENQ to EOT is complete; the first step of Insert clears MsgData.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
                CHK.GeneralLog(MsgData);
            }
        }
    }
    public void Insert(string Data)
    {
        try
        {
            MsgData = "";
            // Removes every ENQ, EOT, ETX, STX and ACK hex pair before converting to text, then
            // splits the records on '\r'.
            Data = Data.Replace("05", "").Replace("04", "").Replace("03", "").Replace("02", "").Replace("06", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] strLIS = Data.Split('\r');
            string Assay = "";
            string AssayNo = "";
            string Reading = "";
            Mac_Observation objMac = new Mac_Observation();
            for (int i = 0; i < strLIS.Length; i++)
            {
                if (strLIS[i].StartsWith("O|"))//Request
                {
                    // The sample id is field 2 up to the first '^'; later R records use it as
                    // LabNo.
                    Assay = strLIS[i].Split('|')[2].Split('^')[0].Trim();
                }
                else if (strLIS[i].StartsWith("R|"))//Result
                {
                    // The assay number is the fourth '^' component of field 2, cut at '/', and the
                    // reading is field 3, cut at '/'. For example, "^^^12/1" gives "12" and
                    // "4.5/x" gives "4.5".
                    AssayNo = strLIS[i].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                    Reading = strLIS[i].Split('|')[3].Split('/')[0].Trim();                    
                    objMac.LabNo = Assay;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + AssayNo;
                    objMac.Suffix = "";
                    objMac.Reading = Reading;
                    // Rows are collected here and written by a single Insert after the loop.
                    objMac.AddRecord();
                }
                else if (strLIS[i].StartsWith("Q|"))//Qurey
                {
                    // For a Q record, the request code is the second '^' component of field 2; the
                    // order is started and parsing stops.
                    Assay = strLIS[i].Split('|')[2].Split('^')[1].Trim();
                    DataLog objLog = new DataLog();
                    objLog.strPrefix = "ORDER";
                    objLog.GeneralLog("sendMachineParam " + Assay + "->");
                    sendMachineParam(Assay);                    
                    break;
                }
            }
            // Results read before a Q record are still written.
            if (objMac.dtRecord.Rows.Count > 0)
                objMac.Insert();
        }
        catch (Exception ex) 
        {
            // Failures such as a record with too few fields are logged, and rows collected so far
            // are not written.
            DataLog objLog = new DataLog();
            objLog.strPrefix = "error";
            objLog.GeneralLog(ex.GetBaseException().ToString());
        }
    }

    public void sendMachineParam(string RequestCode)
    {
        string AssayNo = "";
        _RequestCode = RequestCode;
        // Orders come from GlobalData.getOrder, and each row's AssayNo becomes one O record,
        // numbered from 1.
        DataTable dt = GlobalData.getOrder(RequestCode);
        StringBuilder sb = new StringBuilder();       
        // The header carries today's date in yyyyMMdd form.
        sb.Append(string.Concat("H|\\^&||PSWD|Maglumi 1000|||||Lis||P|E1394-97|" + DateTime.Now.ToString("yyyyMMdd"), "\r\n"));
        sb.Append("P|1\r\n");
        for (int i = 0; i <= (dt.Rows.Count - 1); i++)
        {
            sb.Append("O|" + (i + 1).ToString() + "|" + RequestCode + "||^^^" + dt.Rows[i]["AssayNo"].ToString() + "|R\r\n");
        }
        // The last record ends with '\r' only; port_DataReceived adds '\n' to each line when it
        // sends them.
        sb.Append("L|1|N\r");
        sendData = sb.ToString();
        DataLog objLog = new DataLog();
        objLog.strPrefix = "Order";
        objLog.GeneralLog(sendData);
        Prefix = 1;
        // A transfer starts even with no rows, and then sends only the H, P and L records.
        isTransfer = true;
        // Starts the NextMsg sequence: the analyzer's ACK to this ENQ gets STX.
        NextMsg = "02";
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] arrMsgSend = Util.HexStringToByteArray("05");
        port.Write(arrMsgSend, 0, arrMsgSend.Length);
        CHK.GeneralLog("05");
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }

    void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] arrMsgSend = Util.HexStringToByteArray("06");
        port.Write(arrMsgSend, 0, arrMsgSend.Length);
    }
    void SendETX()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("03"));
        byte[] arrMsgSend = Util.HexStringToByteArray("03");
        port.Write(arrMsgSend, 0, arrMsgSend.Length);
    }
}
