/*
 * Receives hex-encoded text from the shared serial port, buffers it and, once a long enough
 * message has arrived, turns it into observation rows. load reads the Machine setting, opens the
 * global port and hooks port_DataReceived. The handler appends each chunk to msg and passes the
 * buffer to Insert once it starts with "30", ends with "03" and is longer than 2000 characters.
 * Insert strips framing pairs, converts the text to ASCII lines, finds the lab number and two
 * blocks of readings, and stores them through Mac_Observation. The field msg is the only state
 * kept between events.
 */
using System;


using System.Linq;



using System.IO.Ports;



public class LH750_New

{
    public string RacNo;
    public string Pos;

    SerialPort port = new SerialPort();

    /// <summary>
    /// Buffer of space-separated hex pairs built up across DataReceived events; it is cleared when
    /// it does not start with "30" and when it is handed to Insert.
    /// </summary>
    string msg = "";

    /// <summary>
    /// Machine name from the app setting; it prefixes every stored parameter name, as in
    /// "&lt;Machine&gt;_3".
    /// </summary>
    string Machine = "";

    string sendData = "";

    bool isTransfer = false;

    int startIndex = 0;

    /// <summary>
    /// load must run before any data is handled, because it fills Machine and attaches the handler
    /// to GlobalData.comPort after OpenPort.
    /// </summary>
    public void load()
    {
       Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        this.Insert("");
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    /// <summary>
    /// Runs once for each DataReceived event, so a message usually arrives over several calls and
    /// is joined in msg.
    /// </summary>
    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            // Only the bytes already buffered are read, so one call may hold part of a message or
            // parts of two.
            int count = port.BytesToRead;
            byte[] data = new byte[count];
            port.Read(data, 0, count);
            string Data = Util.ByteArrayToHexString(data).Trim();

            DataLog objDataLog = new DataLog();
            objDataLog.strPrefix = "RECEIVE";
            objDataLog.GeneralLog(Data + "->");
            GlobalData.DisplayData(Data);
             GlobalData.DisplayDataReading(Util.HexString2Ascii(Data)); 
           // Each chunk is joined with one space, so the buffer stays in "xx xx xx" form, for
           // example "30 35" plus "02 30" gives "30 35 02 30".
           msg = msg.Trim() + " " + Data.Trim();

           msg = msg.Trim();
            // A buffer that does not start with "30" is thrown away, so a chunk that arrives
            // before the start is never kept.
            if (!msg.StartsWith("30"))
            {
                msg = "";
            }
            // A buffer ending in "03" is only logged here; it keeps growing until it also passes
            // the length check below.
            if (msg.StartsWith("30")&& msg.EndsWith("03"))
            {
                objDataLog.strPrefix = "";
                objDataLog.GeneralLog(msg + "->Lenght:" + msg.Length);
                // 2000 characters of "xx " text is about 667 bytes, so shorter messages that end
                // in "03" are not inserted and wait for more data.
                if (msg.Length > 2000)
                {
                    // msg is copied and cleared before Insert runs, so data arriving during
                    // parsing starts a new buffer.
                    string temp = msg;
                    msg = "";
                    this.Insert(temp);
                }
            }


        }
    }

    public void Insert(String Data)
    {
        // Rutin 2
        string Sample = "30 35 02 30 31 0D 0A 0D 0A 0D 0A 0D 0A 0D 0A 0D 0A 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 2D 0D 0A 53 30 32 0D 0A 43 42 43 0D 0A 44 49 46 46 0D " +
"0A 54 43 42 43 0D 0A 30 38 0D 0A 47 30 31 0D 0A 30 41 0D 0A 44 41 54 45 20 30 31 2F 32 33 2F 31 37 0D 0A 54 49 4D 45 20 31 34 3A 35 35 3A 34 36 0D 0A 49 44 31 20 31 30 30 30 30 38 35 31 0D 0A 43 41 53 53 50 4F 53 20 41 30 30 30 37 30 33 0D 0A 49 44 31 53 54 41 54 55 53 20 50 0D 0A 43 2F 50 53 54 41 54 55 53 20 20 0D 0A 53 41 53 54 41 54 55 53 20 4E 4F 20 4D 41 54 43 48 0D 0A 49 4E 53 54 20 43 4F 55 4C 54 45 52 4C 48 37 38 30 0D 0A 4F 50 52 20 4C 41 42 " +
"41 44 4D 49 4E 0D 0A 44 " +
"46 41 43 54 20 20 31 2E " +
"30 30 0D 0A 47 30 32 0D " +
"0A 30 43 0D 0A 57 42 43 " +
"20 38 2E 39 20 0D 0A 52 " +
"42 43 20 33 2E 35 34 20 " +
"4C 0D 0A 48 47 42 20 37 " +
"2E 36 20 61 4C " +
"34 32 42 37 03 02 30 32 " +
"0D 0A 48 43 54 20 32 35 2E 38 20 61 4C 0D 0A 4D 43 56 20 37 33 2E 30 20 " +
"61 4C 0D 0A 4D 43 48 20 " +
"32 31 2E 36 20 61 4C 0D " +
"0A 4D 43 48 43 20 32 39 " +
"2E 36 20 61 4C 0D 0A 52 " +
"44 57 20 31 39 2E 35 20 " +
"61 48 0D 0A 50 4C 54 20 " +
"31 38 37 20 52 0D 0A 50 " +
"43 54 20 30 2E 32 38 35 " +
"20 52 0D 0A 4D 50 56 20 " +
"31 35 2E 33 20 52 48 0D " +
"0A 50 44 57 20 31 36 2E " +
"36 20 52 0D 0A 47 30 35 " +
"0D 0A 30 31 0D 0A 43 4F " +
"4D 4D 45 4E 54 20 55 57 " +
"42 43 20 3D 20 20 31 30 " +
"2E 37 20 52 20 20 5B 52 " +
"65 76 69 65 77 20 73 6D " +
"65 61 72 20 66 6F 72 20 " +
"6E 52 42 43 73 5D 5B 52 " +
"65 76 69 65 77 20 73 6D " +
"65 61 72 20 66 6F 72 20 " +
"62 61 6E 64 73 20 3C 20 " +
"36 25 5D 0D 0A 47 30 36 " +
"0D 0A 30 36 0D 0A 44 45 " +
"46 49 4E 49 54 20 4D 6F " +
"6E 6F 63 79 74 6F 73 69 " +
"73 20 25 0D 0A 44 45 46 " +
"49 4E 49 54 20 4D 6F 6E " +
"6F 63 79 74 6F 73 69 73 " +
"41 39 44 42 03 02 30 33 " +
"20 23 0D 0A 44 45 46 49 " +
"4E 49 54 20 41 6E 65 6D " +
"69 61 0D 0A 44 45 46 49 " +
"4E 49 54 20 4D 69 63 72 " +
"6F 63 79 74 6F 73 69 73 " +
"0D 0A 44 45 46 49 4E 49 " +
"54 20 48 79 70 6F 63 68 " +
"72 6F 6D 69 61 0D 0A 44 " +
"45 46 49 4E 49 54 20 41 " +
"6E 69 73 6F 63 79 74 6F " +
"73 69 73 0D 0A 47 30 37 " +
"0D 0A 30 33 0D 0A 53 55 " +
"53 50 45 43 54 20 47 69 " +
"61 6E 74 20 50 6C 61 74 " +
"65 6C 65 74 73 0D 0A 53 " +
"55 53 50 45 43 54 20 50 " +
"6C 61 74 65 6C 65 74 20 " +
"43 6C 75 6D 70 73 0D 0A " +
"53 55 53 50 45 43 54 20 " +
"57 42 43 20 49 6E 74 65 " +
"72 66 65 72 65 6E 63 65 " +
"0D 0A 47 30 38 0D 0A 30 " +
"31 0D 0A 43 4F 4E 44 49 " +
"54 49 4F 4E 20 53 61 6D " +
"70 6C 65 20 6E 6F 74 20 " +
"76 61 6C 69 64 61 74 65 " +
"64 0D 0A 47 30 39 0D 0A " +
"30 32 0D 0A 4F 54 48 45 " +
"52 20 50 43 54 20 49 53 " +
"20 46 4F 52 20 52 45 53 " +
"45 41 52 43 48 20 4F 4E " +
"4C 59 2C 20 4E 4F 54 20 " +
"44 45 31 44 03 02 30 34 " +
"46 4F 52 20 44 49 41 47 " +
"4E 4F 53 54 49 43 20 50 " +
"52 4F 43 45 44 55 52 45 53 0D 0A 4F 54 48 45 52 " +
"20 50 44 57 20 49 53 20 " +
"46 4F 52 20 52 45 53 45 " +
"41 52 43 48 20 4F 4E 4C " +
"59 2C 20 4E 4F 54 20 46 " +
"4F 52 20 44 49 41 47 4E " +
"4F 53 54 49 43 20 50 52 " +
"4F 43 45 44 55 52 45 53 " +
"0D 0A 47 30 41 0D 0A 30 " +
"31 0D 0A 52 50 20 30 31 " +
"0D 0A 54 44 49 46 46 0D " +
"0A 30 32 0D 0A 47 30 33 " +
"0D 0A 30 36 0D 0A 4C 59 " +
"23 20 31 2E 32 31 20 4C " +
"0D 0A 4D 4F 23 20 30 2E " +
"38 39 20 61 48 0D 0A 4E " +
"45 23 20 36 2E 32 30 20 " +
"48 0D 0A 45 4F 23 20 30 " +
"2E 35 33 20 48 0D 0A 42 " +
"41 23 20 30 2E 30 35 20 " +
"0D 0A 4E 52 42 43 23 20 " +
"30 2E 39 35 20 52 63 48 " +
"0D 0A 47 30 34 0D 0A 30 " +
"36 0D 0A 4C 59 25 20 31 " +
"33 2E 36 20 4C 0D 0A 4D " +
"4F 25 20 31 30 2E 30 20 " +
"61 48 0D 0A 4E 45 25 20 " +
"36 39 2E 39 20 48 0D 0A " +
"45 4F 25 20 35 2E 39 20 " +
"46 32 46 32 03 02 30 35 " +
"48 0D 0A 42 41 25 20 30 " +
"2E 36 20 0D 0A 4E 52 42 " +
"43 25 20 31 30 2E 37 20 " +
"52 63 48 0D 0A 0D 0A 0D " +
"0A 2D 2D 2D 2D 2D 2D 2D " +
"2D 2D 2D 2D 2D 2D 2D 0D " +
"0A 20 20 20 20 20 20 20 " +
"20 20 20 20 20 20 20 20 " +
"20 20 20 20 20 20 20 20 " +
"20 20 20 20 20 20 20 20 " +
"20 20 20 20 20 20 20 20 " +
"20 20 20 20 20 20 20 20 " +
"20 20 20 20 20 20 20 20 " +
"20 20 20 20 20 20 20 20 " +
"20 20 20 20 20 20 20 20 " +
"20 20 20 20 20 20 20 20 " +
"20 20 20 20 20 20 20 20 " +
"20 20 20 20 20 20 20 20 " +
"20 20 20 20 20 20 20 20 " +
"20 20 20 20 20 20 20 20 " +
"20 20 20 20 20 20 20 20 " +
"20 20 20 20 20 20 20 20 " +
"20 20 20 20 20 20 20 20 " +
"20 20 20 20 20 20 20 20 " +
"20 20 20 20 20 20 20 20 " +
"20 20 20 20 20 20 20 20 " +
"20 20 20 20 20 20 20 20 " +
"20 20 20 20 20 20 20 20 " +
"20 20 20 20 20 20 20 20 " +
"20 20 20 20 20 20 20 20 " +
"20 20 20 20 20 20 20 20 " +
"20 20 20 20 20 20 20 20 " +
"38 45 34 44 03 ";
        // rress keeps the text before the "46" pairs (every 'F') are removed, for the DIFF check.
        string rress = Util.HexString2Ascii(Data);
        // Removes every "03 02" pair sequence, then each "02" pair, then each "46" pair. Matches
        // stay inside single pairs because pairs are separated by spaces.
        Data = Data.Replace("03 02","").Replace("02", "").Replace("46","");
        Data = Util.HexString2Ascii(Data);
        // Carriage returns are dropped so that splitting on '\n' gives clean lines.
        Data = Data.Replace("\r", "");
        string LabNo = ""; //Patient ID;
        //calculation of labno
        string data = Data;
        string[] lines = data.Split('\n');

        try
        {

            int temp = 1;
            Mac_Observation obj = new Mac_Observation();
            obj.LabNo = LabNo;
            if (rress.Contains("DIFF"))
            {

                LabNo = lines[16].ToString().Split(' ')[1].Trim();
                obj.LabNo = LabNo;
            }
            else
            {
                LabNo = lines[15].ToString().Split(' ')[1].Trim();
                obj.LabNo = LabNo;
            }

            // Every line is scanned, so each "WBC" line and each line containing "Y#" starts its
            // own block of readings.
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].StartsWith("WBC"))
                {
                    // Takes the WBC line and the nine lines after it. If fewer lines remain, the
                    // index error is caught below and nothing is stored.
                    for (int j = i; j < i + 10; j++)
                    {
                        // temp numbers parameters in order across both blocks, so the Y# readings
                        // carry on after the last WBC reading.
                        string Param = Machine + "_" + temp;
                        string Reading = lines[j].ToString().Split(' ')[1].Trim();
                        // Only readings longer than four characters are cleaned. Numeric ones are
                        // normalised through Util.GetDecimal, and other ones have the listed
                        // fragments removed.
                        if (Reading.Length > 4)
                        {
                            if (temp == 5 && Util.isNumeric(Reading))
                            { Reading = Util.GetDecimal(Reading).ToString(); }
                            else
                            {
                                if (Util.isNumeric(Reading))
                                {
                                    Reading = Util.GetDecimal(Reading).ToString().Replace("C0\u0003\u000202", "");
                                }
                                else
                                {
                                    Reading = Reading.Replace("C002", "").Replace("EDE02", "").Replace("BE0236", "").Trim();
                                }
                            }
                        }
                        obj.Param = Param;
                        obj.Machine = Machine;
                        obj.Reading = Reading;
                        // Empty readings add no record and do not advance temp, so the numbering
                        // has no gaps.
                        if (Reading != "")
                        {
                            temp = temp + 1;
                            obj.AddRecord();
                        }

                    }
                }
                // Takes thirteen lines starting at the matched line and skips the sixth and
                // seventh, so up to eleven readings come from this block.
                if (lines[i].Contains("Y#"))
                {
                    for (int j = i; j < i + 13; j++)
                    {
                        if (j == i + 5 || j == i + 6)
                        { }
                        else
                        {
                            string Param = Machine + "_" + temp;
                            string Reading = "";
                            // A line with no space gives an empty reading, which is then skipped.
                            if (lines[j].Contains(" "))
                                Reading = lines[j].ToString().Split(' ')[1];
                            else
                                Reading = "";
                            // Long readings keep only their last four characters, for example
                            // "ab1.21" becomes "1.21".
                            if (Reading.Length > 4)
                            {
                                if (Util.isNumeric(Reading))
                                { Reading = Util.GetDecimal(Reading.Substring(Reading.Length - 4)).ToString(); }
                                else
                                {
                                    Reading = Reading.Substring(Reading.Length - 4).ToString();
                                }
                            }
                            obj.Param = Param;
                            obj.Machine = Machine;
                            obj.Reading = Reading;
                            if (Reading != "")
                            {
                                temp = temp + 1;
                                obj.AddRecord();
                            }

                        }

                    }
                }
            }
            // Rows are written only after the whole loop succeeds, so any exception during parsing
            // leaves the message unsaved.
            if (obj.dtRecord.Rows.Count > 0)
            {
                obj.Insert();
            }
        }
        catch (Exception ex)
        {
            // Errors are logged with the full exception text under the ERROR prefix.
            DataLog objDataLog = new DataLog();
            objDataLog.strPrefix = "ERROR";
            objDataLog.GeneralLog(ex.ToString());
        }

    }
    private void SendACK()
    {
        // Writes the single byte 06 to the port.
        byte[] SendResponse = Util.HexStringToByteArray("06");
        port.Write(SendResponse, 0, SendResponse.Length);
    }
}
