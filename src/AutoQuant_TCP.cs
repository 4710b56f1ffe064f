/*
 * Listens on the configured PortNo and reads each analyser connection up to 150 bytes at a time,
 * rebuilding that connection's message as space-separated hex text. Each chunk is answered with
 * 06. A message that opens with 02 or 04 05 and ends with 04 is converted to text, and its P and R
 * records become result rows stored through Mac_Observation. While isTransfer is set, each chunk
 * also sends the next line of sb as a checksummed frame, and finally 04. Chunk handling is
 * serialised by syncRoot, which also fixes the stream Write_To_Port uses.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.Net.Sockets;
using System.Net;

    /// <summary>
    /// TCP listener for an ASTM analyser. Each connection runs on its own thread with its own
    /// stream and message buffer; the shared state fields are used one connection at a time.
    /// </summary>
    public class AutoQuant_TCP
    {
        #region Declaration

        public const Byte ENQ = 0x05;
        public const Byte ACK = 0x06;
        public const Byte NAK = 0x15;
        public const Byte EOT = 0x04;
        public const Byte ETX = 0x03;
        public const Byte ETB = 0x17;
        public const Byte STX = 0x02;
        public const Byte NEWLINE = 0x0A;
        TcpListener tcpListener;
        Thread listenThread;
        NetworkStream clientStream;
        ASCIIEncoding encoder;
        string hexData = "";
        DataLog dl = new DataLog ();
        readonly object syncRoot = new object();
        string MSG = "", ReqCode = "";
        int startIndex = 0;
        /// <summary>
        /// Outgoing lines separated by '\n', sent one frame per received chunk while isTransfer is
        /// set; startIndex is the next line to send.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        Boolean isTransfer = false;
        static public Byte[] ACK_BUFF = { 0x06 };
        static public Byte[] ENQ_BUFF = { 0x05 };
        static public Byte[] NAK_BUFF = { 0x15 };
        static public Byte[] EOT_BUFF = { 0x04 };

        string isEOT = "0";
        string MachineID = "";

        #endregion
        #region ProgramStart
        public void load()
        {
            try
            {
                MachineID = Util.getApp("Machine");
                tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
                listenThread = new Thread(new ThreadStart(ListenForClients));
                listenThread.Start();
                dl.GeneralLog("HL7 Server(Port No."+Util.GetInt(Util.getApp("PortNo"))+") : " + DateTime.Now);
            }
            catch (Exception Ex)
            {
                dl.GeneralLog(Ex.Message);
                throw Ex;
            }
        }
        #endregion

        #region Common Function

       private void ListenForClients()
        {
            this.tcpListener.Start();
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
            // Each client reads from its own stream and keeps its own message buffer; the shared
            // fields of this object are used only while holding syncRoot.
            NetworkStream stream = tcpClient.GetStream();
            // Per-connection buffer; it shadows the MSG field, so each connection assembles its
            // partial message separately.
            string MSG = "";

            byte[] message1 = new byte[150];
            
            
            DataLog dlog = new DataLog();
            dlog.strPrefix = "TCPDATA";
            dlog.GeneralLog(message1.ToString());
            dlog.GeneralLog("DATA:" + Util.ByteArrayToHexString(message1));
            int bytesRead;
            while (true)
            {
                 bytesRead = 0;
                // A fresh zero-filled buffer on each pass lets the 00 cut below find where the
                // received bytes end.
                message1 = new Byte[150];
                try
                {
                    bytesRead = stream.Read(message1, 0, 150);
                    
                }
                catch
                {
                    break;
                }

                if (bytesRead == 0)
                {
                    break;
                }

                lock (syncRoot)
                {
                // Write_To_Port writes to clientStream, so it is pointed at this connection for
                // every write made while the lock is held.
                clientStream = stream;
                encoder = new ASCIIEncoding();
                System.Diagnostics.Debug.WriteLine(encoder.GetString(message1, 0, bytesRead));
                string data = Util.ByteArrayToHexString(message1);
                // The whole 150-byte buffer is converted, so the text is cut at the first 00
                // token. Reading 02 31 04 gives "02 31 04 00 00 …", which is cut to "02 31 04". A
                // real 00 byte in the data also ends the text there.
                int index = data.IndexOf("00");
                if (index == -1) { index = data.Length; }
                message1 = new Byte[150];
                data = data.Substring(0, index).Trim();

                if (isTransfer)
                {
                    string[] strArr = sb.ToString().Split('\n');
                    // When startIndex reaches the last split piece (the text after the final
                    // '\n'), 04 is sent and the transfer state resets. Otherwise line startIndex
                    // goes out as STX, frame number startIndex + 1, the line, ETX, checksum and CR
                    // LF.
                    if (startIndex == strArr.Length - 1)
                    {
                        hexData = Convert.ToChar(EOT).ToString();                       
                        startIndex = 0;
                        isTransfer = false;
                        sb = new System.Text.StringBuilder();
                    }
                    else
                    {
                        hexData = (startIndex + 1).ToString() + strArr[startIndex];
                        hexData = Convert.ToChar(STX).ToString() + "" + (startIndex + 1).ToString() + "" + strArr[startIndex] + "" + Convert.ToChar(ETX).ToString()
                        + "" + computeCheckSum((startIndex + 1).ToString() + strArr[startIndex]) + "\r\n";
                        startIndex++;
                    }
                    Write_To_Port(hexData);                    
                }
                // Every chunk is answered with 06, after any outgoing frame.
                Write_To_Port(Convert.ToChar(ACK).ToString());
                GlobalData.DisplayDataReading(Util.HexString2Ascii(data));
                MSG = MSG + " " + data;
                MSG = MSG.Trim();

                dlog = new DataLog();
                dlog.strPrefix = "DATA";
                dlog.GeneralLog(MSG);

                // Only a message opened by EOT followed by ENQ, or by STX (the frames after an ENQ
                // of its own), is kept.
                if (!MSG.StartsWith("04 05") && !MSG.StartsWith("02"))
                {
                    MSG = "";
                }

                // A message is handed to Insert and cleared only when its last token is 04.
                if (MSG.StartsWith("02") && MSG.EndsWith("04"))
                {                   
                    Insert(MSG);
                    MSG = "";
                }
                else if (MSG.StartsWith("04 05") && MSG.EndsWith("04"))
                {
                    Insert(MSG);
                    MSG = "";
                }
                }
            }
            tcpClient.Close();
        }

        /// <summary>
        /// Encodes with encoder, which HandleClientComm sets before any call; a failed write is
        /// logged, not rethrown.
        /// </summary>
        void Write_To_Port(string hexData)
        {
            byte[] comBuffer = encoder.GetBytes(hexData);
            GlobalData.DisplayData("Sending: " + hexData);
            try
            {
                clientStream.Write(comBuffer, 0, comBuffer.Length);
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

        void Insert(string Data)
        {
            GlobalData.DisplayData(Util.HexString2Ascii(Data));
            // All 05 and 04 tokens are removed before conversion, and then every space is removed,
            // so values lose their inner spaces too.
            Data = Data.Replace("05", "").Replace("04", "");
            Data = Util.HexString2Ascii(Data.Trim());
            Data = Data.Replace(" ", "");
            string[] strArr = Data.Split('\n');
            string LabNo = "";
            string Reading = "";
            string TestName = "";
            try
            {
                Mac_Observation objMac = new Mac_Observation();
                for (int i = 0; i < strArr.Length - 1; i++)
                {
                    // The first two characters of a line, such as STX and the frame number, are
                    // skipped before the record type is checked. For example, <STX>1P|1||12345
                    // gives LabNo 12345, and <STX>2R|1|^^^GLU|100 gives Param M_GLU for machine M
                    // with reading 100. A line shorter than two characters throws, and the catch
                    // then drops the whole message.
                    if (strArr[i].Substring(2).StartsWith("P|"))
                    {
                        LabNo = strArr[i].Split('|')[3].Trim();
                    }
                    else if (strArr[i].Substring(2).StartsWith("R|"))
                    {
                        TestName = strArr[i].Split('|')[2].ToString().Split('^')[3].Trim();
                        Reading = strArr[i].Split('|')[3].Trim();
                        objMac.LabNo = LabNo;
                        objMac.Machine = MachineID;
                        objMac.Param = MachineID + "_" + TestName;
                        objMac.Suffix = "";
                        objMac.Reading = Reading;
                        objMac.AddRecord();
                    }
                }
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                }
            }
            catch (Exception ex)
            {
                DataLog objlog = new DataLog { strPrefix = "Exception" };
                objlog.GeneralLog(ex.Message);
            }
        }

        public void Order()
        {
        }

        /// <summary>
        /// Sums the character codes of frame, restarting at STX and stopping after an ETX or ETB is
        /// added. It then adds 3 for the ETX that ends the sent frame and returns the total mod 256
        /// as two uppercase hex digits. For example, "1A" gives 49 + 65 + 3 = 117, returned as
        /// "75".
        /// </summary>
        public string computeCheckSum(string frame)
        {
            string csChkSum = "00";
            int iChkSum = 0;
            bool breakLoop = false;

            for (int i = 0; i < frame.Length; i++)
            {
                int fControl = Convert.ToInt32(frame[i]);
                switch (fControl)
                {
                    case STX: iChkSum = 0x00; break;
                    case ETX: iChkSum += fControl;
                        breakLoop = true; break;
                    case ETB: iChkSum += fControl;
                        breakLoop = true; break;
                    default:
                        iChkSum += fControl;
                        break;
                }
                if (breakLoop)
                    break;
            }

            iChkSum += 0x03;

            if(iChkSum >0)
                csChkSum = Convert.ToString(iChkSum % 256, 16).ToUpper();

            // Single-digit results are padded, e.g. a total of 10 gives "0A".
            return csChkSum.Length == 1 ? "0" + csChkSum : csChkSum; ;
        }

        public void closeCon()
        {
            // The accept loop never ends on its own, so the listen thread is aborted before the
            // listener is stopped.
            this.listenThread.Abort();
            this.tcpListener.Stop();
        }
        #endregion
    }
