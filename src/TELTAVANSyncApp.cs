/*
 * Runs two independent jobs: an HL7 listener that receives framed order messages over TCP, stores
 * their tests and acknowledges them, and a polling sender that pushes one pending slide order per
 * run to a remote host. load must be called first. It starts the listener thread, a timer firing
 * every SyncInterval milliseconds, and the BackgroundWorker that runs MYDATA once right away. Each
 * accepted client gets its own thread in HandleClientComm, which collects bytes until a complete
 * message is framed and then passes it to saveMessage. The encoder field is set by the receive
 * loop and reused by saveMessage to encode the reply.
 */
using DataServer;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

public class TELTAVANSyncApp
{
    DataLog dl = new DataLog();

    public void load()
    {
        try
        {
            MachineID = Util.getApp("Machine");
            GlobalData.DisplayDataReading(MachineID.Trim());
            // Binds to every local interface on the PortNo setting; Start itself happens later on
            // the listener thread.
            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now.ToString() + "");
            System.Timers.Timer t = new System.Timers.Timer();
            // Interval is in milliseconds and must be positive, so a SyncInterval that converts to
            // zero or less makes this assignment throw and load fails.
            t.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            t.Elapsed += new System.Timers.ElapsedEventHandler(time_Elapsed);
            t.Enabled = true;
            t.Start();
        
        // The first MYDATA run starts here without waiting for the timer; later runs come from
        // time_Elapsed.
        bwWork.DoWork += new System.ComponentModel.DoWorkEventHandler(bwWork_DoWork);
        bwWork.RunWorkerAsync();
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
            // Logs the failure and rethrows it to the caller; anything already started, such as
            // the listener thread, keeps running.
            throw ex;
        }
    }
    
  
   
    private void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
        MYDATA();
    }
    private void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        // RunWorkerAsync throws on a busy worker, so a tick that arrives while MYDATA is still
        // running is skipped rather than queued, and runs never overlap.
        if (!bwWork.IsBusy)
        {
            bwWork.RunWorkerAsync();
        }
    }

    TcpListener tcpListener;
    Thread listenThread;
    string MachineID = "";
    /// <summary>
    /// Assigned on every read in HandleClientComm and used by saveMessage to encode the ACK; it
    /// stays null until the first data arrives.
    /// </summary>
    private ASCIIEncoding encoder;
    private int _seq = 0;
    
    BackgroundWorker bwWork = new BackgroundWorker();
    private void ListenForClients()
    {
        
        // The listener starts on this thread, and the loop below never exits on its own; closeCon
        // ends it.
        this.tcpListener.Start();
        
        while (true)
        {
            //blocks until a client has connected to the server
            TcpClient client = this.tcpListener.AcceptTcpClient();
           
            //create a thread to handle communication 
            //with connected client
            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            // Each client thread owns its TcpClient; nothing here tracks or joins these threads.
            clientThread.Start(client);
        }
    }
    private void HandleClientComm(object client)
    {

        TcpClient tcpClient = (TcpClient)client;
        NetworkStream clientStream = tcpClient.GetStream();

        string Rec_Message = "";
        // A read takes at most 50000 bytes, so a longer message arrives over several reads and is
        // joined in Rec_Message.
        byte[] message = new byte[50000];
       
        while (true)
        {
            int bytesRead = 0;

            try
            {
                //blocks until a client sends a message
                bytesRead = clientStream.Read(message, 0, 50000);
              
            }
            catch
            {
                //a socket error has occured
                return;
            }

            // A zero-byte read means the peer closed the connection; any partial message held in
            // Rec_Message is discarded.
            if (bytesRead == 0)
            {
                //the client has disconnected from the server
                return;
            }
            
             encoder = new ASCIIEncoding();
            Debug.WriteLine(encoder.GetString(message, 0, bytesRead));
            int len = bytesRead;
            for (int bt = 0; bt < len; bt++)
                Rec_Message = Rec_Message + Convert.ToChar(message[bt]).ToString();
            message = new byte[50000];
            // A message split over reads is kept until its end byte (FS) has come; the start
            // byte (VT) and what follows FS are dropped.
            int end = Rec_Message.IndexOf(Convert.ToChar(28));
            if (end < 0)
                continue;
            // LastIndexOf searches backward from the FS position for the nearest VT; with none, it
            // returns -1 and start becomes 0. For example, a VT at 0 and an FS at 20 give start 1
            // and a 19-character message.
            int start = Rec_Message.LastIndexOf(Convert.ToChar(11), end) + 1;
            Rec_Message = Rec_Message.Substring(start, end - start);
            // The stream and client are passed along so saveMessage can write the ACK on the same
            // connection before the next read.
            saveMessage(Rec_Message, clientStream, tcpClient);
            DataLog dl = new DataLog();
            dl.strPrefix = "EX";
            dl.GeneralLog(Rec_Message + "\n\n\n");
            bytesRead = 0;
            Rec_Message = "";
        }
    }
    private void saveMessage(string Rec_Message, NetworkStream clientStream, TcpClient tcpClient)
    {
        try
        {
            HL7_Parser p = new HL7_Parser(Rec_Message);
            GlobalData.DisplayData(Rec_Message);
            string PatientName = "";
            string PatientAge = "";
            string PatientGender = "";
            string Testname = "";
            string TestCode = "";


            // Only ORM^O01 messages are stored and acknowledged; any other type gets no reply.
            if (p.getMessageSegment("MSH", 8) == "ORM^O01")
            {

                string messageType = p.getMessageSegment("MSH", 8);
                string obrno = p.getMessageSegment("OBR", 5);
                
                Mac_Observation obj = new Mac_Observation();
                Macdata_ent obj_ent = new Macdata_ent();

                // The lab number is whatever getMessageSegment returns for OBR field 3; it is set
                // once and shared by every record added below.
                obj_ent.LabNo = p.getMessageSegment("OBR", 3);
                // Segments are split on carriage returns. The loop stops before the last piece,
                // which is empty when the message ends with a CR and is otherwise a segment that
                // gets skipped.
                string[] messageLines = Rec_Message.Split('\r');

                for (int i = 0; i < (messageLines.Length - 1); i++)
                {
                    // Split index 0 is the segment name, so index 16's second component is the
                    // patient name and indexes 18 and 19 are age and gender. The length check
                    // guards those indexes, but a name without a ^ throws, and the catch below
                    // then suppresses the ACK.
                    if (messageLines[i].StartsWith("MSH") && messageLines[i].Split('|').Length > 19)
                    {
                        PatientName = messageLines[i].Split('|')[16].Split('^')[1].Trim();
                        PatientAge = messageLines[i].Split('|')[18].Trim();
                        PatientGender = messageLines[i].Split('|')[19].Trim();

                    }
                    // Each OBR adds one record that uses the patient values from the most recent
                    // MSH before it; field 4 must contain a ^, or the message fails as above.
                    if (messageLines[i].StartsWith("OBR"))
                    {

                        TestCode = messageLines[i].Split('|')[4].Split('^')[0].Trim();
                        Testname = messageLines[i].Split('|')[4].Split('^')[1].Trim();
                        obj_ent.PatientName = PatientName;
                        obj_ent.Age = PatientAge;
                        obj_ent.Gender = PatientGender;
                        obj_ent.TestCode = TestCode;
                        obj_ent.Testname = Testname;
                        obj_ent.AddRecord();

                    }

                }

                // Insert runs only when at least one OBR segment was found.
                if (obj_ent.dtRecord.Rows.Count > 0)
                {
                    obj_ent.Insert();
                }

                // The reply echoes the value returned for MSH field 9 and always acknowledges with
                // AA.
                string ACKStr_Test = "MSH|^~\\&|APHMS|LIS|FUJI|FUJIFAC|"+DateTime.Now.ToString("yyyyMMddHHmmss")+"||ACK^R01|"+p.getMessageSegment("MSH", 9)+ "|P|2.3.1||||0||ASCII|||" + Convert.ToChar(13).ToString() + "MSA|AA|1|Message accepted|||0|" + Convert.ToChar(13).ToString() + "";
                GlobalData.DisplayDataReading(ACKStr_Test);
                // Wraps the reply in the same VT … FS CR framing that the receive loop looks for.
                ACKStr_Test = Convert.ToChar(11).ToString() + ACKStr_Test + Convert.ToChar(28).ToString()+ Convert.ToChar(13).ToString();

              
                        // encoder was set in HandleClientComm just before this call; ASCII
                        // encoding turns any non-ASCII character into '?'.
                        byte[] bufferRead = encoder.GetBytes(ACKStr_Test);
                        clientStream.Write(bufferRead, 0, bufferRead.Length);
                        clientStream.Flush();
                 
            }
        }
        catch (Exception exc)
        {
            // Any failure in parsing, storing or writing is only displayed; the connection stays
            // open and the receive loop goes on reading.
            GlobalData.DisplayDataReading(exc.Message);
        }
    }

    private void saveMessage(string Rec_Message)
    {
        
    }
  
   
    /// <summary>
    /// Handles at most one test per run. It finds a pending test, builds an OML^O21 message from
    /// that test's slides and the counters row, sends it, then marks the test sent, advances the
    /// counters and stores each slide's barcode. An error anywhere is displayed and ends the run;
    /// the next timer tick starts over.
    /// </summary>
    public void MYDATA()
    {
        try
        {
            DataTable dt = new DataTable();
            DataTable dtMsg = new DataTable();
            DataLog g = new DataLog();
            StringBuilder sbt = new StringBuilder();

            StringBuilder sbhst = new StringBuilder();
            StringBuilder sbpatinet = new StringBuilder();
            StringBuilder sbmsg = new StringBuilder();
            sbt.Append("SELECT  plo.LedgerTransactionNo,plo.ItemId,plo.`Test_ID` FROM patient_labinvestigation_opd plo ");
            sbt.Append("INNER JOIN `patient_labhisto_slides` plg ON plo.`Test_ID`=plg.`testid` ");
            sbt.Append("INNER JOIN f_itemmaster im ON im.`ItemID`=plo.`ItemId` ");
            // limit 1 picks a single test whose send flag is still 0. The query has no ORDER BY,
            // so which test is picked is left to the server.
            sbt.Append(" WHERE plo.IsVentanaSend=0 and im.`SubCategoryID`='LSHHI18' AND plo.`LedgerTransactionNo`<>'' AND plo.`Date`>='2018-06-19' limit 1 ");

            dt = Util_local.getDT(sbt.ToString());
            if (dt.Rows.Count > 0)
            {

                // GET OBR DATA
                sbhst.Append("SELECT pm.`Title`,pm.`PName`,plo.`LedgerTransactionNo`,IF(pm.Gender='Male','M','F') Gender,pm.`AgeYear`,CONCAT(DATE_FORMAT(plo.DATE,'%Y%m%d'),DATE_FORMAT(plo.TIME,'%H%i')) RegDATE,");
                // Returns one row per slide of the chosen test. DOB is today minus TotalAgeInDays
                // as yyyyMMdd, Gender is M only for 'Male' and F for anything else, and totalslide
                // is the highest slide number in the row's block.
                sbhst.Append("im.TypeName ,plg.`blockid`,plo.`Test_ID`,plg.slideno,plg.`labno`,pm.TotalAgeInDays,DATE_FORMAT(DATE_ADD(NOW(),INTERVAL -pm.`TotalAgeInDays` DAY),'%Y%m%d') DOB ");
                
                sbhst.Append(" ,(SELECT MAX(slideno) FROM patient_labhisto_slides WHERE testid='" + MySqlHelper.EscapeString(dt.Rows[0]["Test_ID"].ToString()) + "' AND blockid=plg.`blockid` GROUP BY blockid) totalslide,plo.histosecno  ");
                sbhst.Append(" FROM patient_labinvestigation_opd plo INNER JOIN patient_labhisto_slides plg ON plo.`Test_ID`=plg.`testid` INNER JOIN f_ledgertransaction lt ON plo.`LedgerTransactionNo`=lt.`LedgerTransactionNo` ");
                sbhst.Append(" INNER JOIN patient_master pm ON pm.`Patient_ID`=lt.`Patient_ID` INNER JOIN f_itemmaster im ON im.`ItemID`=plo.`ItemId` ");
                sbhst.Append(" WHERE  plo.`Test_ID`='"+MySqlHelper.EscapeString(dt.Rows[0]["Test_ID"].ToString())+"' AND im.`SubCategoryID`='LSHHI18' ");

                // dt now holds the slide rows; the later reads of dt.Rows[0]["Test_ID"] rely on
                // this query also returning Test_ID.
                dt = Util_local.getDT(sbhst.ToString());

                //GET MSG ID
                sbmsg.Append(" SELECT LPAD(messageid,8,'0') MessageId,LPAD(SampleID,4,'0') SampleID,LPAD(Sampleid1,3,'0') Sampleid1 FROM Ventana_Send_Status ");
                // Only the first counters row is used. LPAD pads MessageId to 8 digits, SampleID
                // to 4 and Sampleid1 to 3, so 42 becomes "00000042". With no row, Rows[0] below
                // throws before anything is sent.
                dtMsg = Util_local.getDT(sbmsg.ToString());
               



                StringBuilder sendMessage = new StringBuilder();
                // Segments end with CR (char 13); the padded message id from the counters row
                // follows the message type in MSH.
                sendMessage.Append("MSH|^~\\&|LIS|XYZ Lab|Ventana|ABC Lab|"+DateTime.Now.ToString("yyyyMMddHHmmss")+"||OML^O21|" + dtMsg.Rows[0]["MessageId"].ToString() + "|P|2.4" + Convert.ToChar(13)+"");
                //LOOP IN PATIENT MASTER
                foreach (DataRow dr in dt.Rows)
                {
                    sendMessage.Append("PID|||" + dr["histosecno"].ToString() + "||" + dr["Title"].ToString() + "^" + dr["Pname"].ToString() + "^||" + dr["DOB"].ToString() + "|" + dr["Gender"].ToString() + "|" + Convert.ToChar(13) + "");
                    // The break limits PID to the first slide row; every row belongs to the same
                    // test and therefore the same patient.
                    break;
                }


                sendMessage.Append("PV1||||||||||||||||||||||||||||||||||||||||||||||||||||" + Convert.ToChar(13) + "");
                foreach (DataRow dr in dt.Rows)
                {
                    sendMessage.Append("ORC|NW|VEN-" + dtMsg.Rows[0]["SampleID"].ToString() + "|||||||||||||||||||VMSI^Ventana Medical Systems|" + Convert.ToChar(13) + "");
                    // Each slide gets one ORC/OBR pair whose identifiers combine the counters with
                    // the row. For example, SampleID "0007", Sampleid1 "012", block "A" and slide
                    // "2" give "VEN-0007 012A-2" as the OBR identifier and "VEN-0007;012;A;2" for
                    // the slide, which is the same text later saved as its barcode.
                    sendMessage.Append("OBR|1|VEN-" + dtMsg.Rows[0]["SampleID"].ToString() + " " + dtMsg.Rows[0]["Sampleid1"].ToString() + dr["blockid"].ToString() + "-" + dr["slideno"].ToString() + "||123^HER2^STAIN|||||||||||" + dr["TypeName"].ToString() + "||||VEN-" + dtMsg.Rows[0]["SampleID"].ToString() + ";" + dtMsg.Rows[0]["Sampleid1"].ToString() + ";" + dr["blockid"].ToString() + ";" + dr["slideno"].ToString() + "^" + dr["slideno"].ToString() + "|VEN-" + dtMsg.Rows[0]["SampleID"].ToString() + ";" + dtMsg.Rows[0]["Sampleid1"].ToString() + ";" + dr["blockid"].ToString() + "^" + dr["blockid"].ToString() + "|VEN-" + dtMsg.Rows[0]["SampleID"].ToString() + ";" + dtMsg.Rows[0]["Sampleid1"].ToString() + "^" + dtMsg.Rows[0]["Sampleid1"].ToString() + "|||||||||||||||||||||||||||" + Convert.ToChar(13) + "");




                }

                GlobalData.DisplayDataReading(sendMessage.ToString());
                sendMessage objS = new sendMessage();
                // SendHL7 frames the message, sends it and waits for the acknowledgement. The
                // updates below run after it returns, whatever it returns; only an exception here,
                // such as an unparsable SenderPortNo, skips them.
                objS.SendHL7(Util.getApp("senderIPAddress"), Int32.Parse(Util.getApp("SenderPortNo")), sendMessage.ToString());

                string cmdText = "update patient_labinvestigation_opd set IsVentanaSend=1,VentaSendDate=now() where Test_ID='" +  MySqlHelper.EscapeString(dt.Rows[0]["Test_ID"].ToString())+ "'   ";

                Util_local.exeQuery(cmdText);

                // All three counters advance by one per message, so the next run sends new ids.
                string cmdText1 = "UPDATE Ventana_Send_Status SET messageid=messageid+1 ,SampleID=SampleID+1, Sampleid1=Sampleid1+1  ";

                Util_local.exeQuery(cmdText1);

                foreach (DataRow dr in dt.Rows)
                {
                    // Stores the same semicolon-joined slide identifier that was sent in the OBR,
                    // matched by test, block and slide number.
                    string cmdbarcode = "UPDATE patient_labhisto_slides SET Barcode='VEN-" + MySqlHelper.EscapeString(dtMsg.Rows[0]["SampleID"].ToString()) + ";" + MySqlHelper.EscapeString(dtMsg.Rows[0]["Sampleid1"].ToString()) + ";" + MySqlHelper.EscapeString(dr["blockid"].ToString()) + ";" + MySqlHelper.EscapeString(dr["slideno"].ToString()) + "'  where  testid='" + MySqlHelper.EscapeString(dt.Rows[0]["Test_ID"].ToString()) + "' and blockid='" + MySqlHelper.EscapeString(dr["blockid"].ToString()) + "' and slideno='" + MySqlHelper.EscapeString(dr["slideno"].ToString()) + "' ";
                    Util_local.exeQuery(cmdbarcode);
                }

               
            }
           


        }
        catch (Exception ex)
        {
            GlobalData.DisplayDataReading(ex.ToString());
        }
    }
    
    public void closeCon()
    {
        // Aborts the accept loop, then stops the listener; client threads already started are left
        // running.
        listenThread.Abort();
        tcpListener.Stop();
    }

}
