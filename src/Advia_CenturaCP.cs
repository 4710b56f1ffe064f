/*
 * Links a host to an analyzer on the shared serial port, receiving result and query sessions and
 * answering with test orders. port_DataReceived accumulates incoming bytes as hex text in msg.
 * Outside a transfer it ACKs every chunk and, once msg holds both ENQ and EOT, strips the framing
 * and passes each session's ASCII text to Insert. Insert stores DOSE results through
 * Mac_Observation and, on a Q record, calls sendMachineParam. sendMachineParam and batchRequest
 * build H, P, O and L records into sendData, write ENQ and set isTransfer; each later ACK sends
 * one record as a numbered frame, with startIndex and preFix tracking progress, and EOT follows
 * the last.
 */
using DataServer;
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Data;
using MySql.Data.MySqlClient;


public class Advia_CenturaCP
{

    public string RacNo;
    public string Pos;
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    /// <summary>
    /// Frame number put before each record; it runs 1 to 7, then 0, and is reset to 1 after EOT.
    /// </summary>
    int preFix = 1;
    string sendData = "";
    bool isTransfer = false;
    /// <summary>
    /// Index in sendData of the next record to send; reset to 0 when EOT is sent.
    /// </summary>
    int startIndex = 0;
    private int _testCount = 0;
    /// <summary>
    /// Code from the latest Q record; Insert clears it first, so only a Q in the current session
    /// triggers an order.
    /// </summary>
    private string _RequestCode = "";
    public void load()
    {
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        Machine = Util.getApp("Machine");
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            // Reads only the bytes available now, so one message may arrive over several calls.
            int bufferSize = port.BytesToRead;

            byte[] readBuffer = new byte[bufferSize];

            port.Read(readBuffer, 0, bufferSize);

            string readString = Util.ByteArrayToHexString(readBuffer).Trim();


            

            DataLog dl = new DataLog();
            dl.strPrefix = "Rec";
            dl.GeneralLog(" Receive:  " + readString);

            GlobalData.DisplayData(readString);

            GlobalData.DisplayDataReading(Util.HexString2Ascii(readString));

            msg = msg.Trim() + " " + readString.Trim();
            msg = msg.Trim();


            // During a transfer, an ACK sends the next record; Contains lets an ACK inside a
            // larger chunk count too.
            if (isTransfer && readString.Contains("06"))
            {
                DataLog dl1 = new DataLog();
                dl1.strPrefix = "1234";

                // Records end with CR LF, so splitting on LF leaves each record with its CR plus
                // one empty item at the end. With H, P, O and L there are 5 items, and the fifth
                // ACK sends EOT.
                string[] order = sendData.Split('\n');
                string str;
                if (startIndex == order.Length - 1)
                {
                    msg = "";
                    str = Convert.ToChar(0x04).ToString();
                    isTransfer = false;
                    startIndex = 0;
                    preFix = 1;
                }
                else
                {
                    msg = "";

                    str = preFix + order[startIndex];
                    // The frame is STX, frame number, record, ETX, checksum and CR LF; the
                    // checksum is taken over the frame number and record only, and computeCheckSum
                    // adds 3 for the ETX left out.
                    str = Convert.ToChar(0x02).ToString() + preFix + order[startIndex] + Convert.ToChar(0x03) + computeCheckSum(preFix + order[startIndex]) + "\r\n";
                    startIndex++;
                    preFix++;
                    if (preFix > 7)
                    {
                        preFix = 0;
                    }
                }

                dl1.GeneralLog(str);

                byte[] writeBuffer = System.Text.Encoding.ASCII.GetBytes(str);
                port.Write(writeBuffer, 0, writeBuffer.Length);

                new DataLog() { strPrefix = "Rec" }.GeneralLog(" Send:  " + str);

            }
            else
            {

                // Outside a transfer, every chunk is acknowledged whatever it holds.
                SendACK();

                // Text not starting with ENQ is dropped, so accumulation spans only a session.
                if (msg.StartsWith("05") == false)
                {
                    msg = "";
                }
                if (msg.Contains("05") && msg.Contains("04"))
                {

                    string data = msg;


                    string result = Util.HexString2Ascii(data);

                    // Line breaks go before each ENQ and after each EOT, then STX bytes and spaces
                    // are removed. "05 02 31 04" becomes "\r\n053104\r\n", which splits into "\r",
                    // "053104\r" and "".
                    msg = msg.Replace("05", "\r\n05");
                    msg = msg.Replace("04", "04\r\n");
                    msg = msg.Replace("02", "");
                    msg = msg.Replace(" ", "");

                    string[] sem = msg.Split('\n');

                    for (int i = 0; i < sem.Length; i++)
                    {
                        string str = "";
                        if (sem[i].StartsWith("05"))
                        {
                            // Walks the hex pairs after the leading ENQ until EOT; for "053104\r"
                            // it takes "31", then stops at "04".
                            for (int j = 2; j <= sem[i].Length - 2; j = j + 2)
                            {
                                if (sem[i].Substring(j, 2) == "04")
                                {
                                   
                                    j = sem[i].Length;
                                    break;
                                }
                                else
                                {
                                    str += sem[i].Substring(j, 2);
                                }
                                
                                
                                
                            }

                            str = Util.HexString2Ascii(str);

                            Insert(str);
                        }
                        // msg is cleared after each segment, so nothing received after the EOT in
                        // the same chunk is kept.
                        msg = "";
                    }

                }
            }
        }
    }

    /// <summary>
    /// Parses one session's records, collecting DOSE results into a single Mac_Observation written
    /// at the end, and sends an order as soon as a Q record names a code.
    /// </summary>
    public void Insert(String Data)
    {
        string LabNo = "";

        // Each line is one record preceded by its frame-number digit, which Substring(1) skips; an
        // empty line makes Substring throw, and the catch below skips it.
        string[] sem = Data.Split('\n');

        _RequestCode = "";

        Mac_Observation objMac = new Mac_Observation();
        for (int i = 0; i < sem.Length; i++)
        {

            try
            {
                if (sem[i].Substring(1).StartsWith("Q|"))
                {
                    // Field 2 such as "^123" gives "123".
                    _RequestCode = sem[i].Split('|')[2].Split('^')[1].Trim();
                }
                else if (sem[i].Substring(1).StartsWith("O|"))
                {
                    LabNo = sem[i].Split('|')[2].Trim();
                }
                else if (sem[i].Substring(1).StartsWith("R|") && sem[i].Contains("DOSE"))
                {
                    string resultdate = "";
                    try
                    {
                        // The date is field 12, cut at CR; if it is empty, or the record is too
                        // short and throws, the current time in yyyyMMddHHmmss is used.
                        resultdate = sem[i].Split('|')[12].Split('\r')[0].Trim();
                        if (String.IsNullOrEmpty(resultdate))
                            resultdate = DateTime.Now.ToString("yyyyMMddHHmmss");

                        
                    }
                    catch (Exception exx)
                    {
                        GlobalData.DisplayData(exx.Message);
                        resultdate = DateTime.Now.ToString("yyyyMMddHHmmss");
                       
                    }

                    objMac.dtentry = resultdate;
                    
                    if (LabNo != "")
                    {
                        string Suffix = "";
                        string TestName = "";
                        string machineNO = "";

                        // The test name is component 3 of field 2 with "//not", "//" and "/"
                        // removed in that order, so "^^^TSH/" gives "TSH".
                        TestName = sem[i].Split('|')[2].Split('^')[3].Trim();
                        TestName = TestName.Replace("//not", "");
                        TestName = TestName.Replace("//", "");
                        TestName = TestName.Replace("/", "");

                        string value = sem[i].Split('|')[3];
                        value = value.Replace("//not", "");
                        

                        // machineNO is empty, so this only skips records whose test name came out
                        // empty.
                        if (machineNO != TestName)
                        {
                            objMac.LabNo = LabNo;
                            objMac.Param = Machine + "_" + TestName;
                            objMac.Machine = Machine;
                            objMac.Reading = value;
                            objMac.Suffix = Suffix;
                            objMac.AddRecord();
                        }


                    }
                }

                // The first Q record sends the order and stops the loop; results gathered before
                // it are still written below.
                if (_RequestCode != "")
                {
                    sendMachineParam(_RequestCode);
                    break;
                }
            }
            catch (Exception)
            {

            }
        }

        if (objMac.dtRecord.Rows.Count > 0)
        {
            objMac.Insert();
        }
            
    }

    /// <summary>
    /// Sends an order for a lab number's tests whose readings are still empty. "123-2" gives code
    /// "123" and suffix "2"; input without a dash is used whole, with an empty suffix.
    /// </summary>
    public void batchRequest(string RequestCodeBatch)
    {
        string Suffix = "";
        _RequestCode = RequestCodeBatch;
        if(RequestCodeBatch.Split('-').Length > 1)
        {
            _RequestCode = RequestCodeBatch.Split('-')[0];
            Suffix = RequestCodeBatch.Split('-')[1];
        }

        StringBuilder sb = new StringBuilder();
        sb.Append(" SELECT distinct(mpm.AssayNo) as AssayNo,md.pname FROM mac_param_master pm  ");
        sb.Append(" INNER JOIN mac_data md ON md.LabObservation_ID=pm.LabObservation_id  ");
        sb.Append(" INNER JOIN mac_machineparam mpm ON mpm.Machine_ParamID=pm.Machine_ParamID  ");
        sb.Append(" INNER JOIN mac_machinemaster mm ON mm.MACHINEID=mpm.MACHINEID ");
        // Each value goes through SqlValue before joining the SQL text; the lab number is first
        // mapped by Util.getMachine_To_LabNo.
        sb.Append(" AND mm.MACHINENAME='" + SqlValue(Machine) + "' AND md.Reading='' AND md.LabNo='" + SqlValue(Util.getMachine_To_LabNo(_RequestCode)) + "' AND Suffix='" + SqlValue(Suffix) + "' and mpm.IsActive=1   ");

        DataTable dtAssayNo = Util_local.getDT(sb.ToString());

        if (dtAssayNo.Rows.Count > 0)
        {
            StringBuilder sbOrder = new StringBuilder();    
            StringBuilder sbTestNo = new StringBuilder();

            for (int i = 0; i < dtAssayNo.Rows.Count; i++)
            {
                if (dtAssayNo.Rows.Count - 1 == i)
                {
                    sbTestNo.Append("^^^" + dtAssayNo.Rows[i]["AssayNo"].ToString() + "^");
                }
                else
                {
                    sbTestNo.Append("^^^" + dtAssayNo.Rows[i]["AssayNo"].ToString() + "^\\");
                }
            }

            // The P and O records carry the full input, suffix included.
            sbOrder.Append("H|\\^&||||||||||P|1\r\n");
            sbOrder.Append("P|1|" + RequestCodeBatch + "|" + RequestCodeBatch + "||||18000101||||||||||||||||||\r\n");
            sbOrder.Append("O|1|" + RequestCodeBatch + "||" + sbTestNo.ToString() + "|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||||A|Hep|lipemic||serum||||||||||Q\r\n");

            sbTestNo = new StringBuilder();
            sbOrder.Append("L|1|N\r\n");
            sendData = sbOrder.ToString();
            new DataLog() { strPrefix="1234" }.GeneralLog("[ENQ]");

            byte[] c = Util.HexStringToByteArray("05");

            port.Write(c, 0, c.Length);

            // isTransfer is set after ENQ is written; the analyzer's ACK then starts the frames.
            isTransfer = true;

        }
        else
        {
            // With no pending tests, nothing is sent.
            _testCount = 0;
        }

    }

    /// <summary>
    /// Gets assay numbers from the stored procedure select_MachineOrder and queues one O record per
    /// assay, numbered from 1. With no rows, a single O record with assay 0 is queued.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {

        string Suffix = "";
        _RequestCode = RequestCode; 

       
        StringBuilder sbdt = new StringBuilder();
        sbdt.Append("CALL select_MachineOrder('" + SqlValue(Machine) + "','" + SqlValue(_RequestCode) + "','" + SqlValue(Suffix) + "')  ");
        new DataLog() { strPrefix = "query" }.GeneralLog(sbdt.ToString());
        DataTable dt =Util_local.getDT(sbdt.ToString());

        StringBuilder sbOrder = new StringBuilder();

        

        if (dt.Rows.Count > 0)
        {
            sbdt = new StringBuilder();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Both branches append identical text.
                if (dt.Rows.Count - 1 == i)
                    sbdt.Append("O|" + (i + 1) + "|" + _RequestCode + "||^^^" + dt.Rows[i]["AssayNo"].ToString() + "^^|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||||A|Hep|lipemic||serum||||||||||Q\r\n");
                else
                    sbdt.Append("O|" + (i + 1) + "|" + _RequestCode + "||^^^" + dt.Rows[i]["AssayNo"].ToString() + "^^|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||||A|Hep|lipemic||serum||||||||||Q\r\n");

            }
        }
        else
        {
            sbdt = new StringBuilder();
            sbdt.Append("O|1|" + _RequestCode + "||^^^0^^|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||||A|Hep|lipemic||serum||||||||||Q\r\n");
        }


        sbOrder.Append("H|\\^&||||||||||P|1\r\n");
        sbOrder.Append("P|1|" + _RequestCode + "|" + RequestCode + "||||18000101||||||||||||||||||\r\n");



        sbOrder.Append(sbdt.ToString());

        sbdt = new StringBuilder();
        sbOrder.Append("L|1|N\r\n");
        // sendData is replaced, and frames are then taken from it starting at startIndex.
        sendData = sbOrder.ToString();
        new DataLog() { strPrefix = "1234" }.GeneralLog("[ENQ]Query \n--------------\n" + sbOrder.ToString());

        byte[] c = Util.HexStringToByteArray("05");

        port.Write(c, 0, c.Length);

        isTransfer = true;
    }

    //发送ACK
    private void SendACK()
    {
        byte[] txdata = Util.HexStringToByteArray("06");
        port.Write(txdata, 0, txdata.Length);
    }

    /// <summary>
    /// Adds character codes; STX resets the sum, and ETX or ETB is added and ends the loop. 3 is
    /// then added, and the sum mod 256 is returned as two uppercase hex digits. For "1L|1|N\r",
    /// 49+76+124+49+124+78+13 = 513, plus 3 is 516, and 516 mod 256 = 4, giving "04".
    /// </summary>
    public string computeCheckSum(string frame)
    {
        string CheckSum = "00";
        int sum = 0;
        bool breakstatus = false;

        for (int j = 0; j < frame.Length; j++)
        {
            int ASCIIcode = Convert.ToInt32(frame[j]);


            if (ASCIIcode == 2)
            {
                sum = 0;
            }
            else if (ASCIIcode == 3)
            {
                sum += ASCIIcode;
                breakstatus = true;
            }
            else if (ASCIIcode == 23)
            {
                sum += ASCIIcode;
                breakstatus = true;
            }
            else
            {
                sum += ASCIIcode;
            }

            if (breakstatus == true)
            {
                break;

            }

        }
        sum = sum + 3;
        if (sum > 0)
        {
            CheckSum = Convert.ToString((sum % 256), 16).ToUpper();
        }

        return CheckSum.Length == 1 ? "0" + CheckSum : CheckSum;
    }

    /// <summary>
    /// Escapes the value with MySqlHelper.EscapeString so it can sit inside a quoted SQL literal;
    /// null becomes an empty string.
    /// </summary>
    private static string SqlValue(string value)
    {
        return value == null ? "" : MySqlHelper.EscapeString(value);
    }
}
