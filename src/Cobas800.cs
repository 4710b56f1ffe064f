/*
 * Runs a TCP server for HL7 messages framed by a start byte and an FS CR ending. load starts a
 * listener thread, each accepted client gets its own thread, and every read is unwrapped and
 * passed to saveMessage. Result messages (OUL^R22) are written to a file and acknowledged. Order
 * queries (TSREQ) are acknowledged and then answered with an order message built from the
 * database.
 */
using DataServer;
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Data;
using MySql.Data.MySqlClient;


public class Cobas800
{

    private TcpListener tcpListener;
    private Thread listenThread;
    private ASCIIEncoding encoder;
    DataLog dl = new DataLog();

    /// <summary>
    /// Sequence added to file names; it is incremented with Interlocked because client threads run
    /// at the same time.
    /// </summary>
    private int _seq = 0;

    String MachineID = "";
    String testname = "";
    String code = "";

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
            // Logs and rethrows, so a bad port setting makes load fail.
            throw ex;
        }

    }

    /// <summary>
    /// Runs on its own thread and blocks in AcceptTcpClient; the loop ends only when the thread is
    /// stopped.
    /// </summary>
    private void ListenForClients()
    {
        this.tcpListener.Start();

        while (true)
        {
            TcpClient client = this.tcpListener.AcceptTcpClient();

            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            clientThread.Start(client);
        }
    }

    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        NetworkStream clientStream = tcpClient.GetStream();

        string Rec_Message = "";
        byte[] message = new byte[50000];

        // Each Read is treated as one whole message, so the bytes of a message that arrive in a
        // later read are handled as a separate message.
        while (true)
        {
            int bytesRead = 0;

            try
            {
                bytesRead = clientStream.Read(message, 0, 50000);
            }
            catch
            {
                return;
            }

            // Zero bytes means the client closed the connection, which ends this thread.
            if (bytesRead == 0)
            {
                return;
            }

            encoder = new System.Text.ASCIIEncoding();
            System.Diagnostics.Debug.WriteLine(encoder.GetString(message, 0, bytesRead));

            int len = bytesRead;

            // Skips the leading framing byte at index 0 and the trailing FS and CR framing
            // bytes of the bytes read.
            for (int i = 1; i < len - 2; i++)
            {
                Rec_Message = Rec_Message + Convert.ToChar(message[i]);
            }
            message = new byte[50000];

            saveMessage(Rec_Message, clientStream, tcpClient);
            Rec_Message = "";
        }
    }

    private void saveMessage(string Rec_Message, NetworkStream clientStream, TcpClient tcpClient)
    {
        try
        {
            HL7_Parser Msg = new HL7_Parser(Rec_Message);
            GlobalData.DisplayData(Rec_Message.Trim());

            // Position 8 of MSH selects the reply, OUL^R22 or TSREQ; any other message is shown
            // but not answered.
            if (Msg.getMessageSegment("MSH", 8) == "OUL^R22")
            {
                // The name joins the configured folder, the current time and the sequence, so two
                // messages in the same second still get different names.
                String File = Util.getApp("FileWriteLOCATION") + DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + Interlocked.Increment(ref _seq) + ".txt";
                // If writing fails, the exception reaches the catch below and no acknowledgement
                // is sent.
                WriteMessagetoFile(Rec_Message, File);

                String ASCIIpart = "MSH|^~\\&|cobas 8000||host||" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "||ACK|8260||2.5||||NE||UNICODE UTF-8|" + Convert.ToChar(13) + "MSA|AA|6259||" + Convert.ToChar(13);
                GlobalData.DisplayDataReading(ASCIIpart);

                // Wraps the reply in the same framing: char 11 before, chars 28 and 13 after.
                ASCIIpart = Convert.ToChar(11) + ASCIIpart + Convert.ToChar(28) + Convert.ToChar(13);
                byte[] MsgACK = encoder.GetBytes(ASCIIpart);


                clientStream.Write(MsgACK, 0, MsgACK.Length);
                clientStream.Flush();
            }

            else if (Msg.getMessageSegment("MSH", 8) == "TSREQ")
            {
                StringBuilder sb = new StringBuilder();
                String LabNo = Msg.getMessageSegment("QPD", 3);

                // The query acknowledgement echoes the value at MSH position 9; QPD position 3
                // supplied the lab number.
                String ASCIIpart = "MSH|^~\\&|||||" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "||QCK^Q02|" + Msg.getMessageSegment("MSH", 9) + "|P|2.3.1||||0||ASCII|||" + Convert.ToChar(13) + "MSA|AA|1|Message accepted|||0|" + Convert.ToChar(13) + "ERR|0|" + Convert.ToChar(13);
                DataTable dtOrder = Util_local.getDT(" CALL select_MachineOrder('" + MachineID + "','" + MySqlHelper.EscapeString(LabNo ?? "") + "','')  ");

                GlobalData.DisplayDataReading(ASCIIpart);

                ASCIIpart = Convert.ToChar(11) + ASCIIpart + Convert.ToChar(28) + Convert.ToChar(13);
                byte[] MsgACK = encoder.GetBytes(ASCIIpart);
                clientStream.Write(MsgACK, 0, MsgACK.Length);
                clientStream.Flush();

                StringBuilder _sb = new StringBuilder();
                _sb.Append("MSH|^~\\&|host||cobas 8000||" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "||OML^O33|6259||2.5||||NE||8859/1" + Convert.ToChar(13));
                _sb.Append("PID|1|" + LabNo + "||||||" + Convert.ToChar(13));
                _sb.Append("SPM||" + LabNo + "||S1||not|||||P|||^^^^|||||||||||||" + Convert.ToChar(13));
                _sb.Append("SAC||||||||||50690|2" + Convert.ToChar(13));

                // One TQ1 and one OBR are written per ordered assay, with OBR numbered from 1;
                // with no rows, only the header, patient and specimen segments are sent.
                int ttt = 1;
                foreach (DataRow dr in dtOrder.Rows)
                {
                    _sb.Append("TQ1|1||||||||R" + Convert.ToChar(13));
                    _sb.Append("OBR|" + ttt + "|||" + dr["AssayNo"].ToString() + "^|||||||A" + Convert.ToChar(13));
                    ttt++;
                }

                GlobalData.DisplayDataReading(_sb.ToString());

                ASCIIpart = Convert.ToChar(11) + _sb.ToString() + Convert.ToChar(28) + Convert.ToChar(13);
                MsgACK = encoder.GetBytes(ASCIIpart);
                clientStream.Write(MsgACK, 0, MsgACK.Length);
                clientStream.Flush();
            }
        }
        catch (Exception ex)
        {
            // Errors are only shown; the connection stays open for the next read.
            GlobalData.DisplayDataReading(ex.Message);
        }

    }

    private void saveMessage(string Rec_Message)
    {
    }

    public void closeCon()
    {
        listenThread.Abort();
        tcpListener.Stop();
    }

    /// <summary>
    /// Writes the raw message text to the file; on failure it logs and rethrows.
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
        catch (Exception ex)
        {
            LogWarning("Failed to write file " + filename);
            LogWarning(ex.Message);
            throw;
        }
    }

    private void LogInformation(string message)
    {
        Console.WriteLine(System.DateTime.Now + ": " + message);
    }

    private void LogWarning(string message)
    {
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.WriteLine("WARNING: " + message);
        Console.ResetColor();
    }
}
