/*
 * Runs a TCP server that receives hex-framed instrument messages, acknowledges them and stores
 * patient and QC results. load reads the machine setting, starts the listener thread and loads
 * mac_machinemaster, which Insert uses to map QC machine codes to machine ids. Each accepted
 * connection gets its own HandleClientComm thread, which turns reads into hex text and sends an
 * acknowledgement byte for some chunks. It gathers chunks until a message beginning with 05 and
 * ending with 04 is complete, then passes it to Insert. Insert converts the hex back to text,
 * strips frame characters, parses O, R and M records and writes rows through Mac_Observation.
 */
using System;
using System.Data;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Data.OleDb;

public class CentreLinkResultTallara
{
    private TcpListener tcpListener;
    private Thread listenThread;
    private ASCIIEncoding encoder;
    /// <summary>
    /// client and clientStream are replaced by each accepted connection, so sendMsg writes to the
    /// most recently accepted client.
    /// </summary>
    private NetworkStream clientStream;
    private TcpClient client;

    DataLog dl = new DataLog();
    string msg = "";
    string rec_msg = "";
    string Machine = "";
    DataLog dlMsgLog = new DataLog();
    string LastMsg = "";
    DataTable dtList = new DataTable();
    DataTable dtMachineMaster = new DataTable();
    public void load()
    {
        try
        {
            // encoder is created here, before any connection thread exists, because
            // HandleClientComm and sendAck all use this one instance.
            encoder = new ASCIIEncoding();
            Machine = Util.getApp("Machine");
            dlMsgLog.strPrefix = "Error";
            tcpListener = new TcpListener(System.Net.IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now);
            // A failure loading the machine master is only logged and leaves dtMachineMaster
            // empty, so no QC row finds a match; other failures in load are logged and rethrown.
            try
            {
               dtMachineMaster = Util.getDT("SELECT * FROM mac_machinemaster WHERE MachineCode<>'' ;");

            }
            catch (Exception E)
            {
                dlMsgLog.GeneralLog("MachineMaster Load Error " + E.Message);
            }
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
            //blocks until a client has connected to the server
            client = tcpListener.AcceptTcpClient();
            //create a thread to handle communication 
            //with connected client
            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            clientThread.Start(client);
            clientStream = client.GetStream();
            if (client.Connected)
            {
                GlobalData.DisplayData("COnnected");
            }
            else
            {
                ListenForClients();
            }
        }
    }

    /// <summary>
    /// Reads until the peer closes or a read fails. Each chunk becomes hex text and is appended,
    /// space-separated, to the local msg. That local shadows the field msg, so Insert's reset of
    /// the field does not touch it.
    /// </summary>
    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        NetworkStream clientStream = tcpClient.GetStream();
        string msg = "";

        // The first read uses a buffer of ReceiveBufferSize bytes; every later read uses a new
        // 4096-byte buffer.
        byte[] message = new byte[tcpClient.ReceiveBufferSize];
        while (true)
        {
            int bytesRead = 0;
            try
            {
                //blocks until a client sends a message
                bytesRead = clientStream.Read(message, 0, message.Length);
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
            else
            {
                try
                {
                    System.Diagnostics.Debug.WriteLine(encoder.GetString(message, 0, bytesRead));
                    // The whole buffer is converted, not just bytesRead bytes, and the hex text is
                    // cut at the first '00', so the zero-filled tail of the buffer is dropped;
                    // with no '00' the full text is kept.
                    string tmpRcvStr = Util.ByteArrayToHexString(message);
                    int index = tmpRcvStr.IndexOf("00");
                    if (index == -1)
                        index = tmpRcvStr.Length;
                    tmpRcvStr = tmpRcvStr.Substring(0, index).Trim();
                    rec_msg = tmpRcvStr;
                    message = new byte[4096];
                    GlobalData.DisplayData(tmpRcvStr);
                    GlobalData.DisplayDataReading(Util.HexString2Ascii(tmpRcvStr));
                    LastMsg = rec_msg;

                    if (LastMsg == "06")
                    {
                        LastMsg = "";
                    }

                    // A single 06 byte goes back on this connection's own stream when a chunk
                    // starts with 05 or ends with 0A; other chunks get no reply.
                    if (tmpRcvStr.StartsWith("05") || tmpRcvStr.EndsWith("0A"))
                    {
                        dl.strPrefix = "log";
                        sendAck(clientStream);
                    }

                    msg = msg + " " + tmpRcvStr;
                    msg = msg.Trim();
                    // Gathered text that does not begin with 05 is discarded. A chunk starting
                    // with 05 followed by a later chunk ending with 04 is joined into one string
                    // that goes to Insert.
                    if (!msg.StartsWith("05"))
                    {
                        msg = "";
                    }
                    if (msg.StartsWith("05") && msg.EndsWith("04"))
                    {
                        dl.strPrefix = "HEX";
                        Insert(msg);
                        msg = "";
                    }
                }
                catch(Exception ex)
                {
                    // A failure while handling one chunk is logged, and the loop keeps reading the
                    // connection.
                    DataLog dl = new DataLog();
                    dl.GeneralLog(ex.Message);
                }

            }
        }
    }
    /// <summary>
    /// Writes the character with code 6, one ASCII byte, to the given stream without flushing.
    /// </summary>
    private void sendAck(NetworkStream stream)
    {
        byte[] Senddata = encoder.GetBytes(Convert.ToChar(6).ToString());
        stream.Write(Senddata, 0, Senddata.Length);
    }
    private void sendMsg(string _msg)
    {
        byte[] Senddata = encoder.GetBytes(_msg);
        client.GetStream().Write(Senddata, 0, Senddata.Length);
        client.GetStream().Flush();
    }
    public void Insert(string Data)
    {

        msg = "";
        try
        {
            // Every '05' and '04' substring of the hex text is removed, not only the first and
            // last, before the rest is converted to ASCII.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] allInsString = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < allInsString.Length - 1; i++)
            {
                // Each line except the last loses its first two and last three characters, so a
                // 10-character line keeps characters 2 to 6. A line shorter than 5 characters
                // makes Substring throw; the outer catch logs it and nothing from this message is
                // stored.
                Data += allInsString[i].Substring(2, allInsString[i].Length - 5);
            }
            // The trimmed lines are joined, then split again on carriage return, and the loop
            // skips the last element.
            allInsString = Data.Split(new char[] { '\r' });

            string LabNo = "";
            Machine = Util.getApp("Machine");
            Mac_Observation obs = new Mac_Observation();
            string datetime = string.Empty;
            for (int i = 0; i < allInsString.Length - 1; i++)
            {
                try
                {
                    if (allInsString[i].StartsWith("O|"))
                    {
                        // The LabNo from field 2 of an O record applies to every R record after
                        // it, until the next O record.
                        LabNo = allInsString[i].Split(new char[] { '|' })[2].Trim();
                    }
                    else if (allInsString[i].StartsWith("R|"))
                    {

                        // Example: R|1|^^^GLU|5.2^mmol gives Code GLU, the fourth '^' part of
                        // field 2, and Reading 5.2 from field 3.
                        string Code = allInsString[i].Split(new char[] { '|' })[2].Split(new char[] { '^' })[3].Trim();
                        string Reading = allInsString[i].Split(new char[] { '|' })[3].Split(new char[] { '^' })[0].Trim();
                        obs.LabNo = LabNo;
                        obs.Param = Machine + "_" + Code;
                        obs.Machine = Machine;
                        obs.Reading = Reading;
                        // Rows are added only when an O record has set LabNo and the reading is
                        // not '----'.
                        if (LabNo != "")
                        {
                            if (obs.Reading != "----")
                            {
                                obs.AddRecord();
                            }
                        }
                    }
                    else if (allInsString[i].StartsWith("M|"))
                    {
                        // M records containing QC take the lab number and machine code from field
                        // 3. The machine code is looked up in dtMachineMaster, the last matching
                        // row wins, and Param is built from that id and field 4. With no match
                        // Param stays empty and the row is skipped.
                        if (allInsString[i].Contains("QC"))
                        {
                            string MachineCode = allInsString[i].Split(new char[] { '|' })[3].Split(new char[] { '^' })[1].Trim();
                            obs.LabNo = allInsString[i].Split(new char[] { '|' })[3].Split(new char[] { '^' })[0].Trim();
                            obs.Machine = "";
                            obs.Param = "";
                            for (int K = 0; K < dtMachineMaster.Rows.Count; K++)
                            {
                                if (dtMachineMaster.Rows[K]["MachineCode"].ToString() == MachineCode)
                                {
                                    obs.Machine = dtMachineMaster.Rows[K]["MACHINEID"].ToString().Trim();
                                    obs.Param = dtMachineMaster.Rows[K]["MACHINEID"].ToString().Trim() + "_" + allInsString[i].Split(new char[] { '|' })[4].Trim();
                                }
                            }
                            obs.Reading = allInsString[i].Split(new char[] { '|' })[5].Split(new char[] { '^' })[0].Trim();

                            if (obs.Param != "")
                            {
                                obs.AddRecord();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failing line is shown and skipped, and the remaining lines are still
                    // parsed.
                    GlobalData.DisplayData("Exception_Insert " + e.Message);
                }
            }

            if (obs.dtRecord.Rows.Count > 0)
            {
                obs.Insert();
                obs.dtRecord.Clear();
            }
        }
        catch (Exception ex)
        {
            DataLog dlLog = new DataLog();
            dlLog.GeneralLog(ex.Message);
        }
    }
    public void closeCon()
    {
        listenThread.Abort();
        tcpListener.Stop();
    }




}
