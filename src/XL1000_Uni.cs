/*
 * Receives hex text from the shared serial port, shows it, and acknowledges every chunk with a 06
 * byte. It collects the chunks in msg until they form one message that starts with 05 and ends
 * with 04. A complete message goes to Insert, which converts it back to text and splits it into
 * carriage-return segments with '~'-separated fields. Insert then stores one observation per
 * result segment under the sample id of the most recent order segment. load must run first: it
 * reads the machine name and attaches the receive handler to the port that GlobalData opens.
 */
using System;
using System.Text;


/* Logics using the Class
  XL1000_Uni objXL1000_Uni = new XL1000_Uni();
  objXL1000_Uni.load();
 
 */
public class XL1000_Uni
{

    /// <summary>
    /// load replaces this with GlobalData.comPort, and both the handler and SendACK read from and
    /// write to that shared port.
    /// </summary>
    System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();
    /// <summary>
    /// Hex byte pairs collected across DataReceived events, separated by single spaces. It is
    /// cleared when it does not start with 05, or after a full 05…04 message has been passed to
    /// Insert.
    /// </summary>
    string msg = "";
    /// <summary>
    /// Read from the "Machine" app setting in load and put in front of every stored parameter name.
    /// </summary>
    string Machine = "";
    string LabNo = "";
    string Param = "";
    string Reading = "";
    Mac_Observation objObs = new Mac_Observation();

    /// <summary>
    /// Must run before any data can be handled, because the handler is only attached here.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        Insert("");
        // The port is opened through GlobalData and taken from it afterwards, so this class uses
        // whatever port that shared object exposes.
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        // SerialPort raises DataReceived on a secondary thread, so port_DataReceived and the
        // Insert it calls run off the caller's thread.
        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
    }
    /// <summary>
    /// Handles one burst of incoming bytes. A message may span several events, which is why the
    /// text is collected in msg rather than parsed per event.
    /// </summary>
    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {            
        if (!port.IsOpen)
            return;

        // Reads exactly the bytes buffered at this moment; more bytes of the same message may
        // arrive in a later event.
        int n = port.BytesToRead;
        byte[] buf = new byte[n];
        port.Read(buf, 0, n);
        // The checks below compare against space-separated hex pairs such as "05" and "04",
        // matching the layout of this text.
        string MsgData = Util.ByteArrayToHexString(buf).Trim();
        GlobalData.DisplayData(MsgData);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(MsgData));
        // Every chunk is acknowledged before it is checked, including chunks that are then thrown
        // away.
        SendACK();

        // Trace: a chunk "05" followed by a chunk "02 31 … 04" gives msg "05 02 31 … 04", which
        // then passes both tests below.
        msg = msg.Trim() + " " + MsgData.Trim();
        msg = msg.Trim();

        // A chunk that arrives while msg is empty and does not begin with 05 is dropped here, so
        // stray bytes between messages never build up.
        if (!msg.StartsWith("05"))
        {
            // Reset
            msg = "";
        }

        // When the joined text has both ends, the whole message is parsed and the buffer starts
        // empty for the next 05.
        if (msg.StartsWith("05") && msg.EndsWith("04"))
        {
            Insert(msg);
            msg = "";
        }

    }


    /// <summary>
    /// Parses one complete message given as spaced hex text. Errors are swallowed, so a bad message
    /// stores nothing and reports nothing.
    /// </summary>
    public void Insert(string Data)
    {
        StringBuilder sbHex = new StringBuilder();

        sbHex.Append("05 ");
        sbHex.Append("02 31 48 7E 60 5E 26 7E ");
        sbHex.Append("7E 7E 7E 7E 7E 7E 7E 7E ");
        sbHex.Append("7E 50 7E 45 20 31 33 39 ");
        sbHex.Append("34 2D 39 37 7E 32 30 31 ");
        sbHex.Append("36 31 32 32 37 31 33 35 ");
        sbHex.Append("32 34 30 0D 50 7E 31 7E ");
        sbHex.Append("30 7E 7E 7E 7E 7E 7E 55 ");
        sbHex.Append("7E 7E 7E 7E 7E 7E 7E 7E ");
        sbHex.Append("30 7E 30 0D 4F 7E 31 7E ");
        sbHex.Append("31 30 30 30 30 38 33 35 ");
        sbHex.Append("2D 46 7E 7E 5E 5E 5E 4E ");
        sbHex.Append("61 60 5E 5E 5E 4B 60 5E ");
        sbHex.Append("5E 5E 43 6C 7E 7E 7E 7E ");
        sbHex.Append("7E 7E 7E 7E 7E 7E 7E 53 ");
        sbHex.Append("45 52 55 4D 0D 52 7E 31 ");
        sbHex.Append("7E 5E 5E 5E 43 6C 7E 31 ");
        sbHex.Append("31 32 2E 34 35 7E 6D 6D ");
        sbHex.Append("6F 6C 2F 6C 7E 5E 44 45 ");
        sbHex.Append("46 41 55 4C 54 7E 41 7E ");
        sbHex.Append("4E 7E 46 7E 7E 7E 7E 32 ");
        sbHex.Append("30 31 36 31 32 32 37 31 ");
        sbHex.Append("33 31 37 34 31 0D 43 7E ");
        sbHex.Append("31 7E 49 7E 49 6E 73 74 ");
        sbHex.Append("72 75 6D 65 6E 74 20 46 ");
        sbHex.Append("6C 61 67 20 41 2C 48 0D ");
        sbHex.Append("52 7E 32 7E 5E 5E 5E 4B ");
        sbHex.Append("7E 31 32 2E 35 30 7E 6D ");
        sbHex.Append("6D 6F 6C 2F 6C 7E 5E 44 ");
        sbHex.Append("45 46 41 55 4C 54 7E 3E ");
        sbHex.Append("7E 4E 7E 46 7E 7E 7E 7E ");
        sbHex.Append("32 30 31 36 31 32 32 37 ");
        sbHex.Append("31 33 31 37 34 31 0D 43 ");
        sbHex.Append("7E 31 7E 49 7E 49 6E 73 ");
        sbHex.Append("74 72 75 6D 65 6E 74 20 ");
        sbHex.Append("46 6C 61 67 20 3E 0D 52 ");
        sbHex.Append("7E 33 7E 5E 5E 5E 4E 61 ");
        sbHex.Append("7E 31 35 39 2E 32 34 7E ");
        sbHex.Append("6D 6D 6F 6C 2F 6C 7E 5E ");
        sbHex.Append("44 45 46 41 55 4C 54 7E ");
        sbHex.Append("41 7E 4E 7E 46 7E 7E 7E ");
        sbHex.Append("7E 32 30 31 36 31 32 32 ");
        sbHex.Append("37 31 33 31 37 34 31 0D ");
        sbHex.Append("43 7E 31 7E 49 7E 49 6E ");
        sbHex.Append("73 74 72 75 6D 65 6E 74 ");
        sbHex.Append("20 46 6C 61 67 20 41 2C ");
        sbHex.Append("48 0D 4C 7E 31 7E 4E 0D ");
        sbHex.Append("03 37 46 0D 0A 04 ");

        sbHex.Append("05 ");
        sbHex.Append("02 31 48 7E 60 5E 26 7E ");
        sbHex.Append("7E 7E 7E 7E 7E 7E 7E 7E ");
        sbHex.Append("7E 50 7E 45 20 31 33 39 ");
        sbHex.Append("34 2D 39 37 7E 32 30 31 ");
        sbHex.Append("36 31 32 32 37 31 33 35 ");
        sbHex.Append("32 35 39 0D 50 7E 31 7E ");
        sbHex.Append("30 7E 7E 7E 7E 7E 7E 55 ");
        sbHex.Append("7E 7E 7E 7E 7E 7E 7E 7E ");
        sbHex.Append("30 7E 30 0D 4F 7E 31 7E ");
        sbHex.Append("31 30 30 30 30 38 34 37 ");
        sbHex.Append("7E 7E 5E 5E 5E 43 6C 60 ");
        sbHex.Append("5E 5E 5E 4E 61 60 5E 5E ");
        sbHex.Append("5E 4B 7E 7E 7E 7E 7E 7E ");
        sbHex.Append("7E 7E 7E 7E 7E 53 45 52 ");
        sbHex.Append("55 4D 0D 52 7E 31 7E 5E ");
        sbHex.Append("5E 5E 43 6C 7E 31 31 33 ");
        sbHex.Append("2E 36 31 7E 6D 6D 6F 6C ");
        sbHex.Append("2F 6C 7E 5E 44 45 46 41 ");
        sbHex.Append("55 4C 54 7E 41 7E 4E 7E ");
        sbHex.Append("46 7E 7E 7E 7E 32 30 31 ");
        sbHex.Append("36 31 32 32 37 31 33 31 ");
        sbHex.Append("38 33 30 0D 43 7E 31 7E ");
        sbHex.Append("49 7E 49 6E 73 74 72 75 ");
        sbHex.Append("6D 65 6E 74 20 46 6C 61 ");
        sbHex.Append("67 20 41 2C 48 0D 52 7E ");
        sbHex.Append("32 7E 5E 5E 5E 4B 7E 34 ");
        sbHex.Append("2E 33 30 7E 6D 6D 6F 6C ");
        sbHex.Append("2F 6C 7E 5E 44 45 46 41 ");
        sbHex.Append("55 4C 54 7E 41 7E 4E 7E ");
        sbHex.Append("46 7E 7E 7E 7E 32 30 31 ");
        sbHex.Append("36 31 32 32 37 31 33 31 ");
        sbHex.Append("38 33 30 0D 43 7E 31 7E ");
        sbHex.Append("49 7E 49 6E 73 74 72 75 ");
        sbHex.Append("6D 65 6E 74 20 46 6C 61 ");
        sbHex.Append("67 20 41 0D 52 7E 33 7E ");
        sbHex.Append("5E 5E 5E 4E 61 7E 31 34 ");
        sbHex.Append("36 2E 31 36 7E 6D 6D 6F ");
        sbHex.Append("6C 2F 6C 7E 5E 44 45 46 ");
        sbHex.Append("41 55 4C 54 7E 41 7E 4E ");
        sbHex.Append("7E 46 7E 7E 7E 7E 32 30 ");
        sbHex.Append("31 36 31 32 32 37 31 33 ");
        sbHex.Append("31 38 33 30 0D 43 7E 31 ");
        sbHex.Append("7E 49 7E 49 6E 73 74 72 ");
        sbHex.Append("75 6D 65 6E 74 20 46 6C ");
        sbHex.Append("61 67 20 41 2C 48 0D 4C ");
        sbHex.Append("7E 31 7E 4E 0D 03 45 37 ");
        sbHex.Append("0D 0A 04 ");

        try
        {
            // Clearing msg here also drops any partial message the receive handler is holding when
            // Insert is called directly.
            msg=  "";
            // Removes every 05 and 04 byte token, including the framing bytes at both ends, before
            // the remaining hex pairs are turned into characters.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] RealLine = Data.Split('\n');
            // Segments are split on carriage return. Because the loop stops at Length - 1, the
            // text after the last carriage return is never examined.
            RealLine = Data.Split('\r');

            // These locals hide the fields of the same names. LabNo keeps its value across
            // iterations, so each result is tied to the most recent order segment.
            string LabNo = ""; string Param = ""; string Reading = "";
            // A single observation object is reused: its properties are overwritten before each
            // AddRecord, and the rows gathered in dtRecord are written by one Insert after the
            // loop.
            Mac_Observation objXL1000 = new Mac_Observation();

            for (int i = 0; i < RealLine.Length - 1; i++)
            {
                // Field 2 up to its first '^' is taken, e.g. "O~1~ABC^X" gives "ABC".
                if (RealLine[i].Contains("O~"))
                {
                    //Sample Id
                    LabNo = RealLine[i].Split('~')[2].Split('^')[0].Trim();
                }

                if (RealLine[i].Contains("R~"))
                {

                    // The parameter is component 3 of field 2 and the reading is field 3, so
                    // "R~2~^^^XY~4.2~…" gives Param "XY" and Reading "4.2". A segment with fewer
                    // parts throws, which ends the whole parse.
                    Param = RealLine[i].Split('~')[2].Split('^')[3].Trim();
                    Reading = RealLine[i].Split('~')[3].Trim();

                    // Parameter Value
                    objXL1000.LabNo = LabNo;
                    objXL1000.Machine = Machine;
                    // Stored name is the machine name, an underscore and the parameter, e.g.
                    // "M1_XY".
                    objXL1000.Param = Machine + "_" + Param;
                    objXL1000.Suffix = "";
                    objXL1000.Reading = Reading;

                    // Results that arrive before any order segment (empty LabNo) and readings of
                    // "----" are not recorded.
                    if (LabNo != "")
                    {
                        if (objXL1000.Reading != "----")
                            objXL1000.AddRecord();
                    }

                }

            }

            // Nothing is written when no row qualified. An exception inside the loop jumps past
            // this line to the empty catch, so none of that message's rows are written.
            if (objXL1000.dtRecord.Rows.Count > 0)
                  objXL1000.Insert();

        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Writes the single byte 06 to the port; the receive handler calls it once for each chunk it
    /// reads.
    /// </summary>
    private void SendACK()
    {
        byte[] buf = Util.HexStringToByteArray("06");
        port.Write(buf, 0, buf.Length);
    }
}
