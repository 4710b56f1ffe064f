/*
 * Acts as a TCP server for an analyzer. load starts a thread that accepts connections on the
 * configured PortNo, and each connection gets its own thread running HandleClientComm. Incoming
 * bytes are logged and acknowledged when they start with ENQ or end with LF. They are gathered
 * from ENQ to EOT, and then Insert turns the O and R records into observation rows.
 * sendMachineParam builds an order message and sends ENQ when the link is idle. Each later ACK
 * makes HandleClientComm send the next frame of at most 240 characters, and then EOT. sendMsg
 * writes to the most recently accepted client, and every connection thread shares msg, sendData,
 * Prefix, isTransfer and LastMsg.
 */
using System;
using System.Linq;
using System.Text;

using System.Threading;

using System.Net;
using System.Net.Sockets;
using System.IO.Ports;
using System.Windows.Forms;
using System.Diagnostics;
public class AutoLumo2000Tcp
{
    private TcpListener tcpListener;
    private Thread listenThread;
    private ASCIIEncoding encoder = new ASCIIEncoding();
    /// <summary>
    /// The last accepted connection; each new client replaces it, and sendMsg writes only to it.
    /// </summary>
    private TcpClient client;
    DataLog dl = new DataLog();
    string msg = "";
    string Machine = "";
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// Text still to be sent. Each frame removes its part, and an empty value means the next ACK
    /// ends the transfer with EOT.
    /// </summary>
    string sendData = "";
    int Prefix = 1;
    /// <summary>
    /// The last reply that was not a lone ACK, or empty. sendMachineParam starts a transfer only
    /// when it is empty or EOT (04).
    /// </summary>
    string LastMsg = "";
    string rec_msg = "";
    System.Data.DataTable dtList = new System.Data.DataTable();
    public void load()
    {
        try
        {
            Machine = Util.getApp("Machine");
            // PortNo comes from configuration; a failure here is logged and rethrown to the
            // caller.
            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));

            this.listenThread = new Thread(new ThreadStart(ListenForClients));
            this.listenThread.Start();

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
        // Accepts connections without end. Each client runs on its own thread, so handlers can run
        // at the same time and share this object's fields.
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
        NetworkStream clientStream = tcpClient.GetStream();
        // Later connections overwrite this, which sends later orders to the newest client.
        this.client = tcpClient;
        
        byte[] buffer = new byte[4096];
        while (true)
		{
			int bytesRead = 0;

			try
			{
                
                bytesRead = clientStream.Read(buffer, 0, 4096);
			}
			catch
			{
				break;
            }

            // A read of zero bytes means the peer closed the connection; a read error also ends
            // this thread.
            if (bytesRead == 0) break;

            try
            {
                encoder = new ASCIIEncoding();

                Debug.WriteLine(encoder.GetString(buffer, 0, bytesRead));
                // The whole 4096-byte buffer is converted, and the hex text is cut at the first
                // "00" to drop the zero-filled part after bytesRead. The buffer is then replaced
                // so that the next read's tail is zero again.
                string data = Util.ByteArrayToHexString(buffer);
                
                int length = data.IndexOf("00");
                if (length == -1)
                    length = data.Length;

                data = data.Substring(0, length).Trim();

                buffer = new byte[4096];
                GlobalData.DisplayData(data);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(data));
                rec_msg = data;
                if (isTransfer)
                {
                    // rec_msg holds the hex text of the latest reply from the analyzer.
                    if (rec_msg == "06")
                    {
                        // Frames are sent as follows. With more than 240 characters left, a
                        // 240-character intermediate frame ends with ETB (23). The rest goes in a
                        // final frame ending with ETX, and the ACK after that sends EOT. Example:
                        // 500 characters go as 240, 240 and 20, and EOT follows the fourth ACK.
                        if (sendData.Length == 0)
                        {
                            GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                            byte[] buffer1 = Util.HexStringToByteArray("04");
                            dl.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                            sendMsg(Convert.ToChar(4).ToString());
                            isTransfer = false;
                            dtList = new System.Data.DataTable();
                            LastMsg = "";
                        }
                        else if (sendData.Length > 240)
                        {
                            string data1 = Prefix + sendData.Substring(0, 240);
                            Prefix++;
                            // Frame numbers run 1 to 7 and then 0.
                            if (Prefix > 7) Prefix = 0;
                            sendData = sendData.Substring(240);
                            // The checksum is computed over STX, frame digit, text and ETB, and CR
                            // LF follows it.
                            data1 = Convert.ToChar(2) + data1 + Convert.ToChar(23) + Util.computeCheckSum(Convert.ToChar(2) + data1 + Convert.ToChar(23)) + "\r\n";
                            dl.GeneralLog("Host:".PadLeft(15, ' ') + data1);
                            GlobalData.DisplayDataReading(data1);
                            sendMsg(data1);
                        }
                        else
                        {
                            string data1 = Prefix + sendData;
                            Prefix++;
                            if (Prefix > 7) Prefix = 0;
                            data1 = Convert.ToChar(2) + data1 + Convert.ToChar(3) + Util.computeCheckSum(Convert.ToChar(2) + data1 + Convert.ToChar(3)) + "\r\n";
                            GlobalData.DisplayDataReading(data1);
                            dl.GeneralLog("Host:".PadLeft(15, ' ') + data1);
                            byte[] arr = System.Text.Encoding.ASCII.GetBytes(data1);
                            sendMsg(data1);
                            sendData = "";
                        }
                    }
                    else
                    {
                        // Any reply other than a lone ACK during a transfer ends it with EOT and
                        // drops the unsent text.
                        dl.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        sendMsg(Convert.ToChar(4).ToString());
                        isTransfer = false;
                        sendData = "";
                        Prefix = 1;
                        LastMsg = "";
                    }
                }
                    

                // A lone ACK leaves LastMsg empty, so a new order can start after it.
                LastMsg = rec_msg;
                if (LastMsg == "06") LastMsg = "";

                // Anything that starts with ENQ or ends with LF is acknowledged on the stream it
                // arrived on.
                if (data.StartsWith("05") || data.EndsWith("0A"))
				{
					dl.strPrefix = "log";					
					sendAck(clientStream);
                }

                #region "Process"

                msg = msg + " " + data;
                msg = msg.Trim();

                // Text that does not start with ENQ is dropped, so a message must begin at ENQ and
                // collects until a chunk ends with EOT.
                if (!msg.StartsWith("05"))
                {
                    msg = "";
                }

                if (msg.StartsWith("05") && msg.EndsWith("04"))
                {
                    dl.strPrefix = "hex";
                    Insert(msg);
                    msg = "";
                }


                #endregion


            }
            catch (Exception ex)
            {
                DataLog dl = new DataLog();
                dl.GeneralLog(ex.Message);
            }
        }
    }


    private void sendMsg(string _msg)
    {
       
        // Returns without sending anything when no client has connected yet.
        if (client == null) return;
        byte[] arr = encoder.GetBytes(_msg);
         client.GetStream().Write(arr, 0, arr.Length);
        client.GetStream().Flush();
    }

    private void sendAck(NetworkStream clientStream)
    {
       
        GlobalData.DisplayData("ACK");
        byte[] arr = encoder.GetBytes(Convert.ToChar(6).ToString());
        clientStream.Write(arr, 0, arr.Length);
    }


    public void Insert(string Data)
    {
        msg = "";
        try
        {
            #region "Process"

            // Removes the ENQ, STX, ETX, EOT and LF bytes from the hex text, decodes it to ASCII
            // and splits the records on CR. The loop skips the last split element.
            Data = Data.Replace("05", "").Replace("02", "").Replace("03", "").Replace("04", "").Replace("0A", "").Trim();

            Data = Util.HexString2Ascii(Data);
            string[] arr = Data.Split('\r');
            string LabNo = "";

            // Machine is read again from configuration for each message.
            Machine = Util.getApp("Machine");
            Mac_Observation obRecord = new Mac_Observation();
            for (int i = 0; i < arr.Length - 1; i++)
            {
                try
                {
                    if (arr[i].StartsWith("O|"))
                    {
                        // The lab number is component 1 of field 3 in the O record; the R records
                        // that follow use it.
                        LabNo = arr[i].Split('|')[3].Split('^')[1].Trim();
                    }
                    else if (arr[i].StartsWith("R|"))
                    {
                        // The parameter is component 0 of field 5, and the reading is component 1
                        // of field 3. A row is added only when there is a lab number and the
                        // reading is not "----".
                        string param = arr[i].Split('|')[5].Split('^')[0].Trim();
                        string reading = arr[i].Split('|')[3].Split('^')[1].Trim();


                        obRecord.LabNo = LabNo;
                        obRecord.Param = Machine + "_" + param;
                        obRecord.Machine = Machine;
                        obRecord.Reading = reading;
                        if (LabNo != "")
                        {
                            if (obRecord.Reading != "----")
                            { obRecord.AddRecord(); }
                        }

                    }
                }
                catch (Exception ex)
                {

                }
            }
            // A record that fails to parse is skipped without logging; rows from the rest are
            // written in one batch.
            if (obRecord.dtRecord.Rows.Count > 0)
            {
                obRecord.Insert();
            }

            #endregion
        }
        catch (Exception ex)
        {

            DataLog dl = new DataLog();
            dl.GeneralLog(ex.Message);
        }
    }
    public void sendMachineParam(System.Data.DataRow dr)
    {
        


        string PatientId = "";
        // Macno from the row becomes the specimen ID in both the P and O records.
        _RequestCode = dr["Macno"].ToString();
        string DOB = "";
        string PatName = "";
        string Test = "";
        string DateTime = "";
        System.Text.StringBuilder Order = new System.Text.StringBuilder();
        System.Text.StringBuilder str = new System.Text.StringBuilder();
        Order.Append(dr["Machine_param"].ToString());

        // An empty Machine_param gives the order field "^^^^".
        if (Order.ToString() == "")
        {
            Order = new System.Text.StringBuilder();
            Order.Append("^^^^");
        }

        str.Append("H|\\^|||DiasysTech^R910^1|||||DiasysTech^R910^280001||P|E1394-97|20100527091727" + "\r\n");
        str.Append("P|1|||" + _RequestCode + "||" + PatName + "||19680311||||||||||||||||||" + "\r\n");
        str.Append("O|1|" + _RequestCode + "||" + Order.ToString() + "|||||||||||||||||||||O" + "\r\n");
        // The terminator ends with CR only, while the other records end with CR LF.
        str.Append("L|1|N" + "\r");

        sendData = str.ToString();

        DataLog dl = new DataLog();
        dl.strPrefix = "Order";
        dl.GeneralLog(sendData);

        // A transfer starts only when the last reply was EOT or nothing. Otherwise sendData is
        // set, but no ENQ is sent from here.
        if (LastMsg == "04" ||LastMsg == "")
        {
            GlobalData.DisplayData("Order for = " + dr["macno"].ToString());

            Prefix = 1;
            // Frame numbering restarts at 1. The analyzer's ACK to this ENQ triggers the first
            // frame in HandleClientComm.
            isTransfer = true;
            GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
            sendMsg(Convert.ToChar(5).ToString());
        }
    }

    public void closeCon()
    {
        // Stops the accept thread and the listener; this method leaves connection threads that are
        // already running alone.
        listenThread.Abort();
        tcpListener.Stop();
    }
}
