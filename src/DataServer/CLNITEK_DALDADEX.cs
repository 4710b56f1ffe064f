/*
 * Receives result text from an instrument over the shared serial port, acknowledges each chunk,
 * and turns one completed frame into observation rows that are shown in a barcode-mapping window
 * instead of being written directly. load must run first: it reads the machine name, opens the
 * port through GlobalData and subscribes port_DataReceived. The handler appends each chunk's hex
 * text to msg and calls Insert once msg starts with "30" and ends with "0D". Insert parses the
 * first text line of the frame by fixed comma positions into a fresh Mac_Observation and hands a
 * copy of its table to the UI thread.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;

namespace DataServer
{
    public class CLNITEK_DALDADEX
    {

        /// <summary>
        /// Replaced in load by the shared GlobalData.comPort; the handler and SendACK read and
        /// write only that shared port.
        /// </summary>
        SerialPort port = new SerialPort();
        /// <summary>
        /// Hex text of the frame received so far, with chunks joined by single spaces; cleared
        /// after a frame goes to Insert or when the buffer does not begin with "30".
        /// </summary>
        string msg = "";
        /// <summary>
        /// Machine name from the app setting, prefixed to every parameter name, so a "GLU" field is
        /// stored as "&lt;Machine&gt;_GLU".
        /// </summary>
        string Machine = "";
        string LabNo = "";
        string Param = "";
        string Reading = "";
        /// <summary>
        /// Replaced at the start of every Insert, so rows from one frame never carry over into the
        /// next.
        /// </summary>
        Mac_Observation objObservation = new Mac_Observation();
        /// <summary>
        /// Must run once before data arrives; calling it again subscribes the handler a second
        /// time, and every chunk would then be processed twice.
        /// </summary>
        public void load()
        {
            Machine = Util.getApp("Machine");
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(this.port_DataReceived);
        }
        /// <summary>
        /// Runs on the serial port's event thread each time bytes arrive; a frame may span several
        /// calls, so its text is kept in msg between calls.
        /// </summary>
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!port.IsOpen)
                return;

                // Reads only what is buffered at this moment; the rest of a frame arrives in later
                // events.
                Int32 bytes = port.BytesToRead;
                Byte[] readBuffer = new Byte[bytes];

                port.Read(readBuffer, 0, bytes);

                    string msgData = Util.ByteArrayToHexString(readBuffer);
                    msgData = msgData.Trim();
                    GlobalData.DisplayData(msgData);
                    GlobalData.DisplayDataReading(Util.HexString2Ascii(msgData));
                    // The acknowledgement goes out for every chunk, before it is known whether the
                    // frame is complete.
                    SendACK();
                    msg = msg.Trim() + " " + msgData.Trim();

                    msg = msg.Trim();

                    // If msg is cleared here, a chunk from the middle of a frame is thrown away,
                    // and so is each later chunk until one begins with "30" again.
                    if (!msg.StartsWith("30"))
                    {
                        msg = "";
                    }

                    // A chunk that ends in "0D" closes the frame, whatever comes before it.
                    if (msg.StartsWith("30") && msg.EndsWith("0D"))
                    {
                        Insert(msg);
                        msg = "";
                    }
                }
        /// <summary>
        /// Parses one frame and opens a win_Map_Barcode window when at least one reading was found.
        /// Only the text before the first newline is used, and its comma fields are read by fixed
        /// index: 3 is the lab number, 10 and 11 are colour and clarity, then name/value pairs at
        /// 12/13, 15/16 and so on up to 39/40, with the field after each pair skipped. A line with
        /// fewer than 41 fields throws; the exception is caught and logged, and no window opens.
        /// </summary>
        public void Insert(String Data)
        {
            msg = "";
            objObservation = new Mac_Observation();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            try
            {
                // Removes every "0D" in the hex text, not only the trailing one, before the text
                // is converted to characters.
                Data = Data.Replace("0D", "").Trim();
                string labno = "";
                string param = "";
                string reading = "";

               
                string StrDATA = Util.HexString2Ascii(Data.ToString());

                string[] temp = StrDATA.Split('\n');
                 // For a line such as "a,b,c,S42,..." the lab number is "S42"; a value that is
                 // empty or contains "NULL" skips all parsing.
                 labno = temp[0].Split(',')[3];

                if (!labno.Contains("NULL") && !(labno == ""))
                {
                    // The object is new, so this clear only guarantees that the rows below are the
                    // only ones in the table.
                    objObservation.dtRecord.Clear();

                    // Fields 10 and 11 have fixed parameter names; the literal "NOT Entered" adds
                    // no row.
                    reading = temp[0].Split(',')[10];
                    if (reading != "NOT Entered")
                    {
                        objObservation.LabNo = (labno);
                        objObservation.Machine = (Machine);
                        objObservation.Param = (Machine + "_" + "Color");
                        objObservation.Suffix = ("");
                        objObservation.Reading = (reading);
                        objObservation.AddRecord();
                    }
                    reading = temp[0].Split(',')[11];
                    if (reading != "NOT Entered")
                    {
                        objObservation.LabNo = (labno);
                        objObservation.Machine = (Machine);
                        objObservation.Param = (Machine + "_" + "Clarity");
                        objObservation.Suffix = ("");
                        objObservation.Reading = (reading);
                        objObservation.AddRecord();
                    }
                    // Each pair is a parameter name followed by its reading, and the pairs are
                    // three fields apart; a pair with an empty name or reading is skipped.
                    // Example: with Machine "M1", field 12 "GLU" and field 13 "NEG" give Param
                    // "M1_GLU" and Reading "NEG".
                    param = temp[0].Split(',')[12];
                    reading = temp[0].Split(',')[13];
                    if (reading != "" && param != "")
                    {
                        objObservation.LabNo = (labno);
                        objObservation.Machine = (Machine);
                        objObservation.Param = (Machine + "_" + param);
                        objObservation.Suffix = ("");
                        objObservation.Reading = (reading);
                        objObservation.AddRecord();
                    }
                    param = temp[0].Split(',')[15];
                    reading = temp[0].Split(',')[16];
                    if (reading != "" && param != "")
                    {
                        objObservation.LabNo = (labno);
                        objObservation.Machine = (Machine);
                        objObservation.Param = (Machine + "_" + param);
                        objObservation.Suffix = ("");
                        objObservation.Reading = (reading);
                        objObservation.AddRecord();
                    }
                    param = temp[0].Split(',')[18];
                    reading = temp[0].Split(',')[19];
                    if (reading != "" && param != "")
                    {
                        objObservation.LabNo = (labno);
                        objObservation.Machine = (Machine);
                        objObservation.Param = (Machine + "_" + param);
                        objObservation.Suffix = ("");
                        objObservation.Reading = (reading);
                        objObservation.AddRecord();
                    }
                    param = temp[0].Split(',')[21];
                    reading = temp[0].Split(',')[22];
                    if (reading != "" && param != "")
                    {
                        objObservation.LabNo = (labno);
                        objObservation.Machine = (Machine);
                        objObservation.Param = (Machine + "_" + param);
                        objObservation.Suffix = ("");
                        objObservation.Reading = (reading);
                        objObservation.AddRecord();
                    }

                    param = temp[0].Split(',')[24];
                    reading = temp[0].Split(',')[25];
                    if (reading != "" && param != "")
                    {
                        objObservation.LabNo = (labno);
                        objObservation.Machine = (Machine);
                        objObservation.Param = (Machine + "_" + param);
                        objObservation.Suffix = ("");
                        objObservation.Reading = (reading);
                        objObservation.AddRecord();
                    }
                    param = temp[0].Split(',')[27];
                    reading = temp[0].Split(',')[28];
                    if (reading != "" && param != "")
                    {
                        objObservation.LabNo = (labno);
                        objObservation.Machine = (Machine);
                        objObservation.Param = (Machine + "_" + param);
                        objObservation.Suffix = ("");
                        objObservation.Reading = (reading);
                        objObservation.AddRecord();
                    }
                    param = temp[0].Split(',')[30];
                    reading = temp[0].Split(',')[31];
                    if (reading != "" && param != "")
                    {
                        objObservation.LabNo = (labno);
                        objObservation.Machine = (Machine);
                        objObservation.Param = (Machine + "_" + param);
                        objObservation.Suffix = ("");
                        objObservation.Reading = (reading);
                        objObservation.AddRecord();
                    }

                    param = temp[0].Split(',')[33];
                    reading = temp[0].Split(',')[34];
                    if (reading != "" && param != "")
                    {
                        objObservation.LabNo = (labno);
                        objObservation.Machine = (Machine);
                        objObservation.Param = (Machine + "_" + param);
                        objObservation.Suffix = ("");
                        // Only this pair has the "E.U./dL" unit text removed from its reading.
                        objObservation.Reading = (reading.Replace("E.U./dL", ""));
                        objObservation.AddRecord();
                    }

                    param = temp[0].Split(',')[36];
                    reading = temp[0].Split(',')[37];
                    if (reading != "" && param != "")
                    {
                        objObservation.LabNo = (labno);
                        objObservation.Machine = (Machine);
                        objObservation.Param = (Machine + "_" + param);
                        objObservation.Suffix = ("");
                        objObservation.Reading = (reading);
                        objObservation.AddRecord();
                    }
                    param = temp[0].Split(',')[39];
                    reading = temp[0].Split(',')[40];
                    if (reading != "" && param != "")
                    {
                        objObservation.LabNo = (labno);
                        objObservation.Machine = (Machine);
                        objObservation.Param = (Machine + "_" + param);
                        objObservation.Suffix = ("");
                        objObservation.Reading = (reading);
                        objObservation.AddRecord();
                    }
                    // DataReceived runs off the UI thread, so the window is created through Invoke
                    // on a GlobalData control. The table is copied so the form keeps its rows
                    // after objObservation is replaced by the next frame.
                    if(objObservation.dtRecord.Rows.Count > 0)
                        GlobalData.txtAsciiData.Invoke(new EventHandler(delegate
                        {
                            win_Map_Barcode frm = new win_Map_Barcode();
                            frm.dtRecord = objObservation.dtRecord.Copy();
                            frm.Show();
                        }));
                }
            }
            catch (Exception ex)
            {
                DataLog objlog = new DataLog();
                objlog.GeneralLog(ex.Message);
            }
        }
        /// <summary>
        /// Writes the single byte for hex "06" to the shared port; it is called for every received
        /// chunk.
        /// </summary>
        void SendACK()
        {
            Byte[] Test = Util.HexStringToByteArray("06");
            port.Write(Test, 0, Test.Length);
        }
    }
}
