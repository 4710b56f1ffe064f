/*
 * Acts as a TCP server: a listener thread accepts each client and serves it on its own thread.
 * That thread reads messages, replies with a fixed HL7 acknowledgement and stores OBX results.
 * Each read of up to 4096 bytes is handled as one whole message, and the ACK goes out before
 * parsing. closeCon stops the listener and thread that load creates.
 */
using MySql.Data.MySqlClient;
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using System.Net;
using System.Data;
using System.IO.Ports;
using System.Diagnostics;
using System.Windows.Forms;

public class Advia360
{
   
    TcpListener tcpListener;
    Thread listenThread;
    ASCIIEncoding encoder;

    DataLog dl = new DataLog();
    int _seq = 0;
    string Machine = "";

    public void load()
    {
        try
        {
            Machine = Util.getApp("Machine");

            // The port comes from the PortNo app setting; a failure is logged and rethrown to the
            // caller.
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

        // Each accepted client gets a new thread, so several connections can be open at once.
        while (true)
        {
            //blocks until a client has connected to the server
            TcpClient client = tcpListener.AcceptTcpClient();
            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            clientThread.Start(client);
        }
    }
    private void HandleClientComm(object client)
    {
        String curdata = "";
        TcpClient tcpClient = (TcpClient)client;
        NetworkStream clientStream = tcpClient.GetStream();

        Byte[] buffer = new byte[4096];
        while (true)
        {
            int bytesRead = 0;
            try
            {
                //blocks until a client sends a message
                bytesRead = clientStream.Read(buffer, 0, 4096);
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

            // encoder is a field shared by all client threads, and sendAck uses it, so it must be
            // set before the reply is written.
            encoder = new ASCIIEncoding();
            Debug.WriteLine(encoder.GetString(buffer, 0, bytesRead));

            // Converts the whole buffer, not only the bytes just read; the rest is zero because
            // the buffer is replaced with a fresh array after each read.
            string curdata2 = Util.ByteArrayToHexString(buffer);
            GlobalData.DisplayData(curdata2);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(curdata2));
            int datalen = buffer.Length;
            
            // curdata, taken from the buffer without its first byte and last four, is only logged.
            for (int i = 1; i < (datalen - 4); i++)
            {
                curdata += Convert.ToChar(buffer[i]);
            }
            buffer = new System.Byte[4096];

            DataLog dlLog = new DataLog();
            dlLog.strPrefix = "NEWCODE_Ravia360";
            dlLog.GeneralLog(curdata);

            DataLog dlLog2 = new DataLog();
            dlLog2.strPrefix = "HEX";
            dlLog2.GeneralLog(curdata2);
            try
            {
                sendAck(clientStream);
            }
            catch
            {
                //a socket error has occured; the next read ends the connection
            }
            // The message is saved even when the ACK could not be written.
            saveMessage(curdata2);
            curdata = "";            
        }
    }
    private void saveMessage(string Data)
    {
        try
        {
            // Removes the 0B, 02, 03, 04 and 0A bytes before decoding and splits into segments at
            // CR; the piece after the final CR is not read.
            Data = Data.Replace("0B", "").Replace("02", "").Replace("03", "").Replace("04", "").Replace("0A", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] msg1 = Data.Split('\r');
            string LabNo = "";
            Machine = Util.getApp("Machine");

            Mac_Observation Mac_Obj = new Mac_Observation();
                      

            for (int j = 0; j < msg1.Length - 1; j++)
            {
                try
                {
                    if (msg1[j].Contains("MSH|"))
                    {
                        // Field 9 of the MSH split is the lab number; OBX segments are skipped
                        // until a non-empty one is found.
                        LabNo = msg1[j].Split('|')[9].Trim();
                    }
                    else if (msg1[j].Contains("OBX|") && LabNo != "")
                    {
                        // Field 3 is the test code and field 5 the value. A "----" value is not
                        // stored, and a segment that throws is silently skipped.
                        string cu_param = msg1[j].Split('|')[3].Trim();
                        string cu_value = msg1[j].Split('|')[5].Trim();
                        Mac_Obj.LabNo = LabNo;
                        Mac_Obj.Param = Machine + "_" + cu_param;
                        Mac_Obj.Machine = Machine;
                        Mac_Obj.Reading = cu_value;

                        if (LabNo != "")
                        {
                            if (Mac_Obj.Reading != "----")
                            {
                                                                
                                Mac_Obj.AddRecord();                                
                                                                
                            }                            
                        }
                    }
                }
                catch (Exception ex)
                { }
            }
            if (Mac_Obj.dtRecord.Rows.Count > 0)
            {
                Mac_Obj.Insert();
            }
        }
        catch (Exception ex)
        {
            GlobalData.DisplayDataReading(ex.Message);
        }
    }
    public void closeCon()
    {
        tcpListener.Stop();
        listenThread.Abort();
    }
    private void sendAck(NetworkStream clientStream)
    {
        
        // The same reply goes out for every message, framed by 0x0B before it and 0x1C 0x0D after
        // it.
        string ackMsg = "MSH|^~\\&|ADVIA360||PC||20130816154513||ACK|12345|P|2.5.1||||||WINDOWS-1250|||" + Convert.ToChar(13) + "MSA|AA|12345" + Convert.ToChar(13) ;
        GlobalData.DisplayDataReading(ackMsg);
        ackMsg = Convert.ToChar(11) + ackMsg + Convert.ToChar(28) + Convert.ToChar(13);
        Byte[] bytesToSend = encoder.GetBytes(ackMsg);
        clientStream.Write(bytesToSend, 0, bytesToSend.Length);
    }
}
