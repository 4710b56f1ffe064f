/*
 * Receives analyser result frames on the shared serial port and saves their values as observation
 * records. load opens the port via GlobalData, sets DtrEnable, opens once more and attaches
 * port_DataReceived. The handler builds msg from hex tokens and passes a copy to Insert when it
 * runs from a 30 to a 03 token and is longer than 2000 characters. Insert strips framing tokens,
 * decodes text lines from index 10 on, and reads a lab number, a ten-line WBC block and a
 * fourteen-line Y# block before saving in one insert.
 */
using System;




using System.IO.Ports;

using System.Linq;

using System.Text;



namespace DataServer.MODEL

{
    public class LH750maxdrd

    {

        SerialPort port = new SerialPort();

        /// <summary>
        /// Partial frame as space-separated hex tokens, kept across events; emptied when it does
        /// not begin with 30 and when a long frame goes to Insert.
        /// </summary>
        string msg = "";

        /// <summary>
        /// From the "Machine" setting, read in load; it prefixes every Param and fills each
        /// record's Machine.
        /// </summary>
        string Machine = "";

        public string RacNo;

        public string Pos;



        string sendData = "";

        bool isTransfer = false;

        int startIndex = 0;



        public void load()

        {

            Machine = Util.getApp("Machine");



            GlobalData.OpenPort();

            GlobalData.DtrEnable = true;

            GlobalData.OpenPort();

            port = GlobalData.comPort;

            // Subscribing adds a handler; calling load again would process every chunk twice.
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

        }



        /// <summary>
        /// SerialPort calls this on a worker thread with only the bytes available so far, so msg
        /// carries a frame across calls.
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

                // Joining with a single space: "30 41" plus "42 03" is "30 41 42 03".
                msg = msg.Trim() + " " + data.Trim();

                msg = msg.Trim();

                // Anything not beginning with 30 is dropped whole, even if a 30 comes later in the
                // chunk.
                if (msg.StartsWith("30") == false)

                {

                    msg = "";

                }

                if (msg.StartsWith("30") && msg.EndsWith("03"))

                {

                    l.strPrefix = "";

                    l.GeneralLog(msg + "->Lenght:" + msg.Length);

                    // A finished frame of 2000 characters or fewer stays in msg and grows with
                    // later chunks. A longer one is copied, msg is cleared, and the copy is
                    // parsed.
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
        /// Converts one finished frame into records on mo and saves them with one call.
        /// </summary>
        public void Insert(string Data)

        {

            string Ascii = Util.HexString2Ascii(Data);



            Mac_Observation mo = new Mac_Observation();

            // Removes the first two tokens and a space.
            Data = Data.Substring(6);

            // Each pattern carries a trailing space, so one at the very end is left in place.
            Data = Data.Replace("02 30 31 ", "").

                Replace("02 30 32 ", "").

                Replace("02 30 33 ", "").

                Replace("02 30 34 ", "").

                Replace("02 30 35 ", "").

                Replace("0A ", "").

                Replace("2D ", "");

            string[] testCountHex = Data.Split(' ');

            Data = "";

            // The last two tokens are left out. At every 03, the final 14 characters, the 03 and
            // four tokens before it, are removed. On fewer than 14 characters Substring throws,
            // and this code is outside the try block.
            for (int i = 0; i < (testCountHex.Length - 2); i++)

            {

                Data = Data + " " + testCountHex[i];

                Data = Data.Trim();

                if (testCountHex[i] == "03")

                {

                    Data = Data.Substring(0, Data.Length - 14);

                }

            }

            // The decoded text splits into lines on carriage returns.
            string[] d = Util.HexString2Ascii(Data).Split('\r');

            try



            {

                mo.LabNo = "";

                for (int rw = 10; rw <= d.Length - 1; rw++)

                {

                    // Lines with "ID1STATUS P" skip the ID1 and WBC checks only; the Y# test below
                    // still applies.
                    if (d[rw].Contains("ID1STATUS P") == false)

                    {

                        if (d[rw].Contains("ID1 "))

                        {

                            // The second word after "ID1 " is the lab number, kept on mo for every
                            // later record.
                            string sampleCode = d[rw].ToString().Split(' ')[1].Trim();

                            mo.LabNo = sampleCode;

                        }

                        else if (d[rw].StartsWith("WBC"))

                        {

                            // The ten lines starting at the WBC line are read as one block; a shorter
                            // frame stops at its last line.
                            for (int Rw = rw; Rw < (rw + 10) && Rw < d.Length; Rw++)

                            {

                                // The name is the text before the first space, so "WBC 7.2" yields
                                // WBC.
                                string param = d[Rw].ToString().Split(' ')[0].Trim();

                                // A line with no space has no value. Only a non-empty value is
                                // saved.
                                string Value = d[Rw].Contains(" ") ? d[Rw].ToString().Split(' ')[1].Trim() : "";

                                // Machine "M" with "WBC 7.2" gives Param "M_WBC" and Reading
                                // "7.2".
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

                    // Tested on every line, including lines already read in a WBC block.
                    if (d[rw].Contains("Y#"))

                    {

                        // Fourteen lines from Y# are read with none skipped, stopping at the
                        // frame's last line.
                        for (int Rw = rw; Rw < (rw + 14) && Rw < d.Length; Rw++)

                        {

                            // Lines of six characters or fewer are not read.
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





                // Rows are written only if any were added, then cleared.
                if (mo.dtRecord.Rows.Count > 0)

                {

                    mo.Insert();

                    mo.dtRecord.Clear();

                }

            }

            catch (Exception e)

            {

                DataLog l = new DataLog();

                l.strPrefix = "ERROR";

                l.GeneralLog(e.ToString());

                // Logged in full; rows already collected are dropped, so nothing from a failing
                // frame is saved.
                mo.dtRecord.Clear();

            }

        }







        /// <summary>
        /// Writes the byte 0x06 to the shared port.
        /// </summary>
        private void SendACK()

        {

            byte[] bytesToSend = Util.HexStringToByteArray("06");

            port.Write(bytesToSend, 0, bytesToSend.Length);

        }

    }

}
