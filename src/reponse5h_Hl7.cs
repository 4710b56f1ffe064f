/*
 * Runs an HL7 server over TCP. load starts a listener thread on the configured port, and each
 * accepted connection gets its own thread that reads bytes, splits out framed messages and passes
 * each one to saveMessage. Result messages are written to a timestamped .hl7 file and
 * acknowledged. Order queries get an acknowledgement followed by an order message built from the
 * rows the database returns for the sample. Every reply is framed with 0x0B before it and 0x1C
 * 0x0D after it.
 */
using DataServer;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.IO;
using System.Data;
using MySql.Data.MySqlClient;

public class reponse5h_Hl7
{
    DataLog dl = new DataLog();

    private TcpListener tcpListener;
    private Thread listenThread;
    /// <summary>
    /// Set on every read and shared by all connection threads; saveMessage uses it to encode
    /// replies.
    /// </summary>
    private ASCIIEncoding encoder;

    private int _seq = 0;

    string MachineID = "";
    string testname = "";
    string code = "";
    public void load()
    {
        try
        {
            MachineID = Util.getApp("Machine");

            // Listens on all local addresses.
            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();

            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now.ToString());
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
            // The failure is logged and then passed on to the caller.
            throw ex;
        }
    }

    private void ListenForClients()
    {
        // Start runs on this thread, so a failure to bind the port shows up here and not in load.
        this.tcpListener.Start();

        while (true)
        {
            //blocks until a client has connected to the server
            TcpClient client = this.tcpListener.AcceptTcpClient();

            //create a thread to handle communication 
            //with connected client
            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            // Each connection gets its own thread and its own Rec_Message buffer; this loop never
            // returns on its own.
            clientThread.Start(client);
        }
    }

    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        NetworkStream clientStream = tcpClient.GetStream();

        string Rec_Message = "";

        // At most 50000 bytes are read per call.
        byte[] arrb = new byte[50000];
        while (true)
        {
            int bytesRead = 0;

            try
            {
                //blocks until a client sends a message
                bytesRead = clientStream.Read(arrb, 0, 50000);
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
            encoder = new ASCIIEncoding();
            System.Diagnostics.Debug.WriteLine(encoder.GetString(arrb, 0, bytesRead));

            int l = bytesRead;


            // The bytes read are joined to any partial message; each message ended by 0x1C is
            // passed on without its 0x0B frame-start byte, and the rest waits for the next read.
            for (int i = 0; i < l; i++)
                Rec_Message += Convert.ToChar(arrb[i]);

            // A fresh buffer each pass; the bytes were already copied into Rec_Message.
            arrb = new byte[50000];
            foreach (string frame in Util.TakeMllpMessages(ref Rec_Message))
            {
                saveMessage(frame.Trim(), clientStream, tcpClient);
            }
        }
    }


    private void saveMessage(string Rec_Message, NetworkStream clientStream, TcpClient tcpClient)
    {
        try
        {
            HL7_Parser objhl7 = new HL7_Parser(Rec_Message);
            GlobalData.DisplayData(Rec_Message.Trim());
            // Only result messages and order queries get a reply; any other type is displayed and
            // ignored.
            if (objhl7.getMessageSegment("MSH", 8) == "ORU^R01")
            {
                // FileWriteLOCATION is joined without a separator, so the setting must end with
                // one.
                string filename = Util.getApp("FileWriteLOCATION") + DateTime.Now.ToString("yyyyMMddHHmmss") + ".hl7";

                WriteMessagetoFile(Rec_Message.Trim(), filename);

                // The control IDs in MSH and MSA are fixed values, not taken from the received
                // message.
                string ackResponse =
                      "MSH|^~\\&|respons®5H||host||"
                      + DateTime.Now.ToString("yyyyMMddHHmmss") + "||ACK|8260||2.5||||NE||UNICODE UTF-8|" + Convert.ToChar(13) + "MSA|AA|6259||" + Convert.ToChar(13);
                GlobalData.DisplayDataReading(ackResponse);
                ackResponse = Convert.ToChar(11) + ackResponse + Convert.ToChar(28) + Convert.ToChar(13);

                // ASCIIEncoding turns any character above 127 into '?'.
                byte[] buffer = encoder.GetBytes(ackResponse);
                clientStream.Write(buffer, 0, buffer.Length);
                clientStream.Flush();
            }
            else if (objhl7.getMessageSegment("MSH", 8) == "TSREQ")
            {
                string sampleID = "";

                sampleID = objhl7.getMessageSegment("QPD", 3);

                // The query's own control ID, from MSH position 9, is echoed in the reply header.
                string outHL7 = "MSH|^~\\&|||||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||QCK^Q02|" + objhl7.getMessageSegment("MSH", 9) + "|P|2.3.1||||0||ASCII|||" + Convert.ToChar(13) +
                                "MSA|AA|1|Message accepted|||0|" + Convert.ToChar(13) +
                               "ERR|0|" + Convert.ToChar(13);

                StringBuilder H7 = new StringBuilder();
                // The sample ID is escaped with MySqlHelper.EscapeString, with null becoming
                // empty, before it is placed inside quotes; each returned row's AssayNo becomes
                // one ordered test.
                DataTable objdt = Util_local.getDT(" CALL select_MachineOrder('" + MachineID + "','" + MySqlHelper.EscapeString(sampleID ?? "") + "','')  ");

                GlobalData.DisplayDataReading(outHL7);

                // The acknowledgement goes out as its own frame before the order message.
                outHL7 = Convert.ToChar(11) + outHL7 + Convert.ToChar(28) + Convert.ToChar(13);
                byte[] buffer = encoder.GetBytes(outHL7);
                clientStream.Write(buffer, 0, buffer.Length);
                clientStream.Flush();

                StringBuilder h7DataMessage = new StringBuilder();
                h7DataMessage.Append("MSH|^~\\&|host||cobas 8000||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||OML^O33|6259||2.5||||NE||8859/1" + Convert.ToChar(13));

                h7DataMessage.Append("PID|1|" + sampleID + "||||||" + Convert.ToChar(13));

                h7DataMessage.Append("SPM||" + sampleID + "||S1||not|||||P|||^^^^|||||||||||||" + Convert.ToChar(13));

                h7DataMessage.Append("SAC||||||||||50690|2" + Convert.ToChar(13));

                // Set IDs count from 1, and each row adds a TQ1 segment and then its OBR; for
                // example, two rows give TQ1, OBR|1, TQ1, OBR|2.
                int i = 1;
                foreach (DataRow dr in objdt.Rows)
                {
                    h7DataMessage.Append("TQ1|1||||||||R" + Convert.ToChar(13));

                    h7DataMessage.Append("OBR|" + i + "|||" + dr["AssayNo"].ToString() + "^|||||||A" + Convert.ToChar(13));

                    i++;
                }

                GlobalData.DisplayDataReading(h7DataMessage.ToString());

                outHL7 = "";
                outHL7 = Convert.ToChar(11) + h7DataMessage.ToString() + Convert.ToChar(28) + Convert.ToChar(13);
                buffer = encoder.GetBytes(outHL7);
                clientStream.Write(buffer, 0, buffer.Length);
                clientStream.Flush();
            }
        }
        catch (Exception ex)
        {
            // Errors, including a failed database call or write, are only displayed; the
            // connection loop goes on reading.
            GlobalData.DisplayDataReading(ex.Message);
        }        
    }

    private void saveMessage(string Rec_Message)
    {
    }

    public void closeCon()
    {
        // Stops the accept thread and the listener; the connection threads are not referenced
        // here.
        listenThread.Abort();
        tcpListener.Stop();
    }

    private void WriteMessagetoFile(String message, String filename)
    {
        try
        {
            LogInformation("Received message. Saving to file " + filename);
            // A StreamWriter opened on a path replaces any existing file of that name.
            var writer = new System.IO.StreamWriter(filename);
            writer.Write(message);
            writer.Close();
        }
        catch (Exception ex)
        {
            LogWarning("Failed to write file " + filename);
            LogWarning(ex.Message);
        }
    }

    private void LogInformation(String message)
    {
        Console.WriteLine(DateTime.Now + ": " + message);
    }

    private void LogWarning(String message)
    {
        // The colour is reset after each warning, so later output is not affected.
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.WriteLine("WARNING: " + message);
        Console.ResetColor();
    }
}
