/*
 * Runs a TCP server that receives MLLP-framed HL7 messages from an instrument connection, stores
 * result messages and answers order queries. load starts a background thread that accepts
 * connections and gives each client its own thread. That thread reads bytes into a per-connection
 * buffer of text not yet framed and passes each complete message to saveMessage. saveMessage
 * branches on the message type: ORU^R01 results are written through Mac_Observation and
 * acknowledged, and ORM^O01 queries are looked up with the select_MachineOrder procedure and
 * answered with an ORR^O02 reply. The shared encoder field is set by the reading thread before
 * saveMessage uses it to encode replies.
 */
using DataServer;
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Data;
using System.IO.Ports;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using System.Net;
using MySql.Data.MySqlClient;

public class BC6800
{
    
    TcpListener tcpListener;
    Thread listenThread;
    /// <summary>
    /// Created again on each read in HandleClientComm; saveMessage turns replies into bytes with
    /// it, so it has to be set before the first message of a connection is saved.
    /// </summary>
    System.Text.ASCIIEncoding encoder;
    DataLog dl = new DataLog();
    int _seq = 0;
    /// <summary>
    /// Configured machine id; every stored parameter name is prefixed with it and an underscore,
    /// for example WBC becomes MachineID_WBC.
    /// </summary>
    String MachineID ="";
    public void load()
    {
        try
        {
            MachineID = Util.getApp("Machine"); 
            // PortNo comes from configuration and the listener binds every local address; it only
            // starts listening later, on the listener thread.
            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + System.DateTime.Now);
        }
        catch (Exception e)
        {
            // The failure is logged before it is passed back to the caller, so a bad Machine or
            // PortNo setting makes load itself fail.
            dl.GeneralLog(e.Message);
            throw e;
        }
    }
    private void ListenForClients()
    {
        // Start runs on the background thread, so load can return before the socket is listening.
        this.tcpListener.Start();
        while (true)
        {
            //blocks until a client has connected to the server
            TcpClient client = this.tcpListener.AcceptTcpClient();
            //create a thread to handle communication
            //with connected client
            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            // Each connection gets its own thread and its own pending text, so several connections
            // can be served at once.
            clientThread.Start(client);
        }
    }

    /// <summary>
    /// Reads one connection until the peer closes or a read fails, turning bytes into text and
    /// handing every complete message to saveMessage in arrival order.
    /// </summary>
    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        NetworkStream clientStream = tcpClient.GetStream();
        // Pending text for this connection; it outlives each read, so a message split across reads
        // is completed by the ones that follow.
        string Rec_Messag = "";


        byte[] Rec_Message = new byte[4096];

        while (true)
        {
            int bytesRead = 0;

            try
            {

                //blocks until a client sends a message
                bytesRead = clientStream.Read(Rec_Message, 0, 4096);
            }
            catch
            {
                //a socket error has occurred
                return;
            }

            if (bytesRead == 0)
            {
                //the client has disconnected from the server
                return;
            }

            encoder = new System.Text.ASCIIEncoding();

            Debug.WriteLine(encoder.GetString(Rec_Message, 0, bytesRead));

            int t = bytesRead;
            // Copies the bytes of this read; each message ended by 0x1C is passed on without its
            // 0x0B start byte, and the rest waits for the next read.
            for (int p = 0; p < t; p++)
                Rec_Messag += System.Convert.ToChar(Rec_Message[p]).ToString();
            Rec_Message = new byte[4096];
            DataLog dl = new DataLog();
            dl.strPrefix = "NEWCODE";
            dl.GeneralLog(Rec_Messag);
            // TakeMllpMessages removes the complete messages from Rec_Messag through the ref
            // argument; each one is saved, and its reply written, before the next is handled.
            foreach (string frame in Util.TakeMllpMessages(ref Rec_Messag))
            {
                saveMessage(frame, clientStream, tcpClient);
            }
        }
    }

    /// <summary>
    /// Handles one unframed HL7 message and writes a framed reply to the same stream for the two
    /// known types; other types, and any message whose handling throws, get no reply and only a
    /// display entry.
    /// </summary>
    private void saveMessage(string Rec_Message, NetworkStream clientStream, TcpClient tcpClient)
    {
        try
        {
            HL7_Parser objHL7 = new HL7_Parser(Rec_Message);
            GlobalData.DisplayData(Rec_Message);


            // Field 8 in the parser's numbering holds the message type; ORU^R01 carries results.
            if (objHL7.getMessageSegment("MSH", 8) == "ORU^R01")
            {
                Mac_Observation objMac = new Mac_Observation();
                // Segments are split on CR; the last piece after the split is not examined.
                string[] Msg = Rec_Message.Split('\r');
                for (int i = 0; i < Msg.Length - 1; i++)
                {
                    if (Msg[i].StartsWith("OBX"))
                    {
                        // Every OBX row takes the lab number from OBR field 3, so all rows of one
                        // message share it.
                        objMac.LabNo = objHL7.getMessageSegment("OBR", 3);
                        // The test code is the second component of OBX field 3; for example a
                        // field x^WBC^y gives Param MachineID_WBC.
                        objMac.Param = MachineID + "_" + Msg[i].Split('|')[3].Split('^')[1];
                        // Only numeric readings are rounded; other readings are stored as the text
                        // received.
                        if (Util.isNumeric(Msg[i].Split('|')[5]))
                        {
                            // For WBC the value rounded to two places is then multiplied by the
                            // configured WBC factor, so 7.456 with a factor of 2 is stored as 7.46
                            // * 2 = 14.92.
                            if (objMac.Param == MachineID + "_WBC")//WBC change for original taking into consideration dilution factor as 'D'
                                objMac.Reading = Util.GetString(Util.GetDouble(Math.Round(Util.GetDouble(Msg[i].Split('|')[5]), 2).ToString()) * Util.GetDouble(Util.getApp("WBC")));
                            else
                            objMac.Reading = Math.Round(Util.GetDouble(Msg[i].Split('|')[5]), 2).ToString();
                        }
                        else
                        {
                            if (objMac.Param == "WBC")
                                objMac.Reading = Util.GetString(Util.GetDouble(Msg[i].Split('|')[5]) * Util.GetDouble(Util.getApp("WBC")));
                            else
                            objMac.Reading = Msg[i].Split('|')[5];
                        }
                        objMac.Machine = MachineID;
                        objMac.Suffix="";
                        // Rows whose reading is empty are not added.
                        if (objMac.Reading != "")
                        objMac.AddRecord();

                    }
                }
                // All rows of the message are written in one Insert before the ACK is built, so if
                // the insert throws, the catch below runs and no acknowledgement is sent.
                objMac.Insert();
                // Accepting acknowledgement (AA); the control id is the fixed value 1 in both MSH
                // and MSA.
                string ACKMessage = "MSH|^~\\&|Mindray|BC-6800|||" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "||ACK^R01|1|P|2.3.1||||0||UNICODE|||" + Convert.ToChar(13).ToString() + "MSA|AA|1|Message accepted|||0|" + Convert.ToChar(13).ToString();
                GlobalData.DisplayDataReading(ACKMessage);
                // MLLP framing: VT (11) before the message, FS (28) and CR (13) after it.
                ACKMessage = Convert.ToChar(11).ToString() + ACKMessage + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();
                byte[] bytesToSend = encoder.GetBytes(ACKMessage);
                clientStream.Write(bytesToSend, 0, bytesToSend.Length);
                clientStream.Flush();
            }
            else if (objHL7.getMessageSegment("MSH", 8) == "ORM^O01")
            {
                String ReqCode = "";

                // The request code of the order query is ORC field 3 in the parser's numbering.
                ReqCode = objHL7.getMessageSegment("ORC", 3);

                string ACKMessage = "MSH|^~\\&|||||" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "||ORR^O02|1|P|2.3.1||||0||UNICODE|||" + Convert.ToChar(13).ToString();
                // Both arguments go through EscapeSql because they are pasted into the CALL text;
                // only the first returned row is used.
                DataTable dt = Util_local.getDT(" CALL select_MachineOrder('" + EscapeSql(MachineID) + "','" + EscapeSql(ReqCode) + "','')  ");

                // When no order matches, the reply carries only a rejecting MSA (AR) and no
                // patient or order segments.
                if (dt.Rows.Count > 0)
                {
                    DataRow dr = dt.Rows[0];
                    ACKMessage = ACKMessage + "MSA|AA|4" + Convert.ToChar(13).ToString();
                    // Patient id and name come from the row, with spaces in the name turned into ^
                    // component separators, so "A B" becomes A^B. The birth date, sex and all
                    // following segments are fixed literals, not taken from the order.
                    ACKMessage = ACKMessage + "PID|1||" + dr["PatientID"].ToString() + "^^^^MR||" + dr["PName"].ToString().Replace(" ", "^") + "||19810506|NT" + Convert.ToChar(13).ToString();
                    ACKMessage = ACKMessage + "PV1|1|E|Internal Medicine^^Bn4|||||||||||||||||NewCharge" + Convert.ToChar(13).ToString();
                    ACKMessage = ACKMessage + "ORC|AF|" + ReqCode + "|||" + Convert.ToChar(13).ToString();
                    ACKMessage = ACKMessage + "OBR|1|" + ReqCode + "||||20060506||||tester|||Diagnosecontent....|20060504||||||||20080821||HM||||Validated by||||Operated by" + Convert.ToChar(13).ToString();
                    ACKMessage = ACKMessage + "OBX|1|IS|08001^Take Mode^99MRC||A||||||F" + Convert.ToChar(13).ToString();
                    ACKMessage = ACKMessage + "OBX|2|IS|08002^Blood Mode^99MRC||W||||||F" + Convert.ToChar(13).ToString();
                    ACKMessage = ACKMessage + "OBX|3|IS|08003^Test Mode^99MRC||CBC||||||F" + Convert.ToChar(13).ToString();
                    ACKMessage = ACKMessage + "OBX|4|IS|01002^Ref Group^99MRC||Comm||||||F" + Convert.ToChar(13).ToString();
                    ACKMessage = ACKMessage + "OBX|5|NM|30525-0^Age^LN||1|hr|||||F" + Convert.ToChar(13).ToString();
                    ACKMessage = ACKMessage + "OBX|6|ST|01001^Remark^99MRC||remark content....||||||F" + Convert.ToChar(13).ToString();

                }
                else
                    ACKMessage = ACKMessage + "MSA|AR|9" + Convert.ToChar(13).ToString();

                GlobalData.DisplayDataReading(ACKMessage);
                ACKMessage = Convert.ToChar(11).ToString() + ACKMessage + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();
                byte[] bytesToSend = encoder.GetBytes(ACKMessage);
                clientStream.Write(bytesToSend, 0, bytesToSend.Length);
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

    /// <summary>
    /// Null becomes an empty string; other values have quotes and backslashes escaped by
    /// MySqlHelper so they stay inside the single-quoted CALL arguments.
    /// </summary>
    private static string EscapeSql(string value)
    {
        return value == null ? "" : MySqlHelper.EscapeString(value);
    }

    public void closeCon()
    {
        // Aborts the thread running the accept loop; threads already serving connections are
        // separate and keep running.
        listenThread.Abort();
    }
}
