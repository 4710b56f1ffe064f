/*
 * Receives framed messages from an instrument over a serial port, acknowledges each received
 * chunk, and turns complete messages into result records stored through Mac_Observation. load
 * reads the machine name, runs an empty parse, opens the shared port from GlobalData and attaches
 * port_DataReceived. Each chunk is converted to hex text, passed to GlobalData for display,
 * answered with a 06 byte and appended to msg. msg is kept only while it starts with "05" and goes
 * to Insert once it ends with "04". Insert converts the hex back to characters, splits it into
 * CR-separated segments, takes the lab number from order segments and readings from result
 * segments, writes them in one batch and logs any exception instead of throwing it.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Holds the receive buffer msg and the machine name between events; load must run before data is
/// expected, since it attaches the handler and sets Machine, which prefixes every stored parameter
/// name.
/// </summary>
public class PHOENIX_100
{
       /// <summary>
       /// Replaced in load by the shared GlobalData.comPort, which is the port that is then read
       /// and written; the instance created here is not opened by this class.
       /// </summary>
       private SerialPort port = new SerialPort();
        /// <summary>
        /// Hex text collected across DataReceived events until a whole frame, starting "05" and
        /// ending "04", has arrived; cleared after each frame, whenever it does not start with
        /// "05", and at the start of Insert.
        /// </summary>
        string msg = "";
        /// <summary>
        /// Configured machine name from Util.getApp; it becomes the Machine of each record and the
        /// prefix of its parameter name.
        /// </summary>
        string Machine = "";
        string LabNo = "";
        /// <summary>
        /// Param and Reading are overwritten for each result segment Insert parses and then copied
        /// into the record being built.
        /// </summary>
        string Param = "";
        string Reading = "";
        Mac_Observation objObs = new Mac_Observation();

          /// <summary>
          /// Sets up reception in order: Machine first, then an empty Insert, which also clears
          /// msg, then the shared port and finally the handler.
          /// </summary>
          public void load()
        {
           
            // Set first, because Insert copies this value into every record it builds.
            Machine = Util.getApp("Machine");
            // Parses an empty message before the port is opened; nothing is stored.
            Insert("");
            // The handler is attached only after the shared port is opened and assigned, so
            // port_DataReceived reads from the same instance that SendACK writes to.
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }
          /// <summary>
          /// SerialPort raises this event on a secondary thread whenever bytes arrive; one event
          /// may carry part of a frame, a whole frame or bytes outside a frame, so the text is
          /// accumulated in msg and only complete frames reach Insert.
          /// </summary>
          private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
          {

              // Nothing is read, displayed or acknowledged if the port is no longer open when the
              // event runs.
              if (port.IsOpen)
              {
                  // Takes whatever is buffered at this moment; if the count is 0 the buffer is
                  // empty, msg is left as it was, but a 06 byte is still sent.
                  int bytes = port.BytesToRead;
                  byte[] buffer = new byte[bytes];


                  // Reads into a buffer sized to the count just taken; bytes that arrive after
                  // that count are left for the next event.
                  port.Read(buffer, 0, bytes);
                  // From here on the handler works on hex text rather than raw bytes, so the frame
                  // checks below compare the two-character hex of the first and last bytes.
                  string data = Util.ByteArrayToHexString(buffer);
                  data = data.Trim();

                  // The chunk is displayed twice, as hex and as characters, before any framing
                  // check, so bytes that are later dropped still appear.
                  GlobalData.DisplayData(data);
                  GlobalData.DisplayDataReading(Util.HexString2Ascii(data));
                  // Acknowledges every chunk as soon as it is read, before the framing checks, so
                  // chunks that are later discarded are acknowledged too.
                  SendACK();


                  // Chunks are joined with a single space. Example: msg "05" and a chunk "02 31"
                  // give "05 02 31"; on an empty msg the leading space is trimmed off, so a chunk
                  // "05" gives "05".
                  msg = msg.Trim() + " " + data.Trim();
                  msg = msg.Trim();
                  // Drops text that does not begin a frame. Because msg keeps its "05" prefix once
                  // it has one, later chunks of the same frame survive this check, while a first
                  // chunk such as "06 05" is thrown away whole.
                  if (!(msg.StartsWith("05") ))
                  {
                      msg = ""; 
                  }

                  // A frame is complete when the text gathered so far ends with "04"; a single
                  // chunk holding both markers is handled in the same event. msg is cleared after
                  // Insert returns so the next frame starts empty.
                  if (msg.StartsWith("05") && msg.EndsWith("04"))
                  {
                      Insert(msg);
                      msg = "";  
                  }
              }


          }


          /// <summary>
          /// Parses one message of hex text into results and stores them in one batch. The
          /// built-in sample below shows the layout; the received text is what is parsed.
          /// </summary>
          public void Insert(string Data)
          {

              StringBuilder str = new StringBuilder();
              str.Append("05 ");
              str.Append("02 31 48 7C 5C 5E 26 7C ");
              str.Append("7C 7C 42 65 63 74 6F 6E ");
              str.Append("20 44 69 63 69 6E 73 6F ");
              str.Append("6E 7C 7C 7C 7C 7C 7C 7C ");
              str.Append("56 31 2E 7C 32 30 31 37 ");
              str.Append("30 38 32 31 34 33 38 30 ");
              str.Append("32 0D 03 36 0D 0A 02 32 ");
              str.Append("50 7C 31 0D 03 33 0D 0A ");
              str.Append("02 33 4F 31 7C 30 39 34 ");
              str.Append("39 32 34 31 37 5E 31 5E ");
              str.Append("45 4E 54 41 45 52 7C 7C ");
              str.Append("5E 5E 5E 4D 49 43 2F 49 ");
              str.Append("44 2D 35 5E 34 32 39 33 ");
              str.Append("35 31 31 39 32 36 30 7C 52 0D 03 41 36 0D 0A 02 ");
              str.Append("34 43 7C 31 7C 3C 30 33 ");
              str.Append("39 39 3E 6E 74 65 72 6F ");
              str.Append("62 61 63 65 72 69 61 63 ");
              str.Append("65 61 65 77 69 74 68 20 ");
              str.Append("61 6E 20 6E 74 65 72 70 ");
              str.Append("72 65 74 74 69 6F 6E 20 ");
              str.Append("6F 66 20 6E 74 65 72 6D ");
              str.Append("65 64 69 74 65 20 6F 72 ");
              str.Append("20 72 65 69 73 74 61 6E ");
              str.Append("74 20 66 72 20 61 20 63 ");
              str.Append("61 72 62 70 65 6E 65 6D ");
              str.Append("20 61 72 20 75 6E 63 6F ");
              str.Append("6D 6D 6F 20 69 6E 20 6D ");
              str.Append("6F 73 74 69 6E 73 74 69 ");
              str.Append("74 75 74 6F 6E 73 20 6F ");
              str.Append("72 20 6D 79 20 72 65 73 ");
              str.Append("75 6C 74 66 72 6F 6D 20 ");
              str.Append("74 65 63 6E 69 63 61 6C ");
              str.Append("20 65 72 6F 72 73 2E 20 ");
              str.Append("56 65 72 66 79 20 49 44 ");
              str.Append("2F 41 53 20 69 66 20 74 ");
              str.Append("68 65 20 68 65 6E 6F 74 ");
              str.Append("79 70 65 68 61 73 20 6E ");
              str.Append("6F 74 20 65 65 6E 20 70 ");
              str.Append("72 65 76 6F 75 73 6C 79 ");
              str.Append("20 65 6E 6F 75 6E 74 65 ");
              str.Append("72 65 64 66 72 6F 17 35 ");
              str.Append("43 0D 0A 35 6D 20 74 68 ");
              str.Append("69 73 20 61 74 69 65 6E ");
              str.Append("74 20 6F 20 69 6E 73 74 ");
              str.Append("69 74 75 69 6F 6E 2E 20 ");
              str.Append("41 6C 65 74 20 63 6C 69 ");
              str.Append("6E 69 63 61 6E 20 61 6E ");
              str.Append("64 20 69 66 65 63 74 69 ");
              str.Append("6F 6E 20 6F 6E 74 72 6F ");
              str.Append("6C 20 70 61 63 74 69 74 ");
              str.Append("69 6F 6E 72 2E 7C 45 0D ");
              str.Append("03 31 30 0A 02 36 43 7C ");
              str.Append("32 7C 7C 31 34 33 33 3E ");
              str.Append("49 73 6F 61 74 65 20 69 ");
              str.Append("73 20 72 73 69 73 74 61 ");
              str.Append("6E 74 20 6F 20 6F 6E 65 ");
              str.Append("20 6F 72 6D 6F 72 65 20 ");
              str.Append("74 68 69 64 2F 66 6F 75 ");
              str.Append("72 74 68 20 65 6E 65 72 ");
              str.Append("61 74 69 6E 20 63 65 70 ");
              str.Append("68 61 6C 73 70 6F 72 69 ");
              str.Append("6E 73 2E 54 68 69 73 20 ");
              str.Append("6D 61 79 73 75 67 67 65 ");
              str.Append("73 74 20 68 65 20 70 72 ");
              str.Append("65 73 65 63 65 20 6F 66 ");
              str.Append("20 61 6E 45 53 42 4C 2C ");
              str.Append("20 41 6D 43 20 68 79 70 ");
              str.Append("65 72 70 6F 64 75 63 74 ");
              str.Append("69 6F 6E 61 6E 64 2F 6F ");
              str.Append("72 20 61 6F 74 68 65 72 ");
              str.Append("20 65 6E 61 6E 63 65 64 ");
              str.Append("20 73 70 63 74 72 75 6D ");
              str.Append("20 62 65 61 2D 6C 61 63 ");
              str.Append("74 61 6D 73 65 2E 20 41 ");
              str.Append("6C 65 72 20 63 6C 69 6E ");
              str.Append("69 63 69 6E 20 61 6E 64 ");
              str.Append("20 69 6E 65 63 74 69 6F ");
              str.Append("6E 20 63 6E 74 72 6F 6C ");
              str.Append("20 70 72 17 33 38 0D 0A ");
              str.Append("02 37 63 69 74 69 6F 6E ");
              str.Append("65 72 2E 56 65 72 69 66 ");
              str.Append("79 20 72 73 75 6C 74 73 ");
              str.Append("20 69 66 20 75 63 6F 6D ");
              str.Append("6D 6F 6E 7C 45 0D 03 37 ");
              str.Append("37 0D 0A 30 43 7C 33 7C ");
              str.Append("7C 3C 30 32 38 3E 46 69 ");
              str.Append("72 73 74 61 6E 64 20 73 ");
              str.Append("65 63 6F 64 20 67 65 6E ");
              str.Append("65 72 61 69 6F 6E 20 63 ");
              str.Append("65 70 68 6C 6F 73 70 6F ");
              str.Append("72 69 6E 20 28 65 78 63 ");
              str.Append("65 70 74 63 65 66 75 72 ");
              str.Append("6F 78 69 65 20 73 6F 64 ");
              str.Append("69 75 6D 2C 20 63 65 70 ");
              str.Append("68 61 6D 63 69 6E 73 2C ");
              str.Append("20 63 6C 6E 64 61 6D 79 ");
              str.Append("63 69 6E 20 6D 61 63 72 ");
              str.Append("6F 6C 69 65 73 2C 20 74 ");
              str.Append("65 74 72 63 79 63 6C 69 ");
              str.Append("6E 65 73 61 6E 64 20 66 ");
              str.Append("6C 75 6F 6F 71 75 69 6E ");
              str.Append("6F 6C 6F 65 73 2C 20 69 ");
              str.Append("6E 20 61 64 69 74 69 6F ");
              str.Append("6E 20 74 20 61 6C 6C 20 ");
              str.Append("6F 72 61 6C 79 20 61 64 ");
              str.Append("6D 69 6E 73 74 65 72 65 ");
              str.Append("64 20 61 65 6E 74 73 20 ");
              str.Append("73 68 6F 6C 64 20 6E 6F ");
              str.Append("74 20 62 20 72 65 70 6F ");
              str.Append("72 74 65 20 66 6F 72 20 ");
              str.Append("62 61 63 65 72 69 61 20 ");
              str.Append("69 73 17 41 0D 0A 02 31 ");
              str.Append("6F 6C 61 65 64 20 66 72 ");
              str.Append("6F 6D 20 53 46 2E 20 54 ");
              str.Append("68 65 73 20 61 67 65 6E ");
              str.Append("74 73 20 72 65 20 6E 6F ");
              str.Append("74 20 74 65 20 64 72 75 ");
              str.Append("67 73 20 66 20 63 68 6F ");
              str.Append("69 63 65 61 6E 64 20 6D ");
              str.Append("61 79 20 6F 74 20 62 65 ");
              str.Append("20 65 66 65 63 74 69 76 ");
              str.Append("65 20 66 72 20 74 72 65 ");
              str.Append("61 74 69 67 20 43 4E 53 ");
              str.Append("20 69 6E 65 63 74 69 6F ");
              str.Append("6E 73 2E 45 0D 03 36 46 ");
              str.Append("0D 0A 02 43 7C 34 7C 7C ");
              str.Append("3C 30 32 38 3E 53 6F 6D ");
              str.Append("65 20 6F 67 61 6E 69 73 ");
              str.Append("6D 73 20 68 61 74 20 61 ");
              str.Append("72 65 20 6E 74 65 72 6D ");
              str.Append("65 64 69 74 65 20 6F 72 ");
              str.Append("20 72 65 69 73 74 61 6E ");
              str.Append("74 20 74 20 74 65 74 72 ");
              str.Append("61 63 79 6C 69 6E 65 20 ");
              str.Append("6D 61 79 62 65 20 73 75 ");
              str.Append("73 63 65 74 69 62 6C 65 ");
              str.Append("20 74 6F 64 6F 78 79 63 ");
              str.Append("79 63 6C 6E 65 20 6F 72 ");
              str.Append("20 6D 69 6F 63 79 63 6C ");
              str.Append("69 6E 65 6F 72 20 62 6F ");
              str.Append("74 68 2E 45 0D 03 42 46 ");
              str.Append("0D 0A 02 43 7C 35 7C 7C ");
              str.Append("3C 30 31 30 3E 43 68 6C ");
              str.Append("6F 72 61 70 68 65 6E 69 ");
              str.Append("63 6F 6C 69 73 20 6E 6F ");
              str.Append("74 20 72 75 74 69 6E 65 ");
              str.Append("6C 79 20 65 70 6F 72 74 ");
              str.Append("65 64 20 6E 20 69 73 6F ");
              str.Append("6C 61 74 73 20 66 72 6F ");
              str.Append("6D 20 74 65 20 75 72 69 ");
              str.Append("6E 61 72 20 74 72 61 63 ");
              str.Append("74 2E 7C 0D 03 38 45 0D ");
              str.Append("0A 02 34 7C 36 7C 7C 3C ");
              str.Append("30 33 39 3E 43 72 6F 73 ");
              str.Append("73 2D 72 73 69 73 74 61 ");
              str.Append("6E 63 65 61 6E 64 20 63 ");
              str.Append("72 6F 73 2D 73 75 73 63 ");
              str.Append("65 70 74 62 69 6C 69 74 ");
              str.Append("79 20 61 72 20 6E 65 61 ");
              str.Append("72 6C 79 63 6F 6D 70 6C ");
              str.Append("65 74 65 20 66 6F 72 20 ");
              str.Append("63 65 66 6F 74 61 78 69 ");
              str.Append("6D 65 61 6E 64 20 63 65 ");
              str.Append("66 74 72 61 78 6F 6E 65 ");
              str.Append("2E 20 54 65 20 69 6E 74 ");
              str.Append("65 72 70 65 74 61 74 69 ");
              str.Append("6F 6E 20 6F 72 20 74 68 ");
              str.Append("65 20 74 73 74 65 64 20 ");
              str.Append("64 72 75 20 69 73 20 75 ");
              str.Append("73 65 64 74 6F 20 72 65 ");
              str.Append("70 6F 72 20 74 68 65 20 ");
              str.Append("72 65 6C 74 65 64 20 64 ");
              str.Append("72 75 67 7C 45 0D 03 35 ");
              str.Append("41 0D 0A 35 52 7C 31 7C ");
              str.Append("5E 5E 5E 44 5E 34 32 39 ");
              str.Append("33 35 31 39 32 37 36 30 ");
              str.Append("7C 49 4E 54 5F 43 4F 4D ");
              str.Append("50 4C 45 45 5E 45 4E 54 ");
              str.Append("42 41 45 5E 5E 52 4D 5F ");
              str.Append("41 4C 45 54 5F 50 43 50 ");
              str.Append("7C 7C 7C 7C 46 7C 7C 7C ");
              str.Append("32 30 31 37 38 32 38 31 ");
              str.Append("33 34 39 35 36 7C 32 31 ");
              str.Append("37 30 38 32 39 30 33 37 ");
              str.Append("35 37 5C 32 30 37 30 38 ");
              str.Append("32 38 31 30 37 35 34 7C ");
              str.Append("50 48 4F 4E 49 58 5E 5E ");
              str.Append("5E 31 5E 31 37 0D 03 45 ");
              str.Append("34 0D 0A 36 52 7C 32 7C ");
              str.Append("5E 5E 5E 53 54 5F 4D 49 ");
              str.Append("43 5E 34 39 33 35 31 31 ");
              str.Append("39 32 37 30 5E 41 4E 7C ");
              str.Append("49 4E 53 5F 43 4F 4D 50 ");
              str.Append("4C 45 54 5E 3E 33 32 5E ");
              str.Append("52 7C 7C 7C 7C 46 7C 7C ");
              str.Append("7C 32 30 37 30 38 32 38 ");
              str.Append("31 33 34 35 36 7C 32 30 ");
              str.Append("31 37 30 32 39 30 33 32 ");
              str.Append("37 35 37 32 30 31 37 30 ");
              str.Append("38 32 38 39 32 38 33 37 ");
              str.Append("7C 50 48 45 4E 49 58 5E ");
              str.Append("5E 5E 31 42 31 37 0D 03 ");
              str.Append("34 41 0D 02 37 52 7C 33 ");
              str.Append("7C 5E 5E 41 53 54 5F 4D ");
              str.Append("49 43 5E 32 39 33 35 31 ");
              str.Append("31 39 32 36 30 5E 47 4D ");
              str.Append("7C 49 4E 54 5F 43 4F 4D ");
              str.Append("50 4C 45 45 5E 3E 38 5E ");
              str.Append("52 7C 7C 7C 7C 46 7C ");
              str.Append("7C 7C 32 30 31 37 30 38 32 38 31 33 34 39 35 36 7C 32 30 31 37 30 38 32 39 30 33 32 37 35 37 5C 32 30 31 37 30 38 32 38 31 39 32 38 33 37 7C 50 48 4F 45 4E 49 58 5E 5E 5E 31 5E 42 31 37 0D 03 32 34 0D 0A 02 30 52 ");
              str.Append("7C 34 7C 5E 5E 41 53 ");
              str.Append("5F 4D 49 43 5E 34 32 39 33 35 31 31 39 32 37 36 30 5E 49 50 4D 7C 49 4E 53 54 5F 43 4F 4D 50 4C 45 54 45 5E 3E 38 5E 52 7C 7C 7C 7C 7C 46 7C 7C 7C 32 30 31 37 30 38 32 38 31 33 34 39 35 36 7C 32 30 31 37 30 38 32 39 30 33 32 37 35 37 5C 32 30 31 37 30 38 32 38 32 32 32 38 30 35 7C 50 48 4F 45 4E 49 58 5E 5E 5E 31 5E 42 31 37 0D 03 36 35 0D 0A 02 31 52 7C ");
              str.Append("35 7C 5E 5E 5E 41 53 ");
              str.Append("54 4D 49 43 5E 34 32 39 33 35 31 31 39 32 37 36 30 5E 4D 45 4D 7C 49 4E 53 54 5F 43 4F 4D 50 4C 45 54 45 5E 3E 38 5E 52 7C 7C 7C 7C 7C 46 7C 7C 7C 32 30 31 37 30 38 32 38 31 33 34 39 35 36 7C 32 30 31 37 30 38 32 39 30 33 32 37 35 37 5C 32 30 31 37 30 38 32 38 31 39 32 38 33 37 7C 50 48 4F 45 4E 49 58 5E 5E 5E 31 5E 42 31 37 0D 03 36 42 0D 0A 02 32 52 7C ");
              str.Append("36 7C 5E 5E 41 53 54 ");
              str.Append("5F 4D 43 5E 34 32 39 33 35 31 31 39 32 37 36 30 5E 43 5A 7C 49 4E 53 54 5F 43 4F 4D 50 4C 45 54 45 5E 3E 31 36 5E 52 7C 7C 7C 7C 7C 46 7C 7C 7C 32 30 31 37 30 38 32 38 31 33 34 39 35 36 7C 32 30 31 37 30 38 32 39 30 33 32 37 35 37 5C 32 30 31 37 30 38 32 38 31 39 32 38 33 37 7C 50 48 4F 45 4E 49 58 5E 5E 5E 31 5E 42 31 37 0D 03 35 41 0D 0A 02 33 52 7C 37 ");
              str.Append("7C 5E 5E 41 53 54 5F 4D 43 5E 34 32 39 33 35 ");
              str.Append("31 31 39 32 37 36 30 5E 46 4F 58 7C 49 4E 53 54 5F 43 4F 4D 50 4C 45 54 45 5E 3E 31 36 5E 52 7C 7C 7C 7C 7C 46 7C 7C 7C 32 30 31 37 30 38 32 38 31 33 34 39 35 36 7C 32 30 31 37 30 38 32 39 30 33 32 37 35 37 5C 32 30 31 37 30 38 32 38 31 39 32 38 33 37 7C 50 48 4F 45 4E 49 58 5E 5E 5E 31 5E 42 31 37 0D 03 41 43 0D 0A 02 34 52 7C 38 ");
              str.Append("7C 5E 5E 41 53 54 5F ");
              str.Append("4D 49 5E 34 32 39 33 35 31 31 39 32 37 36 30 5E 43 41 5A 7C 49 4E 53 54 5F 43 4F 4D 50 4C 45 54 45 5E 3E 31 36 5E 52 7C 7C 7C 7C 7C 46 7C 7C 7C 32 30 31 37 30 38 32 38 31 33 34 39 35 36 7C 32 30 31 37 30 38 32 39 30 33 32 37 35 37 5C 32 30 31 37 30 38 32 38 31 39 32 38 33 37 7C 50 48 4F 45 4E 49 58 5E 5E 5E 31 5E 42 31 37 0D 03 39 46 0D 0A 02 35 52 7C 39 ");
              str.Append("7C 5E 5E 41 53 54 5F 4D 49 5E 34 32 39 33 35 ");
              str.Append("31 31 39 32 37 36 30 5E 43 54 58 7C 49 4E 53 54 5F 43 4F 4D 50 4C 45 54 45 5E 3E 33 32 5E 52 7C 7C 7C 7C 7C 46 7C 7C 7C 32 30 31 37 30 38 32 38 31 33 34 39 35 36 7C 32 30 31 37 30 38 32 39 30 33 32 37 35 37 5C 32 30 31 37 30 38 32 38 31 39 32 38 33 37 7C 50 48 4F 45 4E 49 58 5E 5E 5E 31 5E 42 31 37 0D 03 42 30 0D 0A 02 36 52 7C 31 30 7C 5E 5E 5E 41 53 54 ");
              str.Append("5F 4D 49 5E 34 32 39 ");
              str.Append("33 31 31 39 32 37 36 30 5E 46 45 50 7C 49 4E 53 54 5F 43 4F 4D 50 4C 45 54 45 5E 3E 31 36 5E 52 7C 7C 7C 7C 7C 46 7C 7C 7C 32 30 31 37 30 38 32 38 31 33 34 39 35 36 7C 32 30 31 37 30 38 32 39 30 33 32 37 35 37 5C 32 30 31 37 30 38 32 38 31 39 32 38 33 37 7C 50 48 4F 45 4E 49 58 5E 5E 5E 31 5E 42 31 37 0D 03 43 37 0D 0A 02 37 52 7C 31 31 7C 5E 5E 5E 41 53 ");
              str.Append("54 5F 4D 43 5E 34 32 ");
              str.Append("39 35 31 31 39 32 37 36 30 5E 53 43 50 7C 49 4E 53 54 5F 43 4F 4D 50 4C 45 54 45 5E 3E 31 36 2F 38 5E 20 7C 7C 7C 7C 7C 46 7C 7C 7C 32 30 31 37 30 38 32 38 31 33 34 39 35 36 7C 32 30 31 37 30 38 32 39 30 33 32 37 35 37 5C 32 30 31 37 30 38 32 38 31 39 32 38 33 38 7C 50 48 4F 45 4E 49 58 5E 5E 5E 31 5E 42 31 37 0D 03 30 41 0D 0A 02 30 52 7C 31 32 7C 5E 5E ");
              str.Append("5E 41 53 5F 4D 49 43 ");
              str.Append("5E 32 39 33 35 31 31 39 32 37 36 30 5E 41 54 4D 7C 49 4E 53 54 5F 43 4F 4D 50 4C 45 54 45 5E 3E 31 36 5E 52 7C 7C 7C 7C 7C 46 7C 7C 7C 32 30 31 37 30 38 32 38 31 33 34 39 35 36 7C 32 30 31 37 30 38 32 39 30 33 32 37 35 37 5C 32 30 31 37 30 38 32 38 31 39 32 38 33 38 7C 50 48 4F 45 4E 49 58 5E 5E 5E 31 5E 42 31 37 0D 03 43 42 0D 0A 02 31 52 7C 31 33 7C 5E ");
              str.Append("5E 5E 41 54 5F 4D 49 ");
              str.Append("43 5E 32 39 33 35 31 31 39 32 37 36 30 5E 41 4D 7C 49 4E 53 54 5F 43 4F 4D 50 4C 45 54 45 5E 3E 31 36 5E 52 7C 7C 7C 7C 7C 46 7C 7C 7C 32 30 31 37 30 38 32 38 31 33 34 39 35 36 7C 32 30 31 37 30 38 32 39 30 33 32 37 35 37 5C 32 30 31 37 30 38 32 38 31 39 32 38 33 38 7C 50 48 4F 45 4E 49 58 5E 5E 5E 31 5E 42 31 37 0D 03 37 39 0D 0A 02 32 52 7C 31 34 7C 5E ");
              str.Append("5E 5E 41 54 5F 4D 49 ");
              str.Append("5E 34 32 39 33 35 31 31 39 32 37 36 30 5E 50 49 50 7C 49 4E 53 54 5F 43 4F 4D 50 4C 45 54 45 5E 3E 36 34 5E 52 7C 7C 7C 7C 7C 46 7C 7C 7C 32 30 31 37 30 38 32 38 31 33 34 39 35 36 7C 32 30 31 37 30 38 32 39 30 33 32 37 35 37 5C 32 30 31 37 30 38 32 38 31 39 32 38 33 38 7C 50 48 4F 45 4E 49 58 5E 5E 5E 31 5E 42 31 37 0D 03 44 39 0D 0A 02 33 52 7C 31 35 7C 5E 5E 5E 41 53 54 5F 4D ");
              str.Append("49 43 5E 32 39 33 35 ");
              str.Append("31 39 32 37 36 30 5E 41 4D 43 7C 49 4E 53 54 5F 43 4F 4D 50 4C 45 54 45 5E 3E 31 36 2F 38 5E 52 7C 7C 7C 7C 7C 46 7C 7C 7C 32 30 31 37 30 38 32 38 31 33 34 39 35 36 7C 32 30 31 37 30 38 32 39 30 33 32 37 35 37 5C 32 30 31 37 30 38 32 38 31 39 32 38 33 38 7C 50 48 4F 45 4E 49 58 5E 5E 5E 31 5E 42 31 37 0D 03 32 37 0D 0A 02 34 52 7C 31 36 7C 5E 5E 5E 41 53 ");
              str.Append("54 5F 4D 49 43 5E 34 ");
              str.Append("32 33 35 31 31 39 32 37 36 30 5E 54 5A 50 7C 49 4E 53 54 5F 43 4F 4D 50 4C 45 54 45 5E 3E 36 34 2F 34 5E 52 7C 7C 7C 7C 7C 46 7C 7C 7C 32 30 31 37 30 38 32 38 31 33 34 39 35 36 7C 32 30 31 37 30 38 32 39 30 33 32 37 35 37 5C 32 30 31 37 30 38 32 38 31 39 32 38 33 38 7C 50 48 4F 45 4E 49 58 5E 5E 5E 31 5E 42 31 37 0D 03 35 35 0D 0A 02 35 52 7C 31 37 7C 5E ");
              str.Append("5E 5E 41 54 5F 4D 49 ");
              str.Append("5E 34 32 39 33 35 31 31 39 32 37 36 30 5E 43 4C 7C 49 4E 53 54 5F 43 4F 4D 50 4C 45 54 45 5E 3C 3D 30 2E 35 5E 20 7C 7C 7C 7C 7C 46 7C 7C 7C 32 30 31 37 30 38 32 38 31 33 34 39 35 36 7C 32 30 31 37 30 38 32 39 30 33 32 37 35 37 5C 32 30 31 37 30 38 32 38 32 31 30 38 31 32 7C 50 48 4F 45 4E 49 58 5E 5E 5E 31 5E 42 31 37 0D 03 41 36 0D 0A 02 36 52 7C 31 38 ");
              str.Append("7C 5E 5E 41 53 54 5F ");
              str.Append("49 43 5E 34 32 39 33 35 31 31 39 32 37 36 30 5E 53 58 54 7C 49 4E 53 54 5F 43 4F 4D 50 4C 45 54 45 5E 3E 32 2F 33 38 5E 52 7C 7C 7C 7C 7C 46 7C 7C 7C 32 30 31 37 30 38 32 38 31 33 34 39 35 36 7C 32 30 31 37 30 38 32 39 30 33 32 37 35 37 5C 32 30 31 37 30 38 32 38 31 39 32 38 33 38 7C 50 48 4F 45 4E 49 58 5E 5E 5E 31 5E 42 31 37 0D 03 35 39 0D 0A 02 37 52 ");
              str.Append("7C 31 39 5E 5E 5E 41 ");
              str.Append("53 5F 4D 49 43 5E 34 32 39 33 35 31 31 39 32 37 36 30 5E 43 7C 49 4E 53 54 5F 43 4F 4D 50 4C 45 54 45 5E 31 36 5E 49 7C 7C 7C 7C 7C 46 7C 7C 7C 32 30 31 37 30 38 32 38 31 33 34 39 35 36 7C 32 30 31 37 30 38 32 39 30 33 32 37 35 37 5C 32 30 31 37 30 38 32 39 30 33 32 37 35 37 7C 50 48 4F 45 4E 49 58 5E 5E 5E 31 5E 42 31 37 0D 03 45 44 0D 0A 02 30 52 7C 32 ");
              str.Append("30 7C 5E 5E 41 53 54 ");
              str.Append("5F 49 43 5E 34 32 39 33 35 31 31 39 32 37 36 30 5E 43 49 50 7C 49 4E 53 54 5F 43 4F 4D 50 4C 45 54 45 5E 3E 32 5E 52 7C 7C 7C 7C 7C 46 7C 7C 7C 32 30 31 37 30 38 32 38 31 33 34 39 35 36 7C 32 30 31 37 30 38 32 39 30 33 32 37 35 37 5C 32 30 31 37 30 38 32 38 31 39 32 38 33 38 7C 50 48 4F 45 4E 49 58 5E 5E 5E 31 5E 42 31 37 0D 03 38 46 0D 0A 02 31 52 7C 32 ");
              str.Append("31 7C 5E 5E 41 53 54 ");
              str.Append("5F 4D 49 43 5E 34 32 39 33 35 31 31 39 32 ");
              str.Append("37 36 30 4C 56 58 7C 49 ");
              str.Append("4E 54 5F 43 4F 4D 50 45 ");
              str.Append("54 45 5E 3E 34 5E 52 7C ");
              str.Append("7C 7C 7C 46 7C 7C 32 30 ");
              str.Append("31 37 30 38 32 31 33 34 ");
              str.Append("39 35 36 7C 30 31 37 30 ");
              str.Append("38 32 39 30 32 37 35 37 ");
              str.Append("5C 32 30 37 30 38 32 38 ");
              str.Append("31 39 32 33 38 7C 50 48 ");
              str.Append("4F 45 4E 58 5E 5E 5E 31 ");
              str.Append("5E 42 31 0D 03 42 31 0D ");
              str.Append("0A 02 32 7C 32 32 7C 5E ");
              str.Append("5E 5E 41 54 5F 4D 49 43 ");
              str.Append("5E 34 32 33 35 31 31 39 ");
              str.Append("32 37 36 5E 54 45 7C 49 ");
              str.Append("4E 53 54 43 4F 4D 50 4C ");
              str.Append("45 54 45 3E 38 5E 52 7C ");
              str.Append("7C 7C 7C 46 7C 7C 7C 32 ");
              str.Append("30 31 37 38 32 38 31 33 ");
              str.Append("34 39 35 36 7C 32 31 37 ");
              str.Append("30 38 32 39 33 32 37 35 ");
              str.Append("37 5C 32 31 37 30 38 32 ");
              str.Append("38 31 39 38 33 38 7C 50 ");
              str.Append("48 4F 45 49 58 5E 5E 5E ");
              str.Append("31 5E 42 31 37 03 35 36 ");
              str.Append("0D 0A 02 33 7C 31 7C 4E ");
              str.Append("0D 03 30 0D 0A 04 ");
              
              try
              {
                  // Clears the receive buffer here as well, so the call from load leaves msg empty
                  // before the port is attached.
                  msg = "";

                  // Replace removes every occurrence of the text "05" and "04", wherever it
                  // appears, before the hex is converted back to characters with
                  // Util.HexString2Ascii.
                  Data = Data.Replace("05", "").Replace("04", "").Trim();
                  Data = Util.HexString2Ascii(Data);
                  string labNo = "";
                  // Splitting on a carriage return gives one segment per record; a line feed that
                  // followed the CR stays at the start of the next segment, which the Contains
                  // checks ignore and the Trim on data2 removes.
                  string[] asd = Regex.Split(Data, "\r");

                  // One Mac_Observation collects every record of this message; its fields are
                  // overwritten for each accepted result before AddRecord is called, and its
                  // dtRecord is checked after the loop.
                  Mac_Observation RawData = new Mac_Observation();
                  // Skips the first two and the last two segments. With 10 segments i runs from 2
                  // to 7; a message with fewer than 5 segments yields no records.
                  for (int i = 2; i < asd.Length - 2; i++)
                  {
                      asd[i].Trim();

                      // Once a segment containing "O1" is seen, the lab number comes from that
                      // segment. It is the first '^' part of its second '|' field.
                      if (asd[i].Contains("O1"))
                      {
                          // Checked before the result branch, so any segment containing "O1" is
                          // treated as an order line. Example: "3O1|12345^1^X|" gives labNo
                          // "12345". A matching segment without '|' throws and ends the parse in
                          // the catch block.
                          labNo = asd[i].Split('|')[1].Split('^')[0].Trim();
                      }
                      else if (asd[i].Contains("R|") && asd[i].Contains("^"))
                      {

                          // Only the first 33 characters are examined; a result segment shorter
                          // than that makes Substring throw, and the catch block then ends the
                          // parse, so nothing from this message is stored.
                          string data2 = asd[i].Substring(0, 33).Trim();
                          // With three carets, Param is the sixth '^' piece of data2. Example:
                          // "R|1|^^^A^B^C^D|x^>10^R" splits on '^' into "R|1|", "", "", "A", "B",
                          // "C", so Param is "C"; its fourth '|' field "x^>10^R" gives ">10", and
                          // stripping '<', '>' and '=' leaves Reading "10".
                          if (data2.Contains("^^^"))
                          {
                              string ParamTemp = data2.Split('|')[2].Trim() + "^";
                              Param = data2.Split('^')[5].Trim();
                              Reading = data2.Split('|')[3].Split('^')[1].Replace("<", "").Replace(">", "").Replace("=", "").Trim();
                              RawData.LabNo = labNo.Trim();
                              RawData.Machine = Machine;
                              // Stored names are the machine name, an underscore and the code,
                              // e.g. Machine "M1" with Param "C" gives "M1_C"; Suffix is set empty
                              // in both branches.
                              RawData.Param = Machine + "_" + Param;
                              RawData.Suffix = "";
                              RawData.Reading = Reading;
                          }
                          else if (data2.Contains("^^"))
                          {
                              // Reached only when "^^^" is absent. The code is the fifth '^' piece
                              // of the third '|' field; the appended '^' lets a field with exactly
                              // three carets yield an empty code instead of throwing. Example:
                              // "^^A^B^C" becomes "^^A^B^C^", split into "", "", "A", "B", "C",
                              // "", so Param is "C".
                              string ParamTemp = data2.Split('|')[2].Trim() + "^";
                              Param = ParamTemp.Split('^')[4].Trim();
                              // Same Reading rule as the branch above: the second '^' piece of the
                              // fourth '|' field with '<', '>' and '=' removed, so "<=2" gives
                              // "2".
                              Reading = data2.Split('|')[3].Split('^')[1].Replace("<", "").Replace(">", "").Replace("=", "").Trim();
                              RawData.LabNo = labNo.Trim();
                              RawData.Machine = Machine;
                              RawData.Param = Machine + "_" + Param;
                              RawData.Suffix = "";
                              RawData.Reading = Reading;
                          }
                          // Results seen before any order segment have an empty labNo and are not
                          // added; a reading of "----" is not added either.
                          if (labNo != "")
                          {
                              if (RawData.Reading != "----")
                              {
                                  RawData.AddRecord();
                              }
                          }
                      }

                  }


                  // The write happens once per message, after every segment is read, and is
                  // skipped when no result was accepted, as in the empty parse from load.
                  if (RawData.dtRecord.Rows.Count > 0)
                  {
                      RawData.Insert();
                  }
              }
              catch (Exception ex)
              {
                  // Any failure in the parse or the write is logged with the prefix "Error" and
                  // the base exception text, then swallowed, so the handler keeps running for the
                  // next frame; a failure inside the loop means none of this message's records are
                  // written.
                  DataLog l = new DataLog();
                  l.strPrefix = "Error";
                  l.GeneralLog(ex.GetBaseException().ToString());
              }





          }

         /// <summary>
         /// Writes the single byte 0x06, built from the hex text "06" by Util.HexStringToByteArray,
         /// to the shared port; port_DataReceived calls it once per chunk it reads.
         /// </summary>
         private void SendACK()
          {
              byte[] data2 = Util.HexStringToByteArray("06");
              port.Write(data2, 0, data2.Length);

          }
}
