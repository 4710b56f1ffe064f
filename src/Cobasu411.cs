/*
 * Receives ASTM-style results from a serial instrument and can send it an order. port_DataReceived
 * acknowledges every chunk of bytes, gathers the hex text from ENQ to EOT and hands the whole
 * message to Insert. Insert rebuilds the records from the frames, normalises each result text and
 * stores all results of the message in one Mac_Observation batch. sendMachineParam builds the
 * order records for a request code from GlobalData.getOrder, keeps them in sendData and writes
 * ENQ. load must run first so that port refers to GlobalData.comPort and the handler is attached.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO.Ports;
using MySql.Data.MySqlClient;
using System.Text;
using System.Text.RegularExpressions;


public class Cobasu411
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    string sendData = "";
    bool isTransfer = false;
    string _RequestCode = "";
    int Prefix = 1;
    string MsgData = "";
    public string RacNo, Pos,RunSeq;
    DataLog dlMsgLog = new DataLog();

    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";


        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        // Each chunk is acknowledged as soon as it is read, whatever it contains.
        if (!port.IsOpen) return;
        int byte_count = port.BytesToRead;
        byte[] msgByteArray = new byte[byte_count];
        port.Read(msgByteArray, 0, byte_count);
        SendACK();
        string data = Util.ByteArrayToHexString(msgByteArray).Trim();
        msg = msg.Trim() + " " + data.Trim();
        msg = msg.Trim().TrimStart();
        GlobalData.DisplayData(data);
        dlMsgLog.GeneralLog(Machine.PadLeft(15, ' ') + Util.HexString2Ascii(data)); 
        // MsgData mirrors the whole buffer. Anything not starting with ENQ is dropped, and a
        // message is complete when it also ends with EOT.
        MsgData = msg.Trim();
        if (!MsgData.StartsWith("05")) { MsgData = ""; msg = ""; }
        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
        {
            GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
            dlMsgLog.GeneralLog(MsgData);
            Insert(MsgData);
            MsgData = "";
            MsgData = "";
            msg = "";

        }
    }
    public void Insert(string Data)
    {
        try
        {
            // The ENQ, EOT and STX codes are removed from the hex text before it is converted.
            Data = Data.Replace("05", "").Replace("04", "").Replace("02", "").Trim();
            Data = Util.HexString2Ascii(Data);

            string[] readLine = Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < readLine.Length - 1; i++)
            {
                // Drops the frame number at the front and the end code with two checksum
                // characters at the back, joining the frame texts into one record stream. The
                // element after the last CR LF is skipped.
                Data += readLine[i].Substring(1, readLine[i].Length - 4);
            }
            readLine = Data.Split('\r');
            DataLog log = new DataLog();
            log.strPrefix = "data";
            log.GeneralLog(Data.Split('\r').ToString());
            string LabNo = "", param="";

            Mac_Observation m = new Mac_Observation();
            for (int i = 0; i < readLine.Length; i++)
            {
                if (readLine[i].StartsWith("O|"))
                {
                    // The lab number is component 0 of field 2. When that is blank, it is taken
                    // from field 7 of a record starting with M, and the last such record wins.
                    LabNo = readLine[i].Split('|')[2].Split('^')[0].Trim();
                    if (LabNo == "")
                    {
                        foreach (string line in readLine)
                        {
                            if (line.StartsWith("M"))
                                LabNo = line.Split('|')[7].Trim();
                        }
                    }
                }
                else if (readLine[i].StartsWith("R|"))
                {

                    string dateAndTime= "";
                    try
                    {

                        // The result time comes from field 13 of the first record; the current
                        // time is used when it is blank or absent.
                        dateAndTime = readLine[0].Split('|')[13].Trim();

                        if (string.IsNullOrEmpty(dateAndTime))
                            dateAndTime = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayData(ex.Message);
                        dateAndTime = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }

                    m.dtentry = dateAndTime ;
                    
                    // The test name is component 1 of field 2. The reading is component 1 of field
                    // 3 when that field has components, otherwise the whole field.
                    param= readLine[i].Split('|')[2].Split('^')[1].Trim();
                    string Reading = "";
                    if (readLine[i].Split('|')[3].Contains("^"))
                         Reading = readLine[i].Split('|')[3].Split('^')[1].Trim();
                    else
                        Reading = readLine[i].Split('|')[3];

                    m.LabNo = LabNo;
                    m.Machine = Machine;
                    m.Param = Machine + "_" + param;
                    m.Suffix = "";
                    string resultBeforeChanges = Reading.ToUpper().Split('^')[0];
                    // Keeps the text before any '^', upper-cases it and spells out short forms;
                    // for example, "neg" becomes "NEGATIVE" and "P.YEL" becomes "PALE YELLOW".
                    resultBeforeChanges = resultBeforeChanges.Replace("NEG", "NEGATIVE").Replace("NORM", "NORMAL").Replace("P.YEL", "PALE YELLOW").Replace("P YELLOW", "PALE YELLOW").Replace("POS", "POSITIVE");
                    
                    // An app setting keyed by test name plus result replaces the reading when
                    // present; for example, "GLU" and "NEGATIVE" give the key "GLUNEGATIVE".
                    string getAppBeforeChanges = (param + resultBeforeChanges).ToUpper();
                    getAppBeforeChanges = Util.getApp(getAppBeforeChanges);
                    if (getAppBeforeChanges == null)
                    {
                        m.Reading = resultBeforeChanges.ToUpper();
                    }
                    else
                    {
                        m.Reading = getAppBeforeChanges.ToUpper();
                    }
                    m.AddRecord();

                }
            }

            // All results are written in one call after the loop; an exception before it stores
            // none of them and is logged.
            if (m.dtRecord.Rows.Count > 0)
                m.Insert();
        }
        catch (Exception ex)
        {
            DataLog log = new DataLog();
            log.strPrefix = "error";
            log.GeneralLog(Util.GetString(ex));
        }
    }
    public void sendMachineParam(string RequestCode)
    {
        string runseqnum = "";
        _RequestCode = RequestCode;
        // Only the part before the first hyphen is used for the lookup and the order record.
        if (RequestCode.Split('-').Length > 1)
        {
            RequestCode = RequestCode.Split('-')[0];
            runseqnum = _RequestCode.Split('-')[1];
        }

        DataTable AssayNo = GlobalData.getOrder(RequestCode);
        StringBuilder sb = new StringBuilder();
        StringBuilder sb1 = new StringBuilder();
        string PatName="";
        string PatID="";
        string Age ="";
        string Gender ="";
        for (int i = 0; i < AssayNo.Rows.Count; i++)
        {
            if (!(AssayNo.Rows.Count - 1 == i))
                sb1.Append("^^^" + AssayNo.Rows[i]["AssayNo"].ToString() + "^\\");
            else
                sb1.Append("^^^" + AssayNo.Rows[i]["AssayNo"].ToString() + "^");
            // Patient details come from the rows; when rows differ, the last row's values are
            // used.
            PatName = AssayNo.Rows[i]["Pname"].ToString();
            PatID = AssayNo.Rows[i]["PatientID"].ToString();
            Age = AssayNo.Rows[i]["Age"].ToString();
            Gender = AssayNo.Rows[i]["Gender"].ToString();
        }
        // With no rows the test field is sent as "^^^^".
        if(sb1.ToString()=="")
        {
            sb1 = new StringBuilder();
            sb1.Append("^^^^");
        }
        sb.Append("H|\\^&*|||PowerLink||||||TSDWN^REPLY|||\r");
       
        sb.Append("P|1|||||||||||||||||||||||||||||||||\r");

        // The request code is right-aligned in 22 characters; for example, "123" becomes 19 spaces
        // followed by 123. The sample field uses RunSeq, RacNo and Pos as set by the caller.
        sb.Append("O|1|" + RequestCode.PadLeft(22,' ') + "|" + (RunSeq+"^"+RacNo + "^" + Pos + "^^S1^SC") + "|" + sb1.ToString() + "|R||||||A||||1||||||||||O|||||\r");

        // Comment record carrying patient name, ID, age and gender.
        sb.Append("C|1|L|" + PatName.Trim() + "^" + PatID + "^" + Age + "^" + Gender + "^" + "|G" + "\r");
        sb.Append("L|1|N\r");
        sendData = sb.ToString();
        new DataLog() { strPrefix = "Order" }.GeneralLog(sendData);
        // Frame numbering restarts at 1, and isTransfer is set before the ENQ is written.
        Prefix = 1;


        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] transferACK = Util.HexStringToByteArray("05");
        port.Write(transferACK, 0, transferACK.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
        
        
       
    }
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] transferACK = Util.HexStringToByteArray("06");
        port.Write(transferACK, 0, transferACK.Length);


    }
}
