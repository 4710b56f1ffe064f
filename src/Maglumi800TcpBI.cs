/*
 * Runs a TCP server for an analyser. It receives ASTM-style result and query messages, stores
 * results as observations, and answers each query by uploading the test orders for that sample.
 * load starts a listener thread that spawns one thread per connection. HandleClientComm ACKs
 * control bytes, accumulates hex text from ENQ to EOT and passes complete messages to Insert. A
 * query record makes Insert call SendMachineParam, which builds the order text and sends ENQ; the
 * same receive loop then steps through STX, records, ETX and EOT on each ACK. Per-connection state
 * is held in [ThreadStatic] fields, while instance fields such as Machine and msg are shared by
 * all connections.
 */
using DataServer;
using System;
using System.Linq;
using System.Text;
using System.Timers;
using System.Net.Sockets;
using System.Net;
using System.IO.Ports;
using System.Threading;
using System.Data;
using System.Windows.Forms;

public class Maglumi800TcpBI
{
    DataLog dl = new DataLog();
    private TcpListener tcpListener;
    private Thread listenThread;
    /// <summary>
    /// Assigned in HandleClientComm on each received message; SendAck and SendMsg both use it.
    /// </summary>
    private ASCIIEncoding encoder;

    private TcpClient tcpClient;
    /// <summary>
    /// Because this is a [ThreadStatic] static field, each connection thread sees its own stream.
    /// SendMachineParam, called from Insert on that thread, therefore writes to the connection that
    /// sent the query. On a new thread it starts as null.
    /// </summary>
    [ThreadStatic]
    private static NetworkStream clientStream;
    private string msg = "";
    private string Machine = "";
    [ThreadStatic]
    private static bool isTransfer;
    string _RequestCode = "";
    [ThreadStatic]
    private static string sendData;
    int Prefix = 1;
    string LastMsg = "";
    [ThreadStatic]
    private static string rec_msg;
    DataTable dtList = new DataTable();
    [ThreadStatic]
    private static string LabNo2;
    [ThreadStatic]
    private static string NextMsg;

    [ThreadStatic]
    private static string MsgData;

    DataLog dlMsgLog = new DataLog();
    [ThreadStatic]
    private static int strIndex;

    public void load()
    {
        try
        {
            Machine = Util.getApp("Machine");
            dlMsgLog.strPrefix = "Trace";

            // Listens on every local interface on the PortNo configured for the application.
            this.tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));

            this.listenThread = new Thread(new ThreadStart(ListenForClients));
            this.listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + System.DateTime.Now.ToString());
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
            // Rethrown after logging so the caller of load sees the failure.
            throw ex;
        }

    }
    private void ListenForClients()
    {
        this.tcpListener.Start();

        while (true)
        {
            //blocks until a client has connected to the server
            TcpClient client = this.tcpListener.AcceptTcpClient();

            //create a thread to handle communication 
            //with connected client
            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            // Each connection runs on its own thread, which is what keeps the [ThreadStatic]
            // fields separate per connection.
            clientThread.Start(client);
        }
    }

    private static string SqlText(string value)
    {
        return MySql.Data.MySqlClient.MySqlHelper.EscapeString(value ?? "");
    }

    private void HandleClientComm(object client)
    {
        // The last client to connect replaces tcpClient, so closeCon closes the most recent
        // connection; clientStream, the message buffer and the order transfer state are kept per
        // client thread, so replies go to the connection that sent.
        tcpClient = (TcpClient)client;
        clientStream = ((TcpClient)client).GetStream();
        // Set explicitly because a [ThreadStatic] string starts as null on a new thread.
        MsgData = "";


        byte[] message = new byte[tcpClient.ReceiveBufferSize];
        while (true)
        {
            int bytesRead = 0;

            try
            {
                //blocks until a client sends a message
                bytesRead = clientStream.Read(message, 0, 4096);
            }
            catch
            {
                //a socket error has occured
                return;
            }

            if (bytesRead == 0)
            {
                //the client has disconnected from the server
                return;
            }
            //message has successfully been received
            try
            {
                encoder = new ASCIIEncoding();
                System.Diagnostics.Debug.WriteLine(encoder.GetString(message, 0, bytesRead));

                string s = Util.ByteArrayToHexString(message);
                // Cutting at the first "00" drops the zero-filled tail of the buffer past the
                // received bytes; a fresh zeroed 4096-byte buffer is used for the next read.
                int index = s.IndexOf("00");
                if (index == -1)
                {
                    index = s.Length;
                }

                s = s.Substring(0, index).Trim();
                message = new byte[4096];

                GlobalData.DisplayData(s);
                rec_msg = s.Trim();

                dlMsgLog.GeneralLog("Maglumi_BI:".PadLeft(15, ' ') + Util.HexString2Ascii(s));

                // A chunk that is exactly ENQ, STX, ETX or EOT is ACKed; longer chunks, such as
                // record text, get no ACK here.
                if (rec_msg == "05")
                {
                    SendAck(clientStream);
                }

                else if (rec_msg == "02")
                {
                    SendAck(clientStream);
                }
                else if (rec_msg == "03")
                {
                    SendAck(clientStream);
                }
                else if (rec_msg == "04")
                {
                    SendAck(clientStream);
                }
                if (isTransfer)
                {
                    // Contains is used so an ACK that arrives merged with other bytes still
                    // advances the upload.
                    if (rec_msg.Contains("06"))
                    {

                        if (NextMsg == "02")
                        {
                            SendMsg(clientStream, Convert.ToChar(2).ToString());
                            NextMsg = "";
                        }
                        else if (NextMsg == "04")
                        {
                            SendMsg(clientStream, Convert.ToChar(4).ToString());
                            isTransfer = false;
                            NextMsg = "";
                        }
                        else if (NextMsg == "03")
                        {
                            NextMsg = "04";
                            Prefix = 1;
                            strIndex = 0;
                            SendMsg(clientStream, Convert.ToChar(3).ToString());
                            sendData = "";
                        }
                        else
                        {
                            // After STX, every record line is written in one step with "\n"
                            // appended. Two assays give H, P, O1, O2 and L, so five writes.
                            for (int j = 0; j < sendData.Split('\n').Length; j++)
                            {
                                string msg = sendData.Split('\n')[j];
                                strIndex++;
                                msg = msg + "\n";
                                SendMsg(clientStream, msg);
                            }
                            NextMsg = "03";
                        }
                    }
                    else
                    {
                        // Any reply without an ACK ends the upload with EOT and discards the order
                        // text.
                        SendMsg(clientStream, Convert.ToChar(4).ToString());
                        isTransfer = false;
                        sendData = "";
                        Prefix = 1;
                        NextMsg = "";
                    }
                }

                MsgData = MsgData.Trim() + " " + rec_msg.Trim();
                // ACK codes are removed so the host's own exchanges do not stop the buffer from
                // starting with ENQ and ending with EOT.
                MsgData = (MsgData.Trim()).Replace("06", "");
                if (!MsgData.StartsWith("05"))
                {
                    MsgData = "";
                    msg = "";
                }

                // A complete message is parsed; if it holds a query, Insert starts an upload from
                // this thread.
                if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
                {
                    GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                    Insert(MsgData);
                    MsgData = "";
                    msg = "";
                }
            }
            catch (Exception exc)
            {
                DataLog dlc = new DataLog();
                dlc.GeneralLog(exc.Message);
            }
        }


    }

    private void SendAck(NetworkStream clientStream)
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] msg = encoder.GetBytes(Convert.ToChar(6).ToString());
        clientStream.Write(msg, 0, msg.Length);
    }

    private void SendMsg(NetworkStream clientStream, string msg)
    {
        GlobalData.DisplayDataReading(msg);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + msg);
        byte[] buffer = encoder.GetBytes(msg);
        clientStream.Write(buffer, 0, buffer.Length);
    }

    public void Insert(string Data)
    {
        msg = "";
        try
        {
            Data = Util.HexString2Ascii(Data);
            // Lines are split on CR, and the loop skips the piece after the last CR.
            string[] strLine = Data.Split('\r');
            Data = "";
            string LabNo = "";
            // Machine is re-read from configuration for every message.
            Machine = Util.getApp("Machine");
            Mac_Observation objObs = new Mac_Observation();
            for (int i = 0; i < strLine.Length - 1; i++)
            {
                try
                {
                    if (strLine[i].StartsWith("O|"))
                    {
                        // The whole of field 2 of the O record is taken as the lab number for the
                        // following R records.
                        LabNo = strLine[i].Split('|')[2].Trim();
                    }
                    else if (strLine[i].StartsWith("R|"))
                    {
                        string Param = strLine[i].Split('|')[2].Split('^')[3].Trim();

                        string Reading = strLine[i].Split('|')[3];

                        objObs.LabNo = LabNo;
                        objObs.Param = Machine + "_" + Param;
                        objObs.Machine = Machine;
                        objObs.Reading = Reading;
                        // Readings of "----", parameter codes of 15 or more characters and
                        // readings of 10 or more characters are not recorded.
                        if (objObs.Reading != "----" && Param.Length<15 && Reading.Length<10)
                        {
                            objObs.AddRecord();
                        }
                    }
                    else if (strLine[i].StartsWith("Q|"))
                    {
                        // The sample id is the second ^-component of field 2, so "Q|1|^S1" gives
                        // "S1". The break stops parsing, but records already collected are still
                        // inserted below.
                        LabNo2 = strLine[i].Split('|')[2].Split('^')[1].Trim();
                        DataLog dlc1 = new DataLog();
                        dlc1.strPrefix = "ORDER";
                        dlc1.GeneralLog("sendMachineParam " + LabNo2 + "->");
                        SendMachineParam(LabNo2);
                        break;
                    }
                }
                catch (Exception ex) { DataLog dlc2 = new DataLog(); dlc2.strPrefix = "errorinsert"; dlc2.GeneralLog(ex.ToString()); }
            }
            if (objObs.dtRecord.Rows.Count > 0)
            {
                objObs.Insert();
                objObs.dtRecord.Clear();
            }
        }
        catch (Exception e)
        {
            DataLog dle = new DataLog();
            dle.GeneralLog(e.Message);
        }
    }
    
    /// <summary>
    /// Method for send input the patient
    /// </summary>
    /// <param name="RequestCode">Request code whose tests are ordered on the machine</param>
    public void SendMachineParam(string RequestCode)
    {
        try
        {
            _RequestCode = RequestCode;
            // Each row the select_MachineOrder procedure returns for this machine and request code
            // supplies one AssayNo, which becomes one order record.
            DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + SqlText(Machine) + "','" + SqlText(RequestCode) + "','') ");

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            System.Text.StringBuilder sbO;
            sbO = new System.Text.StringBuilder();
            sbO.Append("H|\\^&||PSWD|Maglumi User|||||Lis||P|E1394-97" + System.DateTime.Now.ToString("yyyyMMdd") + "\r\n");
            sbO.Append("P|1" + "\r\n");

            for (int j = 0; j <= dt.Rows.Count - 1; j++)
            {
                // Order sequence numbers start at 1; AssayNo 12 gives "O|1|<request
                // code>||^^^12|R".
                sbO.Append("O|" + (j + 1) + "|" + RequestCode + "||^^^" + dt.Rows[j]["AssayNo"].ToString()
            + "|R\r\n");
            }
            // The terminator ends with CR only; HandleClientComm appends "\n" when sending each
            // line.
            sbO.Append("L|1|N" + ((char)13));
            sendData = sbO.ToString();

            DataLog dl = new DataLog();
            dl.strPrefix = "Order";
            dl.GeneralLog(sendData);

            Prefix = 1;
            // The ENQ is written to this thread's clientStream, so this must run on a connection
            // thread, as it does when called from Insert.
            isTransfer = true;
            NextMsg = "02";
            SendMsg(clientStream, Convert.ToChar(5).ToString());
        }
        catch (Exception exc)
        {
            // Failures are only shown on screen, and no transfer state is set afterwards.
            GlobalData.DisplayDataReading("OrderError "+exc.Message);
        }
    }
    public void closeCon()
    {
        if (this.tcpClient != null)
        {
            // Closes the stream and socket, then aborts the listener thread and stops the
            // listener. Other connection threads are not stopped here.
            this.tcpClient.GetStream().Close();
            this.tcpClient.Close();
        }
        this.listenThread.Abort();
        this.tcpListener.Stop();
    }
    
}
