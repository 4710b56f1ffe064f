/*
 * Receives results over TCP. load starts a thread that accepts clients on the PortNo setting, and
 * each client gets its own thread that reads blocks of up to 4096 bytes. Each block is cut at its
 * first 00 hex pair, shown on the display and answered with ENQ (0x05). It is then passed to
 * Insert, which parses messages longer than 230 hex characters into per-parameter readings stored
 * through Mac_Observation. msg and encoder are fields shared by all client threads.
 */
using DataServer;
using System;
using System.Data;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class FUJI_Network
{
    private TcpListener tcpListener;
    private Thread listenThread;
    DataLog dl = new DataLog();
    string msg = "";
    string Machine = "";
    ASCIIEncoding encoder;
    
    public void load()
    {
        try
        {
            Machine = Util.getApp("Machine");
            // The listener binds to every local address; listening starts on the listener thread,
            // not here.
            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now.ToString());
        }
        catch (Exception ex)
        {
            GlobalData.DisplayDataReading(ex.ToString());
            dl.GeneralLog(ex.Message);
			throw ex;
        }
    }
    private void ListenForClients()
    {
        this.tcpListener.Start();
        while (true)
        {
            // AcceptTcpClient blocks until a client connects; each connection gets a new thread,
            // so clients are served in parallel.
            TcpClient client = this.tcpListener.AcceptTcpClient();
            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            clientThread.Start(client);
        }
    }

    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        NetworkStream clientStream = tcpClient.GetStream();
        byte[] totalMessage = new byte[4096];
        while (true)
        {
            int bytesRead = 0;
            try
            {
                // A read error or a zero-byte read, meaning the peer closed, ends this client's
                // thread.
                bytesRead = clientStream.Read(totalMessage, 0, 4096);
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
                encoder = new System.Text.ASCIIEncoding();
                System.Diagnostics.Debug.WriteLine(encoder.GetString(totalMessage, 0, bytesRead));
                // The whole 4096-byte buffer is converted and cut at the first 00 pair, which
                // drops the zero fill after the received bytes. A fresh buffer is then made so old
                // bytes cannot carry into the next read.
                string Data = Util.ByteArrayToHexString(totalMessage);
                int endOfMessage = Data.IndexOf("00");
                if (endOfMessage == -1)
                    endOfMessage = Data.Length;
                totalMessage = new byte[4096];
                Data = Data.Substring(0, endOfMessage).Trim();
                GlobalData.DisplayData(Data);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(Data));
                // sendAck uses the encoder set a few lines above in this same pass.
                sendAck(clientStream);
                msg = msg + " " + Data;
                msg = msg.Trim();
                Insert(msg);

            }
            catch (Exception e)
            {
                DataLog dl = new DataLog();
                dl.strPrefix = "HandleClientComm";
                dl.GeneralLog(e.ToString());
            }
        }


    }

    private void sendAck(NetworkStream clientStream)
    {
        
        byte[] buffer = encoder.GetBytes(Convert.ToChar(0x05).ToString());
        clientStream.Write(buffer, 0, buffer.Length);
    }
     public void Insert(string Data)
    {
        msg = "";
        try
        {
            // Text of 230 hex characters or fewer is ignored; otherwise the 05, 02, 04 and 0A
            // pairs are removed before conversion to text.
            if (Data.Length > 230)
            {
                Data = Data.Replace("05", "").Replace("02", "").Replace("04", "").Replace("0A", "").Trim();
                Data = Util.HexString2Ascii(Data);
                Machine = Util.getApp("Machine");
                string temp = "";

                Mac_Observation objMac = new Mac_Observation();
                try
                {
                    temp = temp.Substring(7, 17).Replace("-", "").Replace(":", "").Trim();
                    temp = Convert.ToDateTime(temp).ToString("yyyyMMddHHmmss");
                    if (string.IsNullOrEmpty(temp)) temp = DateTime.Now.ToString("yyyyMMddHHmmss");
                }
                catch (Exception E)
                {
                    GlobalData.DisplayData(E.Message);
                    // When no date can be read, the current time becomes the entry time.
                    temp = DateTime.Now.ToString("yyyyMMddHHmmss");
                }
                objMac.dtentry = temp;
                // After the first 40 characters are dropped, the lab number is the second comma
                // field and the readings start 44 characters further on.
                Data = Data.Substring(40);
                string LabNo = Data.Split(',')[1].Trim();
                string Readings = Data.Substring(44);
                // Readings come in 54-character blocks, and an incomplete block at the end is
                // skipped. For example, 120 characters give blocks at 0 and 54 and leave 12
                // unused.
                int step = 54;
                for (int i = 0; i < Readings.Length; i += step)
                {
                    if (i + step > Readings.Length) continue;
                    string temp1 = Readings.Substring(i, step);
                    
                        objMac.LabNo = LabNo.Trim();
                        objMac.Machine = Machine.Trim();
                        // The parameter is the block's first 8 characters without commas. The
                        // reading is the second comma field plus the first 5 characters of the
                        // third, with = removed.
                        objMac.Param = Machine + "_" + temp1.Substring(0, 8).Replace(",","").Trim();
                        string Readingg = temp1.Split(',')[1].Trim();
                        objMac.Reading = (Readingg + " " + temp1.Split(',')[2].Substring(0, 5).Trim()).Replace("=","").Trim();
                        objMac.AddRecord();
                        // A parameter whose name contains BUN is stored a second time as BUNUREA
                        // with the same reading.
                        if (objMac.Param.Contains("BUN"))
                        {
                            objMac.LabNo = LabNo.Trim();
                            objMac.Machine = Machine.Trim();
                            objMac.Param = Machine + "_BUNUREA";
                            Readingg = temp1.Split(',')[1].Trim();
                            objMac.Reading = (Readingg + " " + temp1.Split(',')[2].Substring(0, 5).Trim()).Replace("=","").Trim();
                            objMac.AddRecord();
                        }
                    
                }
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    
                    objMac.Insert();
                    objMac.dtRecord.Clear();
                }
            }
        }
        catch(Exception Ex)
        {
            // Parse errors are shown on the display and not rethrown, so the client thread keeps
            // reading.
            GlobalData.DisplayDataReading(Ex.ToString());
        }
    }
    public void closeCon()
    {
        listenThread.Abort();
        this.tcpListener.Stop();
    }
}
