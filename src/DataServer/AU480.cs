/*
 * Runs a serial link to an analyser. Bytes from GlobalData.comPort are gathered as hex pairs in
 * msg until the buffer starts with pair 02 and ends with pair 03. A buffer that begins 02 44 20 is
 * parsed into result rows, and one that begins 02 52 20 is answered with an order built from the
 * database. load must run first, because it reads Machine and attaches the receive handler. msg,
 * isTransfer and sendMsg are shared by the handler and the two workers: Insert and sendOrder clear
 * msg, and sendOrder sets isTransfer so the next single-pair reply is treated as part of the order
 * handshake.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Data;
using System.Text.RegularExpressions;
namespace DataServer
{
    public class AU480
    {
        /// <summary>
        /// load replaces this with the shared GlobalData.comPort, so the instance created here is
        /// never written to.
        /// </summary>
        private SerialPort port = new SerialPort();
        DataTable dtRef = null;
        /// <summary>
        /// Hex text of the frame being collected, with pairs separated by single spaces. It is
        /// emptied whenever it does not begin with pair 02, and also by Insert and sendOrder.
        /// </summary>
        String msg = "";
        string Machine = "";
        /// <summary>
        /// True from the moment sendOrder writes an order until a lone 06 pair arrives. While it is
        /// true, a lone 15 pair makes the handler resend sendMsg.
        /// </summary>
        Boolean isTransfer = false;
        int _starIndex = 0;
        string Pos = "";
        string RacNo = "";
        string sequenceNo = "";
        /// <summary>
        /// sendMsg holds the last order text without its framing, so a 15 reply can rebuild the
        /// same frame and send it again.
        /// </summary>
        int preFix = 1; string sendMsg = ""; StringBuilder sbOrder;

        /// <summary>
        /// Machine is read before the handler is attached, because Insert and sendOrder both put it
        /// into their output.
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

            // Joining with one space keeps the pair layout across reads. For example, "02 44"
            // followed by "20 ... 03" becomes "02 44 20 ... 03".
            msg = msg.Trim() + " " + IncomeData.Trim();
            msg = msg.Trim();
            // Anything gathered before a frame start is dropped here. This also empties msg when a
            // lone handshake reply such as 06 or 15 arrives.
            if (!(msg.StartsWith("02")))
            {
                msg= "";
            }
            // The handshake checks IncomeData, which is this read alone, so a reply is recognised
            // only when it arrives as a single pair in its own read.
            if (isTransfer)
            {
                // If sendMsg is empty, nothing is resent and control falls through to the
                // acknowledgement below.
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
                    // A frame carrying the text SE is written and the handshake ends, so later
                    // single pairs are no longer treated as replies.
                    byte[] buffer = Util.HexStringToByteArray("02" + " " + Util.ConvertToHex("SE") + " " + "03");
                    port.Write(buffer, 0, buffer.Length);
                    isTransfer = false;
                    return;
                }
            }

            // Completion is judged only by the first and last pair. The buffer is therefore
            // handled as soon as a read ends in pair 03, even if it holds several frames; Insert
            // splits those.
            if (msg.StartsWith("02") && msg.EndsWith("03"))
            {
                if (msg.StartsWith("02 44 20") && msg.EndsWith("03"))
                {
                    try
                    {
                        // An acknowledgement is sent only after Insert returns. If Insert throws,
                        // the message is displayed and no 06 is written for this buffer.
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
                        // A query is not acknowledged; the order frame written by sendOrder serves
                        // as the reply.
                        sendOrder(msg);
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayDataReading(ex.Message);
                    }
                }

                else
                {                    
                      // A complete frame of any other kind is discarded and acknowledged.
                      msg = ""; SendACK();                    
                }
            }
            else
            {
                // Incomplete buffers, and buffers emptied above, are acknowledged after every
                // read.
                SendACK();
            }
           }
        }
        /// <summary>
        /// Splits the buffer at each 03 pair and turns each piece into text. The lab number is read
        /// from characters 13 to 32 and results from character 70 onward. Each result becomes one
        /// row through AddRecord, and objmac.Insert saves the rows together only if at least one
        /// was added.
        /// </summary>
        public void Insert(String Data)
        {
            msg = "";
            String[] datasplit = Regex.Split(Data, "03");
            Data = "";

                Mac_Observation objmac = new Mac_Observation();
                objmac.Machine = Machine;

                // The last piece holds whatever follows the final 03 pair, which is nothing when
                // the buffer ends in 03, so it is skipped.
                for (int i = 0; i < datasplit.Length - 1; i++)
                {                                                      
                        Data = datasplit[i].Replace("02", "").Trim();
                        Data = Util.HexString2Ascii(Data);
                        // Pieces of 50 characters or fewer add no rows.
                        if (Data.Length > 50)
                        {
                            String LabNo = Data.Substring(13, 20).Trim();                            
                            objmac.LabNo = LabNo;

                            // Results come in 11-character groups: a 3-character code, a
                            // 6-character reading, then 2 characters that are skipped. For
                            // example, 20 result characters give a row from characters 0 to 8.
                            // Cutting at 11 leaves 9 characters, which give a second row. The loop
                            // then ends, because 9 is not more than 11.
                            String Results = Data.Length > 70 ? Data.Substring(70, (Data.Length - 70)) : "";
                            while (Results.Length >= 9)
                            {
                                // The stored parameter name is the Machine setting, an underscore
                                // and the code, for example Machine + "_012".
                                objmac.Param = Machine + "_" + Results.Substring(0, 3);
                                objmac.Reading = Results.Substring(3, 6).Trim();
                                objmac.AddRecord();
                                if (Results.Length > 11)
                                {
                                    Results = Results.Substring(11, Results.Length - 11);
                                }
                                else
                                    Results = "";
                            }
                        }
                               }
                if (objmac.dtRecord.Rows.Count > 0)
                {
                    objmac.Insert();
                }      
        }
        private void sendOrder(String Data)
        {
            
            // Every 02 and 03 pair is dropped, not only the framing ones.
            Data = Data.Replace("02", "").Replace("03", "").Trim();
            Data = Util.HexString2Ascii(Data);
            msg = "";
            string temp = Data.Substring(3, 4).Trim();
            // Substring(13, 26) needs at least 39 characters of text. A shorter query throws, and
            // the handler displays the error without sending any reply.
            string Pos = Data.Substring(13, 26).Trim();

            // Both values go through SqlLiteral because they are placed inside single quotes in
            // the command text. The third argument is always empty.
            DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + SqlLiteral(Machine) + "','" + SqlLiteral(Pos) + "','') ");

            string _AssayNo = "", pName = "", Pid = "";

            // AssayNo values are joined in row order, each zero-padded to 3 digits; for example, 5
            // and 12 give 005012. pName and Pid keep only the last row's values. With no rows, the
            // assay part is empty and the name becomes 20 spaces.
            foreach (DataRow dr in dt.Rows)
            {
                _AssayNo += dr["AssayNo"].ToString().PadLeft(3, '0');
                pName = dr["pname"].ToString();
                Pid = dr["PatientID"].ToString();
            }

            // isTransfer is set before the write so the analyser's reply reaches the handshake
            // branch of the handler.
            isTransfer = true;
            // The first two characters of the query text are replaced by "S ". Four spaces and
            // EM00000 follow, then the name right-aligned in 20 characters, then the assay codes.
            sendMsg = "S" + " " + Data.Substring(2, Data.Length - 2) + "    EM00000" + pName.PadLeft(20, ' ') + _AssayNo;
            GlobalData.DisplayDataReading(sendMsg);
                       
            byte[] buffer = Util.HexStringToByteArray("02" + " " + Util.ConvertToHex(sendMsg) + " " + "03");
            port.Write(buffer, 0, buffer.Length);
            
        }

        /// <summary>
        /// Doubles every backslash and single quote for use inside the single-quoted CALL
        /// arguments; for example, O'Neil becomes O''Neil. A null value becomes an empty string.
        /// </summary>
        private static string SqlLiteral(string value)
        {
            return value == null ? "" : value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Writes the single 06 byte after saved results, discarded frames and every incomplete
        /// read.
        /// </summary>
        private void SendACK()
        {
            byte[] bytes = Util.HexStringToByteArray("06");
            port.Write(bytes, 0, bytes.Length);
        }

    }
}
