/*
 * Runs a serial host link in which the analyser sends framed records inside an ENQ-to-EOT exchange
 * and the host answers queries with orders. port_DataReceived acknowledges each complete frame,
 * collects the exchange as hex text in MsgData and passes it to Insert once it starts with ENQ and
 * ends with EOT. Insert strips the framing, rejoins the record text, stores result records and,
 * for a query record, calls sendMachineParam. That method puts the order text in sendData and
 * sends ENQ. Later ACKs make port_DataReceived send sendData in frames of at most 240 characters,
 * then EOT once it is empty.
 */
using DataServer;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Text;
using System;
using System.Data;
using MySql.Data.MySqlClient;


public class Cobas6000_Elecsis
{
    SerialPort port = new SerialPort();
    string msg = "";


    String Machine = "";
    /// <summary>
    /// Order text still waiting to be sent; each frame removes the part it carries.
    /// </summary>
    string sendData = "";
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// Frame number for the next sent frame, cycling 1 to 7 and then 0.
    /// </summary>
    int Prefix = 1;
    /// <summary>
    /// Received exchange as hex text, built from the acknowledged ENQ, frame and EOT chunks.
    /// </summary>
    string MsgData = "";

    public string RacNo;
    public string Pos;

    DataLog dlMsgLog = new DataLog();

    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

    }


    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int dataLength = port.BytesToRead;        //bytes to read
            byte[] data = new byte[dataLength];       //buffer
            port.Read(data, 0, dataLength);            // read data from port to buffer

            string strHexString = Util.ByteArrayToHexString(data).Trim();
            // msg gathers chunks until one of the cases below recognises a complete unit.
            msg = msg.Trim() + " " + strHexString.Trim();
            msg = msg.Trim();

            dlMsgLog.GeneralLog("COBAS6000:".PadLeft(15, ' ') + Util.HexString2Ascii(strHexString));

            // A lone ENQ opens the exchange; it is moved to MsgData and acknowledged.
            if (msg == "05")
            {
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }
            else
            {
                // A frame counts as complete when the buffer starts with STX and ends with CR LF;
                // a partial frame stays in msg for the next event.
                if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
                {
                    MsgData = MsgData + " " + msg;
                    msg = "";
                    SendACK();
                }
                else
                {
                    if (msg.StartsWith("04"))
                    {
                        MsgData = MsgData + " " + msg;
                        msg = "";
                        SendACK();
                    }
                    else
                    {
                        // An ACK, such as the analyser sends during a host transfer, clears both
                        // buffers.
                        if (msg.Contains("06"))
                        {
                            msg = "";
                            MsgData = "";

                        }
                    }

                }
            }

            MsgData = MsgData.Trim();

            // While an order is being sent, each ACK releases the next frame of sendData.
            if (isTransfer)
            {
                if (strHexString == "06")
                {
                    // Nothing is left to send, so EOT ends the transfer; sendMachineParam resets
                    // Prefix before the next one.
                    if (sendData.Length == 0)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] A = Util.HexStringToByteArray("04");
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(A, 0, A.Length);
                        isTransfer = false;
                    }
                    else
                    {
                        // Text longer than 240 characters is sent in parts: the first 240 go in a
                        // frame ended by ETB (char 23) and the rest waits for the next ACK. For
                        // example, 600 characters go out as 240, 240 and a last frame of 120.
                        if (sendData.Length > 240)
                        {
                            string temp = Prefix + sendData.Substring(0, 240);
                            Prefix++;
                            if (Prefix > 7) Prefix = 0;

                            sendData = sendData.Substring(240);

                            // The checksum is computed over STX, frame number, text and end byte
                            // together.
                            temp = Convert.ToChar(02) + temp + Convert.ToChar(23) + Util.computeCheckSum(Convert.ToChar(02) + temp + Convert.ToChar(23)) + "\r\n";
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + temp);
                            GlobalData.DisplayDataReading(temp);
                            byte[] A = System.Text.Encoding.ASCII.GetBytes(temp);
                            port.Write(A, 0, A.Length);

                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + temp);
                            GlobalData.DisplayDataReading(temp);
                        }
                        else
                        {
                            string temp = Prefix + sendData;
                            Prefix++;
                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }
                            // The last frame ends with ETX (char 3) and clears sendData, so the
                            // next ACK gets EOT.
                            temp = Convert.ToChar(02) + temp + Convert.ToChar(3) + Util.computeCheckSum(Convert.ToChar(02) + temp + Convert.ToChar(3)) + "\r\n";

                            GlobalData.DisplayDataReading(temp);
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + temp);
                            byte[] A = System.Text.Encoding.ASCII.GetBytes(temp);
                            port.Write(A, 0, A.Length);

                            sendData = "";
                        }
                    }
                }
                else
                {
                    // Any reply other than ACK during a transfer is answered with EOT, and the
                    // pending order text is dropped.
                    byte[] A = Util.HexStringToByteArray("04");
                    port.Write(A, 0, A.Length);

                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                }
            }

            // Data not beginning with ENQ is discarded, which also clears the buffers after an
            // ACK.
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

    /// <summary>
    /// Parses a complete exchange: frames are unwrapped and joined, so a record split across ETB
    /// frames is whole again. Results are then stored in one batch, or a query starts an order.
    /// </summary>
    public void Insert(String Data)
    {
        try
        {
            MsgData = "";

            // Removes only the ENQ and EOT hex pairs; the other framing bytes are cut out by
            // position below.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            String flag = "";
            Data = Util.HexString2Ascii(Data);


            // Splitting on CR LF gives one entry per frame and an empty entry after the last,
            // which the loop skips.
            string[] Message = Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < Message.Length - 1; i++)
            {
                // Drops the first two characters and the last three. For a 9-character frame of
                // STX, '1', 'H|x', CR, ETX, 'A', 'B', this keeps 'H|x' plus CR.
                Data += Message[i].Substring(2, Message[i].Length - 5);
            }

            // The joined text is split into records on CR.
            Message = Data.Split('\r');

            string _LabNo;
            Mac_Observation mo;
            _LabNo = "";
            mo = new Mac_Observation();


            for (int i = 0; i < Message.Length; i++)
            {
                if (Message[i].StartsWith("O|"))
                {
                    // Order field 2 gives the lab number for the result records that follow.
                    _LabNo = Message[i].Split('|')[2].Trim();
                }
                else
                {
                    if (Message[i].StartsWith("R|"))
                    {
                        // Assay is component 3 of field 2 and the result is field 3, each cut at
                        // the first '/'.
                        string Assay = Message[i].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                        string result = Message[i].Split('|')[3].Split('/')[0].Trim();

                        mo.LabNo = _LabNo;
                        mo.Machine = Machine;
                        mo.Param = Machine + "_" + Assay;
                        mo.Suffix = "";
                        // A field 6 flag of H or HH puts '>' before the result and L or LL puts
                        // '<'; other flags leave it unchanged.
                        flag = Message[i].Split('|')[6].Trim();
                        if (flag == "HH" || flag == "H") result = ">" + result;
                        else
                            if (flag == "LL" || flag == "L") result = "<" + result;

                        mo.Reading = result;
                        mo.AddRecord();
                    }
                    else
                    {
                        if (Message[i].StartsWith("Q|"))
                        {
                            // Components 2, 4 and 5 of query field 2 give lab number, rack and
                            // position; the break stops parsing, so later records are not read.
                            _LabNo = Message[i].Split('|')[2].Split('^')[2].Trim();
                            RacNo = Message[i].Split('|')[2].Split('^')[4].Trim();
                            Pos = Message[i].Split('|')[2].Split('^')[5].Trim();
                            sendMachineParam(_LabNo);
                            break;
                        }

                    }
                }
            }

            if (mo.dtRecord.Rows.Count > 0)
            {
                mo.Insert();
            }
        }
        catch (Exception ex)
        {
            dlMsgLog.GeneralLog("Insert error:".PadLeft(15, ' ') + ex.ToString());
        }

    }

    /// <summary>
    /// Builds the order message for a requested sample, stores it in sendData and sends ENQ; the
    /// frames go out as the analyser acknowledges.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        _RequestCode = RequestCode;

        string validationType = "R";

        // A code containing '-' is looked up and sent by its part before the first '-', so 1234-2
        // becomes 1234; _RequestCode keeps the full code.
        if (RequestCode.Split('-').Length > 1)
        {
            RequestCode = RequestCode.Split('-')[0];
            string sampleNo = _RequestCode.Split('-')[1];
        }

        DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + MySqlHelper.EscapeString(RequestCode) + "','') ");

        StringBuilder sbOrderList = new StringBuilder();
        StringBuilder sbAssay = new StringBuilder();

        String Title = "";
        String PatientID = "";
        String Age = "";
        String patientSex = "";


        // Assays are separated by a backslash with none after the last, e.g. ^^^10^\^^^20^.
        for (int i = 0; i < dt.Rows.Count; i++)
        {
            if (dt.Rows.Count - 1 != i)
            {
                sbAssay.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^\\");
            }
            else
            {
                sbAssay.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^");
            }

            // Each row overwrites the patient details, so the last row's values are used; with no
            // rows they stay empty.
            Title = dt.Rows[i]["Pname"].ToString();
            PatientID = dt.Rows[i]["PatientID"].ToString();
            Age = dt.Rows[i]["Age"].ToString();
            patientSex = dt.Rows[i]["Gender"].ToString();
        }

        sbOrderList.Append("H|\\^&*|||PowerLink||||||TSDWN^REPLY|||\r");
        sbOrderList.Append("P|1|||||||||||||||||||||||||||||||||\r");


        // The request code is left-padded with spaces to 22 characters, so 1234 gets 18 spaces
        // before it.
        sbOrderList.Append("O|1|" + RequestCode.PadLeft(22, ' ') + "|0^" + RacNo + "^" + Pos + "^^S1^SC|" + sbAssay.ToString() + "|" + validationType.ToUpper() + "||||||A||||1||||||||||O|||||\r");
        sbOrderList.Append("C|1|L|" + Title.Trim() + "^" + PatientID + "^" + Age + "^" + patientSex + "^|G\r");
        sbOrderList.Append("L|1|N\r");

        // Records end with CR only; the whole text is later cut into frames without regard to
        // record boundaries.
        sendData = sbOrderList.ToString();

        DataLog dl = new DataLog();
        dl.strPrefix = "Order";
        dl.GeneralLog(sendData);


        // Prefix and isTransfer are set before ENQ is written, so the analyser's ACK finds the
        // transfer ready.
        Prefix = 1;
        isTransfer = true;

        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] data = Util.HexStringToByteArray("05");
        port.Write(data, 0, data.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }

    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] data = Util.HexStringToByteArray("06");
        port.Write(data, 0, data.Length);
    }


}
