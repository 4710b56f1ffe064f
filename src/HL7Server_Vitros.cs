/*
 * Runs a TCP server for an analyzer link. load starts a listener thread, and each accepted
 * connection gets its own HL7Server_Vitros instance and thread, so MSG, sb, startIndex and
 * isTransfer belong to one client only. HandleClientComm reads the stream, acknowledges data, and
 * gathers the hex text of one transmission from ENQ to EOT in MSG. Insert parses the records,
 * stores results through Mac_Observation, and on a query followed by a terminator code of N calls
 * Order. Order builds reply records in sb and sends ENQ; each later read then makes
 * HandleClientComm send the next framed record until EOT.
 */
using DataServer;
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO.Ports;
using System.Threading;
using System.Data;
using System.Diagnostics;
using MySql.Data.MySqlClient;

public class HL7Server_Vitros
{

    

    #region Public Constants
    /// <summary>
    /// Single-byte control codes of the line protocol. Received data is tested against their
    /// two-digit hex text, such as "05" for ENQ and "04" for EOT, and they are sent as
    /// one-character strings.
    /// </summary>
    public const Byte ENQ = 0x05;
    public const Byte ACK = 0x06;
    public const Byte NAK = 0x15;
    public const Byte EOT = 0x04;
    public const Byte ETX = 0x03;
    public const Byte ETB = 0x17;
    public const Byte STX = 0x02;
    public const Byte NEWLINE = 0x0A;
    #endregion

    #region Member Variable
    /// <summary>
    /// Set only on the instance that load runs on; the handler instances created per client never
    /// start a listener.
    /// </summary>
    private TcpListener tcpListener;
    private Thread listenThread;
    /// <summary>
    /// Set by HandleClientComm for this instance's connection; Write_To_Port writes to it, so it
    /// must be assigned before any write.
    /// </summary>
    private NetworkStream clientStream;
    /// <summary>
    /// Created for each received message in HandleClientComm; Write_To_Port uses it to turn text
    /// into bytes, so nothing can be sent before the first read.
    /// </summary>
    private ASCIIEncoding encoder;
    #endregion

    #region Methods
    /// <summary>
    /// Builds the listener on the configured port for all local addresses and starts
    /// ListenForClients on its own thread; accepting only begins once that thread calls Start. Any
    /// failure is logged and rethrown to the caller.
    /// </summary>
    public void load()
    {
        try
        {

            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now.ToString());
            string strHostName = System.Net.Dns.GetHostName().ToString();
            // Shows the first address the host name resolves to, for display only; the listener
            // itself is bound to every address.
            string IP = System.Net.Dns.GetHostByName(strHostName).AddressList[0].ToString();
            GlobalData.DisplayData("HostIP:" + IP + " ,PortNo :" + Util.getApp("PortNo") + " \n");
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
            throw ex;
        }
    }

    /// <summary>
    /// Loops without end on the listen thread. A fresh HL7Server_Vitros per client keeps the
    /// message and transfer state separate for each connection; the client object is passed as the
    /// thread start argument.
    /// </summary>
    private void ListenForClients()
    {
        tcpListener.Start();
        while (true)
        {
            //blocks until a client has connected to the server
            TcpClient client = tcpListener.AcceptTcpClient();
            //create a thread to handle communication with connected client
            HL7Server_Vitros handler = new HL7Server_Vitros();
            Thread clientThread = new Thread(new ParameterizedThreadStart(handler.HandleClientComm));
            clientThread.Start(client);
        }
    }

    /// <summary>
    /// Reads the connection in chunks of at most 150 bytes until the peer closes it or a read
    /// fails, then closes the client. Each chunk is handled in a fixed order: send the next order
    /// frame if a transfer is running, acknowledge, then add the chunk to MSG and check for a
    /// complete transmission. One transmission may arrive over several reads, and MSG carries the
    /// partial text between them.
    /// </summary>
    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        clientStream = tcpClient.GetStream();

        byte[] message = new byte[150];


        while (true)
        {
            int bytesRead = 0;
            // A new zeroed buffer each time, so every byte past bytesRead is zero.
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

            if (bytesRead == 0)
            {
                //the client has disconnected from the server
                break;
            }

            //message has successfully been received
            encoder = new ASCIIEncoding();
            Debug.WriteLine(encoder.GetString(message, 0, bytesRead));

            string hex = Util.ByteArrayToHexString(message);
            // Cuts the hex text at the first "00" to drop the zero padding after the received
            // bytes; with no "00" the whole text is kept.
            int IndexEnd = hex.IndexOf("00");
            if (IndexEnd == -1)
                IndexEnd = hex.Length;
            hex = hex.Substring(0, IndexEnd).Trim();
            
            // While an order is being sent, every read, whatever its content, releases the next
            // record. Each record in sb ends in CR LF, so the pieces keep their CR and the piece
            // after the last newline is empty; reaching that index means all records went out.
            // Example: four records give five pieces, so reads send frames 1 to 4 and the fifth
            // read sends EOT and clears the transfer state.
            if (isTransfer)
            {
                string[] list = sb.ToString().Split('\n');
                if (startIndex == list.Length - 1)
                {
                    hexData = Convert.ToChar(EOT).ToString();
                    startIndex = 0;
                    isTransfer = false;
                    sb = new StringBuilder();
                }
                else
                {
                    hexData = (startIndex + 1).ToString() + list[startIndex];
                    // Frame layout: STX, frame number, record with its CR, ETX, two hex checksum
                    // digits, CR LF. The checksum covers only the number and record;
                    // ComputeCheckSum adds 3 for the ETX that is not in the string passed to it.
                    hexData = Convert.ToChar(STX).ToString() + "" + (startIndex + 1).ToString() + "" + list[startIndex] + "" + Convert.ToChar(ETX).ToString() + "" +
                        ComputeCheckSum((startIndex + 1).ToString() + list[startIndex]) + "\r\n";
                    startIndex++;
                }
                Write_To_Port(hexData);
            }

            // Every read holding neither ACK nor EOT is acknowledged, including ENQ and each data
            // frame.
            if (!(hex.Contains("06") || hex.Contains("04")))
            {
                Write_To_Port(Convert.ToChar(ACK).ToString());
            }
            GlobalData.DisplayDataReading(hex);
            // MSG collects the hex text of all reads, separated by spaces; text not beginning with
            // ENQ is dropped, so data outside a transmission does not pile up.
            MSG = MSG + " " + hex;
            MSG = MSG.Trim();
            if (!(MSG.StartsWith("05")))
            {
                MSG = "";
            }



            // A complete transmission runs from ENQ to EOT; Insert parses it and clears MSG.
            if ((MSG.StartsWith("05")) && (MSG.EndsWith("04")))
            {
                Insert();
            }
        }

        tcpClient.Close();
    }

    private void Write_To_Port(string hexData)
    {
        byte[] buffer = encoder.GetBytes(hexData);
        GlobalData.DisplayData("Sending: " + hexData);

        try
        {
            clientStream.Write(buffer, 0, buffer.Length);
            clientStream.Flush();
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
        }
    }

    /// <summary>
    /// Control-byte hex pairs are removed from the hex text before it is turned back into ASCII,
    /// and the result is split on whitespace into records. Each record starts with its frame
    /// number, so its type is tested from the second character. Results are collected in one
    /// Mac_Observation and inserted together at the end; an exception is only shown on the display,
    /// and the rows added before it are not inserted.
    /// </summary>
    private void Insert()
    {
        GlobalData.DisplayData(Util.HexString2Ascii(MSG));
        MSG = Util.HexString2Ascii(MSG.Replace("05", "").Replace("04", "").Replace("0A", "").Replace("02", "").Replace("03", "").Trim());


        string[] strSeg = (MSG.Split());
        MSG = "";
        string LabNo = "";
        string Machine = Util.getApp("Machine");
        string Suffix = "";
        string L = "";
        try
        {
            Mac_Observation mac5171Data = new Mac_Observation();
            for (int i = 0; i < strSeg.Length; i++)
            {
                if (strSeg[i].Length > 4)
                {
                    if (strSeg[i].Substring(1).StartsWith("O|"))
                    {
                        // Order record: the sample number is the first component of field 2, e.g.
                        // "2O|1|12345^A" gives "12345".
                        LabNo = strSeg[i].Split('|')[2].Split('^')[0].ToString().Trim();
                    }

                    if (strSeg[i].Substring(1).StartsWith("Q|"))
                    {
                        // Query record: ReqCode is the second component of field 2, e.g. "^S100"
                        // gives "S100"; as a field it stays set across records until Order has
                        // run.
                        ReqCode = strSeg[i].Split('|')[2].Split('^')[1].ToString().Trim();
                    }
                    else if (strSeg[i].Substring(1).StartsWith("L|"))
                    {
                        // Terminator record: field 2 is the code that, when "N", triggers the
                        // order reply below.
                        L = strSeg[i].Split('|')[2].Trim();
                    }


                    if (LabNo != "")
                    {

                        // Results are stored only after an order record has set LabNo. The test
                        // code is the text after the first '+' in field 2, the reading is field 3,
                        // and readings containing "No" are skipped.
                        if (strSeg[i].Substring(1).StartsWith("R|"))
                        {
                            string param = strSeg[i].Split('|')[2].Split('+')[1].ToString().Trim();
                            string Rdg = strSeg[i].Split('|')[3].Trim();
                            if (!(Rdg.Contains("No")))
                            {
                                mac5171Data.LabNo = LabNo;
                                mac5171Data.Machine = Machine;
                                mac5171Data.Param = Machine + "_" + param;
                                mac5171Data.Reading = Rdg;
                                mac5171Data.Suffix = Suffix;
                                mac5171Data.AddRecord();
                            }
                        }

                    }

                    // After Order runs ReqCode is cleared, so later records do not send the reply
                    // again.
                    if (ReqCode != "" && L == "N")
                    {
                        isEOT = "0";
                        Order();
                        ReqCode = "";
                    }
                }

            }
            if (mac5171Data.dtRecord.Rows.Count > 0)
            {
                mac5171Data.Insert();
            }

        }
        catch (Exception ex)
        {
            GlobalData.DisplayData(ex.ToString());
        }
    }

    /// <summary>
    /// Answers a host query for ReqCode. The priority code is 5 by default, 3 when ReqCode contains
    /// "U", and 6 when it contains "DD" but no "U". The stored procedure returns the assays on
    /// order for this machine and ReqCode, both escaped before being placed in the call. Only ENQ
    /// is sent here; the records stay in sb and HandleClientComm frames them as later reads arrive.
    /// </summary>
    public void Order()
    {
        string repDateTime = "";

        string pri = "5";
        if (ReqCode.Contains("U"))
        {
            pri = "3";
        }
        else if (ReqCode.Contains("DD"))
        {
            pri = "6";
        }

        DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Util.getApp("Machine")) + "','" + MySqlHelper.EscapeString(ReqCode) + "','') ");

        sb = new StringBuilder();
        sb.Append("H|\\^&|||CALLARO||||||||LIS2-A|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
        sb.Append("P|1\r\n");
        StringBuilder sb1 = new StringBuilder();
        if (dt.Rows.Count != 0)
        {
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                DataRow dr = dt.Rows[i];

                // Inside this loop the condition always holds, so every assay gets "+1.0\" and the
                // trailing backslash is removed afterwards; e.g. assays 101 and 102 give
                // "101+1.0\102+1.0".
                if (i < dt.Rows.Count)
                {
                    sb1.Append(Util.GetString(dr["AssayNo"]) + "+1.0\\");
                }
                else
                {
                    sb1.Append(Util.GetString(dr["AssayNo"]) + "+1.0");
                }

            }
            string assays = "";
            if (sb1.ToString().EndsWith("\\"))
            {
                assays = sb1.ToString().Remove(sb1.Length - 1);
            }

            sb.Append("O|1|" + ReqCode + repDateTime + "||^^^1.0+" + assays + "|R||20130415110157||||N||||" + pri + "||||||||||O\r\n");
            sb.Append("L|1|N\r\n");
            
        }
        else
        {
            // No assays for this request: a reply is still sent, with a fixed test field in the
            // order record, and the text is logged.
            sb = new StringBuilder();
            sb.Append("H|\\^&|||Casey||||||||LIS2-A|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
            sb.Append("P|1\r\n");
            sb.Append("O|1|" + ReqCode + repDateTime + "||^^^1.0+0.0+1.0|R||20130415110157||||N||||"+pri+"||||||||||O\r\n");
            sb.Append("L|1|N\r\n");

            DataLog log = new DataLog();
            log.GeneralLog(sb.ToString());
        }
        DataLog log1 = new DataLog { strPrefix = "Order" };
        log1.GeneralLog(sb.ToString());
        isTransfer = true;
        Write_To_Port((Convert.ToChar(ENQ).ToString()));
    }

    /// <summary>
    /// Sums the character codes, restarting at STX and stopping after the first ETX or ETB, adds 3,
    /// and returns the low byte as two uppercase hex digits. Example: "1P|1" sums 49+80+124+49 =
    /// 302, plus 3 is 305, and 305 mod 256 = 49, giving "31". The added 3 keeps the sum above zero,
    /// so the "00" default is always replaced; a one-digit result such as "5" is padded to "05".
    /// </summary>
    public string ComputeCheckSum(string frame)
    {
        string result = "00";
        int csum = 0;
        bool flgETX = false;
        for (int i = 0; i < frame.Length; i++)
        {
            int ascii_value = Convert.ToInt32(frame[i]);

            switch (ascii_value)
            {
                case STX:
                    csum = 0;
                    break;
                case ETX:
                    csum += ascii_value;
                    flgETX = true;
                    break;
                case ETB:
                    csum += ascii_value;
                    flgETX = true;
                    break;
                default:
                    csum += ascii_value;
                    break;
            }
            if (flgETX)
            {
                break;
            }
        }
        csum = csum + 3;
        if (csum > 0)
        {
            result = Convert.ToString((csum % 256), 16).ToUpper();
        }
        return result.Length == 1 ? "0" + result : result;
    }

    private void StoreMessage(String Rec_Message)
    {
        string[] strSeg = (Rec_Message.Split(Convert.ToChar(13)));
    }

    /// <summary>
    /// Writes the text to the general log and to the display.
    /// </summary>
    private void _saveMessage(String Rec_Message)
    {
        dl.GeneralLog(Rec_Message);
        GlobalData.DisplayData(Rec_Message);
    }

    #endregion Methods

    string hexData = "";

    DataLog dl = new DataLog();
    /// <summary>
    /// Hex text of the transmission being received, from ENQ onward.
    /// </summary>
    string MSG = "";
    /// <summary>
    /// Request code from the last query record; Order reads it and Insert clears it once the reply
    /// is queued.
    /// </summary>
    string ReqCode = "";
    /// <summary>
    /// Index into the split sb of the next record to send; frame numbers are this plus one and do
    /// not wrap.
    /// </summary>
    private int startIndex = 0;
    /// <summary>
    /// Outgoing order records, each ending in CR LF; rebuilt by Order and reset after EOT.
    /// </summary>
    private StringBuilder sb = new StringBuilder();
    /// <summary>
    /// True from the ENQ sent by Order until EOT is sent.
    /// </summary>
    private bool isTransfer = false;
    private string isEOT = "0";
    public static byte[] ACK_BUFF = { ACK };
    public static byte[] ENQ_BUFF = { ENQ };
    public static byte[] NAK_BUFF = { NAK };
    public static byte[] EOT_BUFF = { EOT };
}
