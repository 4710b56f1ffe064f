/*
 * Receives result messages on the shared serial port, acknowledges each chunk, and stores the
 * parsed results in mac_observation_vitek. load must run first; it reads the Machine setting and
 * attaches port_DataReceived to GlobalData.comPort. The handler buffers hex text in msg until the
 * text starts with 05 and ends with 04, then calls Insert. Insert removes framing byte pairs from
 * each frame by text replacement, converts the frame to text, and turns its '|' fields into
 * records that replace older rows for the same sample.
 */
using System;
using System.IO.Ports;
using System.Threading;
using MySql.Data.MySqlClient;


public class Vitek2cNRL
{
    System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();
    string msg = "";
    private readonly object msgLock = new object();
    string Machine = "";
    string sendData = "";
    bool isTransfer = false;
    string _RequestCode = "";
    int Prefix = 1;
    string MsgData = "";
    public string RacNo;
    public string Pos;
    DataLog dlMsgLog = new DataLog();
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
    }
    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        // Serializes handler calls so that msg is appended to and parsed by one thread at a time.
        lock (msgLock)
        if (port.IsOpen)
        {
            // Waiting 100 ms before reading gathers more bytes per read.
            System.Threading.Thread.Sleep(100);
            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);
            // Each chunk is acknowledged as soon as it is read, whatever it contains.
            SendACK();
            string Data = Util.ByteArrayToHexString(buffer).Trim();
           
                msg = msg.Trim() + " " + Data.Trim();
                msg = msg.Trim();
                // A buffer that does not begin with the 05 pair is discarded.
                if (!msg.StartsWith("05"))
                {
                    msg = "";
                }
                // Only a buffer running from 05 to 04 is logged, shown and parsed; msg is cleared
                // afterwards for the next message.
                if (msg.StartsWith("05") && msg.EndsWith("04"))
                {
                    new DataLog() { strPrefix = "Hex" }.GeneralLog(msg); 
                    new DataLog() { strPrefix = "vitek" }.GeneralLog(Util.HexString2Ascii(msg));
                    GlobalData.DisplayData(Util.HexString2Ascii(msg));
                    dlMsgLog.GeneralLog("Vitek:".PadLeft(15, ' ') + Util.HexString2Ascii(msg));
                    Insert(msg);
                    msg = "";
                   
                }
        }
    }
    public void Insert(string Data)
    {
        MsgData = "";
        msg = ""; 
        try
        {
            // Splitting on 04 and visiting every element includes the empty piece after a final
            // 04. That piece yields no field of length 2, so it adds no records and makes no
            // database call.
            string[] frames = System.Text.RegularExpressions.Regex.Split(Data, "04");
            Data = "";
            for (int ii = 0; ii < frames.Length; ii++)
            {
                Data = frames[ii];
                // Framing is removed from the hex text by replacement: the 05 and 04 pairs, 02 and
                // 03 next to a space, and 1D and 1E next to a space. Replace removes every
                // occurrence of each pattern, not only the ones at frame edges.
                Data = Data.Replace("05", "").Replace("04", "").Trim();
                Data = Data.Replace("02 ", "").Replace(" 03", "").Trim();
                Data = Data.Replace("1D ", "").Replace(" 1E", "").Trim();

                string Sample_Id = "";
                string ObservationName = "";
                Data = Util.HexString2Ascii(Data);
                // A two-character code is read from the front of every field; fields shorter
                // than two characters are skipped.
                string[] ss = Data.Split('|');
                Mac_Observation_Vitek obj = new Mac_Observation_Vitek();
                string type = "1";
                // First pass: the sample id comes from pi and the observation name from o1, and
                // the pass stops at o1.
                for (int i = 0; i < ss.Length; i++)
                {
                    string Res = ss[i];
                    if (Res.Length < 2) continue;
                    string TEST_CODE = Res.Substring(0, 2).Trim();
                    string RESULTS = Res.Substring(2);

                    if (TEST_CODE == "pi")
                    {
                        Sample_Id = RESULTS;
                    }
                    if (TEST_CODE == "o1")
                    {
                        ObservationName = RESULTS;
                        break;
                    }
                }
                // Before the first a1, each field becomes a type 1 record keyed by its code. After
                // it, only a1 fields add records, as type 2.
                for (int i = 0; i < ss.Length; i++)
                {
                    string Res = ss[i];
                    if (Res.Length < 2) continue;
                    string TEST_CODE = Res.Substring(0, 2).Trim();
                    string RESULTS = Res.Substring(2);

                    if (TEST_CODE == "a1")
                    {
                        type = "2";
                        string namePrefix = "";
                        // An 'ad' field just before a1 puts '+' in front of the name, and an 'ae'
                        // field puts '#'.
                        if (i > 0 && ss[i - 1].StartsWith("ad"))
                        { namePrefix = "+"; }
                        else if (i > 0 && ss[i - 1].StartsWith("ae"))
                        { namePrefix = "#"; }

                        // The three fields after a1 give name, reading and interpretation. A
                        // non-empty fourth field that differs from the interpretation marks the
                        // interpretation with a '*' prefix.
                        int v = 1;
                        obj.LabNo = Sample_Id;
                        obj.ObservationName = ObservationName;
                        obj.Machine = Machine;
                        obj.Param = RESULTS;
                        obj.ParamName = Util.FieldValue(ss, i + v); //for ParamName
                        if (namePrefix != "") obj.ParamName = namePrefix + obj.ParamName;
                        obj.Reading = Util.FieldValue(ss, i + v + 1); // for test result 
                        obj.Interpretation = Util.FieldValue(ss, i + v + 2); // for interpretation
                        if (Util.FieldValue(ss, i + v + 3) != "" && obj.Interpretation != Util.FieldValue(ss, i + v + 3)) obj.Interpretation = "*" + obj.Interpretation; // for interpretation
                        obj.Type = type;
                        obj.dtrun = "";
                        obj.AddRecord();
                    }
                    else if (type == "1")
                    {
                        obj.LabNo = Sample_Id;
                        obj.ObservationName = ObservationName;
                        obj.Machine = Machine;
                        obj.Param = TEST_CODE.Trim();
                        obj.Reading = RESULTS.Trim();
                        obj.Type = type;
                        obj.dtrun = "";
                        obj.AddRecord();
                    }
                    new DataLog() { strPrefix = "vitek_reading" }.GeneralLog(TEST_CODE + " " + RESULTS);
                }
                // Older rows for the sample are deactivated before the new rows are inserted.
                if (obj.dtRecord.Rows.Count > 0)
                {
                    Util.exeQuery("update mac_observation_vitek set isactive=0 where LabNo='" + MySqlHelper.EscapeString(Sample_Id) + "'");
                    obj.Insert();
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception stops the remaining frames and is only logged.
            new DataLog() { strPrefix = "vitek_error" }.GeneralLog(ex.GetBaseException().ToString());
        }
    }
    void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] ACK_BUFF = Util.HexStringToByteArray("06");
        port.Write(ACK_BUFF, 0, ACK_BUFF.Length);
    }
}
