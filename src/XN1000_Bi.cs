/*
 * Runs the same framed exchange as the ASTM handler on the shared serial port. Incoming 05, 02…0D
 * 0A and 04 pieces are acknowledged and collected, and each full transmission is logged in hex and
 * passed to Insert. The reply built by sendMachineParam is sent one line per frame, indexed by
 * strIndex, instead of being cut by character count. Insert finds records with Contains on whole
 * frames, and it passes the complete field of a query record on to sendMachineParam.
 */
using System;
using System.Text;
using System.Data;

/* Logics Using the Class
   XN1000_Bi objXN1000 = new XN1000_Bi();
   objXN1000.load();

*/
public class XN1000_Bi
{
    /// <summary>
    /// load replaces this with GlobalData.comPort, which is used both for reading and for writing.
    /// </summary>
    System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();
    string msg = "";
    string Machine = "";
    /// <summary>
    /// Reply text with one record per '\n'-separated line; it is cleared when a transfer ends or
    /// aborts.
    /// </summary>
    string sendData = "";

    bool isTransfer = false;
    /// <summary>
    /// Index of the next line of sendData to send; it is reset to 0 when a transfer ends or aborts.
    /// </summary>
    int strIndex = 0;
    string _RequestCode = "";
    /// <summary>
    /// Frame number; it runs 1 to 7 and then wraps to 0.
    /// </summary>
    int Prefix = 1;
    string MsgData = "";

    DataLog dlMsgLog = new DataLog();

    /// <summary>
    /// Never assigned in this class; sendMachineParam here does not use them.
    /// </summary>
    public string RacNo;
    public string Pos;

    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        Insert("");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
    }
    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen)
            return;

        int n = port.BytesToRead;
        byte[] buf = new byte[n];
        port.Read(buf, 0, n);
        string str = Util.ByteArrayToHexString(buf).Trim();
        msg = msg.Trim() + " " + str.Trim();
        msg = msg.Trim();
        dlMsgLog.GeneralLog("XN1000:".PadLeft(15, ' ') + Util.HexString2Ascii(str));

        // Input that matches none of these cases is kept in msg until a later chunk completes it.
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
            // Any msg containing a 06 pair lands here, including the machine's acknowledgements
            // during a transfer.
            MsgData = "";
        }

        MsgData = MsgData.Trim();


        if (isTransfer)
        {
            // Only a chunk that is exactly 06 moves the transfer on; anything else aborts it.
            if (str == "06")
            {
                // sendData splits into 4 lines (H, P and O ending in CR LF, L ending in CR). After
                // 4 frames strIndex is 4, and the next 06 sends 04 and clears all state.
                if (sendData.Split('\n').Length == strIndex)
                {
                    GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                    byte[] buf1 = Util.HexStringToByteArray("04");
                    Prefix = 1;
                    strIndex = 0;
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                    port.Write(buf1, 0, buf1.Length);
                    isTransfer = false;
                    sendData = "";
                }
                else
                {
                    string strToSend = "";
                    // Each frame carries one line. H, P and O keep their trailing CR, because only
                    // the '\n' is split off.
                    strToSend = Prefix + sendData.Split('\n')[strIndex];
                    Prefix++;
                    if (Prefix > 7)
                        Prefix = 0;

                    strIndex++;
                    // Always ends with 3, since each line is sent whole. The checksum covers byte
                    // 2 through the terminator.
                    strToSend = System.Convert.ToChar(2) + strToSend + System.Convert.ToChar(3) + Util.computeCheckSum(System.Convert.ToChar(2) + strToSend + System.Convert.ToChar(3)) + "\r\n";
                    GlobalData.DisplayDataReading(strToSend);
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + strToSend);
                    byte[] buf1 = System.Text.Encoding.ASCII.GetBytes(strToSend);
                    port.Write(buf1, 0, buf1.Length);
                }
            }
            else
            {
                byte[] buf1 = Util.HexStringToByteArray("04");
                port.Write(buf1, 0, buf1.Length);
                isTransfer = false;
                sendData = "";
                Prefix = 1;
                strIndex = 0;
            }
        }

        // With no open transmission, stray data is dropped.
        if (!MsgData.StartsWith("05"))
        {
            // Reset
            MsgData = "";
            msg = "";
        }

        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
        {
            // The complete transmission is logged raw under the "Hex" prefix before it is parsed.
            DataLog dLog = new DataLog();
            dLog.strPrefix = "Hex";
            dLog.GeneralLog(MsgData);
            GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
            Insert(MsgData);
        }
    }

    /// <summary>
    /// Parses one transmission in spaced hex. It stores result records, or answers the first query
    /// record it finds; errors are logged under "Error".
    /// </summary>
    public void Insert(string Data)
    {
        StringBuilder sbHex = new StringBuilder();

        sbHex.Append("05 02 31 48 7C 5C 5E 26 7C 7C 7C 20 20 20 20 20 53 41 2D 31 30 5E 30 30 2D 31 39 5E 31 32 37 36 30 5E 5E 5E 5E 43 52 36 39 30 37 31 36 7C 7C 7C 7C 7C 7C 7C 7C 45 31 33 39 34 2D 39 37 0D 03 41 42 0D 0A 02 32 51 7C 31 7C 31 35 5E 31 5E 20 20 20 20 20 20 20 20 20 20 20 20 20 20 31 30 30 31 37 32 35 30 5E 42 7C 7C 7C 7C 32 30 31 37 30 33 32 37 31 36 30 30 34 30 7C 7C 7C 7C 7C 7C 4E 0D 03 45 36 0D 0A 02 33 4C 7C 31 7C 4E 0D 03 30 36 0D 0A 04 ");
        // Cleared first, so the next 05 starts a new transmission even if parsing fails.
        MsgData = "";

        try
        {
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);

            // Each element is a whole frame with its start byte, number, terminator and checksum,
            // so the checks below use Contains rather than StartsWith.
            string[] RealLine = Data.Split('\n');
            string LabNo = "";
            Mac_Observation objXN1000 = new Mac_Observation();

            for (int i = 0; i < RealLine.Length; i++)
            {
                // Component 2 of field 3 is the sample id. Because these are else-if branches, a
                // frame that contains "O|" is never checked for R| or Q|.
                if (RealLine[i].Contains("O|"))
                {
                    //Sample Id
                    LabNo = RealLine[i].Split('|')[3].Split('^')[2].Trim();
                }
                else if (RealLine[i].Contains("R|"))
                {
                    // Parameter Value
                    string strParam = RealLine[i].Split('|')[2].Split('^')[4].Split('/')[0].Trim();
                    // The parameter is component 4 of field 2 up to '/'; the reading is all of
                    // field 3.
                    string strReading = RealLine[i].Split('|')[3].Trim();
                    objXN1000.LabNo = LabNo;
                    objXN1000.Machine = Machine;
                    objXN1000.Param = Machine + "_" + strParam;
                    objXN1000.Suffix = "";
                    objXN1000.Reading = strReading;
                    objXN1000.AddRecord();
                }
                else if (RealLine[i].Contains("Q|"))
                {
                    // The whole field 2, components included, is passed on; sendMachineParam takes
                    // component 2 of it for the order lookup.
                    LabNo = RealLine[i].Split('|')[2].Trim();
                    sendMachineParam(LabNo);
                    break;
                }
            }

            // Rows collected before a query record are still written, because the break only
            // leaves the loop.
            if (objXN1000.dtRecord.Rows.Count > 0)
                objXN1000.Insert();

        }
        catch (Exception ex)
        {
            DataLog dLog = new DataLog();
            dLog.strPrefix = "Error";
            dLog.GeneralLog(ex.GetBaseException().ToString());
        }
    }

    /// <summary>
    /// Builds the four-record reply for one query and writes 05. The frames are then sent one line
    /// at a time by the receive handler.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        string labNo = "";
        _RequestCode = RequestCode;
        // A request code with fewer than three '^'-separated parts throws here; when called from
        // Insert, its catch logs the error.
        DataTable objNew = GlobalData.getOrder(RequestCode.Split('^')[2].Trim());
        StringBuilder strHeader = new StringBuilder();
        StringBuilder strOrder = new StringBuilder();
        string Pname = "";
        string PatientID = "";
        string Age = "";
        string Gender = "";

        for (int i = 0; i < objNew.Rows.Count; i++)
        {
            // Each order adds "^^^^code", and the entries are joined by backslashes.
            if ((objNew.Rows.Count - 1) != i)
                strOrder.Append("^^^^" + objNew.Rows[i]["AssayNo"].ToString() + "\\");
            else
                strOrder.Append("^^^^" + objNew.Rows[i]["AssayNo"].ToString());

            // Spaces in the name become '^', and the last row's patient values are the ones sent.
            Pname = objNew.Rows[i]["Pname"].ToString().Replace(" ", "^");
            PatientID = objNew.Rows[i]["PatientID"].ToString();
            Age = objNew.Rows[i]["Age"].ToString();
            Gender = objNew.Rows[i]["Gender"].ToString();

        }

        // With no orders, a single "^^^^0" entry is sent.
        if (strOrder.ToString() == "")
            strOrder.Append("^^^^0");

        strHeader.Append("H|\\^&|||||||||||E1394-97\r\n");
        // Both timestamps are the local time minus two hours in yyyyMMddHHmmss format. The full
        // request code is used in the P and O records.
        strHeader.Append("P|1|||" + RequestCode + "|" + Pname + "||" + DateTime.Now.AddHours(-2).ToString("yyyyMMddHHmmss") + "|||||||||||||||||||1||\r\n");
        strHeader.Append("O|1|" + RequestCode + "||" + strOrder.ToString() + "||" + DateTime.Now.AddHours(-2).ToString("yyyyMMddHHmmss") + "|||||N||||||||||||||Q\r\n");
        strHeader.Append("L|1|N\r");


        sendData = strHeader.ToString();
        DataLog dLog = new DataLog();
        dLog.strPrefix = "Order";
        dLog.GeneralLog(sendData);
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
