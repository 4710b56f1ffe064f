/*
 * Serial-port host link for an analyzer that sends pipe-delimited records between ENQ and EOT and
 * can query for orders. port_DataReceived acknowledges every chunk and gathers hex text in msg.
 * Once both ENQ and EOT have arrived, it strips the framing and passes each message's text to
 * Insert. Insert stores each result at once; on a query record it calls sendMachineParam, which
 * selects up to four pending tests, builds an order message in sendData and writes ENQ. While
 * isTransfer is set, each following chunk from the analyzer makes port_DataReceived send the next
 * order line, and EOT after the last one.
 */
using DataServer;
using System;
using System.Text;
using System.IO.Ports;
using System.Data;

public class MAGLUMI
{
    string msg = "";
    string Machine = "";
    
    #region  Variables

    SerialPort port = new SerialPort();
    int preFix = 1;
    string sendData = "";
    bool isTransfer = false;
    /// <summary>
    /// Index, into the '\n'-split sendData, of the next line to send.
    /// </summary>
    int startIndex = 0;
    /// <summary>
    /// Row offset for the LIMIT clause in sendMachineParam; each order selects up to four tests
    /// starting at this row.
    /// </summary>
    int _testCount = 0;
    public string RacNo;
    public string Pos;
    string _RequestCode = "";
    #endregion
    public void load()
    {
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        Machine = Util.getApp("Machine");
       
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen)
            return;
        int length = port.BytesToRead;
        byte[] msgByte = new byte[length];
        port.Read(msgByte, 0, length);
        string msg1 = Util.ByteArrayToHexString(msgByte).Trim();
        DataLog log = new DataLog();
        log.GeneralLog(msg1);
        msg = msg.Trim() + " " + msg1.Trim();
        msg = msg.Trim();
        // During an order transfer any incoming chunk, ACK or not, is taken as permission to send
        // the next line, and nothing in it is parsed as inbound data.
        if (isTransfer)
        {
            DataLog _Log = new DataLog();
            _Log.strPrefix = "1234";
            string[] strOrder = sendData.Split('\n');
            string Msg = "";
            if (startIndex == (strOrder.Length - 1))
            {
                if (msg1.Contains("06"))
                    msg1 = "";

                msg = "";
                // EOT (char 4) ends the transfer and resets the counters for the next order.
                Msg = Convert.ToChar(4).ToString();
                isTransfer = false;
                startIndex = 0;
                preFix = 1;
            }
            else
            {
                if (msg1.Contains("06"))
                    msg1 = "";

                msg = "";
                // Lines go out without STX, frame number or checksum; each keeps the '\r' left by
                // the split and gets "\r\n" appended.
                Msg = strOrder[startIndex] + "\r\n";
                startIndex++; ;
                preFix++;
                if (preFix > 7)
                    preFix = 0;
            }
            _Log.GeneralLog(Msg);
            byte[] arrMsgSend = System.Text.Encoding.ASCII.GetBytes(Msg);
            port.Write(arrMsgSend, 0, arrMsgSend.Length);
            DataLog objLog = new DataLog();
            objLog.strPrefix = "devportdatasection";
            objLog.GeneralLog(Msg);
        }
        else
        {
            // Outside a transfer, every chunk is acknowledged at once, whatever it contains.
            SendACK();
            
              // Clears the buffer unless it began with ENQ, so only a message started by ENQ
              // builds up.
              if (!msg.StartsWith("05"))  msg = "";
            // Parsing waits until the hex pairs for both ENQ and EOT are present in the buffer.
            if (msg.Contains("05") && msg.Contains("04"))
            {
                string strTemp = msg;
                string str = Util.HexString2Ascii(strTemp);
               
                // Puts each ENQ at the start of a line and ends a line after each EOT, then
                // removes STX pairs and all spaces and splits, so each message becomes one run of
                // hex digits. For "05 02 48 7C 04" this gives the segments "\r", "05487C04\r" and
                // "".
                msg = msg.Replace("05", "\r\n05");
                msg = msg.Replace("04", "04\r\n");
                msg = msg.Replace("02", "");
                msg = msg.Replace(" ", "");
                string[] dataArray = msg.Split('\n');
                for (int i = 0; i < dataArray.Length; i++)
                {
                    string str1 = "";
                    if (dataArray[i].StartsWith("05"))
                    {
                        // Walks the segment two digits at a time from just after the ENQ until the
                        // EOT pair. For "05487C04\r" it takes 48 and 7C, then meets 04 and stops,
                        // so str1 is "487C" before conversion.
                        for (int j = 2; j <= dataArray[i].Length - 2; j = j + 2)
                        {
                            if (dataArray[i].Substring(j, 2) == "04")
                                j = dataArray[i].Length;
                            else
                                str1 += dataArray[i].Substring(j, 2);
                        }
                        str1 = Util.HexString2Ascii(str1);
                        Insert(str1);
                    }
                    // Cleared for the next message once the buffered text has been split into
                    // segments.
                    msg = "";
                }
            }
        }
    }
    //from port data
    public void Insert(string Data)
    {
        string Assay = "";
        // One message's text is split into '\r'-terminated records; the piece after the last '\r'
        // is not examined.
        string[] strLIS = Data.Split('\r');
        string LastAssayNo = "";
        // Reset for each message; only a Q record sets it, and once it is set parsing ends below.
        _RequestCode = "";
        for (int i = 0; i < (strLIS.Length-1); i++)
        {
            try
            {
                Machine = Util.getApp("Machine");
                if (strLIS[i].StartsWith("Q|"))//Request
                {
                    // The request code is the second '^' component of field 2, so "^1234-2" yields
                    // "1234-2".
                    _RequestCode = strLIS[i].Split('|')[2].Trim().Split('^')[1].Trim();
                }
                else if (strLIS[i].StartsWith("O|"))//Request
                {
                    // The sample id is field 2 up to the first '^'; it may carry a suffix after
                    // '-', and the R records that follow use it.
                    Assay = strLIS[i].Split('|')[2].Split('^')[0].Trim();
                }
                else if (strLIS[i].StartsWith("R|"))//Result
                {
                    // Results that come before any O record have no sample and are skipped.
                    if (Assay != "")
                    {
                        string strTemp = "";
                        if (Assay.Split('-').Length > 1)
                        {
                            // For sample "1234-2" the lab number is "1234" and the suffix is "2";
                            // without a '-' the suffix stays empty.
                            strTemp = Assay.Split('-')[1];
                        }
                        string AssayNo = strLIS[i].Split('|')[2];
                        AssayNo = AssayNo.Split('^')[3];
                        string Reading = strLIS[i].Split('|')[3];
                        // A result with the same assay number as the one before is skipped and
                        // clears LastAssayNo. So for three consecutive results of one assay, the
                        // first and third are stored and the second is not.
                        if (LastAssayNo != AssayNo)
                        {
                            LastAssayNo = AssayNo;
                            Mac_Observation objMac = new Mac_Observation();
                            objMac.LabNo = Assay.Split('-')[0];
                            objMac.Param = AssayNo;
                            objMac.Machine = Machine;
                            // The reading is parsed as a float and rounded to two places, so
                            // 3.14159 is stored as 3.14.
                            objMac.Reading = Util.GetString(Math.Round(Util.GetFloat(Reading),2));
                            objMac.Suffix = strTemp;
                            objMac.AddRecord();
                            // Each result is written on its own rather than batched, so results
                            // already stored stay stored if a later record throws.
                            objMac.Insert();
                        }
                        else
                        {
                            LastAssayNo = "";
                        }
                        
                    }
                }    
                // After a Q record the order is sent and the rest of the message is ignored.
                if (_RequestCode != "")
                {
                    sendMachineParam(_RequestCode);
                return;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged per record, and the loop moves on to the next record.
                DataLog objLog=new DataLog();
                objLog.strPrefix = "Innsertsection";
                objLog.GeneralLog(ex.ToString());
            }
        }
    }

    /// <summary>
    /// Looks up tests that still have no reading for the queried sample and starts sending them to
    /// the analyzer as an order.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        string strSubcategoryID = "";
        _RequestCode = RequestCode;
        // A code such as "1234-2" is split into the lab code "1234" and the subcategory "2", which
        // must match the Suffix column.
        if (RequestCode.Split('-').Length > 1)
        {
            strSubcategoryID = RequestCode.Split('-')[1];
            RequestCode = RequestCode.Split('-')[0];
        }

        StringBuilder objSb = new StringBuilder();
        objSb.Append(" SELECT distinct(mpm.AssayNo) as AssayNo,md.pname FROM mac_param_master pm  ");
        objSb.Append(" INNER JOIN mac_data md ON md.LabObservation_ID=pm.LabObservation_id  ");
        objSb.Append(" INNER JOIN mac_machineparam mpm ON mpm.Machine_ParamID=pm.Machine_ParamID  ");
        objSb.Append(" INNER JOIN mac_machinemaster mm ON mm.MACHINEID=mpm.MACHINEID ");
        // The lab code is mapped through Util.getMachine_To_LabNo, and only rows of sample type S1
        // are taken, at most four from offset _testCount.
        objSb.Append(" AND mm.MACHINENAME='" + EscapeSql(Machine) + "' AND md.Reading='' AND md.LabNo='" + EscapeSql(Util.getMachine_To_LabNo(RequestCode)) + "' AND Suffix='" + EscapeSql(strSubcategoryID) + "' and mpm.SampleType='S1' limit " + _testCount + ",4 ");
        // The full code, suffix included, is restored for the O records sent to the analyzer.
        RequestCode = _RequestCode;
        DataTable dt = Util_local.getDT(objSb.ToString());
        // With no pending tests nothing is written and no transfer starts.
        if (dt.Rows.Count > 0)
        {
            StringBuilder sb = new StringBuilder();
            objSb = new StringBuilder();
            sb = new StringBuilder();
            sb.Append("H|\\^&||PSWD|Maglumi 1000|||||Lis||P|E1394-97|20100319\r\n");
            sb.Append("P|1\r\n");
            for (int i = 0; i <= dt.Rows.Count - 1; i++)
            {
                // O sequence numbers come from the loop index, so they start at 0.
                objSb.Append("O|" + i.ToString() + "|" + RequestCode + "||^^^" + dt.Rows[i]["AssayNo"].ToString() + "|R\r\n");
            }

            sb.Append(objSb.ToString());
            sb.Append("L|1|N\r\n");
            sendData = sb.ToString();
            DataLog objLog = new DataLog();
            objLog.strPrefix = "1234";
            objLog.GeneralLog("[ENQ]");
            byte[] arrMsgSend = Util.HexStringToByteArray("05");
            port.Write(arrMsgSend, 0, arrMsgSend.Length);
            // Set after ENQ is written; the analyzer's next chunk then makes port_DataReceived
            // send the first line.
            isTransfer = true;
        }
    }

    void SendACK()
    {
        byte[] arrMsgSend = Util.HexStringToByteArray("06");
        port.Write(arrMsgSend, 0, arrMsgSend.Length);
    }

    /// <summary>
    /// Doubles backslashes and single quotes for use inside a quoted SQL literal; null becomes an
    /// empty string.
    /// </summary>
    private static string EscapeSql(string value)
    {
        if (value == null)
            return "";
        return value.Replace("\\", "\\\\").Replace("'", "''");
    }
}
