/*
 * Reads frames from a serial port, joins them from partial reads, and turns their pipe-delimited
 * result lines into rows saved through Mac_Observation_Adagio. load attaches port_DataReceived to
 * the shared GlobalData.comPort. Each read appends hex text to the msg buffer until the buffer
 * both starts with "05" and ends with "04". The whole frame is then logged, shown through
 * GlobalData.DisplayData and passed to Insert. Insert converts the frame to text, scans it line by
 * line into one record object, adds a row at each line holding "R|" and "DIA", and saves the rows
 * at the end. After every read, complete or not, SendACK writes one 0x06 byte back to the port.
 */
using System;
using System.IO.Ports;
using System.Text;

public class Adagio_Micro
{

    public string RacNo;
    public string Pos;
    /// <summary>
    /// load replaces this with the shared GlobalData.comPort, so the instance created here is only
    /// what port holds before load runs.
    /// </summary>
    SerialPort port = new SerialPort();
    /// <summary>
    /// Holds the hex text of the frame being received across DataReceived calls. It is cleared when
    /// it does not start with "05", or after a complete frame has been handed to Insert.
    /// </summary>
    private string msg = "";
    /// <summary>
    /// Must run before any data is handled. It reads the Machine setting that Insert stamps on each
    /// row, sets the prefix for the trace log that SendACK writes, opens the shared port and
    /// attaches the receive handler. The handler is added with +=, so each further call adds one
    /// more subscription, and each read is then processed once per subscription.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";

        GlobalData.OpenPort();
        // Assigned before the handler is attached, so the subscription and every later Read and
        // Write in this class use the opened shared port.
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    /// <summary>
    /// Set in load, then copied into objRecord just before each AddRecord call.
    /// </summary>
    string Machine = "";
    string sendData = "";
    bool isTransfer = false;
    string _RequestCode = "";
    int Prefix = 1;
    string MsgData = "";
    /// <summary>
    /// The serial port raises this event on a thread of its own, and msg carries state from one
    /// call to the next. A frame split over several events is rebuilt piece by piece. Only when the
    /// joined text is complete is it parsed. The device is acknowledged after every call.
    /// </summary>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        // Returns without reading or acknowledging once the port has been closed.
        if (!port.IsOpen) return;
        // The pause lets more of the frame arrive, so one call reads a larger chunk. Bytes that
        // arrive after BytesToRead is taken are left for a following event.
        System.Threading.Thread.Sleep(100);
        int n = port.BytesToRead;

        byte[] buf = new byte[n];
        port.Read(buf, 0, n);

        // The bytes become hex text, so the frame markers and the buffer are handled as strings.
        // The "05" and "04" tests below compare against this text.
        string data = Util.ByteArrayToHexString(buf).Trim();
        // Joins the new chunk to the buffer with one space. When msg is empty the result is " "
        // plus the data, and the next Trim reduces it to the data alone. For example, buffer "05
        // 02 31" plus chunk "0D 0A 04" becomes "05 02 31 0D 0A 04".
        msg = msg.Trim() + " " + data.Trim();
        msg = msg.Trim();

        // Drops anything that does not open a frame, for example bytes that arrive when no frame
        // is pending. Such bytes are never kept waiting for an end marker.
        if (!msg.StartsWith("05"))
        {
            msg = "";
        }
        // A frame counts as complete only when the joined text starts with "05" and ends with
        // "04". Until then the buffer keeps growing across events. The frame is logged and
        // displayed as ASCII before Insert runs, so it is recorded even if parsing fails.
        if (msg.StartsWith("05") && msg.EndsWith("04"))
        {
            new DataLog() { strPrefix = "Alex" }.GeneralLog(Util.HexString2Ascii(msg));
            GlobalData.DisplayData(Util.HexString2Ascii(msg));
            Insert(msg);
            // Reached after Insert returns. Insert catches exceptions raised in its try block, so
            // a parse failure still clears the buffer for the next frame.
            msg = "";
        }
        // Sent after every handled read, whether the chunk completed a frame, extended one or was
        // discarded, so the device gets one 0x06 byte per event.
        SendACK();
    }

    /// <summary>
    /// Trace log written by SendACK. load sets its prefix.
    /// </summary>
    DataLog dlMsgLog = new DataLog();
    /// <summary>
    /// Parses the hex text of one complete frame into result rows. Lines are handled in order, and
    /// the same objRecord is reused throughout. A row therefore holds whatever LabNo, Param,
    /// ParamName, RIS and Reading were last set when its DIA line is reached. This method never
    /// resets those fields, so a value missing from a later group keeps the earlier group's value.
    /// </summary>
    public void Insert(string Data)
    {

        StringBuilder a = new StringBuilder();
       
       a.Append("05 ");
       a.Append("02 31 48 7C 5C 5E 26 7C ");
       a.Append("7C 7C 41 44 41 47 49 4F ");
       a.Append("0D 03 46 45 0D 0A 02 32 ");
       a.Append("50 7C 31 7C 31 30 32 39 ");
       a.Append("31 32 7C 7C 7C 53 4D 49 ");
       a.Append("54 48 5E 4A 4F 48 4E 7C ");
       a.Append("7C 7C 4D 7C 7C 7C 7C 7C ");
       a.Append("5C 7C 7C 7C 7C 7C 7C 7C ");
       a.Append("7C 7C 7C 5C 7C 7C 7C 7C ");
       a.Append("0D 03 30 44 0D 0A 02 33 ");
       a.Append("4F 7C 31 7C 53 2D 31 5E ");
       a.Append("50 53 41 45 5E 31 5E 50 ");
       a.Append("73 65 75 64 6F 6D 6F 6E ");
       a.Append("61 73 20 61 65 72 75 67 ");
       a.Append("69 6E 6F 73 61 5E 41 2D ");
       a.Append("31 7C 30 7C 32 7C 7C 32 ");
       a.Append("30 31 37 30 31 32 34 7C ");
       a.Append("32 30 31 37 30 31 32 31 ");
       a.Append("7C 7C 7C 7C 7C 7C 7C 7C ");
       a.Append("53 45 4D 45 7C 53 65 6D ");
       a.Append("65 6E 20 43 75 6C 74 75 ");
       a.Append("72 65 7C 7C 7C 7C 7C 7C ");
       a.Append("32 30 31 37 30 31 32 37 ");
       a.Append("0D 03 41 34 0D 0A 02 34 ");
       a.Append("43 7C 31 7C 43 43 36 32 ");
       a.Append("7C 50 2E 20 61 65 72 75 ");
       a.Append("67 69 6E 6F 73 61 20 6D ");
       a.Append("61 79 20 64 65 76 65 6C ");
       a.Append("6F 70 20 72 65 73 69 73 ");
       a.Append("74 61 6E 63 65 20 64 75 ");
       a.Append("72 69 6E 67 20 70 72 6F ");
       a.Append("6C 6F 6E 67 65 64 20 74 ");
       a.Append("68 65 72 61 70 79 20 77 ");
       a.Append("69 74 68 20 61 6C 6C 20 ");
       a.Append("61 6E 74 69 62 69 6F 74 ");
       a.Append("69 63 73 2E 20 54 68 65 ");
       a.Append("72 65 66 6F 72 65 2C 20 ");
       a.Append("69 73 6F 6C 61 74 65 73 ");
       a.Append("20 74 68 61 74 20 61 72 ");
       a.Append("65 20 69 6E 69 74 69 61 ");
       a.Append("6C 6C 79 20 73 75 73 63 ");
       a.Append("65 70 74 69 62 6C 65 20 ");
       a.Append("6D 61 79 20 62 65 63 6F ");
       a.Append("6D 65 20 72 65 73 69 73 ");
       a.Append("74 61 6E 74 20 77 69 74 ");
       a.Append("68 69 6E 20 74 68 72 65 ");
       a.Append("65 20 74 6F 20 66 6F 75 ");
       a.Append("72 20 64 61 79 73 20 61 ");
       a.Append("66 74 65 72 20 69 6E 69 ");
       a.Append("17 45 42 0D 0A 02 35 74 ");
       a.Append("69 61 74 69 6F 6E 20 6F ");
       a.Append("66 20 74 68 65 72 61 70 ");
       a.Append("79 2E 20 54 65 73 74 69 ");
       a.Append("6E 67 20 6F 66 20 72 65 ");
       a.Append("70 65 61 74 20 69 73 6F ");
       a.Append("6C 61 74 65 73 20 6D 61 ");
       a.Append("79 20 62 65 20 77 61 72 ");
       a.Append("72 61 6E 74 65 64 2E 7C ");
       a.Append("43 43 7C 44 72 75 67 20 ");
       a.Append("72 65 73 69 73 74 61 6E ");
       a.Append("63 65 20 2D 20 50 2E 20 ");
       a.Append("61 65 72 75 67 69 6E 6F ");
       a.Append("73 61 7C 0D 03 30 46 0D ");
       a.Append("0A 02 36 52 7C 31 7C 5E ");
       a.Append("5E 5E 50 69 70 65 72 61 ");
       a.Append("63 69 6C 6C 69 6E 20 31 ");
       a.Append("30 30 20 B5 67 5E 50 49 ");
       a.Append("50 5E 52 49 53 7C 53 5E ");
       a.Append("53 5E 5E 53 0D 03 43 36 ");
       a.Append("0D 0A 02 37 52 7C 32 7C ");
       a.Append("5E 5E 5E 50 69 70 65 72 ");
       a.Append("61 63 69 6C 6C 69 6E 20 ");
       a.Append("31 30 30 20 B5 67 5E 50 ");
       a.Append("49 50 5E 4D 49 43 7C 34 ");
       a.Append("0D 03 44 34 0D 0A 02 30 ");
       a.Append("52 7C 33 7C 5E 5E 5E 50 ");
       a.Append("69 70 65 72 61 63 69 6C ");
       a.Append("6C 69 6E 20 31 30 30 20 ");
       a.Append("B5 67 5E 50 49 50 5E 44 ");
       a.Append("49 41 7C 32 36 0D 03 46 ");
       a.Append("37 0D 0A 02 31 52 7C 34 ");
       a.Append("7C 5E 5E 5E 54 69 63 61 ");
       a.Append("72 63 69 6C 6C 69 6E 20 ");
       a.Append("2B 20 63 6C 61 76 75 6C ");
       a.Append("61 6E 69 63 20 61 63 69 ");
       a.Append("64 20 38 35 20 B5 67 5E ");
       a.Append("54 43 43 5E 52 49 53 7C ");
       a.Append("53 5E 53 5E 5E 53 0D 03 ");
       a.Append("36 31 0D 0A 02 32 52 7C ");
       a.Append("35 7C 5E 5E 5E 54 69 63 ");
       a.Append("61 72 63 69 6C 6C 69 6E ");
       a.Append("20 2B 20 63 6C 61 76 75 ");
       a.Append("6C 61 6E 69 63 20 61 63 ");
       a.Append("69 64 20 38 35 20 B5 67 ");
       a.Append("5E 54 43 43 5E 4D 49 43 ");
       a.Append("7C 34 0D 03 36 46 0D 0A ");
       a.Append("02 33 52 7C 36 7C 5E 5E ");
       a.Append("5E 54 69 63 61 72 63 69 ");
       a.Append("6C 6C 69 6E 20 2B 20 63 ");
       a.Append("6C 61 76 75 6C 61 6E 69 ");
       a.Append("63 20 61 63 69 64 20 38 ");
       a.Append("35 20 B5 67 5E 54 43 43 ");
       a.Append("5E 44 49 41 7C 33 30 0D ");
       a.Append("03 39 35 0D 0A 02 34 52 ");
       a.Append("7C 37 7C 5E 5E 5E 54 69 ");
       a.Append("63 61 72 63 69 6C 6C 69 ");
       a.Append("6E 20 37 35 20 B5 67 5E ");
       a.Append("54 49 43 5E 52 49 53 7C ");
       a.Append("53 5E 53 0D 03 31 46 0D ");
       a.Append("0A 02 35 52 7C 38 7C 5E ");
       a.Append("5E 5E 54 69 63 61 72 63 ");
       a.Append("69 6C 6C 69 6E 20 37 35 ");
       a.Append("20 B5 67 5E 54 49 43 5E ");
       a.Append("4D 49 43 7C 0D 03 30 38 ");
       a.Append("0D 0A 02 36 52 7C 39 7C ");
       a.Append("5E 5E 5E 54 69 63 61 72 ");
       a.Append("63 69 6C 6C 69 6E 20 37 ");
       a.Append("35 20 B5 67 5E 54 49 43 ");
       a.Append("5E 44 49 41 7C 33 30 0D ");
       a.Append("03 36 32 0D 0A 02 37 52 ");
       a.Append("7C 31 30 7C 5E 5E 5E 4E ");
       a.Append("65 74 69 6C 6D 69 63 69 ");
       a.Append("6E 20 33 30 20 B5 67 5E ");
       a.Append("4E 45 54 5E 52 49 53 7C ");
       a.Append("53 5E 5E 5E 53 0D 03 41 ");
       a.Append("34 0D 0A 02 30 52 7C 31 ");
       a.Append("31 7C 5E 5E 5E 4E 65 74 ");
       a.Append("69 6C 6D 69 63 69 6E 20 ");
       a.Append("33 30 20 B5 67 5E 4E 45 ");
       a.Append("54 5E 4D 49 43 7C 30 2E ");
       a.Append("35 0D 03 35 43 0D 0A 02 ");
       a.Append("31 52 7C 31 32 7C 5E 5E ");
       a.Append("5E 4E 65 74 69 6C 6D 69 ");
       a.Append("63 69 6E 20 33 30 20 B5 ");
       a.Append("67 5E 4E 45 54 5E 44 49 ");
       a.Append("41 7C 32 32 0D 03 32 34 ");
       a.Append("0D 0A 02 32 52 7C 31 33 ");
       a.Append("7C 5E 5E 5E 41 7A 74 72 ");
       a.Append("65 6F 6E 61 6D 20 33 30 ");
       a.Append("20 B5 67 5E 41 54 4D 5E ");
       a.Append("52 49 53 7C 49 5E 5E 5E ");
       a.Append("49 0D 03 32 45 0D 0A 02 ");
       a.Append("33 52 7C 31 34 7C 5E 5E ");
       a.Append("5E 41 7A 74 72 65 6F 6E ");
       a.Append("61 6D 20 33 30 20 B5 67 ");
       a.Append("5E 41 54 4D 5E 4D 49 43 ");
       a.Append("7C 31 36 0D 03 44 36 0D ");
       a.Append("0A 02 34 52 7C 31 35 7C ");
       a.Append("5E 5E 5E 41 7A 74 72 65 ");
       a.Append("6F 6E 61 6D 20 33 30 20 ");
       a.Append("B5 67 5E 41 54 4D 5E 44 ");
       a.Append("49 41 7C 31 39 0D 03 44 ");
       a.Append("30 0D 0A 02 35 52 7C 31 ");
       a.Append("36 7C 5E 5E 5E 50 69 70 ");
       a.Append("65 72 61 63 69 6C 6C 69 ");
       a.Append("6E 20 2B 20 74 61 7A 6F ");
       a.Append("62 61 63 74 61 6D 20 31 ");
       a.Append("31 30 20 B5 67 5E 54 5A ");
       a.Append("50 5E 52 49 53 7C 53 5E ");
       a.Append("5E 5E 53 0D 03 34 46 0D ");
       a.Append("0A 02 36 52 7C 31 37 7C ");
       a.Append("5E 5E 5E 50 69 70 65 72 ");
       a.Append("61 63 69 6C 6C 69 6E 20 ");
       a.Append("2B 20 74 61 7A 6F 62 61 ");
       a.Append("63 74 61 6D 20 31 31 30 ");
       a.Append("20 B5 67 5E 54 5A 50 5E ");
       a.Append("4D 49 43 7C 31 36 0D 03 ");
       a.Append("45 33 0D 0A 02 37 52 7C ");
       a.Append("31 38 7C 5E 5E 5E 50 69 ");
       a.Append("70 65 72 61 63 69 6C 6C ");
       a.Append("69 6E 20 2B 20 74 61 7A ");
       a.Append("6F 62 61 63 74 61 6D 20 ");
       a.Append("31 31 30 20 B5 67 5E 54 ");
       a.Append("5A 50 5E 44 49 41 7C 32 ");
       a.Append("33 0D 03 44 38 0D 0A 02 ");
       a.Append("30 52 7C 31 39 7C 5E 5E ");
       a.Append("5E 43 65 66 74 61 7A 69 ");
       a.Append("64 69 6D 65 20 33 30 20 ");
       a.Append("B5 67 5E 43 41 5A 5E 52 ");
       a.Append("49 53 7C 53 5E 5E 5E 53 ");
       a.Append("0D 03 46 36 0D 0A 02 31 ");
       a.Append("52 7C 32 30 7C 5E 5E 5E ");
       a.Append("43 65 66 74 61 7A 69 64 ");
       a.Append("69 6D 65 20 33 30 20 B5 ");
       a.Append("67 5E 43 41 5A 5E 4D 49 ");
       a.Append("43 7C 34 0D 03 34 45 0D ");
       a.Append("0A 02 32 52 7C 32 31 7C ");
       a.Append("5E 5E 5E 43 65 66 74 61 ");
       a.Append("7A 69 64 69 6D 65 20 33 ");
       a.Append("30 20 B5 67 5E 43 41 5A ");
       a.Append("5E 44 49 41 7C 32 31 0D ");
       a.Append("03 37 34 0D 0A 02 33 52 ");
       a.Append("7C 32 32 7C 5E 5E 5E 43 ");
       a.Append("65 66 65 70 69 6D 65 20 ");
       a.Append("33 30 20 B5 67 5E 46 45 ");
       a.Append("50 5E 52 49 53 7C 53 5E ");
       a.Append("5E 5E 53 0D 03 41 39 0D ");
       a.Append("0A 02 34 52 7C 32 33 7C ");
       a.Append("5E 5E 5E 43 65 66 65 70 ");
       a.Append("69 6D 65 20 33 30 20 B5 ");
       a.Append("67 5E 46 45 50 5E 4D 49 ");
       a.Append("43 7C 38 0D 03 30 45 0D ");
       a.Append("0A 02 35 52 7C 32 34 7C ");
       a.Append("5E 5E 5E 43 65 66 65 70 ");
       a.Append("69 6D 65 20 33 30 20 B5 ");
       a.Append("67 5E 46 45 50 5E 44 49 ");
       a.Append("41 7C 31 39 0D 03 33 37 ");
       a.Append("0D 0A 02 36 52 7C 32 35 ");
       a.Append("7C 5E 5E 5E 49 6D 69 70 ");
       a.Append("65 6E 65 6D 20 31 30 20 ");
       a.Append("B5 67 5E 49 50 4D 5E 52 ");
       a.Append("49 53 7C 53 5E 5E 5E 53 ");
       a.Append("0D 03 43 45 0D 0A 02 37 ");
       a.Append("52 7C 32 36 7C 5E 5E 5E ");
       a.Append("49 6D 69 70 65 6E 65 6D ");
       a.Append("20 31 30 20 B5 67 5E 49 ");
       a.Append("50 4D 5E 4D 49 43 7C 30 ");
       a.Append("2E 30 36 32 35 0D 03 32 ");
       a.Append("36 0D 0A 02 30 52 7C 32 ");
       a.Append("37 7C 5E 5E 5E 49 6D 69 ");
       a.Append("70 65 6E 65 6D 20 31 30 ");
       a.Append("20 B5 67 5E 49 50 4D 5E ");
       a.Append("44 49 41 7C 32 39 0D 03 ");
       a.Append("35 35 0D 0A 02 31 52 7C ");
       a.Append("32 38 7C 5E 5E 5E 54 6F ");
       a.Append("62 72 61 6D 79 63 69 6E ");
       a.Append("20 31 30 20 B5 67 5E 54 ");
       a.Append("4D 5E 52 49 53 7C 53 5E ");
       a.Append("5E 5E 53 0D 03 36 42 0D ");
       a.Append("0A 02 32 52 7C 32 39 7C ");
       a.Append("5E 5E 5E 54 6F 62 72 61 ");
       a.Append("6D 79 63 69 6E 20 31 30 ");
       a.Append("20 B5 67 5E 54 4D 5E 4D ");
       a.Append("49 43 7C 31 0D 03 43 39 ");
       a.Append("0D 0A 02 33 52 7C 33 30 ");
       a.Append("7C 5E 5E 5E 54 6F 62 72 ");
       a.Append("61 6D 79 63 69 6E 20 31 ");
       a.Append("30 20 B5 67 5E 54 4D 5E ");
       a.Append("44 49 41 7C 31 38 0D 03 ");
       a.Append("45 46 0D 0A 02 34 52 7C ");
       a.Append("33 31 7C 5E 5E 5E 5E 5E ");
       a.Append("52 49 53 7C 0D 03 33 32 ");
       a.Append("0D 0A 02 35 52 7C 33 32 ");
       a.Append("7C 5E 5E 5E 5E 5E 4D 49 ");
       a.Append("43 7C 0D 03 31 46 0D 0A ");
       a.Append("02 36 52 7C 33 33 7C 5E ");
       a.Append("5E 5E 5E 5E 44 49 41 7C ");
       a.Append("32 39 0D 03 38 31 0D 0A ");
       a.Append("02 37 52 7C 33 34 7C 5E ");
       a.Append("5E 5E 47 65 6E 74 61 6D ");
       a.Append("69 63 69 6E 20 31 30 20 ");
       a.Append("B5 67 5E 47 4D 5E 52 49 ");
       a.Append("53 7C 53 5E 5E 5E 53 0D ");
       a.Append("03 34 38 0D 0A 02 30 52 ");
       a.Append("7C 33 35 7C 5E 5E 5E 47 ");
       a.Append("65 6E 74 61 6D 69 63 69 ");
       a.Append("6E 20 31 30 20 B5 67 5E ");
       a.Append("47 4D 5E 4D 49 43 7C 30 ");
       a.Append("2E 32 35 0D 03 33 32 0D ");
       a.Append("0A 02 31 52 7C 33 36 7C ");
       a.Append("5E 5E 5E 47 65 6E 74 61 ");
       a.Append("6D 69 63 69 6E 20 31 30 ");
       a.Append("20 B5 67 5E 47 4D 5E 44 ");
       a.Append("49 41 7C 32 31 0D 03 43 ");
       a.Append("37 0D 0A 02 32 52 7C 33 ");
       a.Append("37 7C 5E 5E 5E 43 6F 6C ");
       a.Append("69 73 74 69 6E 20 31 30 ");
       a.Append("20 B5 67 5E 43 53 5E 52 ");
       a.Append("49 53 7C 53 5E 5E 5E 53 ");
       a.Append("0D 03 38 45 0D 0A 02 33 ");
       a.Append("52 7C 33 38 7C 5E 5E 5E ");
       a.Append("43 6F 6C 69 73 74 69 6E ");
       a.Append("20 31 30 20 B5 67 5E 43 ");
       a.Append("53 5E 4D 49 43 7C 30 2E ");
       a.Append("31 32 35 0D 03 42 31 0D ");
       a.Append("0A 02 34 52 7C 33 39 7C ");
       a.Append("5E 5E 5E 43 6F 6C 69 73 ");
       a.Append("74 69 6E 20 31 30 20 B5 ");
       a.Append("67 5E 43 53 5E 44 49 41 ");
       a.Append("7C 31 33 0D 03 31 36 0D ");
       a.Append("0A 02 35 52 7C 34 30 7C ");
       a.Append("5E 5E 5E 50 6F 6C 79 6D ");
       a.Append("79 78 69 6E 20 42 20 33 ");
       a.Append("30 30 20 49 55 5E 50 42 ");
       a.Append("5E 52 49 53 7C 53 5E 5E ");
       a.Append("5E 53 0D 03 33 31 0D 0A ");
       a.Append("02 36 52 7C 34 31 7C 5E ");
       a.Append("5E 5E 50 6F 6C 79 6D 79 ");
       a.Append("78 69 6E 20 42 20 33 30 ");
       a.Append("30 20 49 55 5E 50 42 5E ");
       a.Append("4D 49 43 7C 3C 20 30 2E ");
       a.Append("30 36 0D 03 37 45 0D 0A ");
       a.Append("02 37 52 7C 34 32 7C 5E ");
       a.Append("5E 5E 50 6F 6C 79 6D 79 ");
       a.Append("78 69 6E 20 42 20 33 30 ");
       a.Append("30 20 49 55 5E 50 42 5E ");
       a.Append("44 49 41 7C 31 35 0D 03 ");
       a.Append("42 42 0D 0A 02 30 52 7C ");
       a.Append("34 33 7C 5E 5E 5E 44 6F ");
       a.Append("72 69 70 65 6E 65 6D 20 ");
       a.Append("31 30 20 B5 67 5E 44 4F ");
       a.Append("52 5E 52 49 53 7C 53 5E ");
       a.Append("5E 5E 53 0D 03 33 36 0D ");
       a.Append("0A 02 31 52 7C 34 34 7C ");
       a.Append("5E 5E 5E 44 6F 72 69 70 ");
       a.Append("65 6E 65 6D 20 31 30 20 ");
       a.Append("B5 67 5E 44 4F 52 5E 4D ");
       a.Append("49 43 7C 30 2E 35 0D 03 ");
       a.Append("46 36 0D 0A 02 32 52 7C ");
       a.Append("34 35 7C 5E 5E 5E 44 6F ");
       a.Append("72 69 70 65 6E 65 6D 20 ");
       a.Append("31 30 20 B5 67 5E 44 4F ");
       a.Append("52 5E 44 49 41 7C 32 34 ");
       a.Append("0D 03 43 30 0D 0A 02 33 ");
       a.Append("52 7C 34 36 7C 5E 5E 5E ");
       a.Append("41 6D 69 6B 61 63 69 6E ");
       a.Append("20 33 30 20 B5 67 5E 41 ");
       a.Append("4E 5E 52 49 53 7C 53 5E ");
       a.Append("5E 5E 53 0D 03 36 32 0D ");
       a.Append("0A 02 34 52 7C 34 37 7C ");
       a.Append("5E 5E 5E 41 6D 69 6B 61 ");
       a.Append("63 69 6E 20 33 30 20 B5 ");
       a.Append("67 5E 41 4E 5E 4D 49 43 ");
       a.Append("7C 31 0D 03 43 30 0D 0A ");
       a.Append("02 35 52 7C 34 38 7C 5E ");
       a.Append("5E 5E 41 6D 69 6B 61 63 ");
       a.Append("69 6E 20 33 30 20 B5 67 ");
       a.Append("5E 41 4E 5E 44 49 41 7C ");
       a.Append("32 34 0D 03 45 43 0D 0A ");
       a.Append("02 36 52 7C 34 39 7C 5E ");
       a.Append("5E 5E 43 69 70 72 6F 66 ");
       a.Append("6C 6F 78 61 63 69 6E 20 ");
       a.Append("35 20 B5 67 5E 43 49 50 ");
       a.Append("5E 52 49 53 7C 53 5E 5E ");
       a.Append("5E 53 0D 03 42 42 0D 0A ");
       a.Append("02 37 52 7C 35 30 7C 5E ");
       a.Append("5E 5E 43 69 70 72 6F 66 ");
       a.Append("6C 6F 78 61 63 69 6E 20 ");
       a.Append("35 20 B5 67 5E 43 49 50 ");
       a.Append("5E 4D 49 43 7C 30 2E 32 ");
       a.Append("35 0D 03 41 34 0D 0A 02 ");
       a.Append("30 52 7C 35 31 7C 5E 5E ");
       a.Append("5E 43 69 70 72 6F 66 6C ");
       a.Append("6F 78 61 63 69 6E 20 35 ");
       a.Append("20 B5 67 5E 43 49 50 5E ");
       a.Append("44 49 41 7C 32 38 0D 03 ");
       a.Append("33 38 0D 0A 02 31 52 7C ");
       a.Append("35 32 7C 5E 5E 5E 46 6F ");
       a.Append("73 66 6F 6D 79 63 69 6E ");
       a.Append("20 32 30 30 20 B5 67 5E ");
       a.Append("46 4F 53 5E 52 49 53 7C ");
       a.Append("0D 03 32 35 0D 0A 02 32 ");
       a.Append("52 7C 35 33 7C 5E 5E 5E ");
       a.Append("46 6F 73 66 6F 6D 79 63 ");
       a.Append("69 6E 20 32 30 30 20 B5 ");
       a.Append("67 5E 46 4F 53 5E 4D 49 ");
       a.Append("43 7C 0D 03 31 32 0D 0A ");
       a.Append("02 33 52 7C 35 34 7C 5E ");
       a.Append("5E 5E 46 6F 73 66 6F 6D ");
       a.Append("79 63 69 6E 20 32 30 30 ");
       a.Append("20 B5 67 5E 46 4F 53 5E ");
       a.Append("44 49 41 7C 32 37 0D 03 ");
       a.Append("37 32 0D 0A 02 34 52 7C ");
       a.Append("35 35 7C 5E 5E 5E 4C 65 ");
       a.Append("76 6F 66 6C 6F 78 61 63 ");
       a.Append("69 6E 20 35 20 B5 67 5E ");
       a.Append("4C 56 58 5E 52 49 53 7C ");
       a.Append("53 5E 5E 5E 53 0D 03 36 ");
       a.Append("44 0D 0A 02 35 52 7C 35 ");
       a.Append("36 7C 5E 5E 5E 4C 65 76 ");
       a.Append("6F 66 6C 6F 78 61 63 69 ");
       a.Append("6E 20 35 20 B5 67 5E 4C ");
       a.Append("56 58 5E 4D 49 43 7C 3C ");
       a.Append("20 30 2E 30 36 0D 03 42 ");
       a.Append("41 0D 0A 02 36 52 7C 35 ");
       a.Append("37 7C 5E 5E 5E 4C 65 76 ");
       a.Append("6F 66 6C 6F 78 61 63 69 ");
       a.Append("6E 20 35 20 B5 67 5E 4C ");
       a.Append("56 58 5E 44 49 41 7C 33 ");
       a.Append("30 0D 03 46 34 0D 0A 02 ");
       a.Append("37 52 7C 35 38 7C 5E 5E ");
       a.Append("5E 4E 6F 72 66 6C 6F 78 ");
       a.Append("61 63 69 6E 20 31 30 20 ");
       a.Append("B5 67 5E 4E 4F 52 5E 52 ");
       a.Append("49 53 7C 53 5E 5E 5E 53 ");
       a.Append("0D 03 32 44 0D 0A 02 30 ");
       a.Append("52 7C 35 39 7C 5E 5E 5E ");
       a.Append("4E 6F 72 66 6C 6F 78 61 ");
       a.Append("63 69 6E 20 31 30 20 B5 ");
       a.Append("67 5E 4E 4F 52 5E 4D 49 ");
       a.Append("43 7C 30 2E 35 0D 03 45 ");
       a.Append("35 0D 0A 02 31 52 7C 36 ");
       a.Append("30 7C 5E 5E 5E 4E 6F 72 ");
       a.Append("66 6C 6F 78 61 63 69 6E ");
       a.Append("20 31 30 20 B5 67 5E 4E ");
       a.Append("4F 52 5E 44 49 41 7C 32 ");
       a.Append("35 0D 03 41 37 0D 0A 02 ");
       a.Append("32 4C 7C 31 7C 4E 0D 03 ");
       a.Append("30 35 0D 0A 04 ");

        
        try
        {

            MsgData = "";
            // Replace removes every occurrence of the substrings "05" and "04" in the hex text,
            // not only the outer markers, before the text is converted to ASCII.
            Data = Data.Replace("05", "").Replace("04", "").Trim();

            string str_LabNo = "", Param = "", ParamName = "";
            string Reading = "", Interpretation = "", str_RIS = "";
            Data = Util.HexString2Ascii(Data);
            // Each element is one record line. '\r' is not removed here, so fields at the end of a
            // line are cut at '\r' below.
            string[] arrRslData = Data.Split('\n');

            // One object collects every row of this frame. Its fields serve as the current values
            // while the lines are scanned.
            Mac_Observation_Adagio objRecord = new Mac_Observation_Adagio();
            // Stops one element short, so the text after the last '\n' is never parsed. With no
            // '\n' at all, the body never runs and nothing is saved.
            for (int i = 0; i < arrRslData.Length - 1; i++)
            {
                // Every test uses Contains, not StartsWith, so a tag is found anywhere in the
                // line. Because the branches are not else-if, one line can enter several of them.
                if (arrRslData[i].Contains("P|"))
                {
                    // Takes field 2 of the pipe split. For "P|1|12345|" the parts are "P", "1",
                    // "12345" and "", so LabNo becomes "12345". A line with fewer than three
                    // fields throws, and the catch below drops the whole frame.
                    str_LabNo = arrRslData[i].Split('|')[2].Trim();
                    objRecord.LabNo = str_LabNo;
                }
                if (arrRslData[i].Contains("O|"))
                {
                    // Takes component 3 of field 2 split on '^'. For "O|1|A^B^C^D|" it is "D".
                    // Fewer than four components throw IndexOutOfRangeException.
                    Param = arrRslData[i].Split('|')[2].Split('^')[3].Trim();
                    objRecord.Param = Param;
                }
                if (arrRslData[i].Contains("R|") && arrRslData[i].Contains("RIS"))
                {
                    ParamName = arrRslData[i].Split('|')[2].Split('^')[3].Trim();
                    // Cuts field 3 at the first '\r', then keeps its first '^' component. For
                    // "R|1|^^^Drug^X^RIS|S^^^S\r", ParamName is "Drug" and RIS is "S".
                    str_RIS = arrRslData[i].Split('|')[3].Split('\r')[0].Split('^')[0].Trim();
                    objRecord.ParamName = ParamName;
                    objRecord.RIS = str_RIS;
                }
                if (arrRslData[i].Contains("R|") && arrRslData[i].Contains("MIC"))
                {
                    // Keeps all of field 3 up to '\r', '^' included, unlike the RIS value above.
                    // For "R|2|^^^Drug^X^MIC|0.5\r" the Reading is "0.5".
                    Reading = arrRslData[i].Split('|')[3].Split('\r')[0].Trim();
                    objRecord.Reading = Reading;

                }
                // Only a line with "DIA" commits a row. The RIS and MIC lines of a group must come
                // before it, or their values are missing from that row.
                if (arrRslData[i].Contains("R|") && arrRslData[i].Contains("DIA"))
                {
                    Interpretation = arrRslData[i].Split('|')[3].Split('\r')[0].Trim();

                    objRecord.Interpretation = Interpretation;
                    
                    objRecord.Machine = Machine;
                    // Adds the current field values as one row. Nothing reaches storage until
                    // objRecord.Insert below.
                    objRecord.AddRecord();
                    
                }

            }
            // objRecord.Insert runs only when dtRecord holds at least one row.
            if (objRecord.dtRecord.Rows.Count > 0)
            {
                objRecord.Insert();
            }
        }
        catch (Exception err)
        {
            // Logs the innermost exception and swallows it. A failure before the save skips
            // objRecord.Insert, so no rows from this frame are stored.
            new DataLog() { strPrefix = "Adagio_Micro" }.GeneralLog(err.GetBaseException().ToString());
        }
    }
  /// <summary>
  /// Does no setup. load must be called to open the port and attach the handler.
  /// </summary>
  public Adagio_Micro()
  {
  }
  /// <summary>
  /// Logs the reply with "Host:" right-aligned in 15 characters (10 spaces, then "Host:"), followed
  /// by the ASCII form of 0x06. It then writes that single byte to the port. Only the receive
  /// handler calls it, once per read.
  /// </summary>
  private void SendACK()
  {
      dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));

      byte[] buffer = Util.HexStringToByteArray("06");

      port.Write(buffer, 0, buffer.Length);
  }

}
