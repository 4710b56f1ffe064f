/*
 * Runs a TCP server for an analyzer link. A listener thread accepts connections and starts one
 * thread per client. That thread reads raw bytes, answers each read with ACK, and collects the hex
 * of the data until it starts with STX and ends with EOT, then parses its patient and result
 * records into Mac_Observation rows. The send-side fields (clientStream, encoder, hexData, sb,
 * startIndex, isTransfer) are shared by all clients, so each read is handled under syncRoot.
 * write_To_Port relies on that locked block having set clientStream and encoder first.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO.Ports;

/// <summary>
/// TCP variant. Each client gets its own thread, stream and message buffer; the send state fields
/// are shared by all clients and used one client at a time.
/// </summary>
public class BIOLISNET
{
    public const byte ENQ = 0x05;
    public const byte ACK = 0x06;
    public const byte NAK = 0x15;
    public const byte EOT = 0x04;
    public const byte ETX = 0x03;
    public const byte ETB = 0x17;
    public const byte STX = 0x02;
    public const byte NEWLINE = 0x0A;

    public static byte[] ACK_BUFF = new byte[] { ACK };
    public static byte[] ENQ_BUFF = new byte[] { ENQ };
    public static byte[] NAK_BUFF = new byte[] { NAK };
    public static byte[] EOT_BUFF = new byte[] { EOT };

    TcpListener tcpListener;
    Thread listenThread;
    NetworkStream clientStream;
    ASCIIEncoding encoder;
    String hexData = "";
    DataLog dl = new DataLog();
    readonly object syncRoot = new object();
    String MSG = "";
    String MachineID = "";
    string ReqCode = "";
    int startIndex = 0;
    System.Text.StringBuilder sb = new System.Text.StringBuilder();
    bool isTransfer = false;
    string isEOT = "0";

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

    public void Order()
    {
    }

    #region Server
    /// <summary>
    /// The loop has no exit of its own. Each accepted client runs on a new thread while this one
    /// goes back to waiting, and closeCon ends it by aborting the thread.
    /// </summary>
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
            clientThread.Start(client);
        }

    }
    
    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        // Each client reads from its own stream and keeps its own message buffer; the shared
        // fields of this object are used only while holding syncRoot.
        NetworkStream stream = tcpClient.GetStream();
        // Shadows the field of the same name, so each client builds its own message and partial
        // data from two clients never mixes.
        string MSG = "";

        byte[] message = new byte[4096];
        DataLog dl = new DataLog();
        dl.strPrefix = "TCPDATA";
        dl.GeneralLog(message.ToString());
        dl.GeneralLog("DATA:" + Util.ByteArrayToHexString(message));
        
        while (true)
        {
            int bytesRead = 0;
            // A fresh buffer is made each pass because the whole buffer is converted below, and
            // bytes left from an earlier, longer read would otherwise follow the new data.
            message = new byte[150];
            try
            {
                //blocks until a client sends a message
                bytesRead = stream.Read(message, 0, message.Length);
            }
            catch
            {
                //a socket error has occured
                break;
            }

            if (bytesRead == 0)
            {
                //the client has disconnected from the server
                break;
            }

            lock (syncRoot)
            {
            // Points the shared stream at this client, so write_To_Port answers the client whose
            // data is being handled.
            clientStream = stream;
            //message has successfully been received
            encoder = new ASCIIEncoding();
            System.Diagnostics.Debug.WriteLine(encoder.GetString(message, 0, bytesRead));

            string msgs = Util.ByteArrayToHexString(message);

            // Cuts the hex at the first "00" to drop the zero-filled tail of the 150-byte buffer,
            // which is converted whole rather than only up to bytesRead.
            int end = msgs.IndexOf("00");
            if (end == -1)
                end = msgs.Length;
            msgs = msgs.Substring(0, end).Trim();

            message = new byte[4096];
            // During a transfer, each read sends the next line of sb as STX, the frame number
            // counting from 1, the line, ETX, the checksum and CR LF. When startIndex reaches the
            // empty part after the final '\n', EOT goes out and the transfer state resets.
            // Example: "A\nB\n" splits into three parts, so three reads send frame 1, frame 2,
            // then EOT.
            if (isTransfer)
            {
                string[] lines = sb.ToString().Split('\n');
                if (startIndex == lines.Length - 1)
                {
                    hexData = Convert.ToChar(4).ToString();
                    startIndex = 0;
                    isTransfer = false;
                    sb = new StringBuilder();
                }
                else
                {
                    hexData = (startIndex + 1) + lines[startIndex];
                    hexData = Convert.ToChar(2) + "" + (startIndex + 1) + "" + lines[startIndex] + "" + Convert.ToChar(3) + "" + computeCheckSum((startIndex + 1) + lines[startIndex]) + "\r\n";
                    startIndex++;
                }
                write_To_Port(hexData);
            }
            write_To_Port(Convert.ToChar(6).ToString());

            GlobalData.DisplayDataReading(Util.HexString2Ascii(msgs));
            MSG = MSG + " " + msgs;
            MSG = MSG.Trim();

            DataLog dl1 = new DataLog();
            dl1.strPrefix = "DATA";
            dl1.GeneralLog(MSG);
            // Data not beginning with STX is dropped, so a message can only start at an STX byte.
            // It is passed on once its hex also ends with EOT.
            if (!MSG.StartsWith("02"))
            {
                MSG = "";
            }
            if (MSG.StartsWith("02") && MSG.EndsWith("04"))
            {
                insert(MSG);
                MSG = "";
            }
            }
        }
        
        tcpClient.Close();
    }

    private void write_To_Port(string hexData)
    {
        // Depends on encoder and clientStream having been set inside HandleClientComm's lock. A
        // failed write is logged and the read loop carries on.
        byte[] buffer = encoder.GetBytes(hexData);
        GlobalData.DisplayData("Sending: " + hexData);
        try
        {
            clientStream.Write(buffer, 0, buffer.Length);
            clientStream.Flush();
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
        }
        finally
        {
            clientStream.Flush();
        }
    }

    /// <summary>
    /// Removes the ENQ and EOT hex tokens, converts the rest to text, strips all spaces and splits
    /// records on CR, skipping the part after the last CR. A record whose first field ends in "P"
    /// sets the lab number from field 3. Each one ending in "R" adds a row; e.g. "R|1|^^^GLU|5.4"
    /// gives Param MachineID_GLU and reading 5.4. An index error skips the Insert, so that batch is
    /// only logged.
    /// </summary>
    private void insert(string Data)
    {
        GlobalData.DisplayData(Util.HexString2Ascii(Data));
        Data = Data.Replace("05", "").Replace("04", "");
        Data = Util.HexString2Ascii(Data.Trim());
        Data = Data.Replace(" ", "");
        string[] lines = Data.Split('\r');
        string lNo = "";
        string param = "";
        string Result = "";
        try
        {
            Mac_Observation objMac = new Mac_Observation();
            for (int i = 0; i < lines.Length - 1; i++)
            {
                if (lines[i].Split('|')[0].EndsWith("P"))//P|1
                {
                    lNo = lines[i].Split('|')[3].Trim();
                }
                else if (lines[i].Split('|')[0].EndsWith("R"))//R|1|------802|3.2||17/7/2017 12:27:26
                {
                    param = lines[i].Split('|')[2].ToString().Split('^')[3].Trim();
                    Result = lines[i].Split('|')[3].Trim();
                    objMac.LabNo = lNo;
                    objMac.Machine = MachineID;
                    objMac.Param = MachineID + "_" + param;
                    objMac.Suffix = "";
                    objMac.Reading = Result;
                    objMac.AddRecord();
                }
            }
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "Exception";
            dl.GeneralLog(ex.Message);
        }
    }
    #endregion

    /// <summary>
    /// Sums the character codes, restarting at STX and stopping once an ETX or ETB has been added.
    /// It then adds 3, the value of ETX, which the caller here leaves out of the frame, and keeps
    /// the low byte as two upper-case hex digits. Example: "1P|1" gives 49+80+124+49 = 302; plus 3
    /// is 305; mod 256 is 49, returned as "31".
    /// </summary>
    public string computeCheckSum(string frame)
    {
        string crc = "00";
        int length = 0;
        bool checksumAppend = false;
        for (int i = 0; i < frame.Length; i++)
        {
            int _char = Convert.ToInt32(frame[i]);
            switch (_char)
            {
                case STX:
                    length = 0;
                    break;
                case ETX:
                    length = length + _char;
                    checksumAppend = true;
                    break;
                default:
                    {
                        if (_char != ETB)
                        {
                            length = length + _char;
                            break;
                        }
                        else
                        {
                            length = length + _char;
                            checksumAppend = true;
                            break;
                        }
                    }
            }

            if (checksumAppend)
                break;
        }
        length = length + 3;

        if (length > 0)
        {
            crc = Convert.ToString(length % 256, 16).ToUpper();
        }
        return (crc.Length == 1) ? '0' + crc : crc;
    }

    /// <summary>
    /// Aborts the accept thread and stops the listener. Client threads already running go on until
    /// their clients disconnect or a read fails.
    /// </summary>
    public void closeCon()
    {
        listenThread.Abort();
        tcpListener.Stop();
    }
}
