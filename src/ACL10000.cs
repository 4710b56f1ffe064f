/*
 * Talks to an analyzer over the shared serial port in both directions. Incoming bytes become hex
 * text and are gathered in msg from an ENQ (05) up to an EOT (04). Insert then parses the records,
 * stores results through Mac_Observation and, on a query record, calls sendOrder. sendOrder builds
 * the order message in sbOrder, sends ENQ and sets isTransfer. After that, each ACK handled in
 * port_DataReceived sends the next line as a numbered frame until an EOT closes the transfer. load
 * must run first so that the receive handler is attached.
 */
using DataServer;
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.IO.Ports;
using System.Text;

public class ACL10000
{
    /// <summary>
    /// Order message built by sendOrder; its lines each end in CR LF and are sent one per frame.
    /// </summary>
    private StringBuilder sbOrder;
    private SerialPort port = new SerialPort();
    private DataTable dtRef = null;
    private string msg = "";
    private string Machine = "";
    private bool isTransfer = false;
    /// <summary>
    /// Index, into the '\n'-split lines of sbOrder, of the next line to send; it is reset to 0 when
    /// a transfer starts or ends.
    /// </summary>
    private int _starIndex = 0;
    /// <summary>
    /// Position, rack and sequence values are copied from the last query record by Insert and
    /// written into the order record by sendOrder.
    /// </summary>
    private string Pos = "";
    private string RacNo = "";
    private string sequenceNo = "";

    public void load()
    {
        Machine = Util.getApp("Machine");

        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += port_DataReceived;
    }
    /// <summary>
    /// Frame number placed after STX; it runs 1 to 7 then wraps to 0, so frames are numbered 1, 2,
    /// ..., 7, 0, 1.
    /// </summary>
    private int preFix = 1;
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            // Reads everything buffered at this moment; a message may arrive split over several
            // events, which is why msg accumulates across calls.
            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);
            string data = Util.ByteArrayToHexString(buffer).Trim();

            GlobalData.DisplayData(data);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(data));

            if (isTransfer)
            {
                // Only an ACK arriving alone in a read advances the transfer; a NAK, EOT or ENQ from
                // the analyzer ends it, and other replies during a transfer are ignored.
                if (data == "06")
                {
                    string[] arrStrMsg = sbOrder.ToString().Split(new char[] { '\n' });
                    // Each line ends in CR LF, so splitting on '\n' leaves an empty last element,
                    // and reaching it means all lines are sent. With H, P, O and L lines the split
                    // gives 5 elements: indices 0 to 3 go out as frames and the ACK at index 4
                    // triggers EOT.
                    if (_starIndex == arrStrMsg.Length - 1)
                    {
                        isTransfer = false;
                        _starIndex = 0;
                        preFix = 1;
                        byte[] bytesToSend = Util.HexStringToByteArray("04");
                        port.Write(bytesToSend, 0, bytesToSend.Length);
                    }
                    else
                    {
                        string subdata = preFix + arrStrMsg[_starIndex];
                        // The frame is STX, the frame number, the line (still ending in CR,
                        // because only '\n' was split off), ETX, the checksum of number plus line,
                        // then CR LF.
                        subdata = Convert.ToChar(0x02) + "" + preFix + "" + arrStrMsg[_starIndex] + "" + Convert.ToChar(0x03) + "" + Util.computeCheckSum_Elecsys(preFix + arrStrMsg[_starIndex]) + "\r\n";
                        _starIndex++;
                        preFix++;
                        if (preFix > 7)
                        {
                            preFix = 0;
                        }
                        GlobalData.DisplayDataReading(subdata);
                        byte[] bytesToSend = System.Text.Encoding.ASCII.GetBytes(subdata);
                        port.Write(bytesToSend, 0, bytesToSend.Length);
                    }
                }
                else if (data == "15" || data == "04" || data.StartsWith("05"))
                {
                    isTransfer = false;
                    _starIndex = 0;
                    preFix = 1;
                    if (data.StartsWith("05"))
                    {
                        // The analyzer has priority; accept its message.
                        SendACK();
                        // Seeds msg with the ENQ so the analyzer's message collects normally now
                        // that isTransfer is false.
                        msg = data;
                    }
                }
            }
            else
            {
                // Outside a transfer every read is acknowledged, whether or not it completes a
                // message.
                SendACK();

                msg = msg.Trim() + " " + data.Trim();
                msg = msg.Trim();

                // Text not begun by ENQ is dropped, so stray bytes between messages do not pile
                // up.
                if (!msg.StartsWith("05"))
                {
                    msg = "";
                }

                if (msg.StartsWith("05") && msg.EndsWith("04"))
                {
                    Insert(msg);
                }
            }
        }
    }

    public void Insert(string Data)
    {
        // Clearing msg here lets the next ENQ start a fresh message even if parsing throws.
        msg = "";
        try
        {
            // Removes the ENQ, STX, ETX, EOT and LF codes from the hex text before converting it
            // to ASCII; the records are then split on CR.
            Data = Data.Replace("05", "").Replace("02", "").Replace("03", "").Replace("04", "").Replace("0A", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] strMsg = Data.Split(new char[] { '\r' });
            string SampleID = "";

            Mac_Observation objMac = new Mac_Observation();
            // The element after the final CR is skipped. Each record starts with its frame digit,
            // hence the Substring(1) in the checks.
            for (int i = 0; i < strMsg.Length - 1; i++)
            {
               
                if (!(strMsg[i].Length < 2))
                {
                    if (strMsg[i].Substring(1).StartsWith("O|"))
                    {
                         // Field 2 of the order record is the sample ID; later result records in
                         // the same message use it.
                         SampleID = strMsg[i].Split(new char[] { '|' })[2].Trim();
                    }
                    else if (strMsg[i].Substring(1).StartsWith("R|") && strMsg[i].Split(new char[] { '|' })[2].Split(new char[]{'^'}).Length==4 && strMsg[i].Split(new char[] { '|' })[4] =="s")
                    { 
                        // Only results whose field 2 has exactly four '^' parts and whose field 4
                        // is "s" are taken. For "3R|1|^^^12|4.5|s" the assay is "12" and the
                        // reading is "4.5", stored as parameter Machine_12.
                        string AssayNo = strMsg[i].Split(new char[] { '|' })[2].Split(new char[]{'^'})[3].Trim();
                        string reading = strMsg[i].Split(new char[] { '|' })[3];

                        objMac.LabNo = SampleID;
                        objMac.Param = Machine + "_" + AssayNo;
                        objMac.Machine = Machine;
                        objMac.Reading = reading;
                        if (SampleID != "")
                        {
                            // Results without a sample ID, or with reading "----", are not
                            // recorded.
                            if (objMac.Reading != "----")
                            {
                                objMac.AddRecord();
                            }
                        }
                    }
                    else if (strMsg[i].Substring(1).StartsWith("Q|"))
                    {                      
                        // Query field 2 holds '^'-separated parts: index 1 is the sample ID, 2 the
                        // sequence, 3 the rack and 4 the position. The last three are kept in
                        // fields for sendOrder.
                        SampleID = strMsg[i].Substring(1).Split(new char[] { '|' })[2].Split(new char[] { '^' })[1].ToString();

                        sequenceNo = strMsg[i].Substring(1).Split(new char[] { '|' })[2].Split(new char[] { '^' })[2].ToString();

                        RacNo = strMsg[i].Substring(1).Split(new char[] { '|' })[2].Split(new char[] { '^' })[3].ToString();

                        Pos = strMsg[i].Substring(1).Split(new char[] { '|' })[2].Split(new char[] { '^' })[4].ToString();

                        if (SampleID != "")
                        {
                            sendOrder(SampleID);
                        }
                    }
                }
            }

            // Rows gathered by AddRecord are saved in one Insert call, and only when there are
            // any.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog dlError = new DataLog();
            dlError.GeneralLog(ex.Message);
        }
    }

    /// <summary>
    /// Builds the order reply for one sample from its ordered assays and starts the transfer by
    /// sending ENQ; the frames themselves go out from port_DataReceived as ACKs arrive.
    /// </summary>
    private void sendOrder(string LabNo)
    {
        DataTable dtOrder = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + MySqlHelper.EscapeString(LabNo) + "','') ");

        string AssayNo = "";
        foreach (DataRow rd in dtOrder.Rows)
        {
            // Each assay becomes "^^^n^\". Assays 10 and 20 give "^^^10^\^^^20^\", and the last
            // backslash is removed below to leave "^^^10^\^^^20^". With no rows the test field
            // stays empty and the order is still sent.
            AssayNo += "^^^" + rd["AssayNo"].ToString() + "^\\";
        }

        if (AssayNo != "")
        {
            AssayNo = AssayNo.Substring(0, AssayNo.Length - 1);
        }

        sbOrder = new StringBuilder();
        sbOrder.Append("H|\\^&||||||||||P||" + "\r\n");
        sbOrder.Append("P|1" + "\r\n");

        sbOrder.Append("O|1|" + LabNo + "|" + sequenceNo + "^" + RacNo + "^" + Pos + "^^SAMPLE^NORMAL|" + AssayNo + "|R||||||A||||||||||||||Q" + "\r\n");

        sbOrder.Append("L|1|N" + "\r\n");

        new DataLog() { strPrefix = "Orderlist" }.GeneralLog(sbOrder.ToString());

        byte[] bytes = Util.HexStringToByteArray("05");
        // isTransfer is set after ENQ is written; the analyzer's ACK then sends the first line.
        port.Write(bytes, 0, bytes.Length);
        isTransfer = true;   // Start Transferring  Sample information
        _starIndex = 0;     // Initializing  record ref number               
    }

    private void SendACK()
    {
        byte[] bytes = Util.HexStringToByteArray("06");
        port.Write(bytes, 0, bytes.Length);
    }
}
