/*
 * Runs a TCP server that receives analyser messages as hex text, acknowledges them and stores the
 * result records. load starts a listener on the configured port on a background thread; each
 * accepted client gets its own thread running HandleClientComm. That method collects chunks into a
 * message starting with hex 05 and, once it ends with 04, passes it to Insert. Insert converts the
 * hex back to text, removes each frame's two leading and three trailing characters, reads lab
 * numbers from O| records and readings from R| records, adjusts the counts listed under the DLC
 * setting so they total 100, and inserts the rows.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Data;
using System.Windows.Forms;
using System.Threading;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Net;
using System.Diagnostics;
public class GlobalCentralLink
{
    private TcpListener tcpListener;
    private Thread listenThread;
    ASCIIEncoding encoder;
    NetworkStream clientStream;
    TcpClient client;

    DataLog dl = new DataLog();

    public void load()
    {
        try
        {
            encoder = new ASCIIEncoding();
            Machine = Util.getApp("Machine");
            // IPAddress.Any accepts connections on every local interface.
            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));

            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now);
        }
        catch (System.Exception ex) {
            dl.GeneralLog(ex.Message);
            throw (ex);
        }
    }
    private void ListenForClients()
    {
        tcpListener.Start();
        while (true)
        {
            // Each new connection overwrites the client and clientStream fields, so sendMsg always
            // writes to the most recently accepted client.
            client = tcpListener.AcceptTcpClient();
            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            clientThread.Start(client);
            clientStream = client.GetStream();
            if (client.Connected)
            {
                GlobalData.DisplayData("COnnected");
            }
            else
            {
                ListenForClients();

            }
           
        }
    }


    string msg = "";
    string rec_msg = "";
    string Machine = "";
    DataLog dlMsgLog = new DataLog();
    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        NetworkStream clientStream = tcpClient.GetStream();
        string msg = "";
        // The first read uses a buffer sized to the socket's receive buffer; later reads use the
        // 4096-byte buffer created below.
        byte[] message = new byte[tcpClient.ReceiveBufferSize];
        while (true)
        {
            int bytesRead = 0;
            try
            {
              
                bytesRead = clientStream.Read(message, 0, message.Length);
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
                Debug.WriteLine(encoder.GetString(message, 0, bytesRead));

                // The whole buffer is converted, not just the bytes read, so the hex text is cut
                // at the first "00" to drop the zero-filled tail; if no "00" is found the full
                // string is kept.
                String hexvalue = Util.ByteArrayToHexString(message);
                    
                
                int index = hexvalue.IndexOf("00");
                if (index == -1)
                {
                    index = hexvalue.Length;
                }
                hexvalue = hexvalue.Substring(0, index).Trim();

                rec_msg = hexvalue;
                

                // A fresh zeroed buffer keeps bytes from a longer earlier read from showing up in
                // the next conversion.
                message = new byte[4096];

                GlobalData.DisplayData(hexvalue);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(hexvalue));
                
                LastMsg = rec_msg;
                if (LastMsg == "06") LastMsg = "";

                // An ACK is sent when a chunk starts with 05 or ends with 0A (line feed), one per
                // such chunk.
                if (hexvalue.StartsWith("05") || hexvalue.EndsWith("0A"))
                {
                    dl.strPrefix = "log";
                    
                    sendAck(clientStream);

                }

                // msg is local to this thread, so each client builds its own message; text that
                // does not begin with 05 is discarded at once.
                msg = msg + " " + hexvalue;

                msg = msg.Trim();
                if (!msg.StartsWith("05")) msg = "";

                // A message is complete only when it both starts with 05 and ends with 04; the
                // accumulated text is then stored and reset.
                if (msg.StartsWith("05") && msg.EndsWith("04"))
                {
                    dl.strPrefix = "HEX";
                    Insert(msg);
                    msg = "";
                }
            }
            catch (System.Exception ex)
            {
                DataLog objDL = new DataLog();
                objDL.GeneralLog(ex.Message);
            }

        }
      
    }

    private void sendAck(NetworkStream stream)
    {
        GlobalData.DisplayDataReading("Host: ACK");
        byte[] ack = encoder.GetBytes(Convert.ToChar(6).ToString());
        stream.Write(ack, 0, ack.Length);
    }


    private void sendMsg(String _msg)
    {
        byte[] ack = encoder.GetBytes(_msg);
        client.GetStream().Write(ack, 0, ack.Length);
        client.GetStream().Flush();
    }

    private DataTable dtList = new DataTable();
    private string LastMsg = "";
    public void Insert(string Data)
    {
        msg = "";
        try
        {
            // The 05 and 04 marker pairs are removed as text from the hex string before it is
            // turned back into characters.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);

            string[] results = Regex.Split(Data, "\r\n");

            Data = "";
            for (int j = 0; j < results.Length - 1; j++)
            {
                // Each CRLF-separated frame loses its first two and last three characters: for a
                // frame STX, "1", "R|1|...", ETX, "A5" only "R|1|..." is kept; the element after
                // the last CRLF is skipped by the loop bound.
                Data += results[j].Substring(2, results[j].Length - 5);
            }

            // The joined record text is split on carriage returns, and the last element is again
            // skipped by the loop bound.
            string[] result = Data.Split('\r');

            string LabNo = "";
            Machine = Util.getApp("Machine");
            Mac_Observation objMac = new Mac_Observation();
            string LabNoList = string.Empty;

            for (int i = 0; i < result.Length - 1; i++)
            {
                try
                {
                    if (result[i].StartsWith("O|"))
                    {
                        // Field 2 of an O| record is the lab number used for the R| records after
                        // it; LabNoList collects each number once, separated by '|', using a
                        // substring test.
                        LabNo = result[i].Split('|')[2].Trim();
                        if (!LabNoList.Contains(LabNo)) LabNoList = LabNoList + LabNo + "|";
                    }
                    else if (result[i].StartsWith("R|"))
                    {
                        // The parameter is component 3 of field 2 and the reading component 0 of
                        // field 3; a record with fewer parts throws and only that record is
                        // skipped.
                        string Param = result[i].Split('|')[2].Split('^')[3].Trim();
                        string Reading = result[i].Split('|')[3].Split('^')[0].Trim();
                        objMac.LabNo = LabNo;
                        objMac.Param = Machine + "_" + Param;
                        objMac.Machine = Machine;
                        objMac.Reading = Reading;
                        if (LabNo != "")
                        {
                            // Results are kept only after a lab number has been seen, and a
                            // reading of "----" is dropped.
                            if (objMac.Reading != "----")
                            {
                                objMac.AddRecord();
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    GlobalData.DisplayData("Exception_Insert " + ex.Message);
                }
            }

            if (objMac.dtRecord.Rows.Count > 0)
            {
                string[] DLC_LabNo = LabNoList.Split('|');

                foreach (string str in DLC_LabNo)
                {
                    if (string.IsNullOrEmpty(str))
                    {
                        // LabNoList ends with '|', so the split yields an empty last entry; the
                        // loop stops at the first empty one.
                        break;
                    }

                    //Cell Counter DLC Fixer
                    string DLC = Util.getApp("DLC");
                    double Replace_DLC = 100;
                    double dlcTotal = 0;

                    foreach (DataRow objdr in objMac.dtRecord.Rows)
                    {
                        // The DLC setting is tested with Contains, so any parameter name that
                        // appears inside it counts; matching readings are rounded to whole numbers
                        // and padded to two digits, e.g. 4.4 becomes "04".
                        if (DLC.Contains(objdr["Param"].ToString()) && str == objdr["Labno"].ToString())
                        {
                            objdr["Reading"] = Math.Round(Util.GetDouble(objdr["Reading"]), 0).ToString().PadLeft(2, '0');
                            dlcTotal = dlcTotal + Util.GetDouble(objdr["Reading"]);
                        }

                    }
                    objMac.dtRecord.AcceptChanges();
                    // Rounded readings 55, 30, 9, 4 and 1 total 99, giving 1 to add; a total of
                    // exactly 100 or 0 leaves all readings unchanged.
                    Replace_DLC = dlcTotal == 0 ? 0 : 100 - dlcTotal;

                    if (Replace_DLC != 0)
                    {
                        foreach (DataRow objdr in objMac.dtRecord.Rows)
                        {
                            // The difference is added to any row for the same lab number whose
                            // parameter contains "_%NEUTF", so 55 becomes 56 in the example above.
                            if (objdr["Param"].ToString().Contains("_%NEUTF") && str == objdr["Labno"].ToString())
                            {
                                objdr["Reading"] = Math.Round(Util.GetDouble(objdr["Reading"]) + Replace_DLC, 0).ToString().PadLeft(2, '0');
                            }
                        }
                    }
                    objMac.dtRecord.AcceptChanges();
                }

                objMac.Insert();
                // The record table is cleared after Insert so the next message starts empty.
                objMac.dtRecord.Clear();
            }
        }
        catch (System.Exception ex)
        {
            DataLog objDL = new DataLog();
            objDL.GeneralLog(ex.Message);
        }
    }

    public void closeCon()
    {
        // Stops the accept loop and the listener; client threads already running are not stopped
        // here.
        listenThread.Abort();
        tcpListener.Stop();
    }
}
