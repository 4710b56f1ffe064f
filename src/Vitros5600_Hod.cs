/*
 * Exchanges data with an analyser over the shared serial port in both directions using ENQ/ACK/EOT
 * framing. Incoming bytes collect in msg; each ENQ or complete frame is acknowledged and moved
 * into MsgData, and a full ENQ...EOT session goes to Insert. Insert strips the framing, stores R
 * records under the lab number from the preceding O record, and answers a Q record through
 * sendMachineParam. sendMachineParam builds order text from the database, sends ENQ and sets
 * isTransfer. After that, each ACK from the analyser makes the handler send the next line as a
 * frame, and EOT ends the transfer.
 */
using DataServer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.IO.Ports;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;


public class Vitros5600_Hod
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    string sendData = "";
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// Prefix is the frame number at the start of each outgoing frame, and strIndex is the index of
    /// the next line of sendData; they go back to 1 and 0 when a transfer ends.
    /// </summary>
    int Prefix = 1;
    public string RacNo;
    public string Pos;
    string MsgData = "";
    int strIndex = 0;
    DataLog dlMsgLog = new DataLog();
    StringBuilder sb = new StringBuilder();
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
            int length = port.BytesToRead;
            byte[] arrByte = new byte[length];
            port.Read(arrByte, 0, length);
            string str = Util.ByteArrayToHexString(arrByte).Trim();

            msg = msg.Trim() + " " + str.Trim();

            msg = msg.Trim();
            dlMsgLog.GeneralLog("Machine:".PadLeft(15, ' ') + Util.HexString2Ascii(str));


            // A lone ENQ opens an incoming session; it is kept and acknowledged so the analyser
            // starts sending frames.
            if (msg == "05")
            {
                MsgData += " " + msg;
                msg = "";
                SendACK();
            }

            else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
            {
                // A frame counts as complete once it begins with STX and ends with CR LF; a
                // partial frame stays in msg for the next chunk.
                MsgData += " " + msg;
                msg = "";
                SendACK();
            }

            else if (msg.StartsWith("04"))
            {
                MsgData += " " + msg;
                msg = "";
            }

            else if (msg.Contains("06"))
            {
                // An ACK from the analyser is not incoming data, so both buffers are emptied; the
                // transfer logic below still sees it through str.
                msg = "";
                MsgData = "";
            }

            MsgData = MsgData.Trim();
            if (isTransfer)
            {
                // During a transfer only a chunk that is exactly 06 counts as an acknowledgement;
                // anything else sends EOT and drops the remaining lines.
                if (str == "06")
                {
                    // sendData holds one line per record, each ending in CR, so once strIndex
                    // equals that count every frame has been sent and EOT follows.
                    if (sendData.Split('\n').Length == strIndex)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] sendByteData = Util.HexStringToByteArray("04");
                        Prefix = 1;
                        strIndex = 0;
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));

                        port.Write(sendByteData, 0, sendByteData.Length);
                        isTransfer = false;
                        sendData = "";
                    }
                    else
                    {

                        string dfString = Prefix + sendData.Split('\n')[strIndex];

                        Prefix++;
                        // Frame numbers run 1 to 7 and then wrap to 0, so nine lines use 1-7, 0,
                        // 1.
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }
                        strIndex++;

                        // The frame is STX, frame number, line text with its CR, ETX, a
                        // two-character checksum over STX through ETX, then CR LF.
                        dfString = Convert.ToChar(STX) + dfString + Convert.ToChar(ETX) + Util.computeCheckSum(Convert.ToChar(STX).ToString() + dfString + Convert.ToChar(ETX).ToString()) + "\r" + "\n";

                        GlobalData.DisplayDataReading(dfString);

                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + dfString);
                        byte[] sendFrame = System.Text.Encoding.ASCII.GetBytes(dfString);


                        port.Write(sendFrame, 0, sendFrame.Length);
                    }


                }
                else
                {
                    byte[] a = Util.HexStringToByteArray("04");
                    port.Write(a, 0, a.Length);

                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                    strIndex = 0;
                }

            }
            // Data that does not begin with ENQ is discarded, and msg is also cleared whenever no
            // session is open.
            if (!MsgData.StartsWith("05"))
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
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);

            // Splitting on CR LF gives one frame per element; Substring(2, Length - 5) drops STX
            // and the frame number in front and ETX and both checksum characters behind, keeping
            // the record text with its CR; the empty element after the final CR LF is skipped.
            string[] strArr = Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < strArr.Length - 1; i++)
            {
                Data += strArr[i].Substring(2, strArr[i].Length - 5);
            }
            strArr = Data.Split('\r');

            string LabNo = "";
            string Reading = "";
            string Param = "";
            Mac_Observation objMac = new Mac_Observation();

            for (int i = 0; i < strArr.Length; i++)
            {

                if ((strArr[i] + "").StartsWith("O|"))
                {
                    // The lab number is the first ^ component of field 2 and applies to every R
                    // record after it.
                    LabNo = strArr[i].Split('|')[2].Trim().Split('^')[0];
                } if ((strArr[i] + "").StartsWith("R|"))
                {
                    try
                    {
                        // For a field 2 such as ^^^1.0+XYZ+1.0 the parameter is XYZ; an R record
                        // that does not split this way is logged and skipped.
                        Param = strArr[i].Split('|')[2].Split('^')[3].Split('+')[1].Trim();
                        Reading = strArr[i].Split('|')[3].Trim();
                    }
                    catch (Exception exRec)
                    {
                        new DataLog() { strPrefix = "exceptionInsert" }.GeneralLog(exRec.ToString());
                        continue;
                    }


                    objMac.LabNo = LabNo;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + Param;
                    objMac.Suffix = "";
                    objMac.Reading = Reading;
                    objMac.AddRecord();
                }

                if ((strArr[i] + "").StartsWith("Q|")) //--- Query Command
                {
                    // The query's lab number is the second ^ component of field 2; the reply is
                    // sent at once and records after the query are not read.
                    LabNo = strArr[i].Split('|')[2].Split('^')[1].Trim();
                    sendMachineParam(LabNo);
                    break;

                }

            }
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();

            }
        }

        catch (Exception ex)
        {
            DataLog objDataLog = new DataLog();
            objDataLog.strPrefix = "exceptionInsert";
            objDataLog.GeneralLog(ex.ToString());

        }


    }
    public void sendMachineParam(string RequestCode)
    {
        const string HEADER = "|\\^&|||LIS2-A||||||||NEW5600|";
        const string PATIENT = "P|1|";
        _RequestCode = RequestCode.Trim();
        string strSampleType = "";
        DateTime objTime = DateTime.Now;

        DataTable dtParaMeterList = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine) + "','" + MySqlHelper.EscapeString(RequestCode.Trim()) + "','') ");

        if (dtParaMeterList.Rows.Count != 0)
        {

            // Only the first row's VialID chooses the sample type code in the order record; any
            // value outside the listed groups gives 5.
            string vialid = Util.GetString(dtParaMeterList.Rows[0]["VialID"]);

            if (vialid == "12" || vialid == "8" || vialid == "7")
            {
                strSampleType = "6";
            }
            else if (vialid == "5" || vialid == "13" || vialid == "15")
            {
                strSampleType = "3";
            }
            else if (vialid == "6" || vialid == "11")
            {
                strSampleType = "4";
            }
            else
            {
                strSampleType = "5";
            }

            sb = new StringBuilder();

            sb.Append("H" + HEADER +  objTime.ToString("yyyyMMddHHmmss") + "\r\n");
            sb.Append(PATIENT + RequestCode.Trim() + "||||||||||||||||||||||||||||||||\r\n");

            StringBuilder orderStrings = new StringBuilder();
            if (dtParaMeterList.Rows.Count != 0)
            {
                for (int index = 0; index < dtParaMeterList.Rows.Count; index++)
                {
                    DataRow row = dtParaMeterList.Rows[index];
                    if (index < dtParaMeterList.Rows.Count)
                    {
                        // Each assay is written as AssayNo+1.0 plus a backslash, so AssayNo 10 and
                        // 20 give 10+1.0\20+1.0\, and the trailing backslash is removed below.
                        orderStrings.Append(Util.GetString(row["AssayNo"]) + "+1.0" + "\\");
                    }
                    else
                    {
                        orderStrings.Append(Util.GetString(row["AssayNo"]) + "+1.0");
                    }
                }

                string orderStrings1 = "";
                if (orderStrings.ToString().EndsWith("\\"))
                {
                    orderStrings1 = orderStrings.ToString().Remove(orderStrings.Length - 1);
                }

                // The order time is set one hour before now; the L record ends with CR only, so
                // splitting on LF during the transfer yields it as the last line.
                sb.Append("O|1|" + RequestCode.Trim() + "||^^^1.0+" + orderStrings1 + "|R||" + DateTime.Now.AddHours(-1).ToString("yyyyMMddHHmmss") + "||||N||||" + strSampleType + "||||||||||O|||||\r\n");
                sb.Append("L|1|N\r");
            }
        }

        else
        {
            // With no orders found, the reply still has header, patient, order and terminator
            // records, with an empty test field and sample type 5.
            sb = new StringBuilder();
            objTime = DateTime.Now;

            sb.Append("H" + HEADER  + objTime.ToString("yyyyMMddHHmmss") + "\r\n");
            sb.Append("P|1\r\n");
            sb.Append("O|1|" + RequestCode.Trim() + "||^^^|R||" + objTime.ToString("yyyyMMddHHmmss") + "||||N||||5||||||||||O\r\n");
            sb.Append("L|1|N\r");

            DataLog objDataLog = new DataLog();
            objDataLog.GeneralLog(sb.ToString());

        }

        sendData = sb.ToString();


        DataLog dlLog = new DataLog();
        dlLog.strPrefix = "1234";
        dlLog.GeneralLog("[ENQ]");
        byte[] sendByteData = Util.HexStringToByteArray("05");
        port.Write(sendByteData, 0, sendByteData.Length);
        // isTransfer is set after ENQ is written, so the analyser's ACK makes the receive handler
        // send the first frame.
        isTransfer = true;
    }
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] cmd = Util.HexStringToByteArray("06");

        port.Write(cmd, 0, cmd.Length);
    }

    public string computeCheckSum(string frame)
    {
        string checkSum = "00";
        int iChkSum = 0;
        bool bStop = false;

        for (int index = 0; index < frame.Length; index++)
        {
            var byascii = Convert.ToInt32(frame[index]);

            switch (byascii)
            {
                case STX: // ignore stx
                    iChkSum = 0;
                    break;

                case ETX:
                    iChkSum += byascii;
                    bStop = true;
                    break;

                default:
                    iChkSum += byascii;
                    break;

                case ETB:
                    iChkSum += byascii;
                    bStop = true;
                    break;
            }

            if (bStop)
                break;
        }
        iChkSum += 3;
        if (iChkSum > 0)
        {
            checkSum = Convert.ToString(iChkSum % 256, 16).ToUpper();
        }
        return (checkSum.Length == 1) ? "0" + checkSum : checkSum;
    }

    /// <summary>
    /// Control character codes used to wrap outgoing frames.
    /// </summary>
    const int STX = 2;
    const int ETX = 3;
    const int ETB = 0x17;
}
