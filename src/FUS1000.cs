/*
 * Runs a TCP server that receives HL7 messages framed by MLLP, with start byte 11 and end bytes 28
 * and 13, and acknowledges each complete message. load starts ListenForClients on its own thread,
 * and that thread starts one HandleClientComm thread per connection. Each chunk a client thread
 * reads goes to processMultipleOrder, which cuts it into frames and passes every finished message
 * to SaveMessage. SaveMessage stores chemistry and sediment OBX results from ORU^R01 messages as
 * Mac_Observation records. For ORM^O01 messages it looks up the order in the database and sends
 * back an ORR^O02 reply.
 */
using DataServer;
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.IO.Ports;
using System.Diagnostics;
using System.Data;
using System.Net.NetworkInformation;
using MySql.Data.MySqlClient;

public class FUS1000
{
    TcpListener tcpListener;
    Thread listenThread;
    private DataLog dl = new DataLog();
    int _seq = 0;
    ASCIIEncoding encoder;
    /// <summary>
    /// Because of ThreadStatic, each client thread has its own copy, so an unfinished frame from
    /// one connection never mixes with another's; it starts null on a new thread and is read as
    /// empty.
    /// </summary>
    [ThreadStatic]
    private static string pendingMessage;
    private string MachineID = "";
    /// <summary>
    /// Reads the Machine and PortNo settings and starts the accept thread. Any failure is logged
    /// and rethrown, so the caller sees that startup failed.
    /// </summary>
    public void load()
    {
        try
        {
            MachineID = Util.getApp("Machine");
            // Listens on every local interface at the PortNo setting.
            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + System.DateTime.Now.ToString());
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
            throw ex;
        }
    }

    private void ListenForClients()
    {
        // The listener is started here, on the accept thread, so a bind error happens outside
        // load's try block.
        this.tcpListener.Start();

        // Loops for the life of the thread; closeCon is the only shown code that ends it.
        while (true)
        {
            //blocks until a client has connected to the server
            TcpClient client = this.tcpListener.AcceptTcpClient();

            //create a thread to handle communication 
            //with connected client
            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            // One thread per connection; this is what lets the ThreadStatic pendingMessage keep
            // each connection's partial frame separate.
            clientThread.Start(client);
        }
    }
    /// <summary>
    /// Reads from one client until the client disconnects or the socket throws; either case ends
    /// the loop and the thread.
    /// </summary>
    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        NetworkStream clientStream = tcpClient.GetStream();
        string Rec_Message = "";
        // The buffer size follows the socket's receive buffer, so one read may hold part of a
        // frame, one frame or several frames.
        byte[] message = new byte[tcpClient.ReceiveBufferSize];

        while (true)
        {

            int bytesRead = 0;

            try
            {
                //blocks until a client sends a message
                bytesRead = clientStream.Read(message, 0, tcpClient.ReceiveBufferSize);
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

            // This shared field must be set before processMultipleOrder runs, because SaveMessage
            // encodes its replies with it.
            encoder = new ASCIIEncoding();
            Debug.WriteLine(encoder.GetString(message, 0, bytesRead));

            //The following code handles client input and output.
            byte[] received = new byte[bytesRead];
            // Only the bytes from this read are copied, so processMultipleOrder sees exactly
            // bytesRead bytes and no stale data.
            Array.Copy(message, received, bytesRead);
            processMultipleOrder(received, clientStream, tcpClient);
            message = new byte[tcpClient.ReceiveBufferSize];
            Rec_Message = "";
        }
    }
    /// <summary>
    /// Splits a chunk into MLLP frames and carries any unfinished frame to the next call through
    /// pendingMessage. Example: a first read of 11,'M','S','H' ends with "MSH" pending; a second
    /// read of '|',28,13 calls SaveMessage with "MSH|" and leaves "\r" pending, which the next byte
    /// 11 discards.
    /// </summary>
    private void processMultipleOrder(byte[] message, NetworkStream clientStream, TcpClient tcpClient)
    {
        int messageSize = message.Length;
        string Rec_Message = pendingMessage ?? "";
        for (int i = 0; i < messageSize; i++)
        {
            // A start byte drops anything collected so far, such as the carriage return that
            // follows each end byte.
            if (Convert.ToChar(message[i]) == 11)
            {
                Rec_Message = "";
            }
            else if (Convert.ToChar(message[i]) == 28)
            {
                // An end byte completes a message, so it is handled immediately and collection
                // starts over.
                SaveMessage(Rec_Message, clientStream, tcpClient);
                Rec_Message = "";

            }
            else
            {
                Rec_Message = Rec_Message + Convert.ToChar(message[i]).ToString();
            }
        }
        // Whatever follows the last end byte is kept for the next read on this thread.
        pendingMessage = Rec_Message;
    }
    /// <summary>
    /// Acknowledges one de-framed message, then processes it by message type. Any exception is
    /// shown on the display only, so the connection stays open and reading continues.
    /// </summary>
    private void SaveMessage(string Rec_Message, NetworkStream clientStream, TcpClient tcpClient)
    {
        try
        {

            HL7_Parser objHl7 = new HL7_Parser(Rec_Message);
            GlobalData.DisplayData(Rec_Message);
            // Whatever sits at MSH index 9 is echoed back in the MSA segment of the
            // acknowledgement.
            string Ack_ProcessingIDReceived = objHl7.getMessageSegment("MSH", 9);
            //Send ACK
            string Rec_Message1 = "MSH|^~\\&|LIS|FUS-1000|||||ACK|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|P|2.3.1" + Convert.ToChar(13).ToString()
                                      + "MSA|AA|" + Ack_ProcessingIDReceived + Convert.ToChar(13).ToString();
            GlobalData.DisplayDataReading(Rec_Message1);
            // Adds the MLLP frame to the reply: byte 11 before it, bytes 28 and 13 after it.
            Rec_Message1 = Convert.ToChar(11).ToString() + Rec_Message1 + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();
            byte[] Str_Message = encoder.GetBytes(Rec_Message1);
            clientStream.Write(Str_Message, 0, Str_Message.Length);
            clientStream.Flush();

            // The ACK has already been written by now, whatever the message type; ORM^O01 messages
            // receive a second reply below.
            if (objHl7.getMessageSegment("MSH", 8) == "ORU^R01")
            {
                Mac_Observation obj = new Mac_Observation();
                string dttime = DateTime.Now.ToString("yyyyMMddHHmmss");
                // Segments are separated by carriage returns.
                string[] str = Rec_Message.Split('\r');
                obj.LabNo = objHl7.getMessageSegment("PID", 4);

                // The OBR timestamp replaces the current time as the entry time of every record
                // from this message.
                dttime = objHl7.getMessageSegment("OBR", 7);
                // Stops before the last piece, which is the empty string when the message ends
                // with a carriage return.
                for (int i = 0; i < str.Length - 1; i++)
                {
                    if (str[i].StartsWith("OBX") && str[i].Contains("Chemistry"))
                    {
                        // The parameter name is the machine ID plus OBX field 3, for example
                        // "M1_GLU".
                        obj.Param = (MachineID) + "_" + str[i].Split('|')[3];
                        // Takes the third '^' component of OBX field 5 and drops '='. For example,
                        // "x^y^=Neg" becomes "Neg", which is stored as "Negative".
                        string rt = str[i].Split('|')[5].Split('^')[2].Replace("=", "");
                        if (rt.Contains("Neg"))
                        {
                            rt = "Negative";
                        }
                        else if (rt.Contains("Pos"))
                        {
                            rt = "Positive";
                        }
                        else if (rt.Contains("Normal"))
                        {
                            rt = "Negative";
                        }
                        obj.Reading = (rt);

                    }
                    else if (str[i].StartsWith("OBX") && str[i].Contains("Sediment"))
                    {
                        obj.Param = (MachineID) + "_" + str[i].Split('|')[3];
                        // Sediment results use the whole of field 5. A bare "0" is stored as
                        // "NIL".
                        string rt = str[i].Split('|')[5].Replace("=", "");
                        if (rt.Contains("Neg"))
                        {
                            rt = "Negative";
                        }
                        else if (rt.Contains("Pos"))
                        {
                            rt = "Positive";
                        }
                        else if (rt == "0")
                        {
                            rt = "NIL";
                        }
                        else if (rt.Contains("Normal"))
                        {
                            rt = "Negative";
                        }
                        obj.Reading = (rt);
                    }
                    obj.Machine = (MachineID);
                    obj.Suffix = ("");
                    obj.dtentry = (dttime);
                    // Reading is cleared after each added record, so a following segment that is
                    // not an OBX cannot add the same value again.
                    if (obj.Reading != "")
                    {
                        obj.AddRecord();
                        obj.Reading = ("");
                    }
                }
                // Everything collected from one message is saved in a single Insert, then cleared.
                if (obj.dtRecord.Rows.Count > 0)
                {
                    obj.Insert();
                    obj.dtRecord.Clear();
                }
            }
            else if (objHl7.getMessageSegment("MSH", 8) == "ORM^O01")
            {
                string pin = "";
                // ORC index 3 is used as the order number for the lookup and is echoed back in the
                // ORC and OBR segments.
                pin = objHl7.getMessageSegment("ORC", 3);
                string Message = @"MSH|^~\&|||||" + DateTime.Now.ToString("yyyyMMddHHmmss") + @"||ORR^O02|1|P|2.3.1||||0||UNICODE|||" + Convert.ToChar(13).ToString();
                // Both values are escaped before they are placed in the CALL text.
                DataTable dtstr = Util_local.getDT(" CALL select_MachineOrder('" + MySqlHelper.EscapeString(MachineID ?? "") + "','" + MySqlHelper.EscapeString(pin ?? "") + "','')  ");
                if (dtstr.Rows.Count > 0)
                {
                    DataRow drstr = dtstr.Rows[0];
                    Message += @"MSA|AA|4" + Convert.ToChar(13).ToString();
                    // Spaces in the patient name become '^', which splits the name into HL7
                    // components.
                    Message += @"PID|1||" + drstr["PatientID"].ToString() + @"^^^^MR||" + drstr["PName"].ToString().Replace(" ", "^") + "||19810506|NT"  + Convert.ToChar(13).ToString();
                    Message += @"PV1|1|E|Internal Medicine^^Bn4|||||||||||||||||NewCharge" + Convert.ToChar(13).ToString();
                    Message += @"ORC|AF|" + pin + @"|||" + Convert.ToChar(13).ToString();
                    Message += @"OBR|1|" + pin + @"||||20060506||||tester|||Diagnosecontent....|20060504||||||||20080821||HM||||Validated by||||Operated by" + Convert.ToChar(13).ToString();
                    Message += @"OBX|1|IS|08001^Take Mode^99MRC||A||||||F" + Convert.ToChar(13).ToString();
                    Message += @"OBX|2|IS|08002^Blood Mode^99MRC||W||||||F" + Convert.ToChar(13).ToString();
                    Message += @"OBX|3|IS|08003^Test Mode^99MRC||CBC||||||F" + Convert.ToChar(13).ToString();
                    Message += @"OBX|4|IS|01002^Ref Group^99MRC||Comm||||||F" + Convert.ToChar(13).ToString();
                    Message += @"OBX|5|NM|30525-0^Age^LN||1|hr|||||F" + Convert.ToChar(13).ToString();
                    Message += @"OBX|6|ST|01001^Remark^99MRC||remark content....||||||F" + Convert.ToChar(13).ToString();
                }
                else
                {
                    // When no order is found, the reply is a rejection (AR) with no patient or
                    // order segments.
                    Message += @"MSA|AR|9" + Convert.ToChar(13).ToString();
                }
                GlobalData.DisplayDataReading(Message);
                Message = Convert.ToChar(11).ToString() + Message + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();
                byte[] Str_Message1 = encoder.GetBytes(Message);
                clientStream.Write(Str_Message1, 0, Str_Message1.Length);
                clientStream.Flush();
                return;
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

    public void closeCon()
    {
        // Aborts only the accept thread. The listener and any running client threads are left as
        // they are.
        listenThread.Abort();

    }

}
