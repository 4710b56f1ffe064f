/*
 * Runs a TCP server for an analyzer that sends results and sample queries as transmissions of
 * numbered frames, led by ENQ and ended by EOT. ListenForClients accepts connections and runs
 * HandleClientComm for each on its own thread. HandleClientComm acknowledges incoming data,
 * gathers it as hex in MSG and hands a complete transmission to insert. insert saves R records
 * under the lab number of the preceding O record. For a Q record it calls Order, which builds the
 * reply in sb, sends ENQ and sets isTransfer. While isTransfer is set, each later read sends the
 * next numbered line, then EOT. All client threads share this object's fields, so clientStream
 * holds the most recently connected stream.
 */
using DataServer;
using DataServer.Classes;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Data;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;
public class vitrso5600network
{
    public const byte ENQ = (byte)0x05;
    public const byte ACK = (byte)0x06;
    public const byte NAK = (byte)0x15;
    public const byte EOT = (byte)0x04;
    public const byte ETX = (byte)0x03;
    public const byte ETB = (byte)0x17;
    public const byte STX = (byte)0x02;
    public const byte NEWLINE = (byte)0x0a;

    public static byte[] ACK_BUFF = { ACK };//Returns from Host to Analyzer
    public static byte[] ENQ_BUFF = { ENQ };//Analyser to Host 
    public static byte[] NAK_BUFF = { NAK };
    public static byte[] EOT_BUFF = { EOT };

    #region "For Server"
    private TcpListener tcpListener;
    private Thread listenThread;
    private NetworkStream clientStream;
    private ASCIIEncoding encoder;
    /// <summary>
    /// Last text written by HandleClientComm during a transfer: either a frame or EOT.
    /// </summary>
    private string hexData = "";
    DataLog dl = new DataLog();
    /// <summary>
    /// Hex of the inbound transmission, kept only while it starts with ENQ.
    /// </summary>
    string MSG = "";
    /// <summary>
    /// Sample id from a Q record; insert sets it and Order reads it.
    /// </summary>
    string ReqCode = "";
    /// <summary>
    /// Index of the next sb line to send; its frame number is startIndex + 1.
    /// </summary>
    int startIndex = 0;
    StringBuilder sb = new StringBuilder();
    bool isTransfer = false;
    string isEOT = "0";
    /// <summary>
    /// Load Connection And Start Server
    /// </summary>
    public void load()
    {
        try
        {
            // Creates the listener on the PortNo setting and starts the accept loop on its own
            // thread; setup errors are logged and rethrown.
            this.tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            this.listenThread = new Thread(new ThreadStart(ListenForClients));
            this.listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + System.DateTime.Now.ToString());
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
            throw ex;
        }
    }
    /// <summary>
    /// Listen For Clients
    /// </summary>
    private void ListenForClients()
    {
        this.tcpListener.Start();
        // Blocks for each connection and never exits; each client is served on a new thread.
        while (true)
        {
            TcpClient client = tcpListener.AcceptTcpClient();
            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            clientThread.Start(client);
        }
    }

    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        // The stream is stored in a field so write_To_Port and Order can reach it; a newer
        // connection replaces it.
        this.clientStream = tcpClient.GetStream();
        byte[] message = new byte[150];
        int bytesRead;
        while (true)
        {
            bool sendAck = true;
            bytesRead = 0;
            message = new byte[150];
            try
            {
                // Reads at most 150 bytes; a longer frame arrives over several reads and is joined
                // in MSG.
                bytesRead = this.clientStream.Read(message, 0, 150);
            }
            catch
            {
                break;
            }
            // Zero bytes means the client closed; a read error also ends the loop, and both close
            // the connection.
            if (bytesRead == 0)
            {
                break;
            }
            // The encoder is created on each read, and write_To_Port uses it, so nothing can be
            // written before the first read.
            this.encoder = new ASCIIEncoding();
            Debug.WriteLine(this.encoder.GetString(message, 0, bytesRead));
            // The whole 150-byte buffer is converted, then cut at the first "00" to drop the zero
            // padding past bytesRead.
            string strRecieved = Util.ByteArrayToHexString(message);

            int index = strRecieved.IndexOf("00");
            if (index == -1) { index = strRecieved.Length; }
            strRecieved = strRecieved.Substring(0, index).Trim();

            // Any read during a transfer, whatever it holds, moves the order on by one line.
            if (isTransfer)
            {
                // sb ends with CR LF, so its split has an empty last element. H, P, O, L and ""
                // give 5 elements, and EOT goes out when startIndex reaches 4.
                string[] result = sb.ToString().Split('\n');
                if (this.startIndex == (result.Length - 1))
                {


                    hexData = ""+Convert.ToChar(EOT);
                    this.startIndex = 0;
                    isTransfer = false;
                    sb = new StringBuilder();
                }
                else
                {

                    hexData = (this.startIndex + 1) + result[this.startIndex];
                    // Frame: STX, the number startIndex + 1, the line with its CR, ETX, a checksum
                    // over the number and line, then CR LF. Numbers are not wrapped.
                    hexData = (Convert.ToChar(STX)) +
                        "" +
                        (this.startIndex + 1) +
                        "" +
                        result[this.startIndex] +
                        "" +
                        Convert.ToChar(ETX) +
                        "" +
                        computeCheckSum((this.startIndex + 1) + result[this.startIndex]) +
                        "\r\n";
                    this.startIndex++;

                }
                write_To_Port(hexData);
            }
            // Reads holding ACK or EOT are not acknowledged; all others, frames included, get an
            // ACK.
            if (!strRecieved.Contains("06") && !strRecieved.Contains("04"))
            {

                write_To_Port("" + Convert.ToChar(ACK));
            }
            GlobalData.DisplayDataReading(strRecieved);
            MSG = MSG + " " + strRecieved;
            MSG = MSG.Trim();
            // A transmission must start with ENQ; other data is dropped.
            if (!MSG.StartsWith("05"))
            {
                MSG = "";
            }
            // ENQ first and EOT last means the transmission is complete, so insert parses it.
            if (MSG.StartsWith("05") && MSG.EndsWith("04"))
            {
                insert();
            }
        }
        tcpClient.Close();

    }
    private void write_To_Port(string hexData)
    {
        // Encodes as ASCII, shows the text and writes it to the current client stream; write
        // errors are logged and not rethrown.
        byte[] sendACK = this.encoder.GetBytes(hexData);
        GlobalData.DisplayData("Sending: " + hexData);

        try
        {
            this.clientStream.Write(sendACK, 0, sendACK.Length);
            this.clientStream.Flush();
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
        }
    }
    //used to insert data.
    private void insert()
    {
        GlobalData.DisplayData(Util.HexString2Ascii(MSG));
        // STX and ETX hex are removed before converting, so each line keeps its frame number,
        // record text and checksum.
        MSG = Util.HexString2Ascii(MSG.Replace("02", "").Replace("03", ""));
        // Lines are split on LF; the loop bound skips the final element.
        string[] result = MSG.Split(new char[] { '\n' });
        MSG = "";
        string strLabNo = "";
        string Machine = Util.getApp("Machine");
        string Suffix = "";
        string LastParam = "";

        try
        {
            Mac_Observation mysql = new Mac_Observation();
            for (int k = 0; k < result.Length - 1; k++)
            {
                if (result[k].Length > 4)
                {
                    // Character 0 is the frame number, so record-type checks start at index 1.
                    if (result[k].Substring(1).StartsWith("O|"))
                    {
                        strLabNo = result[k].Split(new char[] { '|' })[2].Split(new char[] { '^' })[0].ToString().Trim();
                        // The lab number is field 2 up to '^', cut again at the first space if
                        // there is one.
                        if (strLabNo.Contains(" ")) { strLabNo = result[k].Split(new char[] { '|' })[2].Split(new char[] { '^' })[0].Split(new char[] { ' ' })[0].ToString().Trim(); }

                    }
                    if (result[k].Substring(1).StartsWith("Q|"))
                    {
                        // Q record: component 1 of field 2 is the sample id used for the order.
                        ReqCode = result[k].Split(new char[] { '|' })[2].Split(new char[] { '^' })[1].ToString().Trim();
                    }
                    else if (result[k].Substring(1).StartsWith("L|"))
                    {
                        LastParam = result[k].Split(new char[] { '|' })[2].Split(new char[] { '\r' })[1].Trim();
                    }

                    // Results are kept only after an O record has set the lab number.
                    if (strLabNo != "" && result[k].Substring(1).StartsWith("R|"))
                    {
                        string pdate = "";
                        try
                        {
                            pdate = result[k].Split(new char[] { '|' })[12].Trim();
                            if (string.IsNullOrEmpty(pdate)) pdate = DateTime.Now.ToString("yyyyMMddHHmmss");
                        }
                        catch (Exception ex)
                        {
                            GlobalData.DisplayData(ex.Message);
                            pdate = DateTime.Now.ToString("yyyyMMddHHmmss");
                        }

                        mysql.dtentry = pdate;
                        // The test code is the text between the first and second '+' in field 2.
                        string Param = result[k].Split(new char[] { '|' })[2].Split(new char[] { '+' })[1].ToString().Trim();
                        string Reading = result[k].Split(new char[] { '|' })[3].Trim();
                        // Readings containing "No" are not stored.
                        if (!Reading.Contains("No"))
                        {
                            mysql.LabNo = strLabNo.Trim();
                            mysql.Machine = Machine;
                            mysql.Param = Machine + "_" + Param;
                            mysql.Reading = Reading;
                            mysql.Suffix = Suffix;
                            mysql.AddRecord();
                        }
                    }

                    // The order is sent as soon as the query line is seen, while later lines are
                    // still being read; clearing ReqCode makes it go out once.
                    if (ReqCode != "")//Check pending order in current index
                    {
                        this.isEOT = "0";
                        Order();
                        ReqCode = "";
                    }
                }
            }
            if (mysql.dtRecord.Rows.Count > 0)
            {
                // All kept results are written together; any error is logged.
                mysql.Insert();
            }
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
        }
    }
    /// <summary>
    /// This method is to send orders in ASTM Protocol Version "LIS2-A"
    /// </summary>
    public void Order()
    {
        string isAdd = "";
        string isEmer = "5";//0=Not Emer,5=Emer by range
        // A request code containing "U" makes the priority code "3"; otherwise it stays "5".
        if (ReqCode.Contains("U"))
        {
            isEmer = "3";
        }
        // Fetches the pending tests for this machine and sample.
        DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + Util.getApp("Machine") + "','" + MySqlHelper.EscapeString(ReqCode) + "','') ");
        sb = new StringBuilder();
        sb.Append("H|\\^&|||CALLARO||||||||LIS2-A|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
        sb.Append("P|1\r\n");
        StringBuilder sbResult = new StringBuilder();
        if (dt.Rows.Count != 0)
        {
            // Process the assaycode for result and order      
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                DataRow Row = dt.Rows[i];
                if (i < dt.Rows.Count)
                {
                    sbResult.Append(Util.GetString(Row["AssayNo"]) + "+1.0" + @"\");
                }
                else
                {
                    sbResult.Append(Util.GetString(Row["AssayNo"]) + "+1.0");
                }
            }
            string varTst = "";
            // Tests are joined with backslashes and the trailing one is removed: rows 12 and 34
            // give "12+1.0\34+1.0".
            if (sbResult.ToString().EndsWith(@"\"))
                varTst = sbResult.ToString().Remove(sbResult.Length - 1);

            // The order record's date-time is a fixed string; only the header uses the current
            // time.
            sb.Append("O|1|" + ReqCode + isAdd + "||^^^1.0+" + varTst + "|R||20130415110157||||N||||" + isEmer + "||||||||||O\r\n");

            sb.Append("L|1|N\r\n");

        }
        else
        {
            sb = new StringBuilder();
            sb.Append("H|\\^&|||CALLARO||||||||LIS2-A|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
            sb.Append("P|1\r\n");
            // With no pending tests, the order is still sent, using the placeholder "0.0+1.0".
            sb.Append("O|1|" + ReqCode + isAdd + "||^^^1.0+0.0+1.0|R||20130415110157||||N||||" + isEmer + "||||||||||O\r\n");

            sb.Append("L|1|N\r\n");
            DataLog dl = new DataLog();
            dl.GeneralLog(sb.ToString());
        }
        new DataLog() { strPrefix = "order" }.GeneralLog(sb.ToString());
        this.isTransfer = true;
        // Only ENQ is written here; HandleClientComm sends the lines on the reads that follow.
        write_To_Port(Convert.ToChar(ENQ).ToString());
    }

    /*Explanation about computeCheckSum: Add the byte value of each character of the string starting from the STX until the ETX (inclusive). 
    Note that the ETX itself is a character (byte 0x03). Along with the sums, add 3. In 0102-Test, the result would be 0 x 02 + M + E + T+ C + L + E + 
    A + R + 0 x 03 + 0 x 03 Then add 0 x 03’s again because 3 extra needs to be added along with the 0 x 02 + 0 x 03’s. 
    Then with the sum provided, do a modulus operation (%) with 256. 
    The result will be greater than 0. Convert that value to hex and the result would be the checksum.*/
    public string computeCheckSum(string frame)
    {
        // Sums character codes after the last STX up to the first ETX or ETB inclusive, adds 3,
        // and returns the sum mod 256 as two upper-case hex digits. HandleClientComm passes the
        // number and line without STX or ETX, so every character counts: "1A" gives 49 + 65 + 3 =
        // 117, returned as "75".
        string returnValue = "00";
        int sum = 0;
        bool isEtx = false;
        for (int i = 0; i < frame.Length; i++)
        {
            int lineChar = Convert.ToInt32(frame[i]);
            switch (lineChar)
            {
                case STX: { sum = 0; } break;
                case ETX: { sum += lineChar; isEtx = true; } break;
                case ETB: { sum += lineChar; isEtx = true; } break;
                default: sum += lineChar; break;
            }
            if (isEtx) { break; }
        }
        sum += 3;
        if (sum > 0)
        {
            returnValue = Convert.ToString((sum % 256), 16).ToUpper();
        }
        return (returnValue.Length == 1) ? "0" + returnValue : returnValue;
    }
    private void StoreMessage(string Rec_Message)
    {
        string[] _Entire = Rec_Message.Split(new char[] { '\x000d' });
    }
    private void _saveMessage(string Rec_Message)
    {
        // Logs the message and shows it on the display.
        dl.GeneralLog(Rec_Message);
        GlobalData.DisplayData(Rec_Message);
    }
    #endregion

}
