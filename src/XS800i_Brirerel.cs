/*
 * Runs a TCP server that takes instrument messages from any number of clients, one thread each,
 * and stores their results. load starts a thread that accepts connections and hands each to
 * HandleClientComm. HandleClientComm turns each read into hex text, shows it, acknowledges it and
 * builds up a message. Each complete message goes to Insert under a shared lock, which parses
 * order and result rows into Mac_Observation records.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO.Ports;
using System.Diagnostics;


public class XS800i_Brirerel
{
    TcpListener tcpListener;
    Thread listenThread;
    ASCIIEncoding encoder;
    DataLog dl = new DataLog();
    string msg = "";
    /// <summary>
    /// Only one client thread at a time can run Insert, so messages are parsed and stored one after
    /// another.
    /// </summary>
    private readonly object insertLock = new object();
    string Machine = "";

    public void load()
    {
        try
        {
            Machine = Util.getApp("Machine");
            // Listens on every local interface, on the port given by the PortNo setting.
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
            // Each client gets its own thread and message buffer; they share encoder and store one at a time.
            TcpClient client = tcpListener.AcceptTcpClient();
            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            clientThread.Start(client);
        }
    }
    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        NetworkStream clientStream = tcpClient.GetStream();
        string Data = "";
        // Holds this connection's hex text. It lives only in this thread, unlike the field of the
        // same name that Insert clears.
        string msg = "";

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
                return;
            }
            if (bytesRead == 0)
            {
                //the client has disconnected from the server
                return;
            }
            try
            {
                //message has successfully been received

                encoder = new ASCIIEncoding();
                Debug.WriteLine(encoder.GetString(message, 0, bytesRead));
                // The whole 4096-byte buffer is converted, and the text is then cut at the first
                // "00"; a fresh buffer is made below for the next read.
                string strData = Util.ByteArrayToHexString(message);
                int count = strData.IndexOf("00");
                if (count == -1)
                    count = strData.Length;
                strData = strData.Substring(0, count).Trim();
                message = new byte[4096];

                GlobalData.DisplayData(strData); //Send to UI
                GlobalData.DisplayDataReading(Util.HexString2Ascii(strData));
                // Every read is acknowledged, whether or not it completes a message.
                sendAck(clientStream);

                msg = msg + " " + strData;
                msg = msg.Trim();
                // A message is complete once it begins with 'H' (48) and ends with "N\r" (4E 0D);
                // text that does not begin with 'H' is dropped.
                if (msg.StartsWith("48") && msg.EndsWith("4E 0D"))
                {
                    lock (insertLock) Insert(msg);
                    msg = "";
                }
                else if (!msg.StartsWith("48"))
                {
                    msg = "";
                }
            }
            catch (Exception ex)
            {
                GlobalData.DisplayData(ex.GetBaseException().ToString());
            }
        }
    }

    private void sendAck(NetworkStream clientStream)
    {
        byte[] arrAck = encoder.GetBytes(Convert.ToChar(6).ToString());
        clientStream.Write(arrAck, 0, arrAck.Length);
    }

    public void Insert(string Data)
    {
        msg = "";
        try
        {
            // Removes the hex codes of these control bytes, so only record text and carriage
            // returns remain for the ASCII conversion.
            Data = Data.Replace("05", "").Replace("02", "").Replace("03", "").Replace("04", "").Replace("0A", "").Trim();

            Data = Util.HexString2Ascii(Data);
            string[] rowArr = Data.Split('\r');
            string strLabID = "";

            Machine = Util.getApp("Machine");

            Mac_Observation objMac = new Mac_Observation();
            // The text after the last carriage return is skipped. For example,
            // "H|..\rO|..\rR|..\r" splits into four parts, and the loop reads the first three.
            for (int i = 0; i < rowArr.Length - 1; i++)
            {
                string param = "";
                string reading = "";
                // A row without the expected fields throws and is skipped without logging.
                try
                {
                    // An order row sets the lab number for every later result row until the next
                    // order row. For example, "O|1||^^12345" gives field 3 "^^12345", and its
                    // component 2 is "12345".
                    if (rowArr[i].Contains("O|"))
                    {
                        strLabID = rowArr[i].Split('|')[3].Split('^')[2].Trim();
                    }
                    else if (rowArr[i].Contains("R|"))
                    {
                        // For "R|1|^^^^WBC|7.5" the parameter is "WBC" and the reading is "7.5",
                        // stored as Machine_WBC.
                        param = rowArr[i].Split('|')[2].Split('^')[4].Trim();
                        reading = rowArr[i].Split('|')[3];
                        objMac.LabNo = strLabID;
                        objMac.Param = Machine + "_" + param;
                        objMac.Machine = Machine;
                        objMac.Reading = reading;
                        // A result is kept only when an order row came earlier in the message and
                        // the reading is not "----".
                        if (strLabID != "")
                        {
                            if (objMac.Reading != "----")
                                objMac.AddRecord();
                        }
                    }
                }
                catch (Exception) { }
            }
            // Storage runs once per message, and only when at least one result was added.
            if (objMac.dtRecord.Rows.Count > 0)
                objMac.Insert();

        }
        catch (Exception ex)
        {
            DataLog dlog = new DataLog();
            dlog.GeneralLog(ex.Message);
        }
    }

    public void closeCon()
    {
        // Ends the accept loop and then the listener; client threads that are already running are
        // left alone.
        listenThread.Abort();
        tcpListener.Stop();
    }
}
