/*
 * Talks to an instrument over the shared serial port using ASTM-style framing. Incoming bytes
 * arrive as hex text. Each ENQ (05), full frame or EOT (04) is acknowledged and added to the
 * current message, and a message that runs from ENQ to EOT is parsed in Insert. Result records are
 * stored through Mac_Observation. A query record instead makes SendMachineParam look up the
 * sample's orders and open a host transfer with ENQ. port_DataReceived then sends the frames of
 * that reply, one per ACK from the instrument; it shares msg, MsgData, sendData, Prefix and
 * isTransfer with the other methods. load must run first so that port refers to GlobalData.comPort
 * and the handler is attached.
 */
using DataServer;
using System;
using System.Data;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO.Ports;
using MySql.Data.MySqlClient;
using System.Text;
using System.Text.RegularExpressions;


public class CobasE411_Star
{
    /// <summary>
    /// Replaced by GlobalData.comPort in load.
    /// </summary>
    SerialPort port = new SerialPort();
    /// <summary>
    /// Hex text of bytes received but not yet recognised as an ENQ, a full frame, an EOT or an ACK.
    /// </summary>
    string msg = "";
    string Machine = "";
    /// <summary>
    /// Order text still to be sent; it loses 240 characters per intermediate frame and is emptied
    /// by the final one.
    /// </summary>
    string sendData = "";
    /// <summary>
    /// True from the ENQ sent by SendMachineParam until the EOT that ends the host transfer.
    /// </summary>
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// Frame number put in front of each outgoing frame; it runs 1 to 7, then 0, and is reset to 1
    /// for every new transfer.
    /// </summary>
    int Prefix = 1;
    /// <summary>
    /// Pieces of the current incoming message from the ENQ onward; passed to Insert once it also
    /// ends with the EOT.
    /// </summary>
    string MsgData = "";
    /// <summary>
    /// Rack and position from the last query record, copied into the order reply.
    /// </summary>
    public string RacNo, Pos;
    /// <summary>
    /// Value written into the order record, chosen in SendMachineParam from the request code.
    /// </summary>
    int sampletype;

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
        if (port.IsOpen)
        {
            // Reads every byte buffered so far. A frame can arrive over several events, so the hex
            // text is appended to msg until it forms a recognisable unit.
            int byte_count = port.BytesToRead;
            byte[] msgByteArray = new byte[byte_count];
            port.Read(msgByteArray, 0, byte_count);
            string data = Util.ByteArrayToHexString(msgByteArray).Trim();
            msg = msg.Trim() + " " + data.Trim();
            msg = msg.Trim();
            GlobalData.DisplayData(data);
            dlMsgLog.GeneralLog("CobasE411:".PadLeft(15, ' ') + Util.HexString2Ascii(data));
            // A lone ENQ opens a message. Each recognised unit is moved into MsgData and
            // acknowledged so the instrument sends the next one.
            if (msg == "05")
            {
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("02") && msg.EndsWith("0D 0A" ))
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
                msg = "";
                MsgData = "";
            }


            MsgData = MsgData.Trim();
            // Host side of the transfer: each reply that is exactly one ACK releases the next
            // frame.
            if (isTransfer)
            {
                if (data.Trim() == "06")
                {
                    // Nothing left to send, so EOT closes the transfer.
                    if (sendData.Length==0)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] transferACK = Util.HexStringToByteArray("04");
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(transferACK, 0, transferACK.Length);
                        isTransfer = false;
                    }
                    else if (sendData.Length>240)
                    { 
                        string data_order = Prefix + sendData.Substring(0, 240);
                        Prefix++;
                        // After frame 7 the next number is 0, then 1.
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }
                        sendData = sendData.Substring(240);
                        // Util.computeCheckSum is given the STX, frame number, text and ETB as
                        // built here.
                        data_order = Convert.ToChar(2) + data_order + Convert.ToChar(23) + Util.computeCheckSum(Convert.ToChar(2) + data_order + Convert.ToChar(23)) + "\r\n";

                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + data_order);

                        GlobalData.DisplayDataReading(data_order);


                        byte[] SendbyteArray = Encoding.ASCII.GetBytes(data_order);
                        port.Write(SendbyteArray, 0, SendbyteArray.Length);


                    }
                    else
                    {

                        // The last piece goes out with ETX (3), and sendData is emptied so that
                        // the next ACK sends EOT.
                        string data_order = Prefix + sendData;
                        Prefix++;
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }

                        data_order = Convert.ToChar(2) + data_order + Convert.ToChar(3) + Util.computeCheckSum(Convert.ToChar(2) + data_order + Convert.ToChar(3)) + "\r\n";
                        GlobalData.DisplayDataReading(data_order);
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + data_order);
                        byte[] SendbyteArray = Encoding.ASCII.GetBytes(data_order);
                        port.Write(SendbyteArray, 0, SendbyteArray.Length);
                        sendData = "";
                    }

                }
                else
                {
                    // Any reply other than a lone ACK ends the transfer with EOT and drops the
                    // unsent text.
                    byte[] transferACK = Util.HexStringToByteArray("04");
                    port.Write(transferACK, 0, transferACK.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                }



            }


            // Input that does not belong to a message begun with ENQ is thrown away.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }

            // A message is complete once it reaches EOT; Insert empties MsgData itself.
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
            // The ENQ and EOT codes are removed from the hex text before it is converted to ASCII.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);

            // Each frame ends with CR LF; the loop bound skips the element after the last CR LF.
            string[] readLine = Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < readLine.Length - 1; i++)
            {
                // Drops the STX and frame number at the front and the end code plus two checksum
                // characters at the back, so frames split at an ETB join back into whole records.
                Data += readLine[i].Substring(2, readLine[i].Length - 5);
            }
            readLine = Data.Split('\r');

            string LabNo = "", dtentry = "";
            // One Mac_Observation collects every result of the message. They are stored together
            // after the loop, so a failure part way through stores none of them.
            Mac_Observation m = new Mac_Observation();
            for (int i = 0; i < readLine.Length; i++)
            {
                if (readLine[i].StartsWith("O|"))
                {
                    // Field 2 holds the lab number and field 22 the result time. The current time
                    // is used when that field is blank or the record has fewer fields.
                    LabNo = readLine[i].Split('|')[2].Trim();

                    try
                    {

                        dtentry = readLine[i].Split('|')[22].Trim();

                        if (string.IsNullOrEmpty(dtentry))
                            dtentry = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayData(ex.Message);
                        dtentry = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                }

                else if (readLine[i].StartsWith("R|"))
                {
                    // The assay number is component 3 of field 2, up to the first '/'; for
                    // example, a field "^^^123/1" gives 123.
                    string assayNo = readLine[i].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                    string Reading = readLine[i].Split('|')[3].Split('/')[0].Trim();
                    m.LabNo = LabNo;
                    m.dtentry = dtentry;
                    m.Machine = Machine;
                    // Param joins machine name and assay number; for example, Machine "M1" and
                    // assay 123 give "M1_123".
                    m.Param = Machine + "_" + assayNo;
                    m.Suffix = "";
                    m.Reading = Reading;
                    m.AddRecord();
                }
                else if (readLine[i].StartsWith("Q|"))
                {
                    // Components 2, 3 and 5 of field 2 give lab number, rack and position; for
                    // example, "^^12345^RK01^0^3" gives 12345, RK01 and 3. The reply starts at
                    // once and the rest of the message is not read.
                    LabNo = readLine[i].Split('|')[2].Split('^')[2].Trim();
                    RacNo = readLine[i].Split('|')[2].Split('^')[3].Trim();
                    Pos = readLine[i].Split('|')[2].Split('^')[5].Trim();
                    SendMachineParam(LabNo);
                    break;
                }
            }

            if (m.dtRecord.Rows.Count > 0)
            {
                // Written only when at least one result record was found.
                m.Insert();
            }

        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so they do not escape the port handler.
            new DataLog() { strPrefix = "Error" }.GeneralLog(ex.GetBaseException().ToString());
        }
    }
    public void SendMachineParam(string RequestCode)
    {
        _RequestCode = RequestCode;
        // A code containing "EE" puts 5 into the order record; any other code puts 1.
        if (RequestCode.Contains("EE"))
        {
            sampletype = 5;
        }
        else
        {
            sampletype = 1;
        }

        // The stored procedure returns the assays to order; both values are escaped before being
        // placed in the call text.
        string query = ("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine ?? "") + "','" + MySqlHelper.EscapeString(RequestCode) + "','') ");

        DataTable dtOrder = Util_local.getDT(query);
        StringBuilder sb = new StringBuilder();
        StringBuilder sb1 = new StringBuilder();

        for (int i = 0; i < dtOrder.Rows.Count; i++)
        {
            // Assays are joined with the repeat delimiter; for example, 10 and 20 give
            // "^^^10^\^^^20^". With no rows the test field is left empty.
            if (!(dtOrder.Rows.Count - 1 == i))
            {
                sb1.Append("^^^" + dtOrder.Rows[i]["AssayNo"].ToString() + "^\\");
            }
            else
            {
                sb1.Append("^^^" + dtOrder.Rows[i]["AssayNo"].ToString() + "^");
            }

        }
        // Records end with CR; port_DataReceived cuts this text into frames of at most 240
        // characters.
        sb.Append("H|\\^&*|||cobas-e411^1||||||TSDWN^REPLY|||\r");

        sb.Append("P|1\r");
        sb.Append("O|1|" + RequestCode + "|" + RacNo + "^0^" + Pos + "^^S1^SC|" + sb1.ToString() + "|R||||||A||||" +
            sampletype+"||||||||||O\r");
        sb.Append("L|1|N\r");
        sendData = sb.ToString();
        new DataLog() { strPrefix = "Order" }.GeneralLog(sendData);
        // Frame numbering restarts at 1. isTransfer is set before the ENQ so that the instrument's
        // ACK is taken as the go-ahead for the first frame.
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
