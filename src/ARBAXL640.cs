/*
 * Drives a serial link to an analyzer that exchanges framed text records. Each incoming chunk is
 * read as hex text, built up into whole frames, acknowledged, and collected from ENQ to EOT before
 * Insert parses it. Insert stores result records through Mac_Observation, and a query record makes
 * sendMachineParam build an order and send ENQ. From then on isTransfer routes each ACK from the
 * analyzer into the handler, which sends the next order frame or EOT. load must run first, since
 * it attaches the handler to the shared port that every write uses.
 */
using DataServer;
using System;
using System.Text;
using System.IO.Ports;
using System.Data;
using MySql.Data.MySqlClient;
public class ARBAXL640
{
    SerialPort port = new SerialPort();
    /// <summary>
    /// Hex text of bytes received but not yet recognised as a complete frame, ENQ or EOT.
    /// </summary>
    string msg = "";              //hold the value
    string Machine = "";
    /// <summary>
    /// Order text still waiting to be sent; each sent frame removes up to 240 characters from its
    /// front.
    /// </summary>
    string sendData = "";
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// Frame number for outgoing frames, counting 1 to 7 and then wrapping to 0.
    /// </summary>
    int Prefix = 1;
    /// <summary>
    /// Hex text of the current message from its ENQ onward; it is emptied when it does not start
    /// with ENQ, on an ACK, and by Insert.
    /// </summary>
    string MsgData = "";
    DataLog dlMsgLog = new DataLog();
    public string RacNo;
    public string Pos;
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
        if (port.IsOpen)
        {
            int i = port.BytesToRead;
            Byte[] b = new Byte[i];
            port.Read(b, 0, i);
            String ss = Util.ByteArrayToHexString(b).Trim();
            msg = msg.Trim() + " " + ss.Trim();
            msg = msg.Trim();
            dlMsgLog.GeneralLog("ARBAXL640:".PadLeft(15, ' ') + Util.HexString2Ascii(ss));
            // A lone ENQ, a frame from STX to CR LF, or a chunk starting with EOT is moved into
            // MsgData and acknowledged; anything else stays in msg until more bytes complete it.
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
                SendACK();
            }
            else if (msg.Contains("06"))
            {
                // An ACK anywhere in the buffer drops both buffers, so the analyzer's replies
                // during an order transfer do not build up as message data.
                msg = "";
                MsgData = "";
            }

            MsgData = MsgData.Trim();
            if (isTransfer)
            {
                // Only a read holding exactly one ACK byte moves the transfer forward; any other
                // chunk ends it below.
                if (ss == "06")
                {
                    if (sendData.Length == 0)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] Data = Util.HexStringToByteArray("04");
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(Data, 0, Data.Length);
                        isTransfer = false;
                    }
                    else
                    {
                        string s;
                        // Text over 240 characters goes out as an intermediate frame ending in
                        // ETB, and the rest waits for the next ACK; for example, 500 characters
                        // leave as 240, 240 and a final 20.
                        if (sendData.Length > 240)
                        {
                            s = Prefix + sendData.Substring(0, 240);
                            Prefix++;
                            if (Prefix > 7)
                                Prefix = 0;
                            sendData = sendData.Substring(240);
                            // The checksum is computed over STX, frame number, text and ETB, and
                            // the frame ends with CR LF.
                            s = Convert.ToChar(2).ToString() + s + Convert.ToChar(0x17).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + s + Convert.ToChar(0x17).ToString()) + "\r\n";
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + s);
                            GlobalData.DisplayDataReading(s);
                            byte[] Data = System.Text.Encoding.ASCII.GetBytes(s);
                            port.Write(Data, 0, Data.Length);
                        }
                        else
                        {
                            s = Prefix + sendData;
                            Prefix++;
                            if (Prefix > 7)
                                Prefix = 0;
                            // The last or only frame ends in ETX instead of ETB, and emptying
                            // sendData makes the next ACK send EOT.
                            s = Convert.ToChar(2).ToString() + s + Convert.ToChar(0x03).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + s + Convert.ToChar(0x03).ToString()) + "\r\n";
                            GlobalData.DisplayDataReading(s);
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + s);
                            byte[] Data = System.Text.Encoding.ASCII.GetBytes(s);
                            port.Write(Data, 0, Data.Length);
                            sendData = "";
                        }



                    }
                }
                else
                {
                    // Any reply other than a lone ACK aborts the transfer: EOT is sent and the
                    // pending order and frame number are reset.
                    byte[] Data = Util.HexStringToByteArray("04");
                    port.Write(Data, 0, Data.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                }
            }
            // A message must begin with ENQ; anything else is discarded.
            if (!MsgData.StartsWith("05")) { MsgData = ""; msg = ""; }
            // ENQ through EOT is a complete message, displayed and handed to Insert.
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
            // The ENQ and EOT markers are removed from the hex text before it is converted to
            // characters.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);

            string[] Temp = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            Data = "";
            // The piece after the final CR LF is skipped; for each frame, Substring(2, Length - 5)
            // drops the STX and frame number and the last three characters, which are the end
            // marker and two checksum characters.
            for (int i = 0; i < Temp.Length - 1; i++)
            {
                Data += Temp[i].Substring(2, Temp[i].Length - 5);
            }
            string[] MyArr = Data.Split('\r');// string hex-conversion
            string Lab = "";
            Mac_Observation MO = new Mac_Observation();
            for (int i = 0; i < MyArr.Length; i++)
            {
                if (MyArr[i].StartsWith("O|"))
                {
                    // Order record: the lab number is the first component of field 2, so
                    // O|1|123^01 gives 123, and it applies to the result records that follow.
                    Lab = MyArr[i].Split('|')[2].Split('^')[0].Trim();
                }
                else if (MyArr[i].StartsWith("R|"))
                {
                    // Result record: R|1|^^^GLU/1|5.2 gives reagent GLU (component 3 of field 2,
                    // before '/') and reading 5.2 (field 3); the stored parameter is the machine
                    // name, an underscore, and the reagent.
                    string Reagent = MyArr[i].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                    string Reading = MyArr[i].Split('|')[3].Trim();
                    MO.LabNo = Lab;
                    MO.Machine = Machine;
                    MO.Param = Machine + "_" + Reagent.Trim();
                    MO.Suffix = "";
                    MO.Reading = Reading.Trim();
                    MO.AddRecord();
                }
                else if (MyArr[i].StartsWith("Q|"))
                {
                    // Query record: component 1 of field 2 is the requested code; the order reply
                    // is started and parsing stops.
                    Lab = MyArr[i].Split('|')[2].Split('^')[1].Trim();
                    sendMachineParam(Lab);
                    break;
                }
            }
            // Collected rows are written in one Insert, and only if at least one result record was
            // parsed.
            if (MO.dtRecord.Rows.Count > 0)
            {
                MO.Insert();
            }
        }
        catch (Exception ex)
        {
            // Any exception, such as a short record missing a field, ends parsing and skips the
            // write; it is logged under the Error prefix.
            new DataLog() { strPrefix = "Error" }.GeneralLog(ex.GetBaseException().ToString());
        }
    }
    /// <summary>
    /// Builds an order for the requested code from the select_MachineOrder rows and starts the
    /// transfer by sending ENQ; the frames themselves go out from port_DataReceived as each ACK
    /// arrives.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        _RequestCode = RequestCode;
        string pname, PatientID, age, sex;
        PatientID = age = sex = pname = "";
        DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + MySqlHelper.EscapeString(RequestCode) + "','') ");
        StringBuilder sbData = new StringBuilder();
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < dt.Rows.Count; i++)
        {
            if (dt.Rows.Count - 1 != i)
            {
                // Tests are joined with a backslash, so rows A1 and B2 give ^^^A1^\^^^B2^; no rows
                // leave the test field empty.
                sb.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^\\");

            }
            else
            {
                sb.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^");
            }
            pname = dt.Rows[i]["Pname"].ToString();
            PatientID = dt.Rows[i]["PatientID"].ToString();
            age = dt.Rows[i]["Age"].ToString();
            sex = dt.Rows[i]["Gender"].ToString();
        }
        sbData.Append("H|`^&||||||||||P|E 1394-97|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r");
        sbData.Append("P|1|" + RequestCode + "|" + RequestCode + "|||||||||||||||||||||||||||||\r");
        // Sample O record: O|1|5762^01||^^^BC^BloodCulture^POSCOMBO|R|19890501530|198905020700|||456^Marlowe|N|||198905021130|BL^Blood|123^Dr.Penrose||||||||Instrument#1|||ERR|N
        sbData.Append("O|1|" + RequestCode + "||" + sb.ToString() + "|R||||||N||||||||||||||Q\r");
        sbData.Append("");
        sbData.Append("L|1|N\r");
        sendData = sbData.ToString();
        new DataLog() { strPrefix = "Order" }.GeneralLog(sendData);
        // Frame numbering restarts at 1, and isTransfer is set before ENQ is written, so the
        // analyzer's ACK is routed to the frame sender.
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] Data = Util.HexStringToByteArray("05");
        port.Write(Data, 0, Data.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] Data = Util.HexStringToByteArray("06");
        port.Write(Data, 0, Data.Length);
    }

}
