/*
 * Runs a TCP server for instruments that send ENQ (0x05), then CR LF–ended frames, then EOT
 * (0x04). Each read is turned into a hex string, acknowledged with ACK (0x06) when it starts with
 * ENQ or ends with LF, and added to a per-connection buffer. When the buffer holds a whole ENQ…EOT
 * exchange, Insert decodes it and stores the R result records and the M records that contain "QC".
 * The instrument code in each record is looked up in the mac_machinemaster rows read once by load.
 * Readings whose code matches no row are dropped.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Diagnostics;
using MySql.Data.MySqlClient;
using System.Data;
using System.IO.Ports;
using System.Text.RegularExpressions;

public class CentreLinktTallara
{
    private TcpListener tcpListener;
    private Thread listenThread;
    private ASCIIEncoding encoder;
    private NetworkStream clientStream;
    private DataLog dl = new DataLog();
    private string msg = "";
    private string rec_msg = "";
    private string Machine = "";
    private DataLog dlMsgLog = new DataLog();
    private string LastMsg = "";
    private DataTable dtList = new DataTable();
    DataTable dtMachineMaster = new DataTable();
    private TcpClient client;

    public void load()
    {
        try
        {
            encoder = new ASCIIEncoding();

            // Log entries written through dlMsgLog get the "Error" prefix.
            dlMsgLog.strPrefix = "Error";
            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now.ToString());


            try
            {
                // Loaded once. If this fails the table stays empty, so no later reading finds a
                // machine and none is stored.
                dtMachineMaster = Util.getDT("SELECT * FROM mac_machinemaster WHERE MachineCode<>'' ;");
            }
            catch (Exception ex)
            {
                GlobalData.DisplayData(ex.Message);
                dlMsgLog.GeneralLog("MachineMaster Load Error " + ex.Message);
            }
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
        while (true)
        {
            // The shared client field is overwritten on every accept. sendMsg always writes to
            // the most recently accepted connection.
            client = this.tcpListener.AcceptTcpClient();
            Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
            clientThread.Start(client);
            clientStream = client.GetStream();

            if (client.Connected)
            {
                GlobalData.DisplayData("Connected");
            }
            else { this.ListenForClients(); }
            
        }
    }

    /// <summary>
    /// The buffer starts at ReceiveBufferSize and is replaced by a 4096-byte one after the first
    /// read. msg here is a local, one per connection, and separate from the field of the same name.
    /// </summary>
    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        NetworkStream clientStream = tcpClient.GetStream();
        string msg = "";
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
                return;
            }
            if (bytesRead == 0)
            {
                return;
            }

            try
            {
                Debug.WriteLine(encoder.GetString(message, 0, bytesRead));
                // The whole buffer, including the unused zero bytes after bytesRead, is converted;
                // cutting at the first "00" removes that zero tail, and with no "00" the whole
                // string is kept.
                string hexstr = Util.ByteArrayToHexString(message);

                int i = hexstr.IndexOf("00");
                if (i == -1)
                {
                    i = hexstr.Length;
                }
                hexstr = hexstr.Substring(0, i);
                hexstr = hexstr.Trim();
                rec_msg = hexstr;
                message = new byte[4096];
                GlobalData.DisplayData(hexstr);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(hexstr));

                
                LastMsg = rec_msg;
                if (LastMsg == "06") { 
                    LastMsg = ""; 
                }              

               
                // An ACK follows the opening ENQ and each frame that ends in LF, on this client's
                // own stream.
                if (hexstr.StartsWith("05") || hexstr.EndsWith("0A")) { dl.strPrefix = "log"; sendAck(clientStream); }
                msg = msg + " " + hexstr;
                msg = msg.Trim();

                // Text that does not begin with ENQ is thrown away, so a buffered exchange must
                // start with a read that begins with 05.
                if (!msg.StartsWith("05")) { msg = ""; }

                // Complete once it starts with ENQ and ends with EOT; the buffer is cleared so the
                // next exchange starts empty.
                if (msg.StartsWith("05") && msg.EndsWith("04")) {dl.strPrefix = "HEX"; Insert(msg); msg = ""; }

            }
            catch (Exception ex)
            {
                // Errors are logged and the read loop goes on.
                DataLog objLog = new DataLog();
                objLog.GeneralLog(ex.Message);
            }

        }
    }

    /// <summary>
    /// Writes one ACK byte (0x06) to the given stream.
    /// </summary>
    private void sendAck(NetworkStream stream)
    {
        byte[] array = encoder.GetBytes(Convert.ToChar(6).ToString());
        stream.Write(array, 0, array.Length);

    }

    /// <summary>
    /// Encodes as ASCII and flushes, writing to the shared client field.
    /// </summary>
    private void sendMsg(string _msg)
    {

        byte[] array = encoder.GetBytes(_msg);
        client.GetStream().Write(array, 0, array.Length);

        client.GetStream().Flush();
    }

    /// <summary>
    /// Clears the msg field; the connection's buffer is the local in HandleClientComm and is
    /// cleared there.
    /// </summary>
    public void Insert(string Data)
    {
        msg = "";
        try
        {
            // Removes the ENQ and EOT hex pairs before converting back to text.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            // Each CR LF–ended piece is one frame; the loop skips the empty piece after the last
            // CR LF.
            string[] lines = Regex.Split(Data, "\r\n");

            Data = "";
            for (int i = 0; i < lines.Length - 1; i++)
            {
                Data += lines[i].Substring(2, lines[i].Length - 5);
            }


            lines = Data.Split('\r');
            string LabNo = "";

            Mac_Observation objObservation = new Mac_Observation();
            string _sampleType = string.Empty;

            for (int i = 0; i < lines.Length - 1; i++)
            {
                try
                {
                    if (lines[i].StartsWith("O|"))
                    {
                        // The O record's field 2 sets the lab number used by the R records that
                        // follow it.
                        LabNo = lines[i].Split('|')[2].Trim();
                    }
                    else if (lines[i].StartsWith("R|") && lines[i].Split('|')[8] == "F")
                    {
                        // Only R records with "F" in field 8 are read. The name is component 3 of
                        // field 2 ("^^^GLU" gives GLU), the value is component 0 of field 3, and
                        // the instrument code is component 0 of field 13.
                        string _Param = lines[i].Split('|')[2].Split('^')[3].Trim();
                        string _Value = lines[i].Split('|')[3].Split('^')[0].Trim();
                        objObservation.LabNo = LabNo;
                        objObservation.Reading = _Value;
                        string _MachineCode = lines[i].Split('|')[13].Split('^')[0].Trim();
                        // If no master row matches, the reading is not stored.
                        bool _matched = false;
                        // Every row is checked, so if several rows share the code, the last one
                        // decides Machine and Param.
                        foreach (DataRow dr in dtMachineMaster.Rows)
                        {
                            if (dr["MachineCode"].ToString() == _MachineCode)
                            {
                                _matched = true;
                                objObservation.Machine = dr["MACHINEID"].ToString().Trim();
                                objObservation.Param = dr["MACHINEID"].ToString().Trim() + "_" + _Param.Trim();

                            }
                        }

                        // A reading of "----" is not stored.
                        if (_matched && objObservation.Reading != "----")
                        {
                            objObservation.AddRecord();
                        }


                    }
                    else if (lines[i].StartsWith("M|") && lines[i].Contains("QC")) { 
                        // For QC M records, field 3 holds "lab^code", field 4 holds the parameter,
                        // and component 0 of field 5 holds the reading.
                        string _MachineCode = lines[i].Split('|')[3].Split('^')[1].Trim();
                        objObservation.LabNo = lines[i].Split('|')[3].Split('^')[0].Trim();
                        bool _matched = false;
                        foreach (DataRow dr in dtMachineMaster.Rows)
                        {
                            if (dr["MachineCode"].ToString() == _MachineCode)
                            {
                                _matched = true;
                                objObservation.Machine = dr["MACHINEID"].ToString().Trim();
                                objObservation.Param = dr["MACHINEID"].ToString().Trim() + "_" + lines[i].Split('|')[4].Trim();

                            }
                        }

                        objObservation.Reading = lines[i].Split('|')[5].Split('^')[0].Trim();
                        if (_matched)
                            objObservation.AddRecord();
                    
                    }
                  
                }
                catch (Exception ex)
                {
                    // A bad record, such as one with too few fields, is skipped, and the later
                    // records are still read.
                    GlobalData.DisplayData("Exception_Insert " + ex.Message);
                }
            }

            // Clearing after Insert keeps these rows from being written again.
            if (objObservation.dtRecord.Rows.Count > 0)
            {
                objObservation.Insert();
                objObservation.dtRecord.Clear();
            }
        }
        catch (Exception ex)
        {
            DataLog objLog = new DataLog();
            objLog.GeneralLog(ex.Message);
        }
    }


    /// <summary>
    /// Stops accepting clients; threads already serving clients are not stopped here.
    /// </summary>
    public void closeCon()
    {
        listenThread.Abort();
        tcpListener.Stop();
    }

}
