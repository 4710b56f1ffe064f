/*
 * Receives an analyser message over the shared serial port and sends an acknowledgement byte for
 * each chunk as it arrives. Hex text is collected across chunks until it forms a frame that starts
 * with 05 and ends with 04. Insert strips those markers, converts the rest to ASCII and splits it
 * into lines. It reads the lab number from a fixed line and a parameter and reading from each
 * result line, collects rows in one Mac_Observation and writes them in a single Insert call. The
 * msg field is shared by the receive handler and Insert, and both reset it.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;

public class XS800i_Lordania
{
    /// <summary>
    /// Starts as a fresh SerialPort but is replaced in load by the port that GlobalData owns. Only
    /// that instance has the handler attached.
    /// </summary>
    private SerialPort port = new SerialPort();
    /// <summary>
    /// Accumulates space-joined hex text from consecutive DataReceived events. It is cleared once a
    /// frame is passed to Insert, when the gathered text does not start with 05, and at the start
    /// of Insert.
    /// </summary>
    string msg = "";
    /// <summary>
    /// Set once in load from the app setting named Machine. Insert reads it through this.Machine
    /// because it declares a local of the same name.
    /// </summary>
    string Machine = "";
    string LabNo = "";
    string Param = "";
    string Reading = "";
    Mac_Observation objObs = new Mac_Observation();


    /// <summary>
    /// Sets the machine name before any message is parsed. Then it parses an empty message, which
    /// stores nothing, and attaches the receive handler.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        Insert("");

        // OpenPort is called before comPort is read, so port refers to the port GlobalData has
        // just opened.
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        // From here on, port_DataReceived runs on the serial port's event thread, separately from
        // the caller of load.
        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        // Events raised while the port is closed are ignored, so Read is never called on a closed
        // port.
        if (!port.IsOpen)
            return;

        // Reads exactly the bytes buffered at this moment. A frame may therefore arrive split over
        // several events, which is why msg accumulates.
        int bytes = port.BytesToRead;
        byte[] buffer = new byte[bytes];
        port.Read(buffer, 0, bytes);

        string data =  Util.ByteArrayToHexString(buffer).Trim();

        // The raw hex text and its ASCII rendering are both shown before any framing check, so
        // incomplete or discarded chunks are displayed too.
        GlobalData.DisplayData(data);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(data));

        // Each chunk is acknowledged as soon as it is read, whether or not it completes a frame.
        SendACK();

        // Chunks are joined with a single space, and the outer Trim keeps the joined text free of
        // a leading space when msg was empty.
        msg = msg.Trim() + " " + data.Trim();

        msg = msg.Trim(); 

        // When the gathered text does not begin with 05, everything so far is dropped. Example: a
        // chunk of 02 … arriving with msg empty is discarded, and gathering resumes only when a
        // chunk begins with 05.
        if (!msg.StartsWith("05"))
        {
            msg = "";
        }

        // The frame is complete only when the start marker and the end marker are both present.
        // msg is cleared afterwards so the next frame starts empty.
        if (msg.StartsWith("05") && msg.EndsWith("04"))
        {
            Insert(msg);
            msg = ""; 
        }
    }

    public void Insert(string Data)
    {
        StringBuilder str = new StringBuilder();
        str.Append("05 ");
        str.Append("02 31 48 7C 5C 5E 26 7C ");
        str.Append("7C 7C 58 53 5E 30 30 2D ");
        str.Append("32 32 5E 36 37 36 35 38 ");
        str.Append("5E 5E 5E 5E 30 35 33 34 ");
        str.Append("37 32 31 31 7C 7C 7C 7C ");
        str.Append("7C 7C 7C 7C 45 31 33 39 ");
        str.Append("34 2D 39 37 0D 03 36 33 ");
        str.Append("0D 0A 02 32 50 7C 31 7C ");
        str.Append("7C 7C 30 37 36 7C 5E 50 ");
        str.Append("20 4A 4F 4E 45 53 20 32 ");
        str.Append("35 5E 43 42 43 7C 7C 7C ");
        str.Append("55 0D 03 38 39 0D 0A 02 ");
        str.Append("33 43 7C 31 0D 03 33 33 ");
        str.Append("0D 0A 02 34 4F 7C 31 7C ");
        str.Append("7C 5E 5E 20 20 20 20 20 ");
        str.Append("20 20 31 36 30 32 31 36 ");
        str.Append("39 39 5E 4D 7C 5E 5E 5E ");
        str.Append("5E 57 42 43 5C 5E 5E 5E ");
        str.Append("5E 52 42 43 5C 5E 5E 5E ");
        str.Append("5E 48 47 42 5C 5E 5E 5E ");
        str.Append("5E 48 43 54 5C 5E 5E 5E ");
        str.Append("5E 4D 43 56 5C 5E 5E 5E ");
        str.Append("5E 4D 43 48 5C 5E 5E 5E ");
        str.Append("5E 4D 43 48 43 5C 5E 5E ");
        str.Append("5E 5E 50 4C 54 5C 5E 5E ");
        str.Append("5E 5E 4E 45 55 54 25 5C ");
        str.Append("5E 5E 5E 5E 4C 59 4D 50 ");
        str.Append("48 25 5C 5E 5E 5E 5E 4D ");
        str.Append("4F 4E 4F 25 5C 5E 5E 5E ");
        str.Append("5E 45 4F 25 5C 5E 5E 5E ");
        str.Append("5E 42 41 53 4F 25 5C 5E ");
        str.Append("5E 5E 5E 4E 45 55 54 23 ");
        str.Append("5C 5E 5E 5E 5E 4C 59 4D ");
        str.Append("50 48 23 5C 5E 5E 5E 5E ");
        str.Append("4D 4F 4E 4F 23 5C 5E 5E ");
        str.Append("5E 5E 45 4F 23 5C 5E 5E ");
        str.Append("5E 5E 42 41 53 4F 23 5C ");
        str.Append("5E 5E 5E 5E 52 44 57 2D ");
        str.Append("53 44 5C 5E 5E 5E 5E 52 ");
        str.Append("44 57 2D 43 56 5C 5E 5E ");
        str.Append("5E 5E 50 44 57 5C 5E 5E ");
        str.Append("5E 5E 4D 50 56 5C 5E 5E ");
        str.Append("5E 5E 50 2D 4C 43 52 5C ");
        str.Append("5E 5E 5E 5E 17 43 43 0D ");
        str.Append("0A 02 35 50 43 54 7C 7C ");
        str.Append("7C 7C 7C 7C 7C 4E 7C 7C ");
        str.Append("7C 7C 7C 7C 7C 7C 7C 7C ");
        str.Append("7C 7C 7C 7C 46 0D 03 45 ");
        str.Append("43 0D 0A 02 36 43 7C 31 ");
        str.Append("0D 03 33 36 0D 0A 02 37 ");
        str.Append("52 7C 31 7C 5E 5E 5E 5E ");
        str.Append("57 42 43 5E 31 7C 36 2E ");
        str.Append("36 34 7C 31 30 2A 33 2F ");
        str.Append("75 4C 7C 7C 4E 7C 7C 7C ");
        str.Append("7C 7C 7C 32 30 31 36 31 ");
        str.Append("31 30 35 31 34 34 31 33 ");
        str.Append("30 0D 03 30 34 0D 0A 02 ");
        str.Append("30 52 7C 32 7C 5E 5E 5E ");
        str.Append("5E 52 42 43 5E 31 7C 34 ");
        str.Append("2E 32 32 7C 31 30 2A 36 ");
        str.Append("2F 75 4C 7C 7C 4E 7C 7C ");
        str.Append("7C 7C 7C 7C 32 30 31 36 ");
        str.Append("31 31 30 35 31 34 34 31 ");
        str.Append("33 30 0D 03 46 34 0D 0A ");
        str.Append("02 31 52 7C 33 7C 5E 5E ");
        str.Append("5E 5E 48 47 42 5E 31 7C ");
        str.Append("31 32 2E 33 7C 67 2F 64 ");
        str.Append("4C 7C 7C 4E 7C 7C 7C 7C ");
        str.Append("7C 7C 32 30 31 36 31 31 ");
        str.Append("30 35 31 34 34 31 33 30 ");
        str.Append("0D 03 38 33 0D 0A 02 32 ");
        str.Append("52 7C 34 7C 5E 5E 5E 5E ");
        str.Append("48 43 54 5E 31 7C 33 38 ");
        str.Append("2E 36 7C 25 7C 7C 4E 7C ");
        str.Append("7C 7C 7C 7C 7C 32 30 31 ");
        str.Append("36 31 31 30 35 31 34 34 ");
        str.Append("31 33 30 0D 03 37 44 0D ");
        str.Append("0A 02 33 52 7C 35 7C 5E ");
        str.Append("5E 5E 5E 4D 43 56 5E 31 ");
        str.Append("7C 39 31 2E 35 7C 66 4C ");
        str.Append("7C 7C 4E 7C 7C 7C 7C 7C ");
        str.Append("7C 32 30 31 36 31 31 30 ");
        str.Append("35 31 34 34 31 33 30 0D ");
        str.Append("03 31 31 0D 0A 02 34 52 ");
        str.Append("7C 36 7C 5E 5E 5E 5E 4D ");
        str.Append("43 48 5E 31 7C 32 39 2E ");
        str.Append("31 7C 70 67 7C 7C 4E 7C ");
        str.Append("7C 7C 7C 7C 7C 32 30 31 ");
        str.Append("36 31 31 30 35 31 34 34 ");
        str.Append("31 33 30 0D 03 32 37 0D ");
        str.Append("0A 02 35 52 7C 37 7C 5E ");
        str.Append("5E 5E 5E 4D 43 48 43 5E ");
        str.Append("31 7C 33 31 2E 39 7C 67 ");
        str.Append("2F 64 4C 7C 7C 4E 7C 7C ");
        str.Append("7C 7C 7C 7C 32 30 31 36 ");
        str.Append("31 31 30 35 31 34 34 31 ");
        str.Append("33 30 0D 03 44 43 0D 0A ");
        str.Append("02 36 52 7C 38 7C 5E 5E ");
        str.Append("5E 5E 50 4C 54 5E 31 7C ");
        str.Append("31 32 30 7C 31 30 2A 33 ");
        str.Append("2F 75 4C 7C 7C 57 7C 7C ");
        str.Append("7C 7C 7C 7C 32 30 31 36 ");
        str.Append("31 31 30 35 31 34 34 31 ");
        str.Append("33 30 0D 03 45 43 0D 0A ");
        str.Append("02 37 52 7C 39 7C 5E 5E ");
        str.Append("5E 5E 4E 45 55 54 25 5E ");
        str.Append("31 7C 38 37 2E 39 7C 25 ");
        str.Append("7C 7C 48 7C 7C 7C 7C 7C ");
        str.Append("7C 32 30 31 36 31 31 30 ");
        str.Append("35 31 34 34 31 33 30 0D ");
        str.Append("03 30 41 0D 0A 02 30 52 ");
        str.Append("7C 31 30 7C 5E 5E 5E 5E ");
        str.Append("4C 59 4D 50 48 25 5E 31 ");
        str.Append("7C 38 2E 31 7C 25 7C 7C ");
        str.Append("4C 7C 7C 7C 7C 7C 7C 32 ");
        str.Append("30 31 36 31 31 30 35 31 ");
        str.Append("34 34 31 33 30 0D 03 33 ");
        str.Append("45 0D 0A 02 31 52 7C 31 ");
        str.Append("31 7C 5E 5E 5E 5E 4D 4F ");
        str.Append("4E 4F 25 5E 31 7C 33 2E ");
        str.Append("38 7C 25 7C 7C 4E 7C 7C ");
        str.Append("7C 7C 7C 7C 32 30 31 36 ");
        str.Append("31 31 30 35 31 34 34 31 ");
        str.Append("33 30 0D 03 46 33 0D 0A ");
        str.Append("02 32 52 7C 31 32 7C 5E ");
        str.Append("5E 5E 5E 45 4F 25 5E 31 ");
        str.Append("7C 30 2E 30 7C 25 7C 7C ");
        str.Append("4E 7C 7C 7C 7C 7C 7C 32 ");
        str.Append("30 31 36 31 31 30 35 31 ");
        str.Append("34 34 31 33 30 0D 03 34 ");
        str.Append("35 0D 0A 02 33 52 7C 31 ");
        str.Append("33 7C 5E 5E 5E 5E 42 41 ");
        str.Append("53 4F 25 5E 31 7C 30 2E ");
        str.Append("32 7C 25 7C 7C 4E 7C 7C ");
        str.Append("7C 7C 7C 7C 32 30 31 36 ");
        str.Append("31 B1 68 42 39 0D 0A 02 ");
        str.Append("35 52 7C 31 35 7C 5E 5E ");
        str.Append("5E 5E 4C 59 4D 50 48 23 ");
        str.Append("5E 31 7C 30 2E 35 34 7C ");
        str.Append("31 30 2A 33 2F 75 4C 7C ");
        str.Append("7C 4C 7C 7C 7C 7C 7C 7C ");
        str.Append("32 30 31 36 31 31 30 35 ");
        str.Append("31 34 34 31 33 30 0D 03 ");
        str.Append("46 46 0D 0A 02 36 52 7C ");
        str.Append("31 36 7C 5E 5E 5E 5E 4D ");
        str.Append("4F 4E 4F 23 5E 31 7C 30 ");
        str.Append("2E 32 35 7C 31 30 2A 33 ");
        str.Append("2F 75 4C 7C 7C 4E 7C 7C ");
        str.Append("7C 7C 7C 7C 32 30 31 36 ");
        str.Append("31 31 30 35 31 34 34 31 ");
        str.Append("33 30 0D 03 42 30 0D 0A ");
        str.Append("02 37 52 7C 31 37 7C 5E ");
        str.Append("5E 5E 5E 45 4F 23 5E 31 ");
        str.Append("7C 30 2E 30 30 7C 31 30 ");
        str.Append("2A 33 2F 75 4C 7C 7C 4E ");
        str.Append("7C 7C 7C 7C 7C 7C 32 30 ");
        str.Append("31 36 31 31 30 35 31 34 ");
        str.Append("34 31 33 30 0D 03 30 36 ");
        str.Append("0D 0A 02 30 52 7C 31 38 ");
        str.Append("7C 5E 5E 5E 5E 42 41 53 ");
        str.Append("4F 23 5E 31 7C 30 2E 30 ");
        str.Append("31 7C 31 30 2A 33 2F 75 ");
        str.Append("4C 7C 7C 4E 7C 7C 7C 7C ");
        str.Append("7C 7C 32 30 31 36 31 31 ");
        str.Append("30 35 31 34 34 31 33 30 ");
        str.Append("0D 03 39 32 0D 0A 02 31 ");
        str.Append("52 7C 31 39 7C 5E 5E 5E ");
        str.Append("5E 52 44 57 2D 53 44 5E ");
        str.Append("31 7C 34 35 2E 34 7C 66 ");
        str.Append("4C 7C 7C 4E 7C 7C 7C 7C ");
        str.Append("7C 7C 32 30 31 36 31 31 ");
        str.Append("30 35 31 34 34 31 33 30 ");
        str.Append("0D 03 30 44 0D 0A 02 32 ");
        str.Append("52 7C 32 30 7C 5E 5E 5E ");
        str.Append("5E 52 44 57 2D 43 56 5E ");
        str.Append("31 7C 31 34 2E 31 7C 25 ");
        str.Append("7C 7C 4E 7C 7C 7C 7C 7C ");
        str.Append("7C 32 30 31 36 31 31 30 ");
        str.Append("35 31 34 34 31 33 30 0D ");
        str.Append("03 37 34 0D 0A 02 33 52 ");
        str.Append("7C 32 31 7C 5E 5E 5E 5E ");
        str.Append("50 44 57 5E 31 7C 2D 2D ");
        str.Append("2D 2D 7C 66 4C 7C 7C 41 ");
        str.Append("7C 7C 7C 7C 7C 7C 32 30 ");
        str.Append("31 36 31 31 30 35 31 34 ");
        str.Append("34 31 33 30 0D 03 31 45 ");
        str.Append("0D 0A 02 34 52 7C 32 32 ");
        str.Append("7C 5E 5E 5E 5E 4D 50 56 ");
        str.Append("5E 31 7C 2D 2D 2D 2D 7C ");
        str.Append("66 4C 7C 7C 41 7C 7C 7C ");
        str.Append("7C 7C 7C 32 30 31 36 31 ");
        str.Append("31 30 35 31 34 34 31 33 ");
        str.Append("30 0D 03 32 38 0D 0A 02 ");
        str.Append("35 52 7C 32 33 7C 5E 5E ");
        str.Append("5E 5E 50 2D 4C 43 52 5E ");
        str.Append("31 7C 2D 2D 2D 2D 7C 25 ");
        str.Append("7C 7C 41 7C 7C 7C 7C 7C ");
        str.Append("7C 32 30 31 36 31 31 30 ");
        str.Append("35 31 34 34 31 33 30 0D ");
        str.Append("03 30 38 0D 0A 02 36 52 ");
        str.Append("7C 32 34 7C 5E 5E 5E 5E ");
        str.Append("50 43 54 5E 31 7C 2D 2D ");
        str.Append("2D 2D 7C 25 7C 7C 41 7C ");
        str.Append("7C 7C 7C 7C 7C 32 30 31 ");
        str.Append("36 31 31 30 35 31 34 34 ");
        str.Append("31 33 30 0D 03 39 33 0D ");
        str.Append("0A 02 37 52 7C 32 35 7C ");
        str.Append("5E 5E 5E 5E 4C 79 6D 70 ");
        str.Append("68 6F 70 65 6E 69 61 7C ");
        str.Append("7C 7C 7C 41 7C 7C 7C 7C ");
        str.Append("7C 7C 32 30 31 36 31 31 ");
        str.Append("30 35 31 34 34 31 33 30 ");
        str.Append("0D 03 43 43 0D 0A 02 30 ");
        str.Append("52 7C 32 36 7C 5E 5E 5E ");
        str.Append("5E 50 4C 54 5F 41 62 6E ");
        str.Append("5F 44 69 73 74 72 69 62 ");
        str.Append("75 74 69 6F 6E 7C 7C 7C ");
        str.Append("7C 41 7C 7C 7C 7C 7C 7C ");
        str.Append("32 30 31 36 31 31 30 35 ");
        str.Append("31 34 34 31 33 30 0D 03 ");
        str.Append("46 46 0D 0A 02 31 52 7C ");
        str.Append("32 37 7C 5E 5E 5E 5E 42 ");
        str.Append("6C 61 73 74 73 3F 7C 30 ");
        str.Append("7C 7C 7C 7C 7C 7C 7C 7C ");
        str.Append("7C 32 30 31 36 31 31 30 ");
        str.Append("35 31 34 34 31 33 30 0D ");
        str.Append("03 44 39 0D 0A 02 32 52 ");
        str.Append("7C 32 38 7C 5E 5E 5E 5E ");
        str.Append("49 6D 6D 61 74 75 72 65 ");
        str.Append("5F 47 72 61 6E 3F 7C 32 ");
        str.Append("30 7C 7C 7C 7C 7C 7C 7C ");
        str.Append("7C 7C 32 30 31 36 31 31 ");
        str.Append("30 35 31 34 34 31 33 30 ");
        str.Append("0D 03 43 46 0D 0A 02 33 ");
        str.Append("52 7C 32 39 7C 5E 5E 5E ");
        str.Append("5E 4C 65 66 74 5F 53 68 ");
        str.Append("69 66 74 3F 7C 31 30 7C ");
        str.Append("7C 7C 7C 7C 7C 7C 7C 7C ");
        str.Append("32 30 31 36 31 31 30 35 ");
        str.Append("31 34 34 31 33 30 0D 03 ");
        str.Append("38 44 0D 0A 02 34 52 7C ");
        str.Append("33 30 7C 5E 5E 5E 5E 4E ");
        str.Append("5F F1 F1 F1 F1 F1 C9 30 ");
        str.Append("31 36 31 31 30 35 31 34 ");
        str.Append("34 31 33 30 0D 03 42 33 ");
        str.Append("0D 0A 02 36 52 7C 33 32 ");
        str.Append("7C 5E 5E 5E 5E 41 62 6E ");
        str.Append("5F 4C 79 6D 70 68 6F 3F ");
        str.Append("7C 30 7C 7C 7C 7C 7C 7C ");
        str.Append("7C 7C 7C 32 30 31 36 31 ");
        str.Append("31 30 35 31 34 34 31 33 ");
        str.Append("30 0D 03 35 41 0D 0A 02 ");
        str.Append("37 52 7C 33 33 7C 5E 5E ");
        str.Append("5E 5E 52 42 43 5F 41 67 ");
        str.Append("67 6C 75 74 69 6E 61 74 ");
        str.Append("69 6F 6E 3F 7C 37 30 7C ");
        str.Append("7C 7C 7C 7C 7C 7C 7C 7C ");
        str.Append("32 30 31 36 31 31 30 35 ");
        str.Append("31 34 34 31 33 30 0D 03 ");
        str.Append("33 36 0D 0A 02 30 52 7C ");
        str.Append("33 34 7C 5E 5E 5E 5E 54 ");
        str.Append("75 72 62 69 64 69 74 79 ");
        str.Append("2F 48 47 42 5F 49 6E 74 ");
        str.Append("65 72 66 65 72 65 6E 63 ");
        str.Append("65 3F 7C 38 30 7C 7C 7C ");
        str.Append("7C 7C 7C 7C 7C 7C 32 30 ");
        str.Append("31 36 31 31 30 35 31 34 ");
        str.Append("34 31 33 30 0D 03 39 45 ");
        str.Append("0D 0A 02 31 52 7C 33 35 ");
        str.Append("7C 5E 5E 5E 5E 49 72 6F ");
        str.Append("6E 5F 44 65 66 69 63 69 ");
        str.Append("65 6E 63 79 3F 7C 38 30 ");
        str.Append("7C 7C 7C 7C 7C 7C 7C 7C ");
        str.Append("7C 32 30 31 36 31 31 30 ");
        str.Append("35 31 34 34 31 33 30 0D ");
        str.Append("03 39 31 0D 0A 02 32 52 ");
        str.Append("7C 33 36 7C 5E 5E 5E 5E ");
        str.Append("48 47 42 5F 44 65 66 65 ");
        str.Append("63 74 3F 7C 38 30 7C 7C ");
        str.Append("7C 7C 7C 7C 7C 7C 7C 32 ");
        str.Append("30 31 36 31 31 30 35 31 ");
        str.Append("34 34 31 33 30 0D 03 32 ");
        str.Append("34 0D 0A 02 33 52 7C 33 ");
        str.Append("37 7C 5E 5E 5E 5E 46 72 ");
        str.Append("61 67 6D 65 6E 74 73 3F ");
        str.Append("7C 32 30 7C 7C 7C 7C 7C ");
        str.Append("7C 7C 7C 7C 32 30 31 36 ");
        str.Append("31 31 30 35 31 34 34 31 ");
        str.Append("33 30 0D 03 34 43 0D 0A ");
        str.Append("02 34 52 7C 33 38 7C 5E ");
        str.Append("5E 5E 5E 50 52 42 43 3F ");
        str.Append("7C 30 7C 7C 7C 7C 7C 7C ");
        str.Append("7C 7C 7C 32 30 31 36 31 ");
        str.Append("31 30 35 31 34 34 31 33 ");
        str.Append("30 0D 03 39 43 0D 0A 02 ");
        str.Append("35 52 7C 33 39 7C 5E 5E ");
        str.Append("5E 5E 50 4C 54 5F 43 6C ");
        str.Append("75 6D 70 73 3F 7C 36 30 ");
        str.Append("7C 7C 7C 7C 7C 7C 7C 7C ");
        str.Append("7C 32 30 31 36 31 31 30 ");
        str.Append("35 31 34 34 31 33 30 0D ");
        str.Append("03 37 30 0D 0A 02 36 52 ");
        str.Append("7C 34 30 7C 5E 5E 5E 5E ");
        str.Append("41 43 54 49 4F 4E 5F 4D ");
        str.Append("45 53 53 41 47 45 5F 44 ");
        str.Append("65 6C 74 61 7C 7C 7C 7C ");
        str.Append("41 7C 7C 7C 7C 7C 7C 32 ");
        str.Append("30 31 36 31 31 30 35 31 ");
        str.Append("34 34 31 33 30 0D 03 41 ");
        str.Append("44 0D 0A 02 37 52 7C 34 ");
        str.Append("31 7C 5E 5E 5E 5E 50 6F ");
        str.Append("73 69 74 69 76 65 5F 44 ");
        str.Append("69 66 66 7C 7C 7C 7C 41 ");
        str.Append("7C 7C 7C 7C 7C 7C 32 30 ");
        str.Append("31 36 31 31 30 35 31 34 ");
        str.Append("34 31 33 30 0D 03 36 46 ");
        str.Append("0D 0A 02 30 52 7C 34 32 ");
        str.Append("7C 5E 5E 5E 5E 50 6F 73 ");
        str.Append("69 74 69 76 65 5F 4D 6F ");
        str.Append("72 70 68 7C 7C 7C 7C 41 ");
        str.Append("7C 7C 7C 7C 7C 7C 32 30 ");
        str.Append("31 36 31 31 30 35 31 34 ");
        str.Append("34 31 33 30 0D 03 46 36 ");
        str.Append("0D 0A 02 31 52 7C 34 33 ");
        str.Append("7C 5E 5E 5E 5E 53 43 41 ");
        str.Append("54 5F 44 49 46 46 7C 50 ");
        str.Append("4E 47 26 52 26 32 30 31 ");
        str.Append("36 31 31 30 35 26 52 26 ");
        str.Append("32 30 31 36 5F 31 31 5F ");
        str.Append("30 35 5F 31 34 5F 34 31 ");
        str.Append("5F 31 36 30 32 31 36 39 ");
        str.Append("39 5F 44 49 46 46 2E 50 ");
        str.Append("4E 47 7C 7C 7C 4E 7C 7C ");
        str.Append("7C 7C 7C 7C 32 30 31 36 ");
        str.Append("31 31 30 35 31 34 34 31 ");
        str.Append("33 30 0D 03 30 33 0D 0A ");
        str.Append("02 32 52 7C 34 34 7C 5E ");
        str.Append("5E 5E 5E 44 49 53 54 5F ");
        str.Append("52 42 43 7C 50 4E 47 26 ");
        str.Append("52 26 32 30 31 36 31 31 ");
        str.Append("30 35 26 52 26 32 30 31 ");
        str.Append("36 5F 31 31 5F 30 35 5F ");
        str.Append("31 34 5F 34 31 5F 31 36 ");
        str.Append("30 32 31 36 39 39 5F 52 ");
        str.Append("42 43 2E 50 4E 47 7C 7C ");
        str.Append("7C 4E 7C 7C 7C 7C 7C 7C ");
        str.Append("32 30 31 36 31 31 30 35 ");
        str.Append("31 34 34 31 33 30 0D 03 ");
        str.Append("38 41 0D 0A 02 33 52 7C ");
        str.Append("34 35 7C 5E 5E 5E 5E 44 ");
        str.Append("49 53 54 5F 50 4C 54 7C ");
        str.Append("50 4E 47 26 52 26 32 30 ");
        str.Append("31 36 31 31 30 35 26 52 ");
        str.Append("26 32 30 31 36 5F 31 31 ");
        str.Append("5F 30 35 5F 31 34 5F 34 ");
        str.Append("31 5F 31 36 30 32 31 36 ");
        str.Append("39 39 5F 50 4C 54 2E 50 ");
        str.Append("4E 47 7C 7C 7C 4E 7C 7C ");
        str.Append("7C 7C 7C 7C 32 30 31 36 ");
        str.Append("31 31 30 35 31 34 34 31 ");
        str.Append("33 30 0D 03 42 45 0D 0A ");
        str.Append("02 34 4C 7C 31 7C 4E 0D ");
        str.Append("03 30 37 0D 0A 04 ");

        try
        {
            // Clearing msg here as well means the handler starts a new frame even though it also
            // clears msg after this call returns.
            msg = "";

            // Every occurrence of the text 05 and 04 is removed from the hex text, not only the
            // first and last marker, before it is converted.
            Data = Data.Replace("05", "").Replace("04", "").Trim();

            // The remaining hex pairs become ASCII text, in which line feeds separate the records
            // that the indexes below rely on.
            Data = Util.HexString2Ascii(Data);

            // Elements keep any carriage return that comes before a line feed. Contains and the
            // trimmed lab number are not affected by it.
            string[] lines = Data.Split('\n'); 


            // These locals hide the fields of the same names. Suffix is never assigned again, so
            // every record gets an empty suffix.
            string LabNo = "" , Param = "" , Reading = "" , Machine = "" , Suffix = ""  ; 

            // The lab number is the third '^' part of the fourth '|' field on line index 3.
            // Example: "a|b|c|x^y^ 12 ^z" gives "x^y^ 12 ^z", then " 12 ", then "12" after Trim.
            LabNo = lines[3].Split('|')[3].Split('^')[2].Trim(); 


            // One observation object collects every row of the frame, so the database write below
            // happens once per frame.
            Mac_Observation objObs = new Mac_Observation();

            // There is no check on lines.Length, so the message needs at least 30 elements.
            // Otherwise lines[i] throws, the empty catch swallows the exception, and the Insert
            // call after the loop is never reached.
            for (int i = 6; i < 30; i++)
            {
                // Only lines containing the text R| are read as results. Other record lines in the
                // range are skipped.
                if (lines[i].Contains("R|"))
                {
                    // The parameter name is the fifth '^' part of the third '|' field. Example:
                    // "R|1|^^^^X^1|5.2|" gives "^^^^X^1" and then "X".
                    Param = lines[i].Split('|')[2].Split('^')[4];

                    // The reading is the fourth '|' field taken as it stands, "5.2" in the example
                    // above, without trimming or converting it to a number.
                    Reading = lines[i].Split('|')[3];

                    objObs.LabNo = LabNo;
                    objObs.Machine = this.Machine;
                    // The machine name is used as a prefix, so with Machine "M1" the parameter X
                    // is stored as "M1_X".
                    objObs.Param = this.Machine + "_" + Param;
                    objObs.Suffix = Suffix;
                    objObs.Reading = Reading;

                    // If the lab number is empty, no row is added for any line, and Rows.Count
                    // stays zero so nothing is written.
                    if (LabNo != "" )
                    {

                        // A reading of exactly "----" is treated as no value and produces no row.
                        // Any other text, including an empty string, is added.
                        if (objObs.Reading != "----")
                            objObs.AddRecord();


                    }
                } 
            }
            // The write happens only when at least one row was collected, so a frame without
            // usable results causes no database call.
            if (objObs.dtRecord.Rows.Count > 0)
                objObs.Insert();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Sends the single byte given by the hex text 06 on the shared port. The receive handler calls
    /// it once per chunk.
    /// </summary>
    void SendACK()
    {
        byte[] ACK = Util.HexStringToByteArray("06");
        port.Write(ACK, 0, ACK.Length);
    }
}
