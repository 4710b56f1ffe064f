/*
 * Handles the serial exchange with the analyser. Reads from GlobalData.comPort are gathered as hex
 * pairs in msg. A complete buffer beginning 02 44 20 is parsed into result rows, and one beginning
 * 02 52 20 is answered with an order looked up through select_MachineOrder. isTransfer and sendMsg
 * then carry the handshake that follows the order. Result text is read in 10-character groups from
 * character 64. Each answered query is logged to a DataLog under Right, or under Wrong when
 * sendOrder throws. load must run before data arrives, because it reads Machine and attaches the
 * handler.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Data;
using System.Text.RegularExpressions;
namespace DataServer
{
    public class AU480NEW
    {
        private SerialPort port = new SerialPort();
        DataTable dtRef = null;
        /// <summary>
        /// Space-separated hex pairs of the frame being collected. It is emptied when it does not
        /// begin with pair 02, and also by Insert and sendOrder.
        /// </summary>
        String msg = "";
        string Machine = "";
        /// <summary>
        /// Set by sendOrder and cleared when a lone 06 pair answers the order. While it is set, a
        /// lone 15 pair triggers a resend of sendMsg.
        /// </summary>
        Boolean isTransfer = false;
        int _starIndex = 0;
        string Pos = "";
        string RacNo = "";
        string sequenceNo = "";
        int preFix = 1; string sendMsg = ""; StringBuilder sbOrder;

        /// <summary>
        /// The handler is attached only after GlobalData.OpenPort has run and port has been taken
        /// from GlobalData.comPort.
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

            // Pieces from successive reads are joined with one space, so "02 44" and then "20 ...
            // 03" give "02 44 20 ... 03".
            msg = msg.Trim() + " " + IncomeData.Trim();
            msg = msg.Trim();
            // Bytes received before a frame start are discarded, including a lone handshake reply.
            if (!(msg.StartsWith("02")))
            {
                msg= "";
            }
            // Only a reply that arrives alone in one read matches these comparisons.
            if (isTransfer)
            {
                if (IncomeData == "15")
                {
                    // On a 15 reply, msg is dropped and the stored order is framed with 02 and 03
                    // again. If sendMsg is empty, the acknowledgement path below runs instead.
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
                    // On a 06 reply, a frame with the text SE closes the exchange and isTransfer
                    // is cleared.
                    byte[] buffer = Util.HexStringToByteArray("02" + " " + Util.ConvertToHex("SE") + " " + "03");
                    port.Write(buffer, 0, buffer.Length);
                    isTransfer = false;
                    return;
                }
            }

            // A buffer counts as complete as soon as it starts with 02 and ends with 03, whatever
            // lies between.
            if (msg.StartsWith("02") && msg.EndsWith("03"))
            {
                if (msg.StartsWith("02 44 20") && msg.EndsWith("03"))
                {
                    try
                    {
                        // If Insert throws, the error is displayed and the buffer is not
                        // acknowledged.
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
                        // No acknowledgement follows a query, because the written order frame is
                        // the answer. The outcome is logged under prefix Right.
                        sendOrder(msg);
                        DataLog dl = new DataLog();
                        dl.strPrefix = "Right";
                        dl.GeneralLog(msg);
                    }
                    catch (Exception ex)
                    {
                        // When sendOrder throws, a log line goes under prefix Wrong, the message
                        // is displayed and no order frame is sent.
                        DataLog dl = new DataLog();
                        dl.strPrefix = "Wrong";
                        dl.GeneralLog(msg);
                        GlobalData.DisplayDataReading(ex.Message);
                    }
                }

                else
                {                    
                      // Complete frames of other kinds are dropped and acknowledged.
                      msg = ""; SendACK();                    
                }
            }
            else
            {
                // Incomplete or emptied buffers are acknowledged on each read.
                SendACK();
            }
           }
        }
        /// <summary>
        /// The two marker frames "02 44 42 03" and "02 44 45 03" are removed before the split. Only
        /// the result records stay.
        /// </summary>
        public void Insert(String Data)
        {
            // msg is cleared first, so the buffer being handled is not joined to the next read.
            msg = "";
            Data = Data.Replace("02 44 42 03", "").Replace("02 44 45 03", "").Trim();
                
            // Each piece between 03 pairs is one record. The final piece, after the last 03, is
            // skipped by the loop bound.
            String[] datasplit = Regex.Split(Data, "03");
            Data = "";

                Mac_Observation objmac = new Mac_Observation();
                objmac.Machine = Machine;

                for (int i = 0; i < datasplit.Length - 1; i++)
                {                                                      
                        Data = datasplit[i].Replace("02", "").Trim();
                        Data = Util.HexString2Ascii(Data);
                        // Pieces of 50 characters or fewer add no rows.
                        if (Data.Length > 50)
                        {
                            String LabNo = Data.Substring(13, 20).Trim();                            
                            objmac.LabNo = LabNo;

                            // Results start at character 64. A piece of 51 to 63 characters makes
                            // Substring throw, and the handler then skips the acknowledgement.
                            String Results = Data.Substring(64);
            int j = 0;
            // Groups are 10 characters: a 2-character code, a 6-character reading at offsets 2 to
            // 7, and 2 characters that are skipped. A trailing group shorter than 10 is ignored.
            // For example, 25 result characters give groups at 0 and 10, and the group at 20 is
            // skipped because 30 exceeds 25.
            for (int strtIndx = 10; j < Results.Length; j += strtIndx)
            {
                if (!((j + strtIndx) > Results.Length))
                {
                    String _temp = Results.Substring(j, strtIndx);
                    objmac.Param = Machine + "_" + _temp.Substring(0, 2);
                    // All whitespace inside the reading is removed, not only at the ends; for
                    // example, " 1 .5 " becomes "1.5".
                    objmac.Reading = Regex.Replace(_temp.Substring(2, 6).Trim(), @"\s", "");
                    objmac.AddRecord();
                }
            }
                               }
                }
                // The rows for the whole buffer are saved in one call, and only if at least one
                // was added.
                if (objmac.dtRecord.Rows.Count > 0)
                {
                    objmac.Insert();
                }      
        }
        private void sendOrder(String Data)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("02 52 20 30 30 31 35 30 31 20 30 30 30 31 20 20 20 20 20 20 20 20 20 30 31 31 30 30 30 34 36 2d 50 50 03 ");
            // Every 02 and 03 pair is removed before the hex is turned into text.
            Data = Data.Replace("02", "").Replace("03", "").Trim();
            Data = Util.HexString2Ascii(Data);
            msg = "";


            // Everything from character 13 to the end, trimmed, is used as the position.
            string Pos = Data.Substring(13).Trim();
            Machine = Util.getApp("Machine");
            string sql = "CALL select_MachineOrder(' ," + Machine + ",' ,  ' ," + Pos + ",' ,  '' )";
            
            // Machine and Pos pass through SqlLiteral because they sit inside single quotes in the
            // command text. The third argument is empty.
            DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + SqlLiteral(Machine) + "','" + SqlLiteral(Pos) + "','') ");

            string _AssayNo = "", pName = "", Pid = "";

            // AssayNo values are right-aligned in 2 characters with spaces, so 5 and 12 give "
            // 512". Only the last row's pName and Pid are kept.
            foreach (DataRow dr in dt.Rows)
            {
                _AssayNo +=dr["AssayNo"].ToString().PadLeft(2, ' ');
                pName = dr["pname"].ToString();
                Pid = dr["PatientID"].ToString();
            }
            
            // isTransfer is set before writing so the reply is routed to the handshake branch.
            isTransfer = true;
            // Only the first character of the query text is replaced by S. The patient ID is
            // right-aligned in 20 characters, so ID 1234 comes after 16 spaces.
            sendMsg = "S" + Data.Substring(1) + "    EM00000" + Pid.PadLeft(20, ' ')  + "" + _AssayNo;
            GlobalData.DisplayDataReading(sendMsg);
                       
            byte[] buffer = Util.HexStringToByteArray("02" + " " + Util.ConvertToHex(sendMsg) + " " + "03");
            port.Write(buffer, 0, buffer.Length);
            
        }

        /// <summary>
        /// Doubles backslashes and single quotes for the quoted CALL arguments; for example, O'Neil
        /// becomes O''Neil. A null value becomes an empty string.
        /// </summary>
        private static string SqlLiteral(string value)
        {
            return value == null ? "" : value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Writes the single 06 byte after saved results, dropped frames and incomplete reads.
        /// </summary>
        private void SendACK()
        {
            byte[] bytes = Util.HexStringToByteArray("06");
            port.Write(bytes, 0, bytes.Length);
        }
    }
}
