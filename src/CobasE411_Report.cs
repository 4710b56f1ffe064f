/*
 * Drives a serial analyzer link in both directions on the port shared through GlobalData. Incoming
 * data is acknowledged chunk by chunk and buffered from ENQ to EOT; Insert then writes each R
 * result straight to mac_observation and answers each Q query through sendOrder. sendOrder builds
 * a four-record order and sends only ENQ. After that, isTransfer sends port_DataReceived down the
 * sending path, where each ACK sends the next framed line and the last one is followed by EOT.
 * sbOrder, _starIndex and preFix hold the progress of that transfer.
 */
using DataServer;
using System;
using System.Net.Sockets;
using System.Text;
using MySql.Data.MySqlClient;
using System.Data;
using System.IO.Ports;

public class CobasE411_Report
{
    private SerialPort port = new SerialPort();
    private string msg = "";
    private string Machine = "";
    private bool isTransfer = false;
    private int _starIndex = 0;
    DataTable dt = new DataTable();
    private string Pos = "";
    private string Rpos = "";
    private string flag = "";
    private string RacNo = "";
    private string SampleId = "";
    private string Dilution = "";
    private string sequenceNo = "";
    private string Result = "";
    private string Param = "";
    private string Suffix = "";
    private string DilAll = "";
    private string ResultMsg = "";
    StringBuilder sbOrder;
    private int count = 0;
    private int preFix = 1;
    
    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    private static string SqlText(string value)
    {
        return MySqlHelper.EscapeString(value ?? "");
    }

    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            // This local count hides the field of the same name.
            int count = port.BytesToRead;
            byte[] bytes = new byte[count];
            port.Read(bytes, 0, count);
            string hexstr = Util.ByteArrayToHexString(bytes).Trim();
            GlobalData.DisplayData(hexstr);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(hexstr));

            // Any reply other than ACK ends the order transfer; an ENQ is then handled as incoming data.
            if (isTransfer && hexstr != "06")
            {
                isTransfer = false;
                _starIndex = 0;
                preFix = 1;
                // When the reply is ENQ, the code falls through to the receiving path below, so
                // the new incoming message is still handled.
                if (!hexstr.StartsWith("05"))
                {
                    byte[] dd = Util.HexStringToByteArray("04");
                    port.Write(dd, 0, dd.Length);
                    return;
                }
            }

            if (isTransfer)
            {
                if (hexstr == "06")
                {
                    string[] arrOrder = sbOrder.ToString().Split('\n');
                    // sbOrder's four CR LF lines split into five pieces, the last one empty, so
                    // EOT is sent when _starIndex reaches 4. Each piece keeps its trailing CR.
                    if (_starIndex == arrOrder.Length - 1)
                    {
                        isTransfer = false;
                        _starIndex = 0;
                        preFix = 1;
                        byte[] dd = Util.HexStringToByteArray("04");
                        port.Write(dd, 0, dd.Length);

                    }
                    else
                    {
                        string data = preFix + arrOrder[_starIndex];
                        // The frame is STX, frame number, text, ETX, checksum and CR LF. The
                        // checksum is computed over the frame number plus the text only. Frame
                        // numbers run 1 to 7, then 0, 1 and so on.
                        data = Convert.ToChar(2) + "" + preFix + "" + arrOrder[_starIndex] + "" + Convert.ToChar(3) + "" + Util.computeCheckSum_Elecsys(preFix + arrOrder[_starIndex]) + "\r\n";
                        _starIndex++;
                        preFix++;
                        if (preFix > 7)
                        {
                            preFix = 0;
                        }
                        GlobalData.DisplayDataReading(data);
                        Byte[] dataSent = Encoding.ASCII.GetBytes(data);
                        port.Write(dataSent, 0, dataSent.Length);
                    }
                }
            }
            else
            {

                // In receiving mode, every chunk is acknowledged before it is buffered.
                SendACK();
                msg = msg.Trim() + " " + hexstr.Trim();
                msg = msg.Trim();

                if (!msg.StartsWith("05")) { msg = ""; }

                // msg is cleared inside Insert, not here.
                if (msg.StartsWith("05") && msg.EndsWith("04"))
                { Insert(msg); }
            }
        }
    }

    public void Insert(string Data)
    {
        StringBuilder sbs = new StringBuilder();
        msg = "";
        try
        {
            // Removes the hex pairs for ENQ, STX, ETX, EOT and LF but keeps CR, so the decoded
            // text can be split into records. Each record still starts with its frame digit, which
            // is why Substring(1) is used. Leftover checksum pieces match no record letter and are
            // skipped.
            Data = Data.Replace("05", "").Replace("02", "").Replace("03", "").Replace("04", "").Replace("0A", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] lines = Data.Split('\r');
            string LabNo = "";
            Mac_Observation objObservation = new Mac_Observation();
            for (int i = 0; i < lines.Length - 1; i++)
            {if (lines[i].Length < 2) continue;

                if (lines[i].Substring(1).StartsWith("O|"))//O|9|02SA092D533-01||7||||||A||||General^General^^^^^urine|||||||||||||||F||||||0.0^0.0^0.0|2.2^0.0^0.0||||||||||
                {
                    // SampleId and LabNo are both taken from field 2. Pos is kept in a field and
                    // is used later by sendOrder.
                    SampleId = lines[i].Split('|')[2].ToString();
                    sequenceNo = lines[i].Split('|')[3].Split('^')[0].Trim();
                    LabNo = lines[i].Split('|')[2].Trim();
                    string[] posParts = lines[i].Split('|')[3].Split('^');
                    Pos = posParts.Length > 2 ? posParts[2].Trim() : "";
                    DilAll = lines[i].Split('|')[4].Trim();
                }
                else if (lines[i].Substring(1).StartsWith("R|"))
                // R|30|^^^SMA_Ca|2.22^^^137|mg/dL|||||F||||705M||
                {
                    // For the sample line above, "^^^SMA_Ca" gives SMA_Ca, and "2.22^^^137" has an
                    // empty component 1, so both the value and ResultMsg are 2.22.
                    string _Param = lines[i].Split('|')[2].Split('^')[3].Trim();
                    ResultMsg = lines[i].Split('|')[3].Split('^')[0].Trim();
                    // Component 0 of field 3 is kept as ResultMsg; the value is component 1, or
                    // component 0 where component 1 is absent or empty.
                    string[] valueParts = lines[i].Split('|')[3].Split('^');
                    string _Value = valueParts.Length > 1 && valueParts[1].Trim() != "" ? valueParts[1].Trim() : ResultMsg;
                    Result = _Value;
                    Dilution = lines[i].Split('|')[4].Trim();
                    flag = lines[i].Split('|')[6].Trim();
                    Param = Machine + "_" + _Param;

                    // A row is written only when an earlier O record in this message set LabNo and
                    // the value is not empty.
                    if (LabNo != "")
                    {
                        if (_Value != "")
                        {
                            DataLog objLog = new DataLog();
                            StringBuilder sbsResult = new StringBuilder();
                            sbsResult.Append(" INSERT INTO mac_observation  ");
                            sbsResult.Append("(LabNo, Machine_Id, Machine_ParamID,SampleId,  SamplePosition , RPosition  ,Dilution ,Sequence  ,Flag ,Reading,\tSuffix ,dtentry,ResultMsg) ");
                            // Every value is escaped through SqlText; Rpos and Suffix are always
                            // empty strings, and dtentry is set by the database.
                            sbsResult.Append("VALUES('" + SqlText(LabNo) + "' ,'" + SqlText(Machine) + "','" + SqlText(Param) + "', '" + SqlText(SampleId) + "' , '" + SqlText(Pos) + "' ,'" + SqlText(Rpos) + "','" + SqlText(Dilution) + "','" + SqlText(sequenceNo) + "' ,'" + SqlText(flag) + "','" + SqlText(Result) + "','" + SqlText(Suffix) + "' ,CURRENT_TIMESTAMP ,'" + SqlText(ResultMsg) + "' ) ");
                            // The SQL text is logged before it runs.
                            objLog.GeneralLog(sbsResult.ToString());
                            Util.exeQuery(sbsResult.ToString());
                        }
                    }
                }
                else if (lines[i].Substring(1).StartsWith("Q|"))
                //>Q|2|^9|005|G|||||||O
                {
                    // Field 2 must have at least four components; a shorter one throws, and the
                    // outer catch drops the rest of the message. Pos is not set here, so sendOrder
                    // uses the value left by the last O record, which is empty before any.
                    LabNo = lines[i].Substring(1).Split('|')[2].Split('^')[1].ToString();
                    sequenceNo = lines[i].Substring(1).Split('|')[2].Split('^')[2].ToString();
                    RacNo = lines[i].Substring(1).Split('|')[2].Split('^')[3].ToString();

                    if (LabNo != "")
                    {
                        // Only ENQ goes out here; the order lines are sent later, one per ACK.
                        sendOrder(LabNo); 
                    }
                }
            }
            if (objObservation.dtRecord.Rows.Count > 0)
            {
                objObservation.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog objLog = new DataLog();
            objLog.GeneralLog(ex.Message);
        }
    }
    
    /// <summary>
    /// Assays are joined as "^^^A^\", and the final backslash is removed: AssayNo 10 and 20 give
    /// "^^^10^\^^^20^". With no rows the field is empty, but the order is still sent.
    /// </summary>
    private void sendOrder(string LabNo)
    {
        DataTable dt = Util_local.getDT("CALL select_MachineOrder('"+SqlText(Machine)+"','"+SqlText(LabNo)+"','') ");
        string strOrder = "";
        foreach (DataRow dr in dt.Rows)
        {
            strOrder = strOrder + "^^^" + dr["AssayNo"].ToString() + "^\\";
        }
        if (strOrder != "")
        {
            strOrder = strOrder.Substring(0, strOrder.Length - 1);
        }

        sbOrder = new StringBuilder();
        sbOrder.Append("H|\\^&||||||||||P||\r\n");
        sbOrder.Append("P|1\r\n");
        sbOrder.Append("O|1|" + LabNo + "|" + sequenceNo + "^" + RacNo + "^" + Pos + "^^SAMPLE^NORMAL|" + strOrder + "|R||||||A||||||||||||||Q\r\n");
        sbOrder.Append("L|1|N\r\n");

        DataLog _log = new DataLog();
        _log.strPrefix = "Orderlist";
        _log.GeneralLog(sbOrder.ToString());

        // ENQ asks to send; from isTransfer onward, replies go to the sending path in
        // port_DataReceived.
        Byte[] data = Util.HexStringToByteArray("05");
        port.Write(data, 0, data.Length);
        isTransfer = true;
        _starIndex = 0;
    }

    private void SendACK()
    {
        byte[] dd = Util.HexStringToByteArray("06");
        port.Write(dd, 0, dd.Length);
    }

}
