/*
 * Receives analyzer results over a serial port, buffers them as hex text until a transmission that
 * starts with 05 and ends with 04 is held, then parses it into per-parameter readings and saves
 * them through Mac_Observation. load must run first: it reads the machine name and subscribes
 * port_DataReceived to the shared port from GlobalData. Each incoming chunk is shown on the
 * display, answered with a 06 byte and appended to the msg buffer, which Insert clears on every
 * call. Insert turns the hex into text, splits it into records and lines, and takes the lab number
 * from the line beginning "3O|". It adds one reading for each line whose text after the first
 * character starts with "R|", then passes the collected rows to Mac_Observation.Insert in one
 * batch, logging any failure to DataLog.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Text.RegularExpressions;

/// <summary>
/// All state lives in instance fields, so each instance subscribed through load keeps its own
/// receive buffer and machine name while sharing GlobalData's port object.
/// </summary>
public class XP100_ASTM
{
    /// <summary>
    /// load replaces this object with GlobalData.comPort, so port_DataReceived and SendACK read
    /// from and write to that shared port rather than the one created here.
    /// </summary>
    System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();
    DataTable dtRef = null;
    /// <summary>
    /// Hex text accumulated across DataReceived chunks; it is emptied when it does not start with
    /// 05 after a chunk is appended, and again at the start of every Insert call.
    /// </summary>
    string msg = "";
    /// <summary>
    /// Used as the prefix of every stored parameter name and as Mac_Observation.Machine; it stays
    /// empty until load runs.
    /// </summary>
    string Machine = "";

    /// <summary>
    /// Reads the machine name that prefixes every parameter code, then hooks the shared port so
    /// the data comes from the analyzer.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");

        // GlobalData.comPort is read only after OpenPort returns, and the line settings and
        // handler below are applied to that object.
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DtrEnable = true;
        port.RtsEnable = true; 
        // Each call to load adds another subscription, so calling it twice would run this handler
        // twice per chunk, sending two acknowledgements and appending the same data to msg twice.
        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
    }

    /// <summary>
    /// SerialPort raises DataReceived on a secondary thread, so this handler and everything it
    /// calls, including Insert and the database write, run off the UI thread.
    /// </summary>
    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        // Reading from a closed SerialPort throws InvalidOperationException, so an event that
        // arrives after the port closes is ignored here.
        if (!port.IsOpen)
            return;

        // Takes only the bytes available at this moment; a transmission can arrive split over
        // several events, which is why msg accumulates across calls.
        int i = port.BytesToRead;
        byte[] data = new byte[i];
        port.Read(data, 0, i);
        
        // The buffering and the 05 and 04 checks below work on this hex text; the ASCII form
        // produced on the next lines goes only to the display.
        string d = Util.ByteArrayToHexString(data).Trim();
        GlobalData.DisplayData(d);    
        GlobalData.DisplayDataReading(Util.HexString2Ascii(d));    

        // Every chunk is acknowledged as soon as it is read, before the buffer is checked, so even
        // chunks that are then discarded get a 06 reply.
        SendACK();

        // Chunks are joined with a single space, and the trims keep the buffer from starting with
        // a space, which would make the StartsWith check fail. For example, a buffer of "05" plus
        // a chunk of "02 31" gives "05 02 31".
        msg = msg.Trim() + " " + d.Trim();
        msg=msg.Trim();

        // Anything collected without a leading 05 is dropped, so bytes that arrive in the middle
        // of a transmission are thrown away until a chunk begins with 05.
        if (!msg.StartsWith("05"))
            msg = "";

        // The buffer is parsed only while it both starts with 05 and ends with 04. If a chunk
        // carries bytes after the 04, this check fails and the buffer keeps growing until some
        // later chunk ends in 04.
        if (msg.StartsWith("05") && msg.EndsWith("04"))
        {
            Insert(msg);
        }
    }

    /// <summary>
    /// Parses one buffered hex transmission, or several placed back to back, and stores their
    /// readings. It is public, so it can also be called directly; with null or empty input it
    /// parses the built-in sample instead.
    /// </summary>
    public void Insert(string Data)
    {
        // Null or empty input selects the fixed sample below instead of returning, so an empty
        // call still runs the full parse and database path.
        if (string.IsNullOrEmpty(Data))
        {
        #region TestStringBuilder
        // Three complete transmissions, each opening with 05 and closing with 04, appended one
        // after another. The Append calls add no separator between their pieces.
        StringBuilder sB = new StringBuilder();
		sB.Append("05");
		sB.Append("02 31 48 7C 5C 5E 26 7C");
		sB.Append("7C 7C 58 50 2D 31 30 30");
		sB.Append("5E 30 30 2D 30 37 5E 5E");
		sB.Append("5E 5E 41 31 30 33 31 5E");
		sB.Append("42 53 36 34 39 35 34 32");
		sB.Append("7C 7C 7C 7C 7C 7C 7C 7C");
		sB.Append("45 31 33 39 34 2D 39 37");
		sB.Append("0D 03 35 33 0D 0A 02 32");
		sB.Append("50 7C 31 0D 03 33 46 0D");
		sB.Append("0A 02 33 4F 7C 31 7C 7C");
		sB.Append("5E 5E 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 30 33");
		sB.Append("30 5E 4D 7C 5E 5E 5E 5E");
		sB.Append("57 42 43 5C 5E 5E 5E 5E");
		sB.Append("52 42 43 5C 5E 5E 5E 5E");
		sB.Append("48 47 42 5C 5E 5E 5E 5E");
		sB.Append("48 43 54 5C 5E 5E 5E 5E");
		sB.Append("4D 43 56 5C 5E 5E 5E 5E");
		sB.Append("4D 43 48 5C 5E 5E 5E 5E");
		sB.Append("4D 43 48 43 5C 5E 5E 5E");
		sB.Append("5E 50 4C 54 5C 5E 5E 5E");
		sB.Append("5E 4C 59 4D 25 5C 5E 5E");
		sB.Append("5E 5E 4D 58 44 25 5C 5E");
		sB.Append("5E 5E 5E 4E 45 55 54 25");
		sB.Append("5C 5E 5E 5E 5E 4C 59 4D");
		sB.Append("23 5C 5E 5E 5E 5E 4D 58");
		sB.Append("44 23 5C 5E 5E 5E 5E 4E");
		sB.Append("45 55 54 23 5C 5E 5E 5E");
		sB.Append("5E 52 44 57 2D 53 44 5C");
		sB.Append("5E 5E 5E 5E 52 44 57 2D");
		sB.Append("43 56 5C 5E 5E 5E 5E 50");
		sB.Append("44 57 5C 5E 5E 5E 5E 4D");
		sB.Append("50 56 5C 5E 5E 5E 5E 50");
		sB.Append("2D 4C 43 52 5C 5E 5E 5E");
		sB.Append("5E 50 43 54 7C 7C 7C 7C");
		sB.Append("7C 7C 7C 4E 7C 7C 7C 7C");
		sB.Append("7C 7C 7C 7C 7C 7C 7C 7C");
		sB.Append("7C 7C 46 0D 03 44 41 0D");
		sB.Append("0A 02 34 52 7C 31 7C 5E");
		sB.Append("5E 5E 5E 57 42 43 5E 31");
		sB.Append("7C 20 20 33 2E 37 7C 31");
		sB.Append("30 2A 33 2F 75 4C 7C 7C");
		sB.Append("4E 7C 7C 7C 7C 20 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 7C 7C 32 30");
		sB.Append("31 36 30 35 32 30 31 34");
		sB.Append("31 34 33 30 0D 03 45 42");
		sB.Append("0D 0A 02 35 52 7C 32 7C");
		sB.Append("5E 5E 5E 5E 52 42 43 5E");
		sB.Append("31 7C 20 33 2E 35 39 7C");
		sB.Append("31 30 2A 36 2F 75 4C 7C");
		sB.Append("7C 4E 7C 7C 7C 7C 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 7C 7C 32");
		sB.Append("30 31 36 30 35 32 30 31");
		sB.Append("34 31 34 33 30 0D 03 30");
		sB.Append("32 0D 0A 02 36 52 7C 33");
		sB.Append("7C 5E 5E 5E 5E 48 47 42");
		sB.Append("5E 31 7C 20 31 32 2E 32");
		sB.Append("7C 67 2F 64 4C 7C 7C 4E");
		sB.Append("7C 7C 7C 7C 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 7C 7C 32 30 31");
		sB.Append("36 30 35 32 30 31 34 31");
		sB.Append("34 33 30 0D 03 38 37 0D");
		sB.Append("0A 02 37 52 7C 34 7C 5E");
		sB.Append("5E 5E 5E 48 43 54 5E 31");
		sB.Append("7C 20 33 33 2E 39 7C 25");
		sB.Append("7C 7C 4E 7C 7C 7C 7C 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 7C 7C");
		sB.Append("32 30 31 36 30 35 32 30");
		sB.Append("31 34 31 34 33 30 0D 03");
		sB.Append("38 30 0D 0A 02 30 52 7C");
		sB.Append("35 7C 5E 5E 5E 5E 4D 43");
		sB.Append("56 5E 31 7C 20 39 34 2E");
		sB.Append("34 7C 66 4C 7C 7C 4E 7C");
		sB.Append("7C 7C 7C 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 7C 7C 32 30 31 36");
		sB.Append("30 35 32 30 31 34 31 34");
		sB.Append("33 30 0D 03 31 30 0D 0A");
		sB.Append("02 31 52 7C 36 7C 5E 5E");
		sB.Append("5E 5E 4D 43 48 5E 31 7C");
		sB.Append("20 33 34 2E 30 7C 70 67");
		sB.Append("7C 7C 4E 7C 7C 7C 7C 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 7C 7C");
		sB.Append("32 30 31 36 30 35 32 30");
		sB.Append("31 34 31 34 33 30 0D 03");
		sB.Append("31 46 0D 0A 02 32 52 7C");
		sB.Append("37 7C 5E 5E 5E 5E 4D 43");
		sB.Append("48 43 5E 31 7C 20 33 36");
		sB.Append("2E 30 7C 67 2F 64 4C 7C");
		sB.Append("7C 4E 7C 7C 7C 7C 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 7C 7C 32");
		sB.Append("30 31 36 30 35 32 30 31");
		sB.Append("34 31 34 33 30 0D 03 44");
		sB.Append("35 0D 0A 02 33 52 7C 38");
		sB.Append("7C 5E 5E 5E 5E 50 4C 54");
		sB.Append("5E 31 7C 20 20 20 38 34");
		sB.Append("7C 31 30 2A 33 2F 75 4C");
		sB.Append("7C 7C 57 7C 7C 7C 7C 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 7C 7C");
		sB.Append("32 30 31 36 30 35 32 30");
		sB.Append("31 34 31 34 33 30 0D 03");
		sB.Append("30 32 0D 0A 02 34 52 7C");
		sB.Append("39 7C 5E 5E 5E 5E 4C 59");
		sB.Append("4D 25 5E 31 7C 20 33 37");
		sB.Append("2E 34 7C 25 7C 7C 4E 7C");
		sB.Append("7C 7C 7C 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 7C 7C 32 30 31 36");
		sB.Append("30 35 32 30 31 34 31 34");
		sB.Append("33 30 0D 03 42 39 0D 0A");
		sB.Append("02 35 52 7C 31 30 7C 5E 5E 5E 5E 4D 58 44 25 5E");
		sB.Append("31 7C 20 32 35 2E 30 7C");
		sB.Append("25 7C 7C 48 7C 7C 7C 7C");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 7C");
		sB.Append("7C 32 30 31 36 30 35 32");
		sB.Append("30 31 34 31 34 33 30 0D");
		sB.Append("03 43 43 0D 0A 02 36 52");
		sB.Append("7C 31 31 7C 5E 5E 5E 5E");
		sB.Append("4E 45 55 54 25 5E 31 7C");
		sB.Append("20 33 37 2E 36 7C 25 7C");
		sB.Append("7C 4C 7C 7C 7C 7C 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 7C 7C 32");
		sB.Append("30 31 36 30 35 32 30 31");
		sB.Append("34 31 34 33 30 0D 03 32");
		sB.Append("45 0D 0A 02 37 52 7C 31");
		sB.Append("32 7C 5E 5E 5E 5E 4C 59");
		sB.Append("4D 23 5E 31 7C 20 20 31");
		sB.Append("2E 34 7C 31 30 2A 33 2F");
		sB.Append("75 4C 7C 7C 4E 7C 7C 7C");
		sB.Append("7C 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("7C 7C 32 30 31 36 30 35");
		sB.Append("32 30 31 34 31 34 33 30");
		sB.Append("0D 03 35 34 0D 0A 02 30");
		sB.Append("52 7C 31 33 7C 5E 5E 5E");
		sB.Append("5E 4D 58 44 23 5E 31 7C");
		sB.Append("20 20 30 2E 39 7C 31 30");
		sB.Append("2A 33 2F 75 4C 7C 7C 4E");
		sB.Append("7C 7C 7C 7C 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 7C 7C 32 30 31");
		sB.Append("36 30 35 32 30 31 34 31");
		sB.Append("34 33 30 0D 03 34 39 0D");
		sB.Append("0A 02 31 52 7C 31 34 7C");
		sB.Append("5E 5E 5E 5E 4E 45 55 54");
		sB.Append("23 5E 31 7C 20 20 31 2E");
		sB.Append("34 7C 31 30 2A 33 2F 75");
		sB.Append("4C 7C 7C 4E 7C 7C 7C 7C");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 7C");
		sB.Append("7C 32 30 31 36 30 35 32");
		sB.Append("30 31 34 31 34 33 30 0D");
		sB.Append("03 39 41 0D 0A 02 32 52");
		sB.Append("7C 31 35 7C 5E 5E 5E 5E");
		sB.Append("52 44 57 2D 53 44 5E 31");
		sB.Append("7C 20 36 35 2E 31 7C 66");
		sB.Append("4C 7C 7C 48 7C 7C 7C 7C");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 7C");
		sB.Append("7C 32 30 31 36 30 35 32");
		sB.Append("30 31 34 31 34 33 30 0D");
		sB.Append("03 30 33 0D 0A 02 33 52");
		sB.Append("7C 31 36 7C 5E 5E 5E 5E");
		sB.Append("52 44 57 2D 43 56 5E 31");
		sB.Append("7C 20 31 39 2E 34 7C 25");
		sB.Append("7C 7C 48 7C 7C 7C 7C 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 7C 7C");
		sB.Append("32 30 31 36 30 35 32 30");
		sB.Append("31 34 31 34 33 30 0D 03");
		sB.Append("37 43 0D 0A 02 34 52 7C");
		sB.Append("31 37 7C 5E 5E 5E 5E 50");
		sB.Append("44 57 5E 31 7C 20 31 32");
		sB.Append("2E 31 7C 66 4C 7C 7C 4E");
		sB.Append("7C 7C 7C 7C 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 7C 7C 32 30 31");
		sB.Append("36 30 35 32 30 31 34 31");
		sB.Append("34 33 30 0D 03 33 46 0D");
		sB.Append("0A 02 35 52 7C 31 38 7C");
		sB.Append("5E 5E 5E 5E 4D 50 56 5E");
		sB.Append("31 7C 20 20 39 2E 30 7C");
		sB.Append("66 4C 7C 7C 4E 7C 7C 7C");
		sB.Append("7C 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("7C 7C 32 30 31 36 30 35");
		sB.Append("32 30 31 34 31 34 33 30");
		sB.Append("0D 03 33 45 0D 0A 02 36");
		sB.Append("52 7C 31 39 7C 5E 5E 5E");
		sB.Append("5E 50 2D 4C 43 52 5E 31");
		sB.Append("7C 20 31 39 2E 39 7C 25");
		sB.Append("7C 7C 4E 7C 7C 7C 7C 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 7C 7C");
		sB.Append("32 30 31 36 30 35 32 30");
		sB.Append("31 34 31 34 33 30 0D 03");
		sB.Append("33 38 0D 0A 02 37 52 7C");
		sB.Append("32 30 7C 5E 5E 5E 5E 50");
		sB.Append("43 54 5E 31 7C 20 30 2E");
		sB.Append("30 38 7C 25 7C 7C 57 7C");
		sB.Append("7C 7C 7C 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 7C 7C 32 30 31 36");
		sB.Append("30 35 32 30 31 34 31 34");
		sB.Append("33 30 0D 03 42 38 0D 0A");
		sB.Append("02 30 4C 7C 31 7C 4E 0D");
		sB.Append("03 30 33 0D 0A 04");
		sB.Append("05");
		sB.Append("02 31 48 7C 5C 5E 26 7C");
		sB.Append("7C 7C 58 50 2D 31 30 30");
		sB.Append("5E 30 30 2D 30 37 5E 5E");
		sB.Append("5E 5E 41 31 30 33 31 5E");
		sB.Append("42 53 36 34 39 35 34 32");
		sB.Append("7C 7C 7C 7C 7C 7C 7C 7C");
		sB.Append("45 31 33 39 34 2D 39 37");
		sB.Append("0D 03 35 33 0D 0A 02 32");
		sB.Append("50 7C 31 0D 03 33 46 0D");
		sB.Append("0A 02 33 4F 7C 31 7C 7C");
		sB.Append("5E 5E 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 30 33");
		sB.Append("30 5E 4D 7C 5E 5E 5E 5E");
		sB.Append("57 42 43 5C 5E 5E 5E 5E");
		sB.Append("52 42 43 5C 5E 5E 5E 5E");
		sB.Append("48 47 42 5C 5E 5E 5E 5E");
		sB.Append("48 43 54 5C 5E 5E 5E 5E");
		sB.Append("4D 43 56 5C 5E 5E 5E 5E");
		sB.Append("4D 43 48 5C 5E 5E 5E 5E");
		sB.Append("4D 43 48 43 5C 5E 5E 5E");
		sB.Append("5E 50 4C 54 5C 5E 5E 5E");
		sB.Append("5E 4C 59 4D 25 5C 5E 5E");
		sB.Append("5E 5E 4D 58 44 25 5C 5E");
		sB.Append("5E 5E 5E 4E 45 55 54 25");
		sB.Append("5C 5E 5E 5E 5E 4C 59 4D");
		sB.Append("23 5C 5E 5E 5E 5E 4D 58");
		sB.Append("44 23 5C 5E 5E 5E 5E 4E");
		sB.Append("45 55 54 23 5C 5E 5E 5E");
		sB.Append("5E 52 44 57 2D 53 44 5C");
		sB.Append("5E 5E 5E 5E 52 44 57 2D");
		sB.Append("43 56 5C 5E 5E 5E 5E 50");
		sB.Append("44 57 5C 5E 5E 5E 5E 4D");
		sB.Append("50 56 5C 5E 5E 5E 5E 50");
		sB.Append("2D 4C 43 52 5C 5E 5E 5E");
		sB.Append("5E 50 43 54 7C 7C 7C 7C");
		sB.Append("7C 7C 7C 4E 7C 7C 7C 7C");
		sB.Append("7C 7C 7C 7C 7C 7C 7C 7C");
		sB.Append("7C 7C 46 0D 03 44 41 0D");
		sB.Append("0A 02 34 52 7C 31 7C 5E");
		sB.Append("5E 5E 5E 57 42 43 5E 31");
		sB.Append("7C 20 20 33 2E 37 7C 31");
		sB.Append("30 2A 33 2F 75 4C 7C 7C");
		sB.Append("4E 7C 7C 7C 7C 20 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 7C 7C 32 30");
		sB.Append("31 36 30 35 32 30 31 34");
		sB.Append("31 34 33 30 0D 03 45 42");
		sB.Append("0D 0A 02 35 52 7C 32 7C");
		sB.Append("5E 5E 5E 5E 52 42 43 5E");
		sB.Append("31 7C 20 33 2E 35 39 7C");
		sB.Append("31 30 2A 36 2F 75 4C 7C");
		sB.Append("7C 4E 7C 7C 7C 7C 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 7C 7C 32");
		sB.Append("30 31 36 30 35 32 30 31");
		sB.Append("34 31 34 33 30 0D 03 30");
		sB.Append("32 0D 0A 02 36 52 7C 33");
		sB.Append("7C 5E 5E 5E 5E 48 47 42");
		sB.Append("5E 31 7C 20 31 32 2E 32");
		sB.Append("7C 67 2F 64 4C 7C 7C 4E");
		sB.Append("7C 7C 7C 7C 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 7C 7C 32 30 31");
		sB.Append("36 30 35 32 30 31 34 31");
		sB.Append("34 33 30 0D 03 38 37 0D");
		sB.Append("0A 02 37 52 7C 34 7C 5E");
		sB.Append("5E 5E 5E 48 43 54 5E 31");
		sB.Append("7C 20 33 33 2E 39 7C 25");
		sB.Append("7C 7C 4E 7C 7C 7C 7C 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 7C 7C");
		sB.Append("32 30 31 36 30 35 32 30");
		sB.Append("31 34 31 34 33 30 0D 03");
		sB.Append("38 30 0D 0A 02 30 52 7C");
		sB.Append("35 7C 5E 5E 5E 5E 4D 43");
		sB.Append("56 5E 31 7C 20 39 34 2E");
		sB.Append("34 7C 66 4C 7C 7C 4E 7C");
		sB.Append("7C 7C 7C 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 7C 7C 32 30 31 36");
		sB.Append("30 35 32 30 31 34 31 34");
		sB.Append("33 30 0D 03 31 30 0D 0A");
		sB.Append("02 31 52 7C 36 7C 5E 5E");
		sB.Append("5E 5E 4D 43 48 5E 31 7C");
		sB.Append("20 33 34 2E 30 7C 70 67");
		sB.Append("7C 7C 4E 7C 7C 7C 7C 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 7C 7C");
		sB.Append("32 30 31 36 30 35 32 30");
		sB.Append("31 34 31 34 33 30 0D 03");
		sB.Append("31 46 0D 0A 02 32 52 7C");
		sB.Append("37 7C 5E 5E 5E 5E 4D 43");
		sB.Append("48 43 5E 31 7C 20 33 36");
		sB.Append("2E 30 7C 67 2F 64 4C 7C");
		sB.Append("7C 4E 7C 7C 7C 7C 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 7C 7C 32");
		sB.Append("30 31 36 30 35 32 30 31");
		sB.Append("34 31 34 33 30 0D 03 44");
		sB.Append("35 0D 0A 02 33 52 7C 38");
		sB.Append("7C 5E 5E 5E 5E 50 4C 54");
		sB.Append("5E 31 7C 20 20 20 38 34");
		sB.Append("7C 31 30 2A 33 2F 75 4C");
		sB.Append("7C 7C 57 7C 7C 7C 7C 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 7C 7C");
		sB.Append("32 30 31 36 30 35 32 30");
		sB.Append("31 34 31 34 33 30 0D 03");
		sB.Append("30 32 0D 0A 02 34 52 7C");
		sB.Append("39 7C 5E 5E 5E 5E 4C 59");
		sB.Append("4D 25 5E 31 7C 20 33 37");
		sB.Append("2E 34 7C 25 7C 7C 4E 7C");
		sB.Append("7C 7C 7C 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 7C 7C 32 30 31 36");
		sB.Append("30 35 32 30 31 34 31 34");
		sB.Append("33 30 0D 03 42 39 0D 0A");
		sB.Append("02 35 52 7C 31 30 7C 5E");
		sB.Append("5E 5E 5E 4D 58 44 25 5E");
		sB.Append("31 7C 20 32 35 2E 30 7C");
		sB.Append("25 7C 7C 48 7C 7C 7C 7C");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 7C");
		sB.Append("7C 32 30 31 36 30 35 32");
		sB.Append("30 31 34 31 34 33 30 0D");
		sB.Append("03 43 43 0D 0A 02 36 52");
		sB.Append("7C 31 31 7C 5E 5E 5E 5E");
		sB.Append("4E 45 55 54 25 5E 31 7C");
		sB.Append("20 33 37 2E 36 7C 25 7C");
		sB.Append("7C 4C 7C 7C 7C 7C 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 7C 7C 32");
		sB.Append("30 31 36 30 35 32 30 31");
		sB.Append("34 31 34 33 30 0D 03 32");
		sB.Append("45 0D 0A 02 37 52 7C 31");
		sB.Append("32 7C 5E 5E 5E 5E 4C 59");
		sB.Append("4D 23 5E 31 7C 20 20 31");
		sB.Append("2E 34 7C 31 30 2A 33 2F");
		sB.Append("75 4C 7C 7C 4E 7C 7C 7C");
		sB.Append("7C 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("7C 7C 32 30 31 36 30 35");
		sB.Append("32 30 31 34 31 34 33 30");
		sB.Append("0D 03 35 34 0D 0A 02 30");
		sB.Append("52 7C 31 33 7C 5E 5E 5E");
		sB.Append("5E 4D 58 44 23 5E 31 7C");
		sB.Append("20 20 30 2E 39 7C 31 30");
		sB.Append("2A 33 2F 75 4C 7C 7C 4E");
		sB.Append("7C 7C 7C 7C 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 7C 7C 32 30 31");
		sB.Append("36 30 35 32 30 31 34 31");
		sB.Append("34 33 30 0D 03 34 39 0D");
		sB.Append("0A 02 31 52 7C 31 34 7C");
		sB.Append("5E 5E 5E 5E 4E 45 55 54");
		sB.Append("23 5E 31 7C 20 20 31 2E");
		sB.Append("34 7C 31 30 2A 33 2F 75");
		sB.Append("4C 7C 7C 4E 7C 7C 7C 7C");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 7C");
		sB.Append("7C 32 30 31 36 30 35 32");
		sB.Append("30 31 34 31 34 33 30 0D");
		sB.Append("03 39 41 0D 0A 02 32 52");
		sB.Append("7C 31 35 7C 5E 5E 5E 5E");
		sB.Append("52 44 57 2D 53 44 5E 31");
		sB.Append("7C 20 36 35 2E 31 7C 66");
		sB.Append("4C 7C 7C 48 7C 7C 7C 7C");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 7C");
		sB.Append("7C 32 30 31 36 30 35 32");
		sB.Append("30 31 34 31 34 33 30 0D");
		sB.Append("03 30 33 0D 0A 02 33 52");
		sB.Append("7C 31 36 7C 5E 5E 5E 5E");
		sB.Append("52 44 57 2D 43 56 5E 31");
		sB.Append("7C 20 31 39 2E 34 7C 25");
		sB.Append("7C 7C 48 7C 7C 7C 7C 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 7C 7C");
		sB.Append("32 30 31 36 30 35 32 30");
		sB.Append("31 34 31 34 33 30 0D 03");
		sB.Append("37 43 0D 0A 02 34 52 7C");
		sB.Append("31 37 7C 5E 5E 5E 5E 50");
		sB.Append("44 57 5E 31 7C 20 31 32");
		sB.Append("2E 31 7C 66 4C 7C 7C 4E");
		sB.Append("7C 7C 7C 7C 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 7C 7C 32 30 31");
		sB.Append("36 30 35 32 30 31 34 31");
		sB.Append("34 33 30 0D 03 33 46 0D");
		sB.Append("0A 02 35 52 7C 31 38 7C");
		sB.Append("5E 5E 5E 5E 4D 50 56 5E");
		sB.Append("31 7C 20 20 39 2E 30 7C");
		sB.Append("66 4C 7C 7C 4E 7C 7C 7C");
		sB.Append("7C 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("7C 7C 32 30 31 36 30 35");
		sB.Append("32 30 31 34 31 34 33 30");
		sB.Append("0D 03 33 45 0D 0A 02 36");
		sB.Append("52 7C 31 39 7C 5E 5E 5E");
		sB.Append("5E 50 2D 4C 43 52 5E 31");
		sB.Append("7C 20 31 39 2E 39 7C 25");
		sB.Append("7C 7C 4E 7C 7C 7C 7C 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 7C 7C");
		sB.Append("32 30 31 36 30 35 32 30");
		sB.Append("31 34 31 34 33 30 0D 03");
		sB.Append("33 38 0D 0A 02 37 52 7C");
		sB.Append("32 30 7C 5E 5E 5E 5E 50");
		sB.Append("43 54 5E 31 7C 20 30 2E");
		sB.Append("30 38 7C 25 7C 7C 57 7C");
		sB.Append("7C 7C 7C 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 7C 7C 32 30 31 36");
		sB.Append("30 35 32 30 31 34 31 34");
		sB.Append("33 30 0D 03 42 38 0D 0A");
		sB.Append("02 30 4C 7C 31 7C 4E 0D");
		sB.Append("03 30 33 0D 0A 04");
		sB.Append("05");
		sB.Append("02 31 48 7C 5C 5E 26 7C");
		sB.Append("7C 7C 58 50 2D 31 30 30");
		sB.Append("5E 30 30 2D 30 37 5E 5E");
		sB.Append("5E 5E 41 31 30 33 31 5E");
		sB.Append("42 53 36 34 39 35 34 32");
		sB.Append("7C 7C 7C 7C 7C 7C 7C 7C");
		sB.Append("45 31 33 39 34 2D 39 37");
		sB.Append("0D 03 35 33 0D 0A 02 32");
		sB.Append("50 7C 31 0D 03 33 46 0D");
		sB.Append("0A 02 33 4F 7C 31 7C 7C");
		sB.Append("5E 5E 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("39 5E 4D 7C 5E 5E 5E 5E");
		sB.Append("57 42 43 5C 5E 5E 5E 5E");
		sB.Append("52 42 43 5C 5E 5E 5E 5E");
		sB.Append("48 47 42 5C 5E 5E 5E 5E");
		sB.Append("48 43 54 5C 5E 5E 5E 5E");
		sB.Append("4D 43 56 5C 5E 5E 5E 5E");
		sB.Append("4D 43 48 5C 5E 5E 5E 5E");
		sB.Append("4D 43 48 43 5C 5E 5E 5E");
		sB.Append("5E 50 4C 54 5C 5E 5E 5E");
		sB.Append("5E 4C 59 4D 25 5C 5E 5E");
		sB.Append("5E 5E 4D 58 44 25 5C 5E");
		sB.Append("5E 5E 5E 4E 45 55 54 25");
		sB.Append("5C 5E 5E 5E 5E 4C 59 4D");
		sB.Append("23 5C 5E 5E 5E 5E 4D 58");
		sB.Append("44 23 5C 5E 5E 5E 5E 4E");
		sB.Append("45 55 54 23 5C 5E 5E 5E");
		sB.Append("5E 52 44 57 2D 53 44 5C");
		sB.Append("5E 5E 5E 5E 52 44 57 2D");
		sB.Append("43 56 5C 5E 5E 5E 5E 50");
		sB.Append("44 57 5C 5E 5E 5E 5E 4D");
		sB.Append("50 56 5C 5E 5E 5E 5E 50");
		sB.Append("2D 4C 43 52 5C 5E 5E 5E");
		sB.Append("5E 50 43 54 7C 7C 7C 7C");
		sB.Append("7C 7C 7C 4E 7C 7C 7C 7C");
		sB.Append("7C 7C 7C 7C 7C 7C 7C 7C");
		sB.Append("7C 7C 46 0D 03 43 30 0D");
		sB.Append("0A 02 34 52 7C 31 7C 5E");
		sB.Append("5E 5E 5E 57 42 43 5E 31");
		sB.Append("7C 20 20 36 2E 35 7C 31");
		sB.Append("30 2A 33 2F 75 4C 7C 7C");
		sB.Append("4E 7C 7C 7C 7C 20 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 7C 7C 32 30");
		sB.Append("31 36 30 35 32 30 31 33");
		sB.Append("34 33 32 38 0D 03 46 34");
		sB.Append("0D 0A 02 35 52 7C 32 7C");
		sB.Append("5E 5E 5E 5E 52 42 43 5E");
		sB.Append("31 7C 20 34 2E 39 32 7C");
		sB.Append("31 30 2A 36 2F 75 4C 7C");
		sB.Append("7C 4E 7C 7C 7C 7C 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 7C 7C 32");
		sB.Append("30 31 36 30 35 32 30 31");
		sB.Append("33 34 33 32 38 0D 03 30");
		sB.Append("38 0D 0A 02 36 52 7C 33");
		sB.Append("7C 5E 5E 5E 5E 48 47 42");
		sB.Append("5E 31 7C 20 31 33 2E 32");
		sB.Append("7C 67 2F 64 4C 7C 7C 4E");
		sB.Append("7C 7C 7C 7C 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 7C 7C 32 30 31");
		sB.Append("36 30 35 32 30 31 33 34");
		sB.Append("33 32 38 0D 03 39 30 0D");
		sB.Append("0A 02 37 52 7C 34 7C 5E");
		sB.Append("5E 5E 5E 48 43 54 5E 31");
		sB.Append("7C 20 33 39 2E 34 7C 25");
		sB.Append("7C 7C 4E 7C 7C 7C 7C 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 7C 7C");
		sB.Append("32 30 31 36 30 35 32 30");
		sB.Append("31 33 34 33 32 38 0D 03");
		sB.Append("38 39 0D 0A 02 30 52 7C");
		sB.Append("35 7C 5E 5E 5E 5E 4D 43");
		sB.Append("56 5E 31 7C 20 38 30 2E");
		sB.Append("31 7C 66 4C 7C 7C 4C 7C");
		sB.Append("7C 7C 7C 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 7C 7C 32 30 31 36");
		sB.Append("30 35 32 30 31 33 34 33");
		sB.Append("32 38 0D 03 30 45 0D 0A");
		sB.Append("02 31 52 7C 36 7C 5E 5E");
		sB.Append("5E 5E 4D 43 48 5E 31 7C");
		sB.Append("20 32 36 2E 38 7C 70 67");
		sB.Append("7C 7C 4E 7C 7C 7C 7C 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 7C 7C");
		sB.Append("32 30 31 36 30 35 32 30");
		sB.Append("31 33 34 33 32 38 0D 03");
		sB.Append("33 30 0D 0A 02 32 52 7C");
		sB.Append("37 7C 5E 5E 5E 5E 4D 43");
		sB.Append("48 43 5E 31 7C 20 33 33");
		sB.Append("2E 35 7C 67 2F 64 4C 7C");
		sB.Append("7C 4E 7C 7C 7C 7C 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 7C 7C 32");
		sB.Append("30 31 36 30 35 32 30 31");
		sB.Append("33 34 33 32 38 0D 03 44");
		sB.Append("46 0D 0A 02 33 52 7C 38");
		sB.Append("7C 5E 5E 5E 5E 50 4C 54");
		sB.Append("5E 31 7C 20 20 31 30 32");
		sB.Append("7C 31 30 2A 33 2F 75 4C");
		sB.Append("7C 7C 57 7C 7C 7C 7C 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 7C 7C");
		sB.Append("32 30 31 36 30 35 32 30");
		sB.Append("31 33 34 33 32 38 0D 03");
		sB.Append("31 31 0D 0A 02 34 52 7C");
		sB.Append("39 7C 5E 5E 5E 5E 4C 59");
		sB.Append("4D 25 5E 31 7C 20 32 33");
		sB.Append("2E 30 7C 25 7C 7C 4E 7C");
		sB.Append("7C 7C 7C 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 7C 7C 32 30 31 36");
		sB.Append("30 35 32 30 31 33 34 33");
		sB.Append("32 38 0D 03 42 38 0D 0A");
		sB.Append("02 35 52 7C 31 30 7C 5E");
		sB.Append("5E 5E 5E 4D 58 44 25 5E");
		sB.Append("31 7C 20 31 36 2E 33 7C");
		sB.Append("25 7C 7C 4E 7C 7C 7C 7C");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 7C");
		sB.Append("7C 32 30 31 36 30 35 32");
		sB.Append("30 31 33 34 33 32 38 0D");
		sB.Append("03 44 44 0D 0A 02 36 52");
		sB.Append("7C 31 31 7C 5E 5E 5E 5E");
		sB.Append("4E 45 55 54 25 5E 31 7C");
		sB.Append("20 36 30 2E 37 7C 25 7C");
		sB.Append("7C 4E 7C 7C 7C 7C 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 7C 7C 32");
		sB.Append("30 31 36 30 35 32 30 31");
		sB.Append("33 34 33 32 38 0D 03 33");
		sB.Append("35 0D 0A 02 37 52 7C 31");
		sB.Append("32 7C 5E 5E 5E 5E 4C 59");
		sB.Append("4D 23 5E 31 7C 20 20 31");
		sB.Append("2E 35 7C 31 30 2A 33 2F");
		sB.Append("75 4C 7C 7C 4E 7C 7C 7C");
		sB.Append("7C 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("7C 7C 32 30 31 36 30 35");
		sB.Append("32 30 31 33 34 33 32 38");
		sB.Append("0D 03 35 44 0D 0A 02 30");
		sB.Append("52 7C 31 33 7C 5E 5E 5E");
		sB.Append("5E 4D 58 44 23 5E 31 7C");
		sB.Append("20 20 31 2E 31 7C 31 30");
		sB.Append("2A 33 2F 75 4C 7C 7C 4E");
		sB.Append("7C 7C 7C 7C 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 7C 7C 32 30 31");
		sB.Append("36 30 35 32 30 31 33 34");
		sB.Append("33 32 38 0D 03 34 41 0D");
		sB.Append("0A 02 31 52 7C 31 34 7C");
		sB.Append("5E 5E 5E 5E 4E 45 55 54");
		sB.Append("23 5E 31 7C 20 20 33 2E");
		sB.Append("39 7C 31 30 2A 33 2F 75");
		sB.Append("4C 7C 7C 4E 7C 7C 7C 7C");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 7C");
		sB.Append("7C 32 30 31 36 30 35 32");
		sB.Append("30 31 33 34 33 32 38 0D");
		sB.Append("03 41 39 0D 0A 02 32 52");
		sB.Append("7C 31 35 7C 5E 5E 5E 5E");
		sB.Append("52 44 57 2D 53 44 5E 31");
		sB.Append("7C 20 34 31 2E 32 7C 66");
		sB.Append("4C 7C 7C 4E 7C 7C 7C 7C");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 7C");
		sB.Append("7C 32 30 31 36 30 35 32");
		sB.Append("30 31 33 34 33 32 38 0D");
		sB.Append("03 30 43 0D 0A 02 33 52");
		sB.Append("7C 31 36 7C 5E 5E 5E 5E");
		sB.Append("52 44 57 2D 43 56 5E 31");
		sB.Append("7C 20 31 33 2E 33 7C 25");
		sB.Append("7C 7C 4E 7C 7C 7C 7C 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 7C 7C");
		sB.Append("32 30 31 36 30 35 32 30");
		sB.Append("31 33 34 33 32 38 0D 03");
		sB.Append("38 33 0D 0A 02 34 52 7C");
		sB.Append("31 37 7C 5E 5E 5E 5E 50");
		sB.Append("44 57 5E 31 7C 20 32 33");
		sB.Append("2E 30 7C 66 4C 7C 7C 48");
		sB.Append("7C 7C 7C 7C 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 7C 7C 32 30 31");
		sB.Append("36 30 35 32 30 31 33 34");
		sB.Append("33 32 38 0D 03 34 32 0D");
		sB.Append("0A 02 35 52 7C 31 38 7C");
		sB.Append("5E 5E 5E 5E 4D 50 56 5E");
		sB.Append("31 7C 20 31 33 2E 38 7C");
		sB.Append("66 4C 7C 7C 48 7C 7C 7C");
		sB.Append("7C 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("7C 7C 32 30 31 36 30 35");
		sB.Append("32 30 31 33 34 33 32 38");
		sB.Append("0D 03 35 33 0D 0A 02 36");
		sB.Append("52 7C 31 39 7C 5E 5E 5E");
		sB.Append("5E 50 2D 4C 43 52 5E 31");
		sB.Append("7C 20 35 34 2E 32 7C 25");
		sB.Append("7C 7C 48 7C 7C 7C 7C 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 7C 7C");
		sB.Append("32 30 31 36 30 35 32 30");
		sB.Append("31 33 34 33 32 38 0D 03");
		sB.Append("33 32 0D 0A 02 37 52 7C");
		sB.Append("32 30 7C 5E 5E 5E 5E 50");
		sB.Append("43 54 5E 31 7C 20 30 2E");
		sB.Append("31 34 7C 25 7C 7C 57 7C");
		sB.Append("7C 7C 7C 20 20 20 20 20");
		sB.Append("20 20 20 20 20 20 20 20");
		sB.Append("20 20 7C 7C 32 30 31 36");
		sB.Append("30 35 32 30 31 33 34 33");
		sB.Append("32 38 0D 03 42 44 0D 0A");
		sB.Append("02 30 4C 7C 31 7C 4E 0D");
		sB.Append("03 30 33 0D 0A 04");

        #endregion
        // From here on, Data holds the sample and is processed exactly as if it had been buffered
        // from the port.
        Data = sB.ToString();
        }

        // The shared buffer is cleared before parsing, so the next chunk from port_DataReceived
        // starts a new transmission. This happens whether or not the parse below succeeds, and
        // also when Insert is called directly.
        msg = "";
        try
        {
            // One instance collects every reading from every record in this call, and its rows are
            // written together at the end.
            Mac_Observation macObs = new Mac_Observation();

            // Each 04 becomes a marker sequence that the Regex.Split below uses as the record
            // boundary. Because the replacement is made on the hex text before conversion, the
            // marker appears as plain text afterwards.
            Data = Data.Replace("04", "45 23 44");
            // Strips the 05, 02 and 03 tokens and every "7C 7C" pair before conversion. Removing
            // those pairs changes the converted text, so the Split('|') field indexes used below
            // apply to the text left after this removal, not to the raw layout.
            Data = Data.Replace("05", "").Replace("7C 7C", "").Replace("02", "").Replace("03", "").Trim();

            // The line-break bytes are not removed above, so they survive the conversion and the
            // Split('\n') below can separate the lines of each record.
            Data = Util.HexString2Ascii(Data);

            // The pattern is a plain literal, so a marker at the very end leaves an empty last
            // element; for example, "xE#DyE#D" splits into "x", "y" and "".
            string[] records = System.Text.RegularExpressions.Regex.Split(Data, "E#D");

            // Stops before the last element, which is the text after the final marker. Two
            // transmissions give three elements and two iterations; input with no marker gives one
            // element and no iterations, so nothing is stored.
            for (int i = 0; i <= records.Length - 2; i++)
            {
                // Lines keep their one-character prefix and any bytes up to the next line break,
                // which is why the checks below match at fixed offsets.
                string[] data = records[i].Split('\n');

                // Declared per record, so a lab number from one record's "3O|" line never carries
                // over to the next record. Result lines seen before that line get an empty lab
                // number.
                string LabNo = "";
                // Scans indexes 2 through 22 of each record, and lines past index 22 are ignored.
                // A record with fewer than 23 lines throws IndexOutOfRangeException, which the
                // catch below logs; macObs.Insert is then never reached, so nothing from this call
                // is stored.
                for (int j = 2; j <= 22; j++)
                {
                    string ParamCode = "";
                    string Result = "";

                    // The match includes the leading character, so an order line with any other
                    // first character is not recognised and LabNo stays empty.
                    if (data[j].StartsWith("3O|"))
                    {
                        // The lab number is the third '^' component of field 1. For example,
                        // "3O|A^B^ 00123^C" gives field "A^B^ 00123^C", then component " 00123",
                        // then "00123" after Trim.
                        LabNo = data[j].Split('|')[1].Split('^')[2].Trim();
                        // Leading zeros are removed, so "00123" becomes "123"; a value made only
                        // of zeros becomes empty.
                        LabNo= LabNo.TrimStart('0');
                        macObs.LabNo = LabNo;
                    }

                    // Skips the first character before matching "R|", so result lines are
                    // recognised whatever that character is. An empty line makes Substring(1)
                    // throw ArgumentOutOfRangeException, which ends the parse through the catch.
                    if (data[j].Substring(1).StartsWith("R|"))
                    {
                        // The parameter code is the fifth '^' component of field 2; for example,
                        // the field "^^^^ABC^1" gives "ABC". A field with fewer components throws
                        // and ends the parse through the catch.
                        ParamCode = data[j].Split('|')[2].Split('^')[4].Trim();

                        // WBC readings are multiplied by the numeric app setting also named WBC: a
                        // reading of 5.2 with a setting of 1000 is stored as 5200. Every other
                        // code keeps field 3 exactly as received, including any surrounding
                        // spaces, because it is not trimmed.
                        if (ParamCode == "WBC")
                            Result = Util.GetString(Util.GetFloat(data[j].Split('|')[3]) * Util.GetFloat(Util.getApp("WBC").ToString()));
                        else
                            Result = data[j].Split('|')[3];

                        // Every "-D" is removed from the lab number on each result line, so
                        // "123-D" is stored as "123". The value set on the order line is
                        // overwritten just below, before any row is added.
                        if (LabNo.Contains("-D"))
                            LabNo = LabNo.Replace("-D", "");

                        // All four properties are set before each AddRecord call, so each result
                        // line adds a row carrying the current lab number, parameter, machine and
                        // reading.
                        macObs.LabNo = LabNo.ToString();
                        // The stored parameter name joins the machine name and the code with an
                        // underscore: machine "M1" and code "ABC" give "M1_ABC". If load was never
                        // called, the name starts with "_".
                        macObs.Param = Machine + "_" + ParamCode;
                        macObs.Machine = Machine;
                        macObs.Reading = Result;
                        macObs.AddRecord();
                    }
                }
            }

            // Writes only when at least one result line was found, so a transmission with no
            // result lines causes no database call.
            if (macObs.dtRecord.Rows.Count > 0)
            {
                // AcceptChanges marks every collected row as unchanged before
                // Mac_Observation.Insert runs.
                macObs.dtRecord.AcceptChanges();
                macObs.Insert();
            }
        }
        catch (Exception ex)
        {
            // Any failure in the parse or the save is reduced to its message in the general log.
            // If the failure happens while parsing, the rows collected so far are not inserted;
            // msg has already been cleared, so the same transmission is not parsed again.
            DataLog log = new DataLog();
            log.GeneralLog(ex.Message);
        }
    }

    /// <summary>
    /// Writes a single 06 byte to the shared port. port_DataReceived calls it once per chunk, only
    /// after its IsOpen check has passed.
    /// </summary>
    void SendACK()
    {
        byte[] ack = Util.HexStringToByteArray("06");
        port.Write(ack, 0, ack.Length);
    }
}
