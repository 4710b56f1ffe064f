/*
 * Runs an HL7 server over TCP using MLLP framing. `load` starts a listening thread on "PortNo" and
 * a timer that restarts an idle background worker. Each accepted connection gets its own thread,
 * which copies every read into an exact-length array for `processMultipleOrder`. That method cuts
 * the stream into messages between VT and FS, keeping an unfinished one in thread-static
 * `pendingMessage`, and passes each finished message to `saveMessage`. `saveMessage` handles only
 * OUL^R22 results: it stores each OBX reading under the PID lab number, then returns an HL7 ACK
 * echoing the message control id.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.IO.Ports;
using System.Net;
using System.Windows.Forms;
using System.Data;

public class YumizenP8000
{
    TcpListener tcpListener;
    Thread listenThread;
    ASCIIEncoding encoder;
    [ThreadStatic]
    private static string pendingMessage;
    DataLog dl = new DataLog();
    int _seq = 0;
    string MachineID = "";
    BackgroundWorker bwWork = new BackgroundWorker();

    string fi = Util.HexString2Ascii("0B");
    string fi1 = Util.HexString2Ascii("1C");

    #region Connect and Disconnect

    public void load()
    {
        try
        {


            MachineID = Util.getApp("Machine");

            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();

            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now.ToString());

            System.Timers.Timer timer = new System.Timers.Timer();
            timer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            // Each tick starts the worker only if it is idle.
            timer.Elapsed += new System.Timers.ElapsedEventHandler(this.time_Elapsed);
            timer.Enabled = true;
            timer.Start();

            bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
            bwWork.RunWorkerAsync();
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
            throw ex;
        }


    }

    private void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
    }

    private void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        if (!bwWork.IsBusy)
        {
            bwWork.RunWorkerAsync();
        }
    }

    #endregion

    #region Receive Member

    private void ListenForClients()
    {
        this.tcpListener.Start();

        while (true)
        {
            // The client is local to this loop, so `closeCon` does not close open connections.
            TcpClient client = this.tcpListener.AcceptTcpClient();

            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            clientThread.Start(client);
        }
    }

    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        NetworkStream clientStream = tcpClient.GetStream();

        string message_request = "";

        // Each read uses a new zeroed 100000-byte buffer; processMultipleOrder scans the bytes read.
        byte[] message = new byte[100000];

        while (true)
        {
            int bytesRead = 0;

            try
            {
                bytesRead = clientStream.Read(message, 0, 100000);
            }
            catch
            {
                break;
            }
            if (bytesRead == 0)
            {
                break;
            }

            encoder = new ASCIIEncoding();
            System.Diagnostics.Debug.WriteLine(encoder.GetString(message, 0, bytesRead));


            byte[] received = new byte[bytesRead];
            // Copying exactly `bytesRead` bytes keeps the unused zero tail of the buffer out of
            // the message scan.
            Array.Copy(message, received, bytesRead);
            processMultipleOrder(received, clientStream, tcpClient);

            message = new byte[100000];

            new DataLog { strPrefix = "EX" }.GeneralLog(message_request + "\n\n\n");

            bytesRead = 0;
            message_request = "";
        }
    }

    /// <summary>
    /// Splits a read into MLLP messages: VT starts one, FS ends and saves it; a message cut across
    /// two reads is completed by the next read.
    /// </summary>
    private void processMultipleOrder(byte[] message, NetworkStream clientStream, TcpClient tcpClient) {
        int size = message.Length;
        // `pendingMessage` is thread-static, so each connection keeps its own partial message. For
        // example, a read of "VT MSH…PID" leaves "MSH…PID" pending. The next read, "…OBX FS CR",
        // completes and saves it, and the trailing CR stays pending until the next VT clears it.
        string str = pendingMessage ?? "";
        for (int i = 0; i < size; i++) {
            if(Convert.ToChar(message[i]) == 11){
                str = "";
            } else if (Convert.ToChar(message[i]) == 28) {
                saveMessage(str, clientStream, tcpClient);
                str = "";
            } else {
                str = str + Convert.ToChar(message[i]).ToString();
            }
        }
        pendingMessage = str;
    }

    private void saveMessage(string Rec_Message, NetworkStream clientStream, TcpClient tcpClient) {
        try
        {
            GlobalData.DisplayData(Rec_Message);
            HL7_Parser hl7p = new HL7_Parser(Rec_Message);
            // Messages of any other type are ignored and get no ACK.
            if (hl7p.getMessageSegment("MSH", 8) == "OUL^R22^OUL_R22")
            {
                string message_type = hl7p.getMessageSegment("MSH", 8);
                string sampleId = hl7p.getMessageSegment("OBR", 5);

                Mac_Observation objMac = new Mac_Observation();
                string controlId = "";
                String[] rtsarr = Rec_Message.Split('\r');

                // Each segment, including the last, is expected to end in CR. The element after
                // the final CR is not read.
                for (int r = 0; r < rtsarr.Length-1; r++)
                {
                    if (rtsarr[r].StartsWith("MSH"))
                    {
                        // Index 9 is MSH-10, the control id, because the first field separator is
                        // itself MSH-1.
                        controlId = rtsarr[r].Split('|')[9].Trim();
                    }
                    if (rtsarr[r].StartsWith("PID"))
                    {
                        // The lab number is the first component of PID-3. OBX segments take the
                        // lab number set by the PID before them.
                        objMac.LabNo = rtsarr[r].Split('|')[3].Split('^')[0].Trim();
                    }
                    if (rtsarr[r].StartsWith("OBX"))
                    {
                        string param = rtsarr[r].Split('|')[3].Split('^')[0].Trim();
                        string result = rtsarr[r].Split('|')[5].Trim();
                        objMac.Param = MachineID + "_" + param;
                        objMac.Machine = MachineID;
                        objMac.Reading = result;
                        // Readings of eight or more characters are not stored.
                        if(objMac.Reading.Length < 8){
                            objMac.AddRecord();
                        }
                    }
                }

                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                }

                // Acknowledges with MSA code AA and echoes the received control id so the sender
                // can match the ACK.
                Rec_Message = "MSH|^~\\&|^|^|GALVEVIO|^|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||ACK|" + controlId + "|P|2.5||||||" +
                                  Convert.ToChar(13).ToString() + "MSA|AA|" + controlId + Convert.ToChar(13).ToString();
                // MLLP wrapping: VT before the message, FS then CR after it.
                Rec_Message = Convert.ToChar(11).ToString() + Rec_Message + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();
                // `encoder` is the instance field set in `HandleClientComm` before each read is
                // processed.
                Byte[] buff = encoder.GetBytes(Rec_Message);
                clientStream.Write(buff, 0, buff.Length);
                clientStream.Flush();
                
                GlobalData.DisplayDataReading(Rec_Message);
            }
            
        }
        catch (Exception ex)
        {
            GlobalData.DisplayDataReading(ex.Message);
        }
    }

    private void saveMessage(string Rec_Message) {
    }

    #endregion

    #region Other Member

    /// <summary>
    /// Stops the listening thread and the listener. Connection threads already running are not
    /// touched.
    /// </summary>
    public void closeCon()
    {
        listenThread.Abort();
        tcpListener.Stop();
    }

    #endregion
}
