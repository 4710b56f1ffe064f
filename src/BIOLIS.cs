/*
 * Talks to an instrument over the shared serial port with an ENQ/ACK/EOT handshake and STX-framed
 * records, storing results and answering order queries. port_DataReceived sees incoming bytes as
 * hex text, gathers complete frames into MsgData and acknowledges them. Once a session running
 * from ENQ to EOT is held, Insert strips the framing and reads O, R and Q records. R records
 * become Mac_Observation rows, and a Q record calls sendMachineParam, which puts the order reply
 * in sendData, sets isTransfer and sends ENQ. After that, each ACK seen by port_DataReceived sends
 * the next frame of up to 240 characters, and finally EOT.
 */
using DataServer;
using System;
using System.Windows.Forms;
using System.Data;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Diagnostics;
using MySql.Data.MySqlClient;

public class BIOLIS
{
    public string RacNo;
    public string Pos;
    public string RunSeq;
    /// <summary>
    /// Replaced in load by the shared GlobalData port, whose DataReceived event drives all the
    /// logic here.
    /// </summary>
    SerialPort port = new SerialPort();
    /// <summary>
    /// Hex text of the frame being received; cleared when the frame is complete or an ACK appears
    /// in it.
    /// </summary>
    string msg = "";
    string Machine = "";
    /// <summary>
    /// Order text still to be sent; it loses 240 characters per intermediate frame and is emptied
    /// after the last one.
    /// </summary>
    string sendData = "";
    /// <summary>
    /// True from the ENQ sent by sendMachineParam until the EOT that ends the transfer; while it is
    /// true, received chunks are also read as answers to the host's frames.
    /// </summary>
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// Frame number written after STX; it starts at 1, counts up to 7 and then wraps to 0.
    /// </summary>
    int Prefix = 1;
    /// <summary>
    /// Hex text of the whole session from ENQ onward; it is handed to Insert once it ends with EOT.
    /// </summary>
    string MsgData = "";

    DataLog dlMsgLog = new DataLog();
    public void load()
    {
       
        Machine = Util.getApp("Machine"); 
        dlMsgLog.strPrefix = "Trace";
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        // The handler is attached to the shared port opened above, not to the SerialPort made by
        // the field initialiser.
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    /// <summary>
    /// Runs on the serial port's event thread once for each chunk of received bytes; a chunk can
    /// hold part of a frame or a single control byte.
    /// </summary>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {

            int bytesLength = port.BytesToRead;
            byte[] ba = new byte[bytesLength];
            port.Read(ba, 0, bytesLength);
            // From here on, every check compares two-digit hex text, not raw bytes.
            string strBA = Util.ByteArrayToHexString(ba).Trim();
            DataLog dl = new DataLog();
            dl.strPrefix = "ascii";
            dl.GeneralLog(strBA);
            //	ENQ   05
            //	STX   02
            //	ACK   06
            //	NAK   15
            //	ETX   03
            //	EOT   04

            if (strBA.Contains("15"))
            {
                // A NAK is answered with EOT, and the chunk is emptied so the NAK does not reach
                // msg.
                strBA = "";
                byte[] sendBA = Util.HexStringToByteArray("04");
                port.Write(sendBA, 0, sendBA.Length);
                dlMsgLog.GeneralLog("SEND  :   " + Machine.PadLeft(15, ' ') + "  EOT");

            }
            // msg gathers hex text across chunks until one of the cases below completes it.
            msg = msg.Trim() + " " + strBA.Trim();
            msg = msg.Trim();
            dlMsgLog.GeneralLog("REC:   " + Machine.PadLeft(15, ' ') + Util.HexString2Ascii(strBA));

            // ENQ opens a session: it is added to MsgData and acknowledged.
            if (strBA == "05")
            {
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }
            else
                if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
                {
                    MsgData = MsgData + " " + msg;
                    msg = "";
                    SendACK();
                }
                else
                    if (strBA.StartsWith("04"))
                    {
                        // EOT closes the session; no ACK is sent for it.
                        MsgData = MsgData + " " + msg;
                        msg = "";
                    }
                    else
                    {

                        // An ACK in the pending text clears both buffers, dropping any partial
                        // session.
                        if (msg.Contains("06"))
                        {
                            msg = "";
                            MsgData = "";
                        }
                    }

            MsgData = MsgData.Trim();
            

            //Transfer data
            if (isTransfer)
            {
                // Each ACK lets the next frame go. Any other chunk during a transfer, including
                // the emptied chunk after a NAK, sends EOT and resets the transfer.
                if (strBA == "06")
                {

                    // Nothing is left to send, so EOT ends the transfer.
                    if (sendData.Length == 0)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        byte[] sendBA = Util.HexStringToByteArray("04");
                        port.Write(sendBA, 0, sendBA.Length);
                        isTransfer = false;
                    }
                    else
                    {
                        // Text longer than 240 characters goes out in 240-character pieces ended
                        // by ETB (23). For example, 500 characters give frames 1 and 2 of 240 with
                        // ETB and frame 3 of 20 with ETX, and the following ACK brings EOT.
                        if (sendData.Length > 240)
                        {
                            string strTempData = Prefix + sendData.Substring(0, 240);

                            Prefix++;
                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }
                            sendData = sendData.Substring(240);
                            
                            // Frame layout: STX, frame number, text, ETB, the checksum
                            // Util.computeCheckSum returns for STX through ETB, then CR LF.
                            strTempData = Convert.ToChar(2).ToString() + strTempData + Convert.ToChar(23).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + strTempData + Convert.ToChar(23).ToString()) + "\r\n";
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + strTempData);
                            GlobalData.DisplayDataReading(strTempData);
                            byte[] sendBA = System.Text.Encoding.ASCII.GetBytes(strTempData);
                            port.Write(sendBA, 0, sendBA.Length);
                        }
                        else
                        {
                            // The last piece ends with ETX (3) instead, and sendData is emptied so
                            // the next ACK sends EOT.
                            string strTempData = Prefix + sendData;

                            Prefix++;
                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }
                            strTempData = Convert.ToChar(2).ToString() + strTempData + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + strTempData + Convert.ToChar(3).ToString()) + "\r\n";
                            GlobalData.DisplayDataReading(strTempData);
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + strTempData);
                            byte[] sendBA = System.Text.Encoding.ASCII.GetBytes(strTempData);
                            port.Write(sendBA, 0, sendBA.Length);
                            sendData = "";
                        }


                       
                    }
                }

                else
                {
                    byte[] sendBA = Util.HexStringToByteArray("04");
                    port.Write(sendBA, 0, sendBA.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                }

            }

            // MsgData that does not begin with ENQ is thrown away, so only sessions opened by ENQ
            // are kept.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";              
            }
            // A session running from ENQ to EOT is finished; it is displayed and parsed.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
                
            }
        }
    }
    /// <summary>
    /// Turns a finished session's hex text into records, storing results or answering a query.
    /// </summary>
    public void Insert(string Data)
    {
        try
        {
            // MsgData is cleared first, so the next session starts empty even if parsing fails.
            MsgData = "";
            // The ENQ and EOT hex codes are removed before the text is converted back to
            // characters.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            // Splitting on CR LF gives one piece per frame plus an empty last piece, which the
            // loop skips.
            string[] vData = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < vData.Length - 1; i++)
            {
                // Substring(2, Length - 5) drops STX and the frame number in front and ETX or ETB
                // plus the two checksum characters behind; a 20-character piece keeps characters 2
                // to 16. Joining the pieces rejoins records split across ETB frames.
                Data += vData[i].Substring(2, vData[i].Length - 5);
            }
            vData = Data.Split('\r');
            string LabNo = "";
            Mac_Observation objMac = new Mac_Observation();
            for (int i = 0; i < vData.Length; i++)
            {
                if (vData[i].StartsWith("O|"))
                {
                    // Field 2 of the O record is the lab number used by the R records after it.
                    LabNo = vData[i].Split('|')[2].Trim();
                }
                else
                    if (vData[i].StartsWith("R|"))
                    {
                        // The test code is the fourth component of field 2 and the reading is
                        // field 3; for example R|1|^^^ALB|4.2 gives Param Machine_ALB and Reading
                        // 4.2.
                        string param = vData[i].Split('|')[2].Split('^')[3].Trim();
                        string Reading = vData[i].Split('|')[3].Trim();
                        objMac.LabNo = LabNo;
                        objMac.Machine = Machine;
                        objMac.Param = Machine + "_" + param;
                        objMac.Suffix = "";
                        objMac.Reading = Reading;
                        objMac.AddRecord();
                    }
                    else
                        if (vData[i].StartsWith("Q|"))
                        {
                            // A query carries its request code in the second component of field 2
                            // (Q|1|^S1 gives S1); the order is sent and the remaining records are
                            // ignored.
                            LabNo = vData[i].Split('|')[2].Split('^')[1].Trim();
                            sendMachineParam(LabNo);
                            break;
                        }
            }
            // Only sessions that produced result rows write to the database.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }

        }
        catch (Exception ex)
        {
            // Any parse error, such as a record with too few fields, is logged, and the session is
            // dropped because MsgData was already cleared.
            DataLog objLog = new DataLog();
            objLog.strPrefix = "Exception";
            objLog.GeneralLog(ex.GetBaseException().ToString());
        }
    }


    /// <summary>
    /// Builds the order reply for a request code and starts the transfer with ENQ;
    /// port_DataReceived then sends one frame per ACK.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
       
        _RequestCode = RequestCode;
        // For a code containing a dash, only the part before the first dash is looked up and sent,
        // so 123-4 gives 123; _RequestCode keeps the full code.
        if (RequestCode.Split('-').Length > 1)
        {
            String accession = RequestCode.Split('-')[1];
            RequestCode = RequestCode.Split('-')[0];
        }
        DataTable dtorder = Util_local.getDT("CALL select_MachineOrder('" + EscapeSql(Machine) + "','" + EscapeSql(RequestCode) + "','') ");
        StringBuilder sb = new StringBuilder();
        StringBuilder restCodes = new StringBuilder();
        // Each order row adds one test as ^^^^AssayNo^0, with backslashes between them; assays 12
        // and 15 give ^^^^12^0\^^^^15^0.
        for (int h = 0; h < dtorder.Rows.Count; h++)
        {
            if (dtorder.Rows.Count - 1 == h)
            {
                restCodes.Append("^^^^" + dtorder.Rows[h]["AssayNo"].ToString() + "^0");
            }
            else
            {
                restCodes.Append("^^^^" + dtorder.Rows[h]["AssayNo"].ToString() + "^0\\");
            }
            String PName = dtorder.Rows[h]["Pname"].ToString();
            String pId = dtorder.Rows[h]["PatientID"].ToString();
            String age = dtorder.Rows[h]["Age"].ToString();
            String sex = dtorder.Rows[h]["Gender"].ToString();

        }
        // With no rows, the O record is still sent, with ^^^^ as its test field.
        if (restCodes.ToString() == "")
        {
            restCodes = new StringBuilder();
            restCodes.Append("^^^^");
        }
        // Records are separated by CR only; the 240-character frames cut through this text without
        // regard to where records end.
        sb.Append("H|\\^&|||BiOLiS NEO^SYSTEM1|||||HOST^P_1||P|1|" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "\r");
        sb.Append("P|1\r");
        sb.Append("O|1|" + RequestCode + "|^1^1|" + restCodes.ToString() + "|R||||||N||||Serum||||||||||O\r");
        sb.Append("L|1|N\r");
        sendData = sb.ToString();
        DataLog dlOrder = new DataLog();
        dlOrder.strPrefix = "Order";
        dlOrder.GeneralLog(sendData);

        // isTransfer is set before ENQ is written, so the ACK answering the ENQ already sends the
        // first frame.
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] sendBA = Util.HexStringToByteArray("05");
        port.Write(sendBA, 0, sendBA.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }

    private void SendACK()
    {

        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] sendBA = Util.HexStringToByteArray("06");
        port.Write(sendBA, 0, sendBA.Length);
        dlMsgLog.GeneralLog("SEND:   " + Machine.PadLeft(15, ' ') + "ACK");
    }

    private static string EscapeSql(string value)
    {
        return value == null ? "" : MySqlHelper.EscapeString(value);
    }
}
