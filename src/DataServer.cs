/*
 * Collects analyser results from the serial port that GlobalData opens and saves them through
 * Mac_Observation. Each class's load subscribes its DataReceived handler. The handler joins
 * incoming chunks as hex text in a field that persists between events, and passes a complete frame
 * to Insert. PE6000 cuts parameters out of one frame at fixed offsets taken from a mapping table.
 * Pentra60 parses line-based P| and R| records, and can also build an order message for a request
 * code.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Text.RegularExpressions;

/// <summary>
/// Reads one fixed-layout frame per result set. Bytes are gathered in msg until a frame that starts
/// with byte "40" contains " 26". Insert then takes each parameter from the offsets that
/// DataLog.ReadParam supplies.
/// </summary>
public class PE6000
{
    /// <summary>
    /// load replaces this with the shared GlobalData.comPort. The handler reads from this field, so
    /// load has to run before any data arrives.
    /// </summary>
    System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();
    DataTable dtRef = null;
    /// <summary>
    /// Hex text of the frame being assembled. It persists across DataReceived events and is emptied
    /// by Insert, or when it does not start with "40".
    /// </summary>
    string msg = "";
    /// <summary>
    /// Read from the "Machine" app setting. It is stored on every record and prefixed to each
    /// parameter name.
    /// </summary>
    string Machine = "";
    /// <summary>
    /// Insert creates a new instance per frame, and Insert's outer catch reads its dtRecord, so
    /// this field is initialised to keep it from being null.
    /// </summary>
    Mac_Observation objMac = new Mac_Observation();

    
    /// <summary>
    /// Mendatory Methor for all Machines in client "PE6000 class" for Data Mapping 
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        // Runs the parser once with empty input before the port is set up. The parsing in Insert
        // sits inside a try, so failures there are only logged.
        Insert("");
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        // A second call to load would attach the handler again, and each read would then be
        // processed twice.
        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);

    }

    #region port_DataReceived
    /// <summary>
    /// This method is used to receive data on defined port
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        try
        {
            // Events that arrive after the port is closed are ignored.
            if (!port.IsOpen)
                return;
            // Takes everything buffered at this moment. A frame can span several events, so the
            // pieces are joined in msg below.
            int n = port.BytesToRead;
            byte[] buf = new byte[n];
            port.Read(buf, 0, n);

            // The checks below assume this hex text separates bytes with spaces, as in " 26".
            string strRead = Util.ByteArrayToHexString(buf).Trim();

            GlobalData.DisplayData(strRead);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(strRead));
            // An acknowledgement is written for every chunk read, not once per frame.
            SendACK();
            // Trimming before and after the join keeps an empty msg from gaining a leading space,
            // so StartsWith("40") still works on the first chunk.
            msg = msg.Trim() + " " + strRead.Trim();
            msg = msg.Trim();



            // A chunk that arrives mid-frame, with no "40" start buffered, is discarded, and
            // collection restarts with the next chunk.
            if (!msg.StartsWith("40"))
            {
                msg = "";
            }



            // A frame is parsed once its "26" end byte has arrived; the "00" padding after it may
            // come in the same read.
            if (msg.StartsWith("40") && msg.Contains(" 26"))
            {
                // Bytes after "26" in the same chunk go into this call too. Insert empties msg
                // first, so the next frame starts from an empty buffer.
                Insert(msg);
            }
        }
        catch (Exception ex)
        {
            // Port failures are logged under the "Exception" prefix and the event ends. msg keeps
            // whatever it held before the failing step.
            DataLog objLogger = new DataLog();
            objLogger.strPrefix = "Exception";
            objLogger.GeneralLog(ex.Message); ;
        }
    }
    #endregion

    #region Insert
    /// <summary>
    /// This method is to Parse Record
    /// </summary>
    /// <param name="Data"></param>
    public void Insert(string Data)
    {
        // Clears the receive buffer before parsing, so the frame is consumed even if parsing
        // fails.
        msg = "";       
        StringBuilder sbarr = new StringBuilder();

        // A sample frame of the analyser, kept for reference; the frame passed in is what gets
        // parsed.
        sbarr.Append("40 61 31 39 30 32 32 32 30 30 35 32 30 31 39 30 32 32 32 31 31 35 39 30 30 30 39 34 23 33 32 39 23 30 35 37 23 ");
        sbarr.Append("36 31 34 23 30 33 31 23 30 30 35 23 30 35 38 23 34 35 30 23 31 31 35 23 33 36 38 23 30 38 31 38 23 30 32 35 35 ");
        sbarr.Append("6C 30 33 31 32 6C 33 39 30 23 31 31 34 6C 31 39 30 23 31 33 35 68 31 32 38 23 30 32 35 23 36 37 34 68 32 31 31 ");
        sbarr.Append("30 32 31 30 30 30 30 30 30 30 31 30 34 39 36 38 31 ");
        sbarr.Append("39 23 23 23 23 23 31 31 31 31 32 31 31 32 23 30 32 30 30 35 36 30 37 37 32 35 35 30 31 30 32 30 31 30 31 37 30 ");
        sbarr.Append("39 33 23 23 23 23 23 23 23 23 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 ");
        sbarr.Append("30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 31 30 ");
        sbarr.Append("30 32 30 30 35 30 30 39 30 31 34 30 32 32 30 33 30 ");
        sbarr.Append("30 33 39 30 34 39 30 35 37 30 36 34 30 37 30 30 37 36 30 37 38 30 38 30 30 37 38 30 37 36 30 37 35 30 37 33 30 ");
        sbarr.Append("36 39 30 36 35 30 36 31 30 35 37 30 35 34 30 34 39 30 34 35 30 34 32 30 33 38 30 33 36 30 33 33 30 33 30 30 32 ");
        sbarr.Append("39 30 32 37 30 32 35 30 32 33 30 32 32 30 32 31 30 31 38 30 31 38 30 31 37 30 31 37 30 31 36 30 31 36 30 31 35 ");
        sbarr.Append("30 31 34 30 31 34 30 31 33 30 31 33 30 31 33 30 31 ");
        sbarr.Append("32 30 31 31 30 31 31 30 31 31 30 31 31 30 31 31 30 31 31 30 31 30 30 31 31 30 31 31 30 31 31 30 31 31 30 31 32 ");
        sbarr.Append("30 31 32 30 31 33 30 31 34 30 31 35 30 31 35 30 31 36 30 31 36 30 31 36 30 31 37 30 31 37 30 31 38 30 31 38 30 ");
        sbarr.Append("31 38 30 31 39 30 31 39 30 32 30 30 32 30 30 32 31 30 32 32 30 32 32 30 32 33 30 32 34 30 32 35 30 32 36 30 32 ");
        sbarr.Append("37 30 32 38 30 32 39 30 32 39 30 33 30 30 33 30 30 ");
        sbarr.Append("33 31 30 33 32 30 33 32 30 33 34 30 33 34 30 33 35 30 33 35 30 33 36 30 33 37 30 33 39 30 34 30 30 34 30 30 34 ");
        sbarr.Append("30 30 34 30 30 34 31 30 34 32 30 34 31 30 34 31 30 34 31 30 34 31 30 34 30 30 34 30 30 34 30 30 33 38 30 33 39 ");
        sbarr.Append("30 33 37 30 33 38 30 33 37 30 33 37 30 33 37 30 33 37 30 33 36 30 33 35 30 33 35 30 33 34 30 33 33 30 33 33 30 ");
        sbarr.Append("33 33 30 33 32 30 33 32 30 33 31 30 33 30 30 33 30 ");
        sbarr.Append("30 32 39 30 32 39 30 32 38 30 32 37 30 32 36 30 32 35 30 32 35 30 32 35 30 32 34 30 32 33 30 32 33 30 32 32 30 ");
        sbarr.Append("32 31 30 32 30 30 31 39 30 31 37 30 31 36 30 31 36 30 31 35 30 31 35 30 31 34 30 31 33 30 31 33 30 31 33 30 31 ");
        sbarr.Append("32 30 31 32 30 31 32 30 31 31 30 31 30 30 31 30 30 30 39 30 30 39 30 30 39 30 30 39 30 30 38 30 30 37 30 30 37 ");
        sbarr.Append("30 30 37 30 30 37 30 30 36 30 30 36 30 30 35 30 30 ");
        sbarr.Append("35 30 30 35 30 30 34 30 30 34 30 30 34 30 30 34 30 30 33 30 30 33 30 30 33 30 30 33 30 30 33 30 30 33 30 30 32 ");
        sbarr.Append("30 30 32 30 30 32 30 30 32 30 30 32 30 30 32 30 30 32 30 30 31 30 30 31 30 30 31 30 30 31 30 30 31 30 30 31 30 ");
        sbarr.Append("30 30 30 30 30 30 30 30 30 30 31 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 ");
        sbarr.Append("30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 ");
        sbarr.Append("30 30 30 30 31 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 ");
        sbarr.Append("30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 ");
        sbarr.Append("30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 ");
        sbarr.Append("30 30 30 30 30 30 30 31 30 30 31 30 30 31 30 30 31 ");
        sbarr.Append("30 30 31 30 30 31 30 30 31 30 30 31 30 30 31 30 30 31 30 30 31 30 30 31 30 30 31 30 30 31 30 30 31 30 30 31 30 ");
        sbarr.Append("30 31 30 30 31 30 30 30 30 30 30 30 30 31 30 30 31 30 30 31 30 30 31 30 30 31 30 30 32 30 30 32 30 30 33 30 30 ");
        sbarr.Append("34 30 30 36 30 30 37 30 30 39 30 31 32 30 31 34 30 31 37 30 32 30 30 32 34 30 32 39 30 33 34 30 33 39 30 34 33 ");
        sbarr.Append("30 34 39 30 35 34 30 35 39 30 36 34 30 36 38 30 37 ");
        sbarr.Append("32 30 37 35 30 37 37 30 37 39 30 37 39 30 38 30 30 37 38 30 37 37 30 37 34 30 37 31 30 36 38 30 36 34 30 36 30 ");
        sbarr.Append("30 35 36 30 35 32 30 34 37 30 34 34 30 34 30 30 33 37 30 33 34 30 33 31 30 32 39 30 32 37 30 32 35 30 32 34 30 ");
        sbarr.Append("32 32 30 32 31 30 31 39 30 31 38 30 31 37 30 31 36 30 31 35 30 31 34 30 31 34 30 31 33 30 31 33 30 31 32 30 31 ");
        sbarr.Append("32 30 31 31 30 31 31 30 31 30 30 30 39 30 30 39 30 ");
        sbarr.Append("30 39 30 30 38 30 30 37 30 30 37 30 30 37 30 30 36 30 30 36 30 30 35 30 30 35 30 30 35 30 30 34 30 30 34 30 30 ");
        sbarr.Append("34 30 30 34 30 30 33 30 30 33 30 30 33 30 30 33 30 30 33 30 30 33 30 30 33 30 30 33 30 30 33 30 30 33 30 30 33 ");
        sbarr.Append("30 30 33 30 30 32 30 30 32 30 30 32 30 30 32 30 30 32 30 30 32 30 30 32 30 30 32 30 30 32 30 30 32 30 30 32 30 ");
        sbarr.Append("30 32 30 30 32 30 30 32 30 30 31 30 30 31 30 30 31 ");
        sbarr.Append("30 30 31 30 30 31 30 30 31 30 30 31 30 30 31 30 30 31 30 30 31 30 30 31 30 30 31 30 30 31 30 30 31 30 30 31 30 ");
        sbarr.Append("30 31 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 ");
        sbarr.Append("30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 ");
        sbarr.Append("30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 ");
        sbarr.Append("30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 ");
        sbarr.Append("30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 ");
        sbarr.Append("30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 ");
        sbarr.Append("30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 ");
        sbarr.Append("30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 ");
        sbarr.Append("30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 ");
        sbarr.Append("30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 30 31 30 30 32 30 30 34 30 ");
        sbarr.Append("30 36 30 30 37 30 31 30 30 31 33 30 31 35 30 31 37 ");
        sbarr.Append("30 32 30 30 32 31 30 32 33 30 32 35 30 32 37 30 32 39 30 33 31 30 33 34 30 33 36 30 33 39 30 34 32 30 34 35 30 ");
        sbarr.Append("34 36 30 34 37 30 34 37 30 34 39 30 35 30 30 35 33 30 35 36 30 35 37 30 35 39 30 36 31 30 36 32 30 36 34 30 36 ");
        sbarr.Append("35 30 36 34 30 36 34 30 36 33 30 36 34 30 36 35 30 36 36 30 36 36 30 36 37 30 36 38 30 36 39 30 37 30 30 36 38 ");
        sbarr.Append("30 36 36 30 36 33 30 36 32 30 36 30 30 35 38 30 35 ");
        sbarr.Append("36 30 35 34 30 35 33 30 35 35 30 35 36 30 35 37 30 35 36 30 35 36 30 35 36 30 35 37 30 35 38 30 35 37 30 35 37 ");
        sbarr.Append("30 35 37 30 35 38 30 35 38 30 35 38 30 35 38 30 35 36 30 35 35 30 35 33 30 34 39 30 34 37 30 34 35 30 34 34 30 ");
        sbarr.Append("34 34 30 34 33 30 34 32 30 34 31 30 33 39 30 33 38 30 33 37 30 33 36 30 33 35 30 33 33 30 33 32 30 33 32 30 33 ");
        sbarr.Append("32 30 33 32 30 33 31 30 33 30 30 32 39 30 32 39 30 ");
        sbarr.Append("33 30 30 33 30 30 33 30 30 33 30 30 32 39 30 32 38 30 32 38 30 32 38 30 32 38 30 32 38 30 32 38 30 32 37 30 32 ");
        sbarr.Append("37 30 32 37 30 32 37 30 32 37 23 31 39 30 32 32 32 30 30 35 23 23 23 79 65 61 72 23 23 23 31 30 34 39 36 38 31 ");
        sbarr.Append("39 23 23 56 65 6E 6F 75 73 23 23 23 23 32 30 31 39 2D 30 32 2D 32 32 20 31 31 3A 35 39 23 39 2E 34 23 33 32 2E ");
        sbarr.Append("39 23 35 2E 37 23 36 31 2E 34 23 33 2E 31 23 30 2E ");
        sbarr.Append("35 23 35 2E 38 23 34 2E 35 30 23 31 31 35 23 33 36 2E 38 23 38 31 2E 38 23 32 35 2E 35 23 33 31 32 23 33 39 2E 30 ");
        sbarr.Append("23 31 31 2E 34 23 31 39 30 23 31 33 2E 35 23 31 32 2E 38 23 30 2E 32 35 23 36 37 2E 34 23 31 30 2A 39 2F 4C 23 ");
        sbarr.Append("31 30 2A 31 32 2F 4C 23 67 2F 4C 23 66 4C 23 70 67 23 34 2E 30 23 31 30 2E 30 23 32 30 2E 30 23 34 30 2E 30 23 ");
        sbarr.Append("31 2E 30 23 31 35 2E 30 23 35 30 2E 30 23 37 30 ");
        sbarr.Append("2E 30 23 30 2E 36 23 34 2E 31 23 30 2E 31 23 31 2E 38 23 32 2E 30 23 37 2E 38 23 33 2E 35 30 23 35 2E 35 30 23 31 ");
        sbarr.Append("31 30 23 31 36 30 23 33 36 2E 30 23 34 38 2E 30 23 38 30 2E 30 23 39 39 2E 30 23 32 36 2E 30 23 33 32 2E 30 23 33 ");
        sbarr.Append("32 30 23 33 36 30 23 33 37 2E 30 23 35 34 2E 30 23 31 31 2E 35 23 31 34 2E 35 23 31 35 30 23 34 35 30 23 37 2E 34 ");
        sbarr.Append("23 31 30 2E 34 23 31 30 2E 30 23 31 37 2E ");
        sbarr.Append("30 23 30 2E 31 30 23 30 2E 32 38 23 31 33 2E 30 23 34 33 2E 30 26 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 ");
        sbarr.Append("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 ");
        sbarr.Append("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 ");
        sbarr.Append("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 ");
        sbarr.Append("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 ");
        sbarr.Append("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 ");
        sbarr.Append("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 ");
        sbarr.Append("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 ");
        sbarr.Append("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 ");
        sbarr.Append("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 ");
        sbarr.Append("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 ");
        sbarr.Append("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 ");
        sbarr.Append("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 ");
        sbarr.Append("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 ");
        sbarr.Append("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 ");
        sbarr.Append("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 ");
        sbarr.Append("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 ");
        sbarr.Append("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 ");
        sbarr.Append("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 ");
        sbarr.Append("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 ");
        sbarr.Append("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 ");

        

        try
        {
            // Removes the "05" and "03" byte pairs from the hex text before converting it to
            // characters. The offsets in the mapping table therefore apply to the text that
            // remains.
            Data = Data.Replace("05", "").Replace("03", "");
            Data =  Util.HexString2Ascii( Data.Trim());

            // Each '*' and '#' is replaced one character for one, so the text length and every
            // fixed offset stay the same, and GetFloat sees zeros in their place.
            Data = Data.Replace("*", "0");
            Data = Data.Replace("#", "0");
            DataTable dt = new DataTable();

            // Layout that ReadParam fills: the parameter name, its start offset and length in the
            // converted text, and the divisor applied to its value.
            dt.Columns.Add("Machine_Param");
            dt.Columns.Add("strIndex");
            dt.Columns.Add("strLength");
            dt.Columns.Add("strDecimal");
            dt.Columns.Add("strMul");
            dt.AcceptChanges();


            DataLog objLogger = new DataLog();

            // Copy gives this method a table separate from the one ReadParam returns.
            dt = objLogger.ReadParam(dt).Copy();

            objMac = new Mac_Observation();
            string strInvoice = "";
            foreach (DataRow dtrow in dt.Rows)
            {
                // The lab-number row is matched case-insensitively after tabs are removed. Only
                // the first "labno" row is used.
                if (Util.GetString(dtrow["Machine_Param"]).Replace("\t", "").ToLower() == "labno")
                {
                    // Substring throws if offset plus length runs past the end of the text, for
                    // example on empty input. The outer catch then logs the error.
                    strInvoice = Data.Substring(Util.GetInt(dtrow["strIndex"]), Util.GetInt(dtrow["strLength"]));
                    break;
                }
            }

            try
            {
                strInvoice = Util.GetString( strInvoice);
            }
            catch (Exception ex)
            {

                if (!string.IsNullOrEmpty(ex.Message)) { }
            }

            // Without a lab number, nothing is recorded for this frame.
            if (strInvoice != "")
            {
                try
                {
                    // Every other mapping row yields one record. A row whose Substring throws ends
                    // the loop, but records added before it are still saved below.
                    foreach (DataRow dtrow in dt.Rows)
                    {
                        if (Util.GetString(dtrow["Machine_Param"]).Replace("\t", "").ToLower() != "labno")
                        {

                            string strValue = Data.Substring(Util.GetInt(dtrow["strIndex"]), Util.GetInt(dtrow["strLength"])).Replace("h", "");
                            // The raw digits are divided by strDecimal. For example, "0094" with a
                            // divisor of 10 gives 94 / 10 = 9.4.
                            strValue = Util.GetString(Util.GetFloat(strValue) / Util.GetFloat(dtrow["strDecimal"]));
                            // Short results get ".0" appended: "5" becomes "5.0" and "12" becomes
                            // "12.0". "9.4" and "120" have three characters and are left as they
                            // are.
                            if (strValue.Length < 3)
                            {
                                strValue += ".0";
                            }


                            // objMac is reused: its fields are overwritten for each parameter
                            // before each AddRecord call.
                            objMac.LabNo = strInvoice;
                            objMac.Machine = Machine;
                            // Parameter names combine machine and mapping name; for example, "PE"
                            // and "WBC" give "PE_WBC".
                            objMac.Param = Machine + "_" + Util.GetString(dtrow["Machine_Param"]);
                            objMac.Reading = strValue;
                            objMac.AddRecord();

                        }

                    }
                }

                catch (Exception ex)
                {
                    objLogger.GeneralLog(ex.Message);
                }
            }

            // Saves only when at least one record was collected.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
        }
        catch (Exception ex)
        {

            // If a failure comes after some records were added, those records are still saved
            // before the error is logged.
            if (objMac.dtRecord.Rows.Count > 0)
                objMac.Insert();

            DataLog objLogger = new DataLog();

            objLogger.GeneralLog(ex.Message); ;
        }
    }
    #endregion

    #region SendACK
    /// <summary>
    /// This method is used for sendDataACk
    /// </summary>
    private void SendACK()
    {
        // Writes the single byte 0x06 back over the shared port.
        byte[] buff = Util.HexStringToByteArray("06");
        port.Write(buff, 0, buff.Length);
    }
    #endregion






}



/// <summary>
/// Receives a message whose hex text starts with "05", carries lines that start with "02" and end
/// with "0D 0A", and closes with "04". The collected text is then parsed into P| and R| records.
/// sendMachineParam builds an order for a request code and writes the opening byte.
/// </summary>
public class Pentra60
{
    System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();
    /// <summary>
    /// Hex text of the current chunk or partial line. It is kept across events until it matches one
    /// of the cases in port_DataReceived.
    /// </summary>
    string msg = "";
    string Machine = "";
    /// <summary>
    /// Order text built by sendMachineParam. Only the opening byte is written in that method.
    /// </summary>
    string sendData = "";
    bool isTransfer = false;
    string _RequestCode = "";
    int Prefix = 1;
    /// <summary>
    /// Hex text of the whole message so far, beginning with "05" whenever it is non-empty. It is
    /// emptied by Insert, by a chunk containing "06", or when it does not start with "05".
    /// </summary>
    string MsgData = "";
    int strIndex = 0;
    /// <summary>
    /// Shared trace log. load sets its prefix to "Trace", and it records both incoming and outgoing
    /// bytes.
    /// </summary>
    DataLog dlMsgLog = new DataLog();



    #region Load
    public string RacNo;
    public string Pos;

    public void load()
    {
        Machine = Util.getApp("Machine");


        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        GlobalData.DtrEnable = true;
        port = GlobalData.comPort;
        // A second call to load would attach the handler again, and each read would then be
        // processed twice.
        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);

    }
           
    #endregion

    #region port_DataReceived
    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen)
            return;

        int n = port.BytesToRead;
        byte[] buf = new byte[n];
        port.Read(buf, 0, n);

        string strRead = Util.ByteArrayToHexString(buf).Trim();

        msg = msg.Trim() + " " + strRead.Trim();
        msg = msg.Trim();

        // Each chunk is logged as text under a padded "Pentra60:" label, matching the "Host:"
        // label that SendACK uses for outgoing bytes.
        dlMsgLog.GeneralLog("Pentra60:".PadLeft(15, ' ') + Util.HexString2Ascii(strRead));



        // A lone "05" opens a message: it is added to MsgData and acknowledged.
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

        // Text collected without a leading "05" is discarded, so a message joined partway through
        // is ignored until the next "05". This also clears msg, so a partial line is lost when no
        // message is open.
        if (!MsgData.StartsWith("05"))
        {
           
            MsgData = "";
            msg = "";

        }

        // The message is complete when it starts with "05" and ends with "04". MsgData ends with
        // "04" only if the "04" chunk just appended ended there.
        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
        {
         
            DataLog objLog = new DataLog();
            objLog.strPrefix = "Hex";
            objLog.GeneralLog(MsgData);

            GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
        
            // Insert clears MsgData before parsing, so the next "05" starts a fresh message.
            Insert(MsgData);
        }
    
    }
    #endregion

    #region Insert
    public void Insert(string Data)
    {

        try
        {
            MsgData = "";


            // Removes every "05" and "04" byte pair from the hex text, including the opening and
            // closing ones, then converts the rest to characters.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);

            // The text is split on CR LF. The loop skips the piece after the last CR LF.
            string[] strArr = Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < strArr.Length - 1; i++)
            {

                // Each line loses its first two and last three characters; a 12-character line
                // gives Substring(2, 7). A line shorter than five characters makes Substring
                // throw, and the catch logs it without saving anything.
                Data += strArr[i].Substring(2, strArr[i].Length - 5);
            }


            // The trimmed lines are joined and then split on CR, so a record broken across lines
            // is rejoined. The piece after the final CR is skipped.
            strArr = Data.Split('\r');


            string LabNo = "", strReading = "", strTest = "";

            Mac_Observation objMac = new Mac_Observation();

            for (int i = 0; i < strArr.Length - 1; i++)
            {
                if (strArr[i].StartsWith("P|"))
                {
                    // The fifth '|' field of a P record becomes the lab number for the R records
                    // that follow it.
                    LabNo = strArr[i].Split('|')[4].Trim();
                }
                else if (strArr[i].StartsWith("R|"))
                {
                    // For "R|1|^^^WBC|7.5", field 2 split on '^' gives "WBC" at index 3, and field
                    // 3 gives the reading "7.5". A record with fewer fields throws and ends
                    // parsing.
                    strTest = strArr[i].Split('|')[2].Split('^')[3].Trim();
                    strReading = strArr[i].Split('|')[3].Trim();

                    // Results that come before any P record get an empty LabNo.
                    objMac.LabNo = LabNo;

                    objMac.Machine = Machine;

                    objMac.Param = Machine + "_" + strTest;

                    objMac.Suffix = "";
                    objMac.Reading = strReading;

                    objMac.AddRecord();
                }
                else if (strArr[i].StartsWith("Q|"))
                {
                }
            }


            // Saves only when at least one R record was read.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }

        }
        catch (Exception ex)
        {
            // Logs the full base exception. Records collected before the failure are not saved,
            // because objMac is local.
            DataLog objLog = new DataLog();
            objLog.strPrefix = "Error";
            objLog.GeneralLog(ex.GetBaseException().ToString());
        }
    }
    #endregion

    #region sendMachineParam
    /// <summary>
    /// Builds an order for RequestCode from the rows of GlobalData.getOrder and keeps the text in
    /// sendData. It then writes only the opening byte "05".
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        _RequestCode = RequestCode;

        DataTable dtor = GlobalData.getOrder(RequestCode);

        StringBuilder sw = new StringBuilder();
        StringBuilder sbOBX = new StringBuilder();

        string strptname = "";
        string strpatientID = "";
        string strAge = "";
        int intAgeNo = 0;
        string strGender = "";



        // Each row adds one assay code. Patient fields are overwritten on every pass, so the last
        // row's patient details are the ones sent.
        for (int i = 0; i < dtor.Rows.Count; i++)
        {
            // Codes are joined with a backslash and none follows the last; for example, rows 12
            // and 15 give "!!!12\!!!15".
            if (dtor.Rows.Count - 1 != i)
                sbOBX.Append("!!!" + dtor.Rows[i]["AssayNo"].ToString() + "\\");
            else
                sbOBX.Append("!!!" + dtor.Rows[i]["AssayNo"].ToString());

            strptname = dtor.Rows[i]["Pname"].ToString().Replace(" ", "")+"!!";
            strpatientID = dtor.Rows[i]["PatientID"].ToString();
            strAge = dtor.Rows[i]["Age"].ToString().Replace("-", "");
            // Age with '-' removed is read as a yyyyMMdd number. Subtracting it from today's
            // yyyyMMdd number and dividing by 10000 keeps whole years; for example, a difference
            // of 339999 gives 33.
            intAgeNo = Util.GetInt(dtor.Rows[i]["Age"].ToString().Replace("-", ""));
            int intdob = Util.GetInt(System.DateTime.Now.ToString("yyyyMMdd"));
            intAgeNo = (intdob - intAgeNo) / 10000;
            strGender = dtor.Rows[i]["Gender"].ToString();

            // Only exactly "Male" maps to "M". Any other value, including an empty one, becomes
            // "F".
            if (strGender == "Male")
            {
                strGender = "M";
            }
            else
            {
                strGender = "F";
            }

        }

        // With no rows the order carries "!!!0", the patient text fields stay empty and the age
        // number stays 0.
        if (sbOBX.ToString() == "")
            sbOBX.Append("!!!0");

        // Records H, P, O, C and L each end in CR LF, except the last, which ends in CR only.
        sw.Append("H|\\!~|||LISHOST|||||||P|LIS2-A|" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
        sw.Append("P|1||"+strpatientID+"||"+strptname+"||"+strAge+"!"+ intAgeNo +"!Y|"+strGender+"|||||\r\n");
        sw.Append("O|1|" + RequestCode + "||" + sbOBX.ToString() + "|R|" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "|||||A||||Whole blood\r\n");
        sw.Append("C|1|L||G\r\n");
        sw.Append("L|1|N\r");

        sendData = "";
        sendData = sw.ToString();

        DataLog objLogger = new DataLog();

        objLogger.strPrefix = "Order";
        objLogger.GeneralLog(sendData);

        // Both are reset for each new order before the opening byte is written.
        Prefix = 1;
        isTransfer = true;

        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
            // Only the opening byte "05" is written here; the order text stays in sendData.
            byte[] buff = Util.HexStringToByteArray("05");
            port.Write(buff, 0, buff.Length);

            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }
   

    #endregion

    #region SendACK
    private void SendACK()
    {
        // Logs the outgoing byte under the "Host:" label before writing it to the port.
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] buff = Util.HexStringToByteArray("06");
        port.Write(buff, 0, buff.Length);
    }
    #endregion

}
