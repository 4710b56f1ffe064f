/*
 * Talks to an analyser over the shared serial port, answering each received chunk and saving every
 * "name value" line of a complete frame as an observation record. port_DataReceived replies,
 * gathers hex tokens in msg from the first 30 token onward, and calls insert once the text ends
 * with 03. insert strips framing tokens, turns the hex into text lines and, for frames of more
 * than 20 lines, logs each line and adds the records. sendMachineParam fills sendData and writes
 * byte 0x05, but only while msg is empty.
 */
using System;


using System.Data;


using System.IO.Ports;


using System.Text;



namespace DataServer.MODEL

{
    public class LH750_DDN

    {

        SerialPort port = new SerialPort();

        /// <summary>
        /// Hex text gathered across events. insert reads and clears this field, and
        /// sendMachineParam takes a non-empty value to mean that a frame is still arriving.
        /// </summary>
        string msg = "";

        string Machine = "";



        string sendData = "";

        bool isTransfer = false;

        int startIndex = 0;



        public string RacNo;

        public string Pos;



        public void load()

        {

            GlobalData.DtrEnable = true;

            GlobalData.OpenPort();

            port = GlobalData.comPort;

            // Attaching the handler twice would process each chunk twice, so load should run once.
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

            Machine = Util.getApp("Machine");

            GlobalData.DisplayData("Connection open successfully.");

        }



        /// <summary>
        /// Each chunk gets a reply before the frame check. A chunk of exactly the token 16 is kept
        /// and echoed back. Exactly 05 gets the two bytes 31 38 in return. Anything else is kept
        /// and answered with 0x06 through SendACK.
        /// </summary>
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)

        {

            if (port.IsOpen)

            {

                int bytes = port.BytesToRead;

                byte[] buffer = new byte[bytes];

                port.Read(buffer, 0, bytes);

                string data = Util.ByteArrayToHexString(buffer).Trim();

                DataLog l = new DataLog();

                l.strPrefix = "HEX";

                l.GeneralLog(data);

                // Only a chunk made of that single byte matches; a 16 that arrives with other
                // bytes takes the else branch.
                if (data == "16")

                {

                    msg = msg.Trim() + " " + data.Trim();

                    msg = msg.Trim();

                    byte[] bytesToAck = Util.HexStringToByteArray("16");

                    port.Write(bytesToAck, 0, bytesToAck.Length);

                }

                else if (data == "05")

                {

                    // A 05 chunk is answered but not added to msg.
                    byte[] bytesToAck = Util.HexStringToByteArray("31 38");

                    port.Write(bytesToAck, 0, bytesToAck.Length);

                }

                else           

                {

                    msg = msg.Trim() + " " + data.Trim();

                    msg = msg.Trim();

                    SendACK();

                }

                // Bytes buffered ahead of the first 0x30 are dropped.
                if (!msg.StartsWith("30"))

                {

                    // Padding with spaces lets a 30 at either end be found, and the index in the
                    // padded text is where the token starts in msg: for "16 30 41", " 30 " is
                    // found at 3, and msg becomes "30 41". Without any 30, msg is emptied.
                    int p = (" " + msg + " ").IndexOf(" 30 ");

                    msg = p >= 0 ? msg.Substring(p) : "";

                }

                // The frame is handed over as soon as both ends are present; msg is emptied here
                // and inside insert.
                if (msg.StartsWith("30") && msg.EndsWith("03") && msg.Length > 4)

                {

                    insert(msg);

                    msg = "";

                }



            }

        }





        /// <summary>
        /// Works on the field msg, which holds the same text as _msg at the call in
        /// port_DataReceived. Every path ends with msg cleared.
        /// </summary>
        private void insert(string _msg)

        {

            // Only logged-in text form; the parse below uses msg.
            string z = Util.HexString2Ascii(msg);

            string labno = "";

            try

            {

                // Drops the first two tokens and the space after them.
                msg = msg.Substring(6);

                msg = msg.Replace("02 30 31 ", "").

                          Replace("02 30 32 ", "").

                          Replace("02 30 33 ", "").

                          Replace("02 30 34 ", "").

                          Replace("02 30 35 ", "").

                          Replace("0A ", "").

                          Replace("2D ", "");

                string[] testCountHex = msg.Split(' ');

                msg = "";

                // Every token is copied, including the last two. At each 03 the trailing 14
                // characters, that 03 and the four tokens before it, are cut. A Substring failure
                // on a shorter string is caught below.
                for (int i = 0; i < testCountHex.Length; i++)

                {

                    msg = msg + " " + testCountHex[i];

                    msg = msg.Trim();

                    if (testCountHex[i] == "03")

                    {

                        msg = msg.Substring(0, msg.Length - 14);

                    }

                }



                string[] d = Util.HexString2Ascii(msg).Split('\r');



                // Frames of 20 lines or fewer are dropped without logging or saving.
                if (d.Length > 20)

                {

                    labno = "";



                    // Each line is shown and logged with its index, as in "3> WBC 7.2".
                    for (int i = 0; i < d.Length; i++)

                    {

                        GlobalData.DisplayData(d[i]);

                        DataLog l = new DataLog();

                        l.strPrefix = "_Rec";

                        l.GeneralLog(i + "> " + d[i]);

                    }



                    Mac_Observation mo = new Mac_Observation();



                    // The last line is never read. labno carries from an ID1 line to every later
                    // line; lines before the first ID1 get an empty lab number.
                    for (int i = 0; i <= d.Length - 2; i++)

                    {

                        if (d[i].StartsWith("ID1 "))

                        {

                            labno = d[i].Split(' ')[1];

                        }

                        int rw = i;

                        // Any line with a space becomes a record, the ID1 line included, whose
                        // reading is then the lab number. Only the second word is kept, so "WBC
                        // 7.2 H" stores 7.2, and "WBC  7.2" stores an empty reading.
                        if (d[rw].Split(' ').Length > 1)

                        {

                            mo.LabNo = labno.Trim();

                            // The setting is read again for every line, and the field is updated
                            // with it.
                            mo.Machine = Util.getApp("Machine");

                            Machine = Util.getApp("Machine");

                            mo.Reading = d[rw].Split(' ')[1].Trim();

                            mo.Param = Machine + "_" + d[rw].Split(' ')[0].Trim();

                            GlobalData.DisplayDataReading(labno.Trim() + "  |  " + d[rw].Split(' ')[1].Trim() + "  |  " + d[rw].Split(' ')[0].Trim());

                            mo.AddRecord();

                        }
                    }

                    //Insert Command

                    if (mo.dtRecord.Rows.Count > 0)

                    {

                        // All rows of the frame are written at once, then the table and labno are
                        // reset.
                        mo.Insert();

                        mo.dtRecord.Clear();

                        labno = "";

                    }

                }

            }

            catch (Exception e)

            {

                DataLog l = new DataLog();

                l.strPrefix = "error";

                // Only the inner exception is logged; msg is still cleared after the catch.
                l.GeneralLog(Util.GetString(e.InnerException));

            }

            msg = "";

        }



        private void SendACK()

        {

            byte[] bytesToSend = Util.HexStringToByteArray("06");

            port.Write(bytesToSend, 0, bytesToSend.Length);

        }



        /// <summary>
        /// While msg holds frame text, this only displays a wait notice and returns.
        /// </summary>
        public void sendMachineParam()

        {

            if (msg != "")

            {

                GlobalData.DisplayData("Please wait...");

                return;

            }



            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.AppendLine("ID 12345678");

            sb.AppendLine("PL DOE");

            sb.AppendLine("PF JANE");

            sb.AppendLine("SN 123456789");

            sb.AppendLine("BD 21/12/1985");

            sb.AppendLine("SX M");

            sb.AppendLine("LN WARD1");

            sb.AppendLine("DL SOLUTIONS");

            sb.AppendLine("DF LABNET");

            sb.AppendLine("U1 1");

            sb.AppendLine("U2 2");

            sb.AppendLine("U3 3");

            sb.AppendLine("CM 4");

            sb.AppendLine("RP 01");

            sb.AppendLine("ED 12/02/2013");

            sb.AppendLine("ET 13:05");

            sb.AppendLine("TS CBC,12345678");

            sb.AppendLine("SR 1");

            // Splitting on '\r' and joining the pieces removes the carriage returns, so with a
            // "\r\n" newline each line ends in "\n". sendData is appended to, not reset, so each
            // call adds another copy of the lines.
            for (int i = 0; i < sb.ToString().Split('\r').Length; i++)

            {

                sendData += sb.ToString().Split('\r')[i];

            }



            // The transfer state is set before the 0x05 byte goes out.
            isTransfer = true;

            startIndex = 0;



            byte[] bytesToSend = Util.HexStringToByteArray("05");

            port.Write(bytesToSend, 0, bytesToSend.Length);

            GlobalData.DisplayData("Enquiry Sent");

        }



    }

}
