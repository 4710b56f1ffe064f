/*
 * Runs a two-way session with an analyzer over the shared serial port. port_DataReceived
 * acknowledges ENQ, each complete frame and EOT while joining them in MsgData. On a whole
 * ENQ-to-EOT session it calls Insert, which strips framing, stores R results and, on a Q record,
 * calls sendMachineParam. That method builds an H/P/O/L order from GlobalData.getOrder, keeps it
 * in sendData and writes ENQ; each following ACK sends one numbered, checksummed line until EOT
 * closes the transfer. Prefix, strIndex, isTransfer and sendData carry that state between events.
 */
using System;
using System.Data;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using DataServer;
public class Architect_i1000Sig
{
    public string RacNo;
    public string Pos;
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    string sendData = "";
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// Frame number placed before each sent line; it runs 1 to 7, then wraps to 0.
    /// </summary>
    int Prefix = 1;
    /// <summary>
    /// Hex text of the incoming session, from ENQ to EOT.
    /// </summary>
    string MsgData = "";
    /// <summary>
    /// Index of the next line of sendData to send.
    /// </summary>
    int strIndex = 0;
    DataLog dlMsgLog = new DataLog();

    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";

        GlobalData.OpenPort();
        port = GlobalData.comPort;

        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {

        if (port.IsOpen)
        {
            int iBytesToRead = port.BytesToRead;
            byte[] arrByte = new byte[iBytesToRead];
            port.Read(arrByte, 0, iBytesToRead);

            string strHex = Util.ByteArrayToHexString(arrByte).Trim();
            msg = msg.Trim() + " " + strHex.Trim();
            msg = msg.Trim();


            dlMsgLog.GeneralLog("Architect_i1000SR:".PadLeft(15, ' ') + Util.HexString2Ascii(strHex));


            // A chunk is only taken when it is exactly ENQ, a frame ending in CR LF, or text
            // starting with EOT; a partial frame stays in msg for the next event.
            if (msg == "05")
            {
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }

            else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
            {
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }

            else if (msg.StartsWith("04"))
            {
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }

            else if (msg.Contains("06"))
            {
                // An ACK from the analyzer clears both buffers.
                msg = "";
                MsgData = "";

            }

            MsgData = MsgData.Trim();
            if (isTransfer == true)
            {
                if (strHex == "06")
                {

                    // sendData ends with "L|1|N\r" and no newline, so splitting on '\n' gives four
                    // lines; after four acknowledged frames, the fifth ACK sends EOT.
                    if (sendData.Split('\n').Length == strIndex)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] arr1 = Util.HexStringToByteArray("04");

                        //Send EOT
                        Prefix = 1;
                        strIndex = 0;
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(arr1, 0, arr1.Length);
                        isTransfer = false;
                        sendData = "";
                    }
                    else
                    {
                        string str = Prefix + sendData.Split('\n')[strIndex];
                        Prefix++;
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }
                        strIndex++;
                        // Each line keeps its trailing CR and is wrapped as STX, number, text,
                        // ETX, a checksum over STX to ETX, and CR LF.
                        str = Convert.ToChar(0x02) + "" + str + "" + Convert.ToChar(0x03) + "" + Util.computeCheckSum(Convert.ToChar(0x02) + "" + str + "" + Convert.ToChar(0x03)) + "\r\n";
                        GlobalData.DisplayDataReading(str);
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + str);
                        byte[] arr1 = System.Text.Encoding.ASCII.GetBytes(str);
                        port.Write(arr1, 0, arr1.Length);
                    }
                }

                else
                {
                    //Send EOT
                    byte[] arr1 = Util.HexStringToByteArray("04");
                    // Any reply other than a bare ACK ends the transfer with EOT and resets its
                    // state.
                    port.Write(arr1, 0, arr1.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                    strIndex = 0;
                }

            }

            // Data not starting with ENQ is dropped, so a session has to begin with ENQ to be
            // kept.
            if (MsgData.StartsWith("05") == false)
            {
                MsgData = "";
                msg = "";
            }

            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);

            }
        }
    }

    public void Insert(string Data)
    {
        try
        {
            MsgData = "";
            // Removes the ENQ and EOT codes from the hex text before decoding.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] strTemp = Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < strTemp.Length - 1; i++)
            {
                // Each frame "<STX>1...<CR><ETX>cc" loses its first two and last three characters
                // but keeps the record's CR; the piece after the last CR LF is skipped. The joined
                // text is then split on CR into records.
                Data += strTemp[i].Substring(2, strTemp[i].Length - 5);
            }
            strTemp = Data.Split('\r');
            string LabNo = "";
            Mac_Observation objMac = new Mac_Observation();
            for (int a = 0; a < strTemp.Length; a++)
            {
                if (strTemp[a].StartsWith("O|")) //Parent
                {
                    // The lab number is the O record's third field and applies to the R records
                    // after it.
                    LabNo = strTemp[a].Split('|')[2].Trim();
                }
                else if (strTemp[a].StartsWith("R|") && strTemp[a].Split('|')[2].EndsWith("F"))
                {
                    // The assay code is the fourth caret component of the third field, up to '/':
                    // "^^^123/1/F" gives 123.
                    string Param = strTemp[a].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                    string Reading = strTemp[a].Split('|')[3].Split('/')[0].Trim();

                    // A reading containing < or > is stored under the code with _T, so "<0.5" for
                    // 123 becomes Machine_123_T.
                    if (Reading.Contains(">") || Reading.Contains("<"))
                    {
                        Param += "_T";
                    }
                    objMac.LabNo = LabNo;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + Param;
                    objMac.Suffix = "";
                    objMac.Reading = Reading;
                    if (Reading != "")
                        objMac.AddRecord();
                }


                else if (strTemp[a].StartsWith("Q|"))  //send request
                {
                    string temp = strTemp[a].Split('|')[2].Split('^')[1].Trim();
                    sendMachineParam(temp);
                    // Results parsed before the query are still inserted after the loop; records
                    // after it are ignored.
                    break;
                }

            }
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
                objMac.dtRecord.Clear();
            }
        }
        catch (Exception ex)
        {
            dlMsgLog.GeneralLog("Error:".PadLeft(15, ' ') + ex.ToString());
        }
    }



    public void sendMachineParam(string RequestCode)
    {
        _RequestCode = RequestCode;
        DataTable dt = GlobalData.getOrder(RequestCode);
        StringBuilder strHeader = new StringBuilder();
        StringBuilder AssayCode = new StringBuilder();
        string PatientName = "";
        // Assay numbers are joined with backslashes, with none after the last: rows 101 and 205
        // give "^^^101\^^^205". The patient name is taken from the last row.
        for (int i = 0; i < dt.Rows.Count; i++)
        {
            if (dt.Rows.Count - 1 != i)
            {
                AssayCode.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "\\");
            }
            else
            {
                AssayCode.Append("^^^" + dt.Rows[i]["AssayNo"].ToString());
            }
            PatientName = dt.Rows[i]["Pname"].ToString();
            string PatientID = dt.Rows[i]["PatientID"].ToString();
            string Age = dt.Rows[i]["Age"].ToString();
            string Gender = dt.Rows[i]["Gender"].ToString();
        }

        // With no order rows, assay code 0 is sent.
        if (AssayCode.ToString() == "")
        {
            AssayCode.Append("^^^" + 0);
        }
        strHeader.Append("H|\\^&||||||||||P|1\r\n");
        strHeader.Append("P|1|" + RequestCode + "|" + RequestCode + "||" + PatientName + "||18000101||||||||||||||||||\r\n");
        strHeader.Append("O|1|" + RequestCode + "||" + AssayCode.ToString() + "|||" + DateTime.Now.AddHours(-2).ToString("yyyyMMddHHmmss") + "||||A|Hep|lipemic||serum||||||||||Q\r\n");
        // The L record ends with CR only, so it is the last element when sendData is split on
        // newlines.
        strHeader.Append("L|1|N\r");

        sendData = strHeader.ToString();
        DataLog dl = new DataLog();
        dl.strPrefix = "Order";
        dl.GeneralLog(sendData);
        // Resets frame numbering and starts the transfer; the lines then go out one per ACK in
        // port_DataReceived.
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] arr = Util.HexStringToByteArray("05");
        port.Write(arr, 0, arr.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));

    }

    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] arr = Util.HexStringToByteArray("06");
        port.Write(arr, 0, arr.Length);
    }
}
