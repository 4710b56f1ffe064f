/*
 * Reads result messages from a serial port as hex text, buffers them until a complete message has
 * arrived, and parses each one into numbered readings that are saved through Mac_Observation. load
 * must run first: it reads the Machine setting, takes the globally opened port and attaches the
 * DataReceived handler. The handler logs and displays each chunk, appends it to msg, and passes
 * msg to Insert once the text starts with "30", ends with "03" and is longer than 1800 characters.
 * Insert turns the hex into ASCII lines, takes a lab number from the ID1 line and readings from
 * fixed runs of lines after "WBC" and "Y#" lines, and saves them in one batch. Any exception while
 * parsing is logged, and the batch save is then skipped.
 */
using System;
using System.Linq;
using System.Text;

public class LH780
    {
        /// <summary>
        /// load replaces this with GlobalData.comPort, so the handler and SendACK work on the
        /// global port. Until load runs it is a new SerialPort that has not been opened, so IsOpen
        /// is false.
        /// </summary>
        System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();
        public string RacNo;
        public string Pos;
        /// <summary>
        /// Hex text gathered across several DataReceived events. It is cleared when it does not
        /// start with "30". Once a long enough framed message is complete, it is cleared again and
        /// its contents are handed to Insert.
        /// </summary>
        string msg="";
        /// <summary>
        /// Set from the app setting "Machine" in load. Insert uses it as each reading's Machine
        /// value and as the prefix of each parameter code, so load must run before any message is
        /// parsed.
        /// </summary>
        string Machine="";
        string sendData = "";
        bool isTransfer = false;
        int startIndex = 0;
        /// <summary>
        /// Call this before data can arrive. If GlobalData.comPort returns the same port object on
        /// a second call, the handler is attached twice and every chunk is then processed twice.
        /// </summary>
        public void load()
        {
            Machine = Util.getApp("Machine");
            // comPort is read only after OpenPort has run, so the field takes whatever port
            // GlobalData holds after opening.
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            // The handler is attached to the global port object, not to the instance created by
            // the field initializer.
            port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
        }
        

        /// <summary>
        /// SerialPort raises this event on a worker thread whenever bytes arrive. One device
        /// message can span several events, so the chunks are joined in msg before any parsing
        /// starts.
        /// </summary>
        private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {

            // If the port has been closed, the event is ignored and msg stays as it was.
            if (port.IsOpen)
            {
                // Only the bytes reported as waiting at this moment are read. Bytes that arrive
                // later raise another event and become the next chunk.
                int bytes = port.BytesToRead;

                Byte[] buffer = new Byte[bytes];
                port.Read(buffer, 0, bytes);

              
                // The chunk is converted to hex text and trimmed. That text is what gets logged,
                // displayed, buffered and checked for the frame markers.
                string Receive = Util.ByteArrayToHexString(buffer).Trim();
                // Each raw chunk is logged with the RECEIVE prefix and an arrow suffix before it
                // is buffered.
                DataLog dlog = new DataLog() { strPrefix = "RECEIVE" };
                dlog.GeneralLog(Receive + "->");
                // The chunk is shown twice: once as hex and once as its ASCII conversion.
                GlobalData.DisplayData(Receive);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(Receive));
                // The chunk is appended after one separating space, and the trims keep an empty
                // buffer from leaving a leading space. Example: msg "" and chunk "30 31" give " 30
                // 31", which trims to "30 31". A later chunk "32" then makes "30 31 32".
                msg = msg.Trim() + " " + Receive.Trim();

                msg = msg.Trim();
                // A chunk that arrives while msg is empty and does not start with "30" is dropped
                // at once. Once msg starts with "30", later chunks are appended and this test
                // keeps passing.
                if (!msg.StartsWith("30"))
                {
                    msg = "";
                }
                // The buffer counts as framed when its text starts with "30" and ends with "03".
                // The framed text is logged with an empty prefix, together with its length in
                // characters.
                if (msg.StartsWith("30")&& msg.EndsWith("03"))
                {
                    dlog.strPrefix = "";
                    dlog.GeneralLog(msg+"->"+"Lenght:"+msg.Length);
                    // Only a framed buffer longer than 1800 characters of hex text, spaces
                    // included, is parsed. A shorter framed buffer stays in msg, and later chunks
                    // keep being appended to it.
                    if (msg.Length > 1800)
                    {
                        // msg is cleared before Insert runs, so the next chunk starts a new buffer
                        // while Insert works on its own copy in newMsg.
                        string newMsg = msg;
                        msg = "";
                        Insert(newMsg);
                    }
                }
            }
        }
        /// <summary>
        /// Parses one complete hex message. It logs the raw text, strips marker tokens, converts to
        /// ASCII and splits into lines. Fixed runs of lines become numbered readings on a single
        /// Mac_Observation, which are saved with one mo.Insert call. Because it is public, hex text
        /// can also be passed in directly without going through the serial handler.
        /// </summary>
        public void Insert(string Data)
        {
            StringBuilder r = new StringBuilder();
            r.Append("30 33 02 30 31 0D 0A 0D ");
            r.Append("0A 0D 0A 0D 0A 0D 0A 0D ");
            r.Append("0A 2D 2D 2D 2D 2D 2D 2D ");
            r.Append("2D 2D 2D 2D 2D 2D 2D 0D ");
            r.Append("0A 11 30 38 0D 0A 44 41 ");
            r.Append("54 45 20 30 31 2F 30 39 ");
            r.Append("2F 31 37 20 0D 0A 54 49 ");
            r.Append("4D 45 20 31 34 3A 35 31 ");
            r.Append("3A 31 31 20 20 20 20 0D ");
            r.Append("0A 49 44 31 20 31 30 30 ");
            r.Append("30 31 36 30 30 0D 0A 43 ");
            r.Append("41 53 53 2F 50 4F 53 20 ");
            r.Append("30 30 30 31 2F 30 32 20 ");
            r.Append("0D 0A 31 45 43 2F 50 20 ");
            r.Append("20 30 30 30 31 30 32 20 ");
            r.Append("0D 0A 49 44 31 53 54 41 ");
            r.Append("54 55 53 20 50 20 0D 0A ");
            r.Append("43 2F 50 53 54 41 54 55 ");
            r.Append("53 20 50 20 0D 0A 57 4C ");
            r.Append("53 54 41 54 55 53 20 4E ");
            r.Append("4F 20 4D 41 54 43 48 0D ");
            r.Append("0A 11 30 41 0D 0A 57 42 ");
            r.Append("43 20 35 2E 31 20 0D 0A ");
            r.Append("52 42 43 20 36 2E 33 37 ");
            r.Append("20 48 0D 0A 48 47 42 20 ");
            r.Append("31 36 2E 33 20 0D 0A 48 ");
            r.Append("43 54 20 34 39 2E 33 20 ");
            r.Append("0D 0A 4D 43 56 20 37 37 ");
            r.Append("2E 35 20 4C 0D 0A 4D 43 ");
            r.Append("48 20 32 35 2E 35 20 4C ");
            r.Append("0D 0A 4D 43 48 43 20 33 ");
            r.Append("33 2E 30 20 0D 0A 52 44 ");
            r.Append("57 20 31 34 2E ");
            r.Append("39 37 43 44 03 02 30 32 ");
            r.Append("30 20 0D 0A 50 4C 54 20 ");
            r.Append("31 34 34 20 4C 0D 0A 4D ");
            r.Append("50 56 20 31 31 2E 35 20 ");
            r.Append("0D 0A 11 30 35 0D 0A 4C ");
            r.Append("59 23 20 31 2E 36 34 20 ");
            r.Append("0D 0A 4D 4F 23 20 30 2E ");
            r.Append("33 39 20 0D 0A 4E 45 23 ");
            r.Append("20 32 2E 39 33 20 0D 0A ");
            r.Append("45 4F 23 20 30 2E 30 38 ");
            r.Append("20 0D 0A 42 41 23 20 30 ");
            r.Append("2E 30 32 20 0D 0A 11 30 ");
            r.Append("35 0D 0A 4C 59 25 20 33 ");
            r.Append("32 2E 34 20 0D 0A 4D 4F ");
            r.Append("25 20 37 2E 37 20 0D 0A ");
            r.Append("4E 45 25 20 35 37 2E 39 ");
            r.Append("20 0D 0A 45 4F 25 20 31 ");
            r.Append("2E 35 20 0D 0A 42 41 25 ");
            r.Append("20 30 2E 35 20 0D 0A 11 ");
            r.Append("30 30 0D 0A 11 30 34 0D ");
            r.Append("0A 45 72 79 74 68 72 6F ");
            r.Append("63 79 74 6F 73 69 73 0D ");
            r.Append("0A 47 69 61 6E 74 20 50 ");
            r.Append("6C 61 74 65 6C 65 74 73 ");
            r.Append("0D 0A 41 62 6E 6F 72 6D ");
            r.Append("61 6C 20 52 42 43 20 50 ");
            r.Append("6F 70 0D 0A 41 62 6E 6F ");
            r.Append("72 6D 61 6C 20 50 4C 54 ");
            r.Append("20 50 6F 70 0D 0A 11 30 ");
            r.Append("30 0D 0A 11 30 30 0D 0A ");
            r.Append("11 30 30 0D 0A 11 30 30 ");
            r.Append("0D 0A 11 30 30 0D 0A 11 ");
            r.Append("30 30 0D 0A 11 30 30 0D ");
            r.Append("34 41 36 42 03 02 30 33 ");
            r.Append("0A 11 30 30 0D 0A 11 30 ");
            r.Append("30 0D 0A 11 30 30 0D 0A ");
            r.Append("11 30 30 0D 0A 11 30 30 0D 0A 11 30 30 0D 0A 11 ");
            r.Append("30 30 0D 0A 11 30 30 0D ");
            r.Append("0A 11 30 30 0D 0A 11 0D ");
            r.Append("0A 0D 0A 2D 2D 2D 2D 2D ");
            r.Append("2D 2D 2D 2D 2D 2D 2D 2D ");
            r.Append("2D 0D 0A 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("32 30 41 46 03 ");
            r.Append("30 33 02 30 31 0D 0A 0D ");
            r.Append("0A 0D 0A 0D 0A 0D 0A 0D ");
            r.Append("0A 2D 2D 2D 2D 2D 2D 2D ");
            r.Append("2D 2D 2D 2D 2D 2D 2D 0D ");
            r.Append("0A 11 30 38 0D 0A 44 41 ");
            r.Append("54 45 20 30 31 2F 30 37 ");
            r.Append("2F 31 37 20 0D 0A 54 49 ");
            r.Append("4D 45 20 31 31 3A 34 32 ");
            r.Append("3A 34 36 20 20 20 20 0D ");
            r.Append("0A 49 44 31 20 31 30 30 ");
            r.Append("30 31 35 32 39 0D 0A 43 ");
            r.Append("41 53 53 2F 50 4F 53 20 ");
            r.Append("30 30 30 32 2F 30 34 20 ");
            r.Append("0D 0A 31 45 43 2F 50 20 ");
            r.Append("20 30 30 30 32 30 34 20 ");
            r.Append("0D 0A 49 44 31 53 54 41 ");
            r.Append("54 55 53 20 50 20 0D 0A ");
            r.Append("43 2F 50 53 54 41 54 55 ");
            r.Append("53 20 50 20 0D 0A 57 4C ");
            r.Append("53 54 41 54 55 53 20 47 ");
            r.Append("4F 4F 44 0D 0A 11 30 41 ");
            r.Append("0D 0A 57 42 43 20 38 2E ");
            r.Append("31 20 0D 0A 52 42 43 20 ");
            r.Append("34 2E 30 31 20 0D 0A 48 ");
            r.Append("47 42 20 31 32 2E 32 20 ");
            r.Append("0D 0A 48 43 54 20 33 36 ");
            r.Append("2E 39 20 0D 0A 4D 43 56 ");
            r.Append("20 39 31 2E 39 20 0D 0A ");
            r.Append("4D 43 48 20 33 30 2E 34 ");
            r.Append("20 0D 0A 4D 43 48 43 20 ");
            r.Append("33 33 2E 31 20 0D 0A 52 ");
            r.Append("44 57 20 31 36 2E 33 20 ");
            r.Append("48 0D 0A 50 4C ");
            r.Append("38 45 44 46 03 02 30 32 ");
            r.Append("54 20 32 38 34 20 0D 0A ");
            r.Append("4D 50 56 20 39 2E 30 20 ");
            r.Append("0D 0A 11 30 35 0D 0A 4C ");
            r.Append("59 23 20 32 2E 36 30 20 ");
            r.Append("0D 0A 4D 4F 23 20 30 2E ");
            r.Append("35 31 20 0D 0A 4E 45 23 ");
            r.Append("20 34 2E 37 35 20 0D 0A ");
            r.Append("45 4F 23 20 30 2E 31 38 ");
            r.Append("20 0D 0A 42 41 23 20 30 ");
            r.Append("2E 30 35 20 0D 0A 11 30 ");
            r.Append("35 0D 0A 4C 59 25 20 33 ");
            r.Append("32 2E 31 20 0D 0A 4D 4F ");
            r.Append("25 20 36 2E 33 20 0D 0A ");
            r.Append("4E 45 25 20 35 38 2E 37 ");
            r.Append("20 0D 0A 45 4F 25 20 32 ");
            r.Append("2E 33 20 0D 0A 42 41 25 ");
            r.Append("20 30 2E 36 20 0D 0A 11 ");
            r.Append("30 30 0D 0A 11 30 32 0D ");
            r.Append("0A 41 6E 69 73 6F 63 79 ");
            r.Append("74 6F 73 69 73 0D 0A 41 ");
            r.Append("62 6E 6F 72 6D 61 6C 20 ");
            r.Append("52 42 43 20 50 6F 70 0D ");
            r.Append("0A 11 30 30 0D 0A 11 30 ");
            r.Append("30 0D 0A 11 30 30 0D 0A ");
            r.Append("11 30 30 0D 0A 11 30 30 ");
            r.Append("0D 0A 11 30 30 0D 0A 11 ");
            r.Append("30 30 0D 0A 11 30 30 0D ");
            r.Append("0A 11 30 30 0D 0A 11 30 ");
            r.Append("30 0D 0A 11 30 30 0D 0A ");
            r.Append("11 30 30 0D 0A 11 30 30 ");
            r.Append("0D 0A 11 30 30 0D 0A 11 ");
            r.Append("30 30 0D 0A 11 30 30 0D ");
            r.Append("36 32 37 33 03 02 30 33 ");
            r.Append("0A 11 0D 0A 0D 0A 2D 2D ");
            r.Append("2D 2D 2D 2D 2D 2D 2D 2D ");
            r.Append("2D 2D 2D 2D 0D 0A 20 20 20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("34 36 37 44 03 ");
            r.Append("30 33 02 30 31 0D 0A 0D ");
            r.Append("0A 0D 0A 0D 0A 0D 0A 0D ");
            r.Append("0A 2D 2D 2D 2D 2D 2D 2D ");
            r.Append("2D 2D 2D 2D 2D 2D 2D 0D ");
            r.Append("0A 11 30 38 0D 0A 44 41 ");
            r.Append("54 45 20 30 31 2F 30 37 ");
            r.Append("2F 31 37 20 0D 0A 54 49 ");
            r.Append("4D 45 20 31 31 3A 34 32 ");
            r.Append("3A 30 39 20 20 20 20 0D ");
            r.Append("0A 49 44 31 20 31 30 30 ");
            r.Append("30 31 35 32 38 0D 0A 43 ");
            r.Append("41 53 53 2F 50 4F 53 20 ");
            r.Append("30 30 30 32 2F 30 33 20 ");
            r.Append("0D 0A 31 45 43 2F 50 20 ");
            r.Append("20 30 30 30 32 30 33 20 ");
            r.Append("0D 0A 49 44 31 53 54 41 ");
            r.Append("54 55 53 20 50 20 0D 0A ");
            r.Append("43 2F 50 53 54 41 54 55 ");
            r.Append("53 20 50 20 0D 0A 57 4C ");
            r.Append("53 54 41 54 55 53 20 47 ");
            r.Append("4F 4F 44 0D 0A 11 30 41 ");
            r.Append("0D 0A 57 42 43 20 31 30 ");
            r.Append("2E 32 20 0D 0A 52 42 43 ");
            r.Append("20 35 2E 33 33 20 48 0D ");
            r.Append("0A 48 47 42 20 31 35 2E ");
            r.Append("31 20 0D 0A 48 43 54 20 ");
            r.Append("34 35 2E 32 20 0D 0A 4D ");
            r.Append("43 56 20 38 34 2E 38 20 ");
            r.Append("0D 0A 4D 43 48 20 32 38 ");
            r.Append("2E 34 20 0D 0A 4D 43 48 ");
            r.Append("43 20 33 33 2E 35 20 0D ");
            r.Append("0A 52 44 57 20 31 32 2E ");
            r.Append("38 20 0D 0A 50 ");
            r.Append("37 34 38 32 03 02 30 32 ");
            r.Append("4C 54 20 31 33 39 20 52 ");
            r.Append("4C 0D 0A 4D 50 56 20 31 ");
            r.Append("31 2E 38 20 52 0D 0A 11 ");
            r.Append("30 35 0D 0A 4C 59 23 20 ");
            r.Append("32 2E 37 34 20 0D 0A 4D ");
            r.Append("4F 23 20 30 2E 34 31 20 ");
            r.Append("0D 0A 4E 45 23 20 36 2E ");
            r.Append("38 31 20 0D 0A 45 4F 23 ");
            r.Append("20 30 2E 32 32 20 0D 0A ");
            r.Append("42 41 23 20 30 2E 30 32 ");
            r.Append("20 0D 0A 11 30 35 0D 0A ");
            r.Append("4C 59 25 20 32 36 2E 39 ");
            r.Append("20 0D 0A 4D 4F 25 20 34 ");
            r.Append("2E 30 20 0D 0A 4E 45 25 ");
            r.Append("20 36 36 2E 38 20 0D 0A ");
            r.Append("45 4F 25 20 32 2E 31 20 ");
            r.Append("0D 0A 42 41 25 20 30 2E ");
            r.Append("32 20 0D 0A 11 30 30 0D ");
            r.Append("0A 11 30 33 0D 0A 47 69 ");
            r.Append("61 6E 74 20 50 6C 61 74 ");
            r.Append("65 6C 65 74 73 0D 0A 50 ");
            r.Append("6C 61 74 65 6C 65 74 20 ");
            r.Append("43 6C 75 6D 70 73 0D 0A ");
            r.Append("41 62 6E 6F 72 6D 61 6C ");
            r.Append("20 50 4C 54 20 50 6F 70 ");
            r.Append("0D 0A 11 30 30 0D 0A 11 ");
            r.Append("30 30 0D 0A 11 30 30 0D ");
            r.Append("0A 11 30 30 0D 0A 11 30 ");
            r.Append("30 0D 0A 11 30 30 0D 0A ");
            r.Append("11 30 30 0D 0A 11 30 30 ");
            r.Append("0D 0A 11 30 30 0D 0A 11 ");
            r.Append("30 30 0D 0A 11 30 30 0D ");
            r.Append("39 32 30 34 03 02 30 33 ");
            r.Append("0A 11 30 30 0D 0A 11 30 ");
            r.Append("30 0D 0A 11 30 30 0D 0A ");
            r.Append("11 30 30 0D 0A 11 30 30 0D 0A 11 0D 0A 0D 0A 2D ");
            r.Append("2D 2D 2D 2D 2D 2D 2D 2D ");
            r.Append("2D 2D 2D 2D 2D 0D 0A 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("41 45 44 44 03 ");
            r.Append("30 32 02 30 31 0D 0A 0D ");
            r.Append("0A 0D 0A 0D 0A 0D 0A 0D ");
            r.Append("0A 2D 2D 2D 2D 2D 2D 2D ");
            r.Append("2D 2D 2D 2D 2D 2D 2D 0D ");
            r.Append("0A 11 30 38 0D 0A 44 41 ");
            r.Append("54 45 20 30 31 2F 30 37 ");
            r.Append("2F 31 37 20 0D 0A 54 49 ");
            r.Append("4D 45 20 31 31 3A 34 31 ");
            r.Append("3A 33 37 20 20 20 20 0D ");
            r.Append("0A 49 44 31 20 31 30 30 ");
            r.Append("30 31 35 32 37 0D 0A 43 ");
            r.Append("41 53 53 2F 50 4F 53 20 ");
            r.Append("30 30 30 32 2F 30 32 20 ");
            r.Append("0D 0A 31 45 43 2F 50 20 ");
            r.Append("20 30 30 30 32 30 32 20 ");
            r.Append("0D 0A 49 44 31 53 54 41 ");
            r.Append("54 55 53 20 50 20 0D 0A ");
            r.Append("43 2F 50 53 54 41 54 55 ");
            r.Append("53 20 50 20 0D 0A 57 4C ");
            r.Append("53 54 41 54 55 53 20 47 ");
            r.Append("4F 4F 44 0D 0A 11 30 41 ");
            r.Append("0D 0A 57 42 43 20 38 2E ");
            r.Append("39 20 0D 0A 52 42 43 20 ");
            r.Append("34 2E 35 33 20 0D 0A 48 ");
            r.Append("47 42 20 31 34 2E 32 20 ");
            r.Append("0D 0A 48 43 54 20 34 32 ");
            r.Append("2E 36 20 0D 0A 4D 43 56 ");
            r.Append("20 39 34 2E 30 20 0D 0A ");
            r.Append("4D 43 48 20 33 31 2E 33 ");
            r.Append("20 0D 0A 4D 43 48 43 20 ");
            r.Append("33 33 2E 33 20 0D 0A 52 ");
            r.Append("44 57 20 31 33 2E 39 20 ");
            r.Append("0D 0A 50 4C 54 ");
            r.Append("30 31 36 34 03 02 30 32 ");
            r.Append("20 32 32 33 20 0D 0A 4D ");
            r.Append("50 56 20 31 31 2E 37 20 ");
            r.Append("0D 0A 11 30 35 0D 0A 4C ");
            r.Append("59 23 20 33 2E 39 38 20 ");
            r.Append("48 0D 0A 4D 4F 23 20 30 ");
            r.Append("2E 35 39 20 0D 0A 4E 45 ");
            r.Append("23 20 34 2E 31 32 20 0D ");
            r.Append("0A 45 4F 23 20 30 2E 31 ");
            r.Append("34 20 0D 0A 42 41 23 20 ");
            r.Append("30 2E 30 34 20 0D 0A 11 ");
            r.Append("30 35 0D 0A 4C 59 25 20 ");
            r.Append("34 34 2E 38 20 48 0D 0A ");
            r.Append("4D 4F 25 20 36 2E 37 20 ");
            r.Append("0D 0A 4E 45 25 20 34 36 ");
            r.Append("2E 34 20 0D 0A 45 4F 25 ");
            r.Append("20 31 2E 36 20 0D 0A 42 ");
            r.Append("41 25 20 30 2E 35 20 0D ");
            r.Append("0A 11 30 30 0D 0A 11 30 ");
            r.Append("30 0D 0A 11 30 30 0D 0A ");
            r.Append("11 30 30 0D 0A 11 30 30 ");
            r.Append("0D 0A 11 30 30 0D 0A 11 ");
            r.Append("30 30 0D 0A 11 30 30 0D ");
            r.Append("0A 11 30 30 0D 0A 11 30 ");
            r.Append("30 0D 0A 11 30 30 0D 0A ");
            r.Append("11 30 30 0D 0A 11 30 30 ");
            r.Append("0D 0A 11 30 30 0D 0A 11 ");
            r.Append("30 30 0D 0A 11 30 30 0D ");
            r.Append("0A 11 30 30 0D 0A 11 30 ");
            r.Append("30 0D 0A 11 0D 0A 0D 0A ");
            r.Append("2D 2D 2D 2D 2D 2D 2D 2D ");
            r.Append("2D 2D 2D 2D 2D 2D 0D 0A ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("41 35 46 33 03 ");
            r.Append("30 32 02 30 31 0D 0A 0D ");
            r.Append("0A 0D 0A 0D 0A 0D 0A 0D ");
            r.Append("0A 2D 2D 2D 2D 2D 2D 2D ");
            r.Append("2D 2D 2D 2D 2D 2D 2D 0D ");
            r.Append("0A 11 30 38 0D 0A 44 41 ");
            r.Append("54 45 20 30 31 2F 30 37 ");
            r.Append("2F 31 37 20 0D 0A 54 49 ");
            r.Append("4D 45 20 31 31 3A 32 34 ");
            r.Append("3A 30 30 20 20 20 20 0D ");
            r.Append("0A 49 44 31 20 31 30 30 ");
            r.Append("30 31 35 32 35 0D 0A 43 ");
            r.Append("41 53 53 2F 50 4F 53 20 ");
            r.Append("30 30 30 33 2F 30 35 20 ");
            r.Append("0D 0A 31 45 43 2F 50 20 ");
            r.Append("20 30 30 30 33 30 35 20 ");
            r.Append("0D 0A 49 44 31 53 54 41 ");
            r.Append("54 55 53 20 50 20 0D 0A ");
            r.Append("43 2F 50 53 54 41 54 55 ");
            r.Append("53 20 50 20 0D 0A 57 4C ");
            r.Append("53 54 41 54 55 53 20 4E ");
            r.Append("4F 20 4D 41 54 43 48 0D ");
            r.Append("0A 11 30 41 0D 0A 57 42 ");
            r.Append("43 20 37 2E 39 20 0D 0A ");
            r.Append("52 42 43 20 34 2E 34 34 ");
            r.Append("20 0D 0A 48 47 42 20 31 ");
            r.Append("31 2E 37 20 0D 0A 48 43 ");
            r.Append("54 20 33 35 2E 34 20 0D ");
            r.Append("0A 4D 43 56 20 37 39 2E ");
            r.Append("38 20 0D 0A 4D 43 48 20 ");
            r.Append("32 36 2E 33 20 4C 0D 0A ");
            r.Append("4D 43 48 43 20 33 33 2E ");
            r.Append("30 20 0D 0A 52 44 57 20 ");
            r.Append("31 34 2E 37 20 ");
            r.Append("35 35 41 39 03 02 30 32 ");
            r.Append("48 0D 0A 50 4C 54 20 33 ");
            r.Append("32 33 20 0D 0A 4D 50 56 ");
            r.Append("20 39 2E 35 20 0D 0A 11 ");
            r.Append("30 35 0D 0A 4C 59 23 20 ");
            r.Append("32 2E 35 33 20 0D 0A 4D ");
            r.Append("4F 23 20 30 2E 35 34 20 ");
            r.Append("0D 0A 4E 45 23 20 34 2E ");
            r.Append("32 38 20 0D 0A 45 4F 23 ");
            r.Append("20 30 2E 34 35 20 0D 0A ");
            r.Append("42 41 23 20 30 2E 31 30 ");
            r.Append("20 0D 0A 11 30 35 0D 0A ");
            r.Append("4C 59 25 20 33 32 2E 30 ");
            r.Append("20 0D 0A 4D 4F 25 20 36 ");
            r.Append("2E 38 20 0D 0A 4E 45 25 ");
            r.Append("20 35 34 2E 32 20 0D 0A ");
            r.Append("45 4F 25 20 35 2E 37 20 ");
            r.Append("0D 0A 42 41 25 20 31 2E ");
            r.Append("33 20 0D 0A 11 30 30 0D ");
            r.Append("0A 11 30 30 0D 0A 11 30 ");
            r.Append("30 0D 0A 11 30 30 0D 0A ");
            r.Append("11 30 30 0D 0A 11 30 30 ");
            r.Append("0D 0A 11 30 30 0D 0A 11 ");
            r.Append("30 30 0D 0A 11 30 30 0D ");
            r.Append("0A 11 30 30 0D 0A 11 30 ");
            r.Append("30 0D 0A 11 30 30 0D 0A ");
            r.Append("11 30 30 0D 0A 11 30 30 ");
            r.Append("0D 0A 11 30 30 0D 0A 11 ");
            r.Append("30 30 0D 0A 11 30 30 0D ");
            r.Append("0A 11 30 30 0D 0A 11 0D ");
            r.Append("0A 0D 0A 2D 2D 2D 2D 2D ");
            r.Append("2D 2D 2D 2D 2D 2D 2D 2D ");
            r.Append("2D 0D 0A 20 20 20 20 20 ");
            r.Append("36 35 46 34 03 ");
            r.Append("30 32 02 30 31 0D 0A 0D ");
            r.Append("0A 0D 0A 0D 0A 0D 0A 0D ");
            r.Append("0A 2D 2D 2D 2D 2D 2D 2D ");
            r.Append("2D 2D 2D 2D 2D 2D 2D 0D 0A 11 30 38 0D 0A 44 41 ");
            r.Append("54 45 20 30 31 2F 30 37 ");
            r.Append("2F 31 37 20 0D 0A 54 49 ");
            r.Append("4D 45 20 31 31 3A 32 33 ");
            r.Append("3A 32 37 20 20 20 20 0D ");
            r.Append("0A 49 44 31 20 31 30 30 ");
            r.Append("30 31 35 32 36 0D 0A 43 ");
            r.Append("41 53 53 2F 50 4F 53 20 ");
            r.Append("30 30 30 33 2F 30 34 20 ");
            r.Append("0D 0A 31 45 43 2F 50 20 ");
            r.Append("20 30 30 30 33 30 34 20 ");
            r.Append("0D 0A 49 44 31 53 54 41 ");
            r.Append("54 55 53 20 50 20 0D 0A ");
            r.Append("43 2F 50 53 54 41 54 55 ");
            r.Append("53 20 50 20 0D 0A 57 4C ");
            r.Append("53 54 41 54 55 53 20 4E ");
            r.Append("4F 20 4D 41 54 43 48 0D ");
            r.Append("0A 11 30 41 0D 0A 57 42 ");
            r.Append("43 20 38 2E 36 20 0D 0A ");
            r.Append("52 42 43 20 34 2E 39 33 ");
            r.Append("20 0D 0A 48 47 42 20 31 ");
            r.Append("36 2E 33 20 0D 0A 48 43 ");
            r.Append("54 20 34 38 2E 39 20 0D ");
            r.Append("0A 4D 43 56 20 39 39 2E ");
            r.Append("32 20 48 0D 0A 4D 43 48 ");
            r.Append("20 33 33 2E 31 20 48 0D ");
            r.Append("0A 4D 43 48 43 20 33 33 ");
            r.Append("2E 34 20 0D 0A 52 44 57 ");
            r.Append("20 31 33 2E 33 ");
            r.Append("46 33 45 32 03 02 30 32 ");
            r.Append("20 0D 0A 50 4C 54 20 32 ");
            r.Append("33 30 20 0D 0A 4D 50 56 ");
            r.Append("20 39 2E 38 20 0D 0A 11 ");
            r.Append("30 35 0D 0A 4C 59 23 20 ");
            r.Append("32 2E 37 38 20 0D 0A 4D ");
            r.Append("4F 23 20 30 2E 35 33 20 ");
            r.Append("0D 0A 4E 45 23 20 35 2E ");
            r.Append("30 31 20 0D 0A 45 4F 23 ");
            r.Append("20 30 2E 32 35 20 0D 0A ");
            r.Append("42 41 23 20 30 2E 30 34 ");
            r.Append("20 0D 0A 11 30 35 0D 0A ");
            r.Append("4C 59 25 20 33 32 2E 33 ");
            r.Append("20 0D 0A 4D 4F 25 20 36 ");
            r.Append("2E 31 20 0D 0A 4E 45 25 ");
            r.Append("20 35 38 2E 33 20 0D 0A ");
            r.Append("45 4F 25 20 32 2E 39 20 ");
            r.Append("0D 0A 42 41 25 20 30 2E ");
            r.Append("34 20 0D 0A 11 30 30 0D ");
            r.Append("0A 11 30 30 0D 0A 11 30 ");
            r.Append("30 0D 0A 11 30 30 0D 0A ");
            r.Append("11 30 30 0D 0A 11 30 30 ");
            r.Append("0D 0A 11 30 30 0D 0A 11 ");
            r.Append("30 30 0D 0A 11 30 30 0D ");
            r.Append("0A 11 30 30 0D 0A 11 30 ");
            r.Append("30 0D 0A 11 30 30 0D 0A ");
            r.Append("11 30 30 0D 0A 11 30 30 ");
            r.Append("0D 0A 11 30 30 0D 0A 11 ");
            r.Append("30 30 0D 0A 11 30 30 0D ");
            r.Append("0A 11 30 30 0D 0A 11 0D ");
            r.Append("0A 0D 0A 2D 2D 2D 2D 2D ");
            r.Append("2D 2D 2D 2D 2D 2D 2D 2D ");
            r.Append("2D 0D 0A 20 20 20 20 20 ");
            r.Append("30 34 30 41 03 ");
            r.Append("30 33 02 30 31 0D 0A 0D ");
            r.Append("0A 0D 0A 0D 0A 0D 0A 0D ");
            r.Append("0A 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 0D ");
            r.Append("0A 11 30 38 0D 0A 44 41 ");
            r.Append("54 45 20 30 31 2F 30 37 ");
            r.Append("2F 31 37 20 0D 0A 54 49 ");
            r.Append("4D 45 20 31 31 3A 32 32 ");
            r.Append("3A 35 34 20 20 20 20 0D ");
            r.Append("0A 49 44 31 20 31 30 30 ");
            r.Append("30 31 35 33 33 0D 0A 43 ");
            r.Append("41 53 53 2F 50 4F 53 20 ");
            r.Append("30 30 30 33 2F 30 33 20 ");
            r.Append("0D 0A 31 45 43 2F 50 20 ");
            r.Append("20 30 30 30 33 30 33 20 ");
            r.Append("0D 0A 49 44 31 53 54 41 ");
            r.Append("54 55 53 20 50 20 0D 0A ");
            r.Append("43 2F 50 53 54 41 54 55 ");
            r.Append("53 20 50 20 0D 0A 57 4C ");
            r.Append("53 54 41 54 55 53 20 4E ");
            r.Append("4F 20 4D 41 54 43 48 0D ");
            r.Append("0A 11 30 41 0D 0A 57 42 ");
            r.Append("43 20 31 30 2E 32 20 0D ");
            r.Append("0A 52 42 43 20 35 2E 35 ");
            r.Append("33 20 48 0D 0A 48 47 42 ");
            r.Append("20 31 35 2E 34 20 0D 0A ");
            r.Append("48 43 54 20 34 36 2E 31 ");
            r.Append("20 0D 0A 4D 43 56 20 38 ");
            r.Append("33 2E 34 20 0D 0A 4D 43 ");
            r.Append("48 20 32 37 2E 38 20 0D ");
            r.Append("0A 4D 43 48 43 20 33 33 ");
            r.Append("2E 34 20 0D 0A 52 44 57 ");
            r.Append("20 31 34 2E 38 ");
            r.Append("31 45 44 46 03 02 30 32 ");
            r.Append("20 48 0D 0A 50 4C 54 20 ");
            r.Append("33 36 35 20 0D 0A 4D 50 ");
            r.Append("56 20 37 2E 39 20 4C 0D 0A 11 30 35 0D 0A 4C 59 ");
            r.Append("23 20 33 2E 37 36 20 48 ");
            r.Append("0D 0A 4D 4F 23 20 30 2E ");
            r.Append("36 36 20 0D 0A 4E 45 23 ");
            r.Append("20 35 2E 37 30 20 0D 0A ");
            r.Append("45 4F 23 20 30 2E 30 37 ");
            r.Append("20 0D 0A 42 41 23 20 30 ");
            r.Append("2E 30 33 20 0D 0A 11 30 ");
            r.Append("35 0D 0A 4C 59 25 20 33 ");
            r.Append("36 2E 38 20 0D 0A 4D 4F ");
            r.Append("25 20 36 2E 35 20 0D 0A ");
            r.Append("4E 45 25 20 35 35 2E 38 ");
            r.Append("20 0D 0A 45 4F 25 20 30 ");
            r.Append("2E 37 20 0D 0A 42 41 25 ");
            r.Append("20 30 2E 32 20 0D 0A 11 ");
            r.Append("30 30 0D 0A 11 30 32 0D ");
            r.Append("0A 45 72 79 74 68 72 6F ");
            r.Append("63 79 74 6F 73 69 73 0D ");
            r.Append("0A 41 62 6E 6F 72 6D 61 ");
            r.Append("6C 20 52 42 43 20 50 6F ");
            r.Append("70 0D 0A 11 30 30 0D 0A ");
            r.Append("11 30 30 0D 0A 11 30 30 ");
            r.Append("0D 0A 11 30 30 0D 0A 11 ");
            r.Append("30 30 0D 0A 11 30 30 0D ");
            r.Append("0A 11 30 30 0D 0A 11 30 ");
            r.Append("30 0D 0A 11 30 30 0D 0A ");
            r.Append("11 30 30 0D 0A 11 30 30 ");
            r.Append("0D 0A 11 30 30 0D 0A 11 ");
            r.Append("30 30 0D 0A 11 30 30 0D ");
            r.Append("42 45 45 35 03 02 30 33 ");
            r.Append("0A 11 30 30 0D 0A 11 30 ");
            r.Append("30 0D 0A 11 0D 0A 0D 0A 2D 2D 2D 2D 2D 2D 2D 2D ");
            r.Append("2D 2D 2D 2D 2D 2D 0D 0A ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("20 20 20 20 20 20 20 20 ");
            r.Append("34 30 42 34 03 ");

            // The incoming hex text is logged with the Insert prefix before any change, so the log
            // holds exactly the text that was parsed.
            DataLog l = new DataLog() { strPrefix = "Insert" };
            l.GeneralLog("->"+Data);

            // Each "03 02" pair is removed first, then every remaining "02" substring, so none of
            // these reach the ASCII conversion. The order matters: removing "02" first would leave
            // an "03 " behind from each pair.
            Data = Data.Replace("03 02", "").Replace("02","");
            Data = Util.HexString2Ascii(Data);
            
            // Carriage returns are dropped so that splitting on line feeds gives one break per CR
            // LF ending. Lines can still have trailing spaces.
            Data = Data.Replace("\r", "");
            // Holds the lab number from the most recent matching ID1 line.
            string k = "";
            string[] Lines = Data.Split('\n');
            // All parsing runs inside one try block. An exception on any line stops parsing, skips
            // mo.Insert and is logged as ERROR. Examples are a line with no space where a second
            // token is read, or a run that reaches past the last line.
            try
            {
                // One counter numbers the parameters of both kinds of run, so codes continue from
                // the WBC run into the Y# run. It advances only when a reading is recorded.
                // Example: with Machine "M" and ten non-empty WBC readings first, those get M_1 to
                // M_10 and the first Y# reading gets M_11.
                int paramNo = 1;
                // A single object collects every reading of the message. Its Param, Machine and
                // Reading fields are overwritten before each AddRecord, and its dtRecord rows are
                // counted before saving.
                Mac_Observation mo = new Mac_Observation();
                for (int i = 0; i <= Lines.Length - 1; i++)
                {
                    // Matches only where "ID1" is followed by a space. The lab number is the rest
                    // of the line with "ID1" removed and trimmed. It stays set on mo until another
                    // matching line replaces it.
                    if (Lines[i].Contains("ID1 "))
                    {
                        k = Lines[i].Replace("ID1", "").ToString().Trim();
                        mo.LabNo = k;
                    }
                    // A line starting with "WBC" opens a run of ten lines that includes the line
                    // itself. Each line's second space-separated token is taken as the raw result.
                    if (Lines[i].StartsWith("WBC"))
                        {
                        for (int y = i; y < i + 10; y++)
                        {
                            // The parameter code is the Machine setting joined to the current
                            // counter; Machine "M" and counter 4 give "M_4".
                            string Param = Machine + "_" + paramNo;
                            // The token is trimmed. A line with no space makes this index throw,
                            // which ends parsing through the catch.
                            string Results = Lines[y].ToString().Split(' ')[1].Trim();
                            // Results of four characters or fewer are kept unchanged. A longer
                            // result is reshaped by the current counter and by Util.isNumeric. If
                            // it matches neither numeric branch nor counter 3, it keeps its first
                            // five characters, so "abcdefg" becomes "abcde".
                            if (Results.Length > 4)
                            {
                                // When the counter is 5, a numeric result goes through
                                // Util.GetDecimal whole instead of being cut down first.
                                if (paramNo == 5 && Util.isNumeric(Results))
                                {
                                    Results = Util.GetDecimal(Results).ToString();
                                }
                                else if (Util.isNumeric(Results))
                                {
                                    // Other long numeric results are cut to their last four
                                    // characters before GetDecimal; "123.45" is reduced to "3.45".
                                    Results = Util.GetDecimal(Results.Substring(Results.Length - 4).Trim()).ToString();
                                }
                                else if (paramNo == 3)
                                {
                                    // When the counter is 3, a non-numeric result loses its last
                                    // five characters. Replace removes every occurrence of that
                                    // tail, so "ab12345" becomes "ab".
                                    Results = Results.Replace(Results.Substring(Results.Length - 5).ToString(), "");
                                }
                                else Results = Results.Substring(0, 5).ToString();
                            }
                            // These fields are set even when the result is empty, but the record
                            // is added only under the test below.
                            mo.Param = Param;
                            mo.Machine = Machine;
                            mo.Reading = Results;
                            // An empty result adds no record and uses no parameter number. For
                            // example, two spaces after the label make the second token empty.
                            if (Results != "")
                            {
                                paramNo++;
                                mo.AddRecord();
                            }

                        }
                    }

                    // Any line containing "Y#" opens a run of thirteen lines starting with itself.
                    // Parameter numbers continue from wherever the counter stands.
                    if (Lines[i].Contains("Y#"))
                    {
                        for (int y = i; y < i + 13; y++)
                        {
                            string Param = Machine + "_" + paramNo;
                            string Results;
                            // A line with no space gives an empty result and is skipped. Unlike in
                            // the WBC run, the token here is not trimmed.
                            if (Lines[y].Contains(" "))
                            {
                                Results = Lines[y].ToString().Split(' ')[1];
                            }
                            else Results = "";
                            // Only results longer than four characters are changed; shorter ones
                            // are stored as they are.
                            if (Results.Length>4)
                            {
                                if (Util.isNumeric(Results))
                                {
                                    // A long numeric result keeps its last four characters and
                                    // goes through Util.GetDecimal.
                                    Results = Util.GetDecimal(Results.Substring(Results.Length - 4)).ToString();
                                }
                                else if (Results.Contains(":::::"))
                                {
                                    // A result containing ":::::" becomes a single space. That is
                                    // non-empty, so it is still recorded and takes its own
                                    // parameter number.
                                    Results = " ";
                                }
                                else Results = Results.Substring(Results.Length - 7).ToString();
                            }
                            mo.Param = Param;
                            mo.Machine = Machine;
                            mo.Reading = Results;
                            // Same rule as the WBC run: only non-empty results advance paramNo and
                            // reach AddRecord.
                            if (Results != "")
                            {
                                paramNo++;
                                mo.AddRecord();
                            }
                        }
                    }

                }
                // mo.Insert is called only when at least one reading was added. A message with no
                // WBC or Y# lines therefore leads to no Insert call.
                if (mo.dtRecord.Rows.Count > 0)
                {
                    mo.Insert();
                }
            }
            catch (Exception ex)
            {
                // Failures are logged with the ERROR prefix and not rethrown. The DataReceived
                // handler that called Insert returns normally and keeps handling later chunks.
                DataLog Log = new DataLog();
                Log.strPrefix = "ERROR";
                Log.GeneralLog(ex.ToString());
            }
        }
        /// <summary>
        /// Converts the hex text "06" with Util.HexStringToByteArray and writes the resulting bytes
        /// to the shared port. It relies on load having already replaced port with the global port.
        /// </summary>
        private void SendACK()
        {
            byte[] SendByteData = Util.HexStringToByteArray("06");
            port.Write(SendByteData, 0, SendByteData.Length);
        }
    }
