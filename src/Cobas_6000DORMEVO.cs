/*
 * Runs the same serial exchange as Cobas_6000, with one difference in buffering: msg itself holds
 * the whole transmission from ENQ to EOT, and each chunk is acknowledged by looking at that chunk
 * or at msg's tail. Insert removes the framing and saves result records. A query record also
 * supplies the rack and position, then calls SendMachineParam. SendMachineParam chooses sample,
 * action and container codes from the request id, stores the order reply in sendData and writes
 * ENQ. The handler then sends that reply frame by frame as ACKs arrive.
 */
using DataServer;
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.IO.Ports;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;

/// <summary>
/// Like Cobas_6000, but takes rack and position from the query itself.
/// </summary>
public class Cobas_6000DORMEVO
{
    /// <summary>
    /// load replaces this instance with GlobalData.comPort, so all traffic uses the shared port.
    /// </summary>
    SerialPort port = new SerialPort();

    string msg = "", Machine = "", sendData = ""  ;
    bool isTransfer = false;
    private string _RequestCode = "";
    /// <summary>
    /// Set from each query record in Insert before SendMachineParam puts them into the specimen
    /// field.
    /// </summary>
    public string RacNo, Pos ;
    /// <summary>
    /// Frame number for the next outgoing frame. It restarts at 1 for each reply.
    /// </summary>
    private int Prefix = 1 ;
    private string MsgData = "";
    private DataLog dlMsgLog = new DataLog();

    public void load() {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    // Handles the "DataReceived" event of the port.
    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int dataLength = port.BytesToRead;
            Byte[] msgByte = new byte[dataLength];
            port.Read(msgByte, 0, dataLength);
            string s = Util.ByteArrayToHexString(msgByte).Trim();

            // msg grows over the whole transmission with one space between chunks, so markers can
            // be found at its start and end.
            msg = msg.Trim() + " " + s.Trim();
            msg = msg.Trim();
            dlMsgLog.GeneralLog(("COBAS6000:").PadLeft(15, ' ') + Util.HexString2Ascii(s));
            // An ACK goes back for a chunk that is a lone ENQ or EOT, or when msg now ends with CR
            // LF, which means a frame has just been completed.
            if (s == "05" || s == "04" || msg.EndsWith("0D 0A"))
            {
                SendACK();
            }

            // While a reply is pending, ACK releases the next frame and any other chunk aborts the
            // send with EOT.
            if (isTransfer)
            {
                if (s == "06")
                {
                    if (sendData.Length == 0)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        Byte[] txByte = Util.HexStringToByteArray("04");
                        dlMsgLog.GeneralLog(("Host:").PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(txByte, 0, txByte.Length);
                        isTransfer = false;
                    }
                    else if (sendData.Length > 240)
                    {
                        string buff = Prefix + sendData.Substring(0, 240);
                        Prefix++;
                        // Numbers wrap back to 1 after 7, so this file's frames never carry 0.
                        if (Prefix > 7)
                        {
                            Prefix = 1;
                        }
                        sendData = sendData.Substring(240);
                        buff = Convert.ToChar(0x02).ToString() + buff + Convert.ToChar(0x17).ToString() + Util.computeCheckSum(Convert.ToChar(0x02).ToString() + buff + Convert.ToChar(0x17).ToString()) + "\r\n";
                        dlMsgLog.GeneralLog(("Host:").PadLeft(15, ' ') + buff);
                        GlobalData.DisplayDataReading(buff);
                        byte[] txByte = System.Text.Encoding.ASCII.GetBytes(buff);
                        port.Write(txByte, 0, txByte.Length);
                    }
                    else
                    {
                        string buff = Prefix + sendData;
                        Prefix++;
                        if (Prefix > 7)
                        {
                            Prefix = 1;
                        }
                        // The last frame ends with ETX (0x03). The checksum is computed over STX
                        // through ETX, and emptying sendData makes the next ACK send EOT.
                        buff = Convert.ToChar(0x02).ToString() + buff + Convert.ToChar(0x03).ToString() + Util.computeCheckSum(Convert.ToChar(0x02).ToString() + buff + Convert.ToChar(0x03).ToString()) + "\r\n";
                        GlobalData.DisplayDataReading(buff);
                        dlMsgLog.GeneralLog(("Host:").PadLeft(15, ' ') + buff);
                        byte[] txByte = System.Text.Encoding.ASCII.GetBytes(buff);
                        port.Write(txByte, 0, txByte.Length);
                        sendData = "";

                    }
                }
                else
                {
                    Byte[] txByte = Util.HexStringToByteArray("04");
                    port.Write(txByte, 0, txByte.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                }
            }

            // Text that did not begin with ENQ is thrown away, so a stray byte cannot open a
            // transmission.
            if (!msg.StartsWith("05"))
            {
                msg = "";
            }
            // Only a buffer framed by 05 at the start and 04 at the end is parsed; Insert clears
            // msg first.
            if (msg.StartsWith("05") && msg.EndsWith("04"))
            {
                GlobalData.DisplayData(Util.HexString2Ascii(msg));
                Insert(msg);
            }
        }
    }

    public void Insert(string Data)
    {
        try
        {
            msg = "";
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] temp = Regex.Split(Data, "\r\n");
            Data = "";
            for (int loop = 0; loop < temp.Length - 1; loop++)
            {
                // Each CR LF piece is STX, number, text, end byte and two checksum characters, so
                // Substring(2, Length - 5) keeps only the text. The final empty piece is skipped.
                Data += temp[loop].Substring(2, temp[loop].Length - 5);
            }
            temp = Data.Split('\r');
            string labNo = "", reading = "";
            Mac_Observation obs = new Mac_Observation();
            for (int loop = 0; loop < temp.Length; loop++)
            {
                if (temp[loop].StartsWith("O|"))
                {
                    labNo = temp[loop].Split('|')[2].Trim();
                }
                else if (temp[loop].StartsWith("R|"))
                {
                    string par = temp[loop].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                    reading = temp[loop].Split('|')[3].Split('/')[0].Trim();
                    // An H or HH flag marks the reading with ">", and an L or LL flag with "<".
                    string criteria = temp[loop].Split('|')[6].Trim(); ;
                    if (criteria == "HH" || criteria == "H") reading = ">" + reading;
                    else if (criteria == "LL" || criteria == "L") reading = "<" + reading;
                    obs.LabNo = labNo;
                    obs.Machine = Machine;
                    obs.Param = Machine + "_" + par;
                    obs.Suffix = "";
                    obs.Reading = reading;
                    obs.AddRecord();
                }
                else if (temp[loop].StartsWith("Q|"))
                {
                    labNo = temp[loop].Split('|')[2].Split('^')[2].Trim();
                    // Rack and position are caret parts 5 and 6 of the query's field index 2, so
                    // the reply names the place the analyzer reported.
                    RacNo = temp[loop].Split('|')[2].Split('^')[4].Trim();
                    Pos = temp[loop].Split('|')[2].Split('^')[5].Trim();
                    SendMachineParam(labNo);
                    // Records after the query are not read.
                    break;
                }
            }
            if (obs.dtRecord.Rows.Count > 0)
            {
                obs.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog dlError = new DataLog();
            dlError.strPrefix = "Error";
            dlError.GeneralLog(ex.GetBaseException().ToString());
        }
    }

    public void SendMachineParam(string RequestCode)
    {
        String SID = "1", Action = "R",Ctype="S1";
        // Codes are chosen by the first matching test. "-HB" or "-hb" gives SID 4 and action S;
        // otherwise any "U" gives SID 2 and S2; otherwise "-CF" gives SID 3 and S3. With no match
        // they stay 1, R and S1, so "55-HBU" takes only the first branch.
        if (RequestCode.Contains("-HB") || RequestCode.Contains("-hb"))
        {
            SID = "4"; Action = "S";
        } else if (RequestCode.Contains("U"))
        {
            SID = "2"; Ctype = "S2";
        }
        else if (RequestCode.Contains("-CF"))
        {
            SID = "3"; Ctype = "S3";
        }
        _RequestCode = RequestCode;
        
        // The machine name and request id are escaped before being placed in the CALL text; null
        // becomes "".
        DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine ?? "") + "','" + MySqlHelper.EscapeString(RequestCode ?? "") +"','') ");
        StringBuilder sbOut = new StringBuilder();
        StringBuilder sb = new StringBuilder();
        string Name = "";
        string IC = "";
        string Gender = "";
        string Age = "";
        for (int rowIndex = 0; rowIndex < dt.Rows.Count; rowIndex++)
        {
            // Tests are written as "^^^AssayNo^" with "\" between them. Name, id, age and gender
            // come from the last row.
            if (!(dt.Rows.Count - 1 == rowIndex))
            {
                sb.Append("^^^" + dt.Rows[rowIndex]["AssayNo"].ToString() + "^\\");
            }
            else
            {
                sb.Append("^^^" + dt.Rows[rowIndex]["AssayNo"].ToString() + "^");
            }
            Name = dt.Rows[rowIndex]["Pname"].ToString();
            IC = dt.Rows[rowIndex]["PatientID"].ToString();
            Age = dt.Rows[rowIndex]["Age"].ToString();
            Gender = dt.Rows[rowIndex]["Gender"].ToString();
        }

        sbOut.Append("H|\\^&*|||PowerLink||||||TSDWN^REPLY|||" + Convert.ToChar(0x0D) + "");
        sbOut.Append("P|1|||||||||||||||||||||||||||||||||" + Convert.ToChar(0x0D) + "");
        // Ctype fills the fifth caret part of the specimen field, Action fills the field after the
        // tests, and SID is placed four fields after "A".
        sbOut.Append("O|1|" + RequestCode.PadLeft(22, ' ') + "|0^" + RacNo + "^" + Pos + "^^" +Ctype+"^SC|" + sb.ToString() + "|"+Action+"||||||A||||"+SID+"||||||||||O|||||" + Convert.ToChar(0x0D) + "");
        sbOut.Append("C|1|L|" + Name.Trim() + "^" + IC + "^" + Age + "^" + Gender + "^|G" + Convert.ToChar(0x0D) + "");
        sbOut.Append("L|1|N" + Convert.ToChar(0x0D) + "");

        sendData = sbOut.ToString();
        new DataLog() { strPrefix = "Order" }.GeneralLog(sendData);
        // Numbering is reset and isTransfer is raised before ENQ is written, so the analyzer's ACK
        // starts frame 1. This method has no catch, so a database or port error reaches the
        // caller.
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        Byte[] txByte = Util.HexStringToByteArray("05");
        port.Write(txByte, 0, txByte.Length);
        dlMsgLog.GeneralLog(("Host:").PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }

    private void SendACK()
    {
        dlMsgLog.GeneralLog(("Host:").PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        Byte[] txByte = Util.HexStringToByteArray("06");
        port.Write(txByte, 0, txByte.Length);
    }
}
