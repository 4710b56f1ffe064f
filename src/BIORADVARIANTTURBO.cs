/*
 * Receives analyzer output on the shared serial port, acknowledges each chunk, and collects hex
 * text from a chunk starting with "05" until the gathered text ends with "04". Insert turns the
 * hex into text and removes each frame's two leading and three trailing characters. It then splits
 * the result into records and stores one reading per R record under the lab number of the last O
 * record. All rows from one message are written together in a single Mac_Observation insert. load
 * must run first: it opens the port, runs Insert once, and only then hooks the receive handler.
 */
using System;
using System.Data;
using System.IO.Ports;
using System.Text;

public class BIORADVARIANTTURBO
{
    #region BIORADVARIANTTURBO
    /// <summary>
    /// Placeholder; load swaps it for the shared GlobalData.comPort.
    /// </summary>
    SerialPort port = new SerialPort();

    DataTable dtRef = null;
    String msg = "";

    string Machine = "";

    /// <summary>
    /// Replaced by a new Mac_Observation at the start of each parse, so each message fills its own
    /// object.
    /// </summary>
    Mac_Observation objMac = new Mac_Observation();

    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        // Insert is called once at start-up with an empty message, which stores nothing.
        Insert("");
        // The handler is attached only after the start-up Insert call, so no received data is
        // parsed while that call runs.
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        // Any exception from reading, display or the ACK write is caught, and only its message is
        // logged, so the event handler itself does not throw.
        try
        {
            if (port.IsOpen)
            {
                // Each event reads just the bytes waiting at that moment, so a transmission spread
                // over several events is reassembled in msg.
                int bytes = port.BytesToRead; //get bytes to read from incoming
                byte[] comBuffer = new byte[bytes]; //buffer to hold byte array
                port.Read(comBuffer, 0, bytes); //read bytes to buffer
                string data = Util.ByteArrayToHexString(comBuffer).Trim(); //convert bytein string

                GlobalData.DisplayData(data);//display input string.
                GlobalData.DisplayDataReading(Util.HexString2Ascii(data));//display input string.
                // Every chunk is acknowledged with a single 06 byte, including chunks that are
                // later discarded.
                SendACK();
                msg = msg.Trim() + " " + data.Trim();
                msg = msg.Trim();
                // Text not beginning with "05" is thrown away, so only a sequence opened by a "05"
                // chunk can complete.
                if (!msg.StartsWith("05"))
                {
                    msg = "";
                }
                if (msg.StartsWith("05") && msg.EndsWith("04"))
                {
                    // msg is not cleared here; Insert resets it as its first step.
                    Insert(msg);
                }
            }
        }
        catch (Exception exp)
        {
            new DataLog { strPrefix = "Exception" }.GeneralLog(exp.Message);
        }
    }

    /// <summary>
    /// The fixed frame built below is a sample session of the analyser, kept for reference; the
    /// received text is what gets parsed.
    /// </summary>
    public void Insert(string Data)
        {
            // Clearing msg first means the next "05" chunk starts a fresh message even if the
            // parsing below fails.
            msg = "";

            StringBuilder sb = new StringBuilder();
            sb.Append("05 ");
            sb.Append("02 31 48 7C 5C 5E 26 7C ");
            sb.Append("7C 7C 5E 7C 7C 7C 7C 7C ");
            sb.Append("7C 7C 50 7C 7C 32 30 31 ");
            sb.Append("37 30 31 32 35 30 36 31 ");
            sb.Append("38 30 30 0D 50 7C 31 0D ");
            sb.Append("4F 7C 31 7C 31 30 30 30 ");
            sb.Append("30 39 30 37 5E 30 30 31 ");
            sb.Append("5E 30 31 5E 30 30 30 33 ");
            sb.Append("7C 7C 5E 5E 5E 34 7C 7C ");
            sb.Append("7C 7C 7C 7C 7C 7C 7C 7C ");
            sb.Append("7C 7C 7C 7C 7C 7C 7C 7C ");
            sb.Append("7C 7C 31 0D 52 7C 31 7C ");
            sb.Append("5E 5E 5E 55 6E 6B 6E 6F ");
            sb.Append("77 6E 31 5E 41 52 45 41 ");
            sb.Append("7C 30 2E 32 7C 7C 7C 7C ");
            sb.Append("7C 7C 7C 7C 32 30 31 37 ");
            sb.Append("30 31 32 34 30 34 35 30 ");
            sb.Append("30 35 7C 7C 31 0D 52 7C ");
            sb.Append("32 7C 5E 5E 5E 55 6E 6B ");
            sb.Append("6E 6F 77 6E 31 5E 54 49 ");
            sb.Append("4D 45 7C 30 2E 31 31 31 ");
            sb.Append("7C 7C 7C 7C 7C 7C 7C 7C ");
            sb.Append("32 30 31 37 30 31 32 34 ");
            sb.Append("30 34 35 30 30 35 7C 7C ");
            sb.Append("31 0D 52 7C 33 7C 5E 5E ");
            sb.Append("5E 41 31 61 5E 41 52 45 ");
            sb.Append("41 7C 31 2E 30 7C 7C 7C ");
            sb.Append("7C 7C 7C 7C 7C 32 30 31 ");
            sb.Append("37 30 31 32 34 30 34 35 ");
            sb.Append("30 30 35 7C 7C 31 0D 52 ");
            sb.Append("7C 34 17 41 35 0D 0A ");
            sb.Append("02 32 7C 5E 5E 5E 41 31 ");
            sb.Append("61 5E 54 49 4D 45 7C 30 ");
            sb.Append("2E 31 36 33 7C 7C 7C 7C ");
            sb.Append("7C 7C 7C 7C 32 30 31 37 ");
            sb.Append("30 31 32 34 30 34 35 30 ");
            sb.Append("30 35 7C 7C 31 0D 52 7C ");
            sb.Append("35 7C 5E 5E 5E 41 31 62 ");
            sb.Append("5E 41 52 45 41 7C 31 2E ");
            sb.Append("38 7C 7C 7C 7C 7C 7C 7C ");
            sb.Append("7C 32 30 31 37 30 31 32 ");
            sb.Append("34 30 34 35 30 30 35 7C ");
            sb.Append("7C 31 0D 52 7C 36 7C 5E ");
            sb.Append("5E 5E 41 31 62 5E 54 49 ");
            sb.Append("4D 45 7C 30 2E 32 33 33 ");
            sb.Append("7C 7C 7C 7C 7C 7C 7C 7C ");
            sb.Append("32 30 31 37 30 31 32 34 ");
            sb.Append("30 34 35 30 30 35 7C 7C ");
            sb.Append("31 0D 52 7C 37 7C 5E 5E ");
            sb.Append("5E 4C 41 31 63 5E 41 52 ");
            sb.Append("45 41 7C 31 2E 39 7C 7C ");
            sb.Append("7C 7C 7C 7C 7C 7C 32 30 ");
            sb.Append("31 37 30 31 32 34 30 34 ");
            sb.Append("35 30 30 35 7C 7C 31 0D ");
            sb.Append("52 7C 38 7C 5E 5E 5E 4C ");
            sb.Append("41 31 63 5E 54 49 4D 45 ");
            sb.Append("7C 30 2E 34 32 33 7C 7C ");
            sb.Append("7C 7C 7C 7C 7C 7C 32 30 ");
            sb.Append("31 37 30 31 32 34 30 34 ");
            sb.Append("35 30 30 35 7C 7C 31 0D ");
            sb.Append("52 7C 39 7C 5E 5E 5E 41 ");
            sb.Append("31 63 17 42 36 0D 0A ");
            sb.Append("02 33 5E 41 52 45 41 7C ");
            sb.Append("36 2E 32 7C 4E 47 53 50 ");
            sb.Append("7C 7C 7C 7C 7C 7C 7C 32 ");
            sb.Append("30 31 37 30 31 32 34 30 ");
            sb.Append("34 35 30 30 35 7C 7C 31 ");
            sb.Append("0D 52 7C 31 30 7C 5E 5E ");
            sb.Append("5E 41 31 63 5E 54 49 4D ");
            sb.Append("45 7C 30 2E 35 33 30 7C ");
            sb.Append("7C 7C 7C 7C 7C 7C 7C 32 ");
            sb.Append("30 31 37 30 31 32 34 30 ");
            sb.Append("34 35 30 30 35 7C 7C 31 ");
            sb.Append("0D 52 7C 31 31 7C 5E 5E ");
            sb.Append("5E 50 33 5E 41 52 45 41 ");
            sb.Append("7C 33 2E 38 7C 7C 7C 7C ");
            sb.Append("7C 7C 7C 7C 32 30 31 37 ");
            sb.Append("30 31 32 34 30 34 35 30 ");
            sb.Append("30 35 7C 7C 31 0D 52 7C ");
            sb.Append("31 32 7C 5E 5E 5E 50 33 ");
            sb.Append("5E 54 49 4D 45 7C 30 2E ");
            sb.Append("38 30 38 7C 7C 7C 7C 7C ");
            sb.Append("7C 7C 7C 32 30 31 37 30 ");
            sb.Append("31 32 34 30 34 35 30 30 ");
            sb.Append("35 7C 7C 31 0D 52 7C 31 ");
            sb.Append("33 7C 5E 5E 5E 50 34 5E ");
            sb.Append("41 52 45 41 7C 31 2E 36 ");
            sb.Append("7C 7C 7C 7C 7C 7C 7C 7C ");
            sb.Append("32 30 31 37 30 31 32 34 ");
            sb.Append("30 34 35 30 30 35 7C 7C ");
            sb.Append("31 0D 52 7C 31 34 7C 5E ");
            sb.Append("5E 5E 50 34 5E 54 49 4D ");
            sb.Append("45 7C 17 31 44 0D 0A ");
            sb.Append("02 34 30 2E 38 37 33 7C ");
            sb.Append("7C 7C 7C 7C 7C 7C 7C 32 ");
            sb.Append("30 31 37 30 31 32 34 30 ");
            sb.Append("34 35 30 30 35 7C 7C 31 ");
            sb.Append("0D 52 7C 31 35 7C 5E 5E ");
            sb.Append("5E 41 6F 5E 41 52 45 41 ");
            sb.Append("7C 38 34 2E 37 7C 7C 7C ");
            sb.Append("7C 7C 7C 7C 7C 32 30 31 ");
            sb.Append("37 30 31 32 34 30 34 35 ");
            sb.Append("30 30 35 7C 7C 31 0D 52 ");
            sb.Append("7C 31 36 7C 5E 5E 5E 41 ");
            sb.Append("6F 5E 54 49 4D 45 7C 31 ");
            sb.Append("2E 30 32 31 7C 7C 7C 7C ");
            sb.Append("7C 7C 7C 7C 32 30 31 37 ");
            sb.Append("30 31 32 34 30 34 35 30 ");
            sb.Append("30 35 7C 7C 31 0D 52 7C ");
            sb.Append("31 37 7C 5E 5E 5E 54 4F ");
            sb.Append("54 41 4C 5E 41 52 45 41 ");
            sb.Append("7C 31 2E 33 31 7C 7C 7C ");
            sb.Append("7C 7C 7C 7C 7C 32 30 31 ");
            sb.Append("37 30 31 32 34 30 34 35 ");
            sb.Append("30 30 35 7C 7C 31 0D 4C ");
            sb.Append("7C 31 7C 4E 0D 03 31 35 ");
            sb.Append("0D 0A ");
            sb.Append("04 ");

            
            try
            {

                Data = Data.Replace("05", "").Replace("04", "").Trim();
                Data = Util.HexString2Ascii(Data);
                // Frames end in CR LF, so the text splits into one piece per frame plus an empty
                // last piece, which the loop bound leaves out.
                string[] param = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");

                Data = "";
                for (int i = 0; i < param.Length - 1; i++)
                {
                    // Drops two characters from the front and three from the back of each frame; a
                    // piece of length 10 keeps the 5 characters at indexes 2 to 6. A frame shorter
                    // than five characters throws, and the whole message is then only logged.
                    Data += param[i].Substring(2, param[i].Length - 5);
                }

                // Frames are joined before this split, so a record cut across two frames is whole
                // again here.
                param = Data.Split('\r');

                string labNo = "";
                string paramCode = "";
                string paramValue = "";
                objMac = new Mac_Observation();
                // Unlike the frame loop, this one reads every piece, including the one after the
                // final CR.
                for (int i = 0; i < param.Length; i++)
                {
                    if (param[i].StartsWith("O|"))
                    {
                        // For "O|1|123^A", the lab number is "123", the text before the first '^'
                        // of field 2. It applies to every R record after it.
                        labNo = param[i].Split('|')[2].Split('^')[0].Trim();
                    }
                    // Contains is used rather than StartsWith, so any record with "R|" anywhere in
                    // it is read as a result.
                    if (param[i].Contains("R|"))
                    {
                        // The result code is field 2 with every '^' removed, so "^^^X^Y" becomes
                        // "XY". Field 3 is taken as the reading without trimming.
                        paramCode = param[i].Split('|')[2].Replace("^", "").Trim();
                        paramValue = param[i].Split('|')[3];

                        objMac.LabNo = labNo;
                        objMac.Machine = Machine;
                        objMac.Param = Machine + "_" + paramCode;
                        objMac.Suffix = "";
                        objMac.Reading = paramValue;

                        // A row is added only when an O record has set a lab number and the
                        // reading is not empty.
                        if (labNo != "")
                        {
                            if (objMac.Reading != "")
                                objMac.AddRecord();
                        }
                    }
                }

                // Nothing is written when no row passed those checks, as with the empty start-up
                // call.
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                }

            }
            catch (Exception e)
            {
                new DataLog { strPrefix = "Exception" }.GeneralLog(e.Message);
            }
        }
    private void SendACK()
    {
        byte[] buff = Util.HexStringToByteArray("06");
        port.Write(buff, 0, buff.Length);
    }

    #endregion
}
