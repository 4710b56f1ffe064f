/*
 * Receives HL7 messages over TCP, framed by bytes 0x0B and 0x1C, stores their OBX readings and
 * answers each result message with an acknowledgement. load starts a listener thread, and that
 * thread starts one more thread for each accepted client. Each client thread reads chunks and
 * passes them to processMultipleOrder, which uses a per-thread pending buffer to cut them into
 * complete messages. saveMessage parses ORU^R01 messages into Mac_Observation rows and writes the
 * ACK back on the same stream. A System.Timers.Timer started by load restarts the background
 * worker every SyncInterval milliseconds, and closeCon stops the listener thread and the socket.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;
using System.Diagnostics;
using System.Data;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

using System.ComponentModel;

public class ELite580
{
    #region Declaration
    TcpListener tcpListener;
    
    
    Thread listenThread;
    ASCIIEncoding encoder;
    /// <summary>
    /// ThreadStatic gives each client thread its own copy, so a partly received message on one
    /// connection never mixes with another's; on a new thread it starts as null, which
    /// processMultipleOrder treats as empty.
    /// </summary>
    [ThreadStatic]
    private static string pendingMessage;
    DataLog dl = new DataLog();
    int _seq = 0;
    string MachineID = "";
    private BackgroundWorker bwWork = new BackgroundWorker();
    string fi = Util.HexString2Ascii("0B");
    string fi1 = Util.HexString2Ascii("1C"); 
    #endregion

    #region StartListner
    public void load()
    {
        try
        {
            MachineID = Util.getApp("Machine");

            // Listens on every local interface, on the port from the PortNo setting.
            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." +  Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now.ToString());
            System.Timers.Timer _timer = new System.Timers.Timer();
            // System.Timers.Timer intervals are in milliseconds, and Elapsed is raised on a
            // thread-pool thread, not on the listener or client threads.
            _timer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            _timer.Elapsed += new System.Timers.ElapsedEventHandler(time_Elapsed);
            _timer.Enabled = true;
            _timer.Start();
            bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
            bwWork.RunWorkerAsync();
        }
        catch (Exception e)
        {
            dl.GeneralLog(e.Message);
            throw e;
        }
    }

    private void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
    }

    private void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        
        // BackgroundWorker throws InvalidOperationException if RunWorkerAsync is called while it
        // is still running, so a tick that arrives during a run is skipped.
        if (!bwWork.IsBusy)
        {
            bwWork.RunWorkerAsync();
        }
    }
    #endregion

    #region listen
    private void ListenForClients()
    {
        this.tcpListener.Start();
        while (true)
        {
            // AcceptTcpClient blocks until a device connects; each connection then gets its own
            // thread, so one slow device does not hold up the others.
            TcpClient client = this.tcpListener.AcceptTcpClient();
            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            clientThread.Start(client);
        }
    }
    #endregion

    #region receive_File_sendACKMACHINE
    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        NetworkStream clientStream = tcpClient.GetStream();
        string FullData = "";
        byte[] message = new byte[4096];

        while (true)
        {
            int bytesRead = 0;

            try
            {
                // Read blocks until data arrives; a return of 0 means the peer closed the
                // connection, and a read error also ends this client's loop.
                bytesRead = clientStream.Read(message, 0, 4096);
            }
            catch
            {
                break;
            }

            if (bytesRead == 0)
            {
                break;
            }

            // encoder is a field that saveMessage also uses to encode the ACK, so it has to be set
            // before processMultipleOrder runs.
            encoder = new ASCIIEncoding();
            Debug.WriteLine(encoder.GetString(message, 0, bytesRead));
         
            // Only the bytes just read are scanned; text of a message not yet ended is kept
            // between calls until its end byte arrives.
            byte[] received = new byte[bytesRead];
            Array.Copy(message, received, bytesRead);
            processMultipleOrder(received, clientStream, tcpClient);
            
            message = new byte[4096];
            DataLog dle = new DataLog();
            dle.strPrefix = "EX";
            dle.GeneralLog(FullData + "\n\n\n");
            bytesRead = 0;
            FullData = "";
        }
    }
    #endregion
    /// <summary>
    /// Splits the buffer on 0x0B (message start) and 0x1C (message end) and hands each complete
    /// message to saveMessage. Text that follows a start byte but has no end byte in the buffer is
    /// kept until the next read.
    /// </summary>
    private void processMultipleOrder(byte[] message, NetworkStream clientStream, TcpClient tcpClient)
    {
        int len = message.Length;
        string Rec_Message = pendingMessage ?? "";
        for (int i = 0; i < len; i++)
        {
            // Convert.ToChar(byte) gives the char with the same code. Example: the bytes 0x0B,
            // "MSH...", 0x1C, 0x0D call saveMessage with "MSH..." and leave "\r" pending, which
            // the next 0x0B discards.
            if ((Convert.ToChar(message[i]) == (char)11))
            {
                Rec_Message = "";
            }
            else if (Convert.ToChar(message[i]) == (char)28)
            {
                saveMessage(Rec_Message, clientStream, tcpClient);
                Rec_Message = "";
            }
            else
            {
                Rec_Message += Convert.ToChar(message[i]).ToString();
            }
        }
        // Stored per thread, so the next read on this connection continues the same message.
        pendingMessage = Rec_Message;
    }
    private void saveMessage(string Rec_Message, NetworkStream clientStream, TcpClient tcpClient)
    {
        try
        {
            GlobalData.DisplayData(Rec_Message);
            
            HL7_Parser hl7_Obj = new HL7_Parser(Rec_Message);
            string Reading = "", Param = "";
            // Only ORU^R01 result messages are stored and acknowledged; a message of any other
            // type gets no reply.
            if (hl7_Obj.getMessageSegment("MSH", 8) == "ORU^R01")
            {
                
                string Messagetype = hl7_Obj.getMessageSegment("MSH", 8);
                string strSample = hl7_Obj.getMessageSegment("OBR", 5);
                Mac_Observation objMac = new Mac_Observation();
                // Segments are separated by CR; the loop skips the last element, which is empty
                // when the message ends with CR.
                string[] strArr = Rec_Message.Split('\r');

                for (int i = 0; i < strArr.Length - 1; i++)
                {
                    //ORC|1|208||208||||20160711151837||||||||||||||||||
                    // OBR|1|208||HBA1C^6|||20160711111900
                    //OBX|1|NM|HbA1c^hemoglobin A1c %|| 8.04|%||||F|||20160711112324|
                    if (strArr[i].StartsWith("OBR"))
                    {
                        // The lab number is field 3 of the OBR segment, counting the segment name
                        // as field 0; every later OBX reading is stored under it.
                        objMac.LabNo = strArr[i].Split('|')[3].Trim();
                    }
                    if (strArr[i].StartsWith("OBX"))
                    {
                        // Example from the sample above: field 3 "HbA1c^hemoglobin A1c %" gives
                        // Param "hemoglobin A1c %" and field 5 " 8.04" gives Reading "8.04", so
                        // the reading is stored as MachineID + "_hemoglobin A1c %".
                        Param = strArr[i].Split('|')[3].Split('^')[1].Trim();
                        Reading = strArr[i].Split('|')[5].Trim();
                        objMac.Param = MachineID + "_" + Param;
                        objMac.Machine = MachineID;
                        objMac.Reading = Reading;
                        if (objMac.Reading!=" ")
                        objMac.AddRecord();
                    }
                }
                // The rows that AddRecord gathers are written by one Insert call per message, and
                // only when at least one OBX segment was found.
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                }


                // The ACK carries a new GUID as its control ID and MSA|AA to accept the message.
                string Response = "MSH|^~\\&|H560|Erba Mannheim|||" + System.DateTime.Now.ToString("yyyyMMdd") + "||ACK^R01|" + Guid.NewGuid().ToString() + " |P|2.3.1||||||UNICODE\rMSA|AA|1\r" + Convert.ToChar(13).ToString();
                GlobalData.DisplayDataReading(Response);
                // MLLP envelope: fi (0x0B), the message, fi1 (0x1C) and CR.
                Response = fi + Response + fi1 + Convert.ToChar(13).ToString();
                byte[] responseMessage = encoder.GetBytes(Response);
                clientStream.Write(responseMessage, 0, responseMessage.Length);
                clientStream.Flush();

            }
        }
        catch (Exception ex)
        {
            // A parse or storage error is only displayed, and no ACK is written for that message.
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
}
