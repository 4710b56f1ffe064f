/*
 * Exchanges pipe-delimited records with an analyzer over the shared serial port. Incoming chunks
 * are acknowledged and added to a buffer as hex text until a message from ENQ to EOT is present.
 * Each message's bytes are then converted to text and passed to Insert, which stores result
 * records and calls sendMachineParam when it finds a query record. sendMachineParam and
 * batchRequest build order records in sendData, write ENQ and set isTransfer. While isTransfer is
 * set, each chunk containing an ACK makes port_DataReceived send the next record as a numbered
 * frame, and EOT after the last one. load must run first, since it attaches the handler and reads
 * the machine name used in queries and parameter names.
 */
using DataServer;
using System;
using System.Text;
using System.IO.Ports;

using System.Data;
using MySql.Data.MySqlClient;

public class Advia_CenturaCP_New
{
    SerialPort port = new SerialPort();
    string msg = "";              //hold the value
    string Machine = "";
    /// <summary>
    /// Frame number of the next outgoing frame, running 1 to 7 and then 0.
    /// </summary>
    int preFix = 1;
    /// <summary>
    /// Order records separated by CR LF; startIndex is the index of the next record to send.
    /// </summary>
    string sendData = "";
    bool isTransfer = false;
    int startIndex = 0;
    int _testCount = 0;
    public string RacNo;
    public string Pos;
    string _RequestCode = "";

    public void load()
    {
        // With an empty string, Insert stores nothing: Substring(1) on the empty line throws, and
        // the exception is swallowed.
        Insert("");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        Machine = Util.getApp("Machine");
    }
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int i = port.BytesToRead;
            Byte[] b = new Byte[i];
            port.Read(b, 0, i);
            String ss = Util.ByteArrayToHexString(b).Trim();

            DataLog dl = new DataLog();
            dl.strPrefix = "Rec";
            dl.GeneralLog(" Receive:  " + ss);
            GlobalData.DisplayData(ss);//display received data
            GlobalData.DisplayDataReading(Util.HexString2Ascii(ss));//display the received data as text

            msg = msg.Trim() + " " + ss.Trim();
            msg = msg.Trim();
            // During a transfer, any chunk containing an ACK sends the next frame; acknowledgement
            // and message parsing are skipped for that chunk.
            if (isTransfer && ss.Contains("06"))
            {
                DataLog sendLog = new DataLog();
                sendLog.strPrefix = "1234";
                // Splitting on LF leaves each record ending in its CR, plus one empty piece after
                // the final CR LF. When startIndex reaches that piece, every record has gone and
                // EOT is sent. For example, H, P, one O and L records give 5 pieces: the ACK to
                // ENQ and the next three ACKs send frames 1 to 4, and the fifth ACK sends EOT.
                string[] sendMsg = sendData.Split('\n');
                string ss1;
                if (startIndex == sendMsg.Length - 1)
                {
                    msg = "";
                    ss1 = Convert.ToChar(04).ToString();
                    isTransfer = false;
                    startIndex = 0;
                    // Counters are reset so the next order starts at record 0 and frame 1.
                    preFix = 1;
                }
                else
                {
                    msg = "";
                    // Frame layout is STX, frame number, record, ETX, checksum, CR LF; the
                    // checksum covers the frame number, the record text and ETX.
                    ss1 = Convert.ToChar(2).ToString() + "" + preFix.ToString() + "" + sendMsg[startIndex] + "" + Convert.ToChar(3).ToString() + "" + Util.computeCheckSum(preFix.ToString() + sendMsg[startIndex] + Convert.ToChar(3)) + "\r\n";
                    startIndex++;
                    preFix++;
                    if (preFix > 7)
                    {
                        preFix = 0;
                    }
                }
                sendLog.GeneralLog(ss1);
                byte[] sendBytes = Encoding.ASCII.GetBytes(ss1);
                port.Write(sendBytes, 0, sendBytes.Length);
                DataLog dl1 = new DataLog();
                dl1.strPrefix = "Rec";
                dl1.GeneralLog(" Send:  " + ss1);
            }
            else
            {
                // Outside a transfer, every chunk is acknowledged at once, whether complete or
                // not.
                SendACK();
                // Buffered data must begin with ENQ; otherwise it is dropped.
                if (!msg.StartsWith("05")) { msg = ""; }
                if (msg.Contains("05") && msg.Contains("04"))
                {
                    string ss1h = msg;
                    string ss1 = Util.HexString2Ascii(ss1h);
                    // Line breaks are placed before each ENQ and after each EOT so each message
                    // sits on its own line; STX bytes and spaces are then removed, leaving two hex
                    // digits per byte.
                    msg = msg.Replace("05", "\r\n05");
                    msg = msg.Replace("04", "04\r\n");
                    msg = msg.Replace("02", "");
                    msg = msg.Replace(" ", "");
                    string[] req = msg.Split('\n');

                    for (int reqst = 0; reqst < req.Length; reqst++)
                    {
                        string code = "";
                        if (req[reqst].StartsWith("05"))
                        {
                            // Bytes after the ENQ are collected two digits at a time until EOT,
                            // converted to text, and given to Insert one message at a time.
                            for (int i1 = 2; i1 <= req[reqst].Length - 2; i1 += 2)
                            {
                                if (req[reqst].Substring(i1, 2) == "04")
                                {
                                    i1 = req[reqst].Length;
                                }
                                else
                                {
                                    code += req[reqst].Substring(i1, 2);
                                }
                            }
                            code = Util.HexString2Ascii(code);
                            Insert(code);
                        }
                        // The buffer is emptied after each piece, so nothing carries over into the
                        // next chunk.
                        msg = "";
                    }
                }

            }
        }
    }
    /// <summary>
    /// Parses the message text line by line. The first character of each line is skipped before the
    /// record type is checked, and a line that throws, such as one with fewer fields than an index
    /// needs, is ignored.
    /// </summary>
    public void Insert(string Data)
    {
        string Lab = "";
        string[] data = Data.Split('\n');
        _RequestCode = "";
        Mac_Observation MO = new Mac_Observation();
        for (int i = 0; i < data.Length; i++)
        {
            try
            {
                // Query record: component 1 of field 2 is the requested code.
                if (data[i].Substring(1).StartsWith("Q|"))
                {
                    _RequestCode = data[i].Split('|')[2].Split('^')[1].Trim();

                }
                else if (data[i].Substring(1).StartsWith("O|"))
                {
                    // Order record: field 2 as a whole is the lab number for the results that
                    // follow.
                    Lab = data[i].Split('|')[2].Trim();
                }
                else if (data[i].Substring(1).StartsWith("R|") && data[i].Contains("DOSE"))
                {

                    // Only result lines containing DOSE are stored, and only after an order record
                    // has set the lab number; a lab number like 123-2 is stored as 123 with suffix
                    // 2.
                    if (Lab != "")
                    {
                        string suffix = "";
                        string labNo = Lab;
                        if (Lab.Split('-').Length > 1)
                        {
                            suffix = Lab;
                            labNo = Lab.Split('-')[0];
                            suffix = suffix.Split('-')[1];
                        }
                        string code = "";
                        // The reagent is component 3 of field 2 with //not, // and / removed, so
                        // ^^^ALB// gives ALB; the reading is field 3 with //not removed.
                        string Reagent = data[i].Split('|')[2].Split('^')[3].Trim();
                        Reagent = Reagent.Replace("//not", "");
                        Reagent = Reagent.Replace("//", "");
                        Reagent = Reagent.Replace("/", "");
                        string Reading = data[i].Split('|')[3];
                        Reading = Reading.Replace("//not", "");
                        // code is always empty here, so this check only skips an empty reagent.
                        if (code != Reagent)
                        {
                            MO.LabNo = labNo;
                            MO.Param = Machine + '_' + Reagent;
                            MO.Machine = Machine;
                            MO.Reading = Reading;
                            MO.Suffix = suffix;
                            MO.AddRecord();
                        }
                    }
                }
                // Checked after every line, so the query reply starts as soon as a query record is
                // seen and later lines are not parsed; rows already collected are still written
                // below.
                if (_RequestCode != "")
                {
                    sendMachineParam(_RequestCode);
                    break;
                }
            }
            catch (Exception ex)
            {

            }

        }
        if (MO.dtRecord.Rows.Count > 0)
        {
            MO.Insert();
        }
    }
    /// <summary>
    /// Sends an order for a code of the form lab-suffix: the assays still without a reading for the
    /// mapped lab number, this suffix and this machine are requested in one O record, with tests
    /// joined by a backslash. If none are found, nothing is sent.
    /// </summary>
    public void batchRequest(string RequestCodeBatch)
    {
        string Suffix = "";
        _RequestCode = RequestCodeBatch;
        if (RequestCodeBatch.Split('-').Length > 1)
        {
            _RequestCode = RequestCodeBatch.Split('-')[0];
            Suffix = RequestCodeBatch.Split('-')[1];
        }

        StringBuilder sb = new StringBuilder();
        sb.Append(" SELECT distinct(mpm.AssayNo) as AssayNo,md.pname FROM mac_param_master pm  ");
        sb.Append(" INNER JOIN mac_data md ON md.LabObservation_ID=pm.LabObservation_id  ");
        sb.Append(" INNER JOIN mac_machineparam mpm ON mpm.Machine_ParamID=pm.Machine_ParamID  ");
        sb.Append(" INNER JOIN mac_machinemaster mm ON mm.MACHINEID=mpm.MACHINEID ");
        // A null mapped lab number is replaced by an empty string before escaping.
        sb.Append(" AND mm.MACHINENAME='" + Machine + "' AND md.Reading='' AND md.LabNo='" + MySqlHelper.EscapeString(Util.getMachine_To_LabNo(_RequestCode) ?? "") + "' AND Suffix='" + MySqlHelper.EscapeString(Suffix) + "' and mpm.IsActive=1   ");
        DataTable dt = Util_local.getDT(sb.ToString());

        if (dt.Rows.Count > 0)
        {
            StringBuilder sbData = new StringBuilder();
            sb = new StringBuilder();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                if (dt.Rows.Count - 1 != i)
                {
                    sb.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^\\");
                }
                else
                {
                    sb.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^");
                }
            }
            sbData.Append("H|\\^&||||||||||P|1\r\n");
            // The patient and order records carry the full code including its suffix, while the
            // query used only its parts.
            sbData.Append("P|1|" + RequestCodeBatch + "|" + RequestCodeBatch + "||||18000101||||||||||||||||||\r\n");
            sbData.Append("O|1|" + RequestCodeBatch + "||" + sb.ToString() + "|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||||A|Hep|lipemic||serum||||||||||Q\r\n");
            sb = new StringBuilder();
            sbData.Append("L|1|N\r\n");
            sendData = sbData.ToString();
            DataLog DL = new DataLog();
            DL.strPrefix = "1234";
            DL.GeneralLog("[ENQ]");
            Byte[] b = Util.HexStringToByteArray("05");
            port.Write(b, 0, b.Length);
            // The frames go out from port_DataReceived as the analyzer acknowledges the ENQ
            // written above.
            isTransfer = true;

        }
        else
        {
            _testCount = 0;

        }
    }
    /// <summary>
    /// Answers a query record: the lab part of the code and its suffix select distinct assays for
    /// this machine, giving one O record per assay, numbered from 1.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {

        string Suffix = "";
        _RequestCode = RequestCode;
        if (RequestCode.Split('-').Length > 1)
        {
            _RequestCode = RequestCode.Split('-')[0];
            Suffix = RequestCode.Split('-')[1];
        }

        StringBuilder sb = new StringBuilder();
        sb.Append("SELECT distinct(mmp.AssayNo)AssayNo FROM mac_data md   ");
        sb.Append(" INNER JOIN mac_param_master mpm ON md.LabObservation_ID=mpm.LabObservation_id  ");
        sb.Append(" INNER JOIN mac_machineparam mmp ON mpm.Machine_ParamID=mmp.Machine_ParamID  ");
        sb.Append(" INNER JOIN mac_machinemaster mm ON mmp.MACHINEID=mm.MACHINEID ");
        sb.Append("  AND md.LabNo='" + MySqlHelper.EscapeString(_RequestCode) + "' AND mm.MACHINENAME='" + Machine + "' AND mmp.Suffix='" + MySqlHelper.EscapeString(Suffix) + "' ");
        DataLog DLquery = new DataLog();
        DLquery.strPrefix = "query";
        DLquery.GeneralLog(sb.ToString());
        DataTable dt = Util_local.getDT(sb.ToString());
        StringBuilder sbData = new StringBuilder();
        sb = new StringBuilder();
        for (int i = 0; i < dt.Rows.Count; i++)
        {
            if (dt.Rows.Count - 1 != i)
            {
                sb.Append("O|" + (i + 1).ToString() + "|" + RequestCode + "||^^^" + dt.Rows[i]["AssayNo"].ToString() + "^^|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||||A|Hep|lipemic||serum||||||||||Q\r\n");
            }
            else
            {
                sb.Append("O|" + (i + 1).ToString() + "|" + RequestCode + "||^^^" + dt.Rows[i]["AssayNo"].ToString() + "^^|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||||A|Hep|lipemic||serum||||||||||Q\r\n");

            }
        }
        sbData.Append("H|\\^&||||||||||P|1\r\n");
        sbData.Append("P|1|" + RequestCode + "|" + RequestCode + "||||18000101||||||||||||||||||\r\n");
        // With no assays, a single O record with test 0 is sent, so an order still goes out.
        if (string.IsNullOrEmpty(sb.ToString()))
        {
            sb.Append("O|1|" + RequestCode + "||^^^0^^|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||||A|Hep|lipemic||serum||||||||||Q\r\n");
        }
        sbData.Append(sb.ToString());
        sb = new StringBuilder();
        sbData.Append("L|1|N\r\n");
        // Records end in CR LF, which port_DataReceived relies on when it splits sendData into
        // frames.
        sendData = sbData.ToString();
        DataLog DL = new DataLog();
        DL.strPrefix = "1234";
        DL.GeneralLog("[ENQ]Query \n--------------\n" + sbData.ToString());
        Byte[] b = Util.HexStringToByteArray("05");
        port.Write(b, 0, b.Length);
        isTransfer = true;
    }
    private void SendACK()
    {
        Byte[] b = Util.HexStringToByteArray("06");
        port.Write(b, 0, b.Length);
    }
}
