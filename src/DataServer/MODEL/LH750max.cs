using System;




using System.IO.Ports;

using System.Linq;




namespace DataServer.MODEL

{
    public class LH750max

    {

        SerialPort port = new SerialPort();

        /// <summary>
        /// Hex tokens of the frame in progress, kept across events; reset when it does not begin
        /// with 30 and when a long frame is handed to Insert.
        /// </summary>
        string msg = "";

        /// <summary>
        /// Read from the "Machine" setting in load; used as each record's Machine and as the prefix
        /// of its Param.
        /// </summary>
        string Machine = "";

        public string RacNo;

        public string Pos;



        public void load()

        {

            Machine = Util.getApp("Machine");

            GlobalData.OpenPort();



            GlobalData.DtrEnable = true;

            GlobalData.OpenPort();

            port = GlobalData.comPort;

            // The handler is attached to the port from GlobalData; a second load would attach it
            // again.
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

        }



        /// <summary>
        /// Raised on a SerialPort worker thread with whatever bytes have arrived, so a frame is
        /// pieced together over several calls.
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

                l.strPrefix = "RECEIVE";

                l.GeneralLog(data + "->");

                GlobalData.DisplayData(data);

                GlobalData.DisplayDataReading(Util.HexString2Ascii(data));

                // Chunks join with one space: "30 41" then "42 03" give "30 41 42 03".
                msg = msg.Trim() + " " + data.Trim();

                msg = msg.Trim();

                // Text not beginning with 30 is discarded whole, including any 30 later in the
                // chunk.
                if (msg.StartsWith("30") == false)

                {

                    msg = "";

                }

                if (msg.StartsWith("30") && msg.EndsWith("03"))

                {

                    l.strPrefix = "";

                    l.GeneralLog(msg + "->Lenght:" + msg.Length);

                    // Finished frames of 2000 characters or fewer remain in msg and later chunks
                    // are appended to them. Longer ones are copied, msg is cleared, and the copy
                    // is parsed.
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
        /// Parses one complete frame into records on mo and saves them in a single call.
        /// </summary>
        public void Insert(string Data)

        {

            // Drops the first two tokens and the space after them. This and the cutting below run
            // before the try block.
            Data = Data.Substring(6);

            // Patterns include a trailing space, so a match at the very end of the text is kept.
            Data = Data.Replace("02 30 31 ", "").

                Replace("02 30 32 ", "").

                Replace("02 30 33 ", "").

                Replace("02 30 34 ", "").

                Replace("02 30 35 ", "").

                Replace("0A ", "").

                Replace("2D ", "");

            Mac_Observation mo = new Mac_Observation();



            string[] testCountHex = Data.Split(' ');

            Data = "";

            // Skips the last two tokens. At every 03, the final 14 characters are removed: the 03
            // and the four tokens before it. If fewer than 14 characters are present, Substring
            // throws out of Insert.
            for (int i = 0; i < (testCountHex.Length - 2); i++)

            {

                Data = Data + " " + testCountHex[i];

                Data = Data.Trim();

                if (testCountHex[i] == "03")

                {

                    Data = Data.Substring(0, Data.Length - 14);

                }

            }

            string[] d = Util.HexString2Ascii(Data).Split('\r');

            string labNO = "";

            try



            {

                mo.LabNo = "";

                labNO = "";

                // Lines before index 10 are not read. With 10 lines or fewer, nothing is added or
                // inserted.
                for (int rw = 10; rw <= d.Length - 1; rw++)

                {

                    // An "ID1STATUS P" line skips the ID1 and WBC checks but can still start a Y#
                    // block.
                    if (d[rw].Contains("ID1STATUS P") == false)

                    {

                        if (d[rw].Contains("ID1 "))

                        {

                            // The second word after "ID1 " is the lab number; it stays on mo for
                            // every record added later.
                            labNO = d[rw].ToString().Split(' ')[1].Trim();

                            mo.LabNo = labNO;

                        }

                        else if (d[rw].StartsWith("WBC"))

                        {

                            // Up to twelve lines from WBC are read; a shorter frame stops at its last
                            // line.
                            for (int Rw = rw; Rw < (rw + 12) && Rw < d.Length; Rw++)

                            {

                                string param = d[Rw].ToString().Split(' ')[0].Trim();

                                // "WBC 7.2" gives 7.2. With a double space the second word is
                                // empty and the line is not saved.
                                string Value = d[Rw].Contains(" ") ? d[Rw].ToString().Split(' ')[1].Trim() : "";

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

                    // Every line is tested, including those already read in a WBC block.
                    if (d[rw].Contains("Y#"))

                    {

                        for (int Rw = rw; Rw < (rw + 14) && Rw < d.Length; Rw++)

                        {

                            // Lines of six characters or fewer are ignored.
                            if (d[Rw].Length > 6)

                            {

                                string param = d[Rw].ToString().Split(' ')[0].Trim();

                                string Value;

                                if (d[Rw].Contains(" "))

                                {

                                    Value = d[Rw].ToString().Split(' ')[1].Trim();

                                }

                                else

                                {

                                    Value = "";

                                }



                                // With Machine "M", "MCV 88.1" becomes Param "M_MCV" and Reading
                                // "88.1".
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



                //Insert Command

                if (mo.dtRecord.Rows.Count > 0)

                {

                    // Written only when at least one row exists; cleared after writing.
                    mo.Insert();

                    mo.dtRecord.Clear();

                }



            }

            catch (Exception e)

            {

                DataLog l = new DataLog();

                l.strPrefix = "ERROR";

                l.GeneralLog(e.ToString());

                // The exception is logged in full and the collected rows are discarded, so a
                // failing frame saves nothing.
                mo.dtRecord.Clear();

            }

        }







        /// <summary>
        /// Sends the single byte 0x06 on the shared port.
        /// </summary>
        private void SendACK()

        {

            byte[] bytesToSend = Util.HexStringToByteArray("06");

            port.Write(bytesToSend, 0, bytesToSend.Length);

        }

    }

}
