/*
 * Runs a TCP server for a laboratory instrument using ASTM-style framing with ASCII control
 * characters, logging and displaying each received chunk. load starts a listener thread, which
 * gives every accepted connection its own thread running HandleClientComm, so the ThreadStatic
 * fields hold per-connection protocol state. Received frames are acknowledged and gathered from
 * ENQ to EOT, then Insert either stores result records through Mac_Observation or, on a query
 * record, calls sendMachineParam to look up orders and open an outbound transfer. Each later ACK
 * arriving in HandleClientComm sends the next frame of that transfer.
 */
using DataServer;
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Data;
using System.Threading;
using System.Diagnostics;



public class AutoDelfiya
{
    TcpListener tcpListener;
    Thread listenThread;
    ASCIIEncoding encoder;
    TcpClient client;
    /// <summary>
    /// Each connection thread sees its own stream here; sendMachineParam reaches the querying
    /// instrument through it because Insert calls it on that same thread.
    /// </summary>
    [ThreadStatic]
    private static NetworkStream clientStream;
    DataLog dlll = new DataLog();
    DataLog dl = new DataLog();

    public void load()
    {
        try
        {
            Machine = Util.getApp("Machine");
            // dlll records the conversation in both directions under the "Trace" prefix, while dl
            // takes general events.
            dlll.strPrefix = "Trace";
            // Must run before closeCon, which uses listenThread and tcpListener without checking
            // them.
            tcpListener = new TcpListener(System.Net.IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + System.DateTime.Now.ToString());
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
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

            // One thread per client, so the ThreadStatic transfer and accumulation state never
            // mixes between instruments.
            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            clientThread.Start(client);
        }
    }

    /**
    *  Handle Realtime data transfer call
    **/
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


            try
            {
                encoder = new ASCIIEncoding();
                System.Diagnostics.Debug.WriteLine(encoder.GetString(message, 0, bytesRead));

                // Converts to hex and cuts at the first "00", dropping the zeroed tail of the
                // buffer; for example a lone ACK read into a fresh buffer becomes "06".
                string dataBuffer = Util.ByteArrayToHexString(message);

                int n = dataBuffer.IndexOf("00");

                if (n == -1)
                {
                    n = dataBuffer.Length;
                }

                dataBuffer = dataBuffer.Substring(0, n).Trim();

                // A fresh zeroed buffer keeps bytes from a longer earlier read from surviving past
                // the cut on the next read.
                message = new byte[4096];

                GlobalData.DisplayData(dataBuffer);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(dataBuffer));


                rec_msg = dataBuffer;

                dlll.GeneralLog(System.DateTime.Now + " AutoDelfiya:".PadLeft(15, ' ') + Util.HexString2Ascii(dataBuffer));


                // While an order transfer is open, every reply decides the next step: ACK sends
                // the next frame, anything else aborts.
                if (isTransfer == true)
                {
                    if (rec_msg == "06")
                    {
                        // Once all frames are sent, the next ACK gets EOT and the transfer closes.
                        if (sendData.Length == 0)
                        {
                            sendMsg(clientStream, ((char)4).ToString());
                            isTransfer = false;
                            dtList = new DataTable();
                            LastMsg = "";
                        }
                        else if (sendData.Length > 240)
                        {
                            // Intermediate frame of 240 characters; a 500-character order goes out
                            // as 240, 240 and 20 characters, each after its own ACK.
                            string prefixstr = Prefix + sendData.Substring(0, 240);
                            Prefix++;
                            // Frame numbers start at 1 and run 1..7, 0, 1 and so on.
                            if (Prefix > 7) Prefix = 0;
                            sendData = sendData.Substring(240);
                            // ETB marks a frame with more to follow; the checksum covers STX
                            // through ETB, then CR LF ends the frame.
                            prefixstr = ((char)2).ToString() + prefixstr + ((char)23).ToString() +
                                Util.computeCheckSum(((char)2) + prefixstr + ((char)23).ToString())
                                + "\r\n";
                            sendMsg(clientStream, prefixstr);
                        }
                        else
                        {
                            string prefixstr = Prefix + sendData;
                            Prefix++;
                            if (Prefix > 7) Prefix = 0;
                            // The final frame carries ETX instead of ETB, and clearing sendData
                            // makes the next ACK trigger EOT.
                            prefixstr = ((char)2).ToString() + prefixstr + ((char)3).ToString() +
                                Util.computeCheckSum(((char)2) + prefixstr + ((char)3).ToString())
                                + "\r\n";
                            sendMsg(clientStream, prefixstr);
                            sendData = "";
                        }
                    }
                    else
                    {
                        // A NAK or any other reply ends the transfer with EOT and resets the frame
                        // number.
                        sendMsg(clientStream, ((char)4).ToString());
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

                // ACK the instrument's ENQ and every frame ending in LF so it keeps sending.
                if ((dataBuffer.StartsWith("05")) || (dataBuffer.EndsWith("0A")))
                {
                    dl.strPrefix = "log";
                    sendAck(clientStream);
                }

                msg = msg + " " + dataBuffer;
                msg = msg.Trim();



                // Discards anything not opened by ENQ, so accumulation starts only at the
                // beginning of a session.
                if (!msg.StartsWith("05"))
                {
                    msg = "";
                }
                // A full session from ENQ to EOT is logged as hex, then parsed.
                if (msg.StartsWith("05") && msg.EndsWith("04"))
                {
                    DataLog hexLog = new DataLog();
                    hexLog.strPrefix = "Hexdata";
                    hexLog.GeneralLog(msg);
                    Insert(msg);
                    msg = "";
                }

                
            }
            catch (Exception ex)
            {
                DataLog rs = new DataLog();
                rs.GeneralLog(ex.Message);
            }
        }
    }

    private void sendAck(NetworkStream clientStream)
    {
        dlll.GeneralLog(System.DateTime.Now + " Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        // encoder is only set inside HandleClientComm's loop, so sendAck and sendMsg work only
        // after a chunk has been received.
        byte[] sendbuf = encoder.GetBytes(((char)6).ToString());
        clientStream.Write(sendbuf, 0, sendbuf.Length);
    }

    private void sendMsg(NetworkStream clientStream, string msg)
    {
        GlobalData.DisplayDataReading(msg);
        dlll.GeneralLog(System.DateTime.Now + " Host:".PadLeft(15, ' ') + msg);
        byte[] sendbuf = encoder.GetBytes(msg);
        clientStream.Write(sendbuf, 0, sendbuf.Length);

    }

    /**
    * Data Insertion Call
    **/
    public void Insert(string Data)
    {
        msg = "";
        try
        {
            Data = Util.HexString2Ascii(Data);

             // Each frame ends in CR LF; the piece after the last CR LF is skipped.
             string[] oData1 = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");

            Data = "";
            for (int i = 0; i < oData1.Length-1; i++)
            {
                // Removes two leading and three trailing characters, so STX, frame number, text,
                // ETX and two checksum characters leave just the text.
                Data += oData1[i].Substring(2, oData1[i].Length - 5);
            }

            oData1 = Data.Split('\r');

            string LabNo = "";

           
            Machine = Util.getApp("Machine");
            Mac_Observation objMac = new Mac_Observation();


            // Starts at 1 and stops before the last piece, skipping the first record and what
            // follows the final CR.
            for (int i = 1; i < oData1.Length - 1; i++)
            {
                try
                {
                    if (oData1[i].StartsWith("O|"))
                    {
                        // The order record's second field sets the lab number for the result
                        // records after it.
                        LabNo = oData1[i].Split('|')[2].Trim();
                    }
                    else if (oData1[i].StartsWith("R|"))
                    {
                        // Takes the fourth component of the test field, e.g. "^^^GLU" gives "GLU",
                        // and prefixes it with the machine name.
                        string Param = oData1[i].Split('|')[2].Split('^')[3].Trim();
                        string Value = oData1[i].Split('|')[3];
                        objMac.LabNo = LabNo;

                        objMac.Param = Machine + "_" + Param;

                        objMac.Machine = Machine;

                        objMac.Reading = Value;

                        // Results before any order record or with the reading "----" are not
                        // stored.
                        if (LabNo != "")
                        {
                            if (objMac.Reading != "----")
                            {
                                objMac.AddRecord();
                            }
                        }

                    }
                    else if (oData1[i].StartsWith("Q|"))
                    {
                        // A query names the sample in component 1 of field 2; answering it ends
                        // parsing of this session.
                        LabNo = oData1[i].Split('|')[2].Split('^')[1].Trim();
                          sendMachineParam(LabNo.Trim());
                        break;
                    }
                }
                catch (Exception)
                {
                }
            }
            // Rows gathered through AddRecord are written together, then cleared for reuse.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
                objMac.dtRecord.Clear();
            }
          
        }
        catch (Exception ex)
        {
            GlobalData.DisplayData("InsertSection: " + ex.ToString());
        }
    }

   
    /// <summary>
    /// ThreadStatic fields start as null, false or 0 on each new thread; Machine and LastMsg are
    /// shared by all connections.
    /// </summary>
    [ThreadStatic]
    private static string msg;
    private string Machine = "";
    [ThreadStatic]
    private static bool isTransfer;
    private string _RequestCode = "";
    [ThreadStatic]
    private static string sendData;
    [ThreadStatic]
    private static int Prefix;
    string LastMsg = "";
    [ThreadStatic]
    private static string rec_msg;

    DataTable dtList = new DataTable();
    public void sendMachineParam(string RequestCode)
    {
        GlobalData.DisplayData(RequestCode);
        _RequestCode = RequestCode;

        // The request code is escaped before being placed in the stored procedure call.
        DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(RequestCode) + "','') ");

        StringBuilder SortedData = new StringBuilder();
        StringBuilder AssayNo = new StringBuilder();
        string Pname = "";
        string PatientID = "";
        string type = "";
        if (RequestCode.Contains("U"))
            type = "Urine";
        else
            type = "Serum";

            // Assay codes are joined with the repeat delimiter, e.g. rows 101 and 102 give
            // "^^^101\^^^102".
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                if(i != dt.Rows.Count - 1)
                {
                    AssayNo.Append("^^^"+dt.Rows[i]["AssayNo"].ToString()+"\\");
                }else
                {
                    AssayNo.Append("^^^" + dt.Rows[i]["AssayNo"].ToString());
                }
                // Name and ID are overwritten per row, so the last row's values are used.
                Pname = dt.Rows[i]["Pname"].ToString();
                PatientID = dt.Rows[i]["PatientID"].ToString();
                   
            }

            // Header declares the delimiters: field "|", repeat "\", component "^", escape "&".
            SortedData.Append("H|\\^&|||LIS|||||AD3||P||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r"); //hostmessage
            SortedData.Append("P|1|" + Pname + "\r"); //demo
            SortedData.Append("O|1|" + RequestCode + "||" + AssayNo.ToString() + "\r"); //Order string
            SortedData.Append("L|1\r"); //Terminator

        sendData = SortedData.ToString();
        new DataLog() { strPrefix = "Order" }.GeneralLog(sendData);
        // Sends ENQ and arms the transfer; the instrument's ACK then drives HandleClientComm to
        // send the frames.
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        sendMsg(clientStream, ((char)5).ToString());
    }


    public void closeCon()
    {
        // Only the accepting thread is stopped; connection threads already started keep running.
        listenThread.Abort();
        tcpListener.Stop();
    }

}
