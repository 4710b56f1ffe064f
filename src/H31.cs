/*
 * Reads framed results from a serial-connected instrument, acknowledges each received chunk, and
 * turns each complete frame into per-parameter readings saved through Mac_Observation. load opens
 * the shared port from GlobalData and subscribes port_DataReceived. That handler appends the
 * incoming bytes as hex text to msg until the text starts with 05 and ends with 03. The finished
 * frame goes to Insert, which strips the markers, converts the hex to ASCII and cuts fields out of
 * it at the positions listed in the parameter table from DataLog.ReadParam. The field named labno
 * identifies the sample, and every other field is scaled and recorded under that sample before the
 * collected records are inserted.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using System.Data.SqlClient;
using System.Data.OleDb;
using System.IO.Ports;
using Newtonsoft.Json;

public class H31
{
    /// <summary>
    /// Starts as a standalone SerialPort, but load replaces it with GlobalData.comPort. After that,
    /// the reads, writes and the IsOpen check all act on the shared port opened there.
    /// </summary>
    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    /// <summary>
    /// Hex text gathered across DataReceived events until a full frame has arrived. Insert empties
    /// it, and so does the handler whenever the gathered text does not begin with 05.
    /// </summary>
    string msg = "";
    /// <summary>
    /// Machine name taken from the application setting. It fills objMac.Machine and prefixes every
    /// parameter name written by Insert.
    /// </summary>
    string Machine = "";
    /// <summary>
    /// Collector for the readings of one frame. Insert replaces it with a new instance before
    /// filling it, so records from an earlier frame are not carried into the next.
    /// </summary>
    Mac_Observation objMac = new Mac_Observation();
    /// <summary>
    /// Must run before data can arrive. It reads the machine name and sets DtrEnable before
    /// GlobalData.OpenPort, so the flag is in place when the port opens. It then takes the opened
    /// port and attaches the handler to that shared instance.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        // Runs Insert once with no data, which also leaves msg empty before the handler is
        // attached. Any exception raised while parsing the empty input is caught and logged inside
        // Insert.
        Insert("");
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += port_DataReceived;
    }

    /// <summary>
    /// SerialPort raises this on a worker thread, not the UI thread, each time bytes are buffered.
    /// One frame may arrive over several events, so the text is gathered in msg between calls.
    /// </summary>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            if (!port.IsOpen) return;
            // Only the bytes buffered at this moment are read. Bytes that arrive later raise
            // another event and are appended then.
            int len = port.BytesToRead;
            byte[] buf = new byte[len];
            port.Read(buf, 0, len);
            // The bytes become hex text so the frame markers can be matched as strings below; for
            // example, bytes 05 and 41 become "05 41".
            String strIn = Util.ByteArrayToHexString(buf).Trim();
            // The raw hex is shown first, then its ASCII rendering, both through GlobalData.
            GlobalData.DisplayData(strIn);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(strIn));
            // The acknowledgement goes out for every chunk read, before the frame check. Partial
            // chunks, and chunks that are then discarded, are acknowledged as well.
            SendACK();
            // Trimming before and after the join keeps one space between chunks and none at the
            // ends, so StartsWith and EndsWith see the first and last bytes. For example, msg "05
            // 41" plus chunk "31 03" gives "05 41 31 03".
            msg = msg.Trim() + " " + strIn.Trim();
            msg = msg.Trim();
            // Text that does not open with 05 is dropped. Bytes arriving mid-frame are therefore
            // thrown away until a chunk beginning with 05 comes in.
            if (!msg.StartsWith("05")) msg = "";
            // A frame counts as complete only once the gathered text both opens with 05 and closes
            // with 03. Until then msg keeps growing with each chunk.
            if (msg.StartsWith("05") && msg.EndsWith("03"))
            {
                Insert(msg);
            }
        }
        catch (Exception ex)
        {
            // Any failure while reading, displaying or acknowledging is logged with the
            // "Exception" prefix and the event returns. msg is not cleared here, so it keeps
            // whatever was gathered so far.
            DataLog objLog = new DataLog();
            objLog.strPrefix = "Exception";
            objLog.GeneralLog(ex.Message);
        }
    }

    /// <summary>
    /// Parses one complete frame, given as spaced hex text from 05 to 03, and saves one record per
    /// configured parameter under the lab number found in the frame. Field positions index into the
    /// ASCII text left after the markers are removed.
    /// </summary>
    public void Insert(string Data)
    {
        // Clearing msg here means the handler starts gathering the next frame from empty right
        // after passing this one in.
        msg = "";
        #region Result
        StringBuilder sbResult = new StringBuilder();
        sbResult.Append("05 41 31 30 30 30 31 33 ");
        sbResult.Append("38 36 30 30 39 33 30 32 ");
        sbResult.Append("30 31 36 31 35 32 35 30 ");
        sbResult.Append("30 33 33 30 30 30 36 30 ");
        sbResult.Append("30 30 31 30 30 32 36 31 ");
        sbResult.Append("37 35 30 34 32 37 38 33 ");
        sbResult.Append("34 37 33 31 31 37 30 32 ");
        sbResult.Append("36 32 30 39 34 35 30 32 ");
        sbResult.Append("34 37 31 34 32 34 34 36 ");
        sbResult.Append("30 32 32 30 30 39 33 31 ");
        sbResult.Append("34 35 32 30 34 30 35 30 ");
        sbResult.Append("34 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("31 30 30 30 30 30 31 30 ");
        sbResult.Append("30 35 33 30 37 34 32 35 ");
        sbResult.Append("35 30 32 30 31 37 33 30 ");
        sbResult.Append("32 34 32 31 34 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 31 30 30 ");
        sbResult.Append("32 30 30 34 30 30 36 30 ");
        sbResult.Append("31 30 30 31 34 30 31 38 ");
        sbResult.Append("30 32 34 30 33 32 30 34 ");
        sbResult.Append("32 30 35 36 30 37 34 30 ");
        sbResult.Append("39 36 31 32 30 31 34 35 ");
        sbResult.Append("31 36 39 31 38 39 32 30 ");
        sbResult.Append("33 32 31 31 32 31 32 32 ");
        sbResult.Append("30 39 32 30 31 31 39 31 ");
        sbResult.Append("31 38 30 31 36 38 31 35 ");
        sbResult.Append("35 31 34 31 31 32 36 31 ");
        sbResult.Append("31 33 31 30 32 30 39 34 ");
        sbResult.Append("30 38 38 30 38 35 30 38 ");
        sbResult.Append("32 30 37 39 30 37 35 30 ");
        sbResult.Append("37 31 30 36 37 30 36 33 ");
        sbResult.Append("30 36 31 30 36 30 30 35 ");
        sbResult.Append("39 30 35 39 30 35 38 30 ");
        sbResult.Append("35 37 30 35 35 30 35 32 ");
        sbResult.Append("30 34 38 30 34 35 30 34 ");
        sbResult.Append("32 30 34 31 30 34 30 30 ");
        sbResult.Append("34 32 30 34 34 30 34 36 ");
        sbResult.Append("30 34 38 30 34 39 30 34 ");
        sbResult.Append("39 30 34 39 30 34 39 30 ");
        sbResult.Append("35 30 30 35 30 30 35 30 ");
        sbResult.Append("30 35 31 30 35 32 30 35 ");
        sbResult.Append("33 30 35 34 30 35 36 30 ");
        sbResult.Append("35 38 30 36 31 30 36 34 ");
        sbResult.Append("30 36 37 30 37 30 30 37 ");
        sbResult.Append("33 30 37 37 30 38 31 ");
        sbResult.Append("30 38 35 30 38 39 30 39 ");
        sbResult.Append("34 30 39 39 31 30 34 31 ");
        sbResult.Append("30 39 31 31 34 31 31 38 ");
        sbResult.Append("31 32 32 31 32 36 31 33 ");
        sbResult.Append("30 31 33 34 31 33 38 31 ");
        sbResult.Append("34 33 31 34 39 31 35 36 ");
        sbResult.Append("31 36 34 31 37 32 31 37 ");
        sbResult.Append("39 31 38 36 31 39 32 31 ");
        sbResult.Append("39 38 32 30 33 32 30 38 ");
        sbResult.Append("32 31 33 32 31 38 32 32 ");
        sbResult.Append("32 32 32 37 32 33 32 32 ");
        sbResult.Append("33 37 32 34 32 32 34 36 ");
        sbResult.Append("32 35 30 32 35 32 32 35 ");
        sbResult.Append("34 32 35 35 32 35 35 32 ");
        sbResult.Append("35 34 32 35 33 32 35 31 ");
        sbResult.Append("32 35 30 32 34 38 32 34 ");
        sbResult.Append("36 32 34 34 32 34 32 32 ");
        sbResult.Append("34 30 32 33 39 32 33 37 ");
        sbResult.Append("32 33 36 32 33 35 32 33 ");
        sbResult.Append("34 32 33 33 32 33 31 32 ");
        sbResult.Append("32 39 32 32 37 32 32 34 ");
        sbResult.Append("32 32 31 32 31 37 32 31 ");
        sbResult.Append("33 32 30 38 32 30 32 31 ");
        sbResult.Append("39 37 31 39 31 31 38 35 ");
        sbResult.Append("31 38 30 31 37 35 31 37 ");
        sbResult.Append("31 31 36 36 31 36 31 31 ");
        sbResult.Append("35 36 31 35 31 31 34 36 ");
        sbResult.Append("31 34 31 31 33 36 31 33 ");
        sbResult.Append("32 31 32 39 31 32 36 31 ");
        sbResult.Append("32 34 31 32 32 31 31 39 ");
        sbResult.Append("31 31 37 31 31 34 31 31 ");
        sbResult.Append("30 31 30 36 31 30 32 30 ");
        sbResult.Append("39 37 30 39 33 30 38 39 ");
        sbResult.Append("30 38 36 30 38 32 30 37 ");
        sbResult.Append("39 30 37 36 30 37 33 30 ");
        sbResult.Append("37 30 30 36 36 30 36 33 ");
        sbResult.Append("30 36 30 30 35 37 30 35 ");
        sbResult.Append("33 30 35 31 30 34 38 30 ");
        sbResult.Append("34 35 30 34 33 30 34 31 ");
        sbResult.Append("30 33 39 30 33 38 30 33 ");
        sbResult.Append("36 30 33 35 30 33 33 30 ");
        sbResult.Append("33 32 30 33 30 30 32 39 ");
        sbResult.Append("30 32 37 30 32 36 30 32 ");
        sbResult.Append("34 30 32 32 30 32 31 30 ");
        sbResult.Append("31 39 30 31 38 30 31 37 ");
        sbResult.Append("30 31 36 30 31 36 30 31 ");
        sbResult.Append("35 30 31 35 30 31 35 30 ");
        sbResult.Append("31 35 30 31 35 30 31 34 ");
        sbResult.Append("30 31 34 30 31 34 30 31 ");
        sbResult.Append("34 30 31 33 30 31 33 30 ");
        sbResult.Append("31 33 30 31 32 30 31 32 ");
        sbResult.Append("30 31 31 30 31 30 30 31 ");
        sbResult.Append("30 30 30 39 30 30 39 30 ");
        sbResult.Append("30 38 30 30 38 30 30 37 ");
        sbResult.Append("30 30 37 30 30 37 30 30 ");
        sbResult.Append("36 30 30 36 30 30 36 30 ");
        sbResult.Append("30 35 30 30 35 30 30 34 ");
        sbResult.Append("30 30 34 30 30 33 30 30 ");
        sbResult.Append("33 30 30 33 30 30 32 30 ");
        sbResult.Append("30 32 30 30 32 30 30 32 ");
        sbResult.Append("30 30 31 30 30 31 30 30 ");
        sbResult.Append("31 30 30 31 30 30 31 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 31 30 30 31 30 ");
        sbResult.Append("30 31 30 30 32 30 30 32 ");
        sbResult.Append("30 30 32 30 30 32 30 30 ");
        sbResult.Append("32 30 30 32 30 30 32 30 ");
        sbResult.Append("30 32 30 30 32 30 30 32 ");
        sbResult.Append("30 30 32 30 30 33 30 30 ");
        sbResult.Append("32 30 30 32 30 30 33 30 ");
        sbResult.Append("30 32 30 30 32 30 30 32 ");
        sbResult.Append("30 30 32 30 30 32 30 30 ");
        sbResult.Append("33 30 30 33 30 30 34 30 ");
        sbResult.Append("30 35 30 30 36 30 30 38 ");
        sbResult.Append("30 31 30 30 31 31 30 31 ");
        sbResult.Append("34 30 31 38 30 32 32 30 ");
        sbResult.Append("32 37 30 33 35 30 34 34 ");
        sbResult.Append("30 35 31 30 36 33 30 37 ");
        sbResult.Append("37 30 39 31 31 30 35 31 ");
        sbResult.Append("31 39 31 33 34 31 35 31 ");
        sbResult.Append("31 36 38 31 38 33 31 39 ");
        sbResult.Append("37 32 30 38 32 32 31 32 ");
        sbResult.Append("33 34 32 34 31 32 34 38 ");
        sbResult.Append("32 35 31 32 35 35 32 35 ");
        sbResult.Append("33 32 35 32 32 34 37 32 ");
        sbResult.Append("33 36 32 32 37 32 31 36 ");
        sbResult.Append("32 31 30 31 39 38 31 38 ");
        sbResult.Append("37 31 37 39 31 36 39 31 ");
        sbResult.Append("35 38 31 35 31 31 34 32 ");
        sbResult.Append("31 33 30 31 32 31 31 31 ");
        sbResult.Append("33 31 30 33 30 39 39 30 ");
        sbResult.Append("39 35 30 39 30 30 38 34 ");
        sbResult.Append("30 38 31 30 37 37 30 37 ");
        sbResult.Append("34 30 37 32 30 36 38 30 ");
        sbResult.Append("36 37 30 36 34 30 36 32 ");
        sbResult.Append("30 36 31 30 35 39 30 35 ");
        sbResult.Append("36 30 35 34 30 35 32 30 ");
        sbResult.Append("35 30 30 34 38 30 34 37 ");
        sbResult.Append("30 34 34 30 34 34 30 34 ");
        sbResult.Append("33 30 34 32 30 34 31 30 ");
        sbResult.Append("33 39 30 33 38 30 33 37 ");
        sbResult.Append("30 33 34 30 33 31 30 33 ");
        sbResult.Append("30 30 32 38 30 32 37 30 ");
        sbResult.Append("32 36 30 32 35 30 32 34 ");
        sbResult.Append("30 32 33 30 32 32 30 32 ");
        sbResult.Append("30 30 31 39 30 31 37 30 ");
        sbResult.Append("31 36 30 31 34 30 31 33 ");
        sbResult.Append("30 31 32 30 31 32 30 31 ");
        sbResult.Append("31 30 31 31 30 31 31 30 ");
        sbResult.Append("31 31 30 31 30 30 31 30 ");
        sbResult.Append("30 30 39 30 30 39 30 30 ");
        sbResult.Append("38 30 30 37 30 30 37 30 ");
        sbResult.Append("30 36 30 30 35 30 30 35 ");
        sbResult.Append("30 30 35 30 30 35 30 30 ");
        sbResult.Append("35 30 30 35 30 30 34 30 ");
        sbResult.Append("30 34 30 30 34 30 30 34 ");
        sbResult.Append("30 30 33 30 30 34 30 30 ");
        sbResult.Append("34 30 30 34 30 30 34 30 ");
        sbResult.Append("30 34 30 30 34 30 30 34 ");
        sbResult.Append("30 30 34 30 30 33 30 30 ");
        sbResult.Append("33 30 30 33 30 30 33 30 ");
        sbResult.Append("30 33 30 30 33 30 30 33 ");
        sbResult.Append("30 30 32 30 30 32 30 30 ");
        sbResult.Append("32 30 30 32 30 30 32 30 ");
        sbResult.Append("30 32 30 30 32 30 30 32 ");
        sbResult.Append("30 30 32 30 30 32 30 30 ");
        sbResult.Append("32 ");
        sbResult.Append("30 30 32 30 30 31 30 30 ");
        sbResult.Append("31 30 30 31 30 30 31 30 ");
        sbResult.Append("30 31 30 30 31 30 30 31 ");
        sbResult.Append("30 30 31 30 30 31 30 30 ");
        sbResult.Append("31 30 30 31 30 30 31 30 ");
        sbResult.Append("30 31 30 30 31 30 30 31 ");
        sbResult.Append("30 30 31 30 30 31 30 30 ");
        sbResult.Append("31 30 30 31 30 30 31 30 ");
        sbResult.Append("30 31 30 30 31 30 30 31 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 31 30 ");
        sbResult.Append("30 31 30 30 31 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 30 ");
        sbResult.Append("30 30 30 30 30 30 30 31 ");
        sbResult.Append("30 30 35 30 30 39 30 31 ");
        sbResult.Append("32 30 31 35 30 32 32 30 ");
        sbResult.Append("33 30 30 33 35 30 34 31 ");
        sbResult.Append("30 35 32 30 36 33 30 37 ");
        sbResult.Append("31 30 38 30 30 38 37 30 ");
        sbResult.Append("39 35 31 30 37 31 32 30 ");
        sbResult.Append("31 32 39 31 33 38 31 35 ");
        sbResult.Append("30 31 36 32 31 37 33 31 ");
        sbResult.Append("38 35 31 39 37 32 30 39 ");
        sbResult.Append("32 31 37 32 32 35 32 33 ");
        sbResult.Append("34 32 34 34 32 34 36 32 ");
        sbResult.Append("34 39 32 35 32 32 35 35 ");
        sbResult.Append("32 35 32 32 35 30 32 35 ");
        sbResult.Append("31 32 35 33 32 35 33 32 ");
        sbResult.Append("35 34 32 35 32 32 35 30 ");
        sbResult.Append("32 34 39 32 34 39 32 34 ");
        sbResult.Append("32 32 33 35 32 32 38 32 ");
        sbResult.Append("32 32 32 31 37 32 31 32 ");
        sbResult.Append("32 30 36 32 30 31 31 39 ");
        sbResult.Append("34 31 38 37 31 38 33 31 ");
        sbResult.Append("37 39 31 37 36 31 37 33 ");
        sbResult.Append("31 37 30 31 36 38 31 36 ");
        sbResult.Append("34 31 36 31 31 35 36 31 ");
        sbResult.Append("35 32 31 34 35 31 33 39 ");
        sbResult.Append("31 33 34 31 33 30 31 32 ");
        sbResult.Append("39 31 32 39 31 32 36 31 ");
        sbResult.Append("32 34 31 32 31 31 31 38 ");
        sbResult.Append("31 31 34 31 31 31 31 30 ");
        sbResult.Append("39 31 30 38 31 30 33 30 ");
        sbResult.Append("39 39 30 39 39 31 30 30 ");
        sbResult.Append("30 39 36 30 39 32 30 38 ");
        sbResult.Append("37 30 38 32 30 38 32 30 ");
        sbResult.Append("38 32 30 38 31 30 38 30 ");
        sbResult.Append("30 37 37 30 37 35 30 37 ");
        sbResult.Append("31 30 36 38 30 36 37 30 ");
        sbResult.Append("36 37 30 36 34 30 36 32 ");
        sbResult.Append("30 36 31 30 36 30 30 35 ");
        sbResult.Append("38 30 35 36 30 35 35 30 ");
        sbResult.Append("35 34 30 34 39 30 34 34 ");
        sbResult.Append("30 34 34 30 34 35 30 34 ");
        sbResult.Append("33 30 34 32 30 34 30 30 ");
        sbResult.Append("33 38 30 33 36 30 33 35 ");
        sbResult.Append("30 33 34 30 33 34 30 33 ");
        sbResult.Append("33 30 33 33 30 33 33 30 ");
        sbResult.Append("33 33 30 33 31 30 33 30 ");
        sbResult.Append("30 32 39 30 32 38 30 32 ");
        sbResult.Append("37 30 32 37 30 32 37 30 ");
        sbResult.Append("32 37 30 32 36 30 32 36 ");
        sbResult.Append("30 32 34 30 32 32 30 32 ");
        sbResult.Append("32 30 32 33 30 32 32 30 ");
        sbResult.Append("32 32 30 32 32 30 32 33 ");
        sbResult.Append("30 32 31 30 32 30 30 32 ");
        sbResult.Append("31 30 32 32 30 32 30 30 ");
        sbResult.Append("31 39 30 31 39 30 32 30 ");
        sbResult.Append("30 31 39 30 31 38 30 31 ");
        sbResult.Append("38 30 31 38 30 31 37 30 ");
        sbResult.Append("31 37 30 31 36 30 31 35 ");
        sbResult.Append("30 31 36 30 31 37 30 31 ");
        sbResult.Append("35 30 31 34 30 31 34 30 ");
        sbResult.Append("31 35 30 31 34 30 31 34 ");
        sbResult.Append("30 31 34 30 31 34 30 31 ");
        sbResult.Append("34 30 31 34 30 31 34 30 ");
        sbResult.Append("31 35 30 31 34 30 31 33 ");
        sbResult.Append("30 31 33 30 31 33 30 31 ");
        sbResult.Append("32 30 31 31 30 31 31 30 ");
        sbResult.Append("31 31 30 31 31 30 31 31 ");
        sbResult.Append("30 31 31 30 31 31 30 31 ");
        sbResult.Append("31 30 31 31 30 31 31 30 ");
        sbResult.Append("31 31 30 31 30 30 31 30 ");
        sbResult.Append("30 31 30 30 31 31 30 31 ");
        sbResult.Append("30 30 30 39 30 30 39 30 ");
        sbResult.Append("30 39 30 31 30 30 31 31 ");
        sbResult.Append("30 31 31 30 31 31 30 31 ");
        sbResult.Append("32 30 31 33 30 31 33 30 ");
        sbResult.Append("31 33 30 31 33 30 31 33 ");
        sbResult.Append("30 31 32 30 31 32 30 31 ");
        sbResult.Append("32 30 31 32 30 31 31 30 ");
        sbResult.Append("31 31 30 31 30 30 31 30 ");
        sbResult.Append("30 30 39 30 30 39 30 30 ");
        sbResult.Append("38 30 30 38 30 30 38 30 ");
        sbResult.Append("30 38 30 30 38 30 30 38 ");
        sbResult.Append("30 30 37 30 30 36 30 30 ");
        sbResult.Append("36 30 30 36 30 30 36 30 ");
        sbResult.Append("30 36 30 30 36 30 30 36 ");
        sbResult.Append("30 30 36 30 30 36 30 30 ");
        sbResult.Append("36 30 30 36 30 30 36 30 ");
        sbResult.Append("30 36 30 30 36 04 03 ");
        #endregion
        try
        {
            // Every "05" and "03" sequence in the text is removed, which takes out the start and
            // end markers. As a result the ASCII text begins at the first byte after 05, and the
            // configured indexes count from there.
            Data = Data.Replace("05", "").Replace("03", "");
            // Trim drops the spaces left at the ends by the marker removal before the hex is
            // turned into characters.
            Data = Util.HexString2Ascii(Data.Trim());
            // Asterisks in the instrument text become zeros so the numeric parse of each field
            // sees only digits.
            Data = Data.Replace("*", "0");

            // These are the columns the parameter table must supply: the name, start index, length
            // and divisor used below. ReadParam fills the table, and Copy gives this method its
            // own instance.
            DataTable dt = new DataTable();
            dt.Columns.Add("Machine_Param");
            dt.Columns.Add("strIndex");
            dt.Columns.Add("strLength");
            dt.Columns.Add("strDecimal");
            dt.Columns.Add("strMul");
            dt.AcceptChanges();
            DataLog objLog = new DataLog();
            dt = objLog.ReadParam(dt).Copy();
            // A new collector for each frame, so only this frame's readings reach objMac.Insert.
            objMac = new Mac_Observation();
            DataTable dtparam = dt;

            string lab = "";
            foreach (DataRow dr in dtparam.Rows)
            {
                // Names are compared with tabs removed and lower-cased, so "LabNo" and "labno\t"
                // both match. Because of the break, the first matching row wins.
                if (Util.GetString(dr["Machine_Param"]).Replace("\t", "").ToLower() == "labno")
                {
                    // Cuts strLength characters starting at strIndex; for example, index 3 and
                    // length 8 take characters 3 through 10. If the text is shorter than index
                    // plus length, Substring throws and the outer catch logs it.
                    lab = Data.Substring(Util.GetInt(dr["strIndex"]), Util.GetInt(dr["strLength"]));
                    break;
                }
            }

            try
            {
                lab = Util.GetString(lab);
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(ex.Message))
                {
                }
            }

            // A frame without a lab number saves nothing, because no reading can be tied to a
            // sample.
            if (lab != "")
            {
                try
                {
                    foreach (DataRow dr in dtparam.Rows)
                    {
                        if (Util.GetString(dr["Machine_Param"]).Replace("\t", "").ToLower() != "labno")
                        {
                            // Uses the same cutting rule as the lab number, one field per
                            // non-labno row, in table order.
                            string val = Data.Substring(Util.GetInt(dr["strIndex"]), Util.GetInt(dr["strLength"]));
                            // strDecimal is a divisor, not a count of places. A field "001250"
                            // that parses as 1250, with strDecimal 100, is stored as "12.5".
                            val = Util.GetString(Util.GetFloat(val) / Util.GetFloat(dr["strDecimal"]));
                            objMac.LabNo = lab;
                            objMac.Machine = Machine;
                            // The parameter name is used as stored, tabs included. Machine "M1"
                            // and row "GLU" give "M1_GLU".
                            objMac.Param = Machine + "_" + Util.GetString(dr["Machine_Param"]);
                            objMac.Reading = val;
                            // Called once per parameter row after all four fields are set. The
                            // count check below reads objMac.dtRecord.
                            objMac.AddRecord();
                        }
                    }
                }
                catch (Exception ex)
                {
                    objLog.GeneralLog(ex.Message);
                }
            }
            // objMac.Insert runs only when at least one record was collected, so an empty frame or
            // a missing lab number writes nothing.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
        }
        catch (Exception ex)
        {
            // On a failure elsewhere in parsing, records already collected are still saved before
            // the message is logged.
            if (objMac.dtRecord.Rows.Count > 0) objMac.Insert();
            DataLog objLog = new DataLog();
            objLog.GeneralLog(ex.Message);
        }
    }


    /// <summary>
    /// Writes the single byte 06 to the shared port. The handler calls it after each read, before
    /// looking at the frame.
    /// </summary>
    void SendACK()
    {
        byte[] a = Util.HexStringToByteArray("06");
        port.Write(a, 0, a.Length);
    }
}
