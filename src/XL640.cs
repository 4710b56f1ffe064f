/*
 * Serves an analyzer that uploads results and asks for orders over the shared serial port,
 * answering each query with an order download. port_DataReceived buffers hex into msg and MsgData,
 * ACKs ENQ and complete frames, and on EOT calls Insert, which unwraps the frames, stores R
 * results under the O lab number and, for a Q record, calls sendMachineParam. sendMachineParam
 * reads the order, writes ENQ and sends the whole order as one frame through purgeOrder. The
 * handler's ACK branch then closes with EOT and, if the query listed several codes separated by
 * '`', starts the next one; Prefix, sendData, isTransfer and _RequestCode carry this state between
 * calls.
 */
using DataServer;
using System;
using System.Text;
using System.Data;
using System.Data.OleDb;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Timers;
using MySql.Data.MySqlClient;

public class XL640
{
    SerialPort port = new SerialPort();
    string msg = "";
    //* Machine bring data
    string Machine = "";
    string sendData = "";
    bool isTransfer = false;

    //* Parameter of Download information
    DataLog dlMsgLog = new DataLog();
    /// <summary>
    /// Codes still to be ordered after the first '`' of a query; empty when none remain.
    /// </summary>
    string _RequestCode = "";
    /// <summary>
    /// Frame number for the next frame, cycling 1 to 7 and then 0, and reset to 1 at the start of
    /// each order.
    /// </summary>
    int Prefix = 1;
    string MsgData = "";

    public string RacNo;
    public string Pos;

    /// <summary>
    /// Must run before any traffic: reads the Machine setting and hooks the receive handler to the
    /// shared port.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        System.Timers.Timer _time = new System.Timers.Timer();
        _time.Interval = Util.GetInt(5000);
    }
    void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
    }
    /// <summary>
    /// ENQ and each frame ending in CR LF are ACKed and appended to MsgData, EOT is appended
    /// without an ACK, and a chunk containing ACK wipes both buffers.
    /// </summary>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int num = port.BytesToRead;
            byte[] rxTemp = new byte[num];
            port.Read(rxTemp, 0, num);
            string rxData = Util.ByteArrayToHexString(rxTemp).Trim();
            msg = msg.Trim() + " " + rxData.Trim();
            msg = msg.Trim();

            dlMsgLog.GeneralLog("XL-640:".PadLeft(15, ' ') + Util.HexString2Ascii(rxData));

            if (msg == "05")
            {
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
            {
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("04"))
            {
                MsgData = MsgData + " " + msg;
                msg = "";
            }
            else if (msg.Contains("06"))
            {
                msg = "";
                MsgData = "";
            }
            MsgData = MsgData.Trim();
            if (isTransfer)
            {

                //* 判斷機器送來的查詢條碼是否正確，規則是LIS 送條碼H後，Machine 接著送 Ack 來表示收到請求.
                if (rxData == "06")
                {
                    //* 如果指令已送完,送查詢空指令*/

                    if (this.sendData.Length == 0)
                    {
                        // sendMachineParam has already sent the whole order through purgeOrder and
                        // emptied sendData, so the analyzer's ACK usually lands here: EOT ends the
                        // session and the next queued code, if any, is ordered. With "A`B", A goes
                        // first, B follows this EOT, and _RequestCode becomes empty.
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] @sbyte = Util.HexStringToByteArray("04");
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(@sbyte, 0, @sbyte.Length);
                        isTransfer = false;
                        if (_RequestCode != "")
                        {
                            sendMachineParam(_RequestCode);
                        }
                    }
                    else
                    {
                        // A longer order is cut into 240-character frames ending in ETB (23,
                        // 0x17), and the rest is kept for the next ACK; 500 characters go out as
                        // 240, 240 and a final 20 ending in ETX.
                        if (this.sendData.Length > 240)
                        {
                            String s = Prefix + sendData.Substring(0, 240);
                            Prefix = Prefix + 1;
                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }
                            sendData = sendData.Substring(240);
                            s = System.Convert.ToChar(2).ToString() +
                                s +
                                System.Convert.ToChar(23).ToString() +
                                Util.computeCheckSum(System.Convert.ToChar(2).ToString() + s + System.Convert.ToChar(23).ToString()) +
                                "\r\n";
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + s);
                            GlobalData.DisplayDataReading(s);
                            byte[] @sbyte = Encoding.ASCII.GetBytes(s);
                            port.Write(@sbyte, 0, @sbyte.Length);
                        }
                        else
                        {
                            String s = Prefix + sendData;
                            Prefix = Prefix + 1;
                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }
                            // The last piece ends in ETX and clears sendData, so the following ACK
                            // reaches the EOT branch.
                            s = System.Convert.ToChar(2).ToString() +
                                s +
                                System.Convert.ToChar(3).ToString() +
                                Util.computeCheckSum(System.Convert.ToChar(2).ToString() + s + System.Convert.ToChar(3).ToString()) +
                                "\r\n";
                            GlobalData.DisplayDataReading(s);
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + s);
                            byte[] @sbyte = Encoding.ASCII.GetBytes(s);
                            port.Write(@sbyte, 0, @sbyte.Length);
                            sendData = "";
                        }

                    }
                }
                else
                {
                    // Any chunk other than a lone ACK during a download ends it with EOT and
                    // resets the frame number.
                    byte[] @sbyte = Util.HexStringToByteArray("04");
                    port.Write(@sbyte, 0, @sbyte.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                }
            }
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }
            // EOT is written after every completed inbound session; for a query it follows the ENQ
            // and order frame that Insert has already written.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
                byte[] @sbyte = Util.HexStringToByteArray("04");
                port.Write(@sbyte, 0, @sbyte.Length);
            }
        }
    }


    public void Insert(string Data)
    {
        try
        {
            // Hex pairs 05 and 04 are removed before decoding, then the frames are unwrapped and
            // joined so records split across frames are whole again before the CR split.
            MsgData = "";
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            // Frames are split on '\n' only. The two characters removed at the start are STX plus
            // frame number, and the four at the end ETX, the checksum and CR.
            string[] lines = Regex.Split(Data, "\n");
            Data = "";
            for (int i = 0; i < lines.Length - 1; i++)
            {
                Data += lines[i].Substring(2, lines[i].Length - 6);
            }
            lines = Data.Split('\r');

            string LabNo = "";
            // Machine is read again from the settings so Param uses the current name.
            Machine = Util.getApp("Machine");
            Mac_Observation observation = new Mac_Observation();
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].StartsWith("O|"))
                {
                    // Here the lab number is all of field 2, any '^' components included.
                    LabNo = lines[i].Split('|')[2].Trim();
                }
                else if (lines[i].StartsWith("R|"))
                {
                    // The assay is component 3 of field 2 up to the first '/', and the reading is
                    // field 3 up to '/': ^^^12/1 with 4.5/x gives assay 12 and reading 4.5.
                    string assayNo = lines[i].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                    string reading = lines[i].Split('|')[3].Split('/')[0].Trim();
                    observation.LabNo = LabNo;
                    observation.Machine = Machine;
                    observation.Param = Machine + "_" + assayNo;
                    observation.Suffix = "";
                    observation.Reading = reading;
                    observation.AddRecord();
                }
                else if (lines[i].StartsWith("Q|"))
                {
                    // Component 1 of field 2 is the request, which may hold several codes joined
                    // by '`'; RacNo and Pos are cleared, the order is sent, later records are
                    // ignored, and earlier results are still inserted.
                    LabNo = lines[i].Split('|')[2].Trim();
                    LabNo = LabNo.Split('^')[1].Trim();
                    RacNo = "";
                    Pos = "";
                    sendMachineParam(LabNo);
                    break;
                }
            }
            if (observation.dtRecord.Rows.Count > 0)
            {
                observation.Insert();
            }
        }
        catch (Exception ex)
        {

        }
    }

   

    /// <summary>
    /// Splits off the first code: for "A`B`C" it orders A and keeps "B`C" in _RequestCode, so the
    /// codes go out one per session through the EOT path.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        if (RequestCode.Contains("`"))
        {
            _RequestCode = RequestCode.Substring(RequestCode.IndexOf('`') + 1);
            RequestCode = RequestCode.Split('`')[0];
        }
        else
            _RequestCode = "";
        DataTable dts = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + MySqlHelper.EscapeString(RequestCode) + "','') ");
        StringBuilder sql = new StringBuilder();
        StringBuilder sample = new StringBuilder();
        sql = new StringBuilder();

        string pName = string.Empty;
        string patientId = string.Empty;
        string age = string.Empty;
        string gender = string.Empty;

        // Tests are joined as ^^^A`^^^B, using the '`' repeat delimiter given in the H record;
        // patient fields come from the last row, and with no rows the test field is empty.
        for (int k = 0; k < dts.Rows.Count; k++)
        {
            if (!(k + 1 == dts.Rows.Count))
            {
                sql.Append("^^^" + dts.Rows[k]["AssayNo"].ToString() + "`");
            }
            else
            {
                sql.Append("^^^" + dts.Rows[k]["AssayNo"].ToString());
            }
            pName = dts.Rows[k]["Pname"].ToString();
            patientId = dts.Rows[k]["PatientID"].ToString();
            age = dts.Rows[k]["Age"].ToString();
            gender = dts.Rows[k]["Gender"].ToString();
        }

        sample.Append("H|`^&||****||||||TBM||P|1394-97|" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "\r");
        // Spaces in the patient name become '^' so name parts land in separate components; records
        // are separated by CR only.
        sample.Append("P|1|" + RequestCode + "|" + RequestCode + "||" + pName.Trim().Replace(" ", "^") + "|||U||||||||||||||||||||||||||\r");
        sample.Append("O|1|" + RequestCode + "|" + RequestCode + "|" + sql.ToString() + "|||||||N||||SERUM||||||||||O|||||\r");
        sample.Append("L|1|N\r");

        sendData = sample.ToString();

        new DataLog() { strPrefix = "Order" }.GeneralLog(sendData);

        // Prefix is reset so this order's frame is numbered 1, and isTransfer lets the handler
        // answer the analyzer's ACKs.
        Prefix = 1;
        isTransfer = true;

        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] @sbyte = Util.HexStringToByteArray("05");
        port.Write(@sbyte, 0, @sbyte.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
        // purgeOrder writes all of sendData as one ETX frame without waiting for an ACK and then
        // empties it, so this loop runs once.
        while (sendData.Length > 0)
        {
            purgeOrder();

        }
    }
    /// <summary>
    /// With sendData empty it sends EOT and moves on to the next queued code; otherwise it writes
    /// sendData as one frame made of STX, Prefix, the text, ETX, Util.computeCheckSum over STX
    /// through ETX, and CR LF.
    /// </summary>
    void purgeOrder()
    {
        if (this.sendData.Length == 0)
        {
            GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
            byte[] @sbyte = Util.HexStringToByteArray("04");
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
            port.Write(@sbyte, 0, @sbyte.Length);
            isTransfer = false;
            if (_RequestCode != "")
            {
                sendMachineParam(_RequestCode);
            }
        }
        else
        {
            String s = Prefix + sendData;
            Prefix = Prefix + 1;
            if (Prefix > 7)
            {
                Prefix = 0;
            }
            s = System.Convert.ToChar(2).ToString() +
                s +
                System.Convert.ToChar(3).ToString() +
                Util.computeCheckSum(System.Convert.ToChar(2).ToString() + s + System.Convert.ToChar(3).ToString()) +
                "\r\n";
            GlobalData.DisplayDataReading(s);
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + s);
            byte[] @sbyte = Encoding.ASCII.GetBytes(s);
            port.Write(@sbyte, 0, @sbyte.Length);
            sendData = "";
        }
    }
    /// <summary>
    /// Logs and writes one ACK byte on the shared port.
    /// </summary>
    void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] @sbyte = Util.HexStringToByteArray("06");
        port.Write(@sbyte, 0, @sbyte.Length);
    }
}
