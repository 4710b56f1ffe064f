/*
 * Reads analyzer traffic from the shared serial port as space-separated hex text and acknowledges
 * each complete unit: ENQ (05), a whole frame, or EOT (04). Accepted units are gathered in MsgData
 * until a full transmission from 05 to 04 is held. Insert then removes the framing and walks the
 * records: result records become observation rows saved together, and a query record makes
 * sendMachineParam build an order reply and send ENQ. The reply then goes out one frame per ACK
 * inside port_DataReceived, using the shared sendData, Prefix and isTransfer fields. load must run
 * first, because it takes the shared port and subscribes the handler.
 */
using DataServer;
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.IO.Ports;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;

public class Cobas_6000
{
    /// <summary>
    /// load replaces this instance with GlobalData.comPort, so every read and write goes to the
    /// shared port.
    /// </summary>
    SerialPort port = new SerialPort();

    /// <summary>
    /// msg holds hex text of a frame that may still be incomplete across events; sendData holds
    /// reply text not yet framed and sent.
    /// </summary>
    string msg = "", Machine = "", sendData = ""  ;
    /// <summary>
    /// True from the ENQ written in sendMachineParam until the reply ends with EOT or the analyzer
    /// answers with anything but ACK.
    /// </summary>
    bool isTransfer = false;
    private string _RequestCode = "";
    /// <summary>
    /// Nothing in this class assigns these; they are only copied into the order record's specimen
    /// field.
    /// </summary>
    public string RacNo, Pos ;
    /// <summary>
    /// Frame number written before each outgoing frame's text: 1 for the first frame of a reply,
    /// then 2, and so on.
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
    void port_DataReceived(object sender, SerialDataReceivedEventArgs e) {
        if (!port.IsOpen) return ;

        // Reads the bytes that have arrived.
        int dataLength = port.BytesToRead;
        Byte[] msgByte = new byte[dataLength];
        port.Read(msgByte, 0, dataLength);
        string s = Util.ByteArrayToHexString(msgByte).Trim();

        // A frame can arrive split over several events, so each chunk is appended with one space,
        // keeping the "xx xx" form that the checks below compare against.
        msg = msg.Trim() + " " + s.Trim();
        msg = msg.Trim() ;
        dlMsgLog.GeneralLog(("COBAS6000:").PadLeft(15, ' ') + Util.HexString2Ascii(s));
        if (msg == "05") {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        } else if (msg.StartsWith("02") && msg.EndsWith("0D 0A")) {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        } else if (msg.StartsWith("04")) {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        } else if (msg.Contains("06"))  {  // set msg=""
            msg = "";
            MsgData = "";
        }
        MsgData = MsgData.Trim();

        // During a reply, each chunk answers the host's previous send: ACK releases the next frame
        // and anything else aborts.
        if (isTransfer) {
            if (s == "06") {
                if (sendData.Length == 0) {
                    GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                    Byte[] txByte = Util.HexStringToByteArray("04");
                    dlMsgLog.GeneralLog(("Host:").PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                    port.Write(txByte, 0, txByte.Length);
                    isTransfer = false;
                } else if (sendData.Length > 240) {
                    string buff = Prefix + sendData.Substring(0, 240);
                    Prefix++;
                    // Frame numbers run 1 to 7 and then wrap to 0.
                    if (Prefix > 7) Prefix = 0;
                    sendData = sendData.Substring(240);
                    buff = Convert.ToChar(2).ToString() + buff + Convert.ToChar(23).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + buff + Convert.ToChar(23).ToString()) + "\r\n";
                    dlMsgLog.GeneralLog(("Host:").PadLeft(15, ' ') + buff);
                    GlobalData.DisplayDataReading(buff);
                    byte[] txByte = System.Text.Encoding.ASCII.GetBytes(buff);
                    port.Write(txByte, 0, txByte.Length);
                } else {
                    string buff = Prefix + sendData;
                    Prefix++;
                    if (Prefix > 7) Prefix = 0;
                    // The final frame is ended by ETX (3). Clearing sendData makes the next ACK
                    // send EOT.
                    buff = Convert.ToChar(2).ToString() + buff + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + buff + Convert.ToChar(3).ToString()) + "\r\n";
                    GlobalData.DisplayDataReading(buff);
                    dlMsgLog.GeneralLog(("Host:").PadLeft(15, ' ') + buff);
                    byte[] txByte = System.Text.Encoding.ASCII.GetBytes(buff);
                    port.Write(txByte, 0, txByte.Length);
                    sendData = "";
                }
            } else {
                // A non-ACK reply ends the host turn with EOT, discards the unsent text and resets
                // numbering.
                Byte[] txByte = Util.HexStringToByteArray("04");
                port.Write(txByte, 0, txByte.Length);
                isTransfer = false;
                sendData = "";
                Prefix = 1;
            }
        }

        // A buffer that does not begin with ENQ is discarded, so stray bytes cannot start a
        // transmission.
        if (!MsgData.StartsWith("05"))   {
            MsgData ="";
            msg = ""; 
        }
        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))  {
            GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
            Insert(MsgData);
        }

    }

    public void Insert(string Data) {

        try {
            MsgData = "";
            // After the markers are removed and the text is converted, each CR LF-split frame is
            // STX, number, text, ETB or ETX, and two checksum characters. Substring(2, Length - 5)
            // keeps only the text. The Length - 1 bound skips the empty piece after the last CR
            // LF.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] temp = Regex.Split(Data, "\r\n");
            Data = "";
            for (int loop = 0; loop < temp.Length - 1; loop++) {
                Data += temp[loop].Substring(2, temp[loop].Length - 5);
            }
            // Records end with CR, so joining the frame texts and splitting on CR rebuilds records
            // that spanned two frames.
            temp = Data.Split('\r');
            string labNo = "", reading = "", par = "",criteria = "";
            Mac_Observation obs = new Mac_Observation();
            for (int loop = 0; loop < temp.Length; loop++) {
                if (temp[loop].StartsWith("O|")) {
                    labNo = temp[loop].Split('|')[2].Trim();
                } else if (temp[loop].StartsWith("R|")) {
                    // The parameter is the fourth caret part of field index 2, cut at "/"; for
                    // example, "^^^705/1" gives "705". The reading is field index 3 before any
                    // "/".
                    par = temp[loop].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                    reading = temp[loop].Split('|')[3].Split('/')[0].Trim();
                    criteria = temp[loop].Split('|')[6].Trim(); 
                    // Flag H or HH puts ">" before the reading, and L or LL puts "<"; any other
                    // flag leaves it as it is.
                    if (criteria == "HH" || criteria == "H") reading = ">" + reading; 
                    else if (criteria == "LL" || criteria == "L") reading = "<" + reading;
                    obs.LabNo = labNo;
                    obs.Machine = Machine;
                    obs.Param = Machine + "_" + par;
                    obs.Suffix = "";
                    obs.Reading = reading;
                    obs.AddRecord();
                } else if (temp[loop].StartsWith("Q|")) {
                    // A query record names the sample in the third caret part of field index 2.
                    // The reply starts at once, and later records are ignored.
                    labNo = temp[loop].Split('|')[2].Split('^')[2].Trim() ;
                    sendMachineParam(labNo);
                    break;
                }
            }
            if (obs.dtRecord.Rows.Count > 0) 
                obs.Insert();
        } catch (Exception ex) { }
    }

    public void sendMachineParam(string RequestCode) {
        try {
            _RequestCode = RequestCode;

            // Both values are escaped before being placed in the CALL text, and null becomes "".
            DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine ?? "") + "','" + MySqlHelper.EscapeString(RequestCode ?? "") + "','') ");
            StringBuilder sbOut = new StringBuilder();
            StringBuilder sb = new StringBuilder();
            string Name = "";
            string IC = "";
            string Gender = "";
            string Age = "";
            for (int rowIndex = 0; rowIndex < dt.Rows.Count; rowIndex++) {
                // Each row adds "^^^AssayNo^", with "\" between tests; rows 10 and 20 give
                // "^^^10^\^^^20^". The patient fields keep the last row's values.
                if (!(dt.Rows.Count - 1 == rowIndex)) sb.Append("^^^" + dt.Rows[rowIndex]["AssayNo"].ToString() + "^\\");
                else sb.Append("^^^" + dt.Rows[rowIndex]["AssayNo"].ToString() + "^");
                Name = dt.Rows[rowIndex]["Pname"].ToString();
                IC = dt.Rows[rowIndex]["PatientID"].ToString();
                Age = dt.Rows[rowIndex]["Age"].ToString();
                Gender = dt.Rows[rowIndex]["Gender"].ToString();
            }

            sbOut.Append("H|\\^&*|||PowerLink||||||TSDWN^REPLY|||" + Convert.ToChar(0x0D) + "");
            sbOut.Append("P|1|||||||||||||||||||||||||||||||||" + Convert.ToChar(0x0D) + "");
            // The sample id is padded on the left with spaces to 22 characters.
            sbOut.Append("O|1|" + RequestCode.PadLeft(22, ' ') + "|0^" + RacNo + "^" + Pos + "^^S1^SC|" + sb.ToString() + "|R||||||A||||1||||||||||O|||||" + Convert.ToChar(0x0D) + "");
            sbOut.Append("C|1|L|" + Name.Trim() + "^" + IC + "^" + Age + "^" + Gender + "^|G" + Convert.ToChar(0x0D) + "");
            sbOut.Append("L|1|N" + Convert.ToChar(0x0D) + "");

            sendData = sbOut.ToString();

            DataLog dl = new DataLog();
            dl.strPrefix = "Order";
            dl.GeneralLog("order");
            dl.GeneralLog(sendData);
            // Numbering is reset and isTransfer is set before ENQ is written, so the analyzer's
            // ACK releases frame 1.
            Prefix = 1;
            isTransfer = true;
            GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
            Byte[] txByte = Util.HexStringToByteArray("05");
            port.Write(txByte, 0, txByte.Length);
            dlMsgLog.GeneralLog(("Host:").PadLeft(15, ' ') + Util.HexString2Ascii("05"));
        } catch (Exception ex) {
            DataLog dl_Error = new DataLog();
            dl_Error.strPrefix = "Error";
            dl_Error.GeneralLog(ex.GetBaseException().ToString());
        }
    }

    private void SendACK()
    {
        dlMsgLog.GeneralLog(("Host:").PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        Byte[] txByte = Util.HexStringToByteArray("06");
        port.Write(txByte, 0, txByte.Length);
    }
}
