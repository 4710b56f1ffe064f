/*
 * Exchanges messages with an analyser over the shared serial port, collecting incoming frames
 * between 05 and 04, saving result records and answering sample queries with an order. The receive
 * handler keeps partial frames in msg and the whole message in MsgData, and acknowledges each
 * piece with 06. When a query record arrives, Insert calls sendMachineParam, which looks up the
 * assays, builds the order text and writes 05. Later reads of 06 release that text one frame at a
 * time until 04 ends it. Readings are stored as received, and the order record carries a sample
 * type derived from the sample code.
 */
using DataServer;
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Data;
using MySql.Data.MySqlClient;

public class Cobas_6000_sample
{

    /// <summary>
    /// Replaced in load by GlobalData.comPort, so reads and replies go through the shared port.
    /// </summary>
    SerialPort port = new SerialPort();
    /// <summary>
    /// Holds the hex of the current incoming frame across several reads until it is complete.
    /// </summary>
    string msg = "";
    string Machine = "";
    /// <summary>
    /// Remaining order text; frames are cut from its front, 240 characters at most each.
    /// </summary>
    string sendData = "";
    /// <summary>
    /// Set when the order's 05 is written and cleared when 04 is written, either at the normal end
    /// or after a reply other than 06.
    /// </summary>
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// Rack and position from the most recent query record, read back when the order record is
    /// built.
    /// </summary>
    public string RacNo;
    public string Pos;
    /// <summary>
    /// Set by sendMachineParam for each order and written into the order record.
    /// </summary>
    public int sampleType;
    /// <summary>
    /// Outgoing frame number: 1 for the first frame, then 2 to 7, then back to 0.
    /// </summary>
    int Prefix = 1;
    /// <summary>
    /// Hex of the whole inbound message from its 05 onward; complete when it also ends with 04.
    /// </summary>
    string MsgData = "";
    DataLog dlMsgLog = new DataLog();
    /// <summary>
    /// Must run before any traffic: it loads the machine name, opens the shared port and subscribes
    /// the handler, and repeated calls add duplicate handlers.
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
    /// Handles both directions of traffic: first it collects the analyser's frames into MsgData,
    /// then, during an order transfer, it answers the analyser's last reply, and finally it passes
    /// any finished message to Insert.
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
        // Reads are joined with a space, so a frame split over two events is checked as one text.
        msg = msg.Trim() + " " + OutputHexData.Trim();
        msg = msg.Trim();
        dlMsgLog.GeneralLog("COBAS6000:".PadLeft(15, ' ') + Util.HexString2Ascii((OutputHexData)).ToString());
        // A lone 05 starts a message; it is recorded in MsgData and acknowledged.
        if (msg == "05")
        {
            MsgData += " " +msg;
            msg = "";
            SendACK();
        }
        else
        {
            // A finished frame starts with 02 and ends with 0D 0A; an unfinished one stays in msg
            // for the next read.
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
                // A 06 from the analyser empties both buffers, since it answers a host frame
                // rather than carrying data.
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

            // The analyser's reply must be exactly 06 on its own for the next frame to be sent.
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

                    // Longer text is split: the first 240 characters go with character 23 as the
                    // end marker, and the rest waits for the next 06. The last piece uses
                    // character 3, and the 06 after it brings the closing 04.
                    if (sendData.Length > 240)//一个数据帧若超过这个数值则要将STX改为ETB
                    {
                        string _Data = Prefix + sendData.Substring(0, 240);
                        Prefix++;
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }

                        sendData = sendData.Substring(240);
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

                        // The checksum is computed from the span from character 2 through
                        // character 3, and CR LF follows it.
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
                // Any reply other than 06 ends the transfer at once; the unsent text is dropped
                // and the frame number returns to 1.
                byte[] data = Util.HexStringToByteArray("04");
                port.Write(data, 0, data.Length);
                isTransfer = false;
                sendData = "";
                Prefix = 1;
            }
        }
        // Without a leading 05, collected data is discarded, so frames outside a message are
        // ignored.
        if (MsgData.StartsWith("05") == false)
        {
            MsgData = "";
            msg = "";
        }

        // Once 05 … 04 is complete, the message is shown and parsed; Insert clears MsgData.
        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
        {
            GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
            Insert(MsgData);
        }
    }
    /// <summary>
    /// Converts a complete hex message into records, stripping from each frame its start character
    /// and frame digit in front and three characters after the text, then splitting the joined text
    /// on CR. Order records set the lab number, result records add a row each, and a query record
    /// sends the order reply and ends the scan.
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
            // The piece after the last CR LF is not a frame and is skipped.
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
                    // Third field of an order record; every following result is stored under this
                    // lab number.
                    LabNo = temp[i].Split('|')[2].Trim();
                }
                else if (temp[i].StartsWith("R|"))
                {
                    // Example: R|1|^^^A1/x|5.2 gives parameter A1 and reading 5.2; no flag field
                    // is read here.
                    string Param = temp[i].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                    string result = temp[i].Split('|')[3].Split('/')[0].Trim();
                    objObs.LabNo = LabNo;
                    objObs.Machine = Machine;
                    // For example, machine M and assay A1 give the name M_A1.
                    objObs.Param = Machine+"_"+Param;
                    objObs.Suffix = "";
                    objObs.Reading = result;
                    // Rows accumulate in one Mac_Observation and are saved in a single Insert
                    // after the scan.
                    objObs.AddRecord();
                }
                else if (temp[i].StartsWith("Q|"))
                {
                    // Example: ^^S1^0^7^2 gives lab number S1, rack 7 and position 2, the values
                    // sendMachineParam puts into the order record.
                    LabNo = temp[i].Split('|')[2].Split('^')[2].Trim();
                    RacNo = temp[i].Split('|')[2].Split('^')[4].Trim();
                    Pos = temp[i].Split('|')[2].Split('^')[5].Trim();
                    sendMachineParam(LabNo);
                    break;
                }
            }
            // Nothing is saved when the message had no result records, or when an exception jumped
            // to the catch.
            if (objObs.dtRecord.Rows.Count > 0)
            {
                objObs.Insert();
            }
        }
        catch (Exception ex)
        {
            // Errors go to a separate log with prefix Error; the message itself is lost, since
            // MsgData was already cleared.
            DataLog em = new DataLog();
            em.strPrefix = "Error";
            em.GeneralLog(ex.GetBaseException().ToString());
        }
    }

    /// <summary>
    /// Prepares the order for one sample code and sends the opening 05; port_DataReceived sends the
    /// rest frame by frame as 06 replies come in.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {

        _RequestCode = RequestCode;
        // Sample type is 0 unless the code contains U (2) or C (3); C is checked last
        // and wins when both appear.
        sampleType = 0;
        if (RequestCode.Contains("U"))
        {
            sampleType = 2;
        }
        if (RequestCode.Contains("C"))
        {
            sampleType = 3;
        }
        DataTable DT = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine ?? "") + "','"+ MySqlHelper.EscapeString(RequestCode) +"','') ");
        StringBuilder _Data1 = new StringBuilder();
        StringBuilder _Data2 = new StringBuilder();
        string pName = "";
        string patientID = "";
        string Age = "";
        string Gender = "";
        // Assays are joined with a backslash, with none after the last: 10 and 20 give
        // ^^^10^\^^^20^. Each row overwrites the patient values, so the last row wins. With no
        // rows, the message still goes out with empty tests and patient data.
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
        // The sample type goes into the order record; it is 0 when the code has neither U nor C.
        _Data1.Append("O|1|" + RequestCode.PadLeft(22, ' ') + "|0^" + RacNo + "^" + Pos + "^^S1^SC|" + _Data2.ToString() + "|R||||||A||||" + sampleType + "||||||||||O|||||\r");
        _Data1.Append("C|1|L|" + pName.Trim() + "^" + patientID + "^" + Age + "^" + Gender + "^|G\r");
        _Data1.Append("L|1|N\r");
        sendData = _Data1.ToString();
        DataLog dlOrder = new DataLog();
        dlOrder.strPrefix = "Order";
        dlOrder.GeneralLog(sendData);

        // The frame number and transfer flag must be set before 05 is written, so the first 06
        // reply is answered with frame 1.
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] data = Util.HexStringToByteArray("05");
        port.Write(data, 0, data.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii(("05")).ToString());
    }
    /// <summary>
    /// Writes and logs one 06; the receive handler calls it for each 05, complete frame and 04 it
    /// accepts.
    /// </summary>
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii(("06")).ToString());
        byte[] data = Util.HexStringToByteArray("06");
        port.Write(data, 0, data.Length);
    }
}
