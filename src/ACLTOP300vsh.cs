/*
 * Exchanges messages with an analyzer over the shared serial port. Each read is appended to msg.
 * Once msg holds an ENQ, a frame ending CR LF or an EOT, it is moved into MsgData, and a MsgData
 * running from ENQ to EOT goes to Insert, which stores results or, on a query, calls
 * sendMachineParam. That method puts the whole order text in sendData, sends ENQ and sets
 * isTransfer. port_DataReceived then answers each ACK with the next chunk of up to 240 characters,
 * and any other reply ends the transfer with EOT. msg, MsgData, sendData, Prefix and isTransfer
 * are shared between these paths.
 */
using DataServer;
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.IO.Ports;
using System.Text;

public class ACLTOP300vsh
{
    private SerialPort port = new SerialPort();
    private string msg = "";
    private string Machine = "";
    /// <summary>
    /// Order text still to be sent; each sent frame removes its part, and when it is empty the next
    /// ACK gets EOT.
    /// </summary>
    private string sendData = "";
    private bool isTransfer = false;
    private string _RequestCode = "";
    /// <summary>
    /// Frame number of the next outgoing frame, running 1 to 7 then wrapping to 0.
    /// </summary>
    private int Prefix = 1;
    /// <summary>
    /// Hex text of the incoming message so far, from ENQ through EOT, built from completed pieces
    /// of msg.
    /// </summary>
    private string MsgData = "";
    public string RacNo;
    public string Pos;
    DataLog dlMsgLog = new DataLog();

    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";

        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += port_DataReceived;
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);
            string data = Util.ByteArrayToHexString(buffer).Trim();        

            // msg keeps a partial frame across reads until one of the cases below consumes it.
            msg = msg.Trim() + " " + data.Trim();
            msg = msg.Trim();

            GlobalData.DisplayData(data);
            dlMsgLog.GeneralLog("ACLTOP300:".PadLeft(15, ' ') + Util.HexString2Ascii(data));

            // ENQ and complete frames ending CR LF are each acknowledged; they and EOT are appended
            // to MsgData; partial frames stay in msg until complete.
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
            }
            else if (msg.Contains("06"))
            {
                // An ACK in msg (the analyzer answering the host) clears both buffers, since it is
                // not part of an incoming message.
                msg = "";
                MsgData = "";
            }

            MsgData = MsgData.Trim();

            if (isTransfer)
            {
                // Only an ACK arriving alone in a read moves the transfer on; anything else goes
                // to the else branch below, which sends EOT and resets.
                if (data == "06")
                {
                    // Empty sendData means the last frame was acknowledged, so EOT ends the
                    // transfer.
                    if (sendData.Length == 0)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] bytesToSend = Util.HexStringToByteArray("04");
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(bytesToSend, 0, bytesToSend.Length);
                        isTransfer = false;
                    }

                    else if (sendData.Length > 240)
                    {
                        // Text longer than 240 characters is sent in 240-character chunks ending
                        // in ETB (0x17), and the remainder in a last frame ending in ETX. For 500
                        // characters the frames carry 240, 240 and 20 characters with numbers 1, 2
                        // and 3, and the next ACK gets EOT.
                        string frame12 = (Prefix + sendData.Substring(0, 240));
                        Prefix = Prefix + 1;
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }
                        sendData = sendData.Substring(240);
                        // The checksum is computed over STX, frame number, text and ETB, and CR LF
                        // then closes the frame.
                        frame12 = Convert.ToChar(0x02) + frame12 + Convert.ToChar(0x17) + Util.computeCheckSum(Convert.ToChar(0x02) + frame12 + Convert.ToChar(0x17)) + "\r\n";

                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + frame12);

                        GlobalData.DisplayDataReading(frame12);
                        byte[] bytesToSend = System.Text.Encoding.ASCII.GetBytes(frame12);
                        port.Write(bytesToSend, 0, bytesToSend.Length);
                    }
                    else
                    {
                        string frame12 = (Prefix + sendData);
                        Prefix = Prefix + 1;
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }
                        // The last frame ends with ETX; clearing sendData makes the next ACK send
                        // EOT.
                        frame12 = Convert.ToChar(0x02) + frame12 + Convert.ToChar(0x03) + Util.computeCheckSum(Convert.ToChar(0x02) + frame12 + Convert.ToChar(0x03)) + "\r\n";
                        GlobalData.DisplayDataReading(frame12);
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + frame12);
                        byte[] bytesToSend = System.Text.Encoding.ASCII.GetBytes(frame12);
                        port.Write(bytesToSend, 0, bytesToSend.Length);
                        sendData = "";
                    }
                }
                else
                {
                    // Any reply other than a lone ACK during a transfer, including an ENQ from the
                    // analyzer, aborts it: EOT is sent and sendData and Prefix are reset.
                    byte[] bytesToSend = Util.HexStringToByteArray("04");
                    port.Write(bytesToSend, 0, bytesToSend.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                }
            }

            // A MsgData not begun by ENQ is dropped, along with msg.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }

            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);

                MsgData = "";
                msg = "";
            }
        }
    }

    public void Insert(string Data)
    {
        msg = "";
        try
        {
            // Removes the ENQ and EOT codes, converts to ASCII and passes the text through
            // Util.StripAstmFraming before splitting the records on CR.
            Data = Data.Replace("05", "").Replace("04", "");
            Data = Util.HexString2Ascii(Data.Trim());
            Data = Util.StripAstmFraming(Data);
            string[] strMsg = Data.Split(new char[] { '\r' });
            string SampleID = "";

            Mac_Observation objMac = new Mac_Observation();
            // The element after the last CR is skipped.
            for (int i = 0; i < strMsg.Length - 1; i++)
            {
             
                if (strMsg[i].StartsWith("O|"))
                {
                    SampleID = strMsg[i].Split(new char[] { '|' })[2].Trim();
                }
                else if (strMsg[i].StartsWith("Q|"))
                {
                    // A query record starts the order reply and ends parsing, so records after it
                    // in this message are not read.
                    SampleID = strMsg[i].Split(new char[] { '|' })[2].Trim();
                    sendMachineParam(SampleID);
                    break;
                }
                else if (strMsg[i].StartsWith("R|"))
                {
                    // The parameter key is field 2 with '^' removed, joined by "_" to field 4. For
                    // "R|1|^^^PT|12.3|s" this gives "PT_s", stored as Param Machine_PT_s with
                    // reading 12.3. Rows are added even when SampleID is empty.
                    string AssayNo = strMsg[i].Split(new char[] { '|' })[2].ToString().Trim().Replace("^", "").Trim() + "_" + strMsg[i].Split(new char[] { '|' })[4].ToString();
                    string reading = strMsg[i].Split(new char[] { '|' })[3].Trim();

                    objMac.LabNo = SampleID;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + AssayNo;
                    objMac.Suffix = "";
                    objMac.Reading = reading;
                    objMac.AddRecord();
                }
            }

            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
        }
        catch (Exception ex)
        {
           DataLog dlMsgLog = new DataLog();
            dlMsgLog.strPrefix = "Exception";
            dlMsgLog.GeneralLog(ex.GetBaseException().ToString());
        }
    }

    /// <summary>
    /// Builds one order message covering every request code and starts sending it.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        // The request code may list several samples joined by '@'. "^ID1@ID2" gives ID1 and ID2,
        // and each gets its own P and O record, numbered by k.
        string[] strTmp = RequestCode.Replace("^", "").Split(new char[] { '@' });

        StringBuilder sbOrder = new StringBuilder();
        this._RequestCode = RequestCode;
        sbOrder.Append("H|@^\\|||LinkPro|||||ACLTOP1||P|1394-97|\r");
        int k = 1;
        for (int i = 0; i < strTmp.Length; i++)
        {
            RequestCode = strTmp[i];
            StringBuilder sbTest = new StringBuilder();
            DataTable dtOrder = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + MySqlHelper.EscapeString(RequestCode) + "','') ");
            string Pname = "";
            string PatientID = "";
            string Age = "";
            string Gender = "";
            // Tests are joined as "^^^A@^^^B" with no trailing '@'. The patient name comes from
            // the last row, with its spaces removed.
            for (int j = 0; j < dtOrder.Rows.Count; j++)
            {
                if (dtOrder.Rows.Count - 1 != j)
                {
                    sbTest.Append("^^^" + dtOrder.Rows[j]["AssayNo"].ToString() + "@");
                }
                else
                {
                    sbTest.Append("^^^" + dtOrder.Rows[j]["AssayNo"].ToString());
                }
                Pname = dtOrder.Rows[j]["Pname"].ToString().Replace(" ", "").Trim();
                PatientID = dtOrder.Rows[j]["PatientID"].ToString();
                Age = dtOrder.Rows[j]["Age"].ToString();
                Gender = dtOrder.Rows[j]["Gender"].ToString();
            }
            sbOrder.Append("P|" + k + "||||^" + Pname + "||||||||" + "\r");
            sbOrder.Append("O|" + 1 + "|" + RequestCode + "||" + sbTest.ToString() + "|R||||||||||P" + "||||||||||Q\r");
            k++;
        }
        // Records end with CR only, so sendData is cut into frames by length rather than by line.
        sbOrder.Append("L|1|F\r");
        this.sendData = sbOrder.ToString();
        new DataLog() { strPrefix = "Order" }.GeneralLog(this.sendData);
        // Prefix is reset and isTransfer set before ENQ is written, so the analyzer's ACK finds
        // the transfer ready.
        this.Prefix = 1;
        this.isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] bytes = Util.HexStringToByteArray("05");
        port.Write(bytes, 0, bytes.Length);

        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }

    private void SendACK()
    {       
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));        

        byte[] bytes = Util.HexStringToByteArray("06");
        port.Write(bytes, 0, bytes.Length);
    }

    string header = "";
}
