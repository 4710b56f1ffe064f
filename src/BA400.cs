/*
 * Runs a TCP server that exchanges ASTM-style framed messages with an instrument, with one thread
 * per connection. Each client thread reads bytes, turns them into hex text, answers with ACK, and
 * collects an exchange from ENQ ("05") to EOT ("04") in the thread-static msg. A finished exchange
 * goes to Insert, which stores result records through Mac_Observation or, for a query record, has
 * SendOrder build an order message. SendOrder leaves that message in the thread-static sb and
 * writes only ENQ. The instrument's next ACK makes the read loop send the message as one
 * checksummed frame, and the ACK after that makes it send EOT.
 */
using DataServer;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Data;
using System.Diagnostics;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Threading;
using MySql.Data.MySqlClient;

/// <summary>
/// Summary description for BA400
/// </summary>
public class BA400
{

    #region ASTM_CONSTANTS
    public const Byte ENQ = 5; // <ENQ> - Inquiry - Comm control
    public const Byte ACK = 6; // <ACK> - Affirmative ack - Comm control
    public const Byte NAK = 21; // <NAQ> - Negative ack - Comm control
    public const Byte EOT = 4; // <EOT> - End of Transmission - Comm control
    public const Byte ETX = 3; // <ETX> - text terminator - Comm control
    public const Byte ETB = 23; // <ETB> - Text block terminator - Comm control
    public const Byte STX = 2; // Start of text

    #endregion


    #region class-Variable Declaration

    /// <summary>
    /// Traffic log shared by all client threads; every send and receive sets strPrefix to "acc"
    /// right before writing to it.
    /// </summary>
    DataLog dlc = new DataLog();
    /// <summary>
    /// True on a client thread from the moment its order frame is written until a later read
    /// containing ACK, which makes the loop send EOT and clear it.
    /// </summary>
    [ThreadStatic]
    private static bool isTransfer;
    bool ixHost = false;
    TcpListener tcpListener;
    Thread listenThread;
    /// <summary>
    /// One instance for all threads, replaced on every read in HandleClientComm. sendEot, sendAck
    /// and SendOrder use it, so they rely on a read having happened first.
    /// </summary>
    ASCIIEncoding encoder;
    int startIndex = 0;
    /// <summary>
    /// Holds the order message SendOrder built for this client thread. While it is non-empty, an
    /// ACK from the instrument makes the read loop send it.
    /// </summary>
    [ThreadStatic]
    private static StringBuilder sb;
    #endregion

    #region Local-Variable Declaration
    DataLog dl = new DataLog();
    // The message buffer, stream, pending order and transfer flag are kept per client thread.
    [ThreadStatic]
    private static string msg;
    int iNdex = -1;
    [ThreadStatic]
    private static NetworkStream clientStream;
    /// <summary>
    /// Machine name from configuration, stored with every result record.
    /// </summary>
    string Machine = "";
    string ReqCode = "";
    #endregion

    #region Order-Upload

    /// <summary>
    /// Reads the machine name and port from configuration, listens on all interfaces and moves
    /// accepting onto its own thread, so the call returns at once. A failure is logged and rethrown
    /// to the caller.
    /// </summary>
    public void load()
    {
        try
        {
            Machine = Util.getApp("Machine");

            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            tcpListener.Start();
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();

            dl.GeneralLog("ASTM Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now.ToString());

        }
        catch(Exception ex)
        {
            dl.GeneralLog(ex.Message);
            throw ex;
        }
    }

    /// <summary>
    /// Loops for the life of the listener. Each accepted connection gets a new thread, which gives
    /// it its own copies of the thread-static fields.
    /// </summary>
    private void ListenForClients()
    {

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

    /// <summary>
    /// Read loop for one connection. The order of steps in each pass matters: a running transfer is
    /// closed first, then a built order is sent, and only then is whatever is left acknowledged and
    /// added to the exchange. A read error ends the thread, a zero-byte read ends the loop, and
    /// processing errors are logged while the loop carries on.
    /// </summary>
    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        // Kept in the thread-static field so that SendOrder, reached through Insert on this same
        // thread, writes to this connection.
        clientStream = tcpClient.GetStream();
        sb = new StringBuilder();


        byte[] message = new byte[2096];

        while (true)
        {
            int bytesRead = 0;


            try
            {
                bytesRead = clientStream.Read(message, 0, 2096);



            }
            catch(Exception ex)
            { 
               //Usually used when connection is disconnected by machine 
               // a socket error can occur if we try to read from the ant
               //client has disconnected
               DataLog dll = new DataLog();
               dll.GeneralLog((ex.InnerException ?? ex).ToString());
                return;
            }

            if (bytesRead == 0)
            {
                //if bytesRead is 0 the client has disconnected
                break;
            }

            try
            {
                encoder = new ASCIIEncoding();
                Debug.WriteLine(encoder.GetString(message, 0, bytesRead));

                // This is the hex text of the whole buffer, including the zero bytes after the
                // data. The buffer is then swapped for a fresh one, so the next read again ends in
                // zeros.
                string sMessage = Util.ByteArrayToHexString(message);
                message = new byte[2096];
                bytesRead = 0;
                // The text is cut at the first "00", which the zero padding after the data
                // supplies; when none is found, the whole text is kept.
                int index = sMessage.IndexOf("00");
                if (index == -1)
                {
                    index = sMessage.Length;
                }
                sMessage = sMessage.Substring(0, index).Trim();
                dlc.strPrefix = "acc";
                dlc.GeneralLog("Received : " + Util.HexString2Ascii(sMessage) + "\n---------------------------------------\n");
                GlobalData.DisplayData(sMessage);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(sMessage));

                // This ACK answers the order frame. The transfer is closed with EOT, and the ACK
                // is cleared so that it is neither answered nor collected.
                if (isTransfer && sMessage.Contains("06"))
                {
                    sendEot(clientStream);
                    isTransfer = false;
                    sMessage = "";
                }

                // This ACK answers SendOrder's ENQ. The stored text is written as STX, text, ETX,
                // the two-character checksum Util.computeCheckSum gives for STX plus text plus
                // ETX, then CR LF, so all records travel in one frame. The ACK is cleared as well.
                if (sb.ToString() != "" && sMessage.Contains("06") && !ixHost)
                {
                    sMessage = "";
                    sMessage = "";
                    string QTID = sb.ToString();

                    QTID = System.Convert.ToChar(2).ToString() + "" + QTID + "" + System.Convert.ToChar(3).ToString() + "" + Util.computeCheckSum(System.Convert.ToChar(2).ToString() + QTID + System.Convert.ToChar(3).ToString()) + "\r\n";


                    GlobalData.DisplayData("Sending:" + QTID);

                    startIndex++;
                    byte[] request = encoder.GetBytes(QTID);
                    try
                    {
                        clientStream.Write(request, 0, request.Length);
                        clientStream.Flush();
                        dlc.strPrefix = "acc";
                        dlc.GeneralLog("Send : " + QTID + "\n---------------------------------------\n");
                        isTransfer = true;
                    }
                    finally
                    {
                        clientStream.Flush();
                    }

                }


                // Every other non-empty read, whether ENQ, a frame or EOT, is answered with ACK.
                if (!string.IsNullOrEmpty(sMessage))
                {
                    sendAck(clientStream);
                }

                // Reads are joined with spaces. If the joined text does not start with ENQ it is
                // dropped, so only exchanges opened by ENQ are collected.
                msg = msg + " " + sMessage;
                msg = msg.Trim();

                if (!msg.StartsWith("05"))
                {
                    msg = "";
                }

                // Once EOT has arrived, a CR is put after each "04" and every "05" and "04" is
                // removed. The split then leaves the text up to the first EOT in tempData[0],
                // which is logged and passed to Insert, and msg is cleared for the next exchange.
                if (msg.StartsWith("05") && msg.Contains("04"))
                {
                    msg = msg.Replace("04", "04\r");
                    msg = msg.Replace("05", "").Replace("04", "");
                    string[] tempData = msg.Split('\r');
                    if (!string.IsNullOrEmpty(tempData[0]))
                    {
                        DataLog aDl = new DataLog();
                        aDl.strPrefix = "Insert";
                        aDl.GeneralLog(tempData[0]);
                        Insert(tempData[0]);
                        tempData[0] = null;
                        sMessage = "";
                        msg = "";
                    }
                }
                if (msg.StartsWith("02") && msg.Contains("0A"))
                {
                    msg = msg.Replace("04", "04\r");
                    msg = msg.Replace("05", "").Replace("04", "");
                    string[] tempData = msg.Split('\r');
                    if (!string.IsNullOrEmpty(tempData[0]))
                    {
                        DataLog aDl = new DataLog();
                        aDl.strPrefix = "Insert_Next";
                        aDl.GeneralLog(tempData[0]);
                        Insert(tempData[0]);
                        tempData[0] = null;
                        sMessage = "";
                        msg = "";
                    }
                }
            }
            catch (Exception ex)
            {
                DataLog aDl = new DataLog();
                aDl.GeneralLog(ex.Message.ToString());
            }
        }

    }

    /// <summary>
    /// Writes the single EOT byte to the given stream.
    /// </summary>
    private void sendEot(NetworkStream clientStream)
    {
        byte[] request = encoder.GetBytes(System.Convert.ToChar(4).ToString());
        clientStream.Write(request, 0, request.Length);
        dlc.strPrefix = "acc";
        dlc.GeneralLog("Send : EOT\n-----------------\n");

    }
    private void sendENQ(NetworkStream clientStream)
    {
        byte[] request = encoder.GetBytes(System.Convert.ToChar(5).ToString());
        clientStream.Write(request, 0, request.Length);
        dlc.strPrefix = "acc";
        dlc.GeneralLog("Send : ENQ\n------devon-----------\n");
    }

    private void sendAck(NetworkStream clientStream)
    {
        byte[] request = encoder.GetBytes(System.Convert.ToChar(6).ToString());
        clientStream.Write(request, 0, request.Length);
        dlc.strPrefix = "acc";
        dlc.GeneralLog("Send : ACK\n=------------------\n");

    }

    #endregion

    #region Order-Clarifier

    /// <summary>
    /// This function Differentiate Query order and order data.
    /// </summary>
    /// <param name="Data"></param>
    public void Insert(string Data)
    {
        DataLog aDl = new DataLog();
        aDl.strPrefix = "INNER";
        aDl.GeneralLog("LINE-" + Data);

        // One Mac_Observation gathers a row for each R record through AddRecord. Its Insert runs
        // once after the loop, and only when at least one row was added.
        Mac_Observation objOrder = new Mac_Observation();
        try
        {
            if (!string.IsNullOrEmpty(Data.Trim()))
            {
                msg = "";

                Data = Util.HexString2Ascii(Data);
                // Records are CR-separated; the loop stops before the last split piece, which is
                // the text after the final CR.
                string[] sArray = Data.Split('\r');
                string OBrOrdNo = "";  //Order serial No.
                string specimenNo = ""; //Bar Code Formatted Requisition Form Number

                string wholeLine = "";
                string testItemNumber = ""; 


                // index advances after the catch too, so a record with too few fields is logged
                // under "Error1" and skipped.
                for (int index = 0; index < (sArray.Length - 1); )
                {
                    wholeLine = ""; // To Avoid Data Cross

                    try
                    {

                        wholeLine = sArray[index];
                        if (wholeLine.StartsWith("O|"))
                        {
                            // Field 2 of an O record is the number every following R record is
                            // stored under.
                            OBrOrdNo =	wholeLine.Split('|')[2].Trim();
                            specimenNo = OBrOrdNo;
                        }
                        else if (wholeLine.StartsWith("Q|"))
                        {
                            // Field 2 of the query holds the requested sample ids. Parsing stops
                            // here and SendOrder builds the reply.
                            SendOrder(wholeLine.Split('|')[2].Trim());
                            break;
                        }
                        else if (wholeLine.StartsWith("R|"))
                        {
                            #region OrRes: Test Start and Test End
                            string dtEntry = "";         
                            try
                            {
                                // Field 12 is the test time. When it is empty or missing, the
                                // current time is used in yyyyMMddHHmmss form.
                                dtEntry = wholeLine.Split('|')[12].Trim();   //Test Started Date and Time
                                if (string.IsNullOrEmpty(dtEntry))
                                    dtEntry = DateTime.Now.ToString("yyyyMMddHHmmss");
                            }
                            catch (Exception exx)
                            {
                                GlobalData.DisplayData(exx.Message);//Test Started Date and Time
                                dtEntry = DateTime.Now.ToString("yyyyMMddHHmmss");
                            }
                            objOrder.dtentry = dtEntry;
                            #endregion


                            // An R record that comes before any O record stops the loop; rows
                            // already added are still inserted afterwards.
                            if (string.IsNullOrEmpty(OBrOrdNo))
                            {
                                //OrdNo is Mandatory Field Therefore Stop Parsing and exit
                                break;
                            }


                            string strSuffix = "";

                            // The test id is the fourth ^ component of field 2, and the reading is
                            // field 3 rounded to two places. For example, "R|1|^^^GLU|5.678" gives
                            // "GLU" and 5.68.
                            testItemNumber = wholeLine.Split('|')[2].Split('^')[3].Trim();
                            string strReading = wholeLine.Split('|')[3]; //Result Values or numbers reporting ALEREDY EXISTED 



                            objOrder.LabNo = specimenNo;
                            objOrder.Param = testItemNumber;
                            objOrder.Machine = Machine;
                            objOrder.Reading = Util.GetString(Math.Round(Util.GetDecimal(strReading), 2));
                            objOrder.Suffix = strSuffix;
                            
                            objOrder.AddRecord();
                         }
                    }
                    catch (Exception ex)
                    {
                        DataLog an = new DataLog();
                        an.strPrefix = "Error1";
                        an.GeneralLog(ex.Message);
                    }
                    index++;
                }

                if (objOrder.dtRecord.Rows.Count > 0)
                {
                    objOrder.Insert();
                }

            }
        }
        
        catch (Exception ex)
        {
            DataLog an = new DataLog();
            an.strPrefix = "Error2";
            an.GeneralLog(ex.Message);
        }
    }

    #endregion



    #region OrderSender
    /// <summary>
    /// Builds the order reply for a query into the thread-static sb, then writes only ENQ. The text
    /// itself goes out from HandleClientComm when the instrument answers with ACK. The header
    /// record carries frame number 1 in front of it.
    /// </summary>
    private void SendOrder(string LabNo)
    {
        // Several ids may arrive separated by backslashes; each becomes one P record, numbered
        // from 1, followed by its O records. For example, "A1\B2" gives the ids "A1" and "B2".
        LabNo = LabNo.Replace("\\", "\r"); 
        string[] types = LabNo.Split('\r');
        sb = new StringBuilder();
        StringBuilder str = new StringBuilder();
        int size = 0;

        //This is order upload file like its Header Message,supplier note mesaage ,result message etc..........
        str.Append("1H|\\^&|69F2746D24014F21AD7139756F64CAD8||Modulab|||||BA400||P|LIS2A|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r");
        bool isTrue = false;
        for (int i = 0; i <= (types.Length - 1); i++)
        {
            int Jj = i + 1;
            LabNo = types[i];
            string suffix;
            // An id longer than seven characters is split into an eight-character lab number and a
            // suffix. For example, "1234567890" gives "12345678" and "90", while an
            // eight-character id gets an empty suffix.
            if (LabNo.Length > 7)
            {
                suffix = LabNo.Substring(8);
                LabNo = LabNo.Substring(0, 8);
            }
            else
                suffix = "";

            str.Append("P|" + Jj + "||" + LabNo + suffix + "||^|||M\r");

            // The stored procedure returns the assays ordered for this machine, lab number and
            // suffix; each value is escaped with MySqlHelper.EscapeString first.
            DataTable dt11 = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Util.getApp("Machine") ?? "") + "','" + MySqlHelper.EscapeString(LabNo) + "','" + MySqlHelper.EscapeString(suffix) + "') ");

            sb = new StringBuilder();


            // Each row becomes one O record, numbered from 1 for every id, with its AssayNo in the
            // test field as ^^^AssayNo. isTrue records that at least one id had orders.
            if (dt11.Rows.Count > 0)
            {
                for (int j = 0; j <= dt11.Rows.Count - 1; j++)
                {
                    int Ii = j + 1;
                    size++;
                    isTrue = true;
                    str.Append("O|" + Ii + "|" + LabNo + suffix + "||^^^" + dt11.Rows[j]["AssayNo"].ToString() + "|R|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||||A||||SER||||||||||O\r");
                }
            }
            else
            {
                str.Append("O|1|" + LabNo + suffix + "|||R||||||||||||||||||||Y\\Q\r");
            }
            sb = new StringBuilder();
        }
        // The terminator ends in N when at least one id had orders and in F when none had.
        if (isTrue)
        {
            str.Append("L|1|N\r");
        }
        else
        {
            str.Append("L|1|F\r");
        }
        // sb is reset inside the loop, so only this append fills it, and it ends up holding
        // exactly the text of str.
        sb.Append(str.ToString());
        DataLog aDl = new DataLog();
        aDl.strPrefix = "INSERTorder";
        aDl.GeneralLog(str.ToString());

        byte[] bArry = Util.HexStringToByteArray("05");

        // ENQ goes to this thread's clientStream, using the encoder set up by the read that
        // delivered the query.
        byte[] request = encoder.GetBytes(System.Convert.ToChar(5).ToString());
        clientStream.Write(request, 0, request.Length);
        dlc.strPrefix = "acc";
        dlc.GeneralLog("Send : ENQ\n");

    }
    #endregion

    #region Static Mehtod

    /// <summary>
    /// Get Checksum => 2+16+20+1 => (02 + 10 + 14+03) => 301 |STX 6F72920203180421=0123245 ETX 30 31 \r \n|
    /// </summary>
    /// <param name="frame"></param>
    /// <returns></returns>
    public string computeCheckSum(string frame)
    {
        // Sums character codes after the last STX up to and including the first ETX or ETB, adds
        // 3, and returns the total mod 256 as two upper-case hex digits. For example, STX "A" ETX
        // gives 65 + 3 = 68, plus 3 is 71, returned as "47". A remainder of 10 gives "A", which is
        // padded to "0A".
        string checksum = "00";
        Int32 cSum = 0x00;
        bool isFinalFrame = false;

        for (int i = 0; i < frame.Length; i++)
        {
            int ch = Convert.ToInt32(frame[i]);

            switch (ch)
            {
                case BA400.STX:
                    cSum = 0x00;
                    break;

                case BA400.ETX:
                    cSum += ch;
                    isFinalFrame = true;
                    break;

                case BA400.ETB:
                    cSum += ch;
                    isFinalFrame = true;
                    break;

                default:
                    cSum += ch;
                    break;
            }

            if (isFinalFrame)
                break;
        }
        cSum += 3;

        if (cSum > 0)
        {

            checksum = Convert.ToString(cSum % 256, 16).ToUpper();
        }
        return ((checksum.Length == 1) ? "0" + checksum : checksum);
    }

    #endregion

    /// <summary>
    /// Stops accepting new connections; threads already serving clients are not stopped here.
    /// </summary>
    public void closeCon()
    {
        listenThread.Abort();
        tcpListener.Stop();
    }
}
