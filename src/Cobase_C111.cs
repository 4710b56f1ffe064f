/*
 * Handles a serial instrument link carrying ASTM-style records in both directions.
 * port_DataReceived acknowledges incoming data, gathers hex text from ENQ to EOT and passes the
 * decoded message to Insert, which stores results one at a time through Mac_Observation. A query
 * record makes Insert call sendMachineParam, which looks up pending assays and, when there are
 * any, sends ENQ and sets isTransfer; batchRequest starts the same kind of transfer for a code
 * given by the caller. While isTransfer is set, each reply containing ACK makes port_DataReceived
 * send the next record of sendData as one frame, then EOT. Received and sent text can be shown in
 * two optional text boxes.
 */
using DataServer;
using System;
using System.Data;
using System.Windows.Forms;
using System.IO.Ports;
using MySql.Data.MySqlClient;
using System.Text;


public class Cobase_C111
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    string sendData = "";

    /// <summary>
    /// Frame number for outgoing frames; it runs 1 to 7, then 0, and is reset to 1 when a transfer
    /// ends.
    /// </summary>
    int preFix = 1;
    bool isTransfer = false;
    /// <summary>
    /// Index of the next line of sendData to send.
    /// </summary>
    int startIndex = 0;

    /// <summary>
    /// Text box that DisplayData writes to; when null, nothing is shown.
    /// </summary>
    public TextBox text1
    {
        set { _text = value; }
        get { return _text; }
    }
    /// <summary>
    /// Text box that DisplayDataAscii writes to.
    /// </summary>
    public TextBox text3
    {
        set { _text2 = value; }
        get { return _text2; }
    }
    int _testCount = 0;
    /// <summary>
    /// Request code found by Insert in a query record; empty when there is none.
    /// </summary>
    string _RequestCode = "";
    string sequenceNo = "";
    TextBox _text = null, _text2 = null;
    public string RacNo, Pos;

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
            int byte_count = port.BytesToRead;
            byte[] msgByteArray = new byte[byte_count];
            port.Read(msgByteArray, 0, byte_count);
            string data = Util.ByteArrayToHexString(msgByteArray).Trim();
            new DataLog() { strPrefix = "Rec" }.GeneralLog(data);
            msg = msg.Trim() + " " + data.Trim();
            msg = msg.Trim();
            // During a host transfer an ACK sends the next frame. Everything else is acknowledged
            // and treated as incoming data.
            if (isTransfer && data.Contains("06"))
            {
                DataLog log = new DataLog();
                log.strPrefix = "1234";

                // sendData records end in CR LF, so splitting on LF gives one element per record
                // plus an empty last one. For example, four records give five elements: four
                // frames are sent, then EOT on the fifth ACK.
                string[] arraydata = sendData.Split('\n');
                string data_order = "";
                if (startIndex == arraydata.Length - 1)
                {
                    // The last element is the empty one after the final LF, so EOT is sent and the
                    // transfer state is reset.
                    msg = "";
                    data_order = Convert.ToChar(4).ToString();
                    isTransfer = false;
                    startIndex = 0;
                    preFix = 1;
                }
                else
                {
                    // Each record goes in its own frame; the CR left at the end of the line stays
                    // inside the frame text.
                    msg = "";
                    // The checksum covers the frame number, the text and the 03 (the Elecsys sum adds
                    // the 03).
                    data_order = Convert.ToChar(2).ToString() + preFix.ToString() + arraydata[startIndex] + Convert.ToChar(3).ToString() + Util.computeCheckSum_Elecsys(preFix.ToString() + arraydata[startIndex]) + "\r\n";
                    startIndex++;
                    preFix++;
                    // After frame 7 the numbering wraps to 0.
                    if (preFix > 7)
                    {
                        preFix = 0;
                    }
                }
                log.GeneralLog(data_order);

                byte[] SendbyteArray = Encoding.ASCII.GetBytes(data_order);
                port.Write(SendbyteArray, 0, SendbyteArray.Length);
                new DataLog() { strPrefix = "Send:" }.GeneralLog(data_order);


            }
            else
            {
                // Every chunk outside a transfer is acknowledged at once, before it is known
                // whether it completes anything.
                SendACK();
                // text1 gets the ASCII form and text3 the raw hex.
                DisplayData("Receive: ", Util.HexString2Ascii(msg));
                DisplayDataAscii("Receive: ", msg);
                // Text that does not start with ENQ is discarded.
                if (!msg.StartsWith("05"))
                {
                    msg = "";
                }
                // Once both ENQ and EOT are present, the STX codes and spaces are removed from the
                // hex text before converting; the ENQ and EOT remain in the resulting string.
                if (msg.Contains("05") && msg.Contains("04"))
                {
                    msg = msg.Replace("02", "");
                    msg = msg.Replace(" ", "");
                    string result = Util.HexString2Ascii(msg);
                    Insert(result);
                    msg = "";
                }
            }
        }
    }
    public void Insert(string Data)
    {
        string LabNo = "";
        // Each line is one received frame. The text after the final LF holds the EOT and is
        // skipped by the loop bound.
        string[] readLine = Data.Split('\n');
        string reading_prev = "";
        _RequestCode = "";
        for (int i = 0; i < readLine.Length - 1; i++)
        {
            try
            {
                // Substring(1) skips the frame number in front of the record type letter.
                if (readLine[i].Substring(1).StartsWith("Q|"))
                {
                    // The request code is component 1 of field 2.
                    _RequestCode = readLine[i].Split('|')[2].Split('^')[1].Trim();
                }
                else if (readLine[i].Substring(1).StartsWith("O|"))
                {
                    // The lab number is component 0 of field 3.
                    LabNo = readLine[i].Split('|')[3].Split('^')[0].Trim();
                }

                else if (readLine[i].Substring(1).StartsWith("R|"))
                {
                    // Results that come before any order record are ignored because LabNo is still
                    // empty.
                    if (LabNo != "")
                    {
                        string Suffix = "";
                        // A lab number such as "123-2" is split into "123" and Suffix "2";
                        // only the first hyphen part and the part after it are kept.
                        String Str = LabNo;
                        if (LabNo.Split('-').Length > 1)
                        {
                            Str = LabNo.Split('-')[0];
                            Suffix = LabNo.Split('-')[1];

                        }
                        // The assay number is component 3 of field 2 with "//not", "//" and "/"
                        // removed; for example, "^^^45/" gives "45".
                        string assayNo = readLine[i].Split('|')[2].Split('^')[3].Trim();
                        assayNo = assayNo.Replace("//not", "");
                        assayNo = assayNo.Replace("//", "");
                        assayNo = assayNo.Replace("/", "");
                        string Reading = readLine[i].Split('|')[3];
                        Reading = Reading.Replace("//not", "");
                        // A result whose assay equals the previously saved one is skipped and the
                        // marker is cleared. For example, assays 45, 45, 45 in a row store the
                        // first and third.
                        if (reading_prev != assayNo)
                        {
                            reading_prev = assayNo;
                            Mac_Observation m = new Mac_Observation();
                            m.LabNo = Str;
                            m.Param = assayNo;
                            m.Machine = Machine;
                            m.Reading = Reading;
                            m.Suffix = Suffix;
                            m.AddRecord();
                            // Each reading is written at once in its own Mac_Observation, so rows
                            // saved before a later failure stay saved.
                            m.Insert();

                            DisplayData("Receive :", Str + " | " + assayNo + " | " + Reading);
                        }
                        else
                        {
                            reading_prev = "";
                        }


                    }
                }
                // Checked after every line: once a query has been read, the order reply starts and
                // the rest of the message is not parsed.
                if (_RequestCode != "")
                {
                    sendMachineParam(_RequestCode);
                    return;
                }
            }
            catch (Exception ex)
            {
                // A line's error is logged only when it has an inner exception; the loop then goes
                // on with the next line.
                DataLog log = new DataLog();
                log.strPrefix = "error";
                if (ex.InnerException != null && !String.IsNullOrEmpty(ex.InnerException.ToString()))
                {
                    log.GeneralLog(ex.InnerException.ToString());
                }

            }
        }


    }
    /// <summary>
    /// Starts sending an order for a caller's code. For example, "123-2" is looked up with lab
    /// number Util.getMachine_To_LabNo("123") and suffix "2".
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
        StringBuilder query = new StringBuilder();

        query.Append(" SELECT distinct(mpm.AssayNo) as AssayNo,md.pname FROM mac_param_master pm  ");
        query.Append(" INNER JOIN mac_data md ON md.LabObservation_ID=pm.LabObservation_id  ");
        query.Append(" INNER JOIN mac_machineparam mpm ON mpm.Machine_ParamID=pm.Machine_ParamID  ");
        query.Append(" INNER JOIN mac_machinemaster mm ON mm.MACHINEID=mpm.MACHINEID ");
        // Selects this machine's active assays whose reading is still empty for this sample; each
        // value is escaped.
        query.Append(" AND mm.MACHINENAME='" + MySqlHelper.EscapeString(Machine ?? "") + "' AND md.Reading='' AND md.LabNo='" + MySqlHelper.EscapeString(Util.getMachine_To_LabNo(_RequestCode) ?? "") + "' AND Suffix='" + MySqlHelper.EscapeString(Suffix) + "' and mpm.IsActive=1   ");
        DataTable AssayNo = Util_local.getDT(query.ToString());


        StringBuilder sb = new StringBuilder();
        query = new StringBuilder();
        for (int i = 0; i < AssayNo.Rows.Count; i++)
        {
            // Assays are joined by the repeat delimiter, each ending in '^'; for example, 10 and
            // 20 give "^^^10^\^^^20^".
            if (!(AssayNo.Rows.Count - 1 == i))
            {
                query.Append("^^^" + AssayNo.Rows[i]["AssayNo"].ToString() + "^\\");
            }
            else
            {
                query.Append("^^^" + AssayNo.Rows[i]["AssayNo"].ToString() + "^");
            }

        }
        // Records end in CR LF so that the sender in port_DataReceived can split them on LF into
        // frames.
        sb.Append("H|\\^&||||||||||P||\r\n");
        sb.Append("P|1||\r\n");
        sb.Append("O|1|" + RequestCodeBatch + "|" + sequenceNo + "^" + RacNo + "^" + Pos + "^^SAMPLE^NORMAL|" + query.ToString() + "|R||||||A||||||||||||||Q\r\n");
        query = new StringBuilder();
        sb.Append("L|1|N\r\n");
        sendData = sb.ToString();
        new DataLog() { strPrefix = "1234" }.GeneralLog("[ENQ]");

        byte[] transferACK = Util.HexStringToByteArray("05");
        port.Write(transferACK, 0, transferACK.Length);

        // Marks the transfer as active so the next ACK releases the first frame.
        isTransfer = true;

    }
    /// <summary>
    /// Does the same lookup as batchRequest, but uses the part of the code before the hyphen
    /// directly as the lab number. Nothing is sent when no assays are pending.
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
        StringBuilder query = new StringBuilder();

        query.Append(" SELECT distinct(mpm.AssayNo) as AssayNo FROM mac_param_master pm  ");
        query.Append(" INNER JOIN mac_data md ON md.LabObservation_ID=pm.LabObservation_id  ");
        query.Append(" INNER JOIN mac_machineparam mpm ON mpm.Machine_ParamID=pm.Machine_ParamID  ");
        query.Append(" INNER JOIN mac_machinemaster mm ON mm.MACHINEID=mpm.MACHINEID ");
        query.Append(" AND mm.MACHINENAME='" + MySqlHelper.EscapeString(Machine ?? "") + "' AND md.Reading='' AND md.LabNo='" + MySqlHelper.EscapeString(_RequestCode) + "' AND Suffix='" + MySqlHelper.EscapeString(Suffix) + "' and mpm.IsActive=1   ");
        DataTable AssayNo = Util_local.getDT(query.ToString());
        if (AssayNo.Rows.Count > 0)
        {


            StringBuilder sb = new StringBuilder();
            query = new StringBuilder();
            for (int i = 0; i < AssayNo.Rows.Count; i++)
            {
                if (!(AssayNo.Rows.Count - 1 == i))
                {
                    // Here only the last assay ends in '^'; for example, 10 and 20 give
                    // "^^^10\^^^20^".
                    query.Append("^^^" + AssayNo.Rows[i]["AssayNo"].ToString() + "\\");
                }
                else
                {
                    query.Append("^^^" + AssayNo.Rows[i]["AssayNo"].ToString() + "^");
                }

            }

            sb.Append("H|\\^&|||JaneRoe|||||c111|TSDWN^BATCH|P|1|20050720003527\r\n");
            sb.Append("P|1\r\n");
            // The full request code, suffix included, goes into the order record.
            sb.Append("O|1|" + RequestCode + "||" + query.ToString() + "|R||||||A||||||||||||||Q\r\n");
            query = new StringBuilder();

            sb.Append("L|1|N\r\n");
            sendData = sb.ToString();
            new DataLog() { strPrefix = "1234" }.GeneralLog(sb.ToString());

            byte[] transferACK = Util.HexStringToByteArray("05");
            port.Write(transferACK, 0, transferACK.Length);

            isTransfer = true;

        }




    }
    private void SendACK()
    {

        byte[] ACK = Util.HexStringToByteArray("06");
        port.Write(ACK, 0, ACK.Length);
        DisplayData("Send :", "ACK");
        DisplayDataAscii("Send: ", "06");

    }
    /// <summary>
    /// DataReceived runs on a worker thread, so the update is marshalled onto the box's UI thread
    /// with Invoke. The box is cleared once it holds more than 50 lines.
    /// </summary>
    [STAThread]
    private void DisplayData(String type, String msg)
    {
        if (_text != null)
        {
            _text.Invoke(new EventHandler(delegate
            {
                if (_text.Lines.Length > 50)
                {
                    _text.Text = "";
                }
                _text.AppendText(type + msg + "\r\n");
                _text.ScrollToCaret();
            }));


        }
    }
    /// <summary>
    /// Works like DisplayData, but writes to text3.
    /// </summary>
    [STAThread]
    private void DisplayDataAscii(String type, String msg)
    {
        if (_text2 != null)
        {
            _text2.Invoke(new EventHandler(delegate
            {
                if (_text2.Lines.Length > 50)
                {
                    _text2.Text = "";
                }
                _text2.AppendText(type + msg + "\r\n");
                _text2.ScrollToCaret();
            }));


        }
    }
}
