/*
 * Drives a two-way serial exchange on the shared port. Incoming 05…04 frames are acknowledged,
 * split into frames, decoded, and parsed line by line. Each result is saved at once. batchRequest
 * builds an order message from pending database rows and opens a transfer by writing 05. After
 * that, each single 06 reply from the device makes the receive handler send the next line. A final
 * 04 closes the transfer. The isTransfer, sendData, startIndex and preFix fields hold that
 * transfer state between events.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace DataServer
{
    public class liaison2
    {
        SerialPort port = new SerialPort();
        string msg = "";
        string Machine = "";
        /// <summary>
        /// Frame number for outgoing lines. It starts at 1, runs to 7, then wraps to 0.
        /// </summary>
        int preFix = 1;
        string sendData = "";
        bool isTransfer = false;
        int startIndex = 0;
        int _testCount = 0;
        string _RequestCode = "";
        public string RacNo;
        public string Pos;

        public void load()
        {
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
            Machine = Util.getApp("Machine");
        }

        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!port.IsOpen) return;
            int noOfBytes = port.BytesToRead;
            byte[] buffer = new byte[noOfBytes];
            port.Read(buffer, 0, noOfBytes);
            string msg1 = Util.ByteArrayToHexString(buffer).Trim();
            DataLog pp = new DataLog();
            pp.GeneralLog(msg1);
            msg = msg.Trim() + " " + msg1.Trim();
            msg = msg.Trim();
            
            // While a transfer is open, a chunk that is exactly 06 is treated as the device's
            // acknowledgement and advances the transfer; any other chunk goes to the receive path.
            if (isTransfer && msg1 == "06")
            {
                DataLog p4 = new DataLog() ;
                p4.strPrefix = "1234";
                string[] sendDataArry = sendData.Split(Convert.ToChar("\n"));
                string sendDataTemp = "";
                // sendData ends in "\r\n", so splitting on '\n' leaves an empty last element. When
                // startIndex reaches it, every line has gone and 04 is sent, which resets the
                // transfer state.
                if (startIndex == sendDataArry.Length - 1)
                {
                    
                    if (msg1.Contains("06")) msg1 = "";
                    msg = "";
                    sendDataTemp = Convert.ToChar(0x04).ToString();
                    isTransfer = false;
                    startIndex = 0;
                    preFix = 1;
                }
                else
                {
                    if (msg1.Contains("06")) msg1 = "";
                    msg = "";
                    // Each line is wrapped as 02, the frame number, the line with its CR, 03, the
                    // checksum of the frame number plus the line, and CRLF. The frame numbers run
                    // 1, 2, …, 7, 0, 1.
                    sendDataTemp = Convert.ToChar(0x02).ToString() + preFix.ToString() + sendDataArry[startIndex] + Convert.ToChar(0x03).ToString() + Util.computeCheckSum(preFix.ToString() + sendDataArry[startIndex]) + "\r\n";
                    
                    startIndex++;
                    preFix++;
                    if (preFix > 7) preFix = 0;
                }
                p4.GeneralLog(sendDataTemp);

                byte[] txtss = System.Text.Encoding.ASCII.GetBytes(sendDataTemp);
                port.Write(txtss, 0, txtss.Length);
            }
            else
            {
                SendACK();
              
                if (!msg.StartsWith("05"))
                    msg = "";
                // The frame is processed as soon as both bytes appear anywhere in the buffer, not
                // only when 04 is at the end.
                if (msg.Contains("05") && msg.Contains("04"))
                {
                    string ascii = Util.HexString2Ascii(msg);
                    // A line break is put before each 05 and after each 04, 02 bytes are dropped,
                    // and spaces are removed, so every frame ends up on its own line.
                    msg = msg.Replace("05", "\r\n05");
                    msg = msg.Replace("04", "04\r\n");
                    msg = msg.Replace("02", "");
                    msg = msg.Replace(" ", "");
                    string[] array = msg.Split(Convert.ToChar("\n"));

                    for (int u = 0; u < array.Length; u++)
                    {
                        string ascii2 = "";
                        if (array[u].StartsWith("05"))
                        {
                            // Collects the byte pairs after the leading 05 and stops at the first
                            // 04 pair by pushing r past the end.
                            for (int r = 2; r <= array[u].Length - 2; r += 2)
                            {
                                if (array[u].Substring(r, 2) == "04")
                                    r = array[u].Length;
                                else
                                    ascii2 += array[u].Substring(r, 2);
                            }
                            ascii2 = Util.HexString2Ascii(ascii2);
                            Insert(ascii2);
                        }
                        // The buffer is cleared on every pass, so trailing bytes after the last 04
                        // are dropped.
                        msg = "";
                    }

                }
            }
        }

        public void Insert(string Data)
        {
            string Nm = "";
            #region Abott logic
            string[] arr = Data.Split('\n');
            string barcode = "";
            string column = "";
            _RequestCode = "";
            int i = 0;
            // The last piece of the split is never examined. The first character of each line is
            // skipped before the record type is checked.
            while (i < arr.Length - 1)
            {
                try
                {
                    if (arr[i].Substring(1).StartsWith("Q|"))
                    {
                        // A query line resets nothing else. The check after the branches sends its
                        // third field to sendMachineParam and leaves Insert, so no later lines are
                        // parsed.
                        _RequestCode = arr[i].Split('|')[2].Trim();
                        
                    }
                    else if (arr[i].Substring(1).StartsWith("O|"))
                    {
                        Nm = arr[i].Split('|')[2].Split('^')[0].Trim();
                    }

                    else if (arr[i].Substring(1).StartsWith("R|"))
                    {
                        if (Nm != "")
                        {
                            string spp = "";
                            // The text after the first '-' in the order's sample id becomes the
                            // suffix, and the part before it becomes the lab number. For example,
                            // "1234-2" gives LabNo 1234 and Suffix 2.
                            if ((Nm.Split('-').Length) > 1)
                            {
                                spp = Nm.Split('-')[1];
                            }
                            string paramName = arr[i].Split('|')[2].Split('^')[3];
                            string result = arr[i].Split('|')[3];
                            // A result with the same parameter as the previous one is skipped and
                            // column is reset. So for GLU, GLU, GLU, the first and third are
                            // saved.
                            if (column != paramName)
                            {
                                column = paramName;
                                
                                barcode = Nm;
                                Mac_Observation objmac = new Mac_Observation();
                                objmac.LabNo = Nm.Split('-')[0];
                                objmac.Param = paramName;
                                objmac.Machine = Machine;
                                // The result is parsed as a float and rounded to two places. Param
                                // is the bare name, without the Machine prefix.
                                objmac.Reading = Util.GetString(Math.Round(Util.GetFloat(result), 2));
                                objmac.Suffix = spp;
                                objmac.AddRecord();
                                // Each reading is saved immediately through its own
                                // Mac_Observation rather than batched.
                                objmac.Insert();

                            }
                            else
                            {
                                column = "";
                            }
                        }
                    }
                    if (_RequestCode != "")
                    {
                        sendMachineParam(_RequestCode);
                        return;
                    }
                }
                catch (Exception e)
                {
                    // An error on one line is logged, and the loop moves on to the next line.
                    new DataLog() { strPrefix = "Exceptioninsertsection" }.GeneralLog(e.ToString());
                }

                i++;
            }

            #endregion Abott logic
        }

        public void batchRequest()
        {
            if (!port.IsOpen) return;
            // No batch is started while a received frame is still being assembled in msg.
            if (msg != "") return;
            string racNo = "", pos = "";
            StringBuilder strSQL = new StringBuilder();
            string s11 = Util.GetString(Util_local.exeScalar("SELECT\tmm.machineid FROM mac_machinemaster mm where mm.machinename='" + MySqlHelper.EscapeString(Machine ?? "") + "'"));
            // Takes every pending row for one lab number of this machine. The subquery has no
            // ordering, so the database picks which lab number that is.
            strSQL.Append(" SELECT * FROM Mac_Pending_Batch WHERE machine_id='" + MySqlHelper.EscapeString(s11) + "'" +
                          "  and labno=(SELECT labno FROM mac_pending_batch WHERE machine_id='" + MySqlHelper.EscapeString(s11) + "' LIMIT 1) ");
            DataTable mixRemarkTable = Util_local.getDT(strSQL.ToString());
            if (mixRemarkTable.Rows.Count > 0)
            {
                racNo = mixRemarkTable.Rows[0]["MacNo"].ToString();
                pos = mixRemarkTable.Rows[0]["LabNo"].ToString();
                StringBuilder s = new StringBuilder();
                strSQL.Clear();
                // The message is built as header, patient, one order line per pending parameter
                // numbered from 0, and terminator, each ending in CRLF so the transfer can send it
                // line by line.
                strSQL.Append("H|\\^&|||Host|||||Liaison||P||20120929122004\r\n");
                strSQL.Append("P|1||||^|||U||||||||||||||||||\r\n");
              
                for (int i = 0; i <= mixRemarkTable.Rows.Count - 1; i++)
                {
                    strSQL.Append("O|" + i + "|" + racNo + "||^^^" + mixRemarkTable.Rows[i]["Machine_Param"].ToString() + "|N|20040528|||||||||S||||||||||O|\r\n");
                    // Each parameter is marked sent while the message is built, before the device
                    // has acknowledged any line.
                    Util_local.exeQuery(" update mac_batch_list set isSent=1,dtSent=now() where labno='" + MySqlHelper.EscapeString(pos) + "' and Machine_Param='" + MySqlHelper.EscapeString(mixRemarkTable.Rows[i]["Machine_Param"].ToString()) + "'and machine_id='" + MySqlHelper.EscapeString(s11) + "'  ");
                }
                strSQL.Append("L|1|F\r\n");
                sendData = strSQL.ToString();
                DataLog insertLog = new DataLog();
                insertLog.strPrefix = "1234";
                insertLog.GeneralLog("[ENQ]");
                byte[] byte1 = Util.HexStringToByteArray("05");
                port.Write(byte1, 0, byte1.Length);
                // isTransfer is set after the 05 is written; the device's 06 reply then starts
                // line sending in the receive handler.
                isTransfer = true ;     
            }
            else
                _testCount = 0;
        }

        public void sendMachineParam(string RequestCode)
        {
        }

       

        private void SendACK()
        {
            byte[] byte1 = Util.HexStringToByteArray("06");
            port.Write(byte1, 0, byte1.Length);
        }
    }


}
