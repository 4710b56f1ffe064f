/*
 * Runs the same serial protocol with the instrument as a simpler variant: reads become hex text,
 * and a session from ENQ to EOT goes to Insert, which saves DOSE and INDX results and answers the
 * first query record. The reply comes from a select_MachineOrder database call, and its frames are
 * sent one per ACK while isTransfer is set. No queue is kept; a new sendMachineParam call replaces
 * sendData and restarts the transfer with a fresh ENQ. load must run first to bind the shared port
 * and the handler.
 */
using DataServer;
using System;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Data.OleDb;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;

public class AdviaCentaurXP_TORBENIA
{
    public string RacNo;
    public string Pos;
    SerialPort port = new SerialPort();

    /// <summary>
    /// Reads the Machine setting, opens the shared port and attaches the receive handler; no data
    /// is handled before this.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += port_DataReceived;
    }
    string msg = "";
    /// <summary>
    /// Unlike the other handler, this one does not skip empty reads; the abort branch below checks
    /// length itself.
    /// </summary>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen == true)
        {
            int Bytes = port.BytesToRead;
            byte[] comBuffer = new byte[Bytes];

            port.Read(comBuffer, 0, Bytes);

            string msg_RecordCheck = Util.ByteArrayToHexString(comBuffer).Trim();

            msg = msg.Trim() + " " + msg_RecordCheck.Trim();
            msg = msg.Trim();
            dlMsgLog.GeneralLog("AdviaCentaurXP:".PadLeft(15, ' ') + Util.HexString2Ascii(msg_RecordCheck));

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
                // Any buffer that starts with EOT is acknowledged and closes the session text.
                MsgData += " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.Contains("06"))
            {
                msg = "";
                MsgData = "";
            }

            MsgData = MsgData.Trim();

            if (isTransfer == true)
            {
                if (msg_RecordCheck == "06")
                {
                    if (sendData.Length == 0)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] z = Util.HexStringToByteArray("04");
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(z, 0, z.Length);

                        isTransfer = false;
                    }
                    else
                    {
                        // Splits the text into frames of at most 240 characters: ETB on the middle
                        // frames, ETX on the last one; frame numbers run 1 to 7 and wrap to 0.
                        if (sendData.Length > 240)
                        {
                            string dataSet = Prefix + sendData.Substring(0, 240);

                            Prefix++;

                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }
                            sendData = sendData.Substring(240);

                            dataSet = Convert.ToChar(2).ToString() + dataSet + Convert.ToChar(23).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + dataSet + Convert.ToChar(23).ToString()) + "\r\n";

                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + dataSet);

                            GlobalData.DisplayDataReading(dataSet);

                            byte[] socket_send = System.Text.Encoding.ASCII.GetBytes(dataSet);

                            port.Write(socket_send, 0, socket_send.Length);
                        }
                        else
                        {
                            string dataSet = Prefix + sendData;

                            Prefix++;

                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }

                            dataSet = Convert.ToChar(2).ToString() + dataSet + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + dataSet + Convert.ToChar(3).ToString()) + "\r\n";
                            GlobalData.DisplayDataReading(dataSet);

                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + dataSet);

                            byte[] socket_send = System.Text.Encoding.ASCII.GetBytes(dataSet);
                            port.Write(socket_send, 0, socket_send.Length);
                            sendData = "";
                        }
                    }
                }
                else if (msg_RecordCheck.Length > 0)
                {
                    // Only a non-empty reply other than a lone ACK aborts the transfer with EOT
                    // and resets its state.
                    byte[] z = Util.HexStringToByteArray("04");
                    port.Write(z, 0, z.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                }
            }

            // Text that does not start with ENQ is discarded, so a session begins only at 05.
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

    /// <summary>
    /// Removes the ENQ and EOT tokens, strips each frame's STX, number, terminator and checksum,
    /// then splits the rest on CR into records. Errors are written to an Error log.
    /// </summary>
    public void Insert(string Data)
    {
        try
        {

            MsgData = "";

            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] sRecords = Regex.Split(Data, "\r\n");
            Data = "";

            // The last split part, after the final CR LF, is not a frame and is skipped.
            for (int i = 0; i < sRecords.Length - 1; i++)
            {
                Data += sRecords[i].Substring(2, sRecords[i].Length - 5);
            }

            sRecords = Data.Split('\r');
            string order_id = "";

            Mac_Observation mac_observation = new Mac_Observation();

            for (int i = 0; i < sRecords.Length; i++)
            {
                if (sRecords[i].StartsWith("O|"))
                {
                    order_id = "";
                    // The order id is the first component of field three, trimmed, and is used for
                    // later R records.
                    order_id = sRecords[i].Split('|')[2].Trim().Split('^')[0].Trim();
                }
                else if (sRecords[i].StartsWith("R|") && (sRecords[i].Split('|')[2].EndsWith("DOSE") || sRecords[i].Split('|')[2].EndsWith("INDX")))
                {
                    // No "/" split here. Example: fourth field "4.2" and assay component "ABC"
                    // give reading "4.2" and Param Machine+"_ABC".
                    string assay = sRecords[i].Split('|')[2].Split('^')[3].Trim();
                    string reading = sRecords[i].Split('|')[3].Trim();

                    mac_observation.LabNo = order_id;
                    mac_observation.Machine = Machine;
                    mac_observation.Param = Machine + "_" + assay;
                    mac_observation.Suffix = "";
                    mac_observation.Reading = reading;

                    mac_observation.AddRecord();
                }
                else if (sRecords[i].StartsWith("Q|"))
                {
                    // The query id is the second component of field three; an empty field makes
                    // that index fail and ends in the error log.
                    order_id = sRecords[i].Split('|')[2].Split('^')[1].Trim();
                    sendMachineParam(order_id);
                    // Parsing stops at the first query, so later records in the same session are
                    // not read and results gathered before it are still saved.
                    break;
                }
            }
            if (mac_observation.dtRecord.Rows.Count > 0)
            {
                mac_observation.Insert();
            }
        }
        catch (Exception e)
        {
            DataLog logInsert = new DataLog();
            logInsert.strPrefix = "Error";
            logInsert.GeneralLog(e.GetBaseException().ToString());
        }
    }


    string _RequestCode = "";
    DataLog dlMsgLog = new DataLog();
    /// <summary>
    /// Fetches the assays ordered for this code on this machine and builds the full reply, even
    /// when no rows are found, then sends ENQ.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        _RequestCode = RequestCode;
        // The request code is escaped with MySqlHelper before being placed in the CALL text.
        DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + MySqlHelper.EscapeString(RequestCode) + "','') ");
        StringBuilder sb = new StringBuilder();
        StringBuilder sbAssayNo = new StringBuilder();
        // Rows A1 and A2 become "^^^A1^\^^^A2^"; with no rows the field is empty.
        for (int i = 0; i < dt.Rows.Count; i++)
        {
            if (dt.Rows.Count - 1 != i)
            {
                sbAssayNo.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^\\");
            }
            else
            {
                sbAssayNo.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^");
            }
        }
        // These records end in CR LF, with an N terminator record.
        sb.Append("H|\\^&\r\n");
        sb.Append("P|1|||||||U\r\n");
        sb.Append("O|1|" + RequestCode + "||" + sbAssayNo.ToString() + "|R||||||||||||||||||||Q\r\n");
        sb.Append("L|1|N\r\n");

        sendData = sb.ToString();

        DataLog orderLog = new DataLog();
        orderLog.strPrefix = "LISORDER";
        orderLog.GeneralLog(sendData);

        // Restarts numbering at 1 and turns on transfer mode; getData sends the frames as ACKs
        // arrive.
        Prefix = 1;
        isTransfer = true;

        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] z = Util.HexStringToByteArray("05");
        port.Write(z, 0, z.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }



    /// <summary>
    /// Writes a single ACK byte to the instrument and logs it.
    /// </summary>
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] socket_send = Util.HexStringToByteArray("06");
        port.Write(socket_send, 0, socket_send.Length);
    }

    string Machine = "";
    /// <summary>
    /// The outbound text still to be framed; it is emptied after the final frame or when a transfer
    /// is aborted.
    /// </summary>
    string sendData = "";
    bool isTransfer = false;
    int Prefix = 1;
    string MsgData = "";
}
