/*
 * Runs the same two-way serial exchange as CST240. Incoming bytes are acknowledged unit by unit
 * and gathered from ENQ to EOT. Insert stores R records against the lab number of the preceding O
 * record, or answers a Q record. sendMachineParam frames an order reply, which port_DataReceived
 * sends one frame per ACK. Unlike CST240, load does not call Insert, Insert splits the text on LF
 * alone, and parse errors are logged without the raw message. load must run first, because it
 * attaches the handler to GlobalData.comPort.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.IO.Ports;

/* Manufacturer: DIRUI 
Model: CS-400, CS-240, CS-230
*/

public class DIRUI_CS400
{

    /// <summary>
    /// Hex text of bytes received since the last recognised unit.
    /// </summary>
    string msg = "";
    SerialPort port = new SerialPort();
    string Machine = "";
    /// <summary>
    /// Order text not yet sent; it is emptied piece by piece as frames go out.
    /// </summary>
    string sendData = "";
    /// <summary>
    /// Set from the ENQ written by sendMachineParam until EOT; while it is set, each chunk is
    /// treated as the reply to the last frame.
    /// </summary>
    bool isTransfer = false;
    string _RequestCode = "";
    public string RacNo = ""; public string Pos = "";
    /// <summary>
    /// Outgoing frame number, cycling 1 through 7 and then 0.
    /// </summary>
    int Prefix = 1;
    /// <summary>
    /// Hex text of the inbound session, from ENQ up to EOT.
    /// </summary>
    string MsgData = "";
    DataLog dlMsgLog = new DataLog();
    public void load()
    {

        Machine = Util.getApp("Machine");

        dlMsgLog.strPrefix = "Trace";

        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
    }

    void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {

            // Only the bytes already buffered are read; a frame may span several events, so msg
            // accumulates.
            int count = port.BytesToRead;
            byte[] b = new byte[count];
            //If port is open then read the data
            port.Read(b, 0, count);
            string strAck = Util.ByteArrayToHexString(b).Trim();
            msg = msg.Trim() + " " + strAck.Trim();

            msg = msg.Trim();

            dlMsgLog.GeneralLog("COBAS6000:".PadLeft(15, ' ') + Util.HexString2Ascii(strAck));

            #region MsgData

            // A lone ENQ opens a session; like the other recognised units, it is appended to
            // MsgData and acknowledged.
            if (msg == "05")
            {
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
            {
                // Only a buffer that starts with STX and ends with CR LF is a complete frame;
                // until then, nothing is acknowledged.
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("04"))
            {
                // EOT is kept in MsgData so the completion test below can see it.
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.Contains("06"))
            {
                // An ACK from the analyser empties both buffers.
                msg = "";
                MsgData = "";

            }


            MsgData = MsgData.Trim();
            #endregion


            if (isTransfer)
            {
                // Only a chunk that is exactly one ACK lets the transfer go on.
                if (strAck == "06")
                {
                    // Everything has been sent and acknowledged, so EOT closes the transfer.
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
                            // Example: 241 characters go out as frame 1 with 240 characters ended
                            // by ETB, then frame 2 with the last character ended by ETX; the next
                            // ACK sends EOT.
                            string tst = Prefix + sendData.Substring(0, 240);
                            Prefix = Prefix + 1;
                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }
                            sendData = sendData.Substring(240);

                            // The checksum from Util.computeCheckSum covers STX through ETB, and
                            // CR LF follows it.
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

                            // The last frame uses ETX instead of ETB.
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
                    // Any other reply aborts the transfer: EOT is sent, the remaining order is
                    // dropped and numbering restarts at 1.
                    byte[] b1 = Util.HexStringToByteArray("04");
                    port.Write(b1, 0, b1.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;

                }
            }


            #region MsgData
            // Without an open inbound session both buffers are cleared on every call, so bytes
            // that do not follow an ENQ are lost.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }

            // A session ending in EOT goes to Insert, which clears MsgData so it is not handled
            // twice.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
            }
            #endregion
        }
    }
    public void Insert(string Data)
    {
        try
        {
            MsgData = "";
            // Removes the ENQ and EOT bytes; STX, frame numbers and checksums remain in the text.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            // Splitting on LF alone leaves a CR at the end of each piece; the loop skips the last
            // piece, which follows the final LF.
            string[] dataSplit = Data.Split('\n');
            Data = "";
            string server_id = "";
            Mac_Observation objMac = new Mac_Observation();
            Machine = Util.getApp("Machine");
            objMac.Machine = Machine;
            for (int i = 0; i < dataSplit.Length - 1; i++)
            {
                if (dataSplit[i].Contains("|"))
                {
                    // Field 0 still carries the characters before the record letter, such as STX
                    // and the frame number, so the type is found with Contains.
                    if (dataSplit[i].Split('|')[0].Contains("O"))
                    {
                        server_id = dataSplit[i].Split('|')[2].Split('^')[0];
                        objMac.LabNo = server_id;
                    }
                    else if (dataSplit[i].Split('|')[0].Contains("R"))
                    {
                        objMac.Param = Machine + "_" + dataSplit[i].Split('|')[2].Replace("^", "");
                        objMac.Reading = dataSplit[i].Split('|')[3].Trim();
                        // Results that come before any O record are not stored.
                        if (server_id != "")
                        {
                            objMac.AddRecord();
                        }
                    }
                    else if (dataSplit[i].Split('|')[0].Contains("Q"))
                    {
                        // A query: sample id, rack and position are '^' components 2, 4 and 5 of
                        // field 2, as in CST240; the order goes back for it.
                        RacNo = dataSplit[i].Split('|')[2].Split('^')[4].Trim();
                        Pos = dataSplit[i].Split('|')[2].Split('^')[5].Trim();
                        sendMachineParam(dataSplit[i].Split('|')[2].Split('^')[2].Trim());
                        break;
                    }

                }

            }

            // Rows are stored in one call after parsing; an exception above skips it, so no row of
            // the message is kept.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
        }
        catch (Exception ex)
        {
            dlMsgLog.GeneralLog("Insert error:".PadLeft(15, ' ') + ex.ToString());
        }
    }
    public void sendMachineParam(string RequestCode)
    {
        _RequestCode = RequestCode;
        System.Data.DataTable dtOrder = GlobalData.getOrder(RequestCode);
        System.Text.StringBuilder sbOrder = new System.Text.StringBuilder();
        System.Text.StringBuilder sbTest = new System.Text.StringBuilder();
        string Pname = "", Patientid = "", age = "", gender = "";
        // Patient columns are overwritten on each row, so the last order row supplies them; with
        // no rows, the test field is empty.
        for (int i = 0; i < dtOrder.Rows.Count; i++)
        {
            if ((dtOrder.Rows.Count - 1) != i)
            {
                // Assays are joined with '\', so AssayNo 10 and 20 give ^^^10^\^^^20^.
                sbTest.Append("^^^" + dtOrder.Rows[i]["AssayNo"].ToString() + "^\\");
            }
            else
            {
                sbTest.Append("^^^" + dtOrder.Rows[i]["AssayNo"].ToString() + "^");
            }
            Pname = dtOrder.Rows[i]["Pname"].ToString(); Patientid = dtOrder.Rows[i]["PatientID"].ToString();
            age = dtOrder.Rows[i]["Age"].ToString(); gender = dtOrder.Rows[i]["Gender"].ToString();
        }
        // Records end with CR only; framing is added by port_DataReceived.
        sbOrder.Append("H|\\^&*|||PowerLink||||||TSDWN^REPLY|||\r");
        sbOrder.Append("P|1|||||||||||||||||||||||||||||||||\r");
        // The sample id is padded on the left with spaces to 22 characters.
        sbOrder.Append("O|1|" + RequestCode.PadLeft(22, ' ') + "|0^" + RacNo + "^" + Pos + "^^S1^SC|" + sbTest.ToString() + "|R||||||A||||1||||||||||O|||||\r");
        sbOrder.Append("C|1|L|" + Pname.Trim() + "^" + Patientid + "^" + age + "^" + gender + "^|G\r");
        sbOrder.Append("L|1|N\r");

        sendData = sbOrder.ToString();
        // The trace log keeps the "Order" prefix from here on.
        dlMsgLog.strPrefix = "Order";
        dlMsgLog.GeneralLog(sendData);
        // The frame number is reset and isTransfer is set before ENQ is written, so the coming ACK
        // is read as a transfer reply.
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] b1 = Util.HexStringToByteArray("05");
        port.Write(b1, 0, b1.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }

    /// <summary>
    /// Writes and logs a single ACK byte for each recognised inbound unit.
    /// </summary>
    private void SendACK()
    {

        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] b1 = Util.HexStringToByteArray("06");
        port.Write(b1, 0, b1.Length);
    }
}
