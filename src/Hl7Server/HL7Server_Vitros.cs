/*
 * Runs a TCP server for a lab instrument that trades single control bytes and framed records,
 * storing result messages as observations and answering query messages with order records. The
 * public constructor starts a listener thread, and each accepted connection gets a new instance
 * and thread, so the message and transfer fields belong to one connection. HandleClientComm
 * gathers reads into MSG from ENQ to EOT, then insert parses the message. A Q record followed by
 * an L record marked N makes Order build a reply and send ENQ, and each later read releases one
 * checksummed frame. saveMessage writes a CR-separated HL7 message to MySQL in one transaction.
 */
using DataServer;
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using MySql.Data.MySqlClient;
using System.Diagnostics;

namespace Hl7Server
{
    /// <summary>
    /// One instance comes from the public constructor and owns the listener; each connection is
    /// served by a further instance made in ListenForClients.
    /// </summary>
    public class HL7Server_Vitros
    {
        public const byte ENQ = 5;       // Enquiry
        public const byte ACK = 6;       // Acknowledge
        public const byte NAK = 0x15;    // Not Acknowledge
        public const byte EOT = 4;       // end of message characters
        public const byte ETX = 3;       // end of text – checksum follows
        public const byte ETB = 0x17;    // end of text block – checksum follows
        public const byte STX = 2;       // start of text
        public const byte NEWLINE = 10;  // NEWLINE character

        private TcpListener tcpListener;
        private Thread listenThread;
        public static byte[] ACK_BUFF = { ACK };
        public static byte[] ENQ_BUFF = { ENQ };
        public static byte[] NAK_BUFF = { NAK };
        public static byte[] EOT_BUFF = { EOT };
        private NetworkStream clientStream;
        private ASCIIEncoding encoder;
        /// <summary>
        /// Holds the outgoing text built by the transfer step; write_To_Port's parameter of the
        /// same name hides this field.
        /// </summary>
        private string hexData = "";
        DataLog dl = new DataLog();
        /// <summary>
        /// Space-joined hex text of the message being received. It stays empty until a read begins
        /// with 05 (ENQ), and insert parses and clears it once it ends with 04 (EOT).
        /// </summary>
        string MSG = "";
        /// <summary>
        /// Query code taken from a Q record. It persists across messages until an L record marked N
        /// makes Order read it, and then it is reset to empty.
        /// </summary>
        string ReqCode = "";
        /// <summary>
        /// Zero-based index of the next line of sb to send while isTransfer is true.
        /// </summary>
        int startIndex = 0;
        /// <summary>
        /// Outgoing order records, each line ending in \r\n. Order builds them and HandleClientComm
        /// sends them one line per read.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Set by Order after it sends ENQ; while true, every read sends the next frame, or EOT
        /// after the last one.
        /// </summary>
        bool isTransfer = false;
        string isEOT = "0";



        public HL7Server_Vitros()
        {
            try
            {
                // The port comes from the PortNo app setting; IPAddress.Any accepts connections on
                // every local interface.
                this.tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
                // The accept loop blocks, so it runs on its own thread and the constructor returns
                // at once.
                this.listenThread = new Thread(new ThreadStart(ListenForClients));
                this.listenThread.Start();
                dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + System.DateTime.Now);
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown, so the caller learns that the server did not
                // start.
                dl.GeneralLog(ex.Message);
                throw ex;
            }
        }

        // A handler of one connection: its own stream and message state, and no listener.
        private HL7Server_Vitros(TcpClient client)
        {
        }

        private void ListenForClients()
        {
            this.tcpListener.Start();

            while (true)
            {
                // Blocks until an instrument connects.
                TcpClient client = this.tcpListener.AcceptTcpClient();

                // A fresh instance per connection gives each client its own MSG, sb and transfer
                // fields. The TcpClient reaches HandleClientComm as the thread argument.
                Thread clientThread = new Thread(new ParameterizedThreadStart(new HL7Server_Vitros(client).HandleClientComm));
                clientThread.Start(client);
            }
        }

        /// <summary>
        /// Serves one connection until it closes or a read fails. Each read is trimmed, may release
        /// the next order frame, may be answered with ACK, and is added to MSG until a full ENQ to
        /// EOT message can go to insert.
        /// </summary>
        private void HandleClientComm(object client)
        {
            TcpClient tcpClient = (TcpClient)client;
            // The stream is kept in a field because write_To_Port, which insert and Order also
            // reach, writes to it.
            clientStream = tcpClient.GetStream();

            byte[] message = new byte[150];
            while (true)
            {
                int bytesRead = 0;
                // A new zero-filled buffer on each pass means the bytes past bytesRead are 0; the
                // cut at the first 00 below drops that padding.
                message = new byte[150];
                try
                {
                    //blocks until a client sends a message
                    bytesRead = clientStream.Read(message, 0, 150);
                }
                catch
                {
                    //a socket error has occured
                    break;
                }

                // Read returns 0 when the peer closes the connection, which ends the loop and
                // closes the client.
                if (bytesRead == 0)
                {
                    //the client has disconnected from the server
                    break;
                }
                //message has successfully been received
                encoder = new ASCIIEncoding();
                // Only the bytesRead bytes are printed here, while the hex conversion below covers
                // the whole 150-byte buffer.
                Debug.WriteLine(encoder.GetString(message, 0, bytesRead));

                string str = Util.ByteArrayToHexString(message);
                int stopIndex = str.IndexOf("00");
                // cut the hexadecimal string at the first 00 value
                if (stopIndex == -1)
                {
                    stopIndex = str.Length;
                }

                str = str.Substring(0, stopIndex).Trim();
                // While a transfer is active, each incoming read moves the outgoing frames on by
                // one, whatever that read contains.
                if (isTransfer)
                {
                    // Each sb line ends in \r\n, so splitting on \n leaves \r on every line and
                    // adds one empty entry at the end; Length - 1 is the number of records.
                    // Example: H, P, O and L give five entries, so reads one to four send frames 1
                    // to 4 and the fifth read sends EOT.
                    string[] linelist = sb.ToString().Split('\n');
                    if (startIndex == linelist.Length - 1)
                    {
                        hexData = Convert.ToChar(EOT).ToString();
                        startIndex = 0;
                        isTransfer = false;
                        sb = new StringBuilder();
                    }
                    else
                    {
                        hexData = (startIndex + 1).ToString() + linelist[startIndex];
                        // The frame is STX, the frame number, the record with its trailing \r,
                        // ETX, a two-digit checksum over the number and record, and then \r\n.
                        hexData = (Convert.ToChar(STX) + "") +
                        (startIndex + 1).ToString() + "" +
                        linelist[startIndex] + "" +
                        (Convert.ToChar(ETX) + "") +
                        "" + computeCheckSum((startIndex + 1).ToString() + linelist[startIndex]) + "\r\n";
                        startIndex++;
                    }
                    write_To_Port(hexData);
                }


                // Input that is neither an ACK nor an EOT is answered with ACK, including ENQ and
                // data frames. The test is a substring match on the hex text.
                if (!str.Contains("06"))
                {
                    if (!str.Contains("04"))
                    {
                        write_To_Port(Convert.ToChar(ACK).ToString());
                    }
                }

                GlobalData.DisplayDataReading(str);
                // Reads are joined with spaces. Only a buffer that began with 05 (ENQ) survives
                // the reset below, so bytes that arrive outside a message are dropped.
                MSG = MSG + " " + str;
                MSG = MSG.Trim();
                if (!MSG.StartsWith("05"))
                    MSG = "";
                // Example: reads of 05, then a data frame, then 04 build MSG as 05 ... 04, which
                // calls insert; insert clears MSG for the next message.
                if (MSG.StartsWith("05") && MSG.EndsWith("04"))
                {
                    insert();
                }

            }

            tcpClient.Close();
        }

        private void write_To_Port(string hexData)
        {
            // encoder is set only in HandleClientComm after a read, so this must not run before
            // the connection's first read.
            byte[] buffer = encoder.GetBytes(hexData);
            GlobalData.DisplayData(("Sending: " + hexData));
            try
            {
                // Write errors are only logged, so the caller is not told when bytes were not
                // sent.
                clientStream.Write(buffer, 0, buffer.Length);
                clientStream.Flush();
            }
            catch (Exception ex)
            {
                dl.GeneralLog(ex.Message);
            }
            finally
            {
                clientStream.Flush();
            }
        }

        private void insert()
        {
            // The message is displayed before its control codes are stripped.
            GlobalData.DisplayData(Util.HexString2Ascii(MSG));
            // The control codes ENQ, EOT, LF, STX and ETX are removed as hex text before the
            // conversion, leaving record text that is split below.
            MSG = Util.HexString2Ascii(MSG.Replace("05", "").Replace("04", "").Replace("0A", "").Replace("02", "").Replace("03", "").Trim());
            // A null separator array splits on any whitespace; each token is then treated as one
            // record led by its frame number digit.
            string[] arrMSG = MSG.Split((char[])null);
            MSG = "";
            string BarcodeNo = "";
            string Machine = Util.getApp("Machine");
            string Suffix = "";
            string isValid = "";
            try
            {
                Mac_Observation obj = new Mac_Observation();
                for (int i = 0; i < arrMSG.Length; i++)
                {
                    // Tokens of four characters or fewer are skipped. Substring(1) drops the
                    // leading frame number so that the record type letter comes first.
                    if (arrMSG[i].Length > 4)
                    {
                      if (arrMSG[i].Substring(1).StartsWith("O|"))
                        {
                            // Example: 2O|1|12345^1^1|... gives field 2 as 12345^1^1, so BarcodeNo
                            // is 12345.
                            BarcodeNo = arrMSG[i].Split('|')[2].Split('^')[0].ToString().Trim();
                        }
                        if (arrMSG[i].Substring(1).StartsWith("Q|"))
                        {
                            // The query code is the second ^ component of field 2. A field with no
                            // ^ throws, and parsing ends in the catch below.
                            ReqCode = arrMSG[i].Split('|')[2].Split('^')[1].ToString().Trim();
                        }
                        else if (arrMSG[i].Substring(1).StartsWith("L|"))
                        {
                            // Only field 2 of the L record is kept; the value N together with a
                            // pending ReqCode starts the order reply below.
                            isValid = arrMSG[i].Split('|')[2].Trim();

                        }

                        // BarcodeNo persists through later tokens, so each R record after the O
                        // record is stored against that barcode.
                        if (BarcodeNo != "")
                        {
                            if (arrMSG[i].Substring(1).StartsWith("R|"))
                            {
                                // Example: field 2 of ^^^1.0+45+1.0 splits on + to give code 45,
                                // and with a result of 5.2 the row's Param is the Machine setting
                                // followed by _45.
                                string Investigation_Code = arrMSG[i].Split('|')[2].Split('+')[1].ToString().Trim();
                                string result = arrMSG[i].Split('|')[3].Trim();
                                // Results that contain No are not stored.
                                if (!result.Contains("No"))
                                {
                                    obj.LabNo = BarcodeNo;
                                    obj.Machine = Machine;
                                    obj.Param = Machine + "_" + Investigation_Code;
                                    obj.Reading = result;
                                    obj.Suffix = Suffix;
                                    obj.AddRecord();
                                }
                            }
                        }

                        // This check runs after every token, so the order goes out when the L
                        // record follows the Q record. ReqCode is cleared so the order is sent
                        // only once.
                        if (ReqCode != "" && isValid == "N")
                        {
                            isEOT = "0";
                            Order();
                            ReqCode = "";
                        }
                    }
                }
                // All rows are written in one call after the loop. An exception partway through
                // skips this call, so none of that message's rows are inserted.
                if (obj.dtRecord.Rows.Count > 0)
                {
                    obj.Insert();
                }
            }
            catch (Exception ex)
            {
                // Parse and database errors are logged and displayed but not rethrown, so the
                // connection loop keeps running.
                dl.GeneralLog(ex.Message);
                GlobalData.DisplayData(ex.Message);
            }
         
        }

        public void Order()
        {
            string priority = "";
            // The report type is 5 by default and 3 when the query code contains U.
            string reportType = "5";
            if (ReqCode.Contains("U"))
             {
               reportType = "3";
             }
            // Both values are escaped with MySqlHelper.EscapeString before they go inside the
            // quoted procedure arguments.
            DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Util.getApp("Machine")) + "','" + MySqlHelper.EscapeString(ReqCode) + "','') ");
            // Replacing sb discards any earlier order text.
            sb = new StringBuilder();
            sb.Append("H|\\^&|||CALLARO||||||||LIS2-A|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
            sb.Append("P|1\r\n");
            StringBuilder AssayList = new StringBuilder();
            if (dt.Rows.Count != 0)
            {
                 for (int i = 0; i < dt.Rows.Count; i++)
             {
                   DataRow dr = dt.Rows[i];
                   if (i < dt.Rows.Count)
                   { 
                  // Each assay becomes AssayNo+1.0 followed by a backslash separator.
                  AssayList.Append(Util.GetString(dr["AssayNo"]) + "+1.0\\");
                    }
                   else
                   {
                   AssayList.Append(Util.GetString(dr["AssayNo"]) + "+1.0");
                     }
             }
                   string AssayTest = "";
                    // Drops the final backslash. Example: assays 10 and 20 give 10+1.0\20+1.0\ and
                    // then 10+1.0\20+1.0, which is sent as ^^^1.0+10+1.0\20+1.0 in the O record.
                    if(AssayList.ToString().EndsWith("\\"))
                     {
                   AssayTest = AssayList.ToString().Remove(AssayList.Length-1); ;
                      }
                  
                  
                    sb.Append("O|1|" + ReqCode + priority + "||^^^1.0+" + AssayTest + "|R||20130415110157||||N||||" + reportType + "||||||||||O\r\n");
                    sb.Append("L|1|N\r\n");
         }
          else
        {
                   // When no assays are found for the code, the reply still carries H, P, O and L
                   // records with the fixed test field 1.0+0.0+1.0, and it is logged.
                   sb = new StringBuilder();
                    sb.Append("H|\\^&|||Rowan||||||||LIS2-A|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
                    sb.Append("P|1\r\n");

                    sb.Append("O|1| " + ReqCode + priority + "||^^^1.0+0.0+1.0|R||20130415110157||||N||||" + reportType + "||||||||||O\r\n");
                    sb.Append("L|1|N\r\n");
                    DataLog log1 = new DataLog();
                    log1.GeneralLog(sb.ToString());
                }

            // Only ENQ is sent now. The framed lines follow one per later read in
            // HandleClientComm, the same loop that led here through insert.
            isTransfer = true;
            write_To_Port(Convert.ToChar(ENQ).ToString());

        }

        /// <summary>
        /// Sums character codes modulo 256 and returns two uppercase hex digits. STX resets the
        /// sum, and ETX or ETB is counted and ends the scan. The 3 added afterwards is ETX's value,
        /// because HandleClientComm appends ETX after the checksummed text instead of passing it
        /// in. Example: 1L|1|N\r sums to 513, plus 3 is 516, and 516 mod 256 is 4, returned as 04.
        /// </summary>
        public string computeCheckSum(string frame)
        {
            string checksum = "00";
            int ihexvalue = 0;
            bool iFlag = false;
            for (int ikx = 0; ikx < frame.Length; ikx++)
            {
                int iCharValue = (Convert.ToInt32(frame[ikx]));
                switch (iCharValue)
                {

                    case STX: { ihexvalue = 0; break; }
                    case ETX:
                        { ihexvalue += iCharValue; iFlag = true; break; }
                    case ETB:
                        { ihexvalue += iCharValue; iFlag = true; break; }
                    default: { ihexvalue += iCharValue; break; }


                }

                if (iFlag)
                    break;
            }
            ihexvalue += 3;
            if (ihexvalue > 0)
            {
                // Base-16 formatting without padding gives a single digit for values below 16, so
                // the return pads it to two.
                checksum = Convert.ToString((ihexvalue % 256), 16).ToUpper();
            }

            return (((checksum.Length == 1) ? "0" + checksum : checksum));
        }


        private void StoreMessage(string Rec_Message)
        {
            string[] line_seg = Rec_Message.Split('\r');

        }
        /// <summary>
        /// Parses one HL7 message whose segments are separated by \r and come in the order MSH,
        /// PID, PV1, ORC, OBR. A missing segment or field throws, and the transaction is rolled
        /// back.
        /// </summary>
        private void saveMessage(string Rec_Message)
        {

            try
            {

                MySqlConnection conn = Util_local.GetMySqlCon();
                conn.Open();
                // Serializable isolation covers the insert, the MAX(ID) read and the follow-up
                // procedure or update as one unit.
                MySqlTransaction tnx = conn.BeginTransaction(IsolationLevel.Serializable);
                try
                {
                    dl.GeneralLog(Rec_Message);
                    string[] line_seg = Rec_Message.Split('\r');
                    for (int i = 0; i < line_seg.Length; i++)
                    {
                        GlobalData.DisplayData(line_seg[i]);

                    }
                    string MSH = Rec_Message.Split('\r')[0];
                    string PID = Rec_Message.Split('\r')[1];
                    string PV1 = Rec_Message.Split('\r')[2];
                    string ORC = Rec_Message.Split('\r')[3];
                    string OBR = Rec_Message.Split('\r')[4];
                    // Split index n gives field n for most segments, but MSH counts its separator
                    // as field 1, so index 2 here is MSH-3.
                    string SendingApplication = MSH.Split('|')[2];
                    string SendingFacility = MSH.Split('|')[3];
                    string ReceivingApplication = MSH.Split('|')[4];
                    string ReceivingFacility = MSH.Split('|')[5];
                    string DateTimeofMessage = MSH.Split('|')[6];
                    string MessageType = MSH.Split('|')[8];
                    string MessageControlID = MSH.Split('|')[9];
                    string ProcessingID = MSH.Split('|')[10];
                    string VersionID = MSH.Split('|')[11];
                    string AcceptAcknowledgement = MSH.Split('|')[14];
                    string ApplicationAcknowledgement = MSH.Split('|')[15];
                    string MSH_CountryCode = MSH.Split('|')[16];
                    // The set IDs for PID and PV1 are fixed at 1 rather than read from the
                    // message.
                    string setid_patientid = "1";
                    string patientid_internalid = PID.Split('|')[3].Split('^')[0];
                    string patientsname = PID.Split('|')[5];
                    string dateofbirth = PID.Split('|')[7].Split('^')[0];
                    string sex = PID.Split('|')[8];
                    string ethnicgroup = PID.Split('|')[10];
                    string patienaddress = PID.Split('|')[11];
                    string phonenumber_home = PID.Split('|')[13];
                    string maritalstatus = PID.Split('|')[16];
                    string religion = PID.Split('|')[17];
                    string ssnnumber_patient = PID.Split('|')[19];
                    string Pv1_setid = "1";
                    string PatientClass = PV1.Split('|')[2];
                    string AssignedPatientLocation = PV1.Split('|')[3];
                    string AsmissionType = PV1.Split('|')[4];
                    string PriorPatientLocation = PV1.Split('|')[5];
                    string AttendingDocotor = PV1.Split('|')[7];
                    string ConsultingDocotor = PV1.Split('|')[8];
                    string AdmitSource = PV1.Split('|')[14];
                    string AdmittingDoctor = PV1.Split('|')[17];
                    string DischargeDisposition = PV1.Split('|')[36];
                    string ServicingFacility = PV1.Split('|')[39];
                    string BedStatus = PV1.Split('|')[40];
                    string AdmitDateTime = PV1.Split('|')[44];
                    string OrderControl = ORC.Split('|')[1];
                    string PlaceOrderNo = ORC.Split('|')[2].Split('^')[0];
                    string FillerOrderNo = ORC.Split('|')[3];
                    string OrderStaus = ORC.Split('|')[5];
                    string Timing_Quantity = ORC.Split('|')[7];
                    string DateTimeofTransaction = ORC.Split('|')[9];
                    string EntertedBy = ORC.Split('|')[10];
                    string OrderingProvider = ORC.Split('|')[12];
                    string OBR_Setid = OBR.Split('|')[1];
                    string OBR_PlaceOrderNo = OBR.Split('|')[2];
                    string FillersOrderNo = OBR.Split('|')[3];
                    string UniversalServicelId = OBR.Split('|')[4];
                    string Priority = OBR.Split('|')[5];
                    string diagnosticServSectid = OBR.Split('|')[24];
                    StringBuilder str = new StringBuilder();
                    str.Append(" insert into maintable ( ");
                    str.Append(" SendingApplication,SendingFacility,ReceivingApplication,ReceivingFacility,DateTimeofMessage,MessageType,MessageControlID,ProcessingID,VersionID,AcceptAcknowledgement,ApplicationAcknowledgement,MSH_CountryCode,setid_patientid,patientid_internalid,patientsname,dateofbirth,sex,ethnicgroup,patienaddress,phonenumber_home,maritalstatus,religion,ssnnumber_patient,Pv1_setid,PatientClass,AssignedPatientLocation,AsmissionType,PriorPatientLocation,AttendingDocotor,ConsultingDocotor,AdmitSource,AdmittingDoctor,DischargeDisposition,ServicingFacility,BedStatus,AdmitDateTime,OrderControl,PlaceOrderNo,FillerOrderNo,OrderStaus,Timing_Quantity,DateTimeofTransaction,EntertedBy,OrderingProvider,OBR_Setid,OBR_PlaceOrderNo,FillersOrderNo,UniversalServicelId,Priority,diagnosticServSectid) ");
                    str.Append(" values(");
                    str.Append(" @SendingApplication,@SendingFacility,@ReceivingApplication,@ReceivingFacility,@DateTimeofMessage,@MessageType,@MessageControlID,@ProcessingID,@VersionID,@AcceptAcknowledgement,@ApplicationAcknowledgement,@MSH_CountryCode,@setid_patientid,@patientid_internalid,@patientsname,@dateofbirth,@sex,@ethnicgroup,@patienaddress,@phonenumber_home,@maritalstatus,@religion,@ssnnumber_patient,@Pv1_setid,@PatientClass,@AssignedPatientLocation,@AsmissionType,@PriorPatientLocation,@AttendingDocotor,@ConsultingDocotor,@AdmitSource,@AdmittingDoctor,@DischargeDisposition,@ServicingFacility,@BedStatus,@AdmitDateTime,@OrderControl,@PlaceOrderNo,@FillerOrderNo,@OrderStaus,@Timing_Quantity,@DateTimeofTransaction,@EntertedBy,@OrderingProvider,@OBR_Setid,@OBR_PlaceOrderNo,@FillersOrderNo,@UniversalServicelId,@Priority,@diagnosticServSectid )");

                    MySqlCommand cmd = new MySqlCommand(str.ToString(), tnx.Connection, tnx);
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.Add(new MySqlParameter("@SendingApplication", SendingApplication));
                    cmd.Parameters.Add(new MySqlParameter("@SendingFacility", SendingFacility));
                    cmd.Parameters.Add(new MySqlParameter("@ReceivingApplication", ReceivingApplication));
                    cmd.Parameters.Add(new MySqlParameter("@ReceivingFacility", ReceivingFacility));
                    cmd.Parameters.Add(new MySqlParameter("@DateTimeofMessage", DateTimeofMessage));
                    cmd.Parameters.Add(new MySqlParameter("@MessageType", MessageType));
                    cmd.Parameters.Add(new MySqlParameter("@MessageControlID", MessageControlID));
                    cmd.Parameters.Add(new MySqlParameter("@ProcessingID", ProcessingID));
                    cmd.Parameters.Add(new MySqlParameter("@VersionID", VersionID));
                    cmd.Parameters.Add(new MySqlParameter("@AcceptAcknowledgement", AcceptAcknowledgement));
                    cmd.Parameters.Add(new MySqlParameter("@ApplicationAcknowledgement", ApplicationAcknowledgement));
                    cmd.Parameters.Add(new MySqlParameter("@MSH_CountryCode", MSH_CountryCode));
                    cmd.Parameters.Add(new MySqlParameter("@setid_patientid", setid_patientid));
                    cmd.Parameters.Add(new MySqlParameter("@patientid_internalid", patientid_internalid));
                    cmd.Parameters.Add(new MySqlParameter("@patientsname", patientsname));
                    cmd.Parameters.Add(new MySqlParameter("@dateofbirth", dateofbirth));
                    cmd.Parameters.Add(new MySqlParameter("@sex", sex));
                    cmd.Parameters.Add(new MySqlParameter("@ethnicgroup", ethnicgroup));
                    cmd.Parameters.Add(new MySqlParameter("@patienaddress", patienaddress));
                    cmd.Parameters.Add(new MySqlParameter("@phonenumber_home", phonenumber_home));
                    cmd.Parameters.Add(new MySqlParameter("@maritalstatus", maritalstatus));
                    cmd.Parameters.Add(new MySqlParameter("@religion", religion));
                    cmd.Parameters.Add(new MySqlParameter("@ssnnumber_patient", ssnnumber_patient));
                    cmd.Parameters.Add(new MySqlParameter("@Pv1_setid", Pv1_setid));
                    cmd.Parameters.Add(new MySqlParameter("@PatientClass", PatientClass));
                    cmd.Parameters.Add(new MySqlParameter("@AssignedPatientLocation", AssignedPatientLocation));
                    cmd.Parameters.Add(new MySqlParameter("@AsmissionType", AsmissionType));
                    cmd.Parameters.Add(new MySqlParameter("@PriorPatientLocation", PriorPatientLocation));
                    cmd.Parameters.Add(new MySqlParameter("@AttendingDocotor", AttendingDocotor));
                    cmd.Parameters.Add(new MySqlParameter("@ConsultingDocotor", ConsultingDocotor));
                    cmd.Parameters.Add(new MySqlParameter("@AdmitSource", AdmitSource));
                    cmd.Parameters.Add(new MySqlParameter("@AdmittingDoctor", AdmittingDoctor));
                    cmd.Parameters.Add(new MySqlParameter("@DischargeDisposition", DischargeDisposition));
                    cmd.Parameters.Add(new MySqlParameter("@ServicingFacility", ServicingFacility));
                    cmd.Parameters.Add(new MySqlParameter("@BedStatus", BedStatus));
                    cmd.Parameters.Add(new MySqlParameter("@AdmitDateTime", AdmitDateTime));
                    cmd.Parameters.Add(new MySqlParameter("@OrderControl", OrderControl));
                    cmd.Parameters.Add(new MySqlParameter("@PlaceOrderNo", PlaceOrderNo));
                    cmd.Parameters.Add(new MySqlParameter("@FillerOrderNo", FillerOrderNo));
                    cmd.Parameters.Add(new MySqlParameter("@OrderStaus", OrderStaus));
                    cmd.Parameters.Add(new MySqlParameter("@Timing_Quantity", Timing_Quantity));
                    // The stored DateTimeofTransaction is the current local time in
                    // yyyyMMddHHmmss, not the ORC value read above.
                    cmd.Parameters.Add(new MySqlParameter("@DateTimeofTransaction", System.DateTime.Now.ToString("yyyyMMddHHmmss")));
                    cmd.Parameters.Add(new MySqlParameter("@EntertedBy", EntertedBy));
                    cmd.Parameters.Add(new MySqlParameter("@OrderingProvider", OrderingProvider));
                    cmd.Parameters.Add(new MySqlParameter("@OBR_Setid", OBR_Setid));
                    cmd.Parameters.Add(new MySqlParameter("@OBR_PlaceOrderNo", OBR_PlaceOrderNo));
                    cmd.Parameters.Add(new MySqlParameter("@FillersOrderNo", FillersOrderNo));
                    cmd.Parameters.Add(new MySqlParameter("@UniversalServicelId", UniversalServicelId));
                    cmd.Parameters.Add(new MySqlParameter("@Priority", Priority));
                    cmd.Parameters.Add(new MySqlParameter("@diagnosticServSectid", diagnosticServSectid));
                    cmd.ExecuteNonQuery();

                    // NW passes the order to lab_HL7, and CA marks matching ledger rows as
                    // cancelled. Any other order control keeps only the maintable row.
                    if (OrderControl == "NW")
                    {
                        #region HL7 Save
                        cmd.CommandText = "SELECT MAX(ID) FROM maintable";
                        // MAX(ID) is read on the same transaction just after the insert, and it is
                        // passed to lab_HL7 as @ID.
                        string newpatientid = cmd.ExecuteScalar().ToString();

                        // The insert's parameters are cleared before the command is reused as a
                        // stored procedure call.
                        cmd.Parameters.Clear();
                        cmd.CommandText = "lab_HL7";
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.Add(new MySqlParameter("@Pname", patientsname));
                        cmd.Parameters.Add(new MySqlParameter("@House_No", patienaddress));
                        cmd.Parameters.Add(new MySqlParameter("@Locality", ""));
                        cmd.Parameters.Add(new MySqlParameter("@Phone", phonenumber_home));
                        cmd.Parameters.Add(new MySqlParameter("@Mobile", ""));
                        cmd.Parameters.Add(new MySqlParameter("@DOB", dateofbirth));
                        cmd.Parameters.Add(new MySqlParameter("@Gender", sex));
                        cmd.Parameters.Add(new MySqlParameter("@MaritalStatus", maritalstatus));
                        cmd.Parameters.Add(new MySqlParameter("@DateEnrolled", System.DateTime.Now.ToString("yyyyMMddHHmmss")));
                        cmd.Parameters.Add(new MySqlParameter("@Religion", religion));
                        cmd.Parameters.Add(new MySqlParameter("@Doctor", OrderingProvider));
                        cmd.Parameters.Add(new MySqlParameter("@TestName", UniversalServicelId));
                        cmd.Parameters.Add(new MySqlParameter("@ID", newpatientid));
                        cmd.Parameters.Add(new MySqlParameter("@NewPatientID", patientid_internalid));
                        cmd.Parameters.Add(new MySqlParameter("@PlaceOrderNo", PlaceOrderNo));
                        cmd.ExecuteNonQuery();
                        #endregion
                    }
                    else if (OrderControl == "CA")
                    {
                        #region HL7 Save
                        cmd.Parameters.Clear();
                        cmd.CommandText = "UPDATE f_ledgertransaction SET IsCancel=1 WHERE PlaceOrderNo = @PlaceOrderNo;";
                        cmd.Parameters.Add(new MySqlParameter("@PlaceOrderNo", PlaceOrderNo));
                        cmd.ExecuteNonQuery();
                        #endregion
                    }

                    // The connection is closed only on these explicit paths, after commit or after
                    // rollback.
                    tnx.Commit();
                    tnx.Dispose();
                    conn.Close();
                    conn.Dispose();

                }

                catch (Exception ex)
                {
                    dl.GeneralLog(ex.Message);
                    GlobalData.DisplayData(ex.Message);
                    // A failure in parsing or SQL rolls back everything written for this message.
                    tnx.Rollback();
                    tnx.Dispose();
                    conn.Close();
                    conn.Dispose();
                }

            }
            catch (Exception)
            {

            }

        }



        /// <summary>
        /// Only logs and displays the raw message; nothing is written to the database.
        /// </summary>
        private void _saveMessage(string Rec_Message)
        {
            dl.GeneralLog(Rec_Message);
            GlobalData.DisplayData(Rec_Message);
        }


    }
}
