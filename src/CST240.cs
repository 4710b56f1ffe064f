/*
 * Talks to an analyser over the shared serial port in both directions. port_DataReceived turns
 * incoming bytes into hex text and acknowledges each ENQ, each complete STX…CR LF frame and each
 * EOT. Once MsgData holds a whole session from ENQ to EOT, it passes that session to Insert.
 * Insert stores result records, or on a query record calls sendMachineParam. sendMachineParam
 * builds the order reply, keeps it in sendData and writes ENQ; the same receive handler then sends
 * the reply one frame per ACK from the analyser and finishes with EOT. load must run first,
 * because it attaches the handler to GlobalData.comPort.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.IO.Ports;
using System.Text.RegularExpressions;


public class CST240
{

    /// <summary>
    /// Hex text of the bytes received since the last recognised unit, with bytes separated by
    /// spaces; it grows across DataReceived calls until a whole unit is present.
    /// </summary>
    string msg = "";
    SerialPort port = new SerialPort();
    string Machine = "";
    /// <summary>
    /// Order text still to be framed and sent; it shrinks as frames go out, and an empty value on
    /// the next ACK means only EOT is left.
    /// </summary>
    string sendData = "";
    /// <summary>
    /// True from the ENQ written by sendMachineParam until EOT is written; while it is set, every
    /// received chunk is treated as the analyser's answer to the last frame.
    /// </summary>
    bool isTransfer = false;
    string _RequestCode = "";
    public string RacNo = ""; public string Pos = "";
    /// <summary>
    /// Frame number written in front of each outgoing frame: it starts at 1, counts up to 7, then
    /// wraps to 0.
    /// </summary>
    int Prefix = 1;
    /// <summary>
    /// Hex text of the inbound session so far, beginning with the ENQ byte; it is handed to Insert
    /// once it ends with EOT.
    /// </summary>
    string MsgData = "";
    DataLog dlMsgLog = new DataLog();
    public void load()
    {

        Machine = Util.getApp("Machine");
        // Runs Insert once with empty text, which clears MsgData before any parsing.
        Insert("");

        dlMsgLog.strPrefix = "Trace";

        // OpenPort opens GlobalData.comPort and this class keeps that instance, so the handler and
        // every write below use the same port.
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
    }

    void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {

            // Reads only the bytes already buffered; a frame can arrive split over several events,
            // which is why msg accumulates.
            int count = port.BytesToRead;
            byte[] b = new byte[count];
            //If port is open then read the data
            port.Read(b, 0, count);
            string strAck = Util.ByteArrayToHexString(b).Trim();
            msg = msg.Trim() + " " + strAck.Trim();

            msg = msg.Trim();

            dlMsgLog.GeneralLog("COBAS6000:".PadLeft(15, ' ') + Util.HexString2Ascii(strAck));

            #region MsgData

            // Exact match only: a lone ENQ starts a session. Each recognised unit is appended to
            // MsgData, msg is emptied and an ACK goes back.
            if (msg == "05")
            {
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
            {
                // A frame counts as complete only when it starts with STX and ends with CR LF;
                // until then msg keeps growing and nothing is acknowledged.
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("04"))
            {
                // EOT closes the inbound session; it is acknowledged and kept in MsgData so the
                // end-of-session test below fires.
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.Contains("06"))
            {
                // An ACK from the analyser, as happens during an outgoing transfer, discards both
                // buffers.
                msg = "";
                MsgData = "";

            }


            // Trim drops the leading space that appears when the first unit is appended to an
            // empty MsgData.
            MsgData = MsgData.Trim();
            #endregion


            if (isTransfer)
            {
                // Tests only this call's bytes, not msg: the transfer continues only if the answer
                // is a lone ACK.
                if (strAck == "06")
                {
                    // Nothing is left to send and the last frame was acknowledged, so EOT ends the
                    // transfer.
                    if (sendData.Length == 0)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] b1 = Util.HexStringToByteArray("04");
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(b1, 0, b1.Length);
                        isTransfer = false;

                    }
                    else
                    {
                        //ACTUAL DATA

                        if (sendData.Length > 240)
                        {
                            // Worked example: 500 characters go out as frame 1 with characters
                            // 0–239 and frame 2 with 240–479, both ended by ETB (character 23).
                            // Frame 3 carries the last 20 characters and ends with ETX (character
                            // 3). The ACK after that triggers EOT.
                            string tst = Prefix + sendData.Substring(0, 240);
                            Prefix = Prefix + 1;
                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }
                            sendData = sendData.Substring(240);

                            // Frame layout: STX, frame number, text, ETB, then
                            // Util.computeCheckSum over everything from STX through ETB, then CR
                            // LF.
                            tst = Convert.ToChar(2).ToString() + tst + Convert.ToChar(23).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + tst + Convert.ToChar(23).ToString()) + "\r\n";
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + tst);
                            GlobalData.DisplayDataReading(tst);
                            byte[] b1 = System.Text.Encoding.ASCII.GetBytes(tst);
                            port.Write(b1, 0, b1.Length);

                        }

                        else
                        {
                            string tst = Prefix + sendData;
                            Prefix = Prefix + 1;
                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }
                            sendData = "";

                            // The final frame ends with ETX instead of ETB, and the checksum
                            // covers STX through ETX.
                            tst = Convert.ToChar(2).ToString() + tst + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + tst + Convert.ToChar(3).ToString()) + "\r\n";
                            GlobalData.DisplayDataReading(tst);
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + tst);
                            byte[] b1 = System.Text.Encoding.ASCII.GetBytes(tst);
                            port.Write(b1, 0, b1.Length);
                        }
                    }
                }
                else
                {
                    // Any answer other than a lone ACK aborts the transfer: EOT is sent, the rest
                    // of the order is dropped and frame numbering restarts at 1.
                    byte[] b1 = Util.HexStringToByteArray("04");
                    port.Write(b1, 0, b1.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;

                }
            }

            #region MsgData
            // Outside an inbound session both buffers are cleared on every call, so partial or
            // stray bytes that do not follow an ENQ are discarded.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }

            // A session ending in EOT is complete; Insert clears MsgData, so each session is
            // processed only once.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
            }
            #endregion
        }
    }
    /// <summary>
    /// Expects the hex text of a whole ENQ..EOT session. Errors are logged together with the raw
    /// message, and a malformed message produces no rows.
    /// </summary>
    public void Insert(string Data)
    {
        string rawData = Data;
        try
        {
            MsgData = "";
            // Removes the ENQ and EOT bytes before conversion; STX, frame numbers, ETX and
            // checksums stay in the text.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            // Splitting on CR LF gives one piece per frame; the loop skips the last piece, which
            // is whatever follows the final CR LF.
            string[] dataSplit = Regex.Split(Data, "\r\n");
            Data = "";
            string server_id = "";
            Mac_Observation objMac = new Mac_Observation();
            Machine = Util.getApp("Machine");
            objMac.Machine = Machine;
            for (int i = 0; i < dataSplit.Length - 1; i++)
            {
                if (dataSplit[i].Contains("|"))
                {
                    // Field 0 still starts with whatever came before the record letter in the
                    // frame, such as STX and the frame number, so the record type is tested with
                    // Contains rather than equality.
                    if (dataSplit[i].Split('|')[0].Contains("O"))
                    {
                        // The lab number is the first '^' component of field 2, and it stays set
                        // for the R records that follow.
                        server_id = dataSplit[i].Split('|')[2].Split('^')[0];
                        objMac.LabNo = server_id;
                    }
                    else if (dataSplit[i].Split('|')[0].Contains("R"))
                    {
                        // Example: with Machine "M1" and field 2 "^^^ALT", the parameter is
                        // "M1_ALT"; field 3 is the reading.
                        objMac.Param = Machine + "_" + dataSplit[i].Split('|')[2].Replace("^", "");
                        objMac.Reading = dataSplit[i].Split('|')[3].Trim();
                        // Results that arrive before any O record in the session are not stored.
                        if (server_id != "")
                        {
                            objMac.AddRecord();
                        }
                    }
                    else if (dataSplit[i].Split('|')[0].Contains("Q"))
                    {
                        // A query: sample id, rack and position are '^' components 2, 4 and 5 of
                        // field 2, as the Roche drivers read them; the order goes back for it.
                        RacNo = dataSplit[i].Split('|')[2].Split('^')[4].Trim();
                        Pos = dataSplit[i].Split('|')[2].Split('^')[5].Trim();
                        sendMachineParam(dataSplit[i].Split('|')[2].Split('^')[2].Trim());
                        break;
                    }

                }

            }

            // All rows are written in a single objMac.Insert call after parsing; an exception
            // anywhere above skips that call, so no row of the message is stored.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
        }
        catch (Exception ex)
        {
            dlMsgLog.GeneralLog("Insert error:".PadLeft(15, ' ') + ex.ToString() + " Data: " + rawData);
        }
    }
    public void sendMachineParam(string RequestCode)
    {
        _RequestCode = RequestCode;
        // There is one order row per requested assay; patient columns are read from every row, so
        // the last row's values are the ones used.
        System.Data.DataTable dtOrder = GlobalData.getOrder(RequestCode);
        System.Text.StringBuilder sbOrder = new System.Text.StringBuilder();
        System.Text.StringBuilder sbTest = new System.Text.StringBuilder();
        string Pname = "", Patientid = "", age = "", gender = "";
        for (int i = 0; i < dtOrder.Rows.Count; i++)
        {
            if ((dtOrder.Rows.Count - 1) != i)
            {
                // Assays are joined with the '\' repeat delimiter, so AssayNo 10 and 20 give
                // ^^^10^\^^^20^. With no rows, the test field and the patient fields are empty.
                sbTest.Append("^^^" + dtOrder.Rows[i]["AssayNo"].ToString() + "^\\");
            }
            else
            {
                sbTest.Append("^^^" + dtOrder.Rows[i]["AssayNo"].ToString() + "^");
            }
            Pname = dtOrder.Rows[i]["Pname"].ToString(); Patientid = dtOrder.Rows[i]["PatientID"].ToString();
            age = dtOrder.Rows[i]["Age"].ToString(); gender = dtOrder.Rows[i]["Gender"].ToString();
        }
        // Records are separated by CR only; framing, frame numbers and CR LF are added later in
        // port_DataReceived.
        sbOrder.Append("H|\\^&*|||PowerLink||||||TSDWN^REPLY|||\r");
        sbOrder.Append("P|1|||||||||||||||||||||||||||||||||\r");
        // The sample id is left-padded with spaces to 22 characters; rack and position come from
        // the query record parsed in Insert.
        sbOrder.Append("O|1|" + RequestCode.PadLeft(22, ' ') + "|0^" + RacNo + "^" + Pos + "^^S1^SC|" + sbTest.ToString() + "|R||||||A||||1||||||||||O|||||\r");
        sbOrder.Append("C|1|L|" + Pname.Trim() + "^" + Patientid + "^" + age + "^" + gender + "^|G\r");
        sbOrder.Append("L|1|N\r");

        sendData = sbOrder.ToString();
        // The log prefix stays "Order" for every later trace line of this instance.
        dlMsgLog.strPrefix = "Order";
        dlMsgLog.GeneralLog(sendData);
        // The frame number is reset and isTransfer is set before ENQ is written, so the analyser's
        // ACK is handled as a transfer reply.
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] b1 = Util.HexStringToByteArray("05");
        port.Write(b1, 0, b1.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }


    /// <summary>
    /// Writes a single ACK byte and logs it; it is called for every recognised inbound unit.
    /// </summary>
    private void SendACK()
    {

        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] b1 = Util.HexStringToByteArray("06");
        port.Write(b1, 0, b1.Length);
    }
}
