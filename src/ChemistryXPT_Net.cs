/*
 * Runs a TCP server for an analyser that uses ASTM-style framing; ListenForClients gives each
 * accepted connection its own thread in HandleClientComm. Incoming text is kept as hex,
 * acknowledged when it begins with ENQ or ends with LF, and gathered in msg from ENQ to EOT before
 * Insert parses the records. Results become Mac_Observation rows, and a query leads
 * sendMachineParam to build an order and send ENQ. Later ACKs then pull the order out in chunks of
 * up to 240 characters, each sent as a numbered frame, and EOT ends the transfer.
 */
using DataServer;
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Data;
using System.Threading;
using System.Diagnostics;
using MySql.Data.MySqlClient;

public class ChemistryXPT_Net
{

    /// <summary>
    /// [ThreadStatic] fields start as null, false or 0 on every client thread; string concatenation
    /// treats a null msg as empty.
    /// </summary>
    [ThreadStatic]
    private static string msg;
    private string Machine = "";
    [ThreadStatic]
    private static bool isTransfer;
    string _RequestCode = "";
    [ThreadStatic]
    private static string sendData;
    [ThreadStatic]
    private static int Prefix;
    string LastMsg = "";
    [ThreadStatic]
    private static string rec_msg;
    DataTable dtList = new DataTable();
    TcpListener tcpListener;
    Thread listenThread;
    ASCIIEncoding encoder;
    /// <summary>
    /// client is the last accepted connection; clientStream, like the message buffer and the
    /// order transfer state, is kept per client thread, so replies go to the instrument that sent.
    /// </summary>
    TcpClient client;
    [ThreadStatic]
    private static NetworkStream clientStream;
    DataLog dlll = new DataLog();
    DataLog dl = new DataLog();
    
    public void load()
    {
        try
        {
            
            Machine = Util.getApp("Machine");
            dlll.strPrefix = "Trace";
            // Listens on every local address at the configured PortNo; the listener is started on
            // listenThread, not here.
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

   

    private void ListenForClients()
    {
        tcpListener.Start();
        while (true)
        {
            // Each accept overwrites the client field; the handler works only with the object
            // passed to it.
            client = tcpListener.AcceptTcpClient();
            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            clientThread.Start(client);
        }
    }

    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;


        clientStream = tcpClient.GetStream();
        
        byte[] message = new byte[tcpClient.ReceiveBufferSize];
        while (true)
        {

            int bytesRead = 0;

            try
            {
                bytesRead = clientStream.Read(message, 0, 4096);
            }
            catch
            {
                // A read error or a zero-byte read (the peer has closed) ends this client's
                // thread.
                return;
            }
            if (bytesRead == 0)
            {
                return;
            }

            try
            {
                encoder = new ASCIIEncoding();

                Debug.WriteLine(encoder.GetString(message, 0, bytesRead));

                // Cuts the hex text at the first "00", since a new buffer is zero-filled after
                // each read and the received bytes end there.
                string hexString = Util.ByteArrayToHexString(message);
                int index = hexString.IndexOf("00");
                if (index == -1)
                {
                    index = hexString.Length;
                }
                hexString = hexString.Substring(0, index).Trim();
                message = new byte[4096];
                GlobalData.DisplayData(hexString);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(hexString));
                rec_msg = hexString;
                dlll.GeneralLog(DateTime.Now + " XPT:".PadLeft(15, ' ') + Util.HexString2Ascii(hexString));
                // While an order is being sent, an ACK releases the next chunk. E.g. with 300
                // characters left, the first ACK sends frame 1 with 240 characters ending in ETB
                // (23), the second sends frame 2 with the last 60 ending in ETX, and the third
                // sends EOT. Any reply other than ACK aborts with EOT.
                if (isTransfer)
                {
                    if (rec_msg == "06")
                    {
                        if (sendData.Length == 0)
                        {
                            sendMsg(clientStream, Convert.ToChar(4).ToString());
                            isTransfer = false;
                            dtList = new DataTable();
                            LastMsg = "";
                        }
                        else if (sendData.Length > 240)
                        {
                            string DataBlock = Prefix + "" + sendData.Substring(0, 240);
                            Prefix++;
                            if (Prefix > 7)
                                Prefix = 0;

                            sendData = sendData.Substring(240);

                            DataBlock = Convert.ToChar(2) + DataBlock + Convert.ToChar(23);
                            // The checksum covers STX through ETB, and CR LF follows it.
                            DataBlock = DataBlock + Util.computeCheckSum(DataBlock) + "" + "\r\n";
                            sendMsg(clientStream, DataBlock);
                        }
                        else
                        {
                            string DataBlock = Prefix + "" + sendData;
                            Prefix++;
                            if (Prefix > 7)
                                Prefix = 0;

                            DataBlock = Convert.ToChar(2) + DataBlock + Convert.ToChar(3);
                            DataBlock = DataBlock + Util.computeCheckSum(DataBlock) + "" + "\r\n";
                            sendMsg(clientStream, DataBlock);
                            sendData = "";
                        }
                    }
                    else
                    {
                        sendMsg(clientStream, Convert.ToChar(4).ToString());
                        isTransfer = false;
                        sendData = "";
                        Prefix = 1;
                        LastMsg = "";
                    }
                }
                LastMsg = rec_msg;
                if (LastMsg == "06")
                    LastMsg = "";

                // Acknowledges chunks that start with ENQ or end with LF, which is the end of a
                // frame.
                if (hexString.StartsWith("05") || hexString.EndsWith("0A"))
                {
                    sendAck(clientStream);

                }
                msg = msg + " " + hexString;
                msg = msg.Trim();
                // Only text that begins with ENQ is kept; e.g. a lone "06" clears the buffer.
                if (!msg.StartsWith("05")) { msg = ""; }

                if (msg.StartsWith("05") && msg.EndsWith("04"))
                {

                    DataLog dl1 = new DataLog();
                    dl1.strPrefix = "Hexdata";
                    dl1.GeneralLog(msg);
                    Insert(msg);
                    msg = "";
                }

            }
            catch (Exception ex)
            {
                DataLog dl = new DataLog();
                dl.GeneralLog(ex.Message);
            }

        }
    }

    private void sendAck(NetworkStream clientStream)
    {
        dlll.GeneralLog(DateTime.Now + " Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] buffer = encoder.GetBytes(Convert.ToChar(6).ToString());
        clientStream.Write(buffer, 0, buffer.Length);
    }

    private void sendMsg(NetworkStream clientStream, string msg)
    {
        GlobalData.DisplayDataReading(msg);
        dlll.GeneralLog(DateTime.Now + " Host:".PadLeft(15, ' ') + msg);
        byte[] buffer = encoder.GetBytes(msg);
        clientStream.Write(buffer, 0, buffer.Length);
    }

    public void Insert(string Data)
    {
        msg = "";

        try
        {
            // Removes the ENQ, STX, ETX, EOT and LF codes from the hex text, converts it to ASCII,
            // and splits records on CR.
            Data = Data.Replace("05", "").Replace("02", "").Replace("03", "").Replace("04", "").Replace("0A", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] Lines = Data.Split('\r');
            string LabNo = "";
            Machine = Util.getApp("Machine");
            Mac_Observation obs = new Mac_Observation();
            // The first and last CR-separated pieces are not examined.
            for (int i = 1; i < Lines.Length - 1; i++)
            {
                // An error in one record is swallowed, so the remaining records are still read.
                try
                {
                    if (Lines[i].StartsWith("O|"))
                    {
                        // The lab number is the first ^-component of the O record's third field.
                        LabNo = Lines[i].Split('|')[2].Split('^')[0].Trim();
                        continue;
                    }

                    if (Lines[i].StartsWith("R|"))
                    {
                        string Param = Lines[i].Split('|')[2].Split('^')[3].Trim();

                        string Reading = Lines[i].Split('|')[3];
                        obs.LabNo = LabNo;
                        obs.Param = Machine + "_" + Param;
                        obs.Machine = Machine;
                        obs.Reading = Reading;
                        // Results are stored only after an O record has supplied a lab number, and
                        // only when the reading is not "----".
                        if (LabNo != "") { if (obs.Reading != "----") { obs.AddRecord(); } }

                        continue;
                    }

                    if (Lines[i].StartsWith("Q|"))
                    {
                        // The whole third field is passed on, and sendMachineParam splits it on
                        // '^'.
                        LabNo = Lines[i].Split('|')[2].Trim();
                        sendMachineParam(LabNo.Trim());
                        break;
                    }



                }
                catch (Exception)
                {

                }
            }

            if (obs.dtRecord.Rows.Count > 0) { obs.Insert(); }

        }
        catch (Exception ex)
        {
            GlobalData.DisplayData("InsertSection: " + ex.ToString());
        }

    }

    public void sendMachineParam(string RequestCode)
    {
        _RequestCode = RequestCode;
        // RequestCode needs at least four ^-components; e.g. "^S123^R1^A" gives sampleid "S123",
        // reqCode "R1" and Suffix "A". With fewer, an IndexOutOfRangeException is thrown and
        // swallowed by Insert's per-record catch.
        string sampleid = RequestCode.Split('^')[1].Trim();
        string reqCode = RequestCode.Split('^')[2].Trim();
        string Suffix = RequestCode.Split('^')[3].Trim();

        // Only sampleid is passed to select_MachineOrder, escaped with MySqlHelper.EscapeString.
        DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine) + "','" + MySqlHelper.EscapeString(sampleid) + "','') ");

        StringBuilder sb = new StringBuilder();
        StringBuilder sbt = new StringBuilder();
        string PatientName = "";
        string PatientID = "";
        string Age = "";
        string DOB = "";
        string Gender = "";
        for (int i = 0; i < dt.Rows.Count; i++)
        {
            // Every assay except the last gets a trailing '\' separator, e.g. rows 7 and 9 give
            // "^^^7\^^^9".
            if (!(dt.Rows.Count - 1 == i))
            {
                sbt.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "\\");

            }
            else sbt.Append("^^^" + dt.Rows[i]["AssayNo"].ToString());

            PatientName = dt.Rows[i]["Pname"].ToString();
            PatientID = dt.Rows[i]["PatientID"].ToString();
            // The date of birth is derived from the age; e.g. Age "34Y" becomes 34, and DOB is
            // today's date moved back 34 years, in yyyyMMdd. The last row's patient values are the
            // ones used.
            Age = dt.Rows[i]["Age"].ToString().Replace("Y", "").Trim();
            DateTime dtx = DateTime.Now;
            dtx = dtx.AddYears(Util.GetInt(Age) * -1);
            DOB = dtx.ToString("yyyyMMdd");
            Gender = dt.Rows[i]["Gender"].ToString();
        }

        // Records end in CR only; the whole message is one string that the ACK handling cuts into
        // 240-character chunks.
        sb.Append("H|\\^&|||LIS_ID|||||UIW_LIS||P|1\r");
        sb.Append("P|1|" + PatientID + "|||^" + PatientName + "^||" + DOB + "|" + Gender + "|||||201||||||||||||\r");
        sb.Append("O|1|" + sampleid + "||" + sbt.ToString() + "|R|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||||N||||Serum||||||||||Q\r");
        sb.Append("L|1|N\r");


        sendData = sb.ToString();
        new DataLog() { strPrefix = "Order" }.GeneralLog(sendData);
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        // Only ENQ is sent here; the data frames follow as the instrument sends ACKs. clientStream
        // is the current thread's stream, so this must run on the client thread, as it does when
        // called from Insert.
        sendMsg(clientStream, Convert.ToChar(5).ToString());
    }

    public void closeCon()
    {
        // Stops accepting new connections; client threads that are already running are left as
        // they are.
        listenThread.Abort();
        tcpListener.Stop();
    }
}
