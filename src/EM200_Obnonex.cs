/*
 * Runs the host side of an ASTM-style exchange with an analyzer over the shared serial port.
 * port_DataReceived collects bytes as hex text and acknowledges each ENQ and each complete frame.
 * It passes each ENQ-to-EOT session to Insert, which stores R records as Mac_Observation rows and
 * answers a Q record through sendMachineParam. That method builds an order from the
 * select_MachineOrder procedure into sendData and sends ENQ. The same handler then sends the order
 * in frames of up to 1024 characters, one per ACK, and closes with EOT.
 */
using DataServer;
using System;
using System.Data;
using System.Text;
using System.IO.Ports;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;

public class EM200_Obnonex
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    /// <summary>
    /// Order text still to send; it is emptied as frames go out.
    /// </summary>
    string sendData = "";
    /// <summary>
    /// Set from the order's ENQ until EOT ends the transfer.
    /// </summary>
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// Frame number for the next frame; it is reset to 1 for each order and cycles 1 to 7, then 0.
    /// </summary>
    int Prefix = 1;
    /// <summary>
    /// Inbound session text; it is kept only while it starts with ENQ (05).
    /// </summary>
    string MsgData = "";
    DataLog dlMsgLog = new DataLog();
    public string RacNo;
    public string Pos;

    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
 
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);
            string data = Util.ByteArrayToHexString(buffer).Trim();
            // A frame can arrive over several events, and msg joins the pieces.
            msg = msg.Trim() + " " + data.Trim();
            msg = msg.Trim();
            GlobalData.DisplayData(data);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(data));
            dlMsgLog.GeneralLog("EM200:".PadLeft(15, ' ') + Util.HexString2Ascii(data));
            if (data == "05")
            {
                MsgData += " " + msg;
                msg = "";
                SendACK();
                // Clearing data keeps an ENQ, frame or EOT chunk from being read as an ACK below;
                // data stays "06" only for a lone ACK chunk.
                data = "";
            }
            else
            {
                // STX (02) through CR LF (0D 0A) is a whole frame; a partial frame stays in msg
                // until the rest arrives.
                if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
                {
                    MsgData += " " + msg;
                    msg = "";
                    SendACK();
                    data = "";
                }
                else
                {
                    if (msg.StartsWith("04"))
                    {
                        // EOT closes the session and gets no ACK.
                        MsgData += " " + msg;
                        msg = "";
                        data = "";
                    }
                    else
                    {
                        if (msg.Contains("06"))
                        {
                            // An ACK clears both inbound buffers but leaves data as it is, so the
                            // transfer step below can act on it.
                            msg = "";
                            MsgData = "";
                        }
                    }

                }
            }
            MsgData = MsgData.Trim();
            if (isTransfer)
            {
                // During a transfer, only a chunk that is exactly ACK moves the order on.
                if (data == "06")
                {
                    if (sendData.Length == 0)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] complete = Util.HexStringToByteArray("04");
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(complete, 0, complete.Length);
                        isTransfer = false;
                        data = "";
                    }
                    else
                    {
                        // Longer text is sent 1024 characters at a time in frames closed by ETB
                        // (char 23). For 1500 characters, a 1024-character ETB frame goes out,
                        // then a 476-character ETX frame, then EOT on the next ACK.
                        if (sendData.Length > 1024)
                        {
                            string str1 = Prefix + sendData.Substring(0, 1024);
                            Prefix++;
                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }
                            sendData = sendData.Substring(1024);

                            // Frame layout is STX, number, text, ETB, a checksum over STX through
                            // ETB, then CR LF.
                            str1 = Convert.ToChar(2).ToString() + str1 + Convert.ToChar(23).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + str1 + Convert.ToChar(23).ToString()) + "\r\n";
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + str1);
                            GlobalData.DisplayDataReading(str1);
                            byte[] orderS = System.Text.Encoding.ASCII.GetBytes(str1);
                            port.Write(orderS, 0, orderS.Length);
                        }
                        else
                        {
                            string str1 = Prefix + sendData;
                            Prefix++;
                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }
                            // The last piece uses the same layout, closed by ETX.
                            str1 = Convert.ToChar(2).ToString() + str1 + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + str1 + Convert.ToChar(3).ToString()) + "\r\n";
                            GlobalData.DisplayDataReading(str1);
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + str1);
                            byte[] orderS = System.Text.Encoding.ASCII.GetBytes(str1);
                            port.Write(orderS, 0, orderS.Length);
                            sendData = "";
                        }
                    }
                }
                else
                {
                    // Any other chunk during a transfer ends it with EOT and drops the rest of the
                    // order; this includes an ENQ, frame or EOT chunk whose data was cleared
                    // above.
                    byte[] complete = Util.HexStringToByteArray("04");
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                    port.Write(complete, 0, complete.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                }
            }

            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
                data = "";
            }

            // No host EOT is written before Insert, which may itself send ENQ for an order.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                Insert(MsgData);
                msg = "";
                MsgData = "";
                data = "";
            }

        }
    }
 
    public void Insert(string Data)
    {


        try
        {
            msg = "";
            MsgData = "";
            
            // The ENQ and EOT byte codes are removed before the hex is turned into characters.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] tmp = Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < tmp.Length - 1; i++)
            {
                // Drops STX and the frame number at the front and ETX plus two checksum characters
                // at the end, so "<STX>1ABC<ETX>XY" (length 8) keeps "ABC". The CR kept before
                // each ETX separates the records below.
                Data += tmp[i].Substring(2, tmp[i].Length - 5);
            }
            string[] arrData = Data.Split('\r');
            string RequestNumber = "";
            Mac_Observation objMacObser = new Mac_Observation();
            for (int j = 0; j < arrData.Length; j++)
            {
                if (arrData[j].StartsWith("O|"))
                {
                    // "O|1|S1^2|..." gives "S1", the request number for later R records until the
                    // next O record.
                    RequestNumber = arrData[j].Split('|')[2].Split('^')[0].Trim();
                }
                else
                {
                    if (arrData[j].StartsWith("R|"))
                    {
                        // For "R|1|^^^GLU/x|98/y", Param is "GLU" and Result is "98".
                        string Param = arrData[j].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                        string Result = arrData[j].Split('|')[3].Split('/')[0].Trim();

                        objMacObser.LabNo = RequestNumber;
                        objMacObser.Machine = Machine;
                        objMacObser.Param = Machine + "_" + Param;
                        objMacObser.Suffix = "";
                        objMacObser.Reading = Result;
                        objMacObser.AddRecord();
                    }
                    else
                    {
                        if (arrData[j].StartsWith("Q|"))
                        {
                            // "Q|1|^S1" gives "S1"; the loop stops after the order is sent, so
                            // later records are not read.
                            RequestNumber = arrData[j].Split('|')[2].Split('^')[1].Trim();
                            RacNo = "";
                            Pos = "";

                            sendMachineParam(RequestNumber.Trim());

                            break;
                        }
                    }
                }


            }
            if (objMacObser.dtRecord.Rows.Count > 0)
            {
                objMacObser.Insert();
            }
        }
        catch (Exception ex)
        {
            // The error goes to the Error log with its base exception; results parsed before the
            // error are not stored.
            DataLog dlerror = new DataLog();
            dlerror.strPrefix = "Error";
            dlerror.GeneralLog(ex.GetBaseException().ToString());
        }


    }

    public void sendMachineParam(string RequestCode)
    {
        _RequestCode = RequestCode;
        // The request code is escaped with MySqlHelper.EscapeString; Machine is used as read from
        // the Machine setting.
        DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + MySqlHelper.EscapeString(RequestCode ?? "") + "','') ");
        StringBuilder stbOrder = new StringBuilder();
        StringBuilder assayNos = new StringBuilder();
        string patname = "";
        string patid = "";
        string patage = "";
        string patgender = "";
        for (int i = 0; i < dt.Rows.Count; i++)
        {
            // Assays 10 and 20 give "^^^10`^^^20".
            if (!(dt.Rows.Count - 1 == i))
            {
                assayNos.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "`");
            }
            else
            {
                assayNos.Append("^^^" + dt.Rows[i]["AssayNo"].ToString());
            }
            // Patient details come from the last row; an empty table leaves them and the assay
            // list empty.
            patname = dt.Rows[i]["Pname"].ToString();
            patid = dt.Rows[i]["PatientID"].ToString();
            patage = dt.Rows[i]["Age"].ToString();
            patgender = dt.Rows[i]["Gender"].ToString();
        }

        // sample start
        stbOrder.Append("H|`^&||||||||||P|E 1394-97|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r");
        // Spaces are removed from the name here; the comment record below keeps them and only
        // trims the ends.
        stbOrder.Append("P|1|" + RequestCode + "|" + RequestCode + "||" + patname.Trim().Replace(" ", "") + "|||U||||||||||||||||||||||||||\r");
        stbOrder.Append("O|1|" + RequestCode + "||" + assayNos.ToString() + "|R||||||A||||SERUM||||||||||O|||||\r");
        stbOrder.Append("C|1|L|" + patname.Trim() + "^" + patid + "^" + patage + "^" + patgender + "^|G\r");
        stbOrder.Append("L|1|N\r");


        sendData = stbOrder.ToString();
        DataLog strOrderlog = new DataLog();
        strOrderlog.strPrefix = "Order";
        strOrderlog.GeneralLog(sendData);
        Prefix = 1;
        // Set before ENQ goes out, so the analyzer's ACK is taken as part of the transfer.
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] orderQ = Util.HexStringToByteArray("05");
        port.Write(orderQ, 0, orderQ.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }

    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] ack = Util.HexStringToByteArray("06");
        port.Write(ack, 0, ack.Length);
    }
}
