/*
 * Receivers for four analyzers. Each takes bytes from the shared serial port or a TCP client,
 * shows them through GlobalData, replies with ACK, and gathers the spaced hex pairs until its
 * completion pattern appears. Insert then strips control pairs, decodes the hex back to text, and
 * pulls out a lab number and readings. It stores them through Mac_Observation's AddRecord and then
 * Insert. XS800i_serial cuts readings from fixed offsets listed by DataLog.ReadParam; the others
 * split ASTM-style records on CR, '|' and '^'. YumizenH550 can also send queued lines frame by
 * frame while isTransfer is set.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;

using System.IO.Ports;
using System.Windows.Forms;
using System.Diagnostics;

using System.Net.Sockets;

using System.Net;
using System.Text.RegularExpressions;
using System.Threading;


/// <summary>
/// msg carries the partial frame from one DataReceived event to the next; SerialPort raises that
/// event on a thread-pool thread.
/// </summary>
public class XS800i_serial
{
    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    string msg = "";
    string Machine = "";
    Mac_Observation objMac = new Mac_Observation();
    /// <summary>
    /// Sets GlobalData.DtrEnable before OpenPort, then takes the shared port and subscribes.
    /// Calling it twice subscribes the handler twice.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
       


        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);

      
    }

    /// <summary>
    /// A read takes whatever bytes are waiting, which may be part of a frame or more than one, and
    /// ACK goes out before completeness is checked. Any exception is swallowed without a log entry.
    /// </summary>
    void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        try
        {
            if (port.IsOpen)
            {
                int len = port.BytesToRead;
                byte[] buff = new byte[len];
                port.Read(buff, 0, len);
                string hexValue = Util.ByteArrayToHexString(buff).Trim();
                GlobalData.DisplayData(hexValue);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(hexValue));

                SendACK();
                // Chunks are joined with one space to keep the pair format. A buffer that does not
                // begin with STX ("02") is thrown away, so a continuation chunk arriving with no
                // kept start is lost.
                msg = msg.Trim() + " " + hexValue.Trim();
                msg = msg.Trim();
                if (!msg.StartsWith("02"))
                {
                    msg = "";
                }
                // Until the buffer ends with this exact tail of pairs it keeps growing; Insert
                // clears it.
                if (msg.StartsWith("02") && msg.EndsWith("20 30 30 30 30 03"))
                {
                    Insert(msg);
                }

            }
        }
        catch (Exception)
        {
        }
    }
    /// <summary>
    /// Each ReadParam row gives a parameter name, a start index and length in the decoded text, and
    /// a divisor in strDecimal. The row named labno (tabs ignored, any letter case) gives the lab
    /// number; every other row gives a reading. Example: strIndex 10, strLength 4 and strDecimal 10
    /// turn the text "0123" at offset 10 into 123 / 10 = "12.3".
    /// </summary>
    public void Insert(string Data)
    {
        msg = "";
        try
        {
            Data = Data.Replace("02", "").Replace("03","");
            Data = Util.HexString2Ascii(Data.Trim());
            // '*' becomes '0' before slicing, so a field such as "*12" parses as 12 instead of
            // throwing.
            Data = Data.Replace("*", "0");


            DataTable dtParam = new DataTable();
            dtParam.Columns.Add("Machine_Param");
            dtParam.Columns.Add("strIndex");
            dtParam.Columns.Add("strLength");
            dtParam.Columns.Add("strDecimal");
            dtParam.AcceptChanges();
            DataLog dl = new DataLog();            
            dtParam = dl.ReadParam(dtParam).Copy();
            string LabNo = "";

            objMac = new Mac_Observation();
          

            foreach (DataRow dr in dtParam.Rows)
            {
                if (Util.GetString(dr["Machine_Param"]).Replace("\t","").ToLower() == "labno")
                {
                    // If the labno slice runs past the text, Substring throws and the outer catch
                    // logs the message.
                    LabNo = Data.Substring(Util.GetInt(dr["strIndex"]), Util.GetInt(dr["strLength"]));
                    break;
                }
            }
            try
            {
                LabNo = Util.GetString(LabNo);                
            }
            catch (Exception)
            {
            }


            // Without a lab number no readings are added, and the frame ends here with nothing
            // stored and nothing logged.
            if (LabNo != "")
            {
                // An exception in this loop ends it without a log entry, but rows already added
                // are still written below.
                try
                {
                    foreach (DataRow dr in dtParam.Rows)
                    {
                        if (Util.GetString(dr["Machine_Param"]).ToLower() != "labno")
                        {
                            // A slice past the end of the decoded text is logged and skipped, so
                            // the remaining parameters are still stored.
                            if (Util.GetInt(dr["strIndex"]) + Util.GetInt(dr["strLength"]) > Data.Length)
                            {
                                dl.GeneralLog("Parameter " + Util.GetString(dr["Machine_Param"]) + " lies outside the received frame");
                                continue;
                            }
                            string strReading = Data.Substring(Util.GetInt(dr["strIndex"]), Util.GetInt(dr["strLength"]));

                            // A blank slice reads as 0. A blank or zero strDecimal makes this a
                            // float division by zero, which gives an infinite or NaN value instead
                            // of an exception.
                            strReading = Util.GetString(Util.GetFloat(strReading) / Util.GetFloat(dr["strDecimal"]));

                            objMac.LabNo = LabNo;
                            objMac.Machine = Util.getApp("Machine");
                            objMac.Param = Util.getApp("Machine") + "_" + Util.GetString(dr["Machine_Param"]);
                            objMac.Reading = strReading;
                            objMac.AddRecord();

                        }



                    }



                }
                catch (Exception)
                {
                }



            }



            // Only a frame that produced rows reaches the database.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }


        }
        catch (Exception ex)
        {
            // Rows gathered before the exception are written first, then the message is logged.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }


            DataLog dlNew = new DataLog();

            dlNew.GeneralLog( ex.Message);
        }


    }



    private void SendACK()
    {
        byte[] ackValue = Util.HexStringToByteArray("06");
        port.Write(ackValue, 0, ackValue.Length);
    }
}

/// <summary>
/// Reads one transmission from ENQ to EOT over the shared serial port; msg holds its hex pairs in
/// between.
/// </summary>
public class Xt1800iSerialReceiver
{
    SerialPort port = new SerialPort();

    string msg = "";
    string Machine = "";
    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;


        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
    }

    void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        // Exceptions from reading or writing the port are not caught here; only Insert catches its
        // own.
        if (!port.IsOpen) return;

        int len = port.BytesToRead;
        byte[] buff = new byte[len];
        port.Read(buff, 0, len);
        string hexValue = Util.ByteArrayToHexString(buff).Trim();
        GlobalData.DisplayData(hexValue);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(hexValue));


        SendACK();
        msg = msg.Trim() + " " + hexValue.Trim();
        msg = msg.Trim();
        // Text is kept only from an ENQ ("05") onward, and the transmission is complete once its
        // last pair is EOT ("04").
        if (!msg.StartsWith("05")) msg = "";
        if (msg.StartsWith("05") && msg.EndsWith("04"))
        {
            Insert(msg);
        }
    }

    /// <summary>
    /// The decoded text is split into records on CR. The lab number comes from a fixed position:
    /// the record at index 6, field 3, component 2 after splitting on '^'. Results are read from
    /// record 7 up to record 64 or the second-to-last record, whichever comes first. The record
    /// after the final CR is never read.
    /// </summary>
    public void Insert(string Data)
    {
        msg = "";
        try
        {

            Data = Data.Replace("05", "").Replace("02", "").Replace("03", "").Replace("04", "").Replace("0A", "").Trim();
            Data = Util.HexString2Ascii(Data);

            string[] lines = Data.Split('\r');
            string LabNo = lines[6].Split('|')[3].Split('^')[2].Trim();
            Mac_Observation obj = new Mac_Observation();
            for (int j = 7; j < 65 && j < lines.Length - 1; j++)
            {
                string TestCode = "";
                string Reading = "";
                // The first character of each record is skipped before the "R|" test. The test
                // code is component 4 of field 2 and the reading is field 3; a reading of "----"
                // is not stored. One Mac_Observation is reused, with its fields overwritten before
                // each AddRecord.
                if (lines[j].Substring(1).StartsWith("R|"))
                {
                    TestCode = lines[j].Split('|')[2].Split('^')[4].Trim();
                    Reading = lines[j].Split('|')[3];

                    obj.LabNo = LabNo;
                    obj.Param = Machine + "_" + TestCode;
                    obj.Machine = Machine;
                    obj.Reading = Reading;
                    if (obj.Reading != "----")
                    obj.AddRecord();

                }


            }
            if (obj.dtRecord.Rows.Count > 0)
            {

                // Readings whose Param appears anywhere in the DLC setting text are rounded to
                // whole numbers, padded to two digits and summed. The shortfall from 100 is then
                // added to each "_NEUT%" parameter. Example: listed readings 55.4, 30.2, 10.1, 3.0
                // and 0.9 round to 55, 30, 10, 3 and 1, which total 99, so a NEUT% of 55 becomes
                // 56. A missing DLC setting makes Contains throw, and the catch logs it before
                // anything is inserted.
                string strList = Util.getApp("DLC");
                double  shortfall = 100;
               
                double dTemp = 0;

                foreach (DataRow dr in obj.dtRecord.Rows)
                {
                    if (strList.Contains(dr["Param"].ToString()))
                    {
                        // Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
                        dr["Reading"] = System.Math.Round(Util.GetDouble(dr["Reading"]), 0).ToString().PadLeft(2, '0');
                        dTemp += Util.GetDouble(dr["Reading"]);
                    }


                }

                obj.dtRecord.AcceptChanges();
                // A sum of zero, as when no listed parameter arrived, leaves every reading
                // unchanged.
                shortfall = dTemp == 0 ? 0 : 100 - dTemp;


                if (shortfall != 0)
                {
                    foreach (DataRow dr in obj.dtRecord.Rows)
                    {
                        if (dr["Param"].ToString().Contains("_NEUT%"))
                        {
                            dr["Reading"] = System.Math.Round(Util.GetDouble(dr["Reading"]) + shortfall, 0).ToString().PadLeft(2, '0');

                        }


                    }



                }


                obj.dtRecord.AcceptChanges();

                obj.Insert();
            }

        }
        catch (Exception ex)
        {
            DataLog dl = new DataLog();
            dl.GeneralLog(ex.Message);
        }


    }

    private void SendACK()
    {
        byte[] ackValue = Util.HexStringToByteArray("06");
        port.Write(ackValue, 0, ackValue.Length);
    }

}
/// <summary>
/// TCP receiver. Every received chunk is acknowledged as soon as it is read and parsed once the
/// transmission ends with EOT, or a block opened by STX ends with ETX.
/// </summary>
public class XT2000i_server_dia
{
    /// <summary>
    /// load sets tcpListener and listenThread, and closeCon uses them. All client threads share
    /// encoder, and each chunk replaces it.
    /// </summary>
    TcpListener tcpListener;
    Thread listenThread;

    DataLog dl = new DataLog();

    /// <summary>
    /// Only Insert clears this field; each client thread keeps its own local buffer of the same
    /// name.
    /// </summary>
    string msg = "";
    string Machine = "";

    System.Text.ASCIIEncoding encoder;
   
    /// <summary>
    /// Listens on every local address at PortNo from appSettings; a missing or blank PortNo becomes
    /// port 0 through GetInt. The listener starts inside ListenForClients, so an error from Start
    /// occurs on that thread and is not caught here.
    /// </summary>
    public void load()
    {
        

        try
        {
            Machine = Util.getApp("Machine");
            tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
            
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();

         
                
            dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now.ToString());

        }
        catch(Exception ex)
        {
            dl.GeneralLog(ex.Message);
            throw ex;
        }
    }
    /// <summary>
    /// The loop ends only through an exception or an abort of the thread, as closeCon does; each
    /// accepted client gets its own thread.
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
    /// <summary>
    /// Reads chunks of up to 54096 bytes and returns when a read fails or the client closes.
    /// </summary>
    private void HandleClientComm(object client)
    {
        TcpClient tcpClient = (TcpClient)client;
        NetworkStream clientStream = tcpClient.GetStream();

        byte[] message = new byte[54096];
        int bytesRead;
        string msg = "";

        while (true)
        {
            bytesRead = 0;

            try
            {
                //blocks until a client sends a message
                bytesRead = clientStream.Read(message, 0, 54096);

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

            //message has successfully been received


            try
            {

                encoder = new System.Text.ASCIIEncoding();
                System.Diagnostics.Debug.WriteLine(encoder.GetString(message, 0, bytesRead));


                // The whole buffer is converted, not just bytesRead bytes, and the text is cut at
                // the first "00" pair. A zeroed array replaces message after every chunk, so that
                // cut normally lands at the end of the new data. A zero byte inside the data also
                // ends the text there.
                string hexValue = Util.ByteArrayToHexString(message);

                int num = hexValue.IndexOf("00");
                if (num == -1)
                {
                    num = hexValue.Length;
                }
                message = new byte[54096];
                hexValue = hexValue.Substring(0, num).Trim();
                GlobalData.DisplayData(hexValue);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(hexValue));


                sendAck(clientStream);
               
                msg = msg + " " + hexValue;
                msg = msg.Trim();
               
                // Chunks build up per client until the transmission ends with EOT, or a block
                // opened by STX ends with ETX.
                if (msg.EndsWith("04") || (msg.StartsWith("02") && msg.EndsWith("03")))
                {
                    // Insert runs on this client's thread, so a slow database write holds up
                    // reading from this client only.
                    Insert(msg);
                    msg = "";
                }


            }
            catch (Exception ex)
            {

                DataLog dlNew = new DataLog();
                dlNew.strPrefix = "HandleClientComm";
                dlNew.GeneralLog(ex.ToString());
            }
        }
    }
    private void sendAck(NetworkStream clientStream)
    {
        // ACK encodes as a single byte.
        byte[] buffer = encoder.GetBytes(Convert.ToChar(Util.ACK).ToString());   
            clientStream.Write(buffer, 0, buffer.Length);
    }
    /// <summary>
    /// An "O|" record sets the lab number for the "R|" records after it, so results before any
    /// order record are skipped. Field 12 is the result time; when it is blank or absent, the
    /// current time is used as yyyyMMddHHmmss. Each record has its own try, so a bad record is
    /// logged and the rest still go through. The text after the last CR is not read.
    /// </summary>
    public void Insert(string Data)
    {
        msg = "";
        try
        {

            Data = Data.Replace("05", "").Replace("02", "").Replace("03", "").Replace("04", "").Replace("0A", "").Trim();
            Data = Util.HexString2Ascii(Data);
            

            string[] lines = Data.Split('\r');
            string LabNo = "";
            Mac_Observation objMac = new Mac_Observation();
            for (int j = 0; j < lines.Length - 1; j++)
            {

                try
                {
                    if (lines[j].StartsWith("O|"))
                    {
                        LabNo = lines[j].Split('|')[3].Split('^')[2].Trim();
                    }
                    else if (lines[j].StartsWith("R|"))
                    {
                        string entry = "";
                        try
                        {
                            entry = lines[j].Split('|')[12].Trim();
                            if (string.IsNullOrEmpty(entry)) entry = System.DateTime.Now.ToString("yyyyMMddHHmmss");
                        }
                        catch (Exception exEntry)
                        {
                            GlobalData.DisplayData(exEntry.Message);
                            entry = System.DateTime.Now.ToString("yyyyMMddHHmmss");
                        }

                        objMac.dtentry = entry;

                        string TestCode = lines[j].Split('|')[2].Split('^')[4].Trim();
                        string Reading = lines[j].Split('|')[3];

                        objMac.LabNo = LabNo;
                        objMac.Param = Machine + "_" + TestCode;
                        objMac.Machine = Machine;
                        objMac.Reading = Reading;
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
                    DataLog dlNew = new DataLog();
                    dlNew.strPrefix = "exceptionInsert";
                    dlNew.GeneralLog(ex.ToString());
                }

            }
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
                objMac.dtRecord.Clear();
            }
        }
        catch (Exception ex)
        {
            DataLog dlNew = new DataLog();
            dlNew.GeneralLog(ex.Message);
        }


    }

    public void closeCon()
    {
        // Only the accept thread is stopped; client threads keep reading from connections that are
        // already open.
        listenThread.Abort();
        tcpListener.Stop();
    }
}
public class YumizenH550
{


    SerialPort port = new SerialPort();

    /// <summary>
    /// msg holds pairs not yet filed, and MsgData the transmission from ENQ onward. For sending,
    /// sendData holds lines split on '\n', strIndex points at the next line, and Prefix is its
    /// frame number.
    /// </summary>
    string msg = "";
    string Machine = "";
    string sendData = "";
    bool isTransfer = false;
    string _RequestCode = "";
    int Prefix = 1;
    string MsgData = "";
    int strIndex = 0;
    DataLog dlMsgLog = new DataLog();
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        GlobalData.DtrEnable = true;
        port = GlobalData.comPort;


        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
        
    }
    public string RacNo;
    public string Pos;

    void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;

        int len = port.BytesToRead;
        byte[] buff = new byte[len];
        port.Read(buff, 0, len);
        string hexValue = Util.ByteArrayToHexString(buff).Trim();
        GlobalData.DisplayData(hexValue);       

        // A chunk stays in msg and joins the next one until it begins with ENQ or EOT, or begins
        // with STX and ends in CR LF. It is then filed into MsgData and acknowledged. A chunk
        // holding an ACK pair clears both buffers.
        msg = msg.Trim() + " " + hexValue.Trim();
        msg = msg.Trim();

        
        dlMsgLog.GeneralLog("Pentra_Astm:".PadLeft(15, ' ') + Util.HexString2Ascii(hexValue));

      
        if (msg.StartsWith("05"))
        {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();

        }
        else if (msg.StartsWith("02") && msg.EndsWith("0D 0A")) //frame end
        {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("04"))
        {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.Contains("06"))
        {
            msg = "";
            MsgData = "";
            
            
        }

        MsgData = MsgData.Trim();
        // While sending, each lone ACK from the instrument sends the next line as STX, frame
        // number, line, ETX, checksum and CR LF. Once all lines are sent, the next ACK is answered
        // with EOT, and any other reply ends the transfer with EOT. Frame numbers run 1 to 7, then
        // 0. Example: a first line "H|x" goes out as STX "1H|x" ETX, then its computeCheckSum pair
        // and CR LF.
        if (isTransfer)
        {
            if (hexValue == "06")
            {
                if (sendData.Split('\n').Length == strIndex)
                {
                    GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                    byte[] ack = Util.HexStringToByteArray("04");
                    Prefix = 1;
                    strIndex = 0;
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                    port.Write(ack, 0, ack.Length);
                    isTransfer = false;
                    sendData = "";
                    
                   
                }
                else
                {
                    string tmpData = Prefix + sendData.Split('\n')[strIndex];
                    Prefix++;
                    if (Prefix > 7) Prefix = 0;
                    strIndex++;

                    String chkSum = Util.computeCheckSum(Convert.ToChar(2) + tmpData + Convert.ToChar(3));

                    tmpData = Convert.ToChar(2) + tmpData + Convert.ToChar(3) + chkSum + "\r\n";
                    GlobalData.DisplayDataReading((tmpData));
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + (tmpData));
                    byte[] a = System.Text.Encoding.ASCII.GetBytes(tmpData);
                    port.Write(a, 0, a.Length);                   
                }
            }
            else
            {
                byte[] eot = Util.HexStringToByteArray("04");
                port.Write(eot, 0, eot.Length);
                isTransfer = false;
                sendData = "";
                Prefix = 1;
            }
        }


        // MsgData is kept only once it begins with ENQ. When it ends with EOT, it is logged in
        // hex, shown as text and parsed.
        if (!MsgData.StartsWith("05"))
        {
            MsgData = "";
            msg = "";
        }
        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
        {


            DataLog dlNew = new DataLog();
            dlNew.strPrefix = "Hex";
            dlNew.GeneralLog((MsgData));


            GlobalData.DisplayData(Util.HexString2Ascii(MsgData));


            Insert(MsgData);
        }





    }

    /// <summary>
    /// Frames are split at CR LF. Each loses its first two characters (STX and frame number) and
    /// its last three (ETX or ETB and two checksum digits), and the rest are joined so records
    /// split across frames run on. A frame shorter than five characters throws, and the catch logs
    /// it.
    /// </summary>
    public  void Insert(string Data)
    {
       
        try
        {
            MsgData = "";
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] r = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < r.Length - 1; i++)
            {
                Data += r[i].Substring(2, r[i].Length - 5);
            }
            string[] lines = Data.Split('\r');
            string LabNo = "";
            string Reading = "";
            string TestCode = "";
            Mac_Observation objMac = new Mac_Observation();

            for (int j = 0; j < lines.Length - 1; j++)
            {


                if (lines[j].StartsWith("O|"))
                {
                    // A lab number with components is cut at the first '^', so "12345^7^1" gives
                    // "12345".
                    LabNo = lines[j].Split('|')[2].Trim();
                    if (LabNo.Contains("^")) LabNo = lines[j].Split('|')[2].Split('^')[0].Trim();
                }
                else if (lines[j].StartsWith("R|") && lines[j].Contains("^^^") )
                {
                    string entry = "";
                    try
                    {
                        entry = lines[j].Split('|')[12].Trim();
                        if (string.IsNullOrEmpty(entry)) entry = System.DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    catch (Exception exEntry)
                    {
                        GlobalData.DisplayData(exEntry.Message);
                        entry = System.DateTime.Now.ToString("yyyyMMddHHmmss");
                    }

                    objMac.dtentry = entry;

                    // The test code is component 3 of field 2, so "^^^WBC" gives "WBC", stored as
                    // Machine_WBC. Here results are stored even with an empty lab number or a
                    // "----" reading.
                    TestCode = lines[j].Split('|')[2].Split('^')[3].Trim();
                    Reading = lines[j].Split('|')[3].Trim();


                    objMac.LabNo = LabNo;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + TestCode ;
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
            DataLog dlNew = new DataLog();
            dlNew.strPrefix = "Error";
            dlNew.GeneralLog(ex.GetBaseException().ToString());
        }


    }

    private void SendACK()
    {
        // Each ACK is logged under the Host label before it is written.
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] ackValue = Util.HexStringToByteArray("06");
        port.Write(ackValue, 0, ackValue.Length);
    }



}
