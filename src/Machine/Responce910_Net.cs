/*
 * Runs a TCP server for an analyser and talks to it in both directions. load starts a listener
 * thread on the PortNo setting. Each accepted connection gets a thread running HandleClientComm,
 * which acknowledges ENQ and frame endings, collects hex text in msg and passes each ENQ…EOT
 * message to Insert. Insert rebuilds the records, stores results, and for a query record calls
 * sendMachineParam, which builds an order, sets isTransfer and sends ENQ. Each ACK from the
 * analyser then releases the next frame of up to 240 characters, and EOT ends the transfer.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Net;
using System.Diagnostics;
using System.Data;
using MySql.Data.MySqlClient;

namespace Machine
{
    public class Responce910_Net
    {
        TcpListener tcpListener;
        Thread listenThread;
        ASCIIEncoding encoder;
        /// <summary>
        /// client and clientStream are overwritten on every accept and used by sendAck, sendMsg and
        /// sendMachineParam, so all replies go to the latest connection.
        /// </summary>
        NetworkStream clientStream;
        TcpClient client;

        public void load()
        {
            try
            {
                encoder = new ASCIIEncoding();
                Machine = Util.getApp("Machine");
                // Listens on all local interfaces at the PortNo setting.
                tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
                listenThread = new Thread(new ThreadStart(ListenForClients));
                listenThread.Start();
                dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now);
                timer1.Interval = Util.GetInt(Util.getApp("SyncInterval"));
                timer1.Elapsed += new System.Timers.ElapsedEventHandler(time_Elapsed);
                timer1.Enabled = true;
                timer1.Start();
            }
            catch (Exception ex)
            {
                dl.GeneralLog(ex.Message);
                // The error is logged and then rethrown to load's caller.
                throw ex;
            }

        }
        private void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (clientStream == null)
            {
            }
        }
        /// <summary>
        /// Blocks in AcceptTcpClient for ever on its own thread; each client is then served on a
        /// separate thread.
        /// </summary>
        private void ListenForClients()
        {
            tcpListener.Start();
            while (true)
            {
                client = tcpListener.AcceptTcpClient();

                Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
                clientThread.Start(client);
                // HandleClientComm also sets clientStream; whichever runs last wins, and both
                // point at the newest client.
                clientStream = client.GetStream();
            }
        }
        private void HandleClientComm(object client)
        {
            TcpClient tcpClient = (TcpClient)client;
            clientStream = tcpClient.GetStream();

            // The first read uses the socket's receive buffer size; later reads use 4096 bytes.
            byte[] message = new byte[tcpClient.ReceiveBufferSize];
            while (true)
            {
                int bytesRead = 0;
                try
                {
                    // A read error, or a zero-byte read when the peer closes, ends this client's
                    // thread.
                    bytesRead = clientStream.Read(message, 0, message.Length);
                }
                catch
                {
                    return;
                }
                if (bytesRead == 0)
                {
                    return;
                }
                try
                {

                    Debug.WriteLine(encoder.GetString(message, 0, bytesRead));
                    // The whole buffer is converted, not just bytesRead. Cutting at the first 00
                    // drops the zero-filled rest of the fresh buffer, though a NUL within the data
                    // ends it there too.
                    string strData = Util.ByteArrayToHexString(message);
                    int index = strData.IndexOf("00");
                    if (index == -1)
                    {
                        index = strData.Length;
                    }
                    strData = strData.Substring(0, index).Trim();
                    rec_msg = strData;
                    // A new zeroed buffer keeps bytes from a longer previous read out of the next
                    // conversion.
                    message = new byte[4096];
                    GlobalData.DisplayData(strData);
                    GlobalData.DisplayDataReading(Util.HexString2Ascii(strData));
                    // While an order is being sent, ACK (06) releases the next frame, or EOT once
                    // sendData is empty. Any other reply aborts the transfer with EOT.
                    if (isTransfer)
                    {
                        if (rec_msg == "06")
                        {
                            if (sendData == "")
                            {
                                GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));

                                byte[] retVal1 = Util.HexStringToByteArray("04");
                                dl.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                                sendMsg(Convert.ToChar(0x04).ToString());
                                isTransfer = false;
                                dtList = new DataTable();
                                LastMsg = "";
                            }
                            else
                            {
                                // Long text goes out 240 characters at a time as frames ended by
                                // ETB (0x17). For example, 500 characters gives frames of 240, 240
                                // and 20, the last with ETX, then EOT on the following ACK.
                                if (sendData.Length > 240)
                                {
                                    // Frame numbers count 1 to 7, then wrap to 0.
                                    string cmd = Prefix + sendData.Substring(0, 240);
                                    Prefix++;
                                    if (Prefix > 7) Prefix = 0;
                                    sendData = sendData.Substring(240);
                                    // The checksum covers everything from STX through ETB.
                                    cmd = Convert.ToChar(0x02).ToString() + cmd + Convert.ToChar(0x17) + Util.computeCheckSum(Convert.ToChar(0x02).ToString() + cmd + Convert.ToChar(0x17)) + "\r\n";
                                    dl.GeneralLog("Host:".PadLeft(15, ' ') + cmd);
                                    GlobalData.DisplayDataReading(cmd);
                                    sendMsg(cmd);
                                }
                                else
                                {
                                    string cmd = Prefix + sendData;
                                    Prefix++;
                                    if (Prefix > 7) Prefix = 0;
                                    // Final frame: ETX instead of ETB, and sendData is emptied so
                                    // the next ACK sends EOT.
                                    cmd = Convert.ToChar(0x02).ToString() + cmd + Convert.ToChar(0x03) + Util.computeCheckSum(Convert.ToChar(0x02).ToString() + cmd + Convert.ToChar(0x03)) + "\r\n";
                                    GlobalData.DisplayDataReading(cmd);
                                    dl.GeneralLog("Host:".PadLeft(15, ' ') + cmd);
                                    byte[] retVal1 = System.Text.Encoding.ASCII.GetBytes(cmd);
                                    sendMsg(cmd);
                                    sendData = "";
                                }
                            }
                        }
                        else
                        {
                            dl.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                            sendMsg(Convert.ToChar(0x04).ToString());
                            isTransfer = false;
                            sendData = "";
                            Prefix = 1;
                            LastMsg = "";
                        }
                    }
                    LastMsg = rec_msg;
                    if (LastMsg == "06") LastMsg = "";
                    // ACK goes back for a chunk starting with ENQ or any chunk ending in LF, i.e.
                    // a finished frame.
                    if (strData.StartsWith("05") || strData.EndsWith("0A"))
                    {
                        dl.strPrefix = "log";
                        sendAck();
                    }

                    msg = msg + " " + strData;
                    msg = msg.Trim();
                    // Text not starting with ENQ is dropped, so acknowledgements and stray bytes
                    // don't prefix the next message.
                    if (!msg.StartsWith("05"))
                    {
                        msg = "";
                    }
                    // The message is complete on EOT; msg is cleared here and again inside Insert.
                    if (msg.StartsWith("05") && msg.EndsWith("04"))
                    {
                        dl.strPrefix = "Mimerix";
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

        /// <summary>
        /// Writes ACK (06) to the latest client's stream.
        /// </summary>
        private void sendAck()
        {
            GlobalData.DisplayData("Host: ACK");
            byte[] retVal2 = encoder.GetBytes(Convert.ToChar(0x06).ToString());
            client.GetStream().Write(retVal2, 0, retVal2.Length);
        }
        private void sendMsg(string _msg)
        {


            byte[] retVal2 = encoder.GetBytes(_msg);
            client.GetStream().Write(retVal2, 0, retVal2.Length);
            client.GetStream().Flush();

        }

        string msg = "";
        string rec_msg = "";
        /// <summary>
        /// Strips 05 and 04, converts to ASCII, splits into frames on CR LF and removes each
        /// frame's framing. The text is then rejoined so records split across ETB frames become
        /// whole, and split on CR into records.
        /// </summary>
        public void Insert(string Data)
        {
            msg = "";
            try
            {
                Data = Data.Replace("05", "").Replace("04", "").Trim();
                Data = Util.HexString2Ascii(Data);
                string[] dataPkt = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
                Data = "";
                // The piece after the last CR LF is skipped. Substring drops STX and the frame
                // number (2 characters) and ETX or ETB plus two checksum characters (3), e.g. STX
                // 1 R|1 CR ETX X Y becomes R|1 CR. A piece under five characters throws, and the
                // outer catch drops the whole message.
                for (int i = 0; i < dataPkt.Length - 1; i++)
                {
                    Data += dataPkt[i].Substring(2, dataPkt[i].Length - 5);
                }
                dataPkt = Data.Split('\r');
                string labNo = "";
                Machine = Util.getApp("Machine");
                Mac_Observation objMac = new Mac_Observation();
                // Each record is parsed inside its own try, so one malformed record is skipped
                // without losing the others.
                for (int i = 0; i < dataPkt.Length - 1; i++)
                {
                    try
                    {
                        if (dataPkt[i].Contains("O|"))
                        {
                            // The lab number comes from the order record and applies to the
                            // results after it.
                            labNo = dataPkt[i].Split('|')[2].Trim();
                        }
                        else if (dataPkt[i].Contains("R|"))
                        {
                            // The code is the fourth ^-component of field 2, e.g. ^^^GLU gives
                            // GLU, stored as Machine_GLU.
                            string paramCode = (dataPkt[i].Split('|')[2].Split('^')[3]).Trim();
                            string paramValue = dataPkt[i].Split('|')[3];
                            objMac.LabNo = labNo;
                            objMac.Param = Machine + "_" + paramCode;
                            objMac.Machine = Machine;
                            objMac.Reading = paramValue;
                            // Results are kept only after an order record has set a lab number,
                            // and never when the reading is ----.
                            if (labNo != "")
                            {
                                if (objMac.Reading != "----")
                                {
                                    objMac.AddRecord();
                                }
                            }
                        }

                        // A query record sends the order for its specimen id with ^ removed;
                        // parsing of later records continues.
                        if (dataPkt[i].StartsWith("Q"))
                        {
                            labNo = dataPkt[i].Split('|')[2].Replace("^", "").Trim();
                            sendMachineParam(labNo);
                        }


                    }
                    catch (Exception ex)
                    {

                    }
                }
                if (objMac.dtRecord.Rows.Count > 0)
                {

                    objMac.Insert();
                }
            }
            catch (Exception ex)
            {
                DataLog dl = new DataLog();
                dl.GeneralLog(ex.Message);
            }
        }

        /// <summary>
        /// Looks up the machine's order for the barcode through select_MachineOrder and builds
        /// header, patient, order and terminator records. It then sends ENQ and leaves the framing
        /// to HandleClientComm.
        /// </summary>
        public void sendMachineParam(string barcode)
        {

            string age = ""; string gender = "";
            barcode = barcode.Trim();
            _RequestCode = barcode;
            string PName = "";
            string PId = "";
            string Age = "";
            string Gender = "";
            StringBuilder sb = new StringBuilder();
            StringBuilder tests = new StringBuilder();
            DataTable tblOrder = new DataTable();
            // Both values pass through MySqlHelper.EscapeString before being placed inside the
            // quoted CALL arguments.
            tblOrder = Util.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine) + "','" + MySqlHelper.EscapeString(_RequestCode) + "','') ");
            for (int i = 0; i < tblOrder.Rows.Count; i++)
            {
                // Each assay is written as ^^^code followed by a backslash, e.g. 5 and 9 give
                // ^^^5\^^^9\. PName comes from the last row.
                if ((tblOrder.Rows.Count - 1) != i) tests.Append("^^^" + tblOrder.Rows[i]["AssayNo"].ToString() + "\\");
                else tests.Append("^^^" + tblOrder.Rows[i]["AssayNo"].ToString() + "\\");
                PName = tblOrder.Rows[i]["Pname"].ToString();
                PId = tblOrder.Rows[i]["PatientID"].ToString();
                Age = tblOrder.Rows[i]["Age"].ToString();
                Gender = tblOrder.Rows[i]["Gender"].ToString();
            }
            // With no assays, the test field becomes ^^^^.
            if (tests.ToString() == "")
            {
                tests = new StringBuilder(); tests.Append("^^^^");
            }
            sb.Append("H|\\^|||DiasysTech^R910^1|||||DiasysTech^R910^280001||P|E1394-97|20100527091727\r\n");
            sb.Append("P|1|||" + _RequestCode + "||" + PName + "||19680311||||||||||||||||||\r\n");
            sb.Append("O|1|" + _RequestCode + "||" + tests.ToString() + "|||||||||||||||||||||O\r\n");
            // Records end with CR LF except the terminator, which ends with CR only; the whole
            // text is later cut into frames.
            sb.Append("L|1|N\r");



            //trasnmission Starts here
            sendData = sb.ToString();
            new DataLog { strPrefix = "Order" }.GeneralLog(sendData);
            // Send state is set before ENQ so that the analyser's ACK finds isTransfer true.
            Prefix = 1;
            isTransfer = true;
            GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
            byte[] retVal1 = Util.HexStringToByteArray("05");
            // Written to clientStream, i.e. the most recently accepted connection.
            clientStream.Write(retVal1, 0, retVal1.Length);
            clientStream.Flush();



        }
        /// <summary>
        /// Stops accepting new clients; client threads already started keep running.
        /// </summary>
        public void closeCon()
        {
            listenThread.Abort();
            tcpListener.Stop();
        }
        DataLog dl = new DataLog();
        string Machine = "";

        DataLog dlMsgLog = new DataLog();
        string LastMsg = "";
        /// <summary>
        /// isTransfer, sendData and Prefix carry an order transfer across received ACKs, shared
        /// between sendMachineParam and HandleClientComm.
        /// </summary>
        bool isTransfer = false;
        DataTable dtList = new DataTable();
        string _RequestCode = "";
        string sendData = "";
        int Prefix = 1;
        int strIndex = 0;
        System.Timers.Timer timer1 = new System.Timers.Timer();
    }
}
