/*
 * Runs a TCP server that receives HL7 messages, stores the results of each ORU^R01 message and
 * answers it with an acknowledgement message. load starts a listener thread on the configured
 * port, and each accepted connection gets its own thread running HandleClientComm, which feeds
 * every read to processMultipleOrder. That method cuts the byte stream at start byte 0x0b and end
 * byte 0x1c and passes each complete message to saveMessage. saveMessage parses the message,
 * writes the readings and replies on the same stream.
 */
using System;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Text;

public class VISIONPRO_LH7
{
    private TcpListener tcpListener;
    private Thread listenThread;
    private ASCIIEncoding encoder;
    /// <summary>
    /// Marked per-thread, so each connection thread keeps its own unfinished message between reads
    /// and text from different connections never mixes.
    /// </summary>
    [ThreadStatic]
    private static string pendingMessage;
    private DataLog dl = new DataLog();
    private int _seq = 0;
    string MachineID = "";
    string reading = "";
    string code="";


    public void load()
    {
        try
        {
            MachineID = Util.getApp("Machine");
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
        tcpListener.Start();
        while (true)
        {
            //blocks until a client has connected to the server
            TcpClient client = tcpListener.AcceptTcpClient();
            //create a thread to handle communication with connected client
            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            clientThread.Start(client);
        }
    }

    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        NetworkStream clientStream = tcpClient.GetStream();

        String message = "";
        byte[] inbuffer = new byte[4096];
        while (true)
        {
            int bytesRead = 0;
            try
            {
                //blocks until a client sends a message
                bytesRead = clientStream.Read(inbuffer, 0, 4096);
            }
            catch
            {
                //a socket error has occured
                return;
            }

            // A read of zero bytes means the client closed the connection, which ends this thread.
            if (bytesRead == 0)
            {
                return;
            }

            // The encoder field is set here on every read, before processMultipleOrder runs, so
            // saveMessage always has it when building the reply.
            encoder = new ASCIIEncoding();
            System.Diagnostics.Debug.WriteLine(encoder.GetString(inbuffer, 0, bytesRead));

            // Only the bytes just read are scanned; text of a message not yet ended is kept
            // between calls until its end byte arrives.
            byte[] received = new byte[bytesRead];
            Array.Copy(inbuffer, received, bytesRead);
            processMultipleOrder(received, clientStream, tcpClient);

            //clear the buffer
            inbuffer = new byte[4096];
                        DataLog dm = new DataLog();
            dm.strPrefix = "EX";
            dm.GeneralLog(message+"\n\n\n");
            bytesRead = 0;
            message = "";
        }
    }


    #region Read Data

    private void processMultipleOrder(byte[] message, NetworkStream clientStream, TcpClient tcpClient)
    {
    
        int intLen = message.Length;

        // Text left over from this thread's previous read is continued, so a message split over
        // several reads is rebuilt.
        string rec_Message = pendingMessage ?? "";

        for (int i = 0; i < intLen; i++)
        {
            if (Convert.ToChar(message[i]) == 0x0b)    // 11 ,  SB
            {
                // A start byte discards anything collected so far, including bytes that followed
                // the previous end byte, such as a trailing carriage return.
                rec_Message = "";
            }
            else if (Convert.ToChar(message[i]) == 0x1c)        //end message 28  <FS>
            {
                saveMessage(rec_Message, clientStream, tcpClient);
                rec_Message = "";
            }
            else
            {
                rec_Message = rec_Message + Convert.ToChar(message[i]);
            }
        }
        pendingMessage = rec_Message;
    }

    private void saveMessage(string Rec_Message, NetworkStream clientStream, TcpClient tcpClient)
    {

        string uuID = Guid.NewGuid().ToString();
        string strMshSendingApp = "";
        string strMshSendingFac = "";
        string responseSendingLab = "";
        string strFlag = "";
        string strResponseMessageId = "";

        try
        {
            GlobalData.DisplayData(Rec_Message.Trim());
            HL7_Parser hl7 = new HL7_Parser(Rec_Message);
            string myResponse = "";

            // These use HL7_Parser's own field numbering for MSH; the values are echoed into the
            // reply.
            strMshSendingApp = hl7.getMessageSegment("MSH", 2);
            strMshSendingFac = hl7.getMessageSegment("MSH", 3);
            strResponseMessageId = hl7.getMessageSegment("MSH", 9);

           

            Mac_Observation dm = new Mac_Observation();
            
            // Only results messages are stored and answered; a message of any other type gets no
            // reply.
            if (hl7.getMessageSegment("MSH", 8) == "ORU^R01")
            {
                // Segments are split on carriage returns and the last piece is not examined. An
                // OBR segment sets the lab number for the OBX segments that follow it.
                string[] lines = Rec_Message.Split('\r');
                
                for (int i = 0; i < lines.Length - 1; i++)
                {
                    if (lines[i].StartsWith("OBR"))
                    {
                        dm.LabNo = lines[i].Split('|')[3].Trim();
                    }

                    if (lines[i].StartsWith("OBX"))
                    {
                        // For "OBX|1|NM|x|GLU|5.4" the code is GLU at index 4 and the reading is
                        // 5.4 at index 5. A blank reading adds no row, and the same dm object
                        // carries its fields from one OBX segment to the next.
                        code = lines[i].Split('|')[4].Trim();
                        reading = lines[i].Split('|')[5].Trim();
                        dm.Param = MachineID + "_" + code;
                        dm.Machine = MachineID;
                        dm.Reading = reading;
                        if (reading != "")
                        {
                            dm.AddRecord();
                        }

                    }
                }
                if (dm.dtRecord.Rows.Count > 0)
                {
                    dm.Insert();
                }

                // The reply puts the received sending application and facility into its own
                // header. The received message ID is used both as this message's ID and in the MSA
                // segment, with code AA.
                myResponse = "MSH|^~\\&|" + strMshSendingApp + "|" + strMshSendingFac +
                "|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||ACK^R01|" + strResponseMessageId + "|P|2.3.1||||||UNICODE UTF-8" + Convert.ToChar(0x0d).ToString() +
                "MSA|AA|" + strResponseMessageId + "|Message accepted|||0|" + Convert.ToChar(0x0d).ToString();

                GlobalData.DisplayDataReading(myResponse);

           
                // The reply is wrapped in the same framing the reader expects: 0x0b before it,
                // then 0x1c and a carriage return after it.
                myResponse = Convert.ToChar(0x0b).ToString() + myResponse + Convert.ToChar(0x1c).ToString() + Convert.ToChar(0x0d).ToString();
                byte[] buffer = encoder.GetBytes(myResponse);
                clientStream.Write(buffer, 0, buffer.Length);
                clientStream.Flush();
            }
        }
        catch (Exception ex)
        {
            GlobalData.DisplayDataReading(ex.Message);
        }

    }

    private void saveMessage(string Rec_Message)
    {

    }

    #endregion

    public void closeCon()
    {
        // Stops the accept-loop thread and then the listener; client threads that were already
        // started keep running.
        listenThread.Abort();
        tcpListener.Stop();
    }


    private void WriteMessagetoFile(String message, String filename)
    {
        try
        {
            LogInformation("Received message. Saving to file " + filename);
            System.IO.StreamWriter objfile = new System.IO.StreamWriter(filename);
            objfile.Write(message);
            objfile.Close();
        }
        catch (Exception ex)
        {
            LogWarning("Failed to write file " + filename);
            LogWarning(ex.Message);
        }
    }



    private void LogInformation(string message)
    {
        Console.WriteLine(DateTime.Now + ": " + message);
    }



    private void LogWarning(string message)
    {
        // The colour is reset after the line so later console output keeps the default colour.
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.WriteLine("WARNING: " + message);
        Console.ResetColor();
    }

}
