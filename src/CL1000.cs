/*
 * Runs a TCP listener on the configured port and starts one thread for each connected client. Each
 * thread adds the bytes it receives to a text buffer and takes complete MLLP frames from it.
 * saveMessage answers each frame with HL7 text. An ORU^R01 result message has its OBX values saved
 * through Mac_Observation and is then acknowledged. A QRY^Q02 query looks up the sample's orders
 * in MySQL, sends a QCK reply, and sends a DSR^Q03 frame that lists the assays when any orders are
 * found. closeCon stops the accept thread and the listener.
 */
using DataServer;
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Diagnostics;

using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class CL1000
{
    TcpListener tcpListener;
    Thread listenThread;

    /// <summary>
    /// One instance is shared by all client threads: HandleClientComm creates it again on each
    /// read, and saveMessage encodes every reply with it. saveMessage therefore relies on a read
    /// having come first.
    /// </summary>
    ASCIIEncoding encoder;

    DataLog dl = new DataLog();
    int _seq = 0;

    string MachineID = "";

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
            // The exception is logged and then rethrown, so a bad port setting stops the caller's
            // start-up.
            throw ex;
        }

    }

    private void ListenForClients()
    {
        // Each accepted connection gets its own thread, so several instruments can be served at
        // once. This loop runs until closeCon aborts the thread.
        this.tcpListener.Start();

        while (true)
        {
            //blocks until a client has connected to the server
            TcpClient client = this.tcpListener.AcceptTcpClient();

            //create a thread to handle communication 
            //with connected client
            Thread clientThread = new Thread(HandleClientComm);
            clientThread.Start(client);
        }
    }

    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        NetworkStream clientStream = tcpClient.GetStream();
        string Rec_Message = "";
        byte[] message = new byte[4096];

        while (true)
        {
            int bytesRead = 0;


            try
            {
                // A read error, or a zero-byte read when the peer closes the connection, ends this
                // client's thread.
                bytesRead = clientStream.Read(message, 0, 4096);

            }
            catch
            {
                return;
            }

            if (bytesRead == 0)
            {
                //the client has disconnected from the server
                return;
            }
            //message has successfully been received
            encoder = new ASCIIEncoding();

            Debug.WriteLine(encoder.GetString(message, 0, bytesRead));


            int Len = bytesRead;

            // Each byte becomes one char with the same code, so all values from 0 to 255,
            // including the MLLP start and end bytes, pass through unchanged.
            for (int i = 0; i < Len; i++)
            {
              
                Rec_Message += Convert.ToChar(message[i]).ToString();

            }


            message = new byte[4096];


            // TakeMllpMessages takes the buffer by ref, so the next read appends to whatever it
            // leaves there. Frames are handled in order on this thread.
            foreach (string frame in Util.TakeMllpMessages(ref Rec_Message))
            {
                saveMessage(frame, clientStream, tcpClient);
            }
        }
    }



    private void saveMessage(string Rec_Message, NetworkStream clientStream, TcpClient tcpClient)
    {
        try
        {
            HL7_Parser parser = new HL7_Parser(Rec_Message);

            GlobalData.DisplayData(Rec_Message);

            // Result upload
            if (parser.getMessageSegment("MSH", 8) == "ORU^R01")
            {

                Mac_Observation objMac = new Mac_Observation();
                // Segments are split on carriage returns, and the loop bound skips the last piece
                // after the final CR.
                string[] obj = Rec_Message.Split((char)13);


                for (int i = 0; i < obj.Length - 1; ++i)
                {

                    if (obj[i].StartsWith("OBX"))
                    {






                        objMac.Machine = MachineID;

                        // Every OBX row uses the lab number from OBR field 2 and a name made of
                        // MachineID plus OBX field 3. The value in field 5 is rounded to two
                        // places, so 7.456 is stored as 7.46.
                        objMac.LabNo = parser.getMessageSegment("OBR", 2);
                        objMac.Param = MachineID + "_" + obj[i].Split('|')[3];
                        objMac.Reading = Math.Round(Util.GetDouble(obj[i].Split('|')[5]), 2).ToString();
                        objMac.Suffix = "";

                        objMac.AddRecord();


                    }
                }

                // Insert runs once, after all OBX rows have been added.
                objMac.Insert();

                // ACK create

                string _returnString = "MSH|^~\\&|Mindray|BS-400|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||ACK^R01|" + parser.getMessageSegment("MSH", 9) + "|P|2.3.1||||0||ASCII|||" + Convert.ToChar(13) +
                                       "MSA|AA|1|Message accepted|||0|" + Convert.ToChar(13);

                GlobalData.DisplayDataReading(_returnString);
                // The ACK echoes MSH field 9 as its control ID. It is framed for MLLP with byte 11
                // in front and bytes 28 and 13 after.
                _returnString = Convert.ToChar(11) + _returnString + Convert.ToChar(28) + Convert.ToChar(13);

                byte[] bytesToSend1 = encoder.GetBytes(_returnString);

                clientStream.Write(bytesToSend1, 0, bytesToSend1.Length);
                clientStream.Flush();
            }

            // Result Down load

            else if (parser.getMessageSegment("MSH", 8) == "QRY^Q02")
            {
                string DID = parser.getMessageSegment("QRD", 8);// DID

                string _returnString = "MSH|^~\\&|||||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||QCK^Q02|" + parser.getMessageSegment("MSH", 9) + "|P|2.3.1||||0||ASCII|||" + Convert.ToChar(13) +
                    "MSA|AA|1|Message accepted|||0|" + Convert.ToChar(13) +
                    "ERR|0|" + Convert.ToChar(13);


                // MachineID and the sample id are escaped with MySqlHelper before they go into the
                // stored-procedure call, and the third argument is passed empty.
                DataTable dt = Util_local.getDT(" CALL select_MachineOrder('" + MySqlHelper.EscapeString(MachineID) + "','" + MySqlHelper.EscapeString(DID) + "','')  ");

                // When no orders are found, a single QCK reply ending in QAK NF is sent. Otherwise
                // a QCK with QAK OK goes first, followed by a separate DSR^Q03 frame.
                if (dt.Rows.Count == 0)
                {
                    _returnString += "QAK|SR|NF|" + Convert.ToChar(13);

                    GlobalData.DisplayDataReading(_returnString);
                    _returnString = Convert.ToChar(11) + _returnString + Convert.ToChar(28) + Convert.ToChar(13);

                    byte[] bytesToSend2 = encoder.GetBytes(_returnString);

                    clientStream.Write(bytesToSend2, 0, bytesToSend2.Length);
                    clientStream.Flush();
                }

                else
                {
                    _returnString += "QAK|SR|OK|" + Convert.ToChar(13);

                    GlobalData.DisplayDataReading(_returnString);
                    _returnString = Convert.ToChar(11) + _returnString + Convert.ToChar(28) + Convert.ToChar(13);

                    byte[] bytesToSend3 = encoder.GetBytes(_returnString);

                    clientStream.Write(bytesToSend3, 0, bytesToSend3.Length);
                    clientStream.Flush();

                    // QRD                   
                    StringBuilder _queryResult = new StringBuilder();

                    _queryResult.Append("MSH|^~\\&|||||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||DSR^Q03|" + parser.getMessageSegment("MSH", 9) + "|P|2.3.1||||0||ASCII|||" + Convert.ToChar(13));
                    _queryResult.Append("MSA|AA|1|Message accepted|||0|" + Convert.ToChar(13));
                    _queryResult.Append("ERR|0|" + Convert.ToChar(13));

                    _queryResult.Append("QAK|SR|OK|" + Convert.ToChar(13));
                    _seq++;
                    _queryResult.Append("QRD|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|R|D|1|||RD|" + DID + "|OTH|||T|" + Convert.ToChar(13));
                    _queryResult.Append("QRF|BS-800|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||RCT|COR|ALL||" + Convert.ToChar(13));
                    _queryResult.Append("DSP|1|||||" + Convert.ToChar(13));
                    _queryResult.Append("DSP|2|||||" + Convert.ToChar(13));
                    _queryResult.Append("DSP|3|||||" + Convert.ToChar(13));
                    _queryResult.Append("DSP|4|||||" + Convert.ToChar(13));
                    _queryResult.Append("DSP|5|||||" + Convert.ToChar(13));


                    _queryResult.Append("DSP|6|||||" + Convert.ToChar(13));
                    _queryResult.Append("DSP|7|||||" + Convert.ToChar(13));
                    _queryResult.Append("DSP|8|||||" + Convert.ToChar(13));
                    _queryResult.Append("DSP|9|||||" + Convert.ToChar(13));
                    _queryResult.Append("DSP|10|||||" + Convert.ToChar(13));

                    _queryResult.Append("DSP|11|||||" + Convert.ToChar(13));
                    _queryResult.Append("DSP|12|||||" + Convert.ToChar(13));
                    _queryResult.Append("DSP|13|||||" + Convert.ToChar(13));
                    _queryResult.Append("DSP|14|||||" + Convert.ToChar(13));
                    _queryResult.Append("DSP|15|||||" + Convert.ToChar(13));

                    _queryResult.Append("DSP|16|||||" + Convert.ToChar(13));
                    _queryResult.Append("DSP|17|||||" + Convert.ToChar(13));
                    _queryResult.Append("DSP|18|||||" + Convert.ToChar(13));
                    _queryResult.Append("DSP|19|||||" + Convert.ToChar(13));
                    _queryResult.Append("DSP|20|||||" + Convert.ToChar(13));

                    _queryResult.Append("DSP|21||" + DID + "|||" + Convert.ToChar(13));
                    _queryResult.Append("DSP|22|||||" + Convert.ToChar(13));
                    _queryResult.Append("DSP|23||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||" + Convert.ToChar(13));
                    _queryResult.Append("DSP|24|||||" + Convert.ToChar(13));
                    _queryResult.Append("DSP|25|||||" + Convert.ToChar(13));
                    _queryResult.Append("DSP|26||serum|||" + Convert.ToChar(13));
                    _queryResult.Append("DSP|27|||||" + Convert.ToChar(13));
                    _queryResult.Append("DSP|28|||||" + Convert.ToChar(13));

                    foreach (DataRow dr in dt.Rows)
                    {
                        // One DSP 29 line is written per returned row, holding that row's AssayNo,
                        // so two rows give two DSP 29 lines before DSC.
                        _queryResult.Append("DSP|29||" + dr["AssayNo"].ToString() + "^^^|||" + Convert.ToChar(13));
                    }

                    _queryResult.Append("DSC||" + Convert.ToChar(13));

                    GlobalData.DisplayDataReading(_queryResult.ToString());

                    _returnString = Convert.ToChar(11) + _queryResult.ToString() + Convert.ToChar(28) + Convert.ToChar(13);
                    byte[] bytesTosend = encoder.GetBytes(_returnString);
                    clientStream.Write(bytesTosend, 0, bytesTosend.Length);
                    clientStream.Flush();
                }
            }
        }
        catch (Exception ex2)
        {
            // A failure while parsing, saving or replying is only shown on the display. That frame
            // gets no reply, and the client's read loop carries on.
            GlobalData.DisplayDataReading(ex2.Message);
        }
    }

    public void closeCon()
    {
        // The accept thread is aborted before the listener stops. Client threads that have already
        // started are not touched here.
        listenThread.Abort();
        tcpListener.Stop();
    }
}
