/*
 * Runs a TCP server on the configured port that takes result messages from the instrument and
 * stores them through `Mac_Observation`. `load` starts a listener thread that accepts clients and
 * gives each its own thread in `HandleClientComm`. Received bytes are turned into hex text,
 * acknowledged, and added to the shared `msg` until a message runs from 05 to 04. `Insert` then
 * splits the decoded text into records and saves the R lines under the lab number from the last P
 * line. `msg` and `tcpClient` are fields shared by every client thread, and `closeCon` closes only
 * the client held in `tcpClient`.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Data;
using System.Threading;
using System.Diagnostics;

public class Afinion
{
    TcpListener tcpListener;
    Thread listenThread;
    ASCIIEncoding encoder;
    TcpClient tcpClient;
    DataLog dl = new DataLog();
    string msg = "";
    string Machine = "";

    public void load()
    {
        try
        {
          Machine = Util.getApp("Machine");     
            // The port number comes from the PortNo setting. `Util.GetInt` turns it into an int
            // before the listener is created on all local addresses.
            tcpListener = new TcpListener(System.Net.IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + System.DateTime.Now.ToString());
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
            // The error is logged before it is rethrown, so a failed start is recorded even if the
            // caller does not handle it.
            throw ex;
        }
       
    }

    private void ListenForClients()
    {
        // The listener starts on the background thread, and the accept loop never ends; `closeCon`
        // stops it by aborting this thread.
        this.tcpListener.Start();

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

    /**
    *  Handle Realtime data transfer call
    **/
    private void HandleClientComm(object client)
    {
        // Each new connection overwrites this field, so it always holds the most recently accepted
        // client.
        tcpClient = (TcpClient)client;
        NetworkStream clientStream = tcpClient.GetStream();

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
                encoder = new ASCIIEncoding();
                
                System.Diagnostics.Debug.WriteLine(encoder.GetString(message, 0, bytesRead));
                
                // The whole 4096-byte buffer is converted, including unused zero bytes. Cutting at
                // the first "00" keeps only the bytes received, or the full text when no zero pair
                // is present.
                string dataBuffer = Util.ByteArrayToHexString(message);
                
                int n = dataBuffer.IndexOf("00");

                if (n == -1)
                {
                    n = dataBuffer.Length;
                }

                dataBuffer = dataBuffer.Substring(0, n).Trim();

                // A fresh zeroed buffer is used for every read, so the "00" cut above finds the
                // end of the new data rather than old bytes left from a longer read.
                message = new byte[4096];

                GlobalData.DisplayData(dataBuffer);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(dataBuffer));

                // A chunk is acknowledged when it starts with 05 or ends with 0A, before it is
                // added to `msg`.
                if ((dataBuffer.StartsWith("05")) || (dataBuffer.EndsWith("0A")))
                {
                    sendAck(clientStream);
                }

               msg = msg + " " + dataBuffer;
               msg = msg.Trim();



               // Anything before a 05 is thrown away; a message counts as complete only when the
               // joined text starts with 05 and ends with 04.
               if (!msg.StartsWith("05"))
               {
                   msg = "";
               }
               if (msg.StartsWith("05") && msg.EndsWith("04"))
               {
                   dl.strPrefix = "Hex";
                   dl.GeneralLog(msg);
                   dl.GeneralLog(Util.HexString2Ascii(msg));
                   Insert(msg);
                   
                    msg = "";
               }
            }
            catch (Exception ex)
            {
               DataLog rs = new DataLog();
                rs.GeneralLog(ex.Message);
            }
        }
    }
    
    private void sendAck(NetworkStream clientStream)
    {
        // Sends the single byte 6. It uses `encoder`, which is created in the read loop before the
        // first call.
        byte[] sendbuf = encoder.GetBytes(((char)6).ToString());
        clientStream.Write(sendbuf, 0, sendbuf.Length);
    }
    
    /**
    * Data Insertion Call
    **/
    public void Insert(string Data)
    {
        msg = "";
        try
        {

            // The control-byte pairs listed here are removed from the hex text before it is
            // converted, so only record text split by carriage returns is left. The piece after
            // the last carriage return is skipped by the loop.
            Data = Data.Replace("05", "").Replace("02", "").Replace("03", "").Replace("04", "").Replace("0A","").Trim();
            Data = Util.HexString2Ascii(Data);

            string[] oData = Data.Split('\r');
            string LabNo = "";

            Machine = Util.getApp("Machine");
            
            Mac_Observation objMac = new Mac_Observation();

            for (int i = 0; i < oData.Length - 1; i++)
            {
                try
                {
                    // The first character of each record is skipped before its type is checked. P
                    // records set the lab number from field 3, and that number is used for each R
                    // record after it.
                    if (oData[i].Substring(1).StartsWith("P|"))
                    {
                        LabNo = oData[i].Split('|')[3].Trim();
                    }
                    else if (oData[i].Substring(1).StartsWith("R|"))
                    {
                        
                        string dtentry = "";
                        try
                        {
                           // The timestamp is read from field 13 of the first record, not the
                           // current one. If it is empty or missing, the current time is used.
                           dtentry = oData[0].Split('|')[13].Trim();

                           if (string.IsNullOrEmpty(dtentry))
                              dtentry = DateTime.Now.ToString("yyyyMMddHHmmss");
                        }
                        catch (Exception ex)
                        {
                            GlobalData.DisplayData(ex.Message);
                            dtentry = DateTime.Now.ToString("yyyyMMddHHmmss");
                        }
               
                        objMac.dtentry = dtentry;


                        // The parameter code is component 3 of field 2 when split on '^'; the
                        // value is field 3 as it stands.
                        string Param = oData[i].Split('|')[2].Split('^')[3].Trim();

                        string Value = oData[i].Split('|')[3];
                        objMac.LabNo = LabNo;

                        objMac.Param = Machine + "_" + Param;
                      
                        objMac.Machine = Machine;
                        
                        objMac.Reading = Value;
                        // Results are kept only when a P record has already given a lab number and
                        // the reading is not the "----" placeholder.
                        if (LabNo != "")
                        {
                            if (objMac.Reading != "----")
                            {
                                objMac.AddRecord();
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Each record is parsed inside its own try, so one bad line is logged under
                    // "errorinsert" and the rest of the message is still saved.
                    DataLog rs = new DataLog();
                    rs.strPrefix = "errorinsert";
                    rs.GeneralLog(ex.ToString());
                }

                
            }
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog rs = new DataLog();
            rs.GeneralLog(ex.Message);
        }
    }
   
    public void closeCon()
    {
        if (tcpClient != null)
        {
            tcpClient.GetStream().Close();
            tcpClient.Close();
        }
        // The accept thread is aborted before the listener is stopped.
        listenThread.Abort();
        tcpListener.Stop();
    }

}
