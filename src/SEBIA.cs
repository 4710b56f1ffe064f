/*
 * Runs a TCP server that accepts any number of client connections, each on its own thread, and
 * stores the parsed results through Mac_Observation. Incoming bytes become hex text, which is
 * gathered per connection until a block opens with 02 and closes with 03 or 04; insert then cuts
 * fixed-width fields out of the decoded text. All connection threads share the reply stream, the
 * encoder and the outgoing-frame state, so that work runs under one lock. load must be called
 * first, since it starts the listener thread.
 */
using System;
using System.Text;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;
using System.Diagnostics;

public class SEBIA
{
    private TcpListener tcpListener;
    private Thread listenThread;
    /// <summary>
    /// Stream of whichever connection most recently received data. Every reply goes out on it, so
    /// it is only assigned and used inside the lock.
    /// </summary>
    private NetworkStream clientStream;
    //网络流
    private ASCIIEncoding encoder;
    /// <summary>
    /// ASCII control bytes used to frame the outgoing record transfer and to compute its checksum.
    /// </summary>
    public const byte ENQ = 0x05;
    public const byte ACK = 0x06;
    public const byte NAK = 0x15;
    public const byte EOT = 0x04;
    public const byte ETX = 0x03;
    public const byte ETB = 0x17;
    public const byte STX = 0X02;
    public const byte NEWLINE = 0X0A;
    String hexData = "";
    public static byte[] ACK_BUFF = new byte[] { ACK };
    public static byte[] ENQ_BUFF = new byte[] { ENQ };
    public static byte[] NAK_BUFF = new byte[] { NAK };
    public static byte[] EOT_BUFF = new byte[] { EOT };

    DataLog dl = new DataLog();
    /// <summary>
    /// Guards the instance fields that connection threads share: clientStream, encoder, sb,
    /// startIndex, isTransfer and hexData.
    /// </summary>
    private readonly object syncRoot = new object();
    String MSG = "";
    String ReqCode = "";
    /// <summary>
    /// Index of the next line of sb to send while isTransfer is set. It is reset to 0 when the
    /// transfer ends.
    /// </summary>
    int startIndex = 0;
    /// <summary>
    /// Outgoing text, one record per '\n'-separated line.
    /// </summary>
    StringBuilder sb = new StringBuilder();
    bool isTransfer = false;
    string isEOT = "0";
    string MachineID = "";
    /// <summary>
    /// Reads the Machine and PortNo settings, then starts ListenForClients on a background thread
    /// so this call returns at once. Errors are logged and rethrown.
    /// </summary>
    public void load()
    {
        try
        {
            MachineID = Util.getApp("Machine");
            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now.ToString());
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
            throw ex;
        }
    }
    //监听客户端是否有连接
    private void ListenForClients()
    {
        tcpListener.Start();
        // Accepts connections forever and gives each one its own thread running HandleClientComm.
        while (true)
        {
            //线程处于阻塞状态直到client连接
            TcpClient client = this.tcpListener.AcceptTcpClient();
            //客户端线程
            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            clientThread.Start(client);
        }
    }
    public void closeCon()
    {
        listenThread.Abort();
        tcpListener.Stop();
    }
    /// TCP连接线程
    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        NetworkStream stream = tcpClient.GetStream();
        // Each connection keeps its own MSG accumulator, so partial blocks from different clients
        // are never mixed.
        String MSG = "";
        byte[] message = new byte[150];
        DataLog dl1 = new DataLog();
        dl1.strPrefix = "TCPDATA";
        dl1.GeneralLog(message.ToString());
        dl1.GeneralLog("DATA:" + Util.ByteArrayToHexString(message));
        while (true)
        {
            int bytesRead = 0;
            // A fresh zero-filled buffer on every read matters here: the whole 150 bytes are
            // converted to hex below, and the zero tail is what gets cut off.
            message = new byte[150];
            try
            {
                bytesRead = stream.Read(message, 0, 150);
            }
            catch
            {
                //a socket error has occurred

                break;
            }
            if (bytesRead == 0)
            {
                //the client has disconnected from the server

                break;
            }
            lock (syncRoot)
            {
            clientStream = stream;
            encoder = new ASCIIEncoding();
            Debug.WriteLine(encoder.GetString(message, 0, bytesRead));
            string hexString = Util.ByteArrayToHexString(message);
            // Cuts the hex text at the first "00", which drops the zero padding past bytesRead. A
            // genuine 00 byte in the data also ends the chunk at that point.
            int a = hexString.IndexOf("00");
            if (a == -1)
            {
                a = hexString.Length;
            }
            hexString = hexString.Substring(0, a).Trim();
            // While a transfer is active, every chunk received is taken as the prompt for the next
            // outgoing frame, whatever it contains.
            if (isTransfer)
            {
                // Example: sb "A\nB\n" splits into "A", "B" and a trailing empty entry, so the
                // length is 3. startIndex 0 sends frame 1 with A, startIndex 1 sends frame 2 with
                // B, and at 2 EOT is sent and the state resets.
                String[] str = sb.ToString().Split('\n');

                if (startIndex == str.Length - 1)
                {
                    hexData = Convert.ToChar(EOT).ToString();
                    startIndex = 0;
                    isTransfer = false;
                    sb = new StringBuilder();
                }
                else
                {
                    hexData = (startIndex + 1).ToString() + str[startIndex];

                    // Frame layout is STX, frame number, line, ETX, a two-digit checksum of the
                    // number plus the line, then CR LF. The frame number is startIndex + 1 and is
                    // not wrapped.
                    hexData = Convert.ToChar(STX).ToString() + "" + (startIndex + 1).ToString() +
                        "" + str[startIndex] +
                        "" + Convert.ToChar(ETX).ToString() +
                        "" + computeCheckSum((startIndex + 1).ToString() + ""
                        + str[startIndex]) + "\r\n";
                    startIndex++;
                }
                write_To_Port(hexData);

            }


            GlobalData.DisplayDataReading(Util.HexString2Ascii(hexString));
            // Chunks are joined with single spaces, so MSG reads as one continuous hex text across
            // reads.
            MSG = MSG + " " + hexString;
            MSG = MSG.Trim();
            DataLog dl2 = new DataLog();
            dl2.strPrefix = "DATA";
            dl2.GeneralLog(MSG);
            // Anything that does not open with 02 is discarded and answered with 02 06 03. This
            // keeps the accumulator holding only blocks that began with 02.
            if (!MSG.StartsWith("02"))
            {
                dl2.strPrefix = "Not02";
                dl2.GeneralLog(MSG);
                MSG = "";
                write_To_Port(Util.HexString2Ascii("02 06 03"));
            }
            // A block ending in 03 or in 04 is complete: it is stored, acknowledged with 02 06 03,
            // and the accumulator is cleared for the next block.
            if (MSG.StartsWith("02") && MSG.EndsWith("03"))
            {
                dl2.strPrefix = "02-03";
                dl2.GeneralLog("->" + MSG);
                insert(MSG);
                write_To_Port(Util.HexString2Ascii("02 06 03"));
                MSG = "";
            }
            if (MSG.StartsWith("02") && MSG.EndsWith("04"))
            {
                dl2.strPrefix = "02-04";
                dl2.GeneralLog("->" + MSG);
                insert(MSG);
                write_To_Port(Util.HexString2Ascii("02 06 03"));
                MSG = "";
            }
            }
        }
        tcpClient.Close();
    }
    /// <summary>
    /// Sends the text as ASCII on the shared clientStream. It needs encoder and clientStream to be
    /// set, which HandleClientComm does before any call. Write failures are logged, not thrown.
    /// </summary>
    private void write_To_Port(string hexData)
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
        finally
        {
            clientStream.Flush();
        }
    }
    /// 保存数据库
    private void insert(string Data)
    {
        try
        {
            Mac_Observation objMac = new Mac_Observation();
            // Splits the hex text at each "04", so several records received in one block are
            // parsed one at a time.
            string[] strs = Regex.Split(Data, "04");
            for (int j = 0; j < strs.Length; j++)
            {
                // Segments of 267 hex characters or fewer are skipped. After decoding, records
                // shorter than 417 characters are skipped as well, because the result area ends at
                // 417.
                if (strs[j].Length > 267)
                {
                    Data = Util.HexString2Ascii(strs[j]);
                    if (Data.Length < 417)
                    {
                        continue;
                    }
                    objMac.Machine = MachineID;
                    DataLog dl1 = new DataLog();
                    dl1.GeneralLog(Data);
                    // Fixed-width layout: the lab number sits in characters 6 to 20, ten
                    // 10-character parameter names start at 267, and ten 5-character readings
                    // start at 367.
                    string strLabNo = Data.Substring(6, 15).Trim();

                    objMac.LabNo = strLabNo;
                    string param = Data.Substring(267, 100);
                    string result = Data.Substring(367, 50);

                    // z advances by 10 per pass (z += 9 plus the loop's z++) and k by 5, which
                    // pairs name i with reading i. With z 0 and k 0 it reads name 0-9 and reading
                    // 367-371; with z 10 and k 5 it reads name 10-19 and reading 372-376. Ten
                    // passes cover the 100-character area.
                    for (int k = 0, z = 0; z < param.Length; z++)
                    {
                        string strParam = param.Substring(z, 10).Trim();

                        objMac.Param = strParam.Trim();
                        // A blank name slot produces no row.
                        if (objMac.Param != "")
                        {
                            objMac.Reading = Data.Substring(367 + k, 5);

                            // Numeric readings are normalised through GetDecimal; all other
                            // readings are stored as sent.
                            if (Util.isNumeric(objMac.Reading))
                            {
                                objMac.Reading = Util.GetDecimal(objMac.Reading).ToString();
                            }
                            objMac.AddRecord();
                        }
                        z += 9;
                        k += 5;
                    }
                }
            }

            // All rows of the block are written in one Insert call. An exception anywhere above
            // skips the insert for the whole block and is only logged.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
        }
    }
    public void Order()
    {

    }

    /// <summary>
    /// Sums the character codes. STX resets the sum, and ETX or ETB is added and ends the scan.
    /// Then 3 is added, which equals ETX's code; the caller here leaves ETX out of the text it
    /// passes. The result is the sum mod 256 as two upper-case hex digits. Example: "1A" gives 49 +
    /// 65 + 3 = 117 = 0x75, so the result is "75".
    /// </summary>
    public string computeCheckSum(String frame)
    {
        string b = "00";
        int check = 0;
        bool isStx = false;
        for (int i = 0; i < frame.Length; i++)
        {
            int c = Convert.ToInt32(frame[i]);

            switch (c)
            {
                case STX:
                    check = 0;
                    break;

                case ETX:
                    check += c;
                    isStx = true;
                    break;

                case ETB:
                    check += c;
                    isStx = true;
                    break;

                default:
                    check += c;
                    break;
            }

            if (isStx)
            {
                break;
            }
        }
        check += 3;
        if (check > 0)
        {
            b = Convert.ToString(check % 0x100, 16);
            b = b.ToUpper();
        }
        // Pads single-digit values, so 0x0A becomes "0A".
        return (b.Length == 1) ? ("0" + b) : b;
    }
}
