/*
 * Links the analyser to the database over GlobalData.comPort. Hex pairs accumulate in msg until
 * the buffer starts with 02 and ends with 03. Result buffers beginning 02 44 20 go to Insert,
 * which picks a column layout from the buffer's total length and record lengths. Query buffers
 * beginning 02 52 20 go to sendOrder, which answers straight away and sets isTransfer, so the
 * analyser's next lone 15 or 06 pair causes a resend or a closing SE frame. load must run first,
 * because it reads Machine and attaches the handler.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Data;
using System.Text.RegularExpressions;
namespace DataServer
{
    public class Au480_max
    {
        private SerialPort port = new SerialPort();
        DataTable dtRef = null;
        /// <summary>
        /// Space-separated hex pairs of the frame in progress. It is cleared when it lacks a
        /// leading 02, and also by Insert and sendOrder.
        /// </summary>
        String msg = "";
        string Machine = "";
        /// <summary>
        /// True after sendOrder writes an order, until a lone 06 pair is received.
        /// </summary>
        Boolean isTransfer = false;
        int _starIndex = 0;
        string Pos = "";
        string RacNo = "";
        string sequenceNo = "";
        int preFix = 1; string sendMsg = ""; StringBuilder sbOrder;

        /// <summary>
        /// Machine is set before the handler is attached, because both Insert and sendOrder use it.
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

            // Reads are joined with one space, so "02 44" and "20 ... 03" arriving separately
            // become "02 44 20 ... 03".
            msg = msg.Trim() + " " + IncomeData.Trim();
            msg = msg.Trim();
            // Bytes received before a frame start are dropped, which also empties msg for a lone
            // handshake reply.
            if (!(msg.StartsWith("02")))
            {
                msg= "";
            }
            // The comparisons use this read alone, so a reply matches only when it arrives as a
            // single pair by itself.
            if (isTransfer)
            {
                // The order stored in sendMsg is framed with 02 and 03 again. An empty sendMsg
                // falls through to the acknowledgement.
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
                    // A frame with the text SE ends the exchange, and isTransfer is cleared.
                    byte[] buffer = Util.HexStringToByteArray("02" + " " + Util.ConvertToHex("SE") + " " + "03");
                    port.Write(buffer, 0, buffer.Length);
                    isTransfer = false;
                    return;
                }
            }

            // The buffer is treated as complete once its first pair is 02 and its last is 03.
            if (msg.StartsWith("02") && msg.EndsWith("03"))
            {
                if (msg.StartsWith("02 44 20") && msg.EndsWith("03"))
                {
                    try
                    {
                        // Insert must return before the acknowledgement. If it throws, the error
                        // is displayed and no 06 is sent.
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
                        // The order frame written by sendOrder is the reply to a query.
                        sendOrder(msg);
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayDataReading(ex.Message);
                    }
                }
                else
                {                    
                      // Other complete frames and partial buffers are acknowledged; answered
                      // frames are not.
                      msg = ""; SendACK();                    
                }
            }
            else
            {
                SendACK();
            }
           }
        }
        /// <summary>
        /// Chooses a column layout by len, the length of the hex buffer as received, before the
        /// marker frames are removed. If len is over 260, codes are 2 characters with 6-character
        /// readings. Otherwise codes are 3 characters with 5-character readings from which every r
        /// is removed. For example, a 261-character buffer takes the first layout and a
        /// 260-character one takes the second.
        /// </summary>
        public void Insert(String Data)
        {
            int len = Data.Length;
            // msg is cleared so the handled buffer is not joined to later reads.
            msg = "";
            Data = Data.Replace("02 44 42 03", "").Replace("02 44 45 03", "").Trim();

            // Each piece between 03 pairs is one record. The loop bounds skip the piece after the
            // last 03.
            String[] datasplit = Regex.Split(Data, "03");
            Data = "";

                Mac_Observation objmac = new Mac_Observation();
                objmac.Machine = Machine;
                if (len > 260)
                {
                for (int i = 0; i < datasplit.Length - 1; i++)
                {
                    Data = datasplit[i].Replace("02", "").Trim();
                    Data = Util.HexString2Ascii(Data);
                    // Pieces longer and shorter than 100 characters both read results from
                    // character 64. A piece of exactly 100 characters adds no rows.
                    if (Data.Length > 100)
                    {
                        String LabNo = Data.Substring(13, 20).Trim();
                        objmac.LabNo = LabNo;

                        String Results = Data.Substring(64);
                        // Results are read in 10-character groups, and a trailing group shorter
                        // than 10 is ignored. With 25 result characters, only the groups at 0 and
                        // 10 are read.
                        for (int j = 0, strtIndx = 10; j < Results.Length; j += strtIndx)
                        {
                            if (!((j + strtIndx) > Results.Length))
                            {
                                String _temp = Results.Substring(j, strtIndx);
                                objmac.Param = Machine+"_"+ _temp.Substring(0, 2);
                                objmac.Reading = Regex.Replace(_temp.Substring(2, 6).Trim(), @"\s", "");
                                objmac.AddRecord();
                            }
                        }
                    }
                    else if (Data.Length < 100)
                    {
                        // This branch has no minimum length, so a piece shorter than 64 characters
                        // makes a Substring throw. The handler then sends no acknowledgement. The
                        // lab number is also logged under prefix Labno.
                        String LabNo = Data.Substring(13, 20).Trim();
                        objmac.LabNo = LabNo.Trim();
                        DataLog dl = new DataLog();
                        dl.strPrefix = "Labno";
                        dl.GeneralLog(LabNo.ToString());
                        String Results = Data.Substring(64);
                        for (int j = 0, strtIndx = 10; j < Results.Length; j += strtIndx)
                        {
                            if (!((j + strtIndx) > Results.Length))
                            {
                                // Each group is trimmed before cutting. Leading spaces therefore
                                // shift the code and reading left, and a group trimmed below 8
                                // characters makes Substring(2, 6) throw.
                                String _temp = Results.Substring(j, strtIndx).Trim();
                                objmac.Param = Machine+"_"+ _temp.Substring(0, 2);
                                objmac.Reading = Regex.Replace(_temp.Substring(2, 6).Trim(), @"\s", "");
                                objmac.AddRecord();
                            }
                        }
                    }

                }
            }
                else {

               for (int i = 0; i < datasplit.Length - 1; i++)
                {
                    Data = datasplit[i].Replace("02", "").Trim();
                    Data = Util.HexString2Ascii(Data);
                    // Pieces over 50 characters read groups from character 64: the code is the
                    // first 3 characters with spaces trimmed, and the reading is characters 3 to
                    // 7.
                    if (Data.Length > 50)
                    {
                        String LabNo = Data.Substring(13, 20).Trim();
                        objmac.LabNo = LabNo;

                        String Results = Data.Substring(64);
                        for (int j = 0, strtIndx = 10; j < Results.Length; j += strtIndx)
                        {
                            if (!((j + strtIndx) > Results.Length))
                            {
                                String _temp = Results.Substring(j, strtIndx);
                                objmac.Param = Machine+"_"+ _temp.Substring(0, 3).Trim();
                                // Every r is removed from the reading, along with all whitespace,
                                // so "12.3r" is stored as "12.3".
                                objmac.Reading = Regex.Replace(_temp.Substring(3, 5).Replace("r", "").Trim(), @"\s", "");
                                objmac.AddRecord();
                            }
                        }
                    }
                    // Pieces under 50 characters start their results at character 38 and use the
                    // same group layout. A piece of exactly 50 adds no rows, and one under 38
                    // characters throws.
                    if (Data.Length < 50)
                    {
                        String LabNo = Data.Substring(13, 20).Trim();
                        objmac.LabNo = LabNo;

                        String Results = Data.Substring(38);
                        for (int j = 0, strtIndx = 10; j < Results.Length; j += strtIndx)
                        {
                            if (!((j + strtIndx) > Results.Length))
                            {
                                String _temp = Results.Substring(j, strtIndx);
                                objmac.Param = Machine+"_"+_temp.Substring(0, 3).Trim();
                                objmac.Reading = Regex.Replace(_temp.Substring(3, 5).Replace("r", "").Trim(), @"\s", "");
                                objmac.AddRecord();
                            }
                        }
                    }


                }
            }
                // The rows from all records are saved together, and then the table is emptied.
                if (objmac.dtRecord.Rows.Count > 0)
                {
                    objmac.Insert();
                    objmac.dtRecord.Clear();
                }
        }
        /// <summary>
        /// Answers a query frame. The text from character 13 onward is the position, the tests come
        /// from select_MachineOrder, and the order frame is written immediately.
        /// </summary>
        private void sendOrder(String Data)
        {

            // Every 02 and 03 pair is removed before the hex becomes text.
            Data = Data.Replace("02", "").Replace("03", "").Trim();
            Data = Util.HexString2Ascii(Data);
            msg = "";
            string Pos = Data.Substring(13).Trim();

            // Both values are escaped by SqlLiteral because they sit inside single quotes. The
            // third argument is empty.
            DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + SqlLiteral(Machine) + "','" + SqlLiteral(Pos) + "','') ");



            string _AssayNo = "", pName = "", Pid = "";

            // AssayNo values are right-aligned in 2 characters, so 5 and 12 give " 512". pName and
            // Pid come from the last row.
            foreach (DataRow dr in dt.Rows)
            {
                _AssayNo += dr["AssayNo"].ToString().PadLeft(2, ' ');
                pName = dr["pname"].ToString();
                Pid = dr["PatientID"].ToString();
            }

            // isTransfer is set before the write so the analyser's reply is routed to the
            // handshake branch.
            isTransfer = true;
            // Every N in the query text becomes a space, and then the first character is replaced
            // by S. The patient ID is left-aligned in 20 characters, so ID 1234 is followed by 16
            // spaces.
            sendMsg = "S" + Data.Replace("N", " ").Substring(1) + "    EM00000" + Pid.PadRight(20, ' ') + _AssayNo;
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
