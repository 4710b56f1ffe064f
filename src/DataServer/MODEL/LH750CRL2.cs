/*
 * Reads result frames from an analyser on the shared serial port and stores their readings as
 * observation records. load opens the port through GlobalData and attaches port_DataReceived. Each
 * event adds the received bytes to msg as space-separated hex tokens. When msg starts with token
 * 30, ends with token 03 and is longer than 2000 characters, the text goes to Insert. Insert
 * strips framing tokens and turns the hex back into text lines. It then reads an ID1 lab number, a
 * WBC block and a Y# block, adds one record per non-empty value and saves them together.
 */
using System;




using System.IO.Ports;

using System.Linq;

using System.Text;



namespace DataServer.MODEL

{
    public class LH750CRL2

    {

        /// <summary>
        /// Only a starting value: load replaces it with GlobalData.comPort, which is the port the
        /// handler reads and SendACK writes.
        /// </summary>
        SerialPort port = new SerialPort();

        /// <summary>
        /// Hex text of the frame being assembled, as two-character tokens with single spaces
        /// between them. It persists across events and is reset to empty when it does not start
        /// with 30, or when a long frame is handed to Insert.
        /// </summary>
        string msg = "";

        /// <summary>
        /// Set from the app setting "Machine" in load. It is the Machine value of each record and
        /// the prefix of each parameter name.
        /// </summary>
        string Machine = "";



        string sendData = "";

        bool isTransfer = false;

        int startIndex = 0;



        public string RacNo;

        public string Pos;



        public void load()

        {

            Machine = Util.getApp("Machine");

            GlobalData.OpenPort();

            GlobalData.DisplayData(Machine.ToString() + " \t OM - LABNET");

            port = GlobalData.comPort;

            // Attached only after port is taken from GlobalData. Because this adds an event
            // handler, a second call to load would attach it twice and every chunk would be
            // handled twice.
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

        }



        /// <summary>
        /// SerialPort raises this event on a worker thread, and each call may carry only part of a
        /// frame, so the pieces are joined in msg.
        /// </summary>
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)

        {

            if (port.IsOpen)

            {

                // Reads just the bytes available at this moment, so one frame usually arrives over
                // several calls.
                int bytes = port.BytesToRead;

                byte[] buffer = new byte[bytes];

                port.Read(buffer, 0, bytes);

                string data = Util.ByteArrayToHexString(buffer).Trim();

                DataLog l = new DataLog();

                l.strPrefix = "RECEIVE";

                l.GeneralLog(data + "->");

                GlobalData.DisplayData(data);

                GlobalData.DisplayDataReading(Util.HexString2Ascii(data));

                // Joining with one space and trimming keeps the spacing uniform: msg "30 41" plus
                // chunk "42 03" becomes "30 41 42 03".
                msg = msg.Trim() + " " + data.Trim();

                msg = msg.Trim();

                // Text that does not start with token 30 is dropped whole. A chunk that carries
                // bytes before its 30 loses that 30 as well.
                if (msg.StartsWith("30") == false)

                {

                    msg = "";

                }

                // The frame counts as finished only when it starts with 30 and ends with 03; it is
                // then logged together with its length.
                if (msg.StartsWith("30") && msg.EndsWith("03"))

                {

                    l.strPrefix = "";

                    l.GeneralLog(msg + "->Lenght:" + msg.Length);

                    // A finished frame of 2000 characters or fewer stays in msg, and later chunks
                    // are appended to it. A longer one is copied out and msg is emptied before
                    // Insert parses the copy.
                    if (msg.Length > 2000)

                    {

                        string tmpMsg = msg;

                        msg = "";



                        Insert(tmpMsg);

                    }

                }



            }

        }



        /// <summary>
        /// Parses one complete hex frame. The frame is split into text lines, values are set on mo
        /// one at a time, and all gathered records are inserted by a single call at the end.
        /// </summary>
        public void Insert(string Data)

        {

            string Ascii = Util.HexString2Ascii(Data);



            Mac_Observation mo = new Mac_Observation();

            // Removes the first six characters, which in this spacing are the first two tokens and
            // the space after them: "30 41 42" becomes "42".
            Data = Data.Substring(6);

            // Deletes every 02 30 31 to 02 30 35 sequence and every 0A and 2D token. Each pattern
            // includes its trailing space, so a match that is the final token, with no space after
            // it, stays.
            Data = Data.Replace("02 30 31 ", "").

                Replace("02 30 32 ", "").

                Replace("02 30 33 ", "").

                Replace("02 30 34 ", "").

                Replace("02 30 35 ", "").

                Replace("0A ", "").

                Replace("2D ", "");

            string[] testCountHex = Data.Split(' ');

            Data = "";

            // The last two tokens are never copied. Each time a 03 is reached, the last 14
            // characters are cut: that 03 plus the four tokens before it, since "11 22 33 44 03"
            // is 5×2 + 4 = 14. If fewer than 14 characters have been gathered, Substring throws,
            // and because this runs outside the try block the exception leaves Insert.
            for (int i = 0; i < (testCountHex.Length - 2); i++)

            {

                Data = Data + " " + testCountHex[i];

                Data = Data.Trim();

                if (testCountHex[i] == "03")

                {

                    Data = Data.Substring(0, Data.Length - 14);

                }

            }

            // Hex back to text, split on carriage returns; each line is read as a name, a space
            // and a value.
            string[] d = Util.HexString2Ascii(Data).Split('\r');

            string labNO = "";



            try



            {



                mo.LabNo = "";

                labNO = "";

                for (int rw = 14; rw <= d.Length - 1; rw++)

                {

                    // A line containing "ID1STATUS P" skips the ID1 and WBC checks but is still
                    // tested for Y# below.
                    if (d[rw].Contains("ID1STATUS P") == false)

                    {

                        if (d[rw].Contains("ID1 "))

                        {

                            // Contains("ID1 ") guarantees a space, so index 1 exists. The lab
                            // number stays on mo.LabNo for every later record until another ID1
                            // line appears.
                            labNO = d[rw].ToString().Split(' ')[1].Trim();

                            mo.LabNo = labNO;

                        }

                        else if (d[rw].StartsWith("WBC"))

                        {

                            // The WBC block has up to twelve lines here; a shorter frame stops at its
                            // last line.
                            for (int Rw = rw; Rw < (rw + 12) && Rw < d.Length; Rw++)

                            {

                                string param = d[Rw].ToString().Split(' ')[0].Trim();

                                // With two spaces, as in "WBC  7.2", Split gives "WBC", "" and
                                // "7.2", so the value is empty and nothing is saved.
                                string Value = d[Rw].Contains(" ") ? d[Rw].ToString().Split(' ')[1].Trim() : "";

                                // With Machine "M" and the line "WBC 7.2", the record gets Param
                                // "M_WBC" and Reading "7.2".
                                mo.Param = Machine + "_" + param;

                                mo.Machine = Machine;

                                mo.Reading = Value.Trim();

                                if (Value != "")

                                {

                                    mo.AddRecord();

                                }

                            }

                        }

                    }

                    // The outer loop visits every line, so lines already read inside a WBC block
                    // are tested here too.
                    if (d[rw].Contains("Y#"))

                    {

                        for (int Rw = rw; Rw < (rw + 13) && Rw < d.Length; Rw++)

                        {

                            if (Rw == (rw + 5) || Rw == (rw + 6))

                            {

                                continue;

                            }

                            else

                            {

                                // Lines of six characters or fewer are ignored.
                                if (d[Rw].Length > 6)

                                {

                                    string param = d[Rw].ToString().Split(' ')[0].Trim();

                                    string Value = "";



                                    if (d[Rw].Contains(" "))

                                    {

                                        Value = d[Rw].ToString().Split(' ')[1].Trim();

                                    }

                                    else

                                    {

                                        Value = "";

                                    }



                                    mo.Param = Machine + "_" + param;

                                    mo.Machine = Machine;

                                    mo.Reading = Value.Trim();

                                    if (Value != "")

                                    {

                                        mo.AddRecord();

                                    }

                                }

                            }

                        }

                    }

                }



                //Insert Command

                if (mo.dtRecord.Rows.Count > 0)

                {

                    // Writes only when at least one value was found; afterwards the table is
                    // cleared.
                    mo.Insert();

                    mo.dtRecord.Clear();

                }

            }

            catch (Exception e)

            {

                // Exceptions are logged in full and not rethrown. When the loop throws, mo.Insert
                // is not reached, so no record from this frame is saved.
                DataLog l = new DataLog();

                l.strPrefix = "ERROR";

                l.GeneralLog(e.ToString());

            }

        }





        /// <summary>
        /// Writes the single byte 0x06 to the port.
        /// </summary>
        private void SendACK()

        {

            byte[] bytesToSend = Util.HexStringToByteArray("06");

            port.Write(bytesToSend, 0, bytesToSend.Length);

        }

    }

}
