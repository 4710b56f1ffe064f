/*
 * Serves the analyser's serial link through GlobalData.comPort, building frames in msg from hex
 * pairs. A result buffer beginning 02 44 20 is cut into records and stored through
 * Mac_Observation. A query beginning 02 52 20 is answered at once with an order drawn from
 * select_MachineOrder. isTransfer and sendMsg keep the state for the resend-or-close handshake
 * that follows an order. Parameter names are stored as the bare 2-character codes. load must run
 * first, because it sets Machine, which is used by the order query.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Data;
using System.Text.RegularExpressions;

namespace DataServer
{
    public class AU480_LIFE
    {
        private SerialPort port = new SerialPort();
        DataTable dtRef = null;
        /// <summary>
        /// Collected hex pairs of the current frame. They are dropped whenever the text does not
        /// begin with 02, and after Insert or sendOrder.
        /// </summary>
        String msg = "";
        string Machine = "";
        /// <summary>
        /// True between sending an order and receiving a lone 06 pair.
        /// </summary>
        Boolean isTransfer = false;
        int _starIndex = 0;
        string Pos = "";
        string RacNo = "";
        string sequenceNo = "";
        int preFix = 1; string sendMsg = ""; StringBuilder sbOrder;

        /// <summary>
        /// The receive handler is attached last, once Machine is set and port refers to
        /// GlobalData.comPort.
        /// </summary>
        public void load()
        {
            Machine = Util.getApp("Machine");
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

        }

        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
           if(port.IsOpen)
           {
            int _bytes = port.BytesToRead;
            byte[] _readBuffer = new byte[_bytes];
            port.Read(_readBuffer, 0, _bytes);
            string IncomeData = Util.ByteArrayToHexString(_readBuffer).Trim();             
            GlobalData.DisplayData(IncomeData);   GlobalData.DisplayDataReading(Util.HexString2Ascii(IncomeData));

            // Joining with one space lets a frame split over reads line up, for example "02 44"
            // plus "20 ... 03".
            msg = msg.Trim() + " " + IncomeData.Trim();
            msg = msg.Trim();
            // Data received before a frame start, including a lone handshake reply, is discarded
            // here.
            if (!(msg.StartsWith("02")))
            {
                msg= "";
            }
            if (isTransfer)
            {
                // IncomeData must be exactly 15, that is, this read alone, for the order to be
                // sent again. With an empty sendMsg, the acknowledgement path runs instead.
                if (IncomeData == "15")
                {
                    msg = "";
                    if (sendMsg != "")
                    {
                        byte[] buffer = Util.HexStringToByteArray("02" + " " + Util.ConvertToHex(sendMsg) + " " + "03");
                        port.Write(buffer, 0, buffer.Length);
                        return;
                    }
                }
                else if (IncomeData == "06")
                {
                    // A lone 06 reply is answered with a frame holding SE, and the handshake ends.
                    byte[] buffer = Util.HexStringToByteArray("02" + " " + Util.ConvertToHex("SE") + " " + "03");
                    port.Write(buffer, 0, buffer.Length);
                    isTransfer = false;
                    return;
                }
            }

            // The buffer is handled once a read leaves it starting with pair 02 and ending with
            // pair 03.
            if (msg.StartsWith("02") && msg.EndsWith("03"))
            {
                if (msg.StartsWith("02 44 20") && msg.EndsWith("03"))
                {
                    try
                    {
                        // The acknowledgement follows a successful Insert only. An exception is
                        // displayed, and the buffer goes unacknowledged.
                        Insert(msg);
                        SendACK();
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayDataReading(ex.Message);
                    }
                }
                else if (msg.StartsWith("02 52 20") && msg.EndsWith("03"))
                {
                    try
                    {
                        // A query gets the order frame from sendOrder as its reply, with no 06.
                        sendOrder(msg);
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayDataReading(ex.Message);
                    }
                }

                else
                {                    
                      // Other complete frames are thrown away and acknowledged.
                      msg = ""; SendACK();                    
                }
            }
            else
            {
                // Partial or empty buffers are acknowledged after each read.
                SendACK();
            }
           }
        }
        public void Insert(String Data)
        {
            // msg is cleared before parsing so this buffer is not joined to later reads.
            msg = "";
            Data = Data.Replace("02 44 42 03", "").Replace("02 44 45 03", "").Trim();
                
            // Records are the pieces between 03 pairs. The loop bound skips the piece after the
            // last 03.
            String[] datasplit = Regex.Split(Data, "03");
            Data = "";

                Mac_Observation objmac = new Mac_Observation();
                objmac.Machine = Machine;

                for (int i = 0; i < datasplit.Length - 1; i++)
                {                                                      
                        Data = datasplit[i].Replace("02", "").Trim();
                        Data = Util.HexString2Ascii(Data);
                        // Pieces of 50 characters or fewer are ignored.
                        if (Data.Length > 50)
                        {
                            String LabNo = Data.Substring(13, 20).Trim();                            
                            objmac.LabNo = LabNo;

                            // Results begin at character 64, so a piece of 51 to 63 characters
                            // throws. The handler then shows the error and sends no
                            // acknowledgement.
                            String Results = Data.Substring(64);
            int j = 0;
            // Each 10-character group holds a 2-character code, a reading at offsets 2 to 7 and 2
            // characters that are skipped. A final group shorter than 10 is ignored; with 25
            // characters, groups start at 0 and 10 only.
            for (int strtIndx = 10; j < Results.Length; j += strtIndx)
            {
                if (!((j + strtIndx) > Results.Length))
                {
                    String _temp = Results.Substring(j, strtIndx);
                    // The parameter is only the 2-character code, with no machine prefix.
                    objmac.Param = _temp.Substring(0, 2);
                    // Whitespace anywhere in the reading is removed, so " 1 .5 " is stored as
                    // "1.5".
                    objmac.Reading = Regex.Replace(_temp.Substring(2, 6).Trim(), @"\s", "");
                    objmac.AddRecord();
                }
            }
                               }
                }
                // All rows from the buffer are saved in one call, and only if at least one was
                // added.
                if (objmac.dtRecord.Rows.Count > 0)
                {
                    objmac.Insert();
                }      
        }
        private void sendOrder(String Data)
        {      
            // Every 02 and 03 pair is stripped before the hex becomes text.
            Data = Data.Replace("02", "").Replace("03", "").Trim();
            Data = Util.HexString2Ascii(Data);
            msg = "";

            // The trimmed text from character 13 onward is the position.
            string Pos = Data.Substring(13).Trim();
            // Machine and Pos are escaped by SqlLiteral because they are placed inside single
            // quotes.
            DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + SqlLiteral(Machine) + "','" + SqlLiteral(Pos) + "','') ");

            string _AssayNo = "", pName = "", Pid = "";

            // AssayNo values are space-padded to 2 characters and joined, so 5 and 12 give " 512".
            // pName and Pid come from the last row.
            foreach (DataRow dr in dt.Rows)
            {
                _AssayNo +=dr["AssayNo"].ToString().PadLeft(2, ' ');
                pName = dr["pname"].ToString();
                Pid = dr["PatientID"].ToString();
            }
            
            // isTransfer is set before the write so the analyser's reply goes to the handshake
            // branch.
            isTransfer = true;
            // The query text keeps everything after its first character, which is replaced by S.
            // The patient ID is right-aligned in 20 characters.
            sendMsg = "S" + Data.Substring(1) + "    EM00000" + Pid.PadLeft(20, ' ')  + "" + _AssayNo;
            GlobalData.DisplayDataReading(sendMsg);
                       
            byte[] buffer = Util.HexStringToByteArray("02" + " " + Util.ConvertToHex(sendMsg) + " " + "03");
            port.Write(buffer, 0, buffer.Length);
            
        }

        /// <summary>
        /// Doubles backslashes and single quotes, for example O'Neil to O''Neil; null gives an
        /// empty string.
        /// </summary>
        private static string SqlLiteral(string value)
        {
            return value == null ? "" : value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Writes the single 06 byte.
        /// </summary>
        private void SendACK()
        {
            byte[] bytes = Util.HexStringToByteArray("06");
            port.Write(bytes, 0, bytes.Length);
        }
   
    }
}
