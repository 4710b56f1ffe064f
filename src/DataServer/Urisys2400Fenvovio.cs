/*
 * Gathers a framed result message from the shared serial port and shows the parsed results in a
 * barcode-mapping window instead of storing them. load reads the Machine setting, opens
 * GlobalData's port and attaches port_DataReceived, which logs and acknowledges every chunk.
 * Chunks are added to msg as hex text. A buffer that does not begin with 05 is dropped, and one
 * that begins with 05 and ends with 04 goes to Insert. Insert rebuilds the record text, takes the
 * sample number from O records and a parameter and reading from each R record, then opens
 * win_Map_Barcode on the UI thread with a copy of the records.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Text.RegularExpressions;
namespace DataServer
{
    public class Urisys2400Fenvovio
    {
        //MSH|\^&||||||||||8|
        //PID||||||||||||OU|
        //OBR|||1000099114||||||||||||||||||||||||||||||O|||||||55
        //OBX|1|ST|URO^||NEG^||
        //OBX|2|ST|KET^||1+^||
        //OBX|3|ST|BIL^|NDP|NEG^||
        //OBX|4|ST|BLD^|NDP|1+^||
        //OBX|5|ST|GLU^||NORM(+-)^||
        //OBX|6|ST|PRO^|NDP|NEG^||
        //OBX|7|ST|NIT^||NEG^||
        //OBX|8|ST|LEU^|NDP|NEG^||
        //OBX|9|ST|pH^||9.0^||
        //OBX|10|ST|SG^||1.020^||
        //OBR||||||||||||||||||||||||||||||||||||||||599
        //OBX|11|ST|VC^-|NDP|0***COMPLETED||
        //C
        SerialPort port = new SerialPort();
        /// <summary>
        /// Hex pairs of the message being gathered; cleared after each complete message and
        /// whenever it does not begin with 05.
        /// </summary>
        string msg = "";
        string Machine = "";
        public string RacNo;
        public string Pos;
        public string RunSeq;
        /// <summary>
        /// Trace log shared by the receive handler and SendACK; load sets its prefix.
        /// </summary>
        DataLog dlMsgLog = new DataLog();
       
        public void load()
        {
            Machine = Util.getApp("Machine");
            dlMsgLog.strPrefix = "Trace";

            GlobalData.OpenPort();

            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
            

        }
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {

            try
            {
                if (port.IsOpen)
                {
                    int bytes = port.BytesToRead;
                    byte[] buffer = new byte[bytes];
                    port.Read(buffer, 0, bytes);

                    string res = Util.ByteArrayToHexString(buffer).Trim();
                    GlobalData.DisplayData(res);
                    // Each incoming chunk is logged as text with a padded tag, before the host
                    // reply that SendACK logs.
                    dlMsgLog.GeneralLog("Mimerix".PadLeft(10, ' ') + Util.HexString2Ascii(res));
                    GlobalData.DisplayDataReading(Util.HexString2Ascii(res));

                    SendACK();

                    msg = msg.Trim() + " " + res.Trim();
                    msg = msg.Trim();

                    if (!msg.StartsWith("05"))
                    {
                        msg = "";
                    }

                    // A complete message is parsed and the buffer cleared; chunks in between keep
                    // accumulating.
                    if (msg.StartsWith("05") && msg.EndsWith("04"))
                    {
                        Insert(msg);
                        msg = "";
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
       
        public void Insert(string Data)
        {
            try
            {

                Data = Data.Replace("05", "").Replace("04", "").Trim();
                Data = Util.HexString2Ascii(Data);

                string[] lines = Regex.Split(Data, "\r\n");

                Data = "";
                // The last split piece is skipped.
                for (int i = 0; i < lines.Length - 1; i++)
                {
                    // Each line loses its first two and last three characters, and the rest are
                    // joined, e.g. "ABcdefXYZ" adds "cdef". A line under five characters throws,
                    // which ends parsing in the catch.
                    Data += lines[i].Substring(2, lines[i].Length - 5);
                }

                String[] Value = Data.Split('\r');

                    string LabNo = "";

                Mac_Observation objObservation = new Mac_Observation();

                for (int i = 0; i < Value.Length; i++)
                {
                    if (Value[i].StartsWith("O|"))
                    {
                        // For an O record the sample number is the fourth '|' field up to its
                        // first '^', e.g. "O|1|x|1000099114^A" gives "1000099114".
                        LabNo = Value[i].Split('|')[3].Split('^')[0].Trim();
                    }
                    else if (Value[i].StartsWith("R|"))
                    {
                        // For an R record the parameter is the fourth '^' part of the third field,
                        // e.g. "R|1|^^^GLU|NORM^" gives "GLU" and reading "NORM^". An R record
                        // before any O record gets an empty LabNo.
                        string Param = Value[i].Split('|')[2].Split('^')[3].Trim();
                        string Reading = Value[i].Split('|')[3].Trim();

                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";

                        // Only the part before the first '^' is mapped.
                        string ReadTest = Reading.ToUpper().Split('^')[0];


                        // Substring replacements applied in sequence, e.g. "NORM" becomes "NORMAL"
                        // and "1+" is left as it is.
                        ReadTest = ReadTest.Replace("NEG", "NEGATIVE");
                        ReadTest = ReadTest.Replace("NORM", "NORMAL");
                        ReadTest = ReadTest.Replace("P.YEL", "PALE YELLOW");
                        ReadTest = ReadTest.Replace("P YELLOW", "PALE YELLOW");
                        ReadTest = ReadTest.Replace("POS", "POSITIVE");


                        // The parameter and the mapped reading form a settings key such as
                        // "GLUNORMAL". When a value is configured for that key it becomes the
                        // reading; otherwise the mapped reading is used.
                        string combname = (Param + ReadTest).ToUpper();
                        combname = Util.getApp(combname);
                        if (combname == null)
                        {
                            objObservation.Reading = ReadTest.ToUpper();
                        }
                        else
                        {
                            objObservation.Reading = combname.ToUpper();
                        }
                        objObservation.AddRecord();
                    }
                }
                if (objObservation.dtRecord.Rows.Count > 0)
                {
                    // DataReceived runs off the UI thread, so the window is created through Invoke
                    // on txtAsciiData and gets its own copy of the records.
                    GlobalData.txtAsciiData.Invoke(new EventHandler( 
                                                delegate(Object o, EventArgs a)
                                                {
                                                    DataServer.win_Map_Barcode map = new DataServer.win_Map_Barcode();
                                                    map.dtRecord = objObservation.dtRecord.Copy();
                                                    map.Show();
                                                }));
                }
            }
            catch (Exception ex)
            {
                DataLog dlMsgLog = new DataLog();
                dlMsgLog.GeneralLog(ex.Message);
            }
        }

      
        private void SendACK()
        {
            // The host reply is logged with a wider pad than device data.
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));

            byte[] _result;

            _result = Util.HexStringToByteArray("06");

            port.Write(_result, 0, _result.Length);
        }

      

    }
}
