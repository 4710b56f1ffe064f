/*
 * Runs the host side of an ASTM-style exchange with an analyzer over the shared serial port.
 * port_DataReceived collects incoming bytes as hex text and acknowledges each ENQ and each
 * complete frame. It passes a whole ENQ-to-EOT session to Insert, which stores R records as
 * Mac_Observation rows and answers a Q record through sendMachineParam. That method queues an
 * order in sendData and sends ENQ; later ACKs call purgeOrder, which sends the frame and then EOT.
 */
using DataServer;
using System;
using System.Data;
using System.Text;
using System.IO.Ports;
using System.Text.RegularExpressions;

public class EM200_BI
{

    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    /// <summary>
    /// Order text waiting to go out; when it is empty, the next ACK is answered with EOT.
    /// </summary>
    string sendData = "";
    /// <summary>
    /// Set from the order's ENQ until purgeOrder sends EOT; while it is set, an incoming ACK
    /// advances the transfer.
    /// </summary>
    bool isTransfer = false;
    string _RequestCode = "";
    public string RacNo;
    public string Pos;
    /// <summary>
    /// Frame number for the next frame; it is reset to 1 for each order and cycles 1 to 7, then 0.
    /// </summary>
    int Prefix = 1;
    /// <summary>
    /// Inbound session text; it is kept only while it starts with ENQ (05).
    /// </summary>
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
        if (port.IsOpen)
        {
            // A frame can arrive over several events, and msg joins the pieces.
            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);
            string data = Util.ByteArrayToHexString(buffer).Trim();

            msg = msg.Trim() + " " + data.Trim();
            msg = msg.Trim();
            dlMsgLog.GeneralLog("Em200:".PadLeft(15, ' ') + Util.HexString2Ascii(data));
            if (data == "05")
            {
                MsgData += " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
            {
                // STX (02) through CR LF (0D 0A) is a whole frame, so it is moved to MsgData and
                // acknowledged; a partial frame stays in msg until the rest arrives.
                MsgData += " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("04"))
            {
                MsgData += " " + msg;
                msg = "";
            }
            else if (msg.Contains("06"))
            {
                // An ACK (06) answers the host's own ENQ or frame; during an order transfer it
                // lets purgeOrder send the next step.
                msg = "";
                MsgData = "";
                if (isTransfer)
                {
                    purgeOrder();
                }
            }

            MsgData = MsgData.Trim();

            // Chunks arriving before an ENQ are dropped.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }

            // An ENQ to EOT span is one whole transmission. The host writes its own EOT before
            // it is stored, so an order sent in reply starts afterwards.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                string session = MsgData;
                byte[] eot = Util.HexStringToByteArray("04");
                port.Write(eot, 0, eot.Length);
                dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                msg = "";
                Insert(session);
            }

        }
    }

    public void Insert(string Data)
    {
        try
        {
            MsgData = "";
            msg = "";
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] tmp = Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < tmp.Length - 1; i++)
            {
                // Drops STX and the frame number at the front and ETX plus two checksum characters
                // at the end, so "<STX>1ABC<ETX>XY" (length 8) keeps Substring(2, 3), "ABC". A
                // piece under five characters throws, and the catch abandons the whole session.
                Data += tmp[i].Substring(2, tmp[i].Length - 5);
            }
            string[] arrData = Data.Split('\r');
            string RequestNumber = "";
            Mac_Observation objMacObser = new Mac_Observation();
            for (int j = 0; j < arrData.Length; j++)
            {
                if (arrData[j].StartsWith("O|"))
                {
                    // This request number applies to every later R record until the next O record.
                    RequestNumber = arrData[j].Split('|')[2].Trim();
                }
                else if (arrData[j].StartsWith("R|"))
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
                else if (arrData[j].StartsWith("Q|"))
                {
                    // For "Q|1|^S1" the request number is "S1"; the loop then stops, so records
                    // after a query are not read.
                    RequestNumber = arrData[j].Split('|')[2].Split('^')[1].Trim();
                    RacNo = "";
                    Pos = "";
                    sendMachineParam(RequestNumber);
                    break;
                }
            }
            // Results are stored in one call, so an exception while parsing loses the whole
            // session's results.
            if (objMacObser.dtRecord.Rows.Count > 0)
            {
                objMacObser.Insert();
            }
        }
        catch (Exception ex)
        {
            GlobalData.DisplayData(ex.Message);
        }
    }

    public void sendMachineParam(string RequestCode)
    {
        try
        {
            // A backtick queues further codes: for "A1`A2`A3" this order uses "A1" and keeps
            // "A2`A3", which purgeOrder passes back in, giving "A2" and then "A3".
            if (RequestCode.Contains("`"))
            {
                _RequestCode = RequestCode.Substring(RequestCode.IndexOf('`') + 1);
                RequestCode = RequestCode.Split('`')[0];
            }
            else
            {
                _RequestCode = "";
            }

            DataTable dt = GlobalData.getOrder(RequestCode);
            StringBuilder stbOrder = new StringBuilder();
            StringBuilder assayNos = new StringBuilder();
            string patname = "";
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Rows with assays 10 and 20 give "^^^10`^^^20".
                if (!(dt.Rows.Count - 1 == i))
                {
                    assayNos.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "`");
                }
                else
                {
                    assayNos.Append("^^^" + dt.Rows[i]["AssayNo"].ToString());
                }
                // The patient name comes from the last row; an empty table leaves both the name
                // and the assay list empty.
                patname = dt.Rows[i]["Pname"].ToString();
                String PatientID = dt.Rows[i]["PatientID"].ToString();
                String age = dt.Rows[i]["Age"].ToString();
                String gender = dt.Rows[i]["Gender"].ToString();
            }

            // sample start
            stbOrder.Append("H|`^&||||||||||P|1394-97|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r");
            stbOrder.Append("P|1|" + RequestCode + "|" + RequestCode + "||" + patname.Trim().Replace(" ", "^") + "|||U||||||||||||||||||||||||||\r");
            stbOrder.Append("O|1|" + RequestCode + "|" + RequestCode + "|" + assayNos.ToString() + "|||||||N||||SERUM||||||||||O|||||\r");
            stbOrder.Append("L|1|N\r");

            sendData = stbOrder.ToString();
            DataLog strOrderlog = new DataLog();
            strOrderlog.strPrefix = "Order";
            strOrderlog.GeneralLog(sendData);
            Prefix = 1;
            // Set before ENQ goes out, so the ACK that answers it is taken as part of the
            // transfer.
            isTransfer = true;
            GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
            byte[] orderQ = Util.HexStringToByteArray("05");
            port.Write(orderQ, 0, orderQ.Length);
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));

            // The frame and the closing EOT are sent by purgeOrder, each one after the analyzer's
            // ACK arrives in port_DataReceived.
        }
        catch (Exception ex)
        {
            GlobalData.DisplayData(ex.Message);
        }
    }

    private void purgeOrder()
    {
        if (sendData.Length == 0)
        {
            GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
            byte[] complete = Util.HexStringToByteArray("04");
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
            port.Write(complete, 0, complete.Length);
            isTransfer = false;

            if (_RequestCode != "")
            {
                // This is reached on the ACK that follows the last frame, once sendData is empty.
                sendMachineParam(_RequestCode);
            }
        }
        else
        {
            // Prefix wraps from 7 to 0, so frames count 1 to 7, then 0, then 1.
            string str1 = Prefix + sendData;
            Prefix++;
            if (Prefix > 7)
            {
                Prefix = 0;
            }
            // Frame layout is STX, number, text, ETX, a checksum over STX through ETX, then CR LF;
            // the whole order goes out as this one frame.
            str1 = Convert.ToChar(2).ToString() + str1 + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString()
                + str1 + Convert.ToChar(3).ToString()) + "\r\n";
            GlobalData.DisplayDataReading(str1);
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + str1);
            byte[] orderS = System.Text.Encoding.ASCII.GetBytes(str1);
            port.Write(orderS, 0, orderS.Length);
            sendData = "";
        }
    }

    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] ack = Util.HexStringToByteArray("06");
        port.Write(ack, 0, ack.Length);
    }
}
