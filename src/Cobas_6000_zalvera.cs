/*
 * Links a serial-port analyzer that both sends results and asks for orders over the same framed
 * link. load hooks port_DataReceived on the shared port; that handler gathers received hex in msg
 * and MsgData, acknowledges ENQ and whole frames, and hands a message running from ENQ to EOT to
 * Insert. Insert stores result records through Mac_Observation and, on a query record, calls
 * sendMachineParam, which builds the order from select_MachineOrder, fills sendData and writes
 * ENQ. Each ACK after that sends up to 240 characters as one frame, and the ACK after the last
 * frame is answered with EOT.
 */
using DataServer;
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Data.Sql;
using System.Data.OleDb;
using System.Data;
using System.Timers;
using System.Text.RegularExpressions;
using MySql.Data;
using MySql.Data.Types;
using MySql.Data.MySqlClient;

public class Cobas_6000_zalvera
{
    
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    string sendData = "";
    /// <summary>
    /// True from the ENQ written by sendMachineParam until EOT; while set, each received chunk is
    /// taken as the reply to the last frame.
    /// </summary>
    bool isTransfer = false;
    string _RequestCode = "";
    int Prefix = 1;
    string MsgData = "";
    /// <summary>
    /// Set from the query record in Insert and echoed into the O record of the order.
    /// </summary>
    public string RacNo;
    public string Pos;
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
        #region Data Reception
        if (port.IsOpen)
        {
            Int32 length = port.BytesToRead;
            byte[] buffer = new byte[length];
            port.Read(buffer, 0, length);
            
            string curData = Util.ByteArrayToHexString(buffer).Trim();
            msg =msg.Trim()+" "+ curData.Trim();
            msg = msg.Trim();

            dlMsgLog.GeneralLog("COBAS6000:".PadLeft(15, ' ') + Util.HexString2Ascii(curData));
            // Unlike the checks below, ENQ is detected from the chunk just read, not from the
            // whole buffer.
            if (curData == "05")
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
                // EOT is added to MsgData without an ACK reply.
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
                if (curData == "06")
                {
                    // sendData shrinks as frames go out; once it is empty the next ACK gets EOT.
                    if (sendData.Length == 0)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] orderByte = Util.HexStringToByteArray("04");
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(orderByte, 0, orderByte.Length);
                        isTransfer = false;
                    }
                    else if (sendData.Length > 240)
                    {
                        // Text over 240 characters is split: the first 240 go in a frame ended by
                        // ETB (char 23) and the rest waits. Example: 500 characters go out as 240
                        // with ETB, 240 with ETB, then 20 with ETX, and the following ACK gets
                        // EOT.
                        string tempData = Prefix + sendData.Substring(0, 240);
                        Prefix = Prefix + 1; if (Prefix > 7) { Prefix = 0; }
                        sendData = sendData.Substring(240);

                        // The checksum covers STX, frame number, text and end marker, and CR LF
                        // follows it.
                        tempData = Convert.ToChar(2).ToString() + tempData + Convert.ToChar(23).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + tempData + Convert.ToChar(23).ToString()) + "\r\n";
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + tempData);
                        GlobalData.DisplayDataReading(tempData);
                        byte[] orderByte = System.Text.Encoding.ASCII.GetBytes(tempData);
                        port.Write(orderByte, 0, orderByte.Length);

                    }
                    else
                    {

                        string tempData = Prefix + sendData;
                        Prefix = Prefix + 1; if (Prefix > 7) { Prefix = 0; }
                        tempData = Convert.ToChar(2).ToString() + tempData  + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + tempData  + Convert.ToChar(3).ToString()) + "\r\n";

                        GlobalData.DisplayDataReading(tempData);
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + tempData);
                        byte[] orderByte = System.Text.Encoding.ASCII.GetBytes(tempData);
                        port.Write(orderByte, 0, orderByte.Length);
                        sendData = "";
                    }
                }
                else
                {
                    // Any reply other than ACK ends the send with EOT; the rest of the order is
                    // dropped, not resent.
                    byte[] orderByte = Util.HexStringToByteArray("04");
                    port.Write(orderByte, 0, orderByte.Length);
                    isTransfer = false;
                    sendData = ""; Prefix = 1;
                }
            }
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }

            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
                // Both buffers are cleared after Insert so the next message starts from ENQ again.
                MsgData = "";
                msg = "";
            }
        }
        #endregion
    }
    public void Insert(string Data)
    {
        try
        {
            MsgData = "";
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] line = Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < line.Length - 1; i++)
            {
                // Drops the first two and last three characters of each frame; the element after
                // the last CR LF is skipped.
                Data +=line[i].Substring(2, line[i].Length - 5);
            }
            line = Data.Split('\r');


            string RequestCode = "";
            Mac_Observation objObservation = new Mac_Observation();
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i].StartsWith("O|"))
                {

                    // The whole of field 2 is the request code here, so O|1|12345|... gives 12345
                    // for the R records that follow.
                    RequestCode = line[i].Split('|')[2].Trim();
                }
                else if (line[i].StartsWith("R|"))
                {
                    // Example: field 2 ^^^123/1 gives assay 123 and field 3 4.2/x gives 4.2; the
                    // reading is stored as <Machine>_123.
                    string assayNo = line[i].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                    string val = line[i].Split('|')[3].Split('/')[0].Trim();
                    objObservation.LabNo = RequestCode;
                    objObservation.Machine = Machine;
                    objObservation.Param = Machine + "_" + assayNo;
                    objObservation.Suffix = "";
                    objObservation.Reading = val;
                    objObservation.AddRecord();
                }
                else if (line[i].StartsWith("Q|"))
                {
                    // Example: Q|1|^^12345^0^R01^3 gives request code 12345, rack R01 and position
                    // 3.
                    RequestCode = line[i].Split('|')[2].Split('^')[2].Trim();
                    RacNo = line[i].Split('|')[2].Split('^')[4].Trim();
                    Pos = line[i].Split('|')[2].Split('^')[5].Trim();
                    sendMachineParam(RequestCode);
                    // Records after the query are not read, but results gathered before it are
                    // still stored below.
                    break;
                }
            }
            if (objObservation.dtRecord.Rows.Count > 0)
            {
                objObservation.Insert();
            }
        }
        catch (Exception ex)
        {
             new DataLog() { strPrefix="Error"}.GeneralLog(ex.GetBaseException().ToString());
        }
    }
    public void sendMachineParam(string RequestCode)
    {
        _RequestCode = RequestCode;
        // Each row is one assay; the patient fields come from the last row read.
        DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine) + "','" + MySqlHelper.EscapeString(RequestCode) + "','') ");


        StringBuilder sb = new StringBuilder();
        StringBuilder sb1 = new StringBuilder();

        
        string Pname = "";
        string patientId = "";
        string Age= "";
        string Gender= "";

        for (int i = 0; i < dt.Rows.Count; i++)
        {
            // Assays are joined with \ between them, so AssayNo 10 and 20 give ^^^10^\^^^20^.
            if (!(dt.Rows.Count - 1 == i))
            {
                sb1.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^\\");
            }
            else
            {
                sb1.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^");
            }
            Pname = dt.Rows[i]["Pname"].ToString();
            patientId = dt.Rows[i]["PatientID"].ToString();
            Age = dt.Rows[i]["Age"].ToString();
            Gender = dt.Rows[i]["Gender"].ToString();
        }

        //Order Test

        sb.Append("H|\\^&*|||PowerLink||||||TSDWN^REPLY|||\r");
        sb.Append("P|1|||||||||||||||||||||||||||||||||\r");
        // The request code is padded on the left to 22 characters; RacNo and Pos come from the
        // last query read. With no rows the test and patient fields are empty.
        sb.Append("O|1|" + RequestCode.PadLeft(22, ' ') + "|0^"+RacNo+"^"+Pos+"^^S1^SC|" + sb1.ToString() + "|R||||||A||||1||||||||||O|||||\r");
        sb.Append("C|1|L|" + Pname.Trim() + "^" + patientId + "^" + Age + "^" + Gender + "^|G\r");
        sb.Append("L|1|N\r");

        sendData = sb.ToString();
        DataLog dlog = new DataLog();
        dlog.strPrefix = "Order";
        dlog.GeneralLog(sendData);

        // State is set before ENQ is written so the analyzer's ACK sends the first frame; this
        // runs inside the receive handler, reached through Insert.
        Prefix = 1;
        isTransfer = true;

        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] orderByte = Util.HexStringToByteArray("05");
        port.Write(orderByte, 0, orderByte.Length);

        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] ACK = Util.HexStringToByteArray("06");
        port.Write(ACK, 0, ACK.Length);
    }
}
