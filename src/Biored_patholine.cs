/*
 * Accepts TCP connections on the PortNo port and gives each client a thread that acknowledges
 * every chunk and appends its hex text to one msg string. When msg starts with "05" and ends with
 * "04", Insert strips control codes, splits the text on CR, and stores one row per "4R|" record
 * under the lab number from the last "3O|" record. closeCon stops the accepting thread and then
 * the listener.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Diagnostics;

/// <summary>
/// TCP driver: listens on the PortNo setting and starts one thread per client; the chunks from
/// ENQ ("05") to EOT ("04") are parsed as one message.
/// </summary>
public class Biored_patholine
{
    #region Biored_patholine
    TcpListener tcpListener;
    Thread listenThread;
    /// <summary>
    /// Assigned on each chunk before sendAck runs, which relies on it being set.
    /// </summary>
    ASCIIEncoding encoder;


    public void load()
    {
        try
        {
            // To get Values from configuration file
            Machine = Util.getApp("Machine");
            // Listens on every local address; the listener itself is started on the new thread.
            tcpListener = new TcpListener(System.Net.IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();


            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now.ToString());
        }
        catch (Exception exp)
        {
            dl.GeneralLog(exp.Message);
            // Errors are logged and rethrown, so the caller sees a failed start.
            throw exp;
        }
    }

    DataLog dl = new DataLog();
    private void ListenForClients()
    {
        this.tcpListener.Start();

        // Loops until AcceptTcpClient throws, as it does once closeCon stops the listener.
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

    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        NetworkStream clientStream = tcpClient.GetStream();
        string wholeMsgString = "";
        // Reads take up to 4096 bytes, so longer transmissions arrive over several reads and are
        // joined in msg.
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
                //a socket error has occured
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

                byte[] received = new byte[bytesRead];
                Array.Copy(message, received, bytesRead);
                string data = Util.ByteArrayToHexString(received);
                // The hex text is cut at the first "00"; with no "00", the whole chunk is kept.
                int i = data.IndexOf("00");
                if (i == -1) i = data.Length;
                    data = data.Substring(0, i).Trim();

                GlobalData.DisplayData(data);//display input string.
                GlobalData.DisplayDataReading(Util.HexString2Ascii(data));//display input string.

                sendAck(clientStream);

                // msg is a single field shared by all client threads, so chunks from different
                // clients are appended to the same message.
                msg = msg + " " + data.Trim();
                msg = msg.Trim();

                // The chunks gathered from ENQ to EOT are parsed as one message.
                if (msg.StartsWith("05") && msg.EndsWith("04"))
                {
                    Insert(msg);
                }
            }
            catch (Exception exp)
            {
                GlobalData.DisplayData(exp.GetBaseException().ToString());

            }
        }
    }




    private void sendAck(NetworkStream clientStream)
    {
        // Sends the character with code 6 encoded as ASCII, one byte.
        byte[] data = encoder.GetBytes(
            Convert.ToChar(06).ToString()
            );


        clientStream.Write(data, 0, data.Length);
    }

    public void Insert(string Data)
    {
        // msg is cleared before parsing, so the next chunk from any client starts a new message.
        msg = "";

        try
        {
            // After the framing and line-feed codes are removed, records in the converted text are
            // separated only by CR.
            Data = Data.Replace("05", "").Replace("02", "").Replace("03", "").Replace("04","").Replace("0A","").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] param = System.Text.RegularExpressions.Regex.Split(Data, "\r");

            msg = "";
            string LabNo = "";
            Machine = Util.getApp("Machine");
            Mac_Observation objresult = new Mac_Observation();
            // The piece after the final CR is not read, so the last record counts only if a CR
            // follows it.
            for (int i = 0; i < param.Length-1; i++)
            {
                string label="";
                string testValue="";
                try
                {
                    // Records are matched with their leading digit, as the text reads once control
                    // codes are removed. For "3O|1|x|123", the lab number is field 3, "123".
                    if (param[i].StartsWith("3O|"))
                    {
                        LabNo = param[i].Split('|')[3].Trim();
                    }

                    else if (param[i].StartsWith("4R|"))
                    {

                        // For "4R|1|^^^^GLU|5.4", the fifth component of field 2, "GLU", is the
                        // code and field 3, "5.4", is the reading.
                        label = param[i].Split('|')[2].Split('^')[4].Trim();
                        testValue = param[i].Split('|')[3];
                        
                        objresult.LabNo = LabNo;
                        objresult.Param = Machine + "_" + label;
                        objresult.Machine = Machine;
                        objresult.Reading = testValue;

                        // Results are kept only once a lab number is known and when the reading is
                        // not "----". A malformed record throws into the empty catch and only that
                        // record is skipped.
                        if (LabNo != "")
                        {
                            if (objresult.Reading != "----")
                                objresult.AddRecord();
                        }
                    }
                }
                catch (Exception)
                {

                }
 
            }


            if (objresult.dtRecord.Rows.Count > 0)
                objresult.Insert();
        }
        catch (Exception exp)
        {
            DataLog dl = new DataLog();
            dl.GeneralLog(exp.Message);
        }
    }

    public void closeCon()
    {
        // Stops the accepting thread first, then the listener; client threads started earlier keep
        // running.
        listenThread.Abort();
        tcpListener.Stop();
    }

    string msg = "";
    string Machine = "";
    #endregion
}
