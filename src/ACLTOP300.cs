/*
 * Drives a host-side serial exchange: received bytes accumulate as hex text, and each complete
 * frame is ACKed. A finished ENQ…EOT message goes to Insert, which stores R results or, for a Q
 * record, calls sendMachineParam. That method sets sendData, Prefix and isTransfer and writes ENQ.
 * From then on each lone ACK makes port_DataReceived send the next frame of up to 240 characters,
 * and EOT when none remain. load has to run first so that port is the open GlobalData port, and
 * trace lines are labelled "ACLTOP300:".
 */
using DataServer;
using System;
using System.IO.Ports;
using System.Data;
using System.Data.Common;

/// <summary>
/// Same protocol handling as ACL500, except that the P record carries no patient name.
/// </summary>
public class ACLTOP300
{
    /// <summary>
    /// Replaced in load by the shared GlobalData.comPort; the SerialPort created here is not opened
    /// by this class.
    /// </summary>
    private SerialPort port = new SerialPort();
    /// <summary>
    /// Hex text of the frame being assembled across DataReceived events.
    /// </summary>
    private string msg = "";
    private string Machine = "";
    /// <summary>
    /// Order text still to be framed and written.
    /// </summary>
    private string sendData = "";
    /// <summary>
    /// Set by sendMachineParam; while true, each received chunk is taken as the instrument's reply
    /// to the last frame sent.
    /// </summary>
    private Boolean isTransfer = false;
    private String _RequestCode = "";
    /// <summary>
    /// Outgoing frame number: 1 through 7, then 0, and restarted at 1 for each new order.
    /// </summary>
    private Int32 Prefix = 1;
    /// <summary>
    /// Accumulated incoming message; it is dropped unless it begins with the ENQ token.
    /// </summary>
    private String MsgData = "";
    public String RacNo = "";
    public String Pos = "";
    private DataLog dlMsgLog = new DataLog();
    private string header = "";

    /// <summary>
    /// Reads the Machine name used in parameter names and order queries, opens the shared port and
    /// subscribes the handler.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");

        dlMsgLog.strPrefix = "Trace";

        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    /// <summary>
    /// Each event reads everything currently buffered, appends it to msg and classifies msg as ENQ,
    /// a complete STX…CR LF frame, EOT, or ACK.
    /// </summary>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            Int32 iBytes = port.BytesToRead;
            byte[] bytResponse = new byte[iBytes];
            port.Read(bytResponse, 0, iBytes);
            string hexString = Util.ByteArrayToHexString(bytResponse).Trim();
            // Trimming on both sides keeps exactly one space between tokens, e.g. "" + " " + "05"
            // trims to "05", which the exact ENQ test below relies on.
            msg = msg.Trim() + " " + hexString.Trim();
            msg = msg.Trim();
            dlMsgLog.GeneralLog("ACLTOP300:".PadLeft(15, ' ') + Util.HexString2Ascii(hexString));

            // Matches only when msg holds ENQ alone; ENQ arriving in the same chunk as other bytes
            // falls through to the later tests.
            if (msg == "05")
            {
                MsgData += " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
            {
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
                msg = "";
                MsgData = "";
            }

            MsgData = MsgData.Trim();

            if (isTransfer)
            {
                // hexString is this event's chunk alone, so an ACK that arrives together with
                // other bytes counts as a refusal.
                if (hexString == "06")
                {
                    if (sendData.Length == 0)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] Et = Util.HexStringToByteArray("04");
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(Et, 0, Et.Length);
                        isTransfer = false;
                    }
                    else
                    {
                        // Text longer than 240 characters is cut, and each cut piece becomes an
                        // intermediate frame ended by ETB.
                        if (sendData.Length > 240)
                        {
                            // Example: with Prefix 7 this frame starts with "7", and the next one
                            // starts with "0".
                            string tmpData = Prefix + sendData.Substring(0, 240);
                            Prefix = Prefix + 1;
                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }
                            sendData = sendData.Substring(240);

                            // The checksum is computed over STX through ETB, the same characters
                            // that are written before it.
                            tmpData = Convert.ToChar(0x02) + tmpData + Convert.ToChar(0x17) + Util.computeCheckSum(Convert.ToChar(0x02) + tmpData + Convert.ToChar(0x17)) + "\r\n";

                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + tmpData);
                            GlobalData.DisplayDataReading(tmpData);
                            Byte[] byteData = System.Text.Encoding.ASCII.GetBytes(tmpData);
                            port.Write(byteData, 0, byteData.Length);
                        }
                        else
                        {
                            // The remaining 240 characters or fewer form the last frame, ended by
                            // ETX.
                            string tmpData1 = Prefix + sendData;
                            Prefix = Prefix + 1;
                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }

                            tmpData1 = Convert.ToChar(0x02) + tmpData1 + Convert.ToChar(0x03) + Util.computeCheckSum(Convert.ToChar(0x02) + tmpData1 + Convert.ToChar(0x03)) + "\r\n";
                            GlobalData.DisplayDataReading(tmpData1);
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + tmpData1);
                            Byte[] byteData1 = System.Text.Encoding.ASCII.GetBytes(tmpData1);
                            port.Write(byteData1, 0, byteData1.Length);
                            // Emptying sendData leaves isTransfer on, so the ACK for this frame
                            // triggers the EOT branch.
                            sendData = "";
                        }
                    }
                }
                else
                {
                    // Any other reply ends the transfer with EOT and drops the rest of the order.
                    byte[] Et = Util.HexStringToByteArray("04");
                    port.Write(Et, 0, Et.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                }
            }

            // MsgData is kept only while it starts with ENQ; otherwise both buffers reset.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }

            // ENQ first and EOT last means the whole message is in; Insert runs on this same
            // serial event thread.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
                MsgData = "";
            }
        }
    }
    /// <summary>
    /// Parses one complete message; results are collected in a single Mac_Observation and written
    /// together after the loop.
    /// </summary>
    public void Insert(string Data)
    {
        msg = "";
        try
        {
            Data = Data.Replace("05", "").Replace("04", "");
            // Hex becomes ASCII here, and the text passes through Util.StripAstmFraming before it
            // is split into records on CR.
            Data = Util.HexString2Ascii(Data.Trim());
            Data = Util.StripAstmFraming(Data);
            string[] strArr = Data.Split('\r');
            string LabNo = "";
            Mac_Observation objObs = new Mac_Observation();

            for (int i = 0; i < strArr.Length - 1; i++)
            {
                if (strArr[i].StartsWith("O|"))
                {
                    // The lab number is field 2 of the O record and applies to every R record that
                    // follows until the next O record.
                    LabNo = (strArr[i].Split('|')[2]).Trim();
                }
                else if (strArr[i].StartsWith("Q|"))
                {
                    // For a query, field 2 is passed on with its '^' and '@' still in it;
                    // sendMachineParam does the splitting.
                    LabNo = (strArr[i].Split('|')[2]).Trim();
                                       
                    sendMachineParam(LabNo);
                    break;
                }
                else if (strArr[i].StartsWith("R|"))
                {
                    // Example: "R|2|^^^FIB|3.1|g/L" gives Param Machine + "_FIB_g/L" and reading
                    // "3.1"; field 4 is appended without trimming.
                    string AssayNo = strArr[i].Split('|')[2].ToString().Trim().Replace("^", "").Trim() + "_" + strArr[i].Split('|')[4].ToString();
                    string AssayReading = strArr[i].Split('|')[3].Trim();
                    objObs.LabNo = LabNo;
                    objObs.Machine = Machine;
                    objObs.Param = Machine + "_" + AssayNo;
                    objObs.Suffix = "";
                    objObs.Reading = AssayReading;
                    objObs.AddRecord();
                }
            }

            // The write happens only when at least one R record produced a row.
            if (objObs.dtRecord.Rows.Count > 0)
            {
                objObs.Insert();
            }

        }
        catch (Exception InsertApi)
        {
            DataLog objdlInsertErrors = new DataLog();
            objdlInsertErrors.strPrefix = "Exception";
            objdlInsertErrors.GeneralLog(InsertApi.GetBaseException().ToString());
        }
    }
    /// <summary>
    /// Example: "X1@X2^" loses its '^' and splits into X1 and X2, producing two P/O pairs between
    /// one H and one L record.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        string[] strBarcode = RequestCode.Replace("^", "").Split('@');

        System.Text.StringBuilder sbOrder = new System.Text.StringBuilder();
        _RequestCode = RequestCode;
        sbOrder.Append("H|@^\\|||LinkPro|||||ACLTOP1||P|1394-97|\r");
        int iPindex = 1;
        for (int i = 0; i < strBarcode.Length; i++)
        {
            RequestCode = strBarcode[i];

            System.Text.StringBuilder sbAssay = new System.Text.StringBuilder();

            // One CALL is made per code; the code is escaped for MySQL before it is placed in
            // quotes.
            DataTable dtRequestInfo = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(RequestCode) + "','') ");
            string PatientName = "";
            string PatientId = "";
            string Age = "";
            string Gender = "";
            for (int j = 0; j < dtRequestInfo.Rows.Count; j++)
            {

                // '@' goes between assays but not after the last, so three rows a, b, c give
                // "^^^a@^^^b@^^^c".
                if (dtRequestInfo.Rows.Count - 1 != j)
                {
                    sbAssay.Append("^^^" + dtRequestInfo.Rows[j]["AssayNo"].ToString() + "@");
                }
                else
                {
                    sbAssay.Append("^^^" + dtRequestInfo.Rows[j]["AssayNo"].ToString());
                }
                PatientName = dtRequestInfo.Rows[j]["Pname"].ToString();
                PatientId = dtRequestInfo.Rows[j]["PatientID"].ToString();
                Age = dtRequestInfo.Rows[j]["Age"].ToString();
                Gender = dtRequestInfo.Rows[j]["Gender"].ToString();
            }


            // The P record carries only its sequence number; the patient values read above are not
            // put into it.
            sbOrder.Append("P|" + iPindex + "||||||||||||\r");
            // The O record holds the code and the joined assays; with no rows for a code the assay
            // field is empty.
            sbOrder.Append("O|1" + "|" + RequestCode + "||" + sbAssay.ToString() + "|||||||||||P||||||||||Q" + "\r");

            iPindex += 1;
        }
        sbOrder.Append("L|1" + "|F\r");

        sendData = sbOrder.ToString();
        DataLog objOrder = new DataLog();

        objOrder.strPrefix = "Order";
        objOrder.GeneralLog(sendData);

        // Frame numbering restarts at 1 for every order, before ENQ is written.
        Prefix = 1;

        // isTransfer must be true before ENQ goes out, so the instrument's ACK reaches the
        // transfer branch.
        isTransfer = true;

        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));

        byte[] Et = Util.HexStringToByteArray("05");
        port.Write(Et, 0, Et.Length);

        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }
    /// <summary>
    /// Sends one ACK byte and logs it as sent by the host.
    /// </summary>
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));

        byte[] Et = Util.HexStringToByteArray("06");
        port.Write(Et, 0, Et.Length);
    }
}
