/*
 * Runs a TCP server that exchanges HL7 messages in MLLP frames with an analyzer. load creates a
 * listener on the PortNo setting and starts ListenForClients on its own thread; each accepted
 * client gets a further thread that reads bytes, buffers them as text and passes each frame from
 * Util.TakeMllpMessages to saveMessage. Result messages of type ORU^R01 become one Mac_Observation
 * record per OBX segment, are stored and answered with an acknowledgement. Order queries of type
 * ORM^O01 look the lab number up through select_MachineOrder and get an ORR^O02 reply, either a
 * rejection or patient and test-mode segments. MachineID and encoder are fields shared by all
 * client threads.
 */
#define DEBUG

using DataServer;
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Windows.Forms;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Threading;
using MySql.Data.MySqlClient;

 
public class BC6800_Bidrectional
{
    //Thread
    TcpListener tcpListener;
    /// <summary>
    /// Runs ListenForClients; closeCon aborts it.
    /// </summary>
    Thread listenThread;
    /// <summary>
    /// Assigned on each read in HandleClientComm and used by saveMessage to encode replies, so
    /// replies depend on a read having happened first.
    /// </summary>
    ASCIIEncoding encoder;

    public void load()
    {
        try
        {
            MachineID = Util.getApp("Machine");
            saveMessage("");
            // Listens on all local addresses; the socket is only bound when ListenForClients calls
            // Start.
            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(ListenForClients));
            // load returns once the thread starts; accepting clients happens on listenThread.
            listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now.ToString());
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
            // Rethrows after logging so the caller sees setup failures.
            throw ex;
        }
    }

    private void ListenForClients()
    {
        // Binding happens here, on listenThread, so load's try block does not cover it.
        this.tcpListener.Start();
        // Loops for the life of the thread; each client runs on its own thread so one open
        // connection does not block new ones.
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
        // Per-connection text buffer that holds bytes from successive reads until they are taken
        // out as frames.
        string Rec_Message = "";

        byte[] message = new byte[4096];

        while (true)
        {
            int bytesRead = 0;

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

            //message has successfully been received
            encoder = new ASCIIEncoding();
            Debug.WriteLine(encoder.GetString(message, 0, bytesRead));
            // Each byte becomes the char of the same value, so framing control bytes stay in the
            // text.
            for (int i = 0; i < bytesRead; i++)
                Rec_Message = Rec_Message + Convert.ToChar(message[i]).ToString();

            message = new byte[4096];
            // Logs the whole accumulated buffer, including any partial frame carried over from
            // earlier reads.
            new DataLog() { strPrefix = "NEWCODE" }.GeneralLog(Rec_Message);
            // Rec_Message is passed by ref so the call can shorten the buffer; each yielded frame
            // is handled in order and answered on this connection's stream.
            foreach (string frame in Util.TakeMllpMessages(ref Rec_Message))
            {
                saveMessage(frame, clientStream, tcpClient);
            }
        }
    }
    int _seq = 0;
    /// <summary>
    /// Set in load from the Machine setting; prefixes each parameter name, e.g. machine X and OBX
    /// text WBC give X_WBC.
    /// </summary>
    string MachineID = "";
    DataLog dl = new DataLog();

    private void saveMessage(string Rec_Message, NetworkStream clientStream, TcpClient tcpClient)
    {
        try
        {
            HL7_Parser objparser = new HL7_Parser(Rec_Message);
            GlobalData.DisplayData(Rec_Message);

            // Only ORU^R01 and ORM^O01 produce a reply; other message types are only displayed.
            if (objparser.getMessageSegment("MSH", 8) == "ORU^R01")
            {
                Mac_Observation objMac = new Mac_Observation();
                string[] lines = Rec_Message.Split('\r');
                // Stops one element early because splitting a message that ends in a carriage
                // return leaves an empty last piece.
                for (int i = 0; i < lines.Length - 1; i++)
                {
                    if (lines[i].StartsWith("OBX"))
                    {
                        // All records of the message carry the lab number from OBR field 3.
                        objMac.LabNo = objparser.getMessageSegment("OBR", 3);
                        // The second component of OBX field 3 names the parameter, e.g. "x^WBC^y"
                        // gives MachineID_WBC.
                        objMac.Param = MachineID + "_" + lines[i].Split('|')[3].Split('^')[1];

                        // Numeric values are rounded to two places; WBC is then multiplied by the
                        // WBC setting, e.g. 7.456 becomes 7.46 and, with a setting of 1000, 7460.
                        if (Util.isNumeric(lines[i].Split('|')[5]))
                        {
                            if (objMac.Param == MachineID + "_WBC")
                                objMac.Reading = Util.GetString(Util.GetDouble(Math.Round(Util.GetDouble(lines[i].Split('|')[5]), 2).ToString()) * Util.GetDouble(Util.getApp("WBC")));
                            else
                                objMac.Reading = Math.Round(Util.GetDouble(lines[i].Split('|')[5]), 2).ToString();
                        }
                       else
                        {
                            // Non-numeric values are stored exactly as received.
                            if (objMac.Param == "WBC")
                                objMac.Reading = Util.GetString(Util.GetDouble(lines[i].Split('|')[5])  * Util.GetDouble(Util.getApp("WBC")));
                            else
                                objMac.Reading = lines[i].Split('|')[5];
                        }
                        objMac.Machine = MachineID;
                        objMac.Suffix = "";
                        // Empty values add no record.
                        if (objMac.Reading != "") objMac.AddRecord();
                    }
                }
                // All OBX records of the message are saved together before the acknowledgement is
                // sent.
                objMac.Insert();

                // The reply is an ACK^R01 with MSA AA, with segments ended by carriage returns.
                string strMsgString = "MSH|^~\\&|Mindray|BC-6800|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||ACK^R01|1|P|2.3.1||||0||UNICODE|||" + Convert.ToChar(13) + "MSA|AA|1|Message accepted|||0|" + Convert.ToChar(13);
                GlobalData.DisplayDataReading(strMsgString);
                // Wraps the reply in MLLP framing: char 11 before it, chars 28 and 13 after it.
                strMsgString = Convert.ToChar(11) + strMsgString + Convert.ToChar(28) + Convert.ToChar(13);
                // ASCIIEncoding turns any non-ASCII characters in the reply into question marks.
                byte[] outStream = encoder.GetBytes(strMsgString);
                clientStream.Write(outStream, 0, outStream.Length);
                clientStream.Flush();
            }
            else if (objparser.getMessageSegment("MSH", 8) == "ORM^O01")
            {
                
                string  LabNo = "";
                // The queried lab number comes from ORC field 3 and is escaped before it enters
                // the procedure call.
                LabNo = objparser.getMessageSegment("ORC", 3);
                string strMsgString = "MSH|^~\\&|||||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||ORR^O02|1|P|2.3.1||||0||UNICODE|||" + Convert.ToChar(13);
                DataTable dt = Util_local.getDT(" CALL select_MachineOrder('" + MachineID + "','" + MySqlHelper.EscapeString(LabNo ?? "") + "','')  ");
                // No matching order rows yields an MSA AR rejection with no patient segments.
                if (dt.Rows.Count == 0)
                {
                    strMsgString = strMsgString + "MSA|AR|4" + Convert.ToChar(13);
                }
                else if (dt.Select("AssayNo='CBC+DIFF'").Length > 0)
                {
                    // Reached when any row has AssayNo CBC+DIFF; patient ID and name still come
                    // from the first row.
                    DataRow dr = dt.Rows[0];
                    strMsgString = strMsgString + "MSA|AA|4" + Convert.ToChar(13);
                    // Spaces in the name become component separators, e.g. "A B" becomes "A^B".
                    strMsgString = strMsgString + "PID|1||" + dr["PatientID"].ToString() + "^^^^MR||" + dr["PName"].ToString().Replace(" ", "^") + "||19810506|NT" + Convert.ToChar(13);
                    strMsgString = strMsgString + "PV1|1|E|Internal Medicine^^Bn4|||||||||||||||||NewCharge" + Convert.ToChar(13);
                    strMsgString = strMsgString + "ORC|AF|" + LabNo + "|||" + Convert.ToChar(13);
                    strMsgString = strMsgString + "OBR|1|" + LabNo + "||||20060506||||tester|||Diagnosecontent....|20060504||||||||20080821||HM||||Validated by||||Operated by" + Convert.ToChar(13);
                    strMsgString = strMsgString + "OBX|1|IS|08001^Take Mode^99MRC||A||||||F" + Convert.ToChar(13);
                    strMsgString = strMsgString + "OBX|2|IS|08002^Blood Mode^99MRC||W||||||F" + Convert.ToChar(13);
                    // Test mode is the only value that differs from the CBC branch below.
                    strMsgString = strMsgString + "OBX|3|IS|08003^Test Mode^99MRC||CBC+DIFF||||||F" + Convert.ToChar(13);
                    strMsgString = strMsgString + "OBX|4|IS|01002^Ref Group^99MRC||Comm||||||F" + Convert.ToChar(13);
                    strMsgString = strMsgString + "OBX|5|NM|30525-0^Age^LN||1|hr|||||F" + Convert.ToChar(13);
                    strMsgString = strMsgString + "OBX|6|ST|01001^Remark^99MRC||remark content....||||||F" + Convert.ToChar(13);
                }
                else
                {
                    // Any other order set is sent with test mode CBC.
                    DataRow dr = dt.Rows[0];
                    strMsgString = strMsgString + "MSA|AA|4" + Convert.ToChar(13);
                    strMsgString = strMsgString + "PID|1||" + dr["PatientID"].ToString() + "^^^^MR||" + dr["PName"].ToString().Replace(" ", "^") + "||19810506|NT" + Convert.ToChar(13);
                    strMsgString = strMsgString + "PV1|1|E|Internal Medicine^^Bn4|||||||||||||||||NewCharge" + Convert.ToChar(13);
                    strMsgString = strMsgString + "ORC|AF|" + LabNo + "|||" + Convert.ToChar(13);
                    strMsgString = strMsgString + "OBR|1|" + LabNo + "||||20060506||||tester|||Diagnosecontent....|20060504||||||||20080821||HM||||Validated by||||Operated by" + Convert.ToChar(13);
                    strMsgString = strMsgString + "OBX|1|IS|08001^Take Mode^99MRC||A||||||F" + Convert.ToChar(13);
                    strMsgString = strMsgString + "OBX|2|IS|08002^Blood Mode^99MRC||W||||||F" + Convert.ToChar(13);
                    strMsgString = strMsgString + "OBX|3|IS|08003^Test Mode^99MRC||CBC||||||F" + Convert.ToChar(13);
                    strMsgString = strMsgString + "OBX|4|IS|01002^Ref Group^99MRC||Comm||||||F" + Convert.ToChar(13);
                    strMsgString = strMsgString + "OBX|5|NM|30525-0^Age^LN||1|hr|||||F" + Convert.ToChar(13);
                    strMsgString = strMsgString + "OBX|6|ST|01001^Remark^99MRC||remark content....||||||F" + Convert.ToChar(13);
                }
                GlobalData.DisplayDataReading(strMsgString);
                // Same MLLP framing as the result acknowledgement.
                strMsgString = Convert.ToChar(11) + strMsgString + Convert.ToChar(28) + Convert.ToChar(13);
                byte[] outStream = encoder.GetBytes(strMsgString);
                clientStream.Write(outStream, 0, outStream.Length);
                clientStream.Flush();
                return;
            }
        }
         
        catch (Exception Er)
        {
            // Parse, database and write failures are shown on the display, and the connection
            // keeps reading.
            GlobalData.DisplayDataReading(Er.Message);
        }
    }

   

     
    private void saveMessage(string Rec_Message)
    {
         
    }
    
    
    public void closeCon()
    {
         // Aborts only the accept loop; client threads it started keep running.
         listenThread.Abort();
    }
}
