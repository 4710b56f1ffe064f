/*
 * Reads analyser output from GlobalData.comPort, writes trace lines through DataLog and stores
 * results through one long-lived Mac_Observation. Insert turns the hex into text, cuts it into
 * records at separators and finds each record by its "D " marker and the " E" after it. It takes
 * the lab number between the two and result groups from what follows. Buffers that begin 02 52 20
 * go instead to sendOrder, which looks up the order and writes it back. load must run first,
 * because it sets Machine before any frame is handled.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Data;
using System.Text.RegularExpressions;

namespace DataServer.Classes
{
    public class AU480_New
    {
        #region Declare Variables
        SerialPort Port = new SerialPort();
        string Machine = "";
        /// <summary>
        /// Space-separated hex pairs gathered across reads. It is cleared after each handled frame,
        /// and when it does not start with 02.
        /// </summary>
        string msg = "";
        DataTable dt = new DataTable();
        /// <summary>
        /// Shared log used by the outer catch blocks. The handler and Insert also create their own
        /// DataLog instances for trace lines.
        /// </summary>
        DataLog dl = new DataLog();
        /// <summary>
        /// One instance serves every Insert call, and this class never clears its dtRecord or LabNo
        /// between calls.
        /// </summary>
        Mac_Observation objmac = new Mac_Observation();
        string Labno = "";
        string Param = "";
        string Reading = "";
        String sendMsg = "";
        int _starIndex = 0;
        /// <summary>
        /// Index of " E" in the record being read, set by Insert for each record.
        /// </summary>
        int indxred = 0;
        Boolean isTransfer = false;
        #endregion
        #region Connections
        public void load()
        {
            Machine = Util.getApp("Machine");
            // Machine is already set here. Insert logs any failure under ERORData and does not
            // rethrow, so load always goes on to open the port.
            Insert("");
            GlobalData.OpenPort();
            Port = GlobalData.comPort;

            Port.DataReceived += new SerialDataReceivedEventHandler(port_received);

        }

        /// <summary>
        /// Every complete frame goes to Insert (a query frame to sendOrder), msg is cleared
        /// afterwards and the frame is acknowledged. Partial buffers are acknowledged. A buffer
        /// that does not start with pair 02 is dropped.
        /// </summary>
        private void port_received(object sender, SerialDataReceivedEventArgs e)
        {
            // When the port is closed, the buffered bytes are left unread.
            if (!(Port.IsOpen)) return;
            int _bytes = Port.BytesToRead;
            byte[] _readBuffer = new byte[_bytes];
            Port.Read(_readBuffer, 0, _bytes);
            string IncomeData = Util.ByteArrayToHexString(_readBuffer).Trim();
            GlobalData.DisplayData(IncomeData); GlobalData.DisplayDataReading(Util.HexString2Ascii(IncomeData));
            // Reads are joined with one space, so "02 44" followed by "20 ... 03" becomes "02 44
            // 20 ... 03".
            msg = (msg.Trim() + " " + IncomeData.Trim()).Trim();
            DataLog dl = new DataLog();
            dl.strPrefix = "INNER";
            dl.GeneralLog("->" + msg);
            try
            {

                if (msg.StartsWith("02") && msg.EndsWith("03"))
                {
                    dl.strPrefix = "IN_1";
                    dl.GeneralLog(msg.Trim() + "NxtLINE");
                    try
                    {

                        dl.strPrefix = "IN_2";
                        dl.GeneralLog("next");
                        // A query frame ('R ') is answered with the order, as AU480 does.
                        if (msg.StartsWith("02 52 20")) sendOrder(msg); else { Insert(msg); msg = ""; SendACK(); }
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayDataReading(ex.Message);
                    }
                }
                else
                {
                    dl.strPrefix = "LOG2";
                    dl.GeneralLog(msg);
                    // A partial frame is kept for the next read; only text that does not begin
                    // with 02 is dropped. The acknowledgement is sent either way.
                    if (!msg.TrimStart().StartsWith("02")) msg = "";
                    SendACK();
                }
            }
            catch (Exception exp)
            {
                // Failures outside the inner try go to the shared log under EROR.
                this.dl.strPrefix = "EROR";
                this.dl.GeneralLog(exp.ToString());
            }


        }
        #endregion
        #region Insert Results
        /// <summary>
        /// Converts the buffer to text and splits it into records. For each record containing "D ",
        /// it reads the lab number and result groups into objmac, then saves all rows at once.
        /// Every failure is logged under ERORData and not rethrown. A failure part-way through
        /// skips the save for the whole call.
        /// </summary>
        public void Insert(String Data)
        {
            try
            {
            DataLog dlInsert = new DataLog();
            dlInsert.strPrefix = "INSERT";
            dlInsert.GeneralLog(Data);
            #region   ## Test data reform into full machine data ##
            StringBuilder sbh = new StringBuilder();
            sbh.Append("02 44 42 03 ");
            sbh.Append
           ("02 44 20 30 30 32 39 30 31 20 45 30 30 31 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 31 30 30 30 30 31 37 38 20 20 20 20 45 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 30 39 37 20 20 20 31 36 30 20 20 30 39 38 20 20 34 2E 31 33 20 20 30 39 39 20 20 20 31 33 32 70 20 03 ");
            sbh.Append("02 44 45 03 ");
            #endregion
            #region Convet 
            // 03 and 17 pairs are rewritten as 23 pairs and 22 pairs are removed. Both kinds of
            // record ending then become the separator that the "#" split below cuts on.
            Data = Data.
            Replace("03", "23").Replace("22", "").Replace("17", "23").
            Replace("02 44 42 30 32 03", "");
            string HexS = Util.HexString2Ascii(Data);
            objmac.Machine = Machine;
            String[] datasplit = Regex.Split(HexS, "#");
            for (int i = 0; i < datasplit.Length; i++)
            {
                // Pieces without "D " are skipped. In a piece that has one, the text before it is
                // cut away.
                if (datasplit[i].Contains("D "))
                {
                    int index =datasplit[i].IndexOf("D ");
                    datasplit[i] = datasplit[i].Substring(index);
                    indxred = datasplit[i].IndexOf(" E");
                    // The lab number runs from character 15 to two characters before " E". For
                    // example, with " E" at index 40 it covers characters 15 to 38. A piece with
                    // no " E" gives a negative length, which throws and ends the whole call.
                    Labno = datasplit[i].Substring(15, (indxred - 16)).Trim();
                    objmac.LabNo = Labno.Trim();
                    // Only records with more than 14 space-separated pieces are read for results.
                    if (datasplit[i].Split(' ').Length > 14)
                    {
                        // obs is all text after " E".
                        string obs = datasplit[i].Substring(indxred + 2);
                        // Groups are 10 characters, from j += 9 plus the loop step: a 2-character
                        // code, then a 6-character reading from offset 3. The last group takes the
                        // rest. Flag letters and "*" are stripped, and numeric text is
                        // normalised through GetFloat.
                        for (int j = 0; j < obs.Length; j++)
                        {
                            // The code is cut outside the inner try. If only one character is left
                            // at j, the cut throws into the outer catch and nothing from this call
                            // is saved.
                            Param = obs.Substring(j, 2);
                            // If a reading cannot be cut, the exception is swallowed and an
                            // empty Reading is stored under the new code.
                            Reading = "";
                            try
                            {
                                // Trace with 25 characters of obs: codes start at 0, 10 and 20.
                                // The last reading is the 2 characters from 23, because 25 is not
                                // more than 29.
                                if(obs.Length > j+9)
                                 Reading = obs.Substring(j + 3, 6);
                                else
                                    Reading = obs.Substring(j + 3);

                                Reading = Reading.Replace("r", "").Replace("p", "").Replace("E", "").Replace("B", "").Replace("G", "").Replace("*", "").Replace("F", "").Trim();
                                // A numeric reading is converted through GetFloat and back to
                                // text, so its stored format follows that conversion.
                                if (Util.isNumeric(Reading))
                                    Reading = Util.GetFloat(Reading).ToString();
                            }
                            catch { }
                            objmac.Param = Machine + "_" + Param;
                            objmac.Reading = Reading;
                            objmac.AddRecord();
                            j = j + 9;
                        }
                    }
                }
            }
            #endregion

            // Rows from every record in the buffer are saved in one call, and only if any exist.
            if (objmac.dtRecord.Rows.Count > 0)
            {
                objmac.Insert();
            }           
            }
            catch (Exception ex)
            {
                dl.strPrefix = "ERORData";
                dl.GeneralLog(ex.ToString());
            }
                    
        }
        #endregion
        #region Send Order

        /// <summary>
        /// The position is cut up to the query's own " E", as Insert does from its frame. AssayNo
        /// values are zero-padded to 3 digits, and pName and Pid come from the last row.
        /// </summary>
        private void sendOrder(String Data)
        {
            // Every 02 and 03 pair is removed before the hex becomes text. msg is then cleared,
            // before any cut that could throw.
            Data = Data.Replace("02", "").Replace("03", "").Trim();
            Data = Util.HexString2Ascii(Data);
            msg = "";
            // A query without " E" gives a negative length, which throws before anything is
            // written.
            string Pos = Data.Substring(15, Data.IndexOf(" E")-16).Trim();
            // Both values are escaped by SqlLiteral because they sit inside single quotes. The
            // third argument is empty.
            DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + SqlLiteral(Machine) + "','" + SqlLiteral(Pos) + "','') ");
            string _AssayNo = ""; string pName = ""; string Pid = "";

            // Assay codes are joined in row order; for example, rows 5 and 12 give 005012.
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                _AssayNo += dt.Rows[i]["AssayNo"].ToString().PadLeft(3, '0');
                pName = dt.Rows[i]["pname"].ToString();

                Pid = dt.Rows[i]["PatientID"].ToString();
            }
            
            // isTransfer is set before the write.
            isTransfer = true;
            // The first two characters of the query text are replaced by "S ". Four spaces and
            // EM00000 follow, then the name right-aligned in 20 characters, then the assay codes.
            sendMsg = "S" + " " + Data.Substring(2, Data.Length - 2) + "    EM00000" + pName.PadLeft(20, ' ') + "" + _AssayNo;
            GlobalData.DisplayDataReading(sendMsg);
                       
            byte[] buffer = Util.HexStringToByteArray("02" + " " + Util.ConvertToHex(sendMsg) + " " + "03");
            Port.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Doubles backslashes and single quotes, for example O'Neil to O''Neil; null gives an
        /// empty string.
        /// </summary>
        private static string SqlLiteral(string value)
        {
            return value == null ? "" : value.Replace("\\", "\\\\").Replace("'", "''");
        }

        #endregion 
        #region SendAckSeq
        /// <summary>
        /// Writes the single 06 byte after each stored result frame and each partial read.
        /// </summary>
        private void SendACK()
        {
            byte[] bytes = Util.HexStringToByteArray("06");
            Port.Write(bytes, 0, bytes.Length);
        }
        #endregion
    }
}
