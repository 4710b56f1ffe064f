/*
 * Runs a TCP server that receives MLLP-framed HL7 messages from an analyzer, stores result
 * messages and answers order queries. load starts ListenForClients on its own thread, and each
 * accepted connection then gets a HandleClientComm thread that accumulates received bytes and
 * passes every complete frame to saveMessage. saveMessage stores ORU^R01 results and acknowledges
 * them, or, for QRY^Q02, looks up the specimen's assays in the database and replies with a query
 * acknowledgement followed by a DSR^Q03 message. The encoder field and counter are shared by all
 * client threads.
 */
using DataServer;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class bs380_Trust
{
    DataLog dl = new DataLog();

    private TcpListener tcpListener;
    private Thread listenThread;
    private ASCIIEncoding encoder;
    private int _seq = 0;
    String MachineID = "";
    /// <summary>
    /// Running number sent in DSP|22 of every order reply; it starts at 1 and rises by one per
    /// reply, across all clients.
    /// </summary>
    public int counter = 1;

    public void load()
	{
        try
        {
            MachineID = Util.getApp("Machine");
            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();

            dl.GeneralLog("HL7 Server(Port No."+Util.GetInt(Util.getApp("PortNo"))+") : " + DateTime.Now.ToString());
        }
        catch (Exception exp)
        {
            dl.GeneralLog( exp.Message);
            // A failure to set up the listener is logged and then passed on to the caller.
            throw exp;
        }
    }

    private void ListenForClients()
    {
        // Listening starts on the listener thread, and the accept loop below has no exit of its
        // own; closeCon aborts this thread.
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
        NetworkStream clientStream = tcpClient.GetStream();
        String Rec_msg = "";
        // Rec_msg keeps text across reads and is passed by reference to Util.TakeMllpMessages,
        // which yields the frames to handle.
        byte[] message = new byte[4096];
        int bytesRead;

        while (true)
        {
            bytesRead = 0;

            try
            {
                //blocks until a client sends a message
                bytesRead = clientStream.Read(message, 0, 4096);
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

            // encoder must be set here before saveMessage runs, because the replies sent there are
            // encoded with this field.
            encoder = new ASCIIEncoding();
            System.Diagnostics.Debug.WriteLine(encoder.GetString(message, 0, bytesRead));
            // Each byte becomes the char with the same code, so bytes above 127 are kept rather
            // than replaced as the ASCII decoder above would do.
            for (int i = 0; i < bytesRead; i++)
                Rec_msg += Convert.ToChar(message[i]).ToString();
            message = new byte[4096];
            DataLog objWriteLog = new DataLog();
            objWriteLog.strPrefix = "EX";
            // The log is written before frames are taken, so each entry shows all text accumulated
            // so far.
            objWriteLog.GeneralLog(Rec_msg + "\n\n\n");
            bytesRead = 0;
            foreach (string frame in Util.TakeMllpMessages(ref Rec_msg))
            {
                saveMessage(frame, clientStream, tcpClient);
            }
        }
    }

    private void saveMessage(String Rec_Message, System.Net.Sockets.NetworkStream clientStream, TcpClient tcpClient)
    {

        try
        {
            HL7_Parser objCopyMessage = new HL7_Parser(Rec_Message);
            GlobalData.DisplayData(Rec_Message);

            // The MSH message-type field, index 8 in HL7_Parser, chooses between storing results
            // and answering an order query, and any other type gets no reply.
            if (objCopyMessage.getMessageSegment("MSH", 8) == "ORU^R01")
            {
                Mac_Observation objTD = new Mac_Observation();
                // The lab number is OBR field 2 with every dot removed, e.g. 12.345 gives 12345.
                objTD.LabNo = objCopyMessage.getMessageSegment("OBR", 2).Replace(".","");
                String[] strmsg = Rec_Message.Split('\r');
                // The last split element, the text after the final carriage return, is skipped.
                for (int j = 0; j < strmsg.Length - 1; j++)
                {
                    if (strmsg[j].StartsWith("OBX"))
                    {
                        objTD.Machine = MachineID;
                        // Splitting on '|' puts the segment name at index 0, so e.g.
                        // OBX|1|NM|7|... gives parameter MachineID_7, and index 13 supplies the
                        // reading.
                        objTD.Param = MachineID + "_" + strmsg[j].Split('|')[3];
                        objTD.Reading = strmsg[j].Split('|')[13];
                        objTD.Suffix = "";
                        objTD.AddRecord();
                    }
                }
                objTD.Insert();

                // The acknowledgement echoes MSH field 9 of the incoming message as its control
                // ID, and each segment ends with a carriage return.
                String sndMessage = "MSH|^~\\&|Mindray|BS-380|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||ACK^R01|" + objCopyMessage.getMessageSegment("MSH", 9) + "|P|2.3.1||||0||ASCII|||" + Convert.ToChar(13) + "MSA|AA|1|Message accepted|||0|" + Convert.ToChar(13);

                GlobalData.DisplayDataReading(sndMessage);

                // MLLP framing: the block starts with 0x0B and ends with 0x1C followed by 0x0D.
                sndMessage = Convert.ToChar(11) + sndMessage + Convert.ToChar(28) + Convert.ToChar(13);
                byte[] msg = encoder.GetBytes(sndMessage);
                clientStream.Write(msg, 0, msg.Length);
                clientStream.Flush();
            }
            else if (objCopyMessage.getMessageSegment("MSH", 8) == "QRY^Q02")
            {
                // SpecimenID comes from QRD field 8 and is escaped before it is placed into the
                // stored-procedure call.
                String SpecimenID = objCopyMessage.getMessageSegment("QRD", 8);

                String sndMessage = "MSH|^~\\&|||||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||QCK^Q02|" + objCopyMessage.getMessageSegment("MSH", 9) + "|P|2.3.1||||0||ASCII|||" + Convert.ToChar(13) + "MSA|AA|1|Message accepted|||0|" + Convert.ToChar(13) + "ERR|0|" + Convert.ToChar(13);

                System.Data.DataTable dt = Util_local.getDT(" CALL select_MachineOrder('" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(MachineID ?? "") + "','" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(SpecimenID ?? "") + "','')  ");

                // With no order rows, only the QCK reply is sent, with QAK status NF; otherwise
                // QCK with OK is sent first and the DSR^Q03 message follows on the same stream.
                if (dt.Rows.Count == 0)
                {
                    //No data
                    sndMessage += "QAK|SR|NF|" + Convert.ToChar(13);

                    GlobalData.DisplayDataReading(sndMessage);

                    sndMessage = Convert.ToChar(11) + sndMessage + Convert.ToChar(28) + Convert.ToChar(13);
                    byte[] msg1 = encoder.GetBytes(sndMessage);
                    clientStream.Write(msg1, 0, msg1.Length);
                    clientStream.Flush();
                }
                else
                {
                    sndMessage += "QAK|SR|OK|" + Convert.ToChar(13);
                    GlobalData.DisplayDataReading(sndMessage);

                    sndMessage = Convert.ToChar(11) + sndMessage + Convert.ToChar(28) + Convert.ToChar(13);
                    byte[] msg1 = encoder.GetBytes(sndMessage);
                    clientStream.Write(msg1, 0, msg1.Length);
                    clientStream.Flush();

                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    //MSH Segment
                    sb.Append("MSH|^~\\&|||Company|Product|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||DSR^Q03|" + objCopyMessage.getMessageSegment("MSH", 9) + "|P|2.3.1||||||ASCII|||" + Convert.ToChar(13));
                    //MSA
                    sb.Append("MSA|AA|1|Message accepted|||0|" + Convert.ToChar(13));
                    //ERR
                    sb.Append("ERR|0|" + Convert.ToChar(13));
                    //QAK
                    sb.Append("QAK|SR|OK|" + Convert.ToChar(13));
                    _seq++;
                    //QRD
                    sb.Append("QRD|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|D|D|1|||RD|" + SpecimenID + "|OTH||||" + Convert.ToChar(13));
                    sb.Append("QRF|Product|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||RCT|COR|ALL||" + Convert.ToChar(13));
                    sb.Append("DSP|1|||||" + Convert.ToChar(13));
                    sb.Append("DSP|2|||||" + Convert.ToChar(13));
                    sb.Append("DSP|3|||||" + Convert.ToChar(13));
                    sb.Append("DSP|4|||||" + Convert.ToChar(13));
                    sb.Append("DSP|5|||||" + Convert.ToChar(13));
                    sb.Append("DSP|6|||||" + Convert.ToChar(13));
                    sb.Append("DSP|7|||||" + Convert.ToChar(13));
                    sb.Append("DSP|8|||||" + Convert.ToChar(13));
                    sb.Append("DSP|9|||||" + Convert.ToChar(13));
                    sb.Append("DSP|10|||||" + Convert.ToChar(13));//10
                    sb.Append("DSP|11|||||" + Convert.ToChar(13));
                    sb.Append("DSP|12|||||" + Convert.ToChar(13));
                    sb.Append("DSP|13|||||" + Convert.ToChar(13));
                    sb.Append("DSP|14|||||" + Convert.ToChar(13));
                    sb.Append("DSP|15|||||" + Convert.ToChar(13));
                    sb.Append("DSP|16|||||" + Convert.ToChar(13));
                    sb.Append("DSP|17|||||" + Convert.ToChar(13));
                    sb.Append("DSP|18|||||" + Convert.ToChar(13));
                    sb.Append("DSP|19|||||" + Convert.ToChar(13));
                    sb.Append("DSP|20|||||" + Convert.ToChar(13));//20
                    // DSP|1 to DSP|28 are fixed lines: 21 carries the specimen ID, 22 the running
                    // counter and 26 the text serum.
                    sb.Append("DSP|21||" + SpecimenID + "|||" + Convert.ToChar(13));
                    sb.Append("DSP|22||" + counter + "|||" + Convert.ToChar(13));
                    counter++;
                    sb.Append("DSP|23|||||" + Convert.ToChar(13));
                    sb.Append("DSP|24|||||" + Convert.ToChar(13));
                    sb.Append("DSP|25|||||" + Convert.ToChar(13));
                    sb.Append("DSP|26||serum|||" + Convert.ToChar(13));
                    sb.Append("DSP|27|||||" + Convert.ToChar(13));
                    sb.Append("DSP|28|||||" + Convert.ToChar(13));

                    int seq = 29;
                    // Each order row adds one DSP line from 29 upward holding its AssayNo, e.g.
                    // three rows give DSP|29, 30 and 31 before the closing DSC.
                    foreach (System.Data.DataRow row in dt.Rows)
                    {
                        sb.Append("DSP|" + seq + "||" + row["AssayNo"].ToString() + "^^^|||" + Convert.ToChar(13));
                        seq++;
                    }

                    sb.Append("DSC||" + Convert.ToChar(13));

                    GlobalData.DisplayDataReading(sb.ToString());

                    sndMessage = Convert.ToChar(11) + sb.ToString() + Convert.ToChar(28) + Convert.ToChar(13);
                    msg1 = encoder.GetBytes(sndMessage);
                    clientStream.Write(msg1, 0, msg1.Length);
                    clientStream.Flush();
                }
            }
        }
        catch (Exception ex)
        {
            // A failure while parsing, storing or replying is only shown on screen, and the
            // remaining replies for that message are not sent.
            GlobalData.DisplayDataReading(ex.Message);
        }
    }



    private void saveMessage(string Rec_Message)
    {

    }

    public void closeCon()
    {
        // The accept loop is aborted before the listener stops, and client threads already started
        // are not stopped here.
        listenThread.Abort();
        tcpListener.Stop();
    }
}
