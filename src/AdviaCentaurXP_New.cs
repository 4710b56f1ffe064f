/*
 * Runs a two-way serial link with the instrument, using the ASCII control bytes ENQ (05), STX
 * (02), ETB (23), ETX (03), EOT (04) and ACK (06). Each read is turned into space-separated hex
 * text and gathered in msg until it forms a control byte or a frame ending in CR LF; it is then
 * appended to MsgData. A session that opens with 05 and closes with 04 goes to Insert, which
 * stores the results and answers query records through sendMachineParam. sendMachineParam only
 * sends ENQ and fills sendData; getData sends one frame for each ACK while isTransfer is set, and
 * queries that arrive during a transfer wait in pendingRequests.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Data.OleDb;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Text.RegularExpressions;
using System.IO;
using MySql.Data.MySqlClient;
using System.Timers;
using System.Collections.Generic;
public class AdviaCentaurXP_New
{
    public string RacNo;
    public string Pos;
    /// <summary>
    /// This placeholder is replaced in load by GlobalData.comPort, so every write in this class
    /// goes to that shared port.
    /// </summary>
    SerialPort port = new SerialPort();
    private System.Timers.Timer timer1 = new System.Timers.Timer();

    /// <summary>
    /// Must run before any traffic: it reads the Machine setting used to name parameters, opens the
    /// shared port and attaches the receive handler.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += port_DataReceived;
    }

    /// <summary>
    /// Hex text of a frame that is still incomplete; it is kept across reads until one of the
    /// branches below matches it and clears it.
    /// </summary>
    string msg = "";
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        getData();
    }

    /// <summary>
    /// Reads whatever bytes are waiting, classifies the buffered hex text, acknowledges the
    /// instrument, advances any outgoing transfer and, once a session is complete, hands it to
    /// Insert.
    /// </summary>
    private void getData()
    {
        if (port.IsOpen == true)
        {
            int Bytes = port.BytesToRead;
            byte[] comBuffer = new byte[Bytes];

            port.Read(comBuffer, 0, Bytes);

            // A read that yields no bytes gives empty text and skips all processing, so buffers
            // and the transfer state stay as they were.
            string msg_RecordCheck = Util.ByteArrayToHexString(comBuffer).Trim();
            if (msg_RecordCheck != "")
            {
                msg = msg.Trim() + " " + msg_RecordCheck.Trim();
                msg = msg.Trim();
                dlMsgLog.GeneralLog("AdviaCentaurXP:".PadLeft(15, ' ') + Util.HexString2Ascii(msg_RecordCheck));
                if (msg == "05")
                {
                    MsgData += " " + msg;
                    msg = "";
                    SendACK();
                }
                else if (msg == "04 05")
                {
                    // EOT and a new ENQ arrived in one read; both are acknowledged together and
                    // added to the session text.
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
                else if (msg.StartsWith("05 02") && msg.EndsWith("0D 0A"))
                {
                    // ENQ and the first frame arrived in one read; they are taken as a unit so the
                    // session text still begins with 05.
                    MsgData += " " + msg;
                    msg = "";
                    SendACK();
                }

                // Runs after the chain above, which has already emptied msg on a match, so this
                // only catches frame tails that none of those branches accepted, such as a buffer
                // that starts with some other byte.
                if (msg.EndsWith("0D 0A"))
                {
                    MsgData += " " + msg;
                    msg = "";
                    SendACK();
                }
                else if (msg.Contains("04"))
                {
                    MsgData += " " + msg;
                    msg = "";
                    // The closing ACK is withheld when the session holds a query record (Q|);
                    // Insert will then start the host's own ENQ to send the order.
                    if (!Util.HexString2Ascii(MsgData.Trim()).Contains("Q|"))
                    {
                        SendACK();
                    }
                    
                }
                else if (msg.Contains("06"))
                {
                    // An ACK from the instrument means it is answering our transfer, so any
                    // partial inbound session is discarded.
                    msg = "";
                    MsgData = "";
                }

                MsgData = MsgData.Trim();

                if (isTransfer == true)
                {
                    if (msg_RecordCheck == "06")
                    {
                        // An ACK after the last frame ends the transfer with EOT and frees the
                        // link, so the next queued query, if there is one, starts its own ENQ.
                        if (sendData.Length == 0)
                        {
                            GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                            byte[] z1 = Util.HexStringToByteArray("04");
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                            port.Write(z1, 0, z1.Length);

                            isTransfer = false;
                            if (pendingRequests.Count > 0)
                            {
                                sendMachineParam(pendingRequests.Dequeue());
                            }
                        }
                        else
                        {
                            // Sends at most 240 characters per frame. Example: 300 characters of
                            // sendData give "1" plus 240 characters with ETB on the first ACK,
                            // then "2" plus 60 characters with ETX on the next ACK, then EOT on
                            // the one after.
                            if (sendData.Length > 240)
                            {
                                string dataSet = Prefix + sendData.Substring(0, 240);

                                Prefix++;

                                // The frame number shown to the instrument runs 1 to 7 and then
                                // wraps to 0.
                                if (Prefix > 7)
                                {
                                    Prefix = 0;
                                }
                                sendData = sendData.Substring(240);

                                // Intermediate frame: STX, number, text, ETB, then the checksum of
                                // everything from STX to ETB, then CR LF.
                                dataSet = Convert.ToChar(2).ToString() + dataSet + Convert.ToChar(23).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + dataSet + Convert.ToChar(23).ToString()) + "\r\n";

                                dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + dataSet);

                                GlobalData.DisplayDataReading(dataSet);

                                byte[] z = System.Text.Encoding.ASCII.GetBytes(dataSet);

                                port.Write(z, 0, z.Length);
                            }
                            else
                            {
                                string dataSet = Prefix + sendData;

                                Prefix++;

                                if (Prefix > 7)
                                {
                                    Prefix = 0;
                                }

                                // Final frame uses ETX instead of ETB and empties sendData, so the
                                // next ACK takes the EOT branch.
                                dataSet = Convert.ToChar(2).ToString() + dataSet + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + dataSet + Convert.ToChar(3).ToString()) + "\r\n";
                                GlobalData.DisplayDataReading(dataSet);

                                dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + dataSet);

                                byte[] z = System.Text.Encoding.ASCII.GetBytes(dataSet);
                                port.Write(z, 0, z.Length);
                                sendData = "";
                            }
                        }
                    }
                    else
                    {
                        // Any reply other than a lone ACK during a transfer aborts it with EOT,
                        // drops the unsent text and all queued queries, and resets the frame
                        // number.
                        byte[] z1 = Util.HexStringToByteArray("04");
                        port.Write(z1, 0, z1.Length);
                        isTransfer = false;
                        sendData = "";
                        Prefix = 1;
                        pendingRequests.Clear();
                    }
                }

                // A session must begin with ENQ; text that does not is thrown away, so a stray
                // frame cannot start one.
                if (MsgData.StartsWith("05") == false)
                {
                    MsgData = "";
                    msg = "";
                }

                if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
                {
                    // The QC log gets the session text with every 05 and 04 hex token removed.
                    GeneralLog(Util.HexString2Ascii(MsgData.Replace("05", "").Replace("04", "").Trim()));
                    GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                    Insert(MsgData);
                }
            }
        }
    }

    /// <summary>
    /// Turns one hex session into ASTM-style records, stores result values and answers queries. Any
    /// exception, such as a short frame or a record with too few fields, is written to an error log
    /// and the rest of the session is dropped.
    /// </summary>
    public void Insert(string Data)
    {
        MsgData = "";

        try
        {
            MsgData = "";

            // Removes the ENQ and EOT tokens before converting the hex back to text.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] sRecords = Regex.Split(Data, "\r\n");
            Data = "";
  
            // Each frame loses its first two characters (STX and frame number) and its last three
            // (ETX or ETB plus two checksum characters). Example: "<STX>1H|x<CR><ETX>AB" keeps
            // "H|x<CR>". The last split part, after the final CR LF, is skipped.
            for (int i = 0; i < sRecords.Length - 1; i++)
            {
                Data += sRecords[i].Substring(2, sRecords[i].Length - 5);
            }

            // Frame bodies are joined and split on CR, so a record cut at a 240-character frame
            // boundary comes back together.
            sRecords = Data.Split('\r');
            string order_id = "";

            Mac_Observation mac_observation = new Mac_Observation();

            for (int i = 0; i < sRecords.Length; i++)
            {
                if (sRecords[i] != "")
                {
                    if (sRecords[i].StartsWith("O|"))
                    {
                        // The order id is the first component of the third field and applies to
                        // every following R record until another O or Q record replaces it.
                        order_id = sRecords[i].Split('|')[2].Trim().Split('^')[0];
                    }
                    else if (sRecords[i].StartsWith("R|") && (sRecords[i].Split('|')[2].EndsWith("DOSE") || sRecords[i].Split('|')[2].EndsWith("INDX")))
                    {
                        // Only DOSE or INDX results are kept. Example: third field "^^^ABC/1^DOSE"
                        // and fourth field "4.2/x" give assay "ABC", reading "4.2" and Param
                        // Machine+"_ABC".
                        string assay = sRecords[i].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                        string reading = sRecords[i].Split('|')[3].Split('/')[0].Trim();

                        mac_observation.LabNo = order_id;
                        mac_observation.Machine = Machine;
                        mac_observation.Param = Machine + "_" + assay;
                        mac_observation.Suffix = "";
                        mac_observation.Reading = reading;

                        mac_observation.AddRecord();
                    }
                    else if (sRecords[i].StartsWith("Q|"))
                    {
                        // A query with an empty id field reuses the order id from an earlier O or
                        // Q record, or "" if there was none.
                        if (sRecords[i].Split('|')[2] != "")
                        {
                            order_id = sRecords[i].Split('|')[2].Split('^')[1].Trim();
                        }

                        // Parsing continues after a query, so several queries in one session each
                        // get a reply in turn.
                        sendMachineParam(order_id);
                    }
                }
            }
            // Rows are written only when at least one result was added, so a pure query session
            // stores nothing.
            if (mac_observation.dtRecord.Rows.Count > 0)
            {
                mac_observation.Insert();
            }
        }
        catch (Exception e)
        {
            DataLog logInsert = new DataLog();
            logInsert.strPrefix = "error";
            logInsert.GeneralLog(e.GetBaseException().ToString());
        }
    }

    /// <summary>
    /// Builds the reply to one query and starts the transfer with ENQ. If a transfer is already
    /// running, the code is queued and sent after that transfer's EOT.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        StringBuilder sb = new StringBuilder();
        StringBuilder sbAssayNo = new StringBuilder();
        if (isTransfer)
        {
            pendingRequests.Enqueue(RequestCode);
            return;
        }
        if (RequestCode != "")
        {
            _RequestCode = RequestCode;
            DataTable dt = GlobalData.getOrder(RequestCode);

            // Test codes are joined with the "\" repeat delimiter. Example: AssayNo rows A1 and A2
            // give "^^^A1^\^^^A2^".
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
            // With matching orders, the reply carries header, patient, order and terminator
            // records, each ending in CR.
            if (dt.Rows.Count > 0)
            {
                sb.Append("H|\\^&|||DORSARIO_LIS|||||LIS_ID||P||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r");
                sb.Append("P|1|||||||U\r");
                sb.Append("O|1|" + RequestCode + "||" + sbAssayNo.ToString() + "|R||||||||||||||||||||Q\r");
                sb.Append("L|1|F\r");
            }
            else
            {
                // No orders, or an empty request code, give only a header and a terminator with
                // code I.
                sb.Append("H|\\^&|||DORSARIO_LIS|||||LIS_ID||P||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r");
                sb.Append("L|1|I\r");
            }
        }
        else
        {
            sb.Append("H|\\^&|||DORSARIO_LIS|||||LIS_ID||P||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r");
            sb.Append("L|1|I\r");
        }

        sendData = sb.ToString();
        dlMsgLog.strPrefix = "Order";
        dlMsgLog.GeneralLog(sendData);

        // Only ENQ is sent here; the frames follow one per ACK in getData, starting at frame
        // number 1.
        Prefix = 1;
        isTransfer = true;

        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] z = Util.HexStringToByteArray("05");
        port.Write(z, 0, z.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }

    string _RequestCode = "";
    DataLog dlMsgLog = new DataLog();

    /// <summary>
    /// Appends a line to a dated file named yyyyMMdd_QC.txt under DataLog, creating the folder and
    /// file when needed, but only when the CreateLog setting is "1". Any I/O error is ignored.
    /// </summary>
    public void GeneralLog(string exp)
    {
        try
        {
            if (Util.getApp("CreateLog") == "1")
            {
                if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/DataLog"))
                    Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/DataLog");

                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "/DataLog/" + System.DateTime.Now.ToString("yyyyMMdd") + "_QC.txt"))
                {
                    StreamWriter sw = File.AppendText(AppDomain.CurrentDomain.BaseDirectory + "/DataLog/" + System.DateTime.Now.ToString("yyyyMMdd") + "_QC.txt");
                    sw.WriteLine(exp);
                    sw.Close();
                    sw.Dispose();
                }
                else
                {
                    FileStream fs = File.Create(AppDomain.CurrentDomain.BaseDirectory + "/DataLog/" + System.DateTime.Now.ToString("yyyyMMdd") + "_QC.txt");

                    StreamWriter sw = new StreamWriter(fs);
                    sw.WriteLine(exp);
                    sw.Close();
                    sw.Dispose();
                    fs.Close();
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Sends a single ACK byte and logs it as host output.
    /// </summary>
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] socket_send = Util.HexStringToByteArray("06");
        port.Write(socket_send, 0, socket_send.Length);
    }

    string Machine = "";
    /// <summary>
    /// Text still to be framed and sent; it is emptied after the final frame or when a transfer is
    /// aborted.
    /// </summary>
    string sendData = "";
    /// <summary>
    /// True from the ENQ in sendMachineParam until EOT is sent; while true, replies from the
    /// instrument drive the frame sending.
    /// </summary>
    bool isTransfer = false;
    /// <summary>
    /// Request codes that arrived during a transfer, taken one at a time after each EOT.
    /// </summary>
    Queue<string> pendingRequests = new Queue<string>();
    int Prefix = 1;
    /// <summary>
    /// Hex text of the current inbound session, from its ENQ up to and including its EOT.
    /// </summary>
    string MsgData = "";
}
