/*
 * Runs a TCP server that takes HL7 result messages from an analyser and stores them as observation
 * records. load starts ListenForClients on its own thread, and each accepted client gets a
 * HandleClientComm thread. That thread reads the stream, replies with ACK and gathers bytes as hex
 * text until a message framed by 0B and 1C 0D is complete, then passes it to insert. Replies go
 * through the shared clientStream and encoder fields, which are set and used under syncRoot.
 * computeCheckSum produces the checksum for each frame sent while the lines in sb are being
 * transferred.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Diagnostics;

public class Star150
{
    public const byte ENQ = 0x05;
    public const byte ACK = 0x06;
    public const byte NAK = 0x15;
    public const byte EOT = 0x04;
    public const byte ETX = 0x03;
    public const byte ETB = 0x17;
    public const byte STX = 0x02;
    public const byte NEWLINE = 0x0A;

    string hexData = "";
    TcpListener tcpListener;
    Thread listenThread;
    NetworkStream clientStream;
    ASCIIEncoding encoder;
    DataLog dlMsgLog = new DataLog();
    /// <summary>
    /// Guards clientStream, encoder, sb, startIndex, isTransfer and hexData, because each client
    /// runs on its own thread.
    /// </summary>
    readonly object syncRoot = new object();

    string MSG = "";
    public static byte[] ACK_BUFF = { ACK };
    public static byte[] ENQ_BUFF = { ENQ };
    public static byte[] NAK_BUFF = { NAK };
    public static byte[] EOT_BUFF = { EOT };
    string ReqCode = "";
    int startIndex = 0;
    StringBuilder sb = new StringBuilder();
    bool isTransfer = false;
    string isEOT = "0";
    string MachineID = "";

    /// <summary>
    /// A failure while reading the Machine or PortNo settings, or while starting the thread, is
    /// logged and rethrown to the caller.
    /// </summary>
    public void load()
    {

        try
        {
            MachineID = Util.getApp("Machine");
            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();

            dlMsgLog.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now);
        }
        catch (Exception ex)
        {
            dlMsgLog.GeneralLog(ex.Message);
            throw ex;
        }
    }

    private void ListenForClients()
    {
        tcpListener.Start();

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
        string MSG = "";

        byte[] message = new byte[150];

        DataLog dl = new DataLog();
        dl.strPrefix = "TCPDATA";
        dl.GeneralLog(message.ToString());
        dl.GeneralLog("DATA:" + Util.ByteArrayToHexString(message));

        while (true)
        {
            int bytesRead = 0;
            // A fresh zeroed buffer is made on each pass, so the bytes past bytesRead stay 0x00;
            // the cut at the first 00 pair below relies on this.
            message = new byte[150];

            try
            {
                //blocks until a client sends a message
                bytesRead = stream.Read(message, 0, 150);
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
            // Points clientStream at this client so write_To_Port replies to the sender;
            // write_To_Port also needs the encoder created here.
            clientStream = stream;
            //message has successfully been received
            encoder = new ASCIIEncoding();
            Debug.WriteLine(encoder.GetString(message, 0, bytesRead));

            //transferring all input data to string
            string dataString = Util.ByteArrayToHexString(message);
            // Example: reading 20 bytes leaves 130 zero bytes, whose hex text starts at character
            // 60 and is dropped. A real 0x00 byte inside the data also ends the text there.
            int indexPos = dataString.IndexOf("00");
            if (indexPos == -1)
                indexPos = dataString.Length;

            dataString = dataString.Substring(0, indexPos).Trim();

            // While isTransfer is set, each read is answered with the next line of sb as a frame:
            // STX, frame number startIndex + 1, the line, ETX, the checksum, then CR LF. After the
            // last real line, EOT is sent and the transfer state resets.
            if (isTransfer)
            {
                string[] lines = sb.ToString().Split('\n');
                if (startIndex == lines.Length - 1)
                {
                    hexData = Convert.ToChar(EOT).ToString();
                    startIndex = 0;
                    isTransfer = false;
                    sb = new StringBuilder();
                }
                else
                {
                    hexData = (startIndex + 1).ToString() + lines[startIndex];
                    hexData = Convert.ToChar(STX) + "" + (startIndex + 1).ToString() + "" + lines[startIndex] + "" + Convert.ToChar(ETX) + "" + computeCheckSum((startIndex + 1).ToString() + lines[startIndex]) + "\r\n";
                    startIndex++;
                }
                write_To_Port(hexData);
            }

            write_To_Port(Convert.ToChar(ACK).ToString());

            GlobalData.DisplayDataReading(Util.HexString2Ascii(dataString));

            MSG =MSG + " " +  dataString;
            MSG = MSG.Trim();
             // The buffer is kept only while it starts with 0B; an ending of 1C 0D marks a whole
             // message.
             if (!MSG.StartsWith("0B"))
                {
                MSG = "";
            }
             if (MSG.StartsWith("0B") && MSG.EndsWith("1C 0D"))
             {
                insert(MSG);
                MSG = "";
            }
            }


            
        }

        tcpClient.Close();
    }

    private void write_To_Port(String hexData)
    {
        Byte[] sendBytes = encoder.GetBytes(hexData);
        GlobalData.DisplayData("Sending: " + hexData);
        try
        {
            clientStream.Write(sendBytes, 0, sendBytes.Length);
            clientStream.Flush();
        }
        catch (Exception ex)
        {
            dlMsgLog.GeneralLog(ex.Message);
        }
        finally
        {
            clientStream.Flush();
        }
    }

    /// <summary>
    /// Removes the 05 and 04 pairs, decodes the text and deletes every space, including spaces
    /// inside field values. It then splits on carriage returns and skips the piece after the last
    /// one.
    /// </summary>
    private void insert(string Data) {
        GlobalData.DisplayData(Util.HexString2Ascii(Data));
        Data = Data.Replace("05", "").Replace("04", "");
        Data = Util.HexString2Ascii(Data.Trim());
        Data = Data.Replace(" ", "");
        string[] strRetResult = Data.Split('\r');
        string lblNo = "";
        try
        {
            Mac_Observation objObservation = new Mac_Observation();

            for (int i = 0; i <
            strRetResult.Length - 1; i++)
            {
                // The fourth |-separated piece of an OBR line is the lab number for the OBX lines
                // that follow it. A line with too few pieces throws, which is logged and stores
                // nothing from the message.
                if (strRetResult[i].Contains("OBR"))
                {
                    lblNo = strRetResult[i].Split('|')[3].Trim();
                }
                else if (strRetResult[i].Contains("OBX"))
                {
                    String testCode = strRetResult[i].Split('|')[3].ToString().Trim();
                    String testResult = strRetResult[i].Split('|')[5].Trim();
                    // Numeric values are rounded to two places, so 5.4567 becomes 5.46; other text
                    // is stored as it is.
                    if (Util.isNumeric(testResult))
                    {
                        testResult = Util.GetString(Math.Round(Util.GetFloat(testResult), 2));
                    }
                    objObservation.LabNo = lblNo;
                    objObservation.Machine = MachineID;
                    objObservation.Param = MachineID + "_" + testCode;
                    objObservation.Suffix = "";
                    objObservation.Reading = testResult;
                    objObservation.AddRecord();
                }
            }
            if (objObservation.dtRecord.Rows.Count > 0)
            {
                objObservation.Insert();
            }
        }

        catch (Exception ex)
        {
           DataLog dg = new DataLog();
            dg.strPrefix = "error";
            dg.GeneralLog(ex.GetBaseException().ToString());
        }

    }

    public void Order()
    {

    }

    /// <summary>
    /// Adds the character codes of frame, restarting at STX and stopping after ETX or ETB. It then
    /// adds 3, the value of ETX, which callers append after the text they pass. Example: "1A" gives
    /// 49 + 65 + 3 = 117, returned as "75"; a result of 10 is written as "A" and padded to "0A".
    /// </summary>
    public string computeCheckSum(String frame)
    {
        String frameChksum = "00";
        int sum = 0;
        bool  isFound = false;
        for (int i = 0; i < frame.Length; i++)
        {
            int value = Convert.ToInt32(frame.ElementAt(i));


            switch (value)
            {
                case STX:
                    sum = 0;
                    continue;
                case ETX:
                    sum += value;
                    isFound = true;
                    break;
                case ETB:
                    sum += value;
                    isFound = true;
                    break;
                default:                  
                        sum += value;
                        break;
            }
            if (isFound)
                break;
        }
        sum = sum + 3;
        if (sum > 0)
        {
            frameChksum = Convert.ToString(sum % 256, 16).ToUpper();
        }

        if (frameChksum.Length == 1)
        {
            return "0" + frameChksum;
        }

        return frameChksum;
    }

    public void closeCon()
    {
        listenThread.Abort();
        tcpListener.Stop();
    }
}
