/*
 * Runs a TCP server that receives HL7 messages framed by 0x0B and 0x1C from an analyzer, stores
 * their results and answers order queries. load reads the machine ID and port from configuration
 * and starts ListenForClients on its own thread. That thread accepts connections and gives each
 * one a thread running HandleClientComm, which joins the bytes of each read and passes every
 * complete message to saveMessage. saveMessage saves the OBX values of an ORU^R01 result and
 * acknowledges it, or answers a QRY^Q02 query with a QCK reply and, when orders exist, a DSR^Q03
 * frame listing them. Every reply is written back on the stream the message came from, and
 * closeCon stops the listener.
 */
using DataServer;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Diagnostics;
using System.Data;
public class BS120
{
    //used to listen for clients
    private TcpListener tcpListener;

    //listen thread
    private Thread listenThread;

    //to show ascii values
    private ASCIIEncoding encoder;

    //data log
    private DataLog dl = new DataLog();
    private int _seq = 0;
    /// <summary>
    /// Set by load from the Machine setting and empty until then. It is stored as Machine, prefixes
    /// every stored Param and selects which orders select_MachineOrder returns.
    /// </summary>
    private string MachineID = "";

    /// <summary>
    /// Must run before closeCon, which uses the listener and thread created here. Any exception
    /// during setup is logged and rethrown to the caller, and if the listener cannot be built the
    /// thread is never started.
    /// </summary>
    public void load()
    {
        try
        {  
            MachineID = Util.getApp("Machine");
            //setting up objects
            tcpListener = new TcpListener(System.Net.IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            // A new Thread is a foreground thread by default, so this listener keeps the process
            // alive while it runs.
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now.ToString());
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);// error logging
            throw ex;
        }
    }

    /// <summary>
    /// Runs on listenThread. Start is called here, not in load, so a failure to bind the port is
    /// raised on this thread and never reaches load's catch. Each accepted client gets its own
    /// thread, and no reference to it is kept.
    /// </summary>
    private void ListenForClients()
    {
        this.tcpListener.Start();
        while (true)
        {
            //connecting clients
            TcpClient client = this.tcpListener.AcceptTcpClient();
            //create a thread to handle communication withconnected cliemt
            Thread clienThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            clienThread.Start(client);
        }
    }

    /// <summary>
    /// Handles one analyzer connection. Reads are joined and split into messages at 0x1C; the
    /// loop ends when the peer closes (0 bytes) or the read throws.
    /// </summary>
    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        NetworkStream clientStream = tcpClient.GetStream();
        // Holds the characters received on this connection only. A partial message stays here
        // until a later read brings its 0x1C.
        string Rec_Message = "";

        byte[] message = new byte[4096];
        while (true)
        {

            int byteRead = 0;
            // Any exception from Read, such as a reset connection, ends this connection's loop
            // without logging anything.
            try
            {
                //try to read from message from client stream
                byteRead = clientStream.Read(message, 0, 4096);
            }
            catch
            {
                break;
            }
            // Read returns 0 only when the peer has closed its side, so this is the normal end of
            // a connection.
            if (byteRead == 0)
            {
                break;
            }
            // encoder is an instance field shared by all connection threads. saveMessage uses it
            // to encode replies, so no reply can be encoded before some read has set it.
            encoder = new ASCIIEncoding();
            System.Diagnostics.Debug.WriteLine(encoder.GetString(message, 0, byteRead));
            //build a string out of these characters
            int MessageLength = byteRead;
            
            // Appends the bytes of this read; each message ended by 0x1C is passed on without its
            // 0x0B start byte, and the rest waits for the next read.
            for (int s = 0; s < MessageLength; s++)
            {
              
                // Convert.ToChar maps each byte 0 to 255 to the char with the same code, so every
                // byte reaches the string unchanged, including bytes above 127 that ASCIIEncoding
                // would decode as '?'.
                Rec_Message += Convert.ToChar(message[s]).ToString();
            }
            message = new byte[4096];
            // Example: a read holding two whole messages and half of a third leads to two
            // saveMessage calls. Each call, including its reply, finishes before the next Read.
            foreach (string frame in Util.TakeMllpMessages(ref Rec_Message))
            {
                saveMessage(frame, clientStream, tcpClient);
            }
        }
        

    }

    /// <summary>
    /// Handles one complete message and writes any reply on clientStream. The message type picks
    /// the branch, and any other type is displayed but gets no reply. Any exception, such as a
    /// short OBX line or a database error, is caught at the end and only displayed, so the sender
    /// gets no reply for that message.
    /// </summary>
    private void saveMessage(string Rec_Message, NetworkStream clientStream, TcpClient tcpClient)
    {
        try
        {
            HL7_Parser hl7 = new HL7_Parser(Rec_Message);
            GlobalData.DisplayData(Rec_Message);
            if (hl7.getMessageSegment("MSH", 8) == "ORU^R01")
            {
                    // Collects one row per OBX line through AddRecord and writes them all in a
                    // single Insert.
                    Mac_Observation observe = new Mac_Observation();
                    // Split on segment CRs. The last piece is never examined.
                    string[] recTxt = Rec_Message.Split('\r');
                    for (int i = 0; i < recTxt.Length - 1; i++)
                    {
                        if (recTxt[i].StartsWith("OBX"))
                        {
                            observe.Machine = MachineID;
                            // LabNo is looked up again for every OBX, so all results of one
                            // message share the single value the parser returns for OBR index 2.
                            observe.LabNo = hl7.getMessageSegment("OBR", 2);
                            // Pieces are counted from the segment name at 0. For
                            // OBX|1|NM|8|GLU|5.4567|mmol/L, piece 4 is GLU and piece 5 is 5.4567,
                            // which gives Param MachineID_GLU and Reading 5.46. A line with fewer
                            // than six pieces throws, which skips both the Insert and the ack for
                            // the whole message.
                            observe.Param = MachineID + "_" + (recTxt[i].Split('|')[4]);
                            observe.Reading = Math.Round(Util.GetDouble(recTxt[i].Split('|')[5]), 2).ToString();
                            observe.Suffix = "";
                            observe.AddRecord();
                        }

                    }
                    // A result message with no OBX lines writes nothing but is still acknowledged.
                    if (observe.dtRecord.Rows.Count > 0)
                        observe.Insert();


                    // Copies the incoming value at MSH index 9 into the same position of the reply
                    // header and reports AA in MSA. Every segment ends with CR (13).
                    string Edit_Msg = "MSH|^~\\&|Mindray|BS-400|||" + DateTime.Now.ToString("yyyyMMddHHmmss") +  "||ACK^R01|" + hl7.getMessageSegment("MSH", 9) + "|P|2.3.1||||0||ASCII|||" + Convert.ToChar(13).ToString() +
                            "MSA|AA|1|Message accepted|||0|" + Convert.ToChar(13).ToString();
                    GlobalData.DisplayDataReading(Edit_Msg);
                    // Adds 0x0B in front and 0x1C plus CR at the end, the same framing the reader
                    // expects on incoming messages.
                    Edit_Msg = Convert.ToChar(11).ToString() + Edit_Msg + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();
                    // Encoding with ASCIIEncoding turns any char above 127 in the reply into '?'.
                    byte[] Sendbuffer = encoder.GetBytes(Edit_Msg);
                    clientStream.Write(Sendbuffer, 0, Sendbuffer.Length);
                    clientStream.Flush();

            }
            else if (hl7.getMessageSegment("MSH", 8) == "QRY^Q02")
            {
              // The order number from the query's QRD segment drives the lookup and is echoed in
              // the QRD line and in DSP 21 of the reply.
              string OrderID =  hl7.getMessageSegment("QRD", 8);
               // Every query first gets this QCK^Q02 frame. The QAK line appended to it below is
               // NF when the lookup finds no rows and OK otherwise.
               string ToSend_MSH = "MSH|^~\\&|||||" + DateTime.Now.ToString("yyyyMMddHHmmss") +  "||QCK^Q02|" + hl7.getMessageSegment("MSH", 9) + "|P|2.3.1||||0||ASCII|||" + Convert.ToChar(13).ToString() +
               "MSA|AA|1|Message accepted|||0|" + Convert.ToChar(13).ToString() +
               "ERR|0|" + Convert.ToChar(13).ToString();
               // Both values are escaped with MySqlHelper.EscapeString before they go between
               // quotes in the CALL text, and null becomes empty. Each returned row must have an
               // AssayNo column, which the loop below reads.
               DataTable dt = Util_local.getDT(" CALL select_MachineOrder('" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(MachineID ?? "") + "','" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(OrderID ?? "") + "','')  ");

               if (dt.Rows.Count == 0)
               {
                   ToSend_MSH += "QAK|SR|NF|" + Convert.ToChar(13).ToString();
                   GlobalData.DisplayDataReading(ToSend_MSH);
                   ToSend_MSH = Convert.ToChar(11).ToString() + ToSend_MSH + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();
                   byte[] Sendbuffer = encoder.GetBytes(ToSend_MSH);
                   clientStream.Write(Sendbuffer, 0, Sendbuffer.Length);
                   clientStream.Flush();
               }
               else
               {

                   // The QCK frame is written and flushed before the DSR^Q03 frame is built, so
                   // the analyzer receives the two replies as separate frames in this order.
                   ToSend_MSH += "QAK|SR|OK|" + Convert.ToChar(13).ToString();
                   GlobalData.DisplayDataReading(ToSend_MSH);
                   ToSend_MSH = Convert.ToChar(11).ToString() + ToSend_MSH + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();
                  
                   byte[] Sendbuffer = encoder.GetBytes(ToSend_MSH);
                   clientStream.Write(Sendbuffer, 0, Sendbuffer.Length);
                   clientStream.Flush();

                   StringBuilder MessageBuilder = new StringBuilder();

                   // The MSH, MSA, ERR and QAK lines repeat the QCK reply's layout with type
                   // DSR^Q03, and the order record follows them.
                   MessageBuilder.Append("MSH|^~\\&|||||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||DSR^Q03|" + hl7.getMessageSegment("MSH", 9) + "|P|2.3.1||||0||ASCII|||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("MSA|AA|1|Message accepted|||0|" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("ERR|0|" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("QAK|SR|OK|" + Convert.ToChar(13).ToString());

                   _seq++;
                   MessageBuilder.Append("QRD|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|R|D|1|||RD|" + OrderID + "|OTH|||T|" + Convert.ToChar(13).ToString());

                   MessageBuilder.Append("QRF|BS-800|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||RCT|COR|ALL||" + Convert.ToChar(13).ToString());

                   MessageBuilder.Append("DSP|1|||||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|2|||||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|3|||||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|4|||||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|5|||||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|6|||||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|7|||||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|8|||||" + Convert.ToChar(13).ToString());


                   MessageBuilder.Append("DSP|9|||||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|10|||||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|11|||||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|12|||||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|13|||||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|14|||||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|15|||||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|16|||||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|17|||||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|18|||||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|19|||||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|20|||||" + Convert.ToChar(13).ToString());


                   MessageBuilder.Append("DSP|21||" + OrderID + "|||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|22|||||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|23||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|24|||||" + Convert.ToChar(13).ToString());

                   MessageBuilder.Append("DSP|25|||||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|26||serum|||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|27|||||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|28|||||" + Convert.ToChar(13).ToString());
                   // Every assay row becomes its own DSP line, and all of them are numbered 29.
                   // For example, rows with AssayNo 10 and 12 give DSP|29||10^^^||| and
                   // DSP|29||12^^^|||.
                   foreach (DataRow dn in dt.Rows)
                   {
                       MessageBuilder.Append("DSP|29||" + dn["AssayNo"].ToString() + "^^^|||" + Convert.ToChar(13).ToString());
                   }

                   
                   // DSC closes the list of DSP lines.
                   MessageBuilder.Append("DSC||" + Convert.ToChar(13).ToString());


                   GlobalData.DisplayDataReading(MessageBuilder.ToString());
                   // ToSend_MSH is reused for the second frame, which is safe because the QCK text
                   // was already written.
                   ToSend_MSH = Convert.ToChar(11).ToString() + MessageBuilder.ToString() + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();

                   Sendbuffer = encoder.GetBytes(ToSend_MSH);
                   clientStream.Write(Sendbuffer, 0, Sendbuffer.Length);
                   clientStream.Flush();
               }
            }
        }
        
        catch (Exception ex)
        {
            GlobalData.DisplayDataReading(ex.Message);
        }


    }

    private void saveMessage(string Rec_Message)
    {
        Rec_Message = "MSH|^~\\&|Mindray|BS-120|||20171025144603||ORU^R01|29|P|2.3.1||||0||ASCII|||"
            + "PID|29||||jane sample||19391026144603|F|||||||||||||||||||||||"
            + "OBR|1||1|Mindray^BS-120|N||20171013123315||||||||Serum|||||||||||||||||||||||||||||||||"
            + "OBX|1|NM|8|T. CHOL|7.300000|mmol/L|3.640000-5.200000|^|||F||7.300575|20171013123315||||";

         HL7_Parser hl7 = new HL7_Parser(Rec_Message);
        GlobalData.DisplayData(Rec_Message);
        if (hl7.getMessageSegment("MSH", 8) == "ORU^R01")
        {
            Mac_Observation observe = new Mac_Observation();
            string[] recTxt = Rec_Message.Split(' ');
            for (int i = 0; i < recTxt.Length - 1; i++)
            {
                if (recTxt[i].StartsWith("OBX"))
                {
                    observe.Machine = MachineID;
                    observe.LabNo = hl7.getMessageSegment("OBR", 2);
                    observe.Param = MachineID + "_" + (recTxt[i].Split('|')[4]);
                    observe.Reading = Math.Round(Util.GetDouble(recTxt[i].Split('|')[5]), 2).ToString();
                    observe.Suffix = "";
                    observe.AddRecord();
                }

            }
            if (observe.dtRecord.Rows.Count > 0)
                observe.Insert();


            string Edit_Msg = "MSH|^~\\&|Mindray|BS-400|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||ACK^R01|" + hl7.getMessageSegment("MSH", 9) + "|P|2.3.1||||0||ASCII|||" + Convert.ToChar(13).ToString() +
                    "MSA|AA|1|Message accepted|||0|" + Convert.ToChar(13).ToString();
            GlobalData.DisplayDataReading(Edit_Msg);
            Edit_Msg = Convert.ToChar(11).ToString() + Edit_Msg + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();
            byte[] Sendbuffer = encoder.GetBytes(Edit_Msg);

        }
        else if (hl7.getMessageSegment("MSH", 8) == "QRY^Q02")
        {
            string OrderID = hl7.getMessageSegment("QRD", 8);
            string ToSend_MSH = "MSH|^~\\&|||||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||QCK^Q02|" + hl7.getMessageSegment("MSH", 9) + "|P|2.3.1||||0||ASCII|||" + Convert.ToChar(13).ToString() +
            "MSA|AA|1|Message accepted|||0|" + Convert.ToChar(13).ToString() +
            "ERR|0|" + Convert.ToChar(13).ToString();
            DataTable dt = Util_local.getDT(" CALL select_MachineOrder('" + MachineID + "','" + OrderID + "','')  ");

            if (dt.Rows.Count == 0)
            {
                ToSend_MSH += "QAK|SR|NF|" + Convert.ToChar(13).ToString();
                GlobalData.DisplayDataReading(ToSend_MSH);
                ToSend_MSH = Convert.ToChar(11).ToString() + ToSend_MSH + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();
                byte[] Sendbuffer = encoder.GetBytes(ToSend_MSH);
            }
            else
            {

                ToSend_MSH += "QAK|SR|OK|" + Convert.ToChar(13).ToString();
                GlobalData.DisplayDataReading(ToSend_MSH);
                ToSend_MSH = Convert.ToChar(11).ToString() + ToSend_MSH + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();

                byte[] Sendbuffer = encoder.GetBytes(ToSend_MSH);

                StringBuilder MessageBuilder = new StringBuilder();

                MessageBuilder.Append("MSH|^~\\&|||||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||DSR^Q03|" + hl7.getMessageSegment("MSH", 9) + "|P|2.3.1||||0||ASCII|||" + Convert.ToChar(13).ToString());
                MessageBuilder.Append("MSA|AA|1|Message accepted|||0|" + Convert.ToChar(13).ToString());
                MessageBuilder.Append("ERR|0|" + Convert.ToChar(13).ToString());
                MessageBuilder.Append("QAK|SR|OK|" + Convert.ToChar(13).ToString());

                _seq++;
                MessageBuilder.Append("QRD|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|R|D|1|||RD|" + OrderID + "|OTH|||T|" + Convert.ToChar(13).ToString());

                MessageBuilder.Append("QRF|BS-800|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||RCT|COR|ALL||" + Convert.ToChar(13).ToString());

                MessageBuilder.Append("DSP|1|||||" + Convert.ToChar(13).ToString());
                MessageBuilder.Append("DSP|2|||||" + Convert.ToChar(13).ToString());
                MessageBuilder.Append("DSP|3|||||" + Convert.ToChar(13).ToString());
                MessageBuilder.Append("DSP|4|||||" + Convert.ToChar(13).ToString());
                MessageBuilder.Append("DSP|5|||||" + Convert.ToChar(13).ToString());
                MessageBuilder.Append("DSP|6|||||" + Convert.ToChar(13).ToString());
                MessageBuilder.Append("DSP|7|||||" + Convert.ToChar(13).ToString());
                MessageBuilder.Append("DSP|8|||||" + Convert.ToChar(13).ToString());


                MessageBuilder.Append("DSP|9|||||" + Convert.ToChar(13).ToString());
                MessageBuilder.Append("DSP|10|||||" + Convert.ToChar(13).ToString());
                MessageBuilder.Append("DSP|11|||||" + Convert.ToChar(13).ToString());
                MessageBuilder.Append("DSP|12|||||" + Convert.ToChar(13).ToString());
                MessageBuilder.Append("DSP|13|||||" + Convert.ToChar(13).ToString());
                MessageBuilder.Append("DSP|14|||||" + Convert.ToChar(13).ToString());
                MessageBuilder.Append("DSP|15|||||" + Convert.ToChar(13).ToString());
                MessageBuilder.Append("DSP|16|||||" + Convert.ToChar(13).ToString());
                MessageBuilder.Append("DSP|17|||||" + Convert.ToChar(13).ToString());
                MessageBuilder.Append("DSP|18|||||" + Convert.ToChar(13).ToString());
                MessageBuilder.Append("DSP|19|||||" + Convert.ToChar(13).ToString());
                MessageBuilder.Append("DSP|20|||||" + Convert.ToChar(13).ToString());


                MessageBuilder.Append("DSP|21||" + OrderID + "|||" + Convert.ToChar(13).ToString());
                MessageBuilder.Append("DSP|22|||||" + Convert.ToChar(13).ToString());
                MessageBuilder.Append("DSP|23||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||" + Convert.ToChar(13).ToString());
                MessageBuilder.Append("DSP|24|||||" + Convert.ToChar(13).ToString());

                MessageBuilder.Append("DSP|25|||||" + Convert.ToChar(13).ToString());
                MessageBuilder.Append("DSP|26||serum|||" + Convert.ToChar(13).ToString());
                MessageBuilder.Append("DSP|27|||||" + Convert.ToChar(13).ToString());
                MessageBuilder.Append("DSP|28|||||" + Convert.ToChar(13).ToString());

                foreach (DataRow dn in dt.Rows)
                {
                    MessageBuilder.Append("DSP|29||" + dn["AssayNo"].ToString() + "^^^|||" + Convert.ToChar(13).ToString());
                }


                MessageBuilder.Append("DSC||" + Convert.ToChar(13).ToString());


                GlobalData.DisplayDataReading(MessageBuilder.ToString());
                ToSend_MSH = Convert.ToChar(11).ToString() + MessageBuilder.ToString() + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();

                Sendbuffer = encoder.GetBytes(ToSend_MSH);
            }
        }



    }

    /// <summary>
    /// Requires load to have run first. Aborts the listener thread and then stops the listener, but
    /// client threads started by ListenForClients keep running.
    /// </summary>
    public void closeCon()
    {
        this.listenThread.Abort();
        this.tcpListener.Stop();

    }
}
