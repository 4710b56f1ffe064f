/*
 * Runs a TCP ASTM server for one analyzer: load starts a listener thread, and each accepted
 * connection is served by its own thread in HandleClientComm. The stream, receive buffer, transfer
 * flag, outgoing text, frame number and line index are thread-static, so each client thread has
 * its own copy, while Machine, LastMsg and the encoder are shared instance fields. A received
 * transmission from ENQ to EOT goes to Insert, which stores final results and calls
 * SendMachineParam on a query record. That method builds an order message and writes ENQ, and each
 * later ACK releases one line as a frame.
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

public class Alinity_Astm
{
    DataLog dlll = new DataLog();
    DataLog dl = new DataLog();

    private TcpListener tcpListener;
    private Thread listenThread;
    private ASCIIEncoding encoder;
    private TcpClient client;
    /// <summary>
    /// ThreadStatic fields start as null, zero or false on every new thread, so a new client begins
    /// with Prefix and strIndex at 0 and msg at null.
    /// </summary>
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
    [ThreadStatic]
    private static int Prefix;
    /// <summary>
    /// Number of lines of sendData already sent as frames in the current transfer.
    /// </summary>
    [ThreadStatic]
    private static int strIndex;
    string LastMsg = "";
    [ThreadStatic]
    private static string rec_msg;
    DataTable dtList = new DataTable();

    /// <summary>
    /// Reads the machine name and port number from configuration and starts the accept loop on a
    /// separate thread; a failure is logged and rethrown to the caller.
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

    /// <summary>
    /// Accepts clients forever, giving each connection a new thread, so several connections are
    /// served at once.
    /// </summary>
    private void ListenForClients()
    {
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
        // Set on this client's thread; SendMachineParam writes to this stream only when it runs on
        // the same thread.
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
            // A read of zero bytes means the peer closed the connection, which ends this thread.
            if (bytesRead == 0)
            {
                break;
            }
            try
            {
                encoder = new ASCIIEncoding();
                Debug.WriteLine(encoder.GetString(message, 0, bytesRead));
                string data = "";
                // The whole buffer is converted, and the hex text is cut at the first 00 so the
                // zero-filled tail after the bytes read is dropped.
                data = Util.ByteArrayToHexString(message);
                int index = data.IndexOf("00");
                if (index == -1)
                {
                    index = data.Length;
                }
                data = data.Substring(0, index).Trim();
                // A fresh zeroed buffer stops bytes of this read from showing up after a shorter
                // next read.
                message = new byte[4096];
                GlobalData.DisplayData(data);
                GlobalData.DisplayDataReading((Util.HexString2Ascii(data)));
                rec_msg = data;
                dlll.GeneralLog("Machine:".PadLeft(15, ' ') + Util.HexString2Ascii(data));
                if (isTransfer)
                {
                    if (rec_msg == "06")
                    {
                        if (sendData.Split(new char[] { '\n' }).Length == strIndex)
                        {
                            GlobalData.DisplayDataReading((Util.HexString2Ascii("04")));
                            Prefix = 1;
                            strIndex = 0;
                            SendMsg(clientStream, Convert.ToChar(4).ToString());
                            isTransfer = false;
                            sendData = "";
                        }
                        else
                        {

                            string senddata = Prefix + sendData.Split(new char[] { '\n' })[strIndex];
                            // A line that already holds ETB is sent as an intermediate frame: no
                            // ETX is added, and the checksum covers STX, frame number and the
                            // line.
                            if (senddata.Contains("\u0017"))
                            {
                                Prefix++;
                                if (Prefix > 7)
                                    Prefix = 0;

                                strIndex++;
                                senddata = Convert.ToChar(2).ToString() + senddata +
                                    Util.computeCheckSum(Convert.ToChar(2).ToString() + senddata) + "\r\n";
                                GlobalData.DisplayDataReading(senddata);
                                SendMsg(clientStream, senddata);
                            }
                            else
                            {
                                Prefix++;
                                if (Prefix > 7)
                                    Prefix = 0;

                                strIndex++;
                                // Other lines end with ETX, and the checksum covers STX through
                                // ETX and is followed by CR LF.
                                senddata = Convert.ToChar(2).ToString() + senddata + Convert.ToChar(3).ToString() +
                                    Util.computeCheckSum(Convert.ToChar(2).ToString() + senddata + Convert.ToChar(3).ToString()) + "\r\n";
                                GlobalData.DisplayDataReading(senddata);
                                SendMsg(clientStream, senddata);
                            }
                        }
                    }
                    else
                    {
                        // Any reply other than ACK ends the transfer with EOT and resets the
                        // counters; the lines not yet sent are discarded.
                        SendMsg(clientStream, Convert.ToChar(4).ToString());
                        isTransfer = false;
                        sendData = "";
                        Prefix = 1;
                        strIndex = 0;
                    }
                }

                LastMsg = rec_msg;
                if (LastMsg == "06")
                    LastMsg = "";

                // ENQ and any read ending in LF (the end of a frame) are acknowledged; a read that
                // stops mid-frame gets no ACK until the rest of the frame arrives.
                if (rec_msg.StartsWith("05") || rec_msg.EndsWith("0A"))
                {
                    SendAck(clientStream);
                }
                // msg is null on a new thread, and string concatenation treats null as empty.
                msg = msg + " " + data;
                msg = msg.Trim();

                // Only text that begins with ENQ is kept, so stray reads such as an ACK during a
                // transfer are thrown away.
                if (!msg.StartsWith("05"))
                {
                    msg = "";
                }
                // A transmission ending in EOT is logged as hex and parsed.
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
    private void SendAck(NetworkStream clientStream)
    {
        dlll.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] buffer = encoder.GetBytes(Convert.ToChar(6).ToString());
        clientStream.Write(buffer, 0, buffer.Length);
    }

    private void SendMsg(NetworkStream clientStream, string msg)
    {
        GlobalData.DisplayDataReading(msg);
        dlll.GeneralLog("Host:".PadLeft(15, ' ')  + msg);
        byte[] buffer = encoder.GetBytes(msg);
        clientStream.Write(buffer, 0, buffer.Length);
    }

    /// <summary>
    /// Parses one ENQ…EOT transmission in hex form and stores its final results; msg is cleared
    /// first.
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
                // Each frame loses two leading and three trailing characters. For every frame but
                // the first, this removes STX, the frame number, ETX or ETB and the checksum. The
                // first frame still starts with ENQ, so its frame digit stays in front of H|.
                Data += records[i].Substring(2, records[i].Length - 5);
            }
            records = Data.Split(new char[] { '\r' });
            string SID = "";
            Machine = Util.getApp("Machine");
            Mac_Observation OBX = new Mac_Observation();
            string reading = "";

            // Index 0 (the header) and the last element (the empty text after the final CR) are
            // both skipped.
            for (int i = 1; i < records.Length - 1; i++)
            {
                try
                {
                    if (records[i].StartsWith("O|"))
                    {
                        // The whole of field 2 in the order record is the specimen ID used by the
                        // results that follow.
                        SID = records[i].Split(new char[] { '|' })[2].Trim();
                    }
                    else
                    {


                        if (records[i].StartsWith("R|"))
                        {
                            string param = records[i].Split(new char[] { '|' })[2].Split(new char[] { '^' })[3].Trim();
                            // Only a final result (seventh component of the test ID "F") is stored.
                            string measStatus = records[i].Split(new char[] { '|' })[2].Split(new char[] { '^' })[6].Trim();
                            if (measStatus == "F")
                            {
                                // reading keeps its previous value for non-final results, but
                                // those are never stored because of the status check below.
                                reading = records[i].Split(new char[] { '|' })[3].Trim();
                            }

                            OBX.LabNo = SID;
                            OBX.Param = Machine + "_" + param;
                            OBX.Machine = Machine;
                            OBX.Reading = reading;
                            // A result is stored only with a known specimen ID, final status and a
                            // reading other than ----. R|1|^^^TSH^^^F|2.5 gives the machine name
                            // plus _TSH as parameter and 2.5 as reading.
                            if (SID != "" && measStatus == "F")
                            {
                                if (OBX.Reading != "----")
                                {
                                    OBX.AddRecord();
                                }
                            }
                        }
                        else if (records[i].StartsWith("Q|"))
                        {
                            // Component 1 of field 2 is the sample code; the order reply starts at
                            // once, and the remaining records are ignored.
                            SID = records[i].Split(new char[] { '|' })[2].Split(new char[] { '^' })[1].Trim();
                            SendMachineParam(SID.Trim());
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            // Rows are written in one call and then cleared.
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
    /// Looks up the pending assays for the code through the select_MachineOrder procedure, with the
    /// code escaped for MySQL.
    /// </summary>
    public void SendMachineParam(string RequestCode)
    {
        GlobalData.DisplayData("Order: " + RequestCode);
        _RequestCode = RequestCode;
        DataTable drListData = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + MySqlHelper.EscapeString(RequestCode) + "','') ");
        StringBuilder MSH = new StringBuilder();
        StringBuilder ORC = new StringBuilder();
        string patientName = "";
        string pid = "";
        string dob = "";
        string gender = "";
        string SType = "";
        int noOfRecord = 1;
        if (RequestCode.Contains("U"))
        {
            SType = "Urine";
        }
        else
        {
            SType = "Serum";
        }

        // Each assay becomes its own numbered order record (O|1, O|2, …), and both branches append
        // the same text. The patient name is taken from the last row.
        for (int i = 0; i < drListData.Rows.Count; i++)
        {
            if (!((drListData.Rows.Count - 1) == i))
            {
                ORC.Append("O|" + noOfRecord + "|" + RequestCode + "||^^^" + drListData.Rows[i]["AssayNo"].ToString() + "|||||||N||||||||||||||O" + "\r\n");
            }
            else
            {
                ORC.Append("O|" + noOfRecord + "|" + RequestCode + "||^^^" + drListData.Rows[i]["AssayNo"].ToString() + "|||||||N||||||||||||||O" + "\r\n");

            }
            noOfRecord++;
            patientName = drListData.Rows[i]["Pname"].ToString();
            pid = drListData.Rows[i]["PatientID"].ToString();

        }
        // Lines end in CR LF so the transfer loop can split them on LF. The final L line ends in
        // CR only, so the split leaves no empty trailing line.
        MSH.Append(@"H|\^&||||||||||P" + "\r\n");
        MSH.Append(@"P|1|||" + RequestCode + @"|^" + patientName + @"^||" + gender + @"|" + dob + @"|||||||||||||||||Immuno" + "\r\n");
        MSH.Append(ORC.ToString());
        MSH.Append("C|1|" + @"L|Order comment.|G" + "\r\n");
        MSH.Append(@"L|1" + "\r");
        sendData = MSH.ToString();

        DataLog dlmsg = new DataLog();
        dlmsg.strPrefix = "Order";
        dlmsg.GeneralLog(sendData);
        // Only ENQ is written here, and the analyzer's ACKs handled in HandleClientComm release
        // the lines. strIndex is not reset here; it was left at 0 when the previous transfer ended
        // or aborted.
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading((Util.HexString2Ascii("05")));
        // clientStream is thread-static, so this writes to the connection of whichever thread
        // called the method.
        SendMsg(clientStream, Convert.ToChar(5).ToString());

    }
    /// <summary>
    /// Aborts the accept thread and stops the listener; client threads already running are not
    /// stopped here.
    /// </summary>
    public void closeCon()
    {
        listenThread.Abort();
        tcpListener.Stop();
    }

}
