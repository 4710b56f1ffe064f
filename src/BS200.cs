/*
 * Serves HL7 messages from an analyzer over TCP, storing result values and answering order
 * queries, with the same thread layout as BS120. load starts a listener thread that gives each
 * connection a thread running HandleClientComm. That loop joins reads, logs each complete message
 * under the NEWCODE prefix and hands it to saveMessage. An ORU^R01 message has its OBX results
 * stored and is acknowledged. A QRY^Q02 query gets a QCK reply and, when orders are found, a
 * DSR^Q03 frame with one DSP line per assay.
 */
using DataServer;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Diagnostics;
using System.Data;
/// <summary>
/// Same HL7 role as BS120, but it reads LabNo from the OBR line and the result from OBX-13, and
/// numbers DSP assay lines from 29 up.
/// </summary>
public class BS200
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
    /// Filled from the Machine setting by load. It prefixes each stored Param and selects which
    /// orders the query lookup returns.
    /// </summary>
    private string MachineID = "";

    /// <summary>
    /// Reads the Machine and PortNo settings and starts ListenForClients on a new foreground
    /// thread. A setup exception is logged and rethrown, and if the listener cannot be built no
    /// thread starts.
    /// </summary>
    public void load()
    {
        try
        {
            MachineID = Util.getApp("Machine");
            //setting up objects
            tcpListener = new TcpListener(System.Net.IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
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
    /// Binding happens here on the listener thread, so a port error is not caught by load. Each
    /// accepted client gets an untracked thread of its own.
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
    /// Loops until the peer closes (Read returns 0) or Read throws. Rec_Message carries a partial
    /// message from one read to the next.
    /// </summary>
    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        NetworkStream clientStream = tcpClient.GetStream();
        string Rec_Message = "";

        byte[] message = new byte[4096];
        while (true)
        {

            int byteRead = 0;
            try
            {
                //try to read from message from client stream
                byteRead = clientStream.Read(message, 0, 4096);
            }
            catch
            {
                break;
            }
            if (byteRead == 0)
            {
                break;
            }
            // encoder is shared by every connection thread and is set on each read. saveMessage
            // depends on it to encode every reply.
            encoder = new ASCIIEncoding();
            System.Diagnostics.Debug.WriteLine(encoder.GetString(message, 0, byteRead));
            //build a string out of these characters
            int MessageLength = byteRead;
            
            // Appends only the bytes read; the 0x0B start byte and the 0x1C end byte are removed
            // once a whole message has arrived.
            for (int s = 0; s < MessageLength; s++){
                // Each byte becomes the char with the same code, so bytes above 127 are kept as
                // they are instead of becoming '?'.
                Rec_Message += Convert.ToChar(message[s]).ToString();
            }

            message = new byte[4096];

            // Each complete message is logged under NEWCODE, followed by a marker line, then
            // handled, then logged again. Because saveMessage catches its own exceptions, every
            // message appears twice in that log.
            foreach (string frame in Util.TakeMllpMessages(ref Rec_Message))
            {
            DataLog logs = new DataLog();
            logs.strPrefix = "NEWCODE";
            logs.GeneralLog(frame);
            logs.GeneralLog("MESSagefinish");
            saveMessage(frame, clientStream, tcpClient);

            logs.GeneralLog(frame);

            byteRead = 0;
            }
        }
        

    }

    /// <summary>
    /// Any message type other than the two shown is displayed and gets no reply. Exceptions are
    /// caught at the end and only displayed, so no reply goes out for a message that fails.
    /// </summary>
    private void saveMessage(string Rec_Message, NetworkStream clientStream, TcpClient tcpClient)
    {
        try
        {
            HL7_Parser hl7 = new HL7_Parser(Rec_Message);
            GlobalData.DisplayData(Rec_Message);
            if (hl7.getMessageSegment("MSH", 8) == "ORU^R01")
            {
                    Mac_Observation observe = new Mac_Observation();
                    string[] recTxt = Rec_Message.Split('\r');
                    for (int i = 0; i < recTxt.Length - 1; i++)
                    {

                        // LabNo comes from piece 2 of an OBR line, trimmed, and applies to every
                        // OBX line after it. An OBX line before any OBR is stored without a LabNo
                        // set here.
                        if (recTxt[i].Substring(0).StartsWith("OBR|"))
                        {
                            observe.LabNo = recTxt[i].Split('|')[2].Trim();
                        }
                        if (recTxt[i].StartsWith("OBX"))
                        {
                            
                            
                            observe.Machine = MachineID;
                            // Pieces count from 0 at OBX, so piece 3 names the test and piece 13
                            // holds the value. A numeric value such as 5.4567 is stored as 5.46,
                            // and a non-numeric one is stored exactly as sent. An OBX line with
                            // fewer than 14 pieces throws and abandons the whole message.
                            observe.Param = MachineID + "_" + (recTxt[i].Split('|')[3]);
                            if (Util.isNumeric(recTxt[i].Split('|')[13].ToString()))
                                observe.Reading = Util.GetString(Math.Round((double)Util.GetFloat(recTxt[i].Split('|')[13].ToString()), 2));
                            else
                                observe.Reading = recTxt[i].Split('|')[13].ToString();
                            observe.Suffix = "";
                            observe.AddRecord();

                        }

                    }
                        // Insert is called whether or not any OBX line added a row.
                        observe.Insert();

                    // Copies the incoming value at MSH index 9 into the reply header and reports
                    // AA in MSA. The reply is then framed with 0x0B and with 0x1C plus CR.
                    string Edit_Msg = "MSH|^~\\&|Mindray|BS-400|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||ACK^R01|" + hl7.getMessageSegment("MSH", 9) + "|P|2.3.1||||0||ASCII|||" + Convert.ToChar(13).ToString() +
                            "MSA|AA|1|Message accepted|||0|" + Convert.ToChar(13).ToString();
                    GlobalData.DisplayDataReading(Edit_Msg);
                    Edit_Msg = Convert.ToChar(11).ToString() + Edit_Msg + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();
                    byte[] Sendbuffer = encoder.GetBytes(Edit_Msg);
                    clientStream.Write(Sendbuffer, 0, Sendbuffer.Length);
                    clientStream.Flush();

                


            }
            else if (hl7.getMessageSegment("MSH", 8) == "QRY^Q02")
            {
                 string OrderID = "";
                OrderID = hl7.getMessageSegment("QRD", 8);
                string ToSend_MSH = "MSH|^~\\&|||||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||QCK^Q02|" + hl7.getMessageSegment("MSH", 9) + "|P|2.3.1||||0||ASCII|||" + Convert.ToChar(13).ToString() +
                "MSA|AA|1|Message accepted|||0|" + Convert.ToChar(13).ToString() +
                "ERR|0|" + Convert.ToChar(13).ToString();
                // Both values are escaped and null becomes empty before they are placed in the
                // CALL text. Each returned row must supply an AssayNo column.
                DataTable dt = Util_local.getDT(" CALL select_MachineOrder('" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(MachineID ?? "") + "','" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(OrderID ?? "") + "','')  ");
                if (dt.Rows.Count == 0)
                {

                    ToSend_MSH += "QAK|SR|NF|" + Convert.ToChar(13).ToString();
                    GlobalData.DisplayDataReading(ToSend_MSH);
                    ToSend_MSH = Convert.ToChar(11).ToString() + ToSend_MSH + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();
                    byte[] Sendbuffer = encoder.GetBytes(ToSend_MSH);
                    clientStream.Write(Sendbuffer, 0, Sendbuffer.Length);
                    clientStream.Flush();
                    // Returning here means an NF reply is never followed by a DSR frame.
                    return;
                }
                
                ToSend_MSH += "QAK|SR|OK|" + Convert.ToChar(13).ToString();
                GlobalData.DisplayDataReading(ToSend_MSH);
                ToSend_MSH = Convert.ToChar(11).ToString() + ToSend_MSH + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();

                   // The QCK frame is flushed before the DSR^Q03 frame is built, so the two reach
                   // the analyzer as separate frames in this order.
                   byte[] Sendbuffer1 = encoder.GetBytes(ToSend_MSH);
                   clientStream.Write(Sendbuffer1, 0, Sendbuffer1.Length);
                   clientStream.Flush();

                   StringBuilder MessageBuilder = new StringBuilder();

                   // Unlike the QCK header, this one fills two more fields after the empty ones
                   // and ends at the version field.
                   MessageBuilder.Append("MSH|^~\\&|||Company|ChemistryAnalyzer|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||DSR^Q03|" + hl7.getMessageSegment("MSH", 9) + "|P|2.3.1|" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("MSA|AA|1|Message accepted|||0|" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("ERR|0|" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("QAK|SR|OK|" + Convert.ToChar(13).ToString());

                   _seq++;
                   // This QRD has D in its second field and no T flag, and no QRF line follows it.
                   MessageBuilder.Append("QRD|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|D|D|1|||RD|" + OrderID + "|OTH||||" + Convert.ToChar(13).ToString());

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


                   // Both DSP 21 and DSP 22 carry the order number. DSP 23 is left empty, and DSP
                   // 26 holds the text serum.
                   MessageBuilder.Append("DSP|21||" + OrderID + "|||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|22||" + OrderID + "|||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|23|||||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|24|||||" + Convert.ToChar(13).ToString());

                   MessageBuilder.Append("DSP|25|||||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|26||serum|||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|27|||||" + Convert.ToChar(13).ToString());
                   MessageBuilder.Append("DSP|28|||||" + Convert.ToChar(13).ToString());
                   // Example: rows with AssayNo 10, 12 and 15 give DSP|29||10^^^|||,
                   // DSP|30||12^^^||| and DSP|31||15^^^|||.
                   int i=29;
                   foreach (DataRow dn in dt.Rows)
                   {
                           MessageBuilder.Append("DSP|" + i + "||" + dn["AssayNo"].ToString() + "^^^|||" + Convert.ToChar(13).ToString());
                           i++;
                   }


                   // DSC closes the DSP list.
                   MessageBuilder.Append("DSC||" + Convert.ToChar(13).ToString());

                   ToSend_MSH = "";

                   GlobalData.DisplayDataReading(MessageBuilder.ToString());
                   // The whole DSR message is framed as one unit, with 0x0B before it and 0x1C
                   // plus CR after it.
                   ToSend_MSH = Convert.ToChar(11).ToString() + MessageBuilder.ToString() + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();

                   Sendbuffer1 = encoder.GetBytes(ToSend_MSH);
                   clientStream.Write(Sendbuffer1, 0, Sendbuffer1.Length);
                   clientStream.Flush();
            }
        }
        
        catch (Exception ex)
        {
            GlobalData.DisplayDataReading(ex.Message);
        }


    }

    private void saveMessage(string Rec_Message)
    {
       

    }

    /// <summary>
    /// Needs load to have run first. Aborts the listener thread and then stops the listener, while
    /// open client connections keep their own threads.
    /// </summary>
    public void closeCon()
    {
        this.listenThread.Abort();
        this.tcpListener.Stop();

    }
}
