/*
 * Runs a TCP server on the configured PortNo and gives each connection its own thread, which reads
 * up to 150 bytes at a time. While isTransfer is set, each read is answered with the next order
 * frame (or EOT) from sb, followed by an ACK. Received hex gathers in a per-connection MSG until
 * it starts with 02 and ends with 04, and then insert parses the CR-separated records into
 * Mac_Observation rows. The fields shared between connections (clientStream, encoder, sb,
 * startIndex and isTransfer) are used only under syncRoot.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Data;

    public class GENEXPERT
    {
        /// <summary>
        /// Standard ASCII control codes used to frame messages and to reply to them.
        /// </summary>
        public const byte ENQ = 0x05;
        public const byte ACK = 0x06;
        public const byte NAK = 0x15;
        public const byte EOT = 0x04;
        public const byte ETX = 0x03;
        public const byte ETB = 0x17;
        public const byte STX = 0x02;
        public const byte NEWLINE = 0x0A;

        public static byte[] ACK_BUFF = new byte[] { ACK };
        public static byte[] ENQ_BUFF = new byte[] { ENQ };
        public static byte[] NAK_BUFF = new byte[] { NAK };
        public static byte[] EOT_BUFF = new byte[] { EOT };

        private TcpListener tcpListener;
        private Thread listenThread;
        private ASCIIEncoding encoder;
        String hexData = "";
        DataLog dl = new DataLog();
        readonly object syncRoot = new object();
        string MSG = "";
        string ReqCode = "";
        int startIndex = 0;
        /// <summary>
        /// Outgoing order lines separated by '\n'; startIndex is the index of the next line to
        /// send.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        NetworkStream clientStream;
        bool isTransfer = false;
        string isEOT = "0";

        string MachineID = "";
        public void load()
        {

            try
            {
                MachineID = Util.getApp("Machine");
                // Listens on every local interface. The port number comes from the PortNo setting.
                tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
                listenThread = new Thread(new ThreadStart(ListenForClients));
                listenThread.Start();

                dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now.ToString() + "");
            }
            catch (Exception ex)
            {
                dl.GeneralLog(ex.Message);
                // The failure is logged and then rethrown, so the caller sees that the server did
                // not start.
                throw ex;
            }
        }
        /// <summary>
        /// Runs for the life of listenThread and starts a new handler thread for each accepted
        /// client.
        /// </summary>
        private void ListenForClients()
        {
            tcpListener.Start();
            while (true)
            {
                //blocks until a client has connected to the server
                TcpClient client = tcpListener.AcceptTcpClient();

                //create a thread to handle communication 
                //with connected client
                Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
                clientThread.Start(client);
            }
        }
    



        private void HandleClientComm(object client)
        {
            TcpClient tcpClient = (TcpClient)client;
            // Each client reads from its own stream and keeps its own message buffer; the shared
            // fields of this object are used only while holding syncRoot.
            NetworkStream stream = tcpClient.GetStream();
            // This local buffer is separate for each connection, so interleaved clients cannot mix
            // their frames.
            string MSG = "";
            byte[] buffer = new byte[150];
            int bytesRead;


            while (true)
            {

                bytesRead = 0;
                // A fresh zero-filled buffer is made for each read, so bytes after bytesRead are
                // always 00.
                buffer = new byte[150];

                try
                {
                    //blocks until a client sends a message
                    bytesRead = stream.Read(buffer, 0, 150);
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


                lock (syncRoot)
                {
                // Replies from write_To_Port go to the connection whose data is being handled
                // under this lock.
                clientStream = stream;
                encoder = new ASCIIEncoding();
                System.Diagnostics.Debug.WriteLine(encoder.GetString(buffer, 0, bytesRead));

                
                string flag = Util.ByteArrayToHexString(buffer);
                // The hex of the whole 150-byte buffer is cut at the first "00", which removes the
                // unused zero bytes; three received bytes 02 31 48 leave "02 31 48".
                int index = flag.IndexOf("00");
                if (index == -1)
                    index = flag.Length;

                flag = flag.Substring(0, index).Trim();


                if (isTransfer)
                {
                    string[] aa = sb.ToString().Split('\n');
                    // The last split part is what follows the final '\n'. When startIndex reaches
                    // it, EOT is sent and the transfer state resets.
                    if(startIndex==aa.Length - 1)
                    {

                        hexData = Convert.ToChar(EOT).ToString();
                        startIndex = 0;
                        isTransfer = false;
                        sb = new StringBuilder();

                    }
                    else
                    {
                         hexData = (startIndex + 1).ToString() + aa[startIndex];
                         // The frame number is startIndex + 1 and does not wrap. Only the number
                         // and the line are checksummed, because computeCheckSum adds 3 to account
                         // for ETX.
                         hexData = Convert.ToChar(STX).ToString() + "" + (startIndex + 1).ToString() + "" + aa[startIndex] + "" + Convert.ToChar(ETX).ToString() + "" + computeCheckSum((startIndex + 1).ToString() + aa[startIndex]) + "\r\n";
                        startIndex++;
                    }
                    try
                    {
                        write_To_Port(hexData);
                    }
                    catch
                    {
                        //a socket error has occured
                        break;
                    }
                }

                try
                {
                    // Every read is acknowledged, after any order frame sent above. A write
                    // failure ends this connection.
                    write_To_Port(Convert.ToChar(ACK).ToString());
                }
                catch
                {
                    //a socket error has occured
                    break;
                }
           

                GlobalData.DisplayDataReading(Util.HexString2Ascii(flag));
                MSG = MSG + " " + flag;
                MSG = MSG.Trim();
                DataLog df = new DataLog();
                df.strPrefix = "DATA";
                df.GeneralLog(MSG);

                // A read beginning with anything other than 02, such as a lone 05, clears the
                // buffer.
                if (!MSG.StartsWith("02"))
                {
                    MSG = "";
                }
                // The message is complete once a chunk ends with 04.
                if (MSG.StartsWith("02") && MSG.EndsWith("04"))
                {
                    insert(MSG);
                    MSG = "";
                }
                }
            }

            tcpClient.Close();
        }
        /// <summary>
        /// Must be called while holding syncRoot, since clientStream and encoder are set there.
        /// Write errors propagate to the caller, which ends the connection.
        /// </summary>
        private void write_To_Port(string hexData)
        {

            byte[] asciiBytes = encoder.GetBytes(hexData);
            GlobalData.DisplayData("Sending: " + hexData);
            try
            {
             
                clientStream.Write(asciiBytes, 0, asciiBytes.Length);
                clientStream.Flush();
            }
            finally
            {
                clientStream.Flush();
            }
        }
        
        
        /// <summary>
        /// Removes the 05 and 04 pairs, decodes to ASCII and deletes every space, so readings lose
        /// any internal spaces. Lines split on '\r', and the final piece is skipped.
        /// </summary>
        private void insert(string Data)
        {
            GlobalData.DisplayData(Util.HexString2Ascii(Data));
            Data = Data.Replace("05", "").Replace("04", "");
            Data = Util.HexString2Ascii(Data.Trim());
            Data = Data.Replace(" ", "");

            string[] resData = Data.Split('\r');

            string sid = "";
            string rdg = "";
            string param = "";


            try
            {
                Mac_Observation objMac = new Mac_Observation();
                for (int i = 0; i < resData.Length - 1; i++)
                {
                    // Any line containing "P|" sets the sample id from field 3; "P|1||12345|…"
                    // gives "12345".
                    if (resData[i].Contains("P|"))
                    {
                        sid = resData[i].Split('|')[3].Trim();


                    }
                    else if (resData[i].Split('|')[0].EndsWith("R"))
                    {

                        param = resData[i].Split('|')[2].ToString().Split('^')[1].Trim();

                        rdg = resData[i].Split('|')[3].Trim();

                        objMac.LabNo = sid;
                        objMac.Machine = MachineID;
                        objMac.Param = MachineID + "_" + param;
                        objMac.Suffix = "";
                        objMac.Reading = rdg;


                        objMac.AddRecord();

                        
                        
                    }
                }
                // All rows from the message are written in one call. Any exception is logged and
                // nothing is written.
                if (objMac.dtRecord.Rows.Count > 0)
                {

                    objMac.Insert();
                }
            }
            catch (Exception ex)
            {
                DataLog dl = new DataLog();
                dl.strPrefix = "Exception";
                dl.GeneralLog(ex.Message);
            }
        }


        public void Order()
        {
         

           
        }

       
      /// <summary>
      /// Sums character codes, resetting at STX and stopping after the first ETX or ETB
      /// (inclusive). It then adds 3 and returns the total mod 256 as two uppercase hex digits:
      /// "1A" gives 49 + 65 + 3 = 117, which is "75". A single hex digit such as "A" is padded to
      /// "0A".
      /// </summary>
      public string computeCheckSum(String frame)
        {
            String cs = "00";

            int sum = 0;
            bool flag = false;
            for (int i = 0; i < frame.Length; ++i)
            {
                int asc = Convert.ToInt32(frame[i]);
                switch (asc)
                {
                    case STX: sum = 0; break;
                    case ETX: sum += asc; flag = true; break;
                    case ETB: sum += asc; flag = true; break;
                    default: sum += asc; break;
                }
                if (flag) break;
            }
            sum = sum + 3;
            if (sum > 0)
            {
                cs = Convert.ToString((sum % 256), 16).ToUpper();
            }
            return (cs.Length == 1) ? "0" + cs : cs;
        }

        /// <summary>
        /// Stops accepting new clients. Handler threads already running are not stopped here.
        /// </summary>
        public void closeCon()
        {
            listenThread.Abort();
            tcpListener.Stop();
        }

        #region Events

   
    
        #endregion
    }
