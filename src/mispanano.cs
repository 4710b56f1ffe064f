/*
 * Runs a TCP server that takes HL7 messages in MLLP framing, stores results and answers order
 * queries. load starts a listener thread on the PortNo setting, and each accepted connection gets
 * its own thread in HandleClientComm. That thread gathers bytes into a string and passes every
 * complete frame to saveMessage. saveMessage reads the message type from MSH: ORU^R01 results
 * become observation rows and get an ACK. QRY^Q02 queries are answered from select_MachineOrder
 * with a QCK and, when orders exist, a DSR^Q03 listing the assays. Other types get no reply.
 */
using DataServer;
using System;
using System.Data;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using System.IO.Ports;

using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

public class mispanano
{
    #region DeviceConnection
    TcpListener tcpListener;
    Thread listenThread;
    ASCIIEncoding encoder;

    DataLog dl = new DataLog();
    int _seq = 0;
    string MachineID = "";
    public void load()
    {
        try
        {
            MachineID = Util.getApp("Machine");
            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now.ToString());
        }
        catch (Exception ex)
        {
            // Constructor errors, such as a port number out of range, are logged and rethrown to
            // load's caller; binding happens later in ListenForClients on its own thread.
            dl.GeneralLog((ex.InnerException ?? ex).ToString());
            throw ex;
        }
    }

    private void ListenForClients()
    {
        tcpListener.Start();

        while (true)
        {
            //blocks until a client has connected to the server
            TcpClient client = tcpListener.AcceptTcpClient();
            // Each client is served on its own thread so a slow connection does not block
            // accepting others; the loop has no exit of its own and closeCon stops it.
            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            clientThread.Start(client);
        }
    }

    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        NetworkStream clientStream = tcpClient.GetStream();
        string rec_message = "";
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
                return;
            }

            // A read error or a zero-byte read ends this client's thread, and any partial frame
            // text is dropped with it.
            if (bytesRead == 0)
            {
                return;
            }

            // encoder is a shared field assigned on each read; saveMessage uses it to encode
            // replies, so it must be set before the first frame is handled.
            encoder = new ASCIIEncoding();
            System.Diagnostics.Debug.WriteLine(encoder.GetString(buffer, 0, bytesRead));

            int l = bytesRead;
            for (int i = 0; i < l; i++)
            {
                // Each byte maps to the char with the same code, so bytes above 127 are kept
                // rather than turned into '?' as ASCIIEncoding would do.
                rec_message = rec_message + Convert.ToChar(buffer[i]).ToString();
            }
            buffer = new byte[4096];
            // rec_message is passed by ref, so the text carried into the next read is whatever
            // TakeMllpMessages leaves in it.
            foreach (string frame in Util.TakeMllpMessages(ref rec_message))
            {
                saveMessage(frame, clientStream, tcpClient);
            }
        }
    }

    private void saveMessage(string Rec_Message, NetworkStream clientStream, TcpClient tcpClient)
    {
        try
        {
            HL7_Parser obj = new HL7_Parser(Rec_Message);
            GlobalData.DisplayData(Rec_Message);
            // The message type is the MSH field the parser returns for index 8. The sender's
            // control ID at index 9 is echoed in every reply.
            if (obj.getMessageSegment("MSH", 8) == "ORU^R01")
            { 
                Mac_Observation objMac = new Mac_Observation();

                string[] data = Rec_Message.Split('\r');
                // Splitting on carriage returns gives one segment per element, and the last
                // element after the final carriage return is not examined. Each OBX gives one row:
                // lab number from OBR index 2, parameter MachineID_ plus pipe field 3, and pipe
                // field 5 rounded to two places, e.g. "5.678" becomes "5.68".
                for (int i = 0; i <= data.Length - 2; i++)
                {
                    if (data[i].StartsWith("OBX"))
                    {
                        objMac.Machine = MachineID;
                        objMac.LabNo =  obj.getMessageSegment("OBR", 2);
                        objMac.Param = MachineID + "_" +  data[i].Split('|')[3];
                        objMac.Reading = Math.Round(Util.GetDouble(data[i].Split('|')[5]), 2).ToString();
                        objMac.Suffix = "";
                        objMac.AddRecord();
                    }
                }
                // Rows are stored before the ACK is built, so an insert failure jumps to the catch
                // and no acknowledgement is sent.
                objMac.Insert();
                string sData = "MSH|^~\\&|Mindray|BS-400|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||ACK^R01|" + obj.getMessageSegment("MSH", 9) + "|P|2.3.1||||0||ASCII|||" + Convert.ToChar(13).ToString() +
                           "MSA|AA|1|Message accepted|||0|" + Convert.ToChar(13).ToString();
                GlobalData.DisplayDataReading(sData);

                // Replies are wrapped in MLLP framing: byte 11 before the message, then bytes 28
                // and 13 after it.
                sData = Convert.ToChar(11).ToString() + sData + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();
                Byte[] value = encoder.GetBytes(sData);
                clientStream.Write(value, 0, value.Length);
                clientStream.Flush();
            }

            else if(obj.getMessageSegment("MSH", 8) == "QRY^Q02")
            { 
                // The barcode comes from QRD index 8 and, together with MachineID, selects pending
                // orders through select_MachineOrder. Both values are escaped before they go into
                // the CALL text.
                string barcode = obj.getMessageSegment("QRD", 8);
                string rtndata = "MSH|^~\\&|||||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||QCK^Q02|" + obj.getMessageSegment("MSH", 9) + "|P|2.3.1||||0||ASCII|||" + Convert.ToChar(13).ToString() +
                    "MSA|AA|1|Message accepted|||0|" + Convert.ToChar(13).ToString()+
                    "ERR|0|" + Convert.ToChar(13).ToString();
                DataTable dt = Util_local.getDT(" CALL select_MachineOrder('"+ MySqlHelper.EscapeString(MachineID ?? "") + "','"+ MySqlHelper.EscapeString(barcode ?? "")+"','')  ");
                if (dt.Rows.Count == 0)
                {
                    // With no orders, the QCK carries QAK NF and no DSR follows.
                    rtndata = rtndata + "QAK|SR|NF|" + Convert.ToChar(13).ToString();
                    GlobalData.DisplayDataReading(rtndata);
                    rtndata = Convert.ToChar(11).ToString() + rtndata + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();
                    Byte[] value = encoder.GetBytes(rtndata);
                    clientStream.Write(value, 0, value.Length);
                    clientStream.Flush();
                }
                else
                {
                    // With orders, the QCK with QAK OK goes first, and the DSR^Q03 follows as a
                    // separate framed message.
                    rtndata = rtndata + "QAK|SR|OK|" + Convert.ToChar(13).ToString();
                    GlobalData.DisplayDataReading(rtndata);
                    rtndata = Convert.ToChar(11).ToString() + rtndata + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();
                    Byte[] value = encoder.GetBytes(rtndata);
                    clientStream.Write(value, 0, value.Length);
                    clientStream.Flush();

                    StringBuilder sb = new StringBuilder();

                    sb.Append("MSH|^~\\&|||||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||DSR^Q03|" + obj.getMessageSegment("MSH", 9) + "|P|2.3.1||||0||ASCII|||" + Convert.ToChar(13).ToString());
                    sb.Append("MSA|AA|1|Message accepted|||0|" + Convert.ToChar(13).ToString());
                    sb.Append("ERR|0|" + Convert.ToChar(13).ToString());
                    sb.Append("QAK|SR|OK|" + Convert.ToChar(13).ToString());
                    _seq++;
                    sb.Append("QRD|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|R|D|1|||RD|" + barcode + "|OTH|||T|" + Convert.ToChar(13).ToString());
                    sb.Append("QRF|BS-800|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||RCT|COR|ALL||" + Convert.ToChar(13).ToString());
                    // DSP 1 to 28 sit at fixed positions: 21 carries the barcode, 23 the current
                    // time and 26 the text serum, while the rest are empty.
                    sb.Append("DSP|1|||||" + Convert.ToChar(13).ToString());
                    sb.Append("DSP|2|||||" + Convert.ToChar(13).ToString());
                    sb.Append("DSP|3|||||" + Convert.ToChar(13).ToString());
                    sb.Append("DSP|4|||||" + Convert.ToChar(13).ToString());
                    sb.Append("DSP|5|||||" + Convert.ToChar(13).ToString());
                    sb.Append("DSP|6|||||" + Convert.ToChar(13).ToString());
                    sb.Append("DSP|7|||||" + Convert.ToChar(13).ToString());
                    sb.Append("DSP|8|||||" + Convert.ToChar(13).ToString());
                    sb.Append("DSP|9|||||" + Convert.ToChar(13).ToString());
                    sb.Append("DSP|10|||||" + Convert.ToChar(13).ToString());
                    sb.Append("DSP|11|||||" + Convert.ToChar(13).ToString());
                    sb.Append("DSP|12|||||" + Convert.ToChar(13).ToString());
                    sb.Append("DSP|13|||||" + Convert.ToChar(13).ToString());
                    sb.Append("DSP|14|||||" + Convert.ToChar(13).ToString());
                    sb.Append("DSP|15|||||" + Convert.ToChar(13).ToString());
                    sb.Append("DSP|16|||||" + Convert.ToChar(13).ToString());
                    sb.Append("DSP|17|||||" + Convert.ToChar(13).ToString());
                    sb.Append("DSP|18|||||" + Convert.ToChar(13).ToString());
                    sb.Append("DSP|19|||||" + Convert.ToChar(13).ToString());
                    sb.Append("DSP|20|||||" + Convert.ToChar(13).ToString());
                    sb.Append("DSP|21||" + barcode + "|||" + Convert.ToChar(13).ToString());
                    sb.Append("DSP|22|||||" + Convert.ToChar(13).ToString());
                    sb.Append("DSP|23||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||" + Convert.ToChar(13).ToString());
                    sb.Append("DSP|24|||||" + Convert.ToChar(13).ToString());
                    sb.Append("DSP|25|||||" + Convert.ToChar(13).ToString());
                    sb.Append("DSP|26||serum|||" + Convert.ToChar(13).ToString());
                    sb.Append("DSP|27|||||" + Convert.ToChar(13).ToString());
                    sb.Append("DSP|28|||||" + Convert.ToChar(13).ToString());
                    // One DSP 29 line is added per order row, holding that row's AssayNo followed
                    // by ^^^.
                    foreach (DataRow dr in dt.Rows)
                    {
                        sb.Append("DSP|29||" + dr["AssayNo"].ToString() + "^^^|||" + Convert.ToChar(13).ToString());
                    }
                    sb.Append("DSC||" + Convert.ToChar(13).ToString());

                    GlobalData.DisplayDataReading(sb.ToString());
                    rtndata = Convert.ToChar(11).ToString() + sb.ToString() + Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();
                    value = encoder.GetBytes(rtndata);
                    clientStream.Write(value, 0, value.Length);
                    clientStream.Flush();
                }
            }


        }
        catch (Exception ex)
        {
            // Any parse, database or write error is only shown on the display; the client loop
            // keeps the connection open for the next frame.
            GlobalData.DisplayDataReading((ex.InnerException ?? ex).ToString());
        }
    }

    private void saveMessage(string Rec_Message)
    {

    }

    public void closeCon()
    {
        // Aborts the accept thread and stops the listener; client threads already running are not
        // stopped here.
        listenThread.Abort();
        tcpListener.Stop();
    }
    #endregion
}
