/*
 * Runs a TCP server that receives HL7 messages in MLLP frames, stores instrument results and
 * answers each recognised message. load starts a listener thread, and its ListenForClients loop
 * gives every accepted connection its own thread running HandleClientComm. That thread reads
 * chunks and passes them to processMultipleOrder, which cuts out frames. SaveMessage then parses
 * each frame, sends the matching acknowledgement or order response back on the same stream, and
 * for result messages saves observations through Mac_Observation. pendingMessage, reading and code
 * are ThreadStatic, so each connection thread has its own copy, while encoder, MachineID and the
 * listener are shared by all threads.
 */
using DataServer;
using System;
using System.Data;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Data.OleDb;
using System.Diagnostics;

public class ARCHITECT_Network
{
    private TcpListener tcpListener;
    private Thread listenThread;
    private ASCIIEncoding encoder;
    /// <summary>
    /// Holds the text gathered after the last 0x1C of a read, so a frame split across reads is
    /// completed by the next read on the same connection thread; ThreadStatic keeps connections
    /// from mixing their partial frames.
    /// </summary>
    [ThreadStatic]
    private static string pendingMessage;

    DataLog dl = new DataLog();

    /// <summary>
    /// reading and code are kept per client thread, because SaveMessage runs on each
    /// connection's own thread and writes them.
    /// </summary>
    int _seq = 0;
    /// <summary>
    /// Set from the Machine setting in load and stays empty until load runs; it prefixes every
    /// stored parameter name and is the machine argument of the order lookup.
    /// </summary>
    string MachineID = "";
    [ThreadStatic]
    private static string reading;
    [ThreadStatic]
    private static string code;

    /// <summary>
    /// Reads the machine and port settings and starts the listener thread; any failure is written
    /// to the general log and rethrown, so the server is not listening if this throws.
    /// </summary>
    public void load()
    {
        try
        {
            MachineID = Util.getApp("Machine");
            // IPAddress.Any accepts connections on every local interface; the port is the PortNo
            // setting converted by Util.GetInt.
            tcpListener = new TcpListener(System.Net.IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now);
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
            throw ex;
        }
    }

    /// <summary>
    /// Runs forever on listenThread: each accepted client is handed to a new thread at once, so a
    /// slow or silent client blocks only its own thread and the loop goes straight back to waiting.
    /// </summary>
    private void ListenForClients()
    {
        tcpListener.Start();
        while (true)
        {
            //blocks until a client has connected to the server
            TcpClient client = tcpListener.AcceptTcpClient();

            //create a thread to handle communication 
            //with connected client
            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            clientThread.Start(client);
        }
    }
    /// <summary>
    /// Reads one connection until the client closes it or a read fails, then returns, which ends
    /// that connection's thread; the TcpClient is not closed here.
    /// </summary>
    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        NetworkStream clientStream = tcpClient.GetStream();
        string Data = "";
        byte[] message = new byte[4096];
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

            // Read returns 0 only when the remote side has closed its end, so this is the normal
            // end of a connection.
            if (bytesRead == 0)
            {
                //the client has disconnected from the server
                return;
            }
            else
            {
                // encoder must be set before processMultipleOrder runs, because SaveMessage
                // encodes every reply with it; it is a shared field, and each connection thread
                // assigns a new ASCIIEncoding to it.
                encoder = new ASCIIEncoding();
                Debug.WriteLine(encoder.GetString(message, 0, bytesRead));

                // Only the bytesRead bytes are copied, so stale bytes beyond them in the 4096-byte
                // buffer never reach the frame splitter; a 300-byte read gives a 300-byte array.
                byte[] received = new byte[bytesRead];
                Array.Copy(message, received, bytesRead);
                processMultipleOrder(received, clientStream, tcpClient);
            }

            // A fresh zeroed buffer for the next read.
            message = new byte[4096];
            DataLog dl = new DataLog();
            dl.strPrefix = "EX";
            dl.GeneralLog(Data + "\n\n\n");
            bytesRead = 0;
            Data = "";
        }
    }


    /// <summary>
    /// Splits a buffer into MLLP frames: 0x0B discards anything gathered so far, and 0x1C hands the
    /// gathered text to SaveMessage. Several frames in one read each get their own call. Text after
    /// the last 0x1C is kept for the next read of the same connection. Example: &lt;0B&gt;A&lt;1C&gt;&lt;0D&gt;&lt;0B&gt;B&lt;1C&gt;&lt;0D&gt; gives
    /// SaveMessage("A") then SaveMessage("B"), and the 0x0D after the first 0x1C is cleared by the
    /// next 0x0B.
    /// </summary>
    private void processMultipleOrder(byte[] message, NetworkStream clientStream, TcpClient tcpClient)
    {
        int LengthMsg = message.Length;
        // Starts from the partial frame this thread left after its previous read, or from empty on
        // the first read.
        string str = pendingMessage ?? "";
        for (int i = 0; i < LengthMsg; i++)
        {
            // Convert.ToChar maps each byte to the char with the same code, so bytes above 127 are
            // not decoded as UTF-8 and a multi-byte character becomes several chars.
            if (Convert.ToChar(message[i]) == 11)
            {
                str = "";
            }
            else if (Convert.ToChar(message[i]) == 28)
            {
                // SaveMessage runs synchronously here, so its reply is written before the rest of
                // this read is scanned.
                SaveMessage(str, clientStream, tcpClient);
                str = "";
            }
            else
            {
                str += Convert.ToChar(message[i]).ToString();
            }
        }
        pendingMessage = str;
    }

    /// <summary>
    /// Parses one frame and branches on the value the parser returns for MSH index 8. Each listed
    /// message type gets an MSA|AA reply that echoes the MSH index 9 value. OUL^R22^OUL_R22 stores
    /// results first, and QBP^ZOS^QBP_Q11 gets an order list instead. Any exception from parsing,
    /// the database or the socket is shown through DisplayDataReading and ends the handling of this
    /// frame.
    /// </summary>
    private void SaveMessage(string Rec_Message, NetworkStream clientStream, TcpClient tcpClient)
    {
        string Header = Guid.NewGuid().ToString();

        try
        {
            GlobalData.DisplayData(Rec_Message.Trim());

            HL7_Parser parser = new HL7_Parser(Rec_Message);
            // SendingApp and SendingFac are copied into every reply header, and MsgId is echoed in
            // the MSA segment.
            string SendingApp = parser.getMessageSegment("MSH", 2);
            string SendingFac = parser.getMessageSegment("MSH", 3);
            string MsgId = parser.getMessageSegment("MSH", 9);

            Mac_Observation obs = new Mac_Observation();

            // All the compared type strings differ, so at most one branch in this method runs per
            // frame. Each reply keeps the incoming trigger event, so OUL^R24^OUL_R24 is answered
            // with ACK^R24^ACK, a new GUID as its own id and MSA|AA|MsgId. Segments end with
            // carriage return (13).
            if (parser.getMessageSegment("MSH", 8) == "OUL^R24^OUL_R24")
            {
                string AckMsg = "MSH|^~\\&|" + SendingApp + "|" + SendingFac + "|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||ACK^R24^ACK|" + Guid.NewGuid().ToString() + "|P|2.5.1||||||UNICODE UTF-8" + Convert.ToChar(13).ToString() +
                             "MSA|AA|" + MsgId + Convert.ToChar(13).ToString();
                GlobalData.DisplayDataReading(AckMsg);
                // The reply gets the same 0x0B before and 0x1C 0x0D after that
                // processMultipleOrder expects on input.
                AckMsg = Convert.ToChar(11).ToString() + AckMsg + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();

                // ASCII encoding turns any non-ASCII character, for example in SendingApp, into
                // '?' in the bytes sent.
                byte[] AckBytes = encoder.GetBytes(AckMsg);
                clientStream.Write(AckBytes, 0, AckBytes.Length);
                clientStream.Flush();
            }
            if (parser.getMessageSegment("MSH", 8) == "NMD^N02^NMD_N02")
            {
                string AckMsg = "MSH|^~\\&|" + SendingApp + "|" + SendingFac + "|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||ACK^N02^ACK|" + Guid.NewGuid().ToString() + "|P|2.5.1||||||UNICODE UTF-8" + Convert.ToChar(13).ToString() +
                             "MSA|AA|" + MsgId + Convert.ToChar(13).ToString();
                GlobalData.DisplayDataReading(AckMsg);
                AckMsg = Convert.ToChar(11).ToString() + AckMsg + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();

                byte[] AckBytes = encoder.GetBytes(AckMsg);
                clientStream.Write(AckBytes, 0, AckBytes.Length);
                clientStream.Flush();
            }
            if (parser.getMessageSegment("MSH", 8) == "LSU^U12^LSU_U12")
            {
                string AckMsg = "MSH|^~\\&|" + SendingApp + "|" + SendingFac + "|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||ACK^U12^ACK|" + Guid.NewGuid().ToString() + "|P|2.5.1||||||UNICODE UTF-8" + Convert.ToChar(13).ToString() +
                            "MSA|AA|" + MsgId + Convert.ToChar(13).ToString();
                GlobalData.DisplayDataReading(AckMsg);
                AckMsg = Convert.ToChar(11).ToString() + AckMsg + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();

                byte[] AckBytes = encoder.GetBytes(AckMsg);
                clientStream.Write(AckBytes, 0, AckBytes.Length);
                clientStream.Flush();
            }
            if (parser.getMessageSegment("MSH", 8) == "ESU^U01^ESU_U01")
            {
                string AckMsg = "MSH|^~\\&|" + SendingApp + "|" + SendingFac + "|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||ACK^U01^ACK|" + Guid.NewGuid().ToString() + "|P|2.5.1||||||UNICODE UTF-8" + Convert.ToChar(13).ToString() +
                            "MSA|AA|" + MsgId + Convert.ToChar(13).ToString();
                GlobalData.DisplayDataReading(AckMsg);
                AckMsg = Convert.ToChar(11).ToString() + AckMsg + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();

                byte[] AckBytes = encoder.GetBytes(AckMsg);
                clientStream.Write(AckBytes, 0, AckBytes.Length);
                clientStream.Flush();
            }
            if (parser.getMessageSegment("MSH", 8) == "ESR^U02^ESR_U02")
            {
                string AckMsg = "MSH|^~\\&|" + SendingApp + "|" + SendingFac + "|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||ACK^U02^ACK|" + Guid.NewGuid().ToString() + "|P|2.5.1||||||UNICODE UTF-8" + Convert.ToChar(13).ToString() +
                            "MSA|AA|" + MsgId + Convert.ToChar(13).ToString();
                GlobalData.DisplayDataReading(AckMsg);
                AckMsg = Convert.ToChar(11).ToString() + AckMsg + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();


                byte[] AckBytes = encoder.GetBytes(AckMsg);
                clientStream.Write(AckBytes, 0, AckBytes.Length);
                clientStream.Flush();
            }
            if (parser.getMessageSegment("MSH", 8) == "INU^U06^INU_U06")
            {
                string AckMsg = "MSH|^~\\&|" + SendingApp + "|" + SendingFac + "|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||ACK^U06^ACK|" + Guid.NewGuid().ToString() + "|P|2.5.1||||||UNICODE UTF-8" + Convert.ToChar(13).ToString() +
                            "MSA|AA|" + MsgId + Convert.ToChar(13).ToString();
                GlobalData.DisplayDataReading(AckMsg);
                AckMsg = Convert.ToChar(11).ToString() + AckMsg + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();
                byte[] AckBytes = encoder.GetBytes(AckMsg);
                clientStream.Write(AckBytes, 0, AckBytes.Length);
                clientStream.Flush();
            }
            if (parser.getMessageSegment("MSH", 8) == "INU^U05^INU_U05")
            {
                string AckMsg = "MSH|^~\\&|" + SendingApp + "|" + SendingFac + "|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||ACK^U05^ACK|" + Guid.NewGuid().ToString() + "|P|2.5.1||||||UNICODE UTF-8" + Convert.ToChar(13).ToString() +
                            "MSA|AA|" + MsgId + Convert.ToChar(13).ToString();
                GlobalData.DisplayDataReading(AckMsg);
                AckMsg = Convert.ToChar(11).ToString() + AckMsg + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();
                byte[] AckBytes = encoder.GetBytes(AckMsg);
                clientStream.Write(AckBytes, 0, AckBytes.Length);
                clientStream.Flush();
            }
            if (parser.getMessageSegment("MSH", 8) == "INR^U06^INR_U06")
            {
                string AckMsg = "MSH|^~\\&|" + SendingApp + "|" + SendingFac + "|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||ACK^U06^ACK|" + Guid.NewGuid().ToString() + "|P|2.5.1||||||UNICODE UTF-8" + Convert.ToChar(13).ToString() +
                            "MSA|AA|" + MsgId + Convert.ToChar(13).ToString();
                GlobalData.DisplayDataReading(AckMsg);
                AckMsg = Convert.ToChar(11).ToString() + AckMsg + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();
                byte[] AckBytes = encoder.GetBytes(AckMsg);
                clientStream.Write(AckBytes, 0, AckBytes.Length);
                clientStream.Flush();
            }
            if (parser.getMessageSegment("MSH", 8) == "EAN^U09^EAN_U09")
            {
                string AckMsg = "MSH|^~\\&|" + SendingApp + "|" + SendingFac + "|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||ACK^U09^ACK|" + Guid.NewGuid().ToString() + "|P|2.5.1||||||UNICODE UTF-8" + Convert.ToChar(13).ToString() +
                            "MSA|AA|" + MsgId + Convert.ToChar(13).ToString();
                GlobalData.DisplayDataReading(AckMsg);
                AckMsg = Convert.ToChar(11).ToString() + AckMsg + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();

                byte[] AckBytes = encoder.GetBytes(AckMsg);
                clientStream.Write(AckBytes, 0, AckBytes.Length);
                clientStream.Flush();
            }
            // QBP^ZIC^QBP_Q11 is answered with an RSP^ZIC^RSP_K11 header and MSA only, with no
            // query result segments.
            if (parser.getMessageSegment("MSH", 8) == "QBP^ZIC^QBP_Q11")
            {
                string AckMsg = "MSH|^~\\&|" + SendingApp + "|" + SendingFac + "|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||RSP^ZIC^RSP_K11|" + Guid.NewGuid().ToString() + "|P|2.5.1||||||UNICODE UTF-8" + Convert.ToChar(13).ToString() +
                            "MSA|AA|" + MsgId + Convert.ToChar(13).ToString();
                GlobalData.DisplayDataReading(AckMsg);
                AckMsg = Convert.ToChar(11).ToString() + AckMsg + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();
                byte[] AckBytes = encoder.GetBytes(AckMsg);
                clientStream.Write(AckBytes, 0, AckBytes.Length);
                clientStream.Flush();
            }
            // Every SPM and OBX segment is read and stored before the ACK^R22^ACK reply is built,
            // so the reply goes out only after obs.Insert returns; if storing throws, this frame
            // gets no reply.
            if (parser.getMessageSegment("MSH", 8) == "OUL^R22^OUL_R22")
            {
                // Segments are split on carriage return, and the loop stops before the last
                // element, the text after the final carriage return.
                string[] allmessage = Rec_Message.Split(new char[] { '\r' });
                for (int i = 0; i < allmessage.Length - 1; i++)
                {
                    if (allmessage[i].StartsWith("SPM"))
                    {
                        // obs.LabNo comes from SPM field 2 and stays the same for every OBX that
                        // follows in this frame.
                        obs.LabNo = allmessage[i].Split(new char[] { '|' })[2].Trim();
                    }
                    if (allmessage[i].StartsWith("OBX"))
                    {
                        // Example: OBX|1|NM|123&0&F^Assay||4.5 gives field 3 '123&0&F^Assay' and
                        // field 5 '4.5'; the part before '^' split on '&' gives code '123' and
                        // flag 'F'. A field 3 with fewer than three '&' parts makes the index 2
                        // lookup throw, which ends the frame in the outer catch.
                        code = allmessage[i].Split(new char[] { '|' })[3].Split(new char[] { '^' })[0].Split(new char[] { '&' })[0].Trim();
                        reading = allmessage[i].Split(new char[] { '|' })[5].Trim();
                        string flag = allmessage[i].Split(new char[] { '|' })[3].Split(new char[] { '^' })[0].Split(new char[] { '&' })[2].Trim();
                        string _date = "";
                        try
                        {
                            // Field 19 is the result time when present; a shorter segment throws
                            // and is caught here, and an empty value falls back too, both to the
                            // current time as yyyyMMddHHmmss.
                            _date = allmessage[i].Split(new char[] { '|' })[19].Trim();
                            if (string.IsNullOrEmpty(_date)) _date = DateTime.Now.ToString("yyyyMMddHHmmss");
                        }
                        catch (Exception E)
                        {
                            GlobalData.DisplayData(E.Message);
                            _date = DateTime.Now.ToString("yyyyMMddHHmmss");
                        }
                        obs.dtentry = _date;
                        // Param joins the machine and the assay code, so MachineID M1 and code 123
                        // give M1_123.
                        obs.Param = MachineID + "_" + code;
                        obs.Machine = MachineID;
                        obs.Reading = reading;
                        // Only OBX segments whose flag is F are added to obs.dtRecord; the others
                        // are parsed but not stored.
                        if (flag == "F")
                        {
                            obs.AddRecord();
                        }
                    }
                }
                // Insert runs once per frame, and only when at least one row was added.
                if (obs.dtRecord.Rows.Count > 0)
                {
                    obs.Insert();
                }
                string AckMsg = "MSH|^~\\&|" + SendingApp + "|" + SendingFac + "|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||ACK^R22^ACK|" + Guid.NewGuid().ToString() + "|P|2.5.1||||||UNICODE UTF-8" + Convert.ToChar(13).ToString() +
                             "MSA|AA|" + MsgId + Convert.ToChar(13).ToString();
                GlobalData.DisplayDataReading(AckMsg);
                AckMsg = Convert.ToChar(11).ToString() + AckMsg + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();

                byte[] AckBytes = encoder.GetBytes(AckMsg);
                clientStream.Write(AckBytes, 0, AckBytes.Length);
                clientStream.Flush();
            }
            else if (parser.getMessageSegment("MSH", 8) == "QBP^ZOS^QBP_Q11")
            {
                // QPD index 2 and 3 serve as query id and sample id, and both are echoed into the
                // QAK, QPD, SPM and PID segments of the response.
                string Que_Id = parser.getMessageSegment("QPD", 2);
                string Sample_Id = parser.getMessageSegment("QPD", 3);
                string MsgId1 = parser.getMessageSegment("MSH", 9);

                // Sample_Id passes through MySqlHelper.EscapeString, with null treated as empty,
                // before it goes inside the quoted CALL argument; MachineID is inserted as read
                // from settings. Each returned row is one order.
                DataTable dt = Util_local.getDT(" CALL select_MachineOrder('" + MachineID + "','" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(Sample_Id ?? "") + "','')  ");
                string patientName = "";
                // patientName ends as the Pname of the last row; with no rows it stays empty and
                // the PID name part is blank.
                for (int k = 0; k < dt.Rows.Count; k++)
                {
                    patientName = dt.Rows[k]["Pname"].ToString().Trim();
                }

                StringBuilder sb = new StringBuilder();
                sb.Append("MSH|^~\\&|" + SendingApp + "|" + SendingFac + "|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||RSP^ZOS^RSP_K11|" + Guid.NewGuid().ToString() + "|P|2.5.1||||||UNICODE UTF-8" + Convert.ToChar(13).ToString());
                sb.Append("MSA|AA|" + MsgId1 + Convert.ToChar(13).ToString());
                sb.Append("QAK|" + Que_Id + "|OK|ZOS^Order for Specimen^ARCHITECT " + Convert.ToChar(13).ToString());
                sb.Append("QPD|ZOS^Order for Specimen^ARCHITECT|" + Que_Id + "|" + Sample_Id + Convert.ToChar(13).ToString());
                sb.Append("SPM|1|" + Sample_Id + "|||||||||P" + Convert.ToChar(13).ToString());
                sb.Append("PID|1||" + Sample_Id + "||^" + patientName + "^|||" + Convert.ToChar(13).ToString());
                sb.Append("PV1|1|N|||||" + Convert.ToChar(13).ToString());

                // Each order row adds ORC, TQ1, OBR and NTE segments numbered from 1. Two rows
                // give set ids 1 and 2, each with its AssayNo in OBR; zero rows send the header
                // segments with no orders.
                int Ordcnt = 1;
                foreach (DataRow Orddr in dt.Rows)
                {
                    sb.Append("ORC|NW" + Convert.ToChar(13).ToString());
                    sb.Append("TQ1|" + Ordcnt + "||||||||S" + Convert.ToChar(13).ToString());
                    sb.Append("OBR|" + Ordcnt + "|||" + Orddr["AssayNo"].ToString() + "^^ARCHITECT|||||||A " + Convert.ToChar(13).ToString());
                    sb.Append("NTE|" + Ordcnt + "||Order Comment " + Convert.ToChar(13).ToString());
                    Ordcnt++;
                }
                GlobalData.DisplayDataReading(sb.ToString());
                // Rec_Message is reused to hold the framed response, since the parsed text is not
                // needed after this point.
                Rec_Message = Convert.ToChar(11).ToString() + sb.ToString() + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();
                byte[] Senddata = encoder.GetBytes(Rec_Message);
                clientStream.Write(Senddata, 0, Senddata.Length);
                clientStream.Flush();
            }



        }
        catch (Exception ex) { GlobalData.DisplayDataReading(ex.Message); }
    }

    private void SaveMessage(string Rec_Message)
    {
    }

    /// <summary>
    /// Aborts the listener thread, then stops the listener; connection threads started by
    /// ListenForClients are not tracked, so open connections are not closed by this.
    /// </summary>
    public void closeCon()
    {
        listenThread.Abort();
        tcpListener.Stop();
    }


    /// <summary>
    /// StreamWriter(filename) replaces any existing file of that name; a failure is reported
    /// through LogWarning and not rethrown.
    /// </summary>
    private void WriteMessagetoFile(string message, string filename)
    {
        try
        {
            LogInformation("Received message. Saving to file " + filename);
            System.IO.StreamWriter sw = new System.IO.StreamWriter(filename);
            sw.Write(message);
            sw.Close();
        }
        catch (Exception e)
        {
            LogWarning("Failed to write file " + filename);
            LogWarning(e.Message);
        }
    }

    private void LogInformation(string message)
    {
        Console.WriteLine(DateTime.Now + ": " + message);
    }

    private void LogWarning(string message)
    {
        // The color is reset after the line, so later console output keeps its normal color.
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.WriteLine("WARNING: " + message);
        Console.ResetColor();
    }

}
