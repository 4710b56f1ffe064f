/*
 * Runs a serial-port conversation with an analyzer, working on the hex text of each received
 * chunk. port_DataReceived appends chunks to msg, acknowledges each complete control byte or
 * frame, and collects them in MsgData until a 05…04 exchange ends, then passes it to Insert.
 * Insert decodes the records, stores readings through Mac_Observation and, for a line beginning
 * with Q|, calls sendMachineParam. sendMachineParam puts an order message into sendData, sets
 * isTransfer and sends 05. Each 06 received after that makes the handler send the next numbered
 * frame, and a 04 ends the transfer.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;
using System.Data;

public class GALILEO
{
    /// <summary>
    /// Replaced in load by the shared GlobalData.comPort, so load must run before any write.
    /// </summary>
    private SerialPort port = new SerialPort();
    /// <summary>
    /// Outgoing order lines separated by '\n'; strIndex is the index of the next line to frame and
    /// Prefix its frame number.
    /// </summary>
    String sendData = "";
    String msg = "";
    String Machine = "";
    public String RacNo;
    public String Pos;
    string LabNo = "";
    string Param = "";
    string Reading = "";
    string MsgData = "";
    /// <summary>
    /// True from the 05 sent by sendMachineParam until the closing 04, whether that 04 ends a
    /// finished or an aborted transfer.
    /// </summary>
    bool isTransfer = false;
    String _RequestCode = "";
    DataLog dlMsgLog = new DataLog();
    /// <summary>
    /// Frame numbers go 1 to 7, then wrap to 0 and continue from there.
    /// </summary>
    int Prefix = 1;
    int strIndex = 0;
    DataLog dd = new DataLog();
    /// <summary>
    /// Must be called once before any data arrives; it subscribes the handler to the port shared
    /// through GlobalData.
    /// </summary>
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
            // A chunk may hold only part of a frame, so the hex text accumulates in msg with a
            // space between chunks.
            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);
            string data = Util.ByteArrayToHexString(buffer).Trim();
            msg = msg.Trim() + " " + data.Trim();
            msg = msg.Trim();
            dlMsgLog.GeneralLog(DateTime.Now.ToString("dd:MM:yyyy:HH:mm:ss") + " GALILEO:".PadLeft(15, ' ') + Util.HexString2Ascii(data));
            // Only a lone 05 counts here; it opens the exchange in MsgData.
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
            // The transfer branch tests the current chunk, not msg: exactly 06 sends the next
            // frame, and anything else aborts with 04 and resets the counters.
            if (isTransfer)
            {
                if (data == "06")
                {
                    string[] aa = sendData.Split('\n');
                    // sendData ends with "L|1|N\r" and no '\n', so its four lines split into four
                    // parts. After four frames strIndex equals 4 and 04 is sent instead.
                    if (sendData.Split('\n').Length == strIndex)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));

                        byte[] buffer1 = Util.HexStringToByteArray("04");

                        Prefix = 1;
                        strIndex = 0;
                        dlMsgLog.GeneralLog(DateTime.Now.ToString("dd:MM:yyyy:HH:mm:ss") + " Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(buffer1, 0, buffer1.Length);
                        isTransfer = false;
                        sendData = "";

                    }
                    else
                    {
                        // The split keeps each line's trailing '\r'. The first frame is therefore
                        // STX + "1H|…\r" + ETX + checksum + CRLF, with the checksum taken over
                        // everything from STX through ETX.
                        string hexData = Prefix + sendData.Split('\n')[strIndex];
                        Prefix++;
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }
                        strIndex++;
                        hexData = Convert.ToChar(2).ToString() + hexData + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + hexData + Convert.ToChar(3).ToString()) + "\r\n";

                        GlobalData.DisplayDataReading(hexData);
                        dlMsgLog.GeneralLog(DateTime.Now.ToString("dd:MM:yyyy:HH:mm:ss") + " Host:".PadLeft(15, ' ') + hexData);


                        byte[] asciiBytes = Encoding.ASCII.GetBytes(hexData);
                        port.Write(asciiBytes, 0, asciiBytes.Length);

                    }
                }
                else
                {
                    byte[] buffer1 = Util.HexStringToByteArray("04");
                    port.Write(buffer1, 0, buffer1.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                    strIndex = 0;
                }
            }
            // While no exchange opened by 05 is in progress, stray data and partial chunks are
            // dropped. A frame is kept across chunks only after 05 has been seen.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }
            // A complete exchange is logged as hex, shown as ASCII, parsed by Insert, and then the
            // buffer is cleared for the next one.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                new DataLog() { strPrefix = "Hex" }.GeneralLog(MsgData);
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
                MsgData = "";
            }
        }
    }
    /// <summary>
    /// Parses one complete exchange. Any exception is logged under EXceptioninsert, and whatever
    /// rows were collected are not written.
    /// </summary>
    public void Insert(string Data)
    {
        try
        {
            msg = "";
            // Removes every 05 and 04 pair from the hex text before it is decoded to ASCII.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            // The loop skips the last piece, which is whatever follows the final '\n'. Each line
            // still begins with STX and the frame digit, which Substring(2) skips before the
            // record type is checked.
            string[] resData = Data.Split('\n');
            string sid = "";
            Mac_Observation objMac = new Mac_Observation();
            for (int i = 0; i < resData.Length - 1; i++)
            {
                if (resData[i].Substring(2).StartsWith("O|") && resData[i].Contains("^^^"))
                {

                    // The sample id is field 2 up to its first '^'; for example "O|1|12345^A^B|…"
                    // gives "12345". It applies to every later R line.
                    sid = resData[i].Split('|')[2].Split('^')[0].Trim();
                }
                if (resData[i].Substring(2).StartsWith("R|") && resData[i].Contains("^^^"))
                {
                    // The parameter is the fourth '^' part of field 2, so "^^^ABO" gives "ABO".
                    // The reading joins the first two '^' parts of field 3 with a space.
                    string param = resData[i].Split('|')[2].Split('^')[3].Trim();
                    string reading1 = resData[i].Split('|')[3].Split('^')[0].Trim();
                    string reading2 = resData[i].Split('|')[3].Split('^')[1].Trim();
                    string rdg = reading1 + " " + reading2;

                    objMac.LabNo = sid;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + param;
                    objMac.Suffix = "";
                    objMac.Reading = rdg;

                    // Results seen before any O line have an empty sid and are skipped, as are
                    // readings equal to "----".
                    if (sid != "")
                    {
                        if (objMac.Reading != "----")
                        {
                            objMac.AddRecord();
                        }
                    }
                }
                else if (resData[i].Substring(2).StartsWith("Q|"))
                {
                    // This sends 05 at once on the receive thread, which starts the order transfer
                    // while Insert is still running.
                    LabNo = resData[i].Split('|')[2].Trim();
                    sendMachineParam(LabNo);
                }

            }
            // All rows collected from the exchange are written in one call.
            if (objMac.dtRecord.Rows.Count > 0)
            {

                dd.strPrefix = "BarcodeDetails";
                dd.GeneralLog(DateTime.Now.ToString("dd:MM:yyyy:HH:mm:ss") + " =>  " + sid);
                objMac.Insert();

            }


        }
        catch (Exception ex)
        {
            dd.strPrefix = "EXceptioninsert";
            dd.GeneralLog(ex.ToString());
        }
    }
    /// <summary>
    /// Builds H, P, O and L lines for one sample and starts the transfer. strIndex is reset only
    /// when an earlier transfer finishes or aborts.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {

        string PageData = "";
        int rackNo = 1;
        int posNo = 1;
        string[] vSample = RequestCode.Split(new[] { @"\" }, StringSplitOptions.None);
        StringBuilder sbBloodGroup = new StringBuilder();
        StringBuilder sbAST = new StringBuilder();

        sbBloodGroup.Append("H|\\^&|||JALVIVEX|||||BBX|||1394-97-02|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
        // Sample order: P|1|404405|116223|116223|Doe^John^Sample||19501119|M, O|2|116223||^^^ABDLONG2|R|...
        string assays = "";
        // Each AssayNo from the order table gets a "^^^" prefix, and the entries are joined with
        // '\'; rows 10 and 20 give "^^^10\^^^20".
        foreach (DataRow dr in GlobalData.getOrder(RequestCode).Rows) assays += (assays == "" ? "" : "\\") + "^^^" + dr["AssayNo"];
        sbBloodGroup.Append("P|1||" + RequestCode + "|" + RequestCode + "\r\n");

        sbBloodGroup.Append("O|2|" + RequestCode + "||" + assays + "|R|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||||||||P||||||||||F||||\r\n");


        // The L line ends with '\r' only, so no empty fifth part appears when the transfer code
        // splits on '\n'.
        sbBloodGroup.Append("L|1|N\r");
        sendData = sbBloodGroup.ToString();
        DataLog dl = new DataLog();
        dl.strPrefix = "Order";
        dl.GeneralLog(sendData);
        Prefix = 1;
        isTransfer = true;


        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));

        byte[] buffer = Util.HexStringToByteArray("05");
        port.Write(buffer, 0, buffer.Length);
        dlMsgLog.GeneralLog(DateTime.Now.ToString("dd:MM:yyyy:HH:mm:ss") + " Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }
    /// <summary>
    /// Logs the reply first, then writes the single 06 byte.
    /// </summary>
    private void SendACK()
    {
        dlMsgLog.GeneralLog(DateTime.Now.ToString("dd:MM:yyyy:HH:mm:ss") + " Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] buffer = Util.HexStringToByteArray("06");
        port.Write(buffer, 0, buffer.Length);
    }
}
