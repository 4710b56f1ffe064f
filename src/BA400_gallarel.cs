/*
 * Runs a TCP server that holds an ASTM-style exchange with the analyser. It acknowledges incoming
 * frames, stores reported results and answers host queries with order records. load starts a
 * listener on the configured port and a thread that accepts clients, and each client gets its own
 * thread running HandleClientComm. That loop turns each read into hex text, logs and displays it,
 * sends ACK and gathers frames in msg; a transmission from ENQ to EOT goes to Insert. When Insert
 * meets a query record, sendOrder puts the reply in sb and sends ENQ. The client's next ACK makes
 * the loop send the framed reply, and the ACK after that triggers EOT.
 */
using DataServer;
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Text;
using System.Linq;
using System.Diagnostics;

using System.IO.Ports;
using System.Data;
using MySql.Data.MySqlClient;

public class BA400_gallarel
{
    #region Stream Constants

    /// <summary>
    /// ASCII control codes for the framing. ENQ, ACK and EOT are written as single bytes, and STX,
    /// ETX and ETB mark where the checksum in computeCheckSum starts and stops.
    /// </summary>
    public const byte ENQ = 0x05;
    public const byte ACK = 0x06;
    public const byte NAK = 0x15;
    public const byte EOT = 0x04;
    public const byte ETX = 0x03;
    public const byte ETB = 0x17;
    public const byte STX = 0x02;

    #endregion

    #region Variable Declaration

    DataLog dlc = new DataLog();
    [ThreadStatic]
    private static string msg;
    int iNdex = -1;

    TcpListener tcpListener;
    Thread listenThread;
    [ThreadStatic]
    private static NetworkStream clientStream;
    /// <summary>
    /// Shared by all client threads and assigned in HandleClientComm before any write. sendAck,
    /// sendEot and sendOrder depend on it already being set.
    /// </summary>
    ASCIIEncoding encoder;
    DataLog dl = new DataLog();

    string Machine = "";
    string ReqCode = "";
    [ThreadStatic]
    private static bool isTransfer;
    bool ixHost = false;




    #endregion

    #region Start Up Events


    public void load()
    {
        try
        {
            Machine = Util.getApp("Machine");

            // PortNo from the app settings is parsed with Util.GetInt, and the listener binds on
            // every local address.
            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            tcpListener.Start();
            // Accepting runs on its own thread, so load returns as soon as the listener has
            // started.
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();
            dl.GeneralLog("ASTM Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now.ToString());
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
            // Rethrows after logging, so the caller sees that the start failed.
            throw ex;
        }
    }
    #endregion

    private void ListenForClients()
    {

        // Runs for the listener's lifetime. AcceptTcpClient blocks until a connection arrives, and
        // each client gets its own thread, which is what lets the ThreadStatic fields hold state
        // per connection.
        while (true)
        {
            TcpClient client = this.tcpListener.AcceptTcpClient();

            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            clientThread.Start(client);
        }

    }

    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;

        // clientStream, msg, sb and isTransfer are kept per client thread, so ACKs, EOT and order
        // replies go to the client that sent the message.
        clientStream = tcpClient.GetStream();
        // Each connection starts with an empty reply buffer, so no order goes out until this
        // client's own query fills sb.
        sb = new StringBuilder();
        // Reads at most 2096 bytes at a time. A longer transmission arrives over several reads and
        // is joined in msg.
        byte[] message = new byte[2096];

        int bytesRead;

        while (true)
        {
            bytesRead = 0;

            try
            {
                //blocks until a client sends a message
                bytesRead = clientStream.Read(message, 0, 2096);
            }
            catch (Exception ex)
            {
                DataLog dl = new DataLog();
                dl.GeneralLog((ex.InnerException ?? ex).ToString());
                //a socket error has occured
                return;
            }

            // Reading zero bytes means the peer closed the connection, and that ends this client's
            // thread.
            if (bytesRead == 0)
            {
                //the client has disconnected from the server
                return;
            }

            try
            {
                encoder = new ASCIIEncoding();
                Debug.WriteLine(encoder.GetString(message, 0, bytesRead));

                // The whole buffer is converted, not only bytesRead, and the zero-filled tail is
                // cut off at the first 00 found below.
                string readBuffer = Util.ByteArrayToHexString(message);



                
                    // A fresh zeroed buffer for the next read keeps bytes from this read out of
                    // the next conversion.
                    message = new byte[2096];
                    bytesRead = 0;
                    int count = readBuffer.IndexOf("00");
                    if (count == -1)
                    {
                        count = readBuffer.Length;
                    }
               
                    readBuffer = readBuffer.Substring(0, count).Trim();

                    dlc.strPrefix = "acc";
                    dlc.GeneralLog("Received : " + Util.HexString2Ascii(readBuffer) + "\n---------------------------------------\n");

                    GlobalData.DisplayData(readBuffer);
                    GlobalData.DisplayDataReading(Util.HexString2Ascii(readBuffer));

                   
                 


                    // An ACK while isTransfer is set answers the order frame sent earlier, so EOT
                    // ends the host's turn. Clearing readBuffer stops the reply check and the ACK
                    // step below from acting on the same bytes.
                    if (isTransfer && readBuffer.Contains("06"))
                    {
                        sendEot(clientStream);
                        isTransfer = false;
                        readBuffer = "";
                    }
                    // When a reply is waiting in sb, the client's ACK to the host's ENQ lets the
                    // frame go out. The frame is STX, the record text, ETX, the two hex digit
                    // checksum and CR LF.
                    if (sb.ToString() != "" && readBuffer.Contains("06") && ixHost == false)
                    {
                        readBuffer = "";
                        readBuffer = "";
                        string getData = sb.ToString();

                        getData = (char)STX + "" + getData + "" + (char)ETX + Util.computeCheckSum((char)STX + getData + (char)ETX) + "\r\n";
                        GlobalData.DisplayData("Sending:" + getData);

                        startIndex++;

                        byte[] buffer1 = encoder.GetBytes(getData);
                        try
                        {


                            clientStream.Write(buffer1, 0, buffer1.Length);
                            clientStream.Flush();
                            dlc.strPrefix = "acc";
                            dlc.GeneralLog("Send : " + getData + "\n---------------------------------------\n");
                            // Marks that the next ACK from this client answers the frame just
                            // sent.
                            isTransfer = true;
                        }
                        finally
                        {

                            clientStream.Flush();
                        }
                    }

                    // Every chunk that still holds data is acknowledged before it is parsed.
                    if (!string.IsNullOrEmpty(readBuffer))
                    {
                        sendAck(clientStream);
                    }
                    msg = msg + " " + readBuffer;
                    msg = msg.Trim();
                    // Text gathered before an ENQ is dropped, so only a transmission opened with
                    // ENQ is collected.
                    if (!msg.StartsWith("05"))
                    {
                        msg = "";
                    }

                    // Once an EOT is present, the segment before the first EOT is passed to Insert
                    // with the ENQ and EOT pairs removed. For example, 05 02 31 ... 04 becomes 02
                    // 31 ... before the ASCII conversion.
                    if (msg.StartsWith("05") && msg.Contains("04"))
                    {
                        msg = msg.Replace("04", "04\r");
                        msg = msg.Replace("05", "").Replace("04", "");
                        string[] LineData = msg.Split('\r');
                        if (!string.IsNullOrEmpty(LineData[0]))
                        {
                            // Process Data

                            new DataLog() {strPrefix = "Insert"}.GeneralLog(LineData[0]);
                            Insert(LineData[0].ToString());
                            LineData[0] = null;
                            readBuffer = "";
                            msg = "";
                        }


                    }


                    if (msg.StartsWith("02") && msg.Contains("0A"))
                    {
                        msg = msg.Replace("04", "04\r");
                        msg = msg.Replace("05", "").Replace("04", "");
                        string[] LineData = msg.Split('\r');
                        if (!string.IsNullOrEmpty(LineData[0]))
                        {
                            // Process Data

                            new DataLog() {strPrefix = "Insert_Next"}.GeneralLog(LineData[0]);
                            Insert(LineData[0].ToString());
                            LineData[0] = null;
                            readBuffer = "";
                            msg = "";
                        }


                    }


               
            }
            catch (Exception ex)
            {
                DataLog dl = new DataLog();
                dl.GeneralLog(ex.Message.ToString());
            }





        }
    }


    /// <summary>
    /// Writes the single EOT byte that closes the host's side of the exchange.
    /// </summary>
    private void sendEot(NetworkStream clientStream)
    {
        byte[] request = encoder.GetBytes(Convert.ToChar(EOT).ToString());


        clientStream.Write(request, 0, request.Length);

        dlc.strPrefix = "acc";
        dlc.GeneralLog("Send : EOT\n-----------------\n");

    }


    private void sendENQ(NetworkStream clientStream)
    {
        byte[] request = encoder.GetBytes(Convert.ToChar(ENQ).ToString());


        clientStream.Write(request, 0, request.Length);


        dlc.strPrefix = "acc";
        dlc.GeneralLog("Send : ENQ\n------jdoe-----------\n");
    }

    /// <summary>
    /// Writes one ACK byte to the given stream and logs it under the acc prefix.
    /// </summary>
    private void sendAck(NetworkStream clientStream)
    {
        byte[] request = encoder.GetBytes(Convert.ToChar(ACK).ToString());


        clientStream.Write(request, 0, request.Length);


        dlc.strPrefix = "acc";
        dlc.GeneralLog("Send : ACK\n=------------------\n");
    }



    #region Record Insert

    /// <summary>
    /// Converts one transmission's hex text to ASCII and walks its CR-separated records. An O
    /// record sets the lab number for the R records after it, and each R record adds a row. A Q
    /// record makes the host reply with orders and stops the walk. The last split element, the text
    /// after the final CR, is never read.
    /// </summary>
    public void Insert(string Data)
    {
        dl.strPrefix = "INNER";
        dl.GeneralLog("LINE-"+Data);
        Mac_Observation objObs = new Mac_Observation();
        Machine = Util.getApp("Machine");
        try
        {
            if (!string.IsNullOrEmpty(Data.Trim()))
            {
                msg = "";
                Data = Util.HexString2Ascii(Data);
                string[] LineData = Data.Split('\r');
                string LabNo = "";
                for (int i = 0; i < LineData.Length - 1; i++)
                {
                    try
                    {
                        if (LineData[i].StartsWith("O|"))
                        {
                            // The lab number is the third field of the order record. For example,
                            // O|1|12345|... gives 12345.
                            LabNo = LineData[i].Split('|')[2].Trim();



                        }
                        else if (LineData[i].StartsWith("Q|"))
                        {
                            // The third field of the query can name several samples, and sendOrder
                            // treats the backslashes in it as separators. Records after the query
                            // are not read.
                            sendOrder(LineData[i].Split('|')[2].Trim());

                            break;
                        }
                        else if (LineData[i].StartsWith("R|"))
                        {
                            string Unit = "";

                            // The parameter code is the fourth caret component of the result's
                            // third field.
                            string Param = LineData[i].Split('|')[2].Split('^')[3].Trim();
                            string reading = LineData[i].Split('|')[3];

                            objObs.LabNo = LabNo;
                            objObs.Param = Machine + "_" + Param;
                            objObs.Machine = Machine;
                            // The reading is rounded to two decimals. For example, 5.678 is stored
                            // as 5.68.
                            objObs.Reading = Util.GetString(Math.Round(Util.GetDecimal(reading), 2)); ;
                            objObs.Suffix = Unit;
                            objObs.AddRecord();

                        }

                    }
                    catch (Exception ex)
                    {
                        // A record that fails to parse is logged under Error1, and the loop goes
                        // on to the next record.
                        DataLog dl = new DataLog();
                        dl.strPrefix = "Error1";
                        dl.GeneralLog(ex.Message);
                    }

                }


                // Rows from all R records are written in one call and then cleared, so the next
                // call starts empty.
                if (objObs.dtRecord.Rows.Count > 0)
                {
                    objObs.Insert();
                    objObs.dtRecord.Clear();
                }
            }
        }
        catch (Exception ex)
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "Error2";
            dl.GeneralLog(ex.Message);
          
        }

    }

    [ThreadStatic]
    private static StringBuilder sb;


    int startIndex = 0;
    /// <summary>
    /// Builds a header record. For each requested sample it adds a patient record and either one
    /// order record per assay from select_MachineOrder or a single no-order record. The terminator
    /// is L|1|N when any sample had assays and L|1|F otherwise. The text is stored in sb, and ENQ
    /// is written to this thread's client stream; the frame itself is sent later by
    /// HandleClientComm.
    /// </summary>
    private void sendOrder(string LabNo)
    {
        LabNo = LabNo.Replace("\\", "\r");
        string[] SampleDos = LabNo.Split('\r');
        sb = new StringBuilder();
        StringBuilder ss2 = new StringBuilder();
        int j = 0;
        ss2.Append("1H|\\^&|69F2746D24014F21AD7139756F64CAD8||Modulab|||||BA400||P|LIS2A|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r");
        bool ix = false;
        for (int i = 0; i <= SampleDos.Length - 1; i++)
        {
            int ident = i + 1;

            LabNo = SampleDos[i];

            string seq;

            // An id longer than seven characters is split after its eighth character into lab
            // number and sequence. For example, 12345678A gives 12345678 and A, and an id of
            // exactly eight characters gives an empty sequence.
            if (LabNo.Length > 7)
            {
                seq = LabNo.Substring(8);
                LabNo = LabNo.Substring(0, 8);
            }
            else
            {
                seq = "";
            }

            ss2.Append("P|" + ident + "||"+LabNo+""+seq+"||^|||M\r");

            // Lab number and sequence pass through MySqlHelper.EscapeString before they are placed
            // in the procedure call text.
            DataTable dt2 = Util_local.getDT("CALL select_MachineOrder('" + Util.getApp("Machine") + "','" + MySqlHelper.EscapeString(LabNo) + "','" + MySqlHelper.EscapeString(seq) + "') ");
            sb = new StringBuilder();
            if (dt2.Rows.Count > 0)
            {
                for (int k = 0; k <= dt2.Rows.Count - 1; k++)
                {
                     j = k + 1;

                    ix = true;
                    // Order records are numbered from 1 per sample, carry the assay code as the
                    // fourth caret component and use the current time in both time fields.
                    ss2.Append("O|" + j + "|" + LabNo + "" + seq + "||^^^" + dt2.Rows[k]["AssayNo"].ToString() + "|R|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||||A||||SER||||||||||O\r");
                }
            }
            else
            {
                // With no assays found, one order record ending in Y\Q is sent for the sample.
                ss2.Append("O|1|" + LabNo+""+seq + "|||R||||||||||||||||||||Y\\Q\r");

            }
            // sb is replaced inside the loop, so only the Append after the loop leaves the full
            // reply in it.
            sb = new StringBuilder();
        }

        if (ix)
        {
            ss2.Append("L|1|N\r");

        }
        else
        {
            ss2.Append("L|1|F\r");
        }
        sb.Append(ss2.ToString());

        new DataLog() { strPrefix = "INSERTorder" }.GeneralLog(ss2.ToString());

        byte[] b = Util.HexStringToByteArray("05");


        byte[] request = encoder.GetBytes(Convert.ToChar(ENQ).ToString());


        clientStream.Write(request, 0, request.Length);


        dlc.strPrefix = "acc";
        dlc.GeneralLog("Send : ENQ\n");
    }





    #endregion

    #region CCHECK SUM
    /// <summary>
    /// Adds up character codes, restarting at STX, through the first ETX or ETB. It then adds 3 and
    /// returns the total modulo 256 as uppercase hex. For example, STX A ETX sums 65 + 3 = 68, plus
    /// 3 gives 71, which is returned as 47.
    /// </summary>
    public string computeCheckSum(string frame)
    {

        string checkSum = "00";
        int sum = 0;

        bool stop = false;
        for (int i = 0; i < frame.Length; i++)
        {
            int value = Convert.ToInt32(frame[i]);


            switch (value)
            {
                case STX:
                    {

                        sum = 0;
                        break;
                    }
                case ETX:
                    {

                        sum += value;
                        stop = true;
                        break;
                    }
                case ETB:
                    {
                        sum += value;
                        stop = true;
                        break;
                    }

                default:
                    {
                        sum += value;

                        break;
                    }

            }
            if (stop)
                break;


        }

        sum += 3;
        if (sum > 0)
            checkSum = (Convert.ToString(sum % 256, 16)).ToUpper();

        // Pads a single hex digit to two, so a remainder of 10 gives A and then 0A.
        return checkSum.Length == 1 ? "0" + checkSum : checkSum;
    }
    #endregion


    #region Close Connection

    /// <summary>
    /// Aborts the accept thread and stops the listener. Client threads already started are not
    /// touched here.
    /// </summary>
    public void closeCon()
    {
        listenThread.Abort();
        tcpListener.Stop();




    }
    #endregion


}
