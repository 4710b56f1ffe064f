/*
 * Serves an analyzer over TCP with the ASTM low-level protocol. load starts an accept loop, and
 * HandleClientComm on each client thread collects bytes, acknowledges ENQ and frames, and hands a
 * finished ENQ…EOT transmission to Insert. Insert takes the result time from the header, stores
 * DOSE results and COV2G INDX results through Mac_Observation, and answers a query record by
 * calling sendMachineParam. That method puts the whole order message into sendData and writes ENQ,
 * and each later ACK sends up to 240 characters as one frame until EOT.
 */
using DataServer;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Data;
using MySql.Data.MySqlClient;

/// <summary>
/// TCP ASTM server for one analyzer. Every accepted client gets its own thread, and clientStream,
/// msg and the transfer state are kept per client thread, so each client gets its own replies.
/// </summary>
public class Atelica_Astm
{
    DataLog dlll = new DataLog();
    DataLog dl = new DataLog();

    private TcpListener tcpListener;
    private Thread listenThread;
    private ASCIIEncoding encoder;
    private TcpClient client;
    [ThreadStatic]
    private static NetworkStream clientStream;
    [ThreadStatic]
    private static string msg;
    string Machine = "";

    [ThreadStatic]
    private static bool isTransfer;
    private string _RequestCode = "";
    [ThreadStatic]
    private static string sendData;
    /// <summary>
    /// Frame number of the next outgoing frame, counting up to 7 and then wrapping to 0. It is 0 on
    /// a new thread until sendMachineParam sets it to 1.
    /// </summary>
    [ThreadStatic]
    private static int Prefix;
    string LastMsg = "";
    [ThreadStatic]
    private static string rec_msg;
    DataTable dtList = new DataTable();

    /// <summary>
    /// Reads the machine name and TCP port from configuration and starts the accept thread; a
    /// failure is logged and rethrown.
    /// </summary>
    public void load()
    {
        try
        {
            Machine = Util.getApp("Machine");
            dlll.strPrefix = "Trace";
            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now.ToString());
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
            throw ex;
        }
    }

    private void ListenForClients()
    {
        // Blocks in AcceptTcpClient forever, and each connection gets a new thread running
        // HandleClientComm.
        tcpListener.Start();
        while (true)
        {
            //blocks until a client has connected to the server
            TcpClient localClient = this.tcpListener.AcceptTcpClient();
            //create a thread to handle communication
            //with connected client
            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            clientThread.Start(localClient);
        }
    }

    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        clientStream = tcpClient.GetStream();
        byte[] message = new byte[tcpClient.ReceiveBufferSize];
        while (true)
        {
            int bytesRead = 0;

            try
            {
                bytesRead = clientStream.Read(message, 0, 4096);
            }
            catch
            {
                break;
                //a socket error has occured 
            }
            // Zero bytes means the client closed the connection, which ends this thread's loop.
            if (bytesRead == 0)
            {
                break;
            }
            try
            {
                encoder = new ASCIIEncoding();
                Debug.WriteLine(encoder.GetString(message, 0, bytesRead));
                // The hex text is cut at the first 00, dropping the zero-filled rest of the
                // buffer; the buffer is then replaced so old bytes cannot trail a shorter read.
                string data = Util.ByteArrayToHexString(message);
                int index = data.IndexOf("00");
                if (index == -1)
                {
                    index = data.Length;
                }
                data = data.Substring(0, index).Trim();
                message = new byte[4096];
                GlobalData.DisplayData(data);
                GlobalData.DisplayDataReading((Util.HexString2Ascii(data)));
                rec_msg = data;

                // PadLeft applies to the label only, so the timestamp is put in front unpadded.
                dlll.GeneralLog(DateTime.Now + " XPT:".PadLeft(15, ' ') + Util.HexString2Ascii(data));

                if (isTransfer)
                {
                    if (rec_msg == "06")
                    {
                        // An ACK with nothing left to send gets EOT, which ends the transfer.
                        if (sendData.Length == 0)
                        {
                            sendMsg(clientStream, Convert.ToChar(4).ToString());
                            isTransfer = false;
                            dtList = new DataTable();
                            LastMsg = "";
                        }
                        else if (sendData.Length > 240)
                        {

                            // Messages over 240 characters go out in 240-character ETB frames. A
                            // 300-character message gives frame 1 with 240 characters, then frame
                            // 2 with the last 60 and ETX, and the next ACK brings EOT.
                            string senddata = Prefix + sendData.Substring(0, 240);
                            Prefix++;
                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }
                            sendData = sendData.Substring(240);
                            // The checksum covers STX, frame number, text and ETB, and CR LF
                            // follows it.
                            senddata = Convert.ToChar(2).ToString() + senddata + Convert.ToChar(23).ToString() +
                                Util.computeCheckSum(Convert.ToChar(2).ToString() + senddata + Convert.ToChar(23).ToString()) + "\r\n";
                            sendMsg(clientStream, senddata);
                        }
                        else
                        {

                            string senddata = Prefix + sendData;
                            Prefix++;
                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }
                            senddata = Convert.ToChar(2).ToString() + senddata + Convert.ToChar(3).ToString() +
                                Util.computeCheckSum(Convert.ToChar(2).ToString() + senddata + Convert.ToChar(3).ToString()) + "\r\n";
                            sendMsg(clientStream, senddata);
                            // Emptying sendData makes the next ACK end the transfer.
                            sendData = "";
                        }
                    }
                    else
                    {
                        // Anything other than ACK during a transfer ends it with EOT and discards
                        // the text not yet sent.
                        sendMsg(clientStream, Convert.ToChar(4).ToString());
                        GlobalData.DisplayData("Nak");
                        isTransfer = false;
                        sendData = "";
                        Prefix = 1;
                        LastMsg = "";
                    }
                }

                LastMsg = rec_msg;
                if (LastMsg == "06")
                    LastMsg = "";

                // ENQ and reads ending in LF, which are complete frames, are acknowledged.
                if (rec_msg.StartsWith("05") || rec_msg.EndsWith("0A"))
                {
                    dl.strPrefix = "log";
                    sendAck(clientStream);
                }
                msg = msg + " " + data;
                msg = msg.Trim();

                // Only text beginning with ENQ is collected; anything else, such as an ACK, resets
                // msg.
                if (!msg.StartsWith("05"))
                {
                    msg = "";
                }
                // A transmission running from ENQ to EOT is logged as hex and parsed.
                if (msg.StartsWith("05") && msg.EndsWith("04"))
                {
                    DataLog dlData = new DataLog();
                    dlData.strPrefix = "Hexdata";
                    dlData.GeneralLog(msg);
                    Insert(msg);
                    msg = "";
                }
            }
            catch (Exception ex)
            {
                DataLog dldata = new DataLog();
                dldata.GeneralLog(ex.Message);
            }
        }
    }
    private void sendAck(NetworkStream clientStream)
    {
        dlll.GeneralLog(DateTime.Now + " Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] buffer = encoder.GetBytes(Convert.ToChar(6).ToString());
        clientStream.Write(buffer, 0, buffer.Length);
    }

    private void sendMsg(NetworkStream clientStream, string msg)
    {
        GlobalData.DisplayDataReading((msg));
        dlll.GeneralLog(DateTime.Now + " Host:".PadLeft(15, ' ') + msg);
        byte[] buffer = encoder.GetBytes(msg);
        clientStream.Write(buffer, 0, buffer.Length);
    }

    /// <summary>
    /// Parses one ENQ…EOT transmission from hex and stores its DOSE and COV2G INDX results; msg is
    /// cleared first.
    /// </summary>
    public void Insert(string Data)
    {
        msg = "";

        try
        {
            Data = Util.HexString2Ascii(Data);
            string[] records = Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < records.Length - 1; i++)
            {
                // Each CR LF frame loses two leading characters (STX and the frame number) and
                // three trailing ones (ETX or ETB and the two checksum characters). The first
                // frame still starts with ENQ, so only ENQ and STX are removed and its frame digit
                // stays in front of H|.
                Data += records[i].Substring(2, records[i].Length - 5);
            }
            records = Data.Split(new char[] { '\r' });
            string SID = "";
            string resultdtentry = "";
            Machine = Util.getApp("Machine");
            Mac_Observation OBX = new Mac_Observation();
            // The last element, the empty text after the final CR, is skipped.
            for (int i = 0; i < records.Length - 1; i++)
            {
                try
                {
                    if (records[i].StartsWith("O|"))
                    {
                        // The first component of field 2 is the specimen ID, so O|1|S100^x gives
                        // S100.
                        SID = records[i].Split(new char[] { '|' })[2].Split(new char[] { '^' })[0].Trim();

                    }
                    else if (records[i].StartsWith("R|") && records[i].Contains("DOSE"))
                    {

                        // A result record containing DOSE is stored with the machine name, an
                        // underscore and component 3 of field 2 as parameter, and with the
                        // untrimmed field 3 as reading.
                        string param = records[i].Split(new char[] { '|' })[2].Split(new char[] { '^' })[3].Trim();
                        string reading = records[i].Split(new char[] { '|' })[3];
                        OBX.LabNo = SID;
                        OBX.Param = Machine + "_" + param;
                        OBX.Machine = Machine;
                        OBX.Reading = reading;
                        // resultdtentry comes from the header and stays empty when no UIW_LIS
                        // header came before the result.
                        OBX.dtentry = resultdtentry;
                        // A row is added only with a specimen ID and a reading other than ----.
                        if (SID != "")
                        {
                            if (OBX.Reading != "----")
                            {
                                OBX.AddRecord();
                            }
                        }
                    }
                    else if (records[i].StartsWith("R|") && records[i].Contains("COV2G") && records[i].Contains("INDX"))
                    {
                        // COV2G index results are stored the same way; a record that holds both
                        // DOSE and COV2G INDX takes the DOSE branch.
                        string param = records[i].Split(new char[] { '|' })[2].Split(new char[] { '^' })[3].Trim();
                        string reading = records[i].Split(new char[] { '|' })[3];
                        OBX.LabNo = SID;
                        OBX.Param = Machine + "_" + param;
                        OBX.Machine = Machine;
                        OBX.Reading = reading;
                        OBX.dtentry = resultdtentry;
                        if (SID != "")
                        {
                            if (OBX.Reading != "----")
                            {
                                OBX.AddRecord();
                            }
                        }
                    }
                    else if (records[i].StartsWith("Q|"))
                    {
                        // Component 1 of field 2 is the sample code; the reply starts at once, and
                        // later records in this transmission are skipped.
                        SID = records[i].Split(new char[] { '|' })[2].Split(new char[] { '^' })[1].Trim();
                        sendMachineParam(SID.Trim());
                        break;
                    }

                    else if (records[i].Contains("H|") && records[i].Contains("UIW_LIS"))
                    {
                        try
                        {
                            // Contains rather than StartsWith also matches the first frame's
                            // header, which keeps its frame digit. Field 13, counting the record
                            // type as 0, is the message time. When it is empty or absent, the
                            // current time in yyyyMMddHHmmss form is used.
                            resultdtentry = records[i].Split(new char[] { '|' })[13].Trim();
                            if (string.IsNullOrEmpty(resultdtentry))
                                resultdtentry = DateTime.Now.ToString("yyyyMMddHHmmss");
                        }
                        catch (Exception ex)
                        {
                            GlobalData.DisplayData( ex.Message);
                            resultdtentry = DateTime.Now.ToString("yyyyMMddHHmmss");
                        }
                        OBX.dtentry = resultdtentry;
                    }
                }
                catch (Exception)
                {
                }
            }
            // Collected rows are written in one call and then cleared.
            if (OBX.dtRecord.Rows.Count > 0)
            {
                OBX.Insert();
                OBX.dtRecord.Clear();
            }
        }
        catch (Exception ex)
        {
            GlobalData.DisplayData("InsertSection: " + ex.ToString());
        }
    }

    /// <summary>
    /// Builds the order reply for one sample code from select_MachineOrder rows, with the code
    /// escaped for MySQL, and starts the transfer.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        GlobalData.DisplayData(RequestCode);

        _RequestCode = RequestCode;
        DataTable drListData = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + MySqlHelper.EscapeString(RequestCode) + "','') ");
        StringBuilder MSH = new StringBuilder();
        StringBuilder ORC = new StringBuilder();
        string patientName = "";
        string pid = "";
        string dob = "";
        string gender = "";
        string SType = "";
        // A code containing U is ordered as urine and any other code as serum; the value goes into
        // the specimen field of the order record.
        if (RequestCode.Contains("U"))
        {
            SType = "Urine";
        }
        else
        {
            SType = "Serum";
        }
        
        // All assays go into one order record as universal test IDs joined by '\': assays 10 and
        // 20 give ^^^10\^^^20. Patient name and ID are taken from the last row.
        for (int i = 0; i < drListData.Rows.Count; i++)
        {
            if (!((drListData.Rows.Count - 1) == i))
            {
                ORC.Append(@"^^^" + drListData.Rows[i]["AssayNo"].ToString() + @"\");
            }
            else
            {
                ORC.Append(@"^^^" + drListData.Rows[i]["AssayNo"].ToString());
            }
            
            patientName = drListData.Rows[i]["Pname"].ToString();
            pid = drListData.Rows[i]["PatientID"].ToString();
            
        }
        string datetime = DateTime.Now.ToString("yyyyMMddHHmmss");
        // Records end in CR only, so sendData is one string that the ACK handler cuts into
        // 240-character frames.
        MSH.Append(@"H|\^&|||LIS_ID|||||UIW_LIS||P|1" + "\r");

        MSH.Append("P|" + "1|" + pid + "|||^" + patientName + "^||" + dob + "|" + gender + "|||||201||||||||||||" + "\r");
        // The order time is the current time in yyyyMMddHHmmss form; with no rows the test field
        // is left empty.
        MSH.Append("O|" + "1|" + RequestCode + "||" + ORC.ToString() + "|R|" + datetime + "|||||N||||" + SType + "||||||||||Q" + "\r");
        MSH.Append("L|" + "1|" + "F" + "\r");

        sendData = MSH.ToString();

        DataLog dlmsg = new DataLog();
        dlmsg.strPrefix = "Order";
        dlmsg.GeneralLog(sendData);
        // Only ENQ is written now, and framing starts at number 1 when the analyzer sends ACK.
        // clientStream is thread-static, so this must run on the client's thread, as it does when
        // Insert calls it.
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        sendMsg(clientStream, Convert.ToChar(5).ToString());

    }

    /// <summary>
    /// Aborts the accept thread and stops the listener.
    /// </summary>
    public void closeCon()
    {
        listenThread.Abort();
        tcpListener.Stop();
    }
}
