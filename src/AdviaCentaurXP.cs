/*
 * Talks to the analyser over the shared serial port with ENQ, ACK and EOT framing. getData gathers
 * incoming frames into MsgData from ENQ to EOT and passes each complete message to Insert. Insert
 * joins the frames into records, stores DOSE results from R records and answers each Q record
 * through sendMachineParam. That method builds an H/P/O/L reply in sendData and sends ENQ; each
 * ACK then received sends the next frame, and EOT once sendData is empty.
 */
using System;

using System.Text;
using System.IO;
using System.Data;
using System.Timers;

using System.Diagnostics;
using System.Text.RegularExpressions;
using System.IO.Ports;
using System.Windows.Forms;

public class AdviaCentaurXP
{
    SerialPort port = new SerialPort();
    System.Timers.Timer timer1 = new System.Timers.Timer();

    private string msg = "";
    private string Machine = "";
    public string RacNo;
    public string Pos;
    string sendData = "";
    bool isTransfer = false;
    /// <summary>
    /// Request codes that arrive during a transfer; the next one starts after each EOT, and all are
    /// dropped if a transfer is aborted.
    /// </summary>
    System.Collections.Generic.Queue<string> pendingRequests = new System.Collections.Generic.Queue<string>();
    string _RequestCode = "";
    /// <summary>
    /// Frame number sent before each chunk: 1 to 7, then 0, then 1 again.
    /// </summary>
    int Prefix = 1;

    string MsgData = "";

    DataLog dlMsgLog = new DataLog();

    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        getData();
    }

    private void getData()
    {
        if (port.IsOpen == true)
        {
            int NoD = port.BytesToRead;
            byte[] buffer = new byte[NoD];
            port.Read(buffer, 0, NoD);
            string m = Util.ByteArrayToHexString(buffer).Trim();
            if (m == "") return;
            msg = msg.Trim() + " " + m.Trim();
            msg = msg.Trim();

            GlobalData.DisplayData(m);

            dlMsgLog.GeneralLog("AdviaCentaurXP:".PadLeft(15, ' ') + Util.HexString2Ascii(m));
            // A frame is acknowledged as soon as it completes: a lone ENQ, an STX frame ending in
            // CR LF, or an ENQ and first frame in one chunk. A chunk ending in CR LF without a
            // leading STX is also filed and acknowledged.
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
            else
            {

                if (msg.StartsWith("05 02") && msg.EndsWith("0D 0A"))
                {
                    MsgData = MsgData + " " + msg;
                    msg = "";
                    SendACK();
                }
                // Also runs when the case above matched, but msg is then empty, so nothing is
                // filed twice.
                if (msg.EndsWith("0D 0A"))
                {
                    MsgData = MsgData + " " + msg;
                    msg = "";
                    SendACK();
                }
                else if (msg.Contains("04"))
                {
                    MsgData = MsgData + " " + msg;
                    msg = "";


                    if (Util.HexString2Ascii(MsgData.Trim()).Contains("Q|") == false)
                    {
                        SendACK();
                    }
                }
                else if (msg.Contains("06"))
                {
                    msg = "";
                    MsgData = "";
                }


            }
            MsgData = MsgData.Trim();

            if (isTransfer)
            {
                // Example: a 500-character sendData goes out as frames of 240, 240 and 20
                // characters. The first two end with ETB (char 23) and the last with ETX; the
                // fourth ACK finds sendData empty and gets EOT.
                if (m == "06")
                {
                    if (sendData.Length == 0)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] arrByte = Util.HexStringToByteArray("04");
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(arrByte, 0, arrByte.Length);
                        // isTransfer is cleared before the queued request starts; otherwise
                        // sendMachineParam would put it back in the queue.
                        isTransfer = false;
                        if (pendingRequests.Count > 0) sendMachineParam(pendingRequests.Dequeue());
                    }
                    else if (sendData.Length > 240)
                    {
                        string sub = Prefix + sendData.Substring(0, 240);
                        Prefix++;
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }
                        sendData = sendData.Substring(240);
                        sub = Convert.ToChar(2) + sub + Convert.ToChar(23);
                        sub += Util.computeCheckSum(sub) + "\r\n";
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + sub);
                        GlobalData.DisplayDataReading(sub);
                        byte[] arrByte = Encoding.ASCII.GetBytes(sub);
                        port.Write(arrByte, 0, arrByte.Length);
                    }
                    else
                    {
                        string sub = Prefix + sendData;
                        Prefix++;
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }
                        sub = Convert.ToChar(2) + sub + Convert.ToChar(3);
                        sub += Util.computeCheckSum(sub) + "\r\n";
                        GlobalData.DisplayDataReading(sub);
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + sub);
                        byte[] arrByte = Encoding.ASCII.GetBytes(sub);
                        port.Write(arrByte, 0, arrByte.Length);
                        sendData = "";
                    }
                }
                else
                {
                    // Any other reply aborts the transfer with EOT and drops queued requests.
                    byte[] arrByte = Util.HexStringToByteArray("04");
                    port.Write(arrByte, 0, arrByte.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                    pendingRequests.Clear();
                }
            }

            // Data not begun by an ENQ is discarded, so a frame without a preceding ENQ never
            // reaches Insert.
            if (MsgData.StartsWith("05") == false)
            {
                MsgData = "";
                msg = "";
            }

            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                GeneralLog(Util.HexString2Ascii(MsgData.Replace("05", "").Replace("04", "").Trim()));
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
            }

        }
    }

    public void Insert(string Data)
    {
        try
        {
            MsgData = "";
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] msg1 = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");

            Data = "";
            // Every piece but the last, which is empty after the final CR LF, loses its first two
            // and last three characters. The pieces are then joined, so a record split over two
            // frames is whole before the split at CR.
            for (int j = 0; j < msg1.Length - 1; j++)
            {
                Data += msg1[j].Substring(2, msg1[j].Length - 5);
            }

            msg1 = Data.Split('\r');
            string LabNo = "";


            Mac_Observation Mac_Obj = new Mac_Observation();
            for (int j = 0; j < msg1.Length; j++)
            {
                if (msg1[j].StartsWith("O|"))
                {
                    // The lab number is field 2 of the O record up to the first '^'; later R
                    // records use it.
                    LabNo = msg1[j].Split('|')[2].Trim().Split('^')[0];
                }
                else if (msg1[j].StartsWith("R|"))
                {
                    string s_dt = "";
                    try
                    {
                        // Uses the date in field 12, or the current time as yyyyMMddHHmmss when
                        // that field is empty or missing.
                        s_dt = msg1[j].Split('|')[12].Trim();
                        if (string.IsNullOrEmpty(s_dt)) s_dt = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayData(ex.Message);
                        s_dt = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }

                    Mac_Obj.dtentry = s_dt;
                    // Only results whose field 2 ends with DOSE are stored. Example: "^^^TSH^DOSE"
                    // gives test code "TSH" as component 3, and the value is field 3 up to any
                    // '/'.
                    if (msg1[j].Split('|')[2].EndsWith("DOSE"))
                    {
                        string param = msg1[j].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                        string value = msg1[j].Split('|')[3].Split('/')[0].Trim();

                        Mac_Obj.LabNo = LabNo;
                        Mac_Obj.Machine = Machine;
                        Mac_Obj.Param = Machine + "_" + param;
                        Mac_Obj.Suffix = "";
                        Mac_Obj.Reading = value;

                        Mac_Obj.AddRecord();
                    }
                }
                else if (msg1[j].StartsWith("Q|"))
                {
                    
                    // An empty field 2 keeps the previous LabNo, which may be the id from an O
                    // record.
                    if (msg1[j].Split('|')[2] != "")
                    {
                        // Example: "Q|1|^ABC123" gives field 2 "^ABC123" and the lab number
                        // "ABC123" from component 1.
                        LabNo = msg1[j].Split('|')[2].Split('^')[1].Trim();
                    }                
                    
                    sendMachineParam(LabNo);
                }
            }

            if (Mac_Obj.dtRecord.Rows.Count > 0)
            {
                Mac_Obj.Insert();
            }
        }
        catch (Exception ex)
        {
            // Any error here stops parsing the message, and rows collected so far are not written.
            DataLog dlWriteLog = new DataLog();
            dlWriteLog.strPrefix = "error";
            dlWriteLog.GeneralLog(ex.GetBaseException().ToString());
        }
    }


    public void sendMachineParam(string RequestCode)
    {
        StringBuilder orderHeader = new StringBuilder();
        StringBuilder Param = new StringBuilder();
        // Only one reply is sent at a time; a later request waits until the current one ends with
        // EOT.
        if (isTransfer) { pendingRequests.Enqueue(RequestCode); return; }

        if (RequestCode != "")
        {
            _RequestCode = RequestCode;
            DataTable Dtb = GlobalData.getOrder(RequestCode);
            // Each order row adds "^^^", the assay number and "^", joined by a backslash: assays 5
            // and 7 give "^^^5^\^^^7^".
            for (int i = 0; i < Dtb.Rows.Count; i++)
            {
                if (Dtb.Rows.Count - 1 == i)
                {
                    Param.Append("^^^" + Dtb.Rows[i]["AssayNo"].ToString() + "^");
                }
                else
                {
                    Param.Append("^^^" + Dtb.Rows[i]["AssayNo"].ToString() + "^\\");
                }

            }
            if (Dtb.Rows.Count > 0)
            {
                // With orders, the reply holds header, patient, order and terminator records
                // ending in F. With no orders or an empty code, it holds only a header and a
                // terminator ending in I.
                orderHeader.Append("H|\\^&\r");
                orderHeader.Append("P|1|||||||U\r");
                orderHeader.Append("O|1|" + RequestCode + "||" + Param.ToString() + "|R||||||||||||||||||||Q\r");
                orderHeader.Append("L|1|F\r");
            }
            else
            {
                orderHeader.Append("H|\\^&\r");
                orderHeader.Append("L|1|I\r");
            }
        }
        else
        {
            orderHeader.Append("H|\\^&\r");
            orderHeader.Append("L|1|I\r");
        }

        sendData = orderHeader.ToString();
        DataLog dl1 = new DataLog();
        dl1.strPrefix = "Order";
        dl1.GeneralLog(sendData);
        // Numbering restarts at 1, and the first frame goes out only when the machine ACKs this
        // ENQ.
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] arrByte1 = Util.HexStringToByteArray("05");
        port.Write(arrByte1, 0, arrByte1.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }

    /// <summary>
    /// Writes only when the CreateLog app setting is "1". Each line is appended to
    /// DataLog/yyyyMMdd_QC.txt under the application folder, which is created if missing; errors
    /// are shown, not thrown.
    /// </summary>
    public void GeneralLog(String exp)
    {
        try
        {
            if (Util.getApp("CreateLog") == "1")
            {
                if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/DataLog"))
                {
                    Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/DataLog");
                }
                string path = AppDomain.CurrentDomain.BaseDirectory + "/DataLog/" + DateTime.Now.ToString("yyyyMMdd") + "_QC.txt";
                if (File.Exists(path))
                {
                    StreamWriter sw = File.AppendText(path);
                    sw.WriteLine(exp);
                    sw.Close();
                    sw.Dispose();
                }
                else
                {
                    FileStream fs = File.Create(path);
                    StreamWriter cw = new StreamWriter(fs);
                    cw.WriteLine(exp);
                    cw.Close();
                    cw.Dispose();
                    fs.Close();
                }
            }
        }
        catch (Exception ex)
        {
            GlobalData.DisplayDataReading(ex.Message);
        }
    }

    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] arrByte2 = Util.HexStringToByteArray("06");
        port.Write(arrByte2, 0, arrByte2.Length);
    }
}
