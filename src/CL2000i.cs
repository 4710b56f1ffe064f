/*
 * Runs a TCP server that takes HL7 messages in MLLP frames from an analyzer and answers each one
 * on the same connection. load starts a listener thread, which gives every accepted client its own
 * thread running HandleClientComm. That thread joins incoming bytes and passes every complete
 * frame, in arrival order, to saveMessage. Result messages (ORU^R01) become Mac_Observation rows
 * followed by an ACK^R01. Order queries (QRY^Q02) get a QCK^Q02, and when the stored procedure
 * returns orders a DSR^Q03 listing each assay follows. closeCon relies on load having created the
 * listener and thread.
 */
using DataServer;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Diagnostics;
using MySql.Data.MySqlClient;
using System.Data;
using System.IO.Ports;

public class CL2000i
{
    private TcpListener tcpListener;
    private Thread listenThread;
    /// <summary>
    /// Replaced on every read in HandleClientComm; saveMessage uses it to encode replies, so it is
    /// always set before any frame reaches saveMessage.
    /// </summary>
    private ASCIIEncoding encoder;
    private DataLog dl = new DataLog();
    private int _seq = 0;
    /// <summary>
    /// Read from the "Machine" app setting in load; it prefixes every parameter ID and selects
    /// which orders are returned for a query.
    /// </summary>
    private string MachineID = "";

    public void load()
    {
        try
        {
            MachineID = Util.getApp("Machine");

            // Binds all local interfaces on the "PortNo" setting; accepting only begins when
            // ListenForClients calls Start on the new thread.
            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now.ToString());
        }
        catch (Exception ex)
        {
            // Logs the inner exception when there is one, then rethrows so the caller sees that
            // startup failed.
            dl.GeneralLog((ex.InnerException ?? ex).ToString());
            throw ex;
        }
    }

    /// <summary>
    /// Escapes a value for use between single quotes in SQL text; null is treated as an empty
    /// string.
    /// </summary>
    private static string SqlText(string value)
    {
        return MySqlHelper.EscapeString(value ?? "");
    }

    /// <summary>
    /// Runs on listenThread and has no exit condition: it blocks in AcceptTcpClient and starts one
    /// thread per client, so several analyzers can be served at once.
    /// </summary>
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

    /// <summary>
    /// finaldata holds any unfinished frame across reads. The loop ends when Read throws or returns
    /// 0, which is how a closed peer shows up.
    /// </summary>
    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        NetworkStream clientStream = tcpClient.GetStream();
        string finaldata = "";
        // A frame longer than 4096 bytes arrives over several reads and is rejoined in finaldata.
        byte[] message = new byte[4096];

        while (true)
        {
            int bytesRead = 0;
            try
            {
                bytesRead = clientStream.Read(message, 0, 4096);
            }
            catch
            {
                return;
            }
            if (bytesRead == 0)
            {
                return;
            }

            // Set here so saveMessage can encode its replies with it.
            encoder = new ASCIIEncoding();
            Debug.WriteLine(encoder.GetString(message, 0, bytesRead));
            int len = bytesRead;

            // Appends the bytes of this read to any partial message kept from earlier reads.
            // Each complete frame, ended by the 0x1C byte, is passed on without its 0x0B start
            // byte; anything after it waits for the next read.
            for (int i = 0; i < len; i++)
            {
                // Each byte becomes the char with the same code, so bytes above 0x7F are kept as
                // they are rather than replaced, which ASCII decoding would do.
                finaldata = finaldata + Convert.ToChar(message[i]).ToString();
            }
            // The old buffer's contents are already copied into finaldata.
            message = new byte[4096];
            foreach (string frame in Util.TakeMllpMessages(ref finaldata))
            {
                saveMessage(frame, clientStream, tcpClient);
            }
        }
    }

    /// <summary>
    /// Chooses its reply from the message type that the parser returns for MSH 8; any other type
    /// gets no reply. Errors are shown but not rethrown, so the connection stays open and no reply
    /// is sent for a failed message.
    /// </summary>
    private void saveMessage(string Rec_Message, NetworkStream clientStream, TcpClient tcpClient)
    {

        try
        {

            HL7_Parser parser = new HL7_Parser(Rec_Message);
            GlobalData.DisplayData(Rec_Message);
            if (parser.getMessageSegment("MSH", 8) == "ORU^R01")
            {
                #region Insert
                // A single object collects every result of the message through AddRecord and
                // writes them with one Insert after the loop.
                Mac_Observation objObservation = new Mac_Observation();

                // Segments end in CR. The loop stops before the last piece, which is normally the
                // empty text after the final CR, so a last segment without a trailing CR is never
                // read.
                string[] lines = Rec_Message.Split('\r');
                for (int i = 0; i < lines.Length - 1; i++)
                {
                    // With a PID segment, each OBX is one result. For example, "OBX|1|NM|GLU||5.4"
                    // with MachineID "M1" stores Param "M1_GLU" and Reading "5.4", with LabNo
                    // taken from OBR 2.
                    if (lines[i].StartsWith("OBX") && Rec_Message.Contains("PID"))//observation
                    {
                        objObservation.Machine = MachineID;
                        objObservation.LabNo = parser.getMessageSegment("OBR", 2);
                        objObservation.Param = MachineID + "_" + lines[i].Split('|')[3];
                        objObservation.Reading = lines[i].Split('|')[5].Trim();
                        objObservation.Suffix = "";
                        // All fields are reassigned before each AddRecord, so every call uses the
                        // current line's values.
                        objObservation.AddRecord();
                    }
                    else if (lines[i].StartsWith("OBR") && !Rec_Message.Contains("PID"))//observation
                    {
                        // Without a PID segment, each OBR line is one result with its reading in
                        // field 20. LabNo ("OBR 14-OBR 13") and dtentry come from the parser, so
                        // every OBR line gets the same values, while Param and Reading come from
                        // the line itself.
                        objObservation.Machine = MachineID;
                        objObservation.LabNo = parser.getMessageSegment("OBR", 14) + "-" + parser.getMessageSegment("OBR", 13);
                        objObservation.dtentry = parser.getMessageSegment("OBR", 8);
                        objObservation.Param = MachineID + "_" + lines[i].Split('|')[3];
                        objObservation.Reading = lines[i].Split('|')[20].Trim();
                        objObservation.Suffix = "";
                        objObservation.AddRecord();
                    }
                }

                // Called even when no line matched and no record was added.
                objObservation.Insert();
                #endregion

                // Echoes the value that the parser returns for MSH 9 into the reply header and
                // into MSA after AA, so the analyzer can match this acceptance to its message.
                string temp_q = "MSH|^~\\&|||||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||ACK^R01|" + parser.getMessageSegment("MSH", 9) + "|P|2.3.1||||0||ASCII|||" + Convert.ToChar(13);
                temp_q += "MSA|AA|" + parser.getMessageSegment("MSH", 9) + "|Message accepted|||0|" + Convert.ToChar(13);
                GlobalData.DisplayDataReading(temp_q);
                // MLLP framing: a 0x0B start byte, the message, then 0x1C and 0x0D.
                temp_q = Convert.ToChar(11) + temp_q + Convert.ToChar(28) + Convert.ToChar(13);
                byte[] nm = encoder.GetBytes(temp_q);
                clientStream.Write(nm, 0, nm.Length);
                clientStream.Flush();

            }
            else if (parser.getMessageSegment("MSH", 8) == "QRY^Q02")
            {
                // The lab number is the parser's QRD 8 value; it is the key for the order lookup
                // and is repeated in DSP 21.
                string LabNo = parser.getMessageSegment("QRD", 8);

                string _ACK = "MSH|^~\\&|||||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||QCK^Q02|" + parser.getMessageSegment("MSH", 9) + "|P|2.3.1||||0||ASCII|||" + Convert.ToChar(13);
                _ACK += "MSA|AA|" + parser.getMessageSegment("MSH", 9) + "|Message accepted|||0|" + Convert.ToChar(13);

                // The procedure gets the machine ID, the lab number and an empty third argument,
                // each escaped; the rows it returns must have an AssayNo column.
                DataTable dtOrder = Util_local.getDT(" CALL select_MachineOrder('" + SqlText(MachineID) + "','" + SqlText(LabNo) + "','')  ");

                #region NO orders

                if (dtOrder.Rows.Count == 0)
                {
                    // QAK status NF tells the analyzer that nothing was found; no DSR message
                    // follows in this case.
                    _ACK += "ERR|0|" + Convert.ToChar(13) + "QAK|SR|NF|" + Convert.ToChar(13);

                    GlobalData.DisplayDataReading(_ACK);

                    _ACK = Convert.ToChar(11) + _ACK + Convert.ToChar(28) + Convert.ToChar(13);
                    byte[] nm = encoder.GetBytes(_ACK);
                    clientStream.Write(nm, 0, nm.Length);
                    clientStream.Flush();
                }
                #endregion
                else
                {
                    // QAK status OK is sent first as its own frame, and the DSR^Q03 with the
                    // orders follows it.
                    _ACK += "ERR|0|" + Convert.ToChar(13) + "QAK|SR|OK|" + Convert.ToChar(13);

                    GlobalData.DisplayDataReading(_ACK);

                    _ACK = Convert.ToChar(11) + _ACK + Convert.ToChar(28) + Convert.ToChar(13);
                    byte[] nm = encoder.GetBytes(_ACK);
                    clientStream.Write(nm, 0, nm.Length);
                    clientStream.Flush();
                    #region RequstTest
                    StringBuilder sbOrder = new StringBuilder();
                    sbOrder.Append("MSH|^~\\&|||||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||DSR^Q03|4|P|2.3.1||||0||ASCII|||" + Convert.ToChar(13));
                    sbOrder.Append("MSA|AA|1|Message accepted|||0|" + Convert.ToChar(13));
                    sbOrder.Append("ERR|0|" + Convert.ToChar(13));
                    sbOrder.Append("QAK|SR|OK|" + Convert.ToChar(13));
                    _seq++;
                    sbOrder.Append("QRD|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|R|D|2|||RD||OTH|||T|" + Convert.ToChar(13));
                    sbOrder.Append("QRF||||||RCT|COR|ALL||" + Convert.ToChar(13));
                    sbOrder.Append("DSP|1|||||" + Convert.ToChar(13));
                    sbOrder.Append("DSP|2|||||" + Convert.ToChar(13));
                    sbOrder.Append("DSP|3|||||" + Convert.ToChar(13));
                    sbOrder.Append("DSP|4|||||" + Convert.ToChar(13));
                    sbOrder.Append("DSP|5|||||" + Convert.ToChar(13));
                    sbOrder.Append("DSP|6|||||" + Convert.ToChar(13));
                    sbOrder.Append("DSP|7|||||" + Convert.ToChar(13));
                    sbOrder.Append("DSP|8|||||" + Convert.ToChar(13));
                    sbOrder.Append("DSP|9|||||" + Convert.ToChar(13));
                    sbOrder.Append("DSP|10|||||" + Convert.ToChar(13));
                    sbOrder.Append("DSP|11|||||" + Convert.ToChar(13));
                    sbOrder.Append("DSP|12|||||" + Convert.ToChar(13));
                    sbOrder.Append("DSP|13|||||" + Convert.ToChar(13));
                    sbOrder.Append("DSP|14|||||" + Convert.ToChar(13));
                    sbOrder.Append("DSP|15|||||" + Convert.ToChar(13));
                    sbOrder.Append("DSP|16|||||" + Convert.ToChar(13));
                    sbOrder.Append("DSP|17|||||" + Convert.ToChar(13));
                    sbOrder.Append("DSP|18|||||" + Convert.ToChar(13));
                    sbOrder.Append("DSP|19|||||" + Convert.ToChar(13));
                    sbOrder.Append("DSP|20|||||" + Convert.ToChar(13));
                    sbOrder.Append("DSP|21||" + LabNo + "|||" + Convert.ToChar(13));
                    sbOrder.Append("DSP|22|||||" + Convert.ToChar(13));
                    sbOrder.Append("DSP|23||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||" + Convert.ToChar(13));
                    sbOrder.Append("DSP|24|||||" + Convert.ToChar(13));
                    sbOrder.Append("DSP|25|||||" + Convert.ToChar(13));
                    sbOrder.Append("DSP|26||serum|||" + Convert.ToChar(13));
                    sbOrder.Append("DSP|27|||||" + Convert.ToChar(13));
                    sbOrder.Append("DSP|28|||||" + Convert.ToChar(13));
                    int repeat = 29;
                    foreach (DataRow dr in dtOrder.Rows)
                    {
                        sbOrder.Append("DSP|" + repeat + "||" + dr["AssayNo"].ToString() + "^^^|||" + Convert.ToChar(13));
                        repeat++;
                    }

                    // DSC ends the DSP list.
                    sbOrder.Append("DSC||" + Convert.ToChar(13));

                    GlobalData.DisplayDataReading(sbOrder.ToString());

                    // Sent as a second MLLP frame on the same stream, right after the QCK.
                    _ACK = Convert.ToChar(11) + sbOrder.ToString() + Convert.ToChar(28) + Convert.ToChar(13);
                    nm = encoder.GetBytes(_ACK);
                    clientStream.Write(nm, 0, nm.Length);
                    clientStream.Flush();
                    #endregion

                }

            }

        }
        catch (Exception ex)
        {
            // Failures are only displayed; the analyzer gets no reply for this message.
            GlobalData.DisplayDataReading((ex.InnerException ?? ex).ToString());
        }

    }


    /// <summary>
    /// Only the listener thread is aborted and the listener stopped; client threads that are
    /// already running keep going.
    /// </summary>
    public void closeCon()
    {
        this.listenThread.Abort();
        this.tcpListener.Stop();
    }

}
