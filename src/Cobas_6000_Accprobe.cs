/*
 * Runs the host side of a serial exchange with an analyser. Incoming bytes become hex text,
 * gathered frame by frame from a 05 to a 04 and acknowledged with 06, then decoded into result
 * records or a sample query. Results are saved through Mac_Observation, with each parameter name
 * prefixed by the configured machine name. A query record calls sendMachineParam, which looks up
 * the ordered assays, builds an order message and announces it with 05; port_DataReceived then
 * sends one frame per 06 received and closes with 04. The fields msg, MsgData, sendData,
 * isTransfer and Prefix hold this state, so only one transfer is tracked at a time.
 */
using DataServer;
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Data;
using MySql.Data.MySqlClient;


public class Cobas_6000_Accprobe
{
    /// <summary>
    /// Replaced in load by GlobalData.comPort; every read and every reply uses whichever port is
    /// stored here.
    /// </summary>
    SerialPort port = new SerialPort();
    /// <summary>
    /// Hex text of the frame being received, built up across reads because one frame may arrive
    /// over several DataReceived events; emptied once a whole frame, a 05 or a 04 has been moved to
    /// MsgData.
    /// </summary>
    string msg = "";
    string Machine = "";
    /// <summary>
    /// Order text still to be framed; each 06 during a transfer takes up to 240 characters off its
    /// front.
    /// </summary>
    string sendData = "";
    /// <summary>
    /// True from the 05 written by sendMachineParam until the closing 04, or until the analyser
    /// answers anything but 06.
    /// </summary>
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// Rack and position from the last query record; sendMachineParam copies them into the order
    /// record.
    /// </summary>
    public string RacNo;
    public string Pos;
    /// <summary>
    /// Frame number written before each outgoing frame: it starts at 1, counts to 7 and then wraps
    /// to 0, so frames run 1,2,...,7,0,1.
    /// </summary>
    int Prefix = 1;
    /// <summary>
    /// Hex text of the whole incoming message, beginning with 05 and ending with 04 once complete.
    /// </summary>
    string MsgData = "";
    DataLog dlMsgLog = new DataLog();
    /// <summary>
    /// Reads the machine name used in parameter names and the order lookup, takes the port opened
    /// by GlobalData and attaches the receive handler; each call adds another handler.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    /// <summary>
    /// Runs once per DataReceived event: it reads the waiting bytes, sorts them into the incoming
    /// message, then, while a transfer is running, reacts to the analyser's reply to the last
    /// outgoing frame.
    /// </summary>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen == false)
        {
            return;
        }
        int n = port.BytesToRead;
        byte[] buf = new byte[n];
        port.Read(buf, 0, n);
        string OutputHexData = Util.ByteArrayToHexString(buf).Trim(); //主执行出来的不是Ascii
        // A frame counts as complete only when the joined text starts with 02 and ends with 0D 0A,
        // however many reads it took.
        msg = msg.Trim() + " " + OutputHexData.Trim();
        msg = msg.Trim();
        dlMsgLog.GeneralLog("COBAS6000:".PadLeft(15, ' ') + Util.HexString2Ascii((OutputHexData)).ToString());
        // Only the exact text 05 opens a message, so the 05 must arrive on its own to be taken and
        // acknowledged.
        if (msg == "05")
        {
            MsgData += " " + msg;
            msg = "";
            SendACK();
        }
        else
        {
            if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
            {
                MsgData += " " + msg;
                msg = "";

                SendACK();

            }
            else if (msg.StartsWith("04"))
            {
                MsgData += " " + msg;
                msg = "";
                SendACK();
            }
            else
            {
                // Other text containing 06 empties both buffers; during a transfer this is the
                // analyser acknowledging a host frame, which is handled below.
                if (msg.Contains("06"))
                {
                    msg = "";
                    MsgData = "";
                }
            }
        }
        MsgData = MsgData.Trim();
        //sendData to Machine
        if (isTransfer)
        {

            // Only a read that is exactly 06 moves the transfer on; anything else ends it with 04
            // and resets the frame number.
            if (OutputHexData == "06")
            {
                if (sendData.Length == 0)
                {
                    GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                    byte[] data = Util.HexStringToByteArray("04");
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii(("04")).ToString());
                    port.Write(data, 0, data.Length);

                    isTransfer = false;
                }
                else
                {

                    // Example: a 500-character order goes out as frames 1 and 2 of 240 characters
                    // ending in character 23, then frame 3 of 20 characters ending in character 3;
                    // the next 06 finds sendData empty and gets 04.
                    if (sendData.Length > 240)//一个数据帧若超过这个数值则要将STX改为ETB
                    {
                        string _Data = Prefix + sendData.Substring(0, 240);
                        Prefix++;
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }

                        sendData = sendData.Substring(240);
                        // Frame layout: character 2, frame number, text, end character, the
                        // checksum computed from the span from character 2 through the end
                        // character, then CR LF.
                        _Data = Convert.ToChar(2) + _Data + Convert.ToChar(23) + Util.computeCheckSum(Convert.ToChar(2) + _Data + Convert.ToChar(23)) + "\r\n";

                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + _Data);
                        GlobalData.DisplayDataReading(_Data);

                        byte[] data = System.Text.Encoding.ASCII.GetBytes(_Data);
                        port.Write(data, 0, data.Length);
                    }
                    else
                    {
                        string _Data = Prefix + sendData;
                        Prefix++;
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }

                        _Data = Convert.ToChar(2) + _Data + Convert.ToChar(3) + Util.computeCheckSum(Convert.ToChar(2) + _Data + Convert.ToChar(3)) + "\r\n";
                        GlobalData.DisplayDataReading(_Data);
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + _Data);
                        byte[] data = System.Text.Encoding.ASCII.GetBytes(_Data);
                        port.Write(data, 0, data.Length);
                        sendData = "";
                    }
                }

            }
            else
            {
                byte[] data = Util.HexStringToByteArray("04");
                port.Write(data, 0, data.Length);
                isTransfer = false;
                sendData = "";
                Prefix = 1;
            }
        }
        // Bytes that do not belong to a message opened by 05 are dropped here, including a partial
        // frame held in msg.
        if (MsgData.StartsWith("05") == false)
        {
            MsgData = "";
            msg = "";
        }

        // Insert empties MsgData, so the next message starts from a clean buffer.
        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
        {
            GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
            Insert(MsgData);
        }
    }
    /// <summary>
    /// Turns one complete hex message into saved results or an order reply. Each frame loses its
    /// first two and last three characters, leaving only its text. For example, character 2, "1",
    /// "O|1|X\r", the end character and the checksum leave "O|1|X\r". The texts of all frames are
    /// joined and split on CR into records.
    /// </summary>
    public void Insert(string Data)
    {
        try
        {
            MsgData = "";
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] a = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            Data = "";
            // The loop skips the last piece, which is whatever follows the final CR LF.
            for (int i = 0; i < a.Length - 1; i++)
            {
                Data += a[i].Substring(2, a[i].Length - 5);
            }
            string[] temp = Data.Split('\r');

            string LabNo = "";


            Mac_Observation objObs = new Mac_Observation();
            for (int i = 0; i < temp.Length; i++)
            {
                if (temp[i].StartsWith("O|"))
                {
                    // The lab number is the third field of an order record and applies to every
                    // result record after it.
                    LabNo = temp[i].Split('|')[2].Trim();
                }
                else if (temp[i].StartsWith("R|"))
                {
                    // Example: R|1|^^^A1/x|5.2|u|r|HH gives parameter A1 and reading >5.2; LL
                    // gives <, and any other flag gives no prefix.
                    string Param = temp[i].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                    string result = temp[i].Split('|')[3].Split('/')[0].Trim();
                    string Flag = temp[i].Split('|')[6].Trim();
                    if (Flag == "LL")
                    {
                        Flag = "<";
                    }
                    else if (Flag == "HH")
                    {
                        Flag = ">";
                    }
                    else
                    {
                        Flag = "";
                    }
                    objObs.LabNo = LabNo;
                    objObs.Machine = Machine;
                    // For example, machine M and assay A1 give M_A1.
                    objObs.Param = Machine + "_" + Param.Trim();
                    objObs.Suffix = "";
                    objObs.Reading = Flag + result.Trim(); ;
                    // The same object is refilled for each result; AddRecord queues a row, and
                    // every row is saved together further down.
                    objObs.AddRecord();
                }
                else if (temp[i].StartsWith("Q|"))
                {
                    // Example: a query field ^^S1^0^7^2 gives lab number S1, rack 7 and position
                    // 2. Scanning stops after the first query record.
                    LabNo = temp[i].Split('|')[2].Split('^')[2].Trim();
                    RacNo = temp[i].Split('|')[2].Split('^')[4].Trim();
                    Pos = temp[i].Split('|')[2].Split('^')[5].Trim();
                    sendMachineParam(LabNo);
                    break;
                }
            }
            // An exception skips this call, so results parsed before a failure are only logged,
            // not saved.
            if (objObs.dtRecord.Rows.Count > 0)
            {
                objObs.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog em = new DataLog();
            em.strPrefix = "Error";
            em.GeneralLog(ex.GetBaseException().ToString());
        }
    }

    /// <summary>
    /// Builds the order reply for one sample code and starts the transfer; the frames themselves go
    /// out from port_DataReceived as each 06 arrives.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {

        _RequestCode = RequestCode;
        DataTable DT = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine ?? "") + "','" + MySqlHelper.EscapeString(RequestCode ?? "") + "','') ");
        StringBuilder _Data1 = new StringBuilder();
        StringBuilder _Data2 = new StringBuilder();
        string pName = "";
        string patientID = "";
        string Age = "";
        string Gender = "";
        // Each row is one ordered assay, joined with a backslash: assays 10 and 20 give
        // ^^^10^\^^^20^. Patient details come from the last row. With no rows, the order is still
        // sent with an empty test list and empty patient fields.
        for (int i = 0; i < DT.Rows.Count; i++)
        {
            if (DT.Rows.Count - 1 != i)
            {
                _Data2.Append("^^^" + DT.Rows[i]["AssayNo"].ToString() + "^\\");
            }
            else
            {
                _Data2.Append("^^^" + DT.Rows[i]["AssayNo"].ToString() + "^");
            }
            pName = DT.Rows[i]["Pname"].ToString();
            patientID = DT.Rows[i]["PatientID"].ToString();
            Age = DT.Rows[i]["Age"].ToString();
            Gender = DT.Rows[i]["Gender"].ToString();

        }
        _Data1.Append("H|\\^&*|||PowerLink||||||TSDWN^REPLY|||\r" + "P|1|||||||||||||||||||||||||||||||||\r");
        // The sample code is right-aligned in 22 characters, and a longer code is left as it is.
        _Data1.Append("O|1|" + RequestCode.PadLeft(22, ' ') + "|0^" + RacNo + "^" + Pos + "^^S1^SC|" + _Data2.ToString() + "|R||||||A||||1||||||||||O|||||\r");
        _Data1.Append("C|1|L|" + pName.Trim() + "^" + patientID + "^" + Age + "^" + Gender + "^|G\r");
        _Data1.Append("L|1|N\r");
        sendData = _Data1.ToString();
        DataLog dlOrder = new DataLog();
        dlOrder.strPrefix = "Order";
        dlOrder.GeneralLog(sendData);

        // Resetting the frame number and setting isTransfer before writing 05 makes the analyser's
        // 06 reply start frame 1.
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] data = Util.HexStringToByteArray("05");
        port.Write(data, 0, data.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii(("05")).ToString());
    }
    /// <summary>
    /// Writes a single 06 and logs it; called for each accepted 05, complete frame and 04.
    /// </summary>
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii(("06")).ToString());
        byte[] data = Util.HexStringToByteArray("06");
        port.Write(data, 0, data.Length);
    }
}
