/*
 * Runs both directions of a framed exchange on the shared serial port. Incoming bytes are
 * collected in msg until they form a 05, a 02…0D 0A frame or a 04; each of these is acknowledged
 * and added to MsgData. A full 05…04 transmission goes to Insert, which strips the frame wrappers,
 * stores the results and calls sendMachineParam when it finds a query record. sendMachineParam
 * builds the reply, sets sendData and isTransfer, and writes 05. The handler then sends one frame
 * for each 06 the machine returns and finishes with 04.
 */
using DataServer;
using System;
using System.Text;
using System.Data;

/* Logics Using the Class
   XN1000_ASTM objXN1000 = new XN1000_ASTM();
   objXN1000.load();

*/
public class XN1000_ASTM
{

    /// <summary>
    /// load replaces this with GlobalData.comPort, the port that both reading and writing use.
    /// </summary>
    System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();
    /// <summary>
    /// Hex pairs of the piece currently being received. MsgData holds the acknowledged pieces of
    /// the whole transmission.
    /// </summary>
    string msg = "";
    string Machine = "";
    /// <summary>
    /// Reply text not yet sent; each frame takes up to 240 characters off its front.
    /// </summary>
    string sendData = "";
    /// <summary>
    /// True from the 05 written by sendMachineParam until the closing 04 or an abort. While it is
    /// set, every received chunk is treated as the machine's answer to the last thing sent.
    /// </summary>
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// Frame number placed after the start byte. It runs 1 to 7 and then wraps to 0, e.g. 6, 7, 0,
    /// 1.
    /// </summary>
    int Prefix = 1;
    string MsgData = "";

    DataLog dlMsgLog = new DataLog();
    /// <summary>
    /// RacNo and Pos are set from the query record in Insert and read by sendMachineParam, so
    /// Insert sets them before making that call.
    /// </summary>
    public string RacNo;
    public string Pos;
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
    }
    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {

        if (port.IsOpen)
        {
            int n = port.BytesToRead;
            byte[] buf = new byte[n];
            port.Read(buf, 0, n);
            string str = Util.ByteArrayToHexString(buf).Trim();
            msg = msg.Trim() + " " + str.Trim();
            msg = msg.Trim();
            // Each raw chunk is logged as text behind a tag right-aligned to 15 characters.
            dlMsgLog.GeneralLog("COBAS6000:".PadLeft(15, ' ') + Util.HexString2Ascii(str));

            // A msg that matches none of the four cases is kept, so the next chunk can complete
            // it, e.g. a frame that arrives as "02 31 …" and then "… 0D 0A".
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
                // Reset
                msg = "";
                // This branch matches any msg containing a 06 pair, including the machine's
                // acknowledgements during a transfer, so both buffers start empty again then.
                MsgData = "";
            }

            MsgData = MsgData.Trim();


            if (isTransfer)
            {
                // Only a chunk that is exactly 06 counts as an acknowledgement; any other chunk
                // aborts the transfer in the else branch.
                if (str == "06")
                {
                    // All text has been sent, so the exchange ends with 04 and leaves transfer
                    // mode.
                    if (sendData.Length == 0)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] buf1 = Util.HexStringToByteArray("04");
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(buf1, 0, buf1.Length);
                        isTransfer = false;
                    }
                    else
                    {
                        string strToSend;

                        // Long replies are cut by character count. Trace for 500 characters: two
                        // 240-character frames end with 23, the last 20 characters end with 3, and
                        // the next 06 brings the 04.
                        if (sendData.Length > 240)
                        {
                            strToSend = Prefix + sendData.Substring(0, 240);
                            Prefix++;
                            if (Prefix > 7)
                                Prefix = 0;

                            sendData = sendData.Substring(240);

                            // Frame layout: byte 2, frame number and text, terminator, checksum
                            // computed over everything from 2 through the terminator, then CR LF.
                            // Encoding.ASCII turns the frame into bytes.
                            strToSend = System.Convert.ToChar(2) + strToSend + System.Convert.ToChar(23) + Util.computeCheckSum(System.Convert.ToChar(2) + strToSend + System.Convert.ToChar(23)) + "\r\n";
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + strToSend);
                            GlobalData.DisplayDataReading(strToSend);
                            byte[] buf1 = System.Text.Encoding.ASCII.GetBytes(strToSend);
                            port.Write(buf1, 0, buf1.Length);
                        }
                        else
                        {
                            strToSend = Prefix + sendData;
                            Prefix++;
                            if (Prefix > 7)
                                Prefix = 0;
                            strToSend = System.Convert.ToChar(2) + strToSend + System.Convert.ToChar(3) + Util.computeCheckSum(System.Convert.ToChar(2) + strToSend + System.Convert.ToChar(3)) + "\r\n";
                            GlobalData.DisplayDataReading(strToSend);
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + strToSend);
                            byte[] buf1 = System.Text.Encoding.ASCII.GetBytes(strToSend);
                            port.Write(buf1, 0, buf1.Length);
                            // An empty sendData makes the next 06 take the closing branch above.
                            sendData = "";
                        }
                    }
                }
                else
                {
                    // On an abort it sends 04 and resets all transfer state, so a later
                    // sendMachineParam starts again from frame 1.
                    byte[] buf1 = Util.HexStringToByteArray("04");
                    port.Write(buf1, 0, buf1.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                }
            }

            // MsgData that does not start with 05 means no transmission is open, so both buffers
            // are dropped.
            if (!MsgData.StartsWith("05"))
            {
                // Reset
                MsgData = "";
                msg = "";
            }

            // Complete transmission. Insert clears MsgData first, so the next 05 starts a new one.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
            }
        }
    }


    /// <summary>
    /// Turns one transmission in spaced hex into records: it unwraps the frames, joins their bodies
    /// and splits the result into records. It stores results, or answers a query record. Errors are
    /// logged with their full text.
    /// </summary>
    public void Insert(string Data)
    {

        try
        {
            MsgData = "";
            // Removes the 05 and 04 byte tokens wherever they occur, then converts the hex pairs
            // to characters.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            // Each element is one frame without its CR LF. The text after the final CR LF is
            // skipped by the loop below.
            string[] RealLine = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            Data = "";

            for (int i = 0; i < RealLine.Length - 1; i++)
            {
                // Keeps only the frame body by dropping 2 leading characters (start byte and frame
                // number) and 3 trailing ones (terminator and checksum). A 12-character frame
                // keeps 7 characters from index 2. A frame shorter than 5 characters throws.
                Data += RealLine[i].Substring(2, RealLine[i].Length - 5);
            }

            // Bodies are joined before splitting on CR, so a record cut across two frames is made
            // whole again.
            RealLine = Data.Split('\r');
            string LabNo = "";
            Mac_Observation objXN1000 = new Mac_Observation();
            for (int i = 0; i < RealLine.Length; i++)
            {
                // Component 2 of field 3 becomes the sample id for the result records that follow.
                if (RealLine[i].StartsWith("O|"))
                {
                    //Sample Id
                    LabNo = RealLine[i].Split('|')[3].Split('^')[2].Trim();
                }
                else if (RealLine[i].StartsWith("R|"))
                {
                    // Parameter Value
                    string strParam = RealLine[i].Split('|')[2].Split('^')[4].Trim();
                    // The parameter is component 4 of field 2, and the reading is field 3 up to
                    // its first '/'.
                    string strReading = RealLine[i].Split('|')[3].Split('/')[0].Trim();
                    if (strParam == "WBC")
                    {
                        // WBC is multiplied by the factor in the "WBC" app setting; e.g. 6.5 with
                        // a factor of 10 gives 65, formatted by Util.GetString.
                        strReading = Util.GetString(Util.GetDouble(strReading) * Util.GetDouble(Util.getApp("WBC")));
                    }
                    objXN1000.LabNo = LabNo;
                    objXN1000.Machine = Machine;
                    objXN1000.Param = Machine + "_" + strParam;
                    objXN1000.Suffix = "";
                    objXN1000.Reading = strReading;
                    objXN1000.AddRecord();

                }
                else if (RealLine[i].StartsWith("Q|"))
                {
                    // Components 2, 4 and 5 of field 2 give the sample id, RacNo and Pos. The
                    // reply is started and the loop stops, but results already collected are still
                    // written below.
                    LabNo = RealLine[i].Split('|')[2].Split('^')[2].Trim();
                    RacNo = RealLine[i].Split('|')[2].Split('^')[4].Trim();
                    Pos = RealLine[i].Split('|')[2].Split('^')[5].Trim();

                    sendMachineParam(LabNo);
                    break;
                }
            }
            if (objXN1000.dtRecord.Rows.Count > 0)
            {
                objXN1000.Insert();
            }
        }
        catch (Exception ex)
        {
            dlMsgLog.GeneralLog("Error:".PadLeft(15, ' ') + ex.ToString());
        }
    }



    /// <summary>
    /// Builds the order reply for one request code and starts sending it. Only the 05 is written
    /// here; the frames go out from the receive handler as acknowledgements arrive.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        _RequestCode = RequestCode;
        // Orders come from the select_MachineOrder procedure for this machine and request code,
        // with both values passed through MySqlHelper.EscapeString.
        DataTable objNew = Util_local.getDT("CALL select_MachineOrder('" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(Machine ?? "") + "','" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(RequestCode ?? "") + "','') ");
        StringBuilder strHeader = new StringBuilder();
        StringBuilder strOrder = new StringBuilder();
        string Pname = "";
        string PatientID = "";
        string Age = "";
        string Gender = "";

        for (int i = 0; i < objNew.Rows.Count; i++)
        {
            // Each row adds "^^^code^", and the entries are joined by backslashes, so rows A1 and
            // B2 give "^^^A1^\^^^B2^". With no rows the field stays empty.
            if ((objNew.Rows.Count - 1) != i)
                strOrder.Append("^^^" + objNew.Rows[i]["AssayNo"].ToString() + "^" + "\\");
            else
                strOrder.Append("^^^" + objNew.Rows[i]["AssayNo"].ToString() + "^");

            // These are overwritten for every row, so the last row's patient values are sent.
            Pname = objNew.Rows[i]["Pname"].ToString();
            PatientID = objNew.Rows[i]["PatientID"].ToString();
            Age = objNew.Rows[i]["Age"].ToString();
            Gender = objNew.Rows[i]["Gender"].ToString();
        }

        // Records end with CR only; the handler splits the whole text by character count, not by
        // record.
        strHeader.Append("H|\\^&*|||PowerLink||||||TSDWN^REPLY|||\r");
        strHeader.Append("P|1|||||||||||||||||||||||||||||||||\r");
        // The request code is right-aligned to 22 characters, and RacNo and Pos come from the
        // query record most recently parsed.
        strHeader.Append("O|1|" + RequestCode.PadLeft(22, ' ') + "|0^" + RacNo + "^" + Pos + "^^S1^SC|" + strOrder.ToString() + "|R||||||A||||1||||||||||O|||||\r");
        strHeader.Append("C|1|L|" + Pname.Trim() + "^" + PatientID + "^" + Age + "^" + Gender + "^|G\r");
        strHeader.Append("L|1|N\r");

        // The state is set before 05 is written, so that the machine's 06 finds sendData ready and
        // isTransfer already set.
        sendData = strHeader.ToString();
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] buf = Util.HexStringToByteArray("05");
        port.Write(buf, 0, buf.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }

    /// <summary>
    /// Logs and writes the single byte 06 to the port.
    /// </summary>
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] buf = Util.HexStringToByteArray("06");
        port.Write(buf, 0, buf.Length);
    }

}
