/*
 * Reads bytes from the shared serial port, writes the byte 0x06 back after every chunk, and
 * gathers the chunks as hex text in msg until the text starts with "05" and ends with "0A 04". The
 * completed frame goes to Insert. Insert turns the frame into ASCII and splits it into segments on
 * carriage returns. It takes the lab number from the segment holding "O|" and a parameter name and
 * reading from each segment holding "R|". It queues one Mac_Observation record per accepted
 * reading and writes them all in one Insert call. The port and its handler are set up only by
 * load, and msg carries a partial frame from one DataReceived event to the next.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Windows.Forms;


public class KX21_New
{
    /// <summary>
    /// Replaced in load by GlobalData.comPort, so the handler and SendACK work on the shared port
    /// and not on this initial instance.
    /// </summary>
    SerialPort port = new SerialPort();
    /// <summary>
    /// Running buffer of space-separated hex pairs, such as "05 02 31", kept across DataReceived
    /// events until a full frame has arrived; it is cleared after each frame is handed to Insert.
    /// </summary>
    private string msg = "";
    /// <summary>
    /// Read from the app setting "Machine" in load; it is written to each record's Machine field
    /// and is the prefix of each parameter name.
    /// </summary>
    private string Machine = "";
    private string LabNo = "";
    private string Param = "";
    private string Reading = "";
    Mac_Observation objObs = new Mac_Observation();
   
    /// <summary>
    /// Needs to run once before any data can be handled, because it is what subscribes
    /// port_DataReceived. A second call would add a second subscription, and each chunk would then
    /// be buffered and acknowledged twice.
    /// </summary>
    public void load()
    {

        Machine = Util.getApp("Machine");
        // Runs Insert once with empty data before the port is opened; its exceptions are caught
        // and logged inside Insert.
        Insert("");
        GlobalData.OpenPort();
        // The port must be taken from GlobalData after OpenPort, so the handler is attached to the
        // port that was just opened.
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

    }

    
    /// <summary>
    /// Raised by SerialPort on a worker thread, not the UI thread, each time bytes arrive. A single
    /// frame may arrive over several events, so each call appends to msg and hands off only a
    /// completed frame.
    /// </summary>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        // Bytes can still be signalled after the port closes; reading then would throw, so the
        // event is ignored.
        if (!port.IsOpen)
            return;
        // Sizes the buffer from the bytes waiting right now; bytes that arrive later raise another
        // event and are appended on that pass.
        int bytes = port.BytesToRead;
        byte[] buffer = new byte[bytes];
        port.Read(buffer, 0, bytes);
        // The rest of the method works on hex text and not on raw bytes; the frame checks below
        // match pairs written like "0A 04".
        string strMsg = Util.ByteArrayToHexString(buffer).Trim();
        GlobalData.DisplayData(strMsg);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(strMsg));
        // Sent for every chunk, before any framing check, so chunks that are later discarded are
        // acknowledged too.
        SendACK();

        // Joins the old buffer and the new chunk with one space so the hex pairs stay separated.
        // With msg "05 02" and a chunk "31 0A 04", msg becomes "05 02 31 0A 04". The outer Trim
        // stops a leading space when msg was empty.
        msg = msg.Trim() + " " + strMsg.Trim();
        msg = msg.Trim();
        // Bytes before the start of a message (05) are dropped; a buffer without 05 is thrown
        // away.
        if (!msg.StartsWith("05"))
        {
            int start = msg.IndexOf("05");
            msg = start >= 0 ? msg.Substring(start) : "";
        }
        // Both ends must match on the whole buffer. With the example above it starts with "05" and
        // ends with "0A 04", so the frame is inserted. A buffer that has only "05 02 31" so far
        // keeps waiting for more chunks.
        if (msg.StartsWith("05") && msg.EndsWith("0A 04"))
        {
            Insert(msg);
            // Cleared only after a frame is handed off, so the next frame starts from an empty
            // buffer.
            msg = "";
        }
    }

    /// <summary>
    /// Works on the hex text of one full frame. It converts the text to ASCII, splits it on '\r',
    /// and walks the segments from index 2 onward. The lab number is set when an "O|" segment is
    /// met. After that, each "R|" segment gives a parameter name and a reading, which are queued as
    /// a record.
    /// </summary>
    public void Insert(string Data)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("05");
        sb.Append("04");
        sb.Append("05");
        sb.Append("02 31 48 7C 5C 5E 26 7C 7C 7C 20 20 35 35");
        sb.Append("36 35 32 42 47 5E 43 44 52 75 62 79 5E 32");
        sb.Append("2E 32 20 4D 4C 5E 31 2E 30 7C 7C 7C 7C 7C");
        sb.Append("7C 7C 50 7C 4C 49 53 32 2D 41 0D 50 7C 31");
        sb.Append("7C 7C 7C 7C 7C 7C 7C 55 7C 7C 7C 7C 7C 7C");
        sb.Append("7C 5E 0D 4F 7C 31 7C 31 30 30 33 37 36 39");
        sb.Append("37 7C 30 31 32 34 7C 5E 5E 5E 43 42 43 5E");
        sb.Append("31 5E 31 7C 7C 7C 7C 7C 7C 7C 7C 7C 7C 7C");
        sb.Append("50 61 74 69 65 6E 74 5E 7C 7C 7C 7C 7C 7C");
        sb.Append("7C 7C 7C 7C 46 0D 52 7C 31 7C 5E 5E 5E 43");
        sb.Append("42 43 5E 5E 5E 57 42 43 7C 33 2E 33 34 34");
        sb.Append("7C 7C 7C 7C 7C 46 7C 7C 47 75 65 73 74 7C");
        sb.Append("32 30 31 36 30 38 32 33 31 37 31 33 32 30");
        sb.Append("7C 7C 20 20 35 35 36 35 32 42 47 0D 52 7C");
        sb.Append("32 7C 5E 5E 5E 43 42 43 5E 5E 5E 4E 45 55");
        sb.Append("7C 31 2E 33 33 34 7C 7C 7C 7C 7C 46 7C 7C");
        sb.Append("47 75 65 73 74 7C 32 30 31 36 30 38 32 33");
        sb.Append("31 37 31 33 32 30 7C 7C 20 20 35 35 36 35");
        sb.Append("32 42 47 0D 52 7C 33 7C 5E 5E 5E 43 42 43");
        sb.Append("5E 5E 5E 4C 59 4D 7C 31 2E 32 36 37 7C 7C");
        sb.Append("7C 7C 7C 46 7C 7C 47 75 65 73 74 7C 32 30");
        sb.Append("31 36 30 38 32 33 31 37 31 33 32 30 7C 7C");
        sb.Append("20 20 35 35 36 35 32 42 47 0D 52 7C 34 7C");
        sb.Append("5E 5E 5E 43 42 43 5E 5E 5E 4D 4F 4E 4F 7C");
        sb.Append("2E 33 38 34 32 7C 7C 7C 7C 7C 46 7C 7C 47");
        sb.Append("75 65 73 74 7C 32 30 31 36 30 38 32 33 31");
        sb.Append("37 31 33 32 30 7C 7C 20 20 35 35 36 35 32");
        sb.Append("42 47 0D 52 7C 35 7C 5E 5E 5E 43 42 43 5E");
        sb.Append("5E 5E 45 4F 53 7C 2E 33 31 35 34 7C 7C 7C");
        sb.Append("7C 7C 46 7C 7C 47 75 65 73 74 7C 32 30 31");
        sb.Append("36 30 38 32 33 31 37 31 33 32 30 7C 7C 20");
        sb.Append("20 35 35 36 35 32 42 47 0D 52 7C 36 7C 5E");
        sb.Append("5E 5E 43 42 43 5E 5E 5E 42 41 53 4F 7C 2E");
        sb.Append("30 34 33 37 7C 7C 7C 7C 7C 46 7C 7C 47 75");
        sb.Append("65 73 74 7C 32 30 31 36 30 38 32 33 31 37");
        sb.Append("31 33 32 30 7C 7C 20 20 35 35 36 35 32 42");
        sb.Append("47 0D 52 7C 37 7C 5E 5E 5E 43 42 43 5E 5E");
        sb.Append("5E 52 42 43 7C 34 2E 31 35 32 7C 7C 7C 7C");
        sb.Append("7C 46 7C 7C 47 75 65 73 74 7C 32 30 31 36");
        sb.Append("30 38 32 33 31 37 31 33 32 30 7C 7C 20 20");
        sb.Append("35 35 36 35 32 42 47 0D 52 7C 38 7C 5E 5E");
        sb.Append("5E 43 42 43 5E 5E 5E 48 47 42 7C 39 2E 38");
        sb.Append("35 30 7C 7C 7C 7C 7C 46 7C 7C 47 75 65 73");
        sb.Append("74 7C 32 30 31 36 30 38 32 33 31 37 31 33");
        sb.Append("32 30 7C 7C 20 20 35 35 36 35 32 42 47 0D");
        sb.Append("52 7C 39 7C 5E 5E 5E 43 42 43 5E 5E 5E 48");
        sb.Append("43 54 7C 33 35 2E 35 30 7C 7C 7C 7C 7C 46");
        sb.Append("7C 7C 47 75 65 73 74 7C 32 30 31 36 30 38");
        sb.Append("32 33 31 37 31 33 32 30 7C 7C 20 20 35 35");
        sb.Append("36 35 32 42 47 0D 52 7C 31 30 7C 5E 5E 5E");
        sb.Append("43 42 43 5E 5E 5E 4D 43 56 7C 38 35 2E 35");
        sb.Append("31 7C 7C 7C 7C 7C 46 7C 7C 47 75 65 73 74");
        sb.Append("7C 32 30 31 36 30 38 32 33 31 37 31 33 32");
        sb.Append("30 7C 7C 20 20 35 35 36 35 32 42 47 0D 52");
        sb.Append("7C 31 31 7C 5E 5E 5E 43 42 43 5E 5E 5E 4D");
        sb.Append("43 48 7C 32 33 2E 37 33 7C 7C 7C 7C 7C 46");
        sb.Append("7C 7C 47 75 65 73 74 7C 32 30 31 36 30 38");
        sb.Append("32 33 31 37 31 33 32 30 7C 7C 20 20 35 35");
        sb.Append("36 35 32 42 47 0D 52 7C 31 32 7C 5E 5E 5E");
        sb.Append("43 42 43 5E 5E 5E 4D 43 48 43 7C 32 37 2E");
        sb.Append("37 35 7C 7C 7C 7C 7C 46 7C 7C 47 75 65 73");
        sb.Append("74 7C 32 30 31 36 30 38 32 33 31 37 31 33");
        sb.Append("32 30 7C 7C 20 20 35 35 36 35 32 42 47 0D");
        sb.Append("52 7C 31 33 7C 5E 5E 5E 43 42 43 5E 5E 5E");
        sb.Append("52 44 57 7C 32 39 2E 39 37 7C 7C 7C 7C 7C");
        sb.Append("46 7C 7C 47 75 65 73 74 7C 32 30 31 36 30");
        sb.Append("38 32 33 31 37 31 33 32 30 7C 7C 20 20 35");
        sb.Append("35 36 35 32 42 47 0D 52 7C 31 34 7C 5E 5E");
        sb.Append("5E 43 42 43 5E 5E 5E 50 4C 54 7C 31 36 33");
        sb.Append("2E 39 7C 7C 7C 7C 7C 46 7C 7C 47 75 65 73");
        sb.Append("74 7C 32 30 31 36 30 38 32 33 31 37 31 33");
        sb.Append("32 30 7C 7C 20 20 35 35 36 35 32 42 47 0D");
        sb.Append("52 7C 31 35 7C 5E 5E 5E 43 42 43 5E 5E 5E");
        sb.Append("4D 50 56 7C 31 32 2E 34 31 7C 7C 7C 7C 7C");
        sb.Append("46 7C 7C 47 75 65 73 74 7C 32 30 31 36 30");
        sb.Append("38 32 33 31 37 31 33 32 30 7C 7C 20 20 35");
        sb.Append("35 36 35 32 42 47 0D 52 7C 31 36 7C 5E 5E");
        sb.Append("5E 43 42 43 5E 5E 5E 50 43 54 7C 2E 32 30");
        sb.Append("33 34 7C 7C 7C 7C 7C 46 7C 7C 47 75 65 73");
        sb.Append("74 7C 32 30 31 36 30 38 32 33 31 37 31 33");
        sb.Append("32 30 7C 7C 20 20 35 35 36 35 32 42 47 0D");
        sb.Append("52 7C 31 37 7C 5E 5E 5E 43 42 43 5E 5E 5E");
        sb.Append("50 44 57 7C 32 31 2E 38 34 7C 7C 7C 7C 7C");
        sb.Append("46 7C 7C 47 75 65 73 74 7C 32 30 31 36 30");
        sb.Append("38 32 33 31 37 31 33 32 30 7C 7C 20 20 35");
        sb.Append("35 36 35 32 42 47 0D 52 7C 31 38 7C 5E 5E");
        sb.Append("5E 43 42 43 5E 5E 5E 25 4E 7C 33 39 2E 38");
        sb.Append("38 7C 7C 7C 7C 7C 46 7C 7C 47 75 65 73 74");
        sb.Append("7C 32 30 31 36 30 38 32 33 31 37 31 33 32");
        sb.Append("30 7C 7C 20 20 35 35 36 35 32 42 47 0D 52");
        sb.Append("7C 31 39 7C 5E 5E 5E 43 42 43 5E 5E 5E 25");
        sb.Append("4C 7C 33 37 2E 38 39 7C 7C 7C 7C 7C 46 7C");
        sb.Append("7C 47 75 65 73 74 7C 32 30 31 36 30 38 32");
        sb.Append("33 31 37 31 33 32 30 7C 7C 20 20 35 35 36");
        sb.Append("35 32 42 47 0D 52 7C 32 30 7C 5E 5E 5E 43");
        sb.Append("42 43 5E 5E 5E 25 4D 7C 31 31 2E 34 39 7C");
        sb.Append("7C 7C 7C 7C 46 7C 7C 47 75 65 73 74 7C 32");
        sb.Append("30 31 36 30 38 32 33 31 37 31 33 32 30 7C");
        sb.Append("7C 20 20 35 35 36 35 32 42 47 0D 52 7C 32");
        sb.Append("31 7C 5E 5E 5E 43 42 43 5E 5E 5E 25 45 7C");
        sb.Append("39 2E 34 33 33 7C 7C 7C 7C 7C 46 7C 7C 47");
        sb.Append("75 65 73 74 7C 32 30 31 36 30 38 32 33 31");
        sb.Append("37 31 33 32 30 7C 7C 20 20 35 35 36 35 32");
        sb.Append("42 47 0D 52 7C 32 32 7C 5E 5E 5E 43 42 43");
        sb.Append("5E 5E 5E 25 42 7C 31 2E 33 30 38 7C 7C 7C");
        sb.Append("7C 7C 46 7C 7C 47 75 65 73 74 7C 32 30 31");
        sb.Append("36 30 38 32 33 31 37 31 33 32 30 7C 7C 20");
        sb.Append("20 35 35 36 35 32 42 47 0D 52 7C 32 33 7C");
        sb.Append("5E 5E 5E 43 42 43 5E 5E 5E 4E 57 42 43 7C");
        sb.Append("46 4C 41 47 7C 7C 7C 7C 7C 7C 7C 47 75 65");
        sb.Append("73 74 7C 32 30 31 36 30 38 32 33 31 37 31");
        sb.Append("33 32 30 7C 7C 20 20 35 35 36 35 32 42 47");
        sb.Append("0D 52 7C 32 34 7C 5E 5E 5E 43 42 43 5E 5E");
        sb.Append("5E 52 42 43 20 4D 4F 52 50 48 7C 46 4C 41");
        sb.Append("47 7C 7C 7C 7C 7C 7C 7C 47 75 65 73 74 7C");
        sb.Append("32 30 31 36 30 38 32 33 31 37 31 33 32 30");
        sb.Append("7C 7C 20 20 35 35 36 35 32 42 47 0D 4C 7C");
        sb.Append("31 7C 4E 0D 03 44 32 0D 0A 04");
        sb.Append("05");
        sb.Append("02 31 48 7C 5C 5E 26 7C 7C 7C 20 20 35 35");
        sb.Append("36 35 32 42 47 5E 43 44 52 75 62 79 5E 32");
        sb.Append("2E 32 20 4D 4C 5E 31 2E 30 7C 7C 7C 7C 7C");
        sb.Append("7C 7C 50 7C 4C 49 53 32 2D 41 0D 50 7C 31");
        sb.Append("7C 7C 7C 7C 7C 7C 7C 55 7C 7C 7C 7C 7C 7C");
        sb.Append("7C 5E 0D 4F 7C 31 7C 31 30 30 33 37 38 38");
        sb.Append("33 5E 52 35 20 54 31 7C 30 31 32 35 7C 5E");
        sb.Append("5E 5E 43 42 43 5E 31 5E 31 7C 7C 7C 7C 7C");
        sb.Append("7C 7C 7C 7C 7C 7C 50 61 74 69 65 6E 74 5E");
        sb.Append("7C 7C 7C 7C 7C 7C 7C 7C 7C 7C 46 0D 52 7C");
        sb.Append("31 7C 5E 5E 5E 43 42 43 5E 5E 5E 57 42 43");
        sb.Append("7C 35 2E 34 37 30 7C 7C 7C 7C 7C 46 7C 7C");
        sb.Append("43 53 43 7C 32 30 31 36 30 38 32 33 32 30");
        sb.Append("30 39 31 32 7C 7C 20 20 35 35 36 35 32 42");
        sb.Append("47 0D 52 7C 32 7C 5E 5E 5E 43 42 43 5E 5E");
        sb.Append("5E 4E 45 55 7C 33 2E 37 31 35 7C 7C 7C 7C");
        sb.Append("7C 46 7C 7C 43 53 43 7C 32 30 31 36 30 38");
        sb.Append("32 33 32 30 30 39 31 32 7C 7C 20 20 35 35");
        sb.Append("36 35 32 42 47 0D 52 7C 33 7C 5E 5E 5E 43");
        sb.Append("42 43 5E 5E 5E 4C 59 4D 7C 31 2E 33 30 32");
        sb.Append("7C 7C 7C 7C 7C 57 7C 7C 43 53 43 7C 32 30");
        sb.Append("31 36 30 38 32 33 32 30 30 39 31 32 7C 7C");
        sb.Append("20 20 35 35 36 35 32 42 47 0D 52 7C 34 7C");
        sb.Append("5E 5E 5E 43 42 43 5E 5E 5E 4D 4F 4E 4F 7C");
        sb.Append("2E 33 30 31 36 7C 7C 7C 7C 7C 57 7C 7C 43");
        sb.Append("53 43 7C 32 30 31 36 30 38 32 33 32 30 30");
        sb.Append("39 31 32 7C 7C 20 20 35 35 36 35 32 42 47");
        sb.Append("0D 52 7C 35 7C 5E 5E 5E 43 42 43 5E 5E 5E");
        sb.Append("45 4F 53 7C 2E 31 33 38 34 7C 7C 7C 7C 7C");
        sb.Append("46 7C 7C 43 53 43 7C 32 30 31 36 30 38 32");
        sb.Append("33 32 30 30 39 31 32 7C 7C 20 20 35 35 36");
        sb.Append("35 32 42 47 0D 52 7C 36 7C 5E 5E 5E 43 42");
        sb.Append("43 5E 5E 5E 42 41 53 4F 7C 2E 30 31 34 31");
        sb.Append("7C 7C 7C 7C 7C 46 7C 7C 43 53 43 7C 32 30");
        sb.Append("31 36 30 38 32 33 32 30 30 39 31 32 7C 7C");
        sb.Append("20 20 35 35 36 35 32 42 47 0D 52 7C 37 7C");
        sb.Append("5E 5E 5E 43 42 43 5E 5E 5E 52 42 43 7C 34");
        sb.Append("2E 31 32 30 7C 7C 7C 7C 7C 46 7C 7C 43 53");
        sb.Append("43 7C 32 30 31 36 30 38 32 33 32 30 30 39");
        sb.Append("31 32 7C 7C 20 20 35 35 36 35 32 42 47 0D");
        sb.Append("52 7C 38 7C 5E 5E 5E 43 42 43 5E 5E 5E 48");
        sb.Append("47 42 7C 31 30 2E 36 36 7C 7C 7C 7C 7C 46");
        sb.Append("7C 7C 43 53 43 7C 32 30 31 36 30 38 32 33");
        sb.Append("32 30 30 39 31 32 7C 7C 20 20 35 35 36 35");
        sb.Append("32 42 47 0D 52 7C 39 7C 5E 5E 5E 43 42 43");
        sb.Append("5E 5E 5E 48 43 54 7C 33 39 2E 36 37 7C 7C");
        sb.Append("7C 7C 7C 46 7C 7C 43 53 43 7C 32 30 31 36");
        sb.Append("30 38 32 33 32 30 30 39 31 32 7C 7C 20 20");
        sb.Append("35 35 36 35 32 42 47 0D 52 7C 31 30 7C 5E");
        sb.Append("5E 5E 43 42 43 5E 5E 5E 4D 43 56 7C 39 36");
        sb.Append("2E 32 38 7C 7C 7C 7C 7C 46 7C 7C 43 53 43");
        sb.Append("7C 32 30 31 36 30 38 32 33 32 30 30 39 31");
        sb.Append("32 7C 7C 20 20 35 35 36 35 32 42 47 0D 52");
        sb.Append("7C 31 31 7C 5E 5E 5E 43 42 43 5E 5E 5E 4D");
        sb.Append("43 48 7C 32 35 2E 38 36 7C 7C 7C 7C 7C 46");
        sb.Append("7C 7C 43 53 43 7C 32 30 31 36 30 38 32 33");
        sb.Append("32 30 30 39 31 32 7C 7C 20 20 35 35 36 35");
        sb.Append("32 42 47 0D 52 7C 31 32 7C 5E 5E 5E 43 42");
        sb.Append("43 5E 5E 5E 4D 43 48 43 7C 32 36 2E 38 36");
        sb.Append("7C 7C 7C 7C 7C 46 7C 7C 43 53 43 7C 32 30");
        sb.Append("31 36 30 38 32 33 32 30 30 39 31 32 7C 7C");
        sb.Append("20 20 35 35 36 35 32 42 47 0D 52 7C 31 33");
        sb.Append("7C 5E 5E 5E 43 42 43 5E 5E 5E 52 44 57 7C");
        sb.Append("31 34 2E 31 31 7C 7C 7C 7C 7C 46 7C 7C 43");
        sb.Append("53 43 7C 32 30 31 36 30 38 32 33 32 30 30");
        sb.Append("39 31 32 7C 7C 20 20 35 35 36 35 32 42 47");
        sb.Append("0D 52 7C 31 34 7C 5E 5E 5E 43 42 43 5E 5E");
        sb.Append("5E 50 4C 54 7C 32 33 39 2E 31 7C 7C 7C 7C");
        sb.Append("7C 46 7C 7C 43 53 43 7C 32 30 31 36 30 38");
        sb.Append("32 33 32 30 30 39 31 32 7C 7C 20 20 35 35");
        sb.Append("36 35 32 42 47 0D 52 7C 31 35 7C 5E 5E 5E");
        sb.Append("43 42 43 5E 5E 5E 4D 50 56 7C 39 2E 31 31");
        sb.Append("30 7C 7C 7C 7C 7C 46 7C 7C 43 53 43 7C 32");
        sb.Append("30 31 36 30 38 32 33 32 30 30 39 31 32 7C");
        sb.Append("7C 20 20 35 35 36 35 32 42 47 0D 52 7C 31");
        sb.Append("36 7C 5E 5E 5E 43 42 43 5E 5E 5E 50 43 54");
        sb.Append("7C 2E 32 31 37 38 7C 7C 7C 7C 7C 46 7C 7C");
        sb.Append("43 53 43 7C 32 30 31 36 30 38 32 33 32 30");
        sb.Append("30 39 31 32 7C 7C 20 20 35 35 36 35 32 42");
        sb.Append("47 0D 52 7C 31 37 7C 5E 5E 5E 43 42 43 5E");
        sb.Append("5E 5E 50 44 57 7C 32 30 2E 31 30 7C 7C 7C");
        sb.Append("7C 7C 46 7C 7C 43 53 43 7C 32 30 31 36 30");
        sb.Append("38 32 33 32 30 30 39 31 32 7C 7C 20 20 35");
        sb.Append("35 36 35 32 42 47 0D 52 7C 31 38 7C 5E 5E");
        sb.Append("5E 43 42 43 5E 5E 5E 25 4E 7C 36 37 2E 39");
        sb.Append("31 7C 7C 7C 7C 7C 46 7C 7C 43 53 43 7C 32");
        sb.Append("30 31 36 30 38 32 33 32 30 30 39 31 32 7C");
        sb.Append("7C 20 20 35 35 36 35 32 42 47 0D 52 7C 31");
        sb.Append("39 7C 5E 5E 5E 43 42 43 5E 5E 5E 25 4C 7C");
        sb.Append("32 33 2E 37 39 7C 7C 7C 7C 7C 57 7C 7C 43");
        sb.Append("53 43 7C 32 30 31 36 30 38 32 33 32 30 30");
        sb.Append("39 31 32 7C 7C 20 20 35 35 36 35 32 42 47");
        sb.Append("0D 52 7C 32 30 7C 5E 5E 5E 43 42 43 5E 5E");
        sb.Append("5E 25 4D 7C 35 2E 35 31 34 7C 7C 7C 7C 7C");
        sb.Append("57 7C 7C 43 53 43 7C 32 30 31 36 30 38 32");
        sb.Append("33 32 30 30 39 31 32 7C 7C 20 20 35 35 36");
        sb.Append("35 32 42 47 0D 52 7C 32 31 7C 5E 5E 5E 43");
        sb.Append("42 43 5E 5E 5E 25 45 7C 32 2E 35 33 30 7C");
        sb.Append("7C 7C 7C 7C 46 7C 7C 43 53 43 7C 32 30 31");
        sb.Append("36 30 38 32 33 32 30 30 39 31 32 7C 7C 20");
        sb.Append("20 35 35 36 35 32 42 47 0D 52 7C 32 32 7C");
        sb.Append("5E 5E 5E 43 42 43 5E 5E 5E 25 42 7C 2E 32");
        sb.Append("35 36 39 7C 7C 7C 7C 7C 46 7C 7C 43 53 43");
        sb.Append("7C 32 30 31 36 30 38 32 33 32 30 30 39 31");
        sb.Append("32 7C 7C 20 20 35 35 36 35 32 42 47 0D 52");
        sb.Append("7C 32 33 7C 5E 5E 5E 43 42 43 5E 5E 5E 44");
        sb.Append("46 4C 54 28 4C 29 7C 46 4C 41 47 7C 7C 7C");
        sb.Append("7C 7C 7C 7C 43 53 43 7C 32 30 31 36 30 38");
        sb.Append("32 33 32 30 30 39 31 32 7C 7C 20 20 35 35");
        sb.Append("36 35 32 42 47 0D 52 7C 32 34 7C 5E 5E 5E");
        sb.Append("43 42 43 5E 5E 5E 44 46 4C 54 28 4D 29 7C");
        sb.Append("46 4C 41 47 7C 7C 7C 7C 7C 7C 7C 43 53 43");
        sb.Append("7C 32 30 31 36 30 38 32 33 32 30 30 39 31");
        sb.Append("32 7C 7C 20 20 35 35 36 35 32 42 47 0D 52");
        sb.Append("7C 32 35 7C 5E 5E 5E 43 42 43 5E 5E 5E 52");
        sb.Append("42 43 20 4D 4F 52 50 48 7C 46 4C 41 47 7C");
        sb.Append("7C 7C 7C 7C 7C 7C 43 53 43 7C 32 30 31 36");
        sb.Append("30 38 32 33 32 30 30 39 31 32 7C 7C 20 20");
        sb.Append("35 35 36 35 32 42 47 0D 4C 7C 31 7C 4E 0D");
        sb.Append("03 30 41 0D 0A 04");

        try
        {
            // From here on Data is ASCII text, and the fields are split on the characters '|' and
            // '^'.
            Data = Util.HexString2Ascii(Data);
            string[] ary = Data.Split('\r');
            string strLabNo = "";
            // This local shadows the class field, so each call gathers its records in a new
            // Mac_Observation, and only those records reach the Insert call at the end.
            Mac_Observation objObs = new Mac_Observation();
           

            // Index 0 and index 1 are never examined. A frame with fewer than three segments skips
            // the loop, adds no rows, and so inserts nothing.
            for (int a = 2; a < ary.Length; a++)
            {
                string strParam = "";
                string strValue = "";
                try
                {
                    // Tested before "R|", so a segment that holds both strings is handled as an
                    // order segment only.
                    if (ary[a].Contains("O|"))
                    {
                        // The lab number is always taken from ary[2], field 2, at most its first 8
                        // characters.
                        string sField = ary[2].Split('|')[2];
                        // Math.Min keeps Substring in range when the field is shorter than 8
                        // characters: "12345" gives Substring(0, 5) and not an exception. Trim
                        // runs after the cut, so trailing spaces inside the first 8 characters are
                        // removed.
                        strLabNo = sField.Substring(0, Math.Min(8, sField.Length)).Trim();
                       
                       
                    }
                    else if (ary[a].Contains("R|"))
                    {
                        // The name is subfield 6 of '|' field 2 after splitting on '^', and the
                        // reading is '|' field 3. For "R|1|a^b^c^d^e^f^XYZ|12.5" this gives
                        // strParam "XYZ" and strValue "12.5". Too few fields throws
                        // IndexOutOfRange, which the inner catch logs.
                        strParam = ary[a].Split('|')[2].Split('^')[6].Trim();
                        strValue = ary[a].Split('|')[3];
                       
                        // The same object is reused for every result; its properties are
                        // overwritten and AddRecord is called once per accepted reading, with the
                        // values set just before it.
                        objObs.LabNo = strLabNo;
                        // The stored parameter name has the machine prefix, for example Machine
                        // "M1" and strParam "XYZ" give "M1_XYZ".
                        objObs.Param = Machine + "_" + strParam;
                        objObs.Machine = Machine;
                        objObs.Reading = strValue;

                        // Result segments seen before any "O|" segment are skipped, because
                        // strLabNo is still empty then.
                        if (strLabNo != "")
                        {
                            // A reading of exactly "----" is not recorded; any other text,
                            // including an empty field, is.
                            if(objObs.Reading!="----")
                            objObs.AddRecord();
                        }
                    }

                }
                catch (Exception ex)
                {
                    // A fault in one segment is logged, and the loop goes on with the next
                    // segment, so one bad result does not drop the rest of the frame.
                    DataLog objLog = new DataLog();
                    objLog.GeneralLog(ex.Message);
                }
            }

            // The database write happens only when at least one record was queued, so a frame with
            // no usable results writes nothing.
            if (objObs.dtRecord.Rows.Count > 0)
                objObs.Insert();
        }
        catch (Exception ex)
        {
            // Catches faults outside the per-segment loop, such as a failed hex-to-ASCII
            // conversion; in that case nothing is written.
            DataLog objLog = new DataLog();
            objLog.GeneralLog(ex.Message);
        }
    }

    #region    sendACK


    /// <summary>
    /// Writes the single byte 0x06 to the shared port. It is called from the receive handler, so it
    /// runs on the serial event thread.
    /// </summary>
    private void SendACK()
    {
        byte[] sendBytes = Util.HexStringToByteArray("06");
        port.Write(sendBytes, 0, sendBytes.Length);
    }
    #endregion
}
