/*
 * Accepts HL7 messages over TCP on the configured PortNo and answers each chunk it reads with a
 * fixed acknowledgement. The constructor starts one listener thread, which accepts clients without
 * end and gives each connection its own thread running HandleClientComm. That thread reads up to
 * 4096 bytes at a time, turns the buffer into text, shows and logs it through
 * GlobalData.DisplayData, and writes the acknowledgement back over the same connection.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using System.Management;

public class HL7Server
{
    private TcpListener tcpListener;
    private Thread listenThread;
    private ASCIIEncoding encoder = new ASCIIEncoding();
    private DataLog dl = new DataLog();
    private TcpClient tcpClient;
    /// <summary>
    /// Thread-static, so once a client thread stores its own stream here, writeToclient on that
    /// thread replies on that stream and not on another client's.
    /// </summary>
    [ThreadStatic]
    private static NetworkStream clientStream;

    public HL7Server()
    {
        // The listener is only started on the new thread, so a port that cannot be bound fails
        // there, outside this try.
        try
        {
            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();
            GlobalData.DisplayData("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now.ToString());
        }
        catch (System.Exception ex)
        {
            GlobalData.DisplayDataReading(ex.Message);
            throw ex;
        }
    }

    private void ListenForClients()
    {
        tcpListener.Start();
        while (true)
        {
            // Blocks until a client connects; the loop has no exit, so the listener runs for the
            // life of the process.
            TcpClient client = this.tcpListener.AcceptTcpClient();
            TcpClient c = client;
            ASCIIEncoding enc = new ASCIIEncoding();
            NetworkStream n = c.GetStream();
            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            clientThread.Start(client);
        }
    }

    private void HandleClientComm(object client)
    {
        string RecMsg = "";
        byte[] message = new byte[4096];
        // Each client thread keeps reading until the client closes the connection, when Read
        // returns 0, or until a socket error occurs.
        NetworkStream stream = ((TcpClient)client).GetStream();
        clientStream = stream;
        while (true)
        {
            int bytesRead = 0;
            try
            {
                bytesRead = stream.Read(message, 0, 4096);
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
            System.Diagnostics.Debug.WriteLine(encoder.GetString(message, 0, bytesRead));

            int intArrayLen = message.Length;
            // Characters are taken from index 1, past the leading frame byte, up to four bytes
            // short of the buffer's length.
            for (int i = 1; i < intArrayLen - 4; i++)
                RecMsg += System.Convert.ToChar(message[i]).ToString();

            saveMessage(RecMsg);

            // The same acknowledgement text, control ID included, is returned for every message.
            string hl7ACK = "";
            hl7ACK = "MSH|^~\\&|||PARAS|MIRTH|20120129160935||ACK|0032066|T|2.5"
                    + System.Convert.ToChar(13).ToString()
                    + "MSA|AA|0032066";
            // The ACK is wrapped in the MLLP start byte 11 and end bytes 28 and 13 and sent back.
            RecMsg = "";
            hl7ACK = System.Convert.ToChar(11).ToString()
                    + hl7ACK
                    + System.Convert.ToChar(28).ToString()
                    + System.Convert.ToChar(13).ToString();
            writeToclient(hl7ACK);
        }
    }
    private void saveMessage(string Rec_Message)
    {
        GlobalData.DisplayData(Rec_Message);
    }
    /// <summary>
    /// Writes through the stream that the current thread stored in HandleClientComm; on a thread
    /// that never stored one, the field is null.
    /// </summary>
    private void writeToclient(string hl7Ack)
    {
        byte[] message = encoder.GetBytes(hl7Ack);
        clientStream.Write(message, 0, message.Length);
        clientStream.Flush();
    }
}
