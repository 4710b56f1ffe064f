/*
 * Talks to an analyzer over the shared serial port using ASCII control bytes (ENQ, STX, ETB/ETX,
 * EOT, ACK) and pipe-delimited ASTM-style records. port_DataReceived collects incoming bytes as
 * space-separated hex text and acknowledges each ENQ, frame and EOT. It hands a complete
 * ENQ-to-EOT session to Insert, which stores result records through Mac_Observation. A query
 * record makes Insert call sendMachineParam, which builds an order, keeps it in sendData and sends
 * ENQ. Later ACKs arriving in port_DataReceived release that order frame by frame, with isTransfer
 * and Prefix holding the send state between events.
 */
using System;
using System.Data;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;

namespace DataServer
{
    public class Cobasc311_BI1
     {
        SerialPort port = new SerialPort();
        /// <summary>
        /// Hex text of bytes received since the last recognised ENQ, frame or EOT; a frame split
        /// over several reads is joined here.
        /// </summary>
        String msg = "";
        string Machine = "";
        String sendData = "";
        /// <summary>
        /// True from the ENQ sent by sendMachineParam until EOT is sent; while set, incoming ACKs
        /// drive the outgoing frames.
        /// </summary>
        bool isTransfer = false;
        public string RacNo;
        string _RequestCode = "";
        public String Pos;
        /// <summary>
        /// Frame number written after STX in each outgoing frame; it runs 1 to 7 and then wraps to
        /// 0.
        /// </summary>
        int Prefix = 1;
        String MsgData = "";
        DataLog dlMsgLog = new DataLog();
        /// <summary>
        /// Must run once before any traffic; it swaps in the shared GlobalData.comPort, so every
        /// read and write below uses that port.
        /// </summary>
        public void load()
        {
            Machine = Util.getApp("Machine");
            dlMsgLog.strPrefix = "Trace";
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += port_DataReceived;
        }

        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (port.IsOpen)
            {
                int bytes = port.BytesToRead;
                byte[] comBuffer = new byte[bytes];
                port.Read(comBuffer, 0, bytes);

                string tmp = Util.ByteArrayToHexString(comBuffer).Trim();
                msg = msg.Trim() + " " + tmp.Trim();
                msg = msg.Trim();
                dlMsgLog.GeneralLog("COBASc311:".PadLeft(15, ' ') + Util.HexString2Ascii(tmp));
                if (msg == "05")
                {
                    MsgData = MsgData + " " + msg;
                    msg = "";
                    SendACK();
                }
                else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
                {
                    // A frame counts as complete once it starts with STX and ends with CR LF; it
                    // is added to the session and acknowledged.
                    MsgData = MsgData + " " + msg;

                    msg = "";
                    SendACK();

                }
                else if (msg.StartsWith("04"))
                {
                    MsgData = MsgData + " " + msg;
                    msg = "";
                    SendACK();
                }
                else if (msg.Contains("06"))
                {
                    // An ACK from the analyzer drops both buffers, discarding any incoming session
                    // or half-read frame.
                    msg = "";
                    MsgData = "";
                }
                MsgData = MsgData.Trim();

                if (isTransfer)
                {
                    // Only a read that is exactly one ACK moves the transfer on; any other reply
                    // goes to the else branch and aborts it.
                    if (tmp == "06")
                    {
                        // With no order text left, the next ACK is answered with EOT, ending the
                        // transfer.
                        if (sendData.Length == 0)
                        {
                            GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));

                            byte[] data = Util.HexStringToByteArray("04");
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                            port.Write(data, 0, data.Length);
                            isTransfer = false;
                        }
                        else if (sendData.Length > 240)
                        {
                            // Text over 240 characters goes out as an intermediate frame: with 300
                            // characters waiting, this frame carries the first 240 and leaves 60
                            // for the next ACK.
                            String st = Prefix + sendData.Substring(0, 240);
                            ++Prefix;
                            if (Prefix > 7) Prefix = 0;
                            sendData = sendData.Substring(240);
                            // Frame layout is STX, frame number, text, ETB, the
                            // Util.computeCheckSum result over STX through ETB, then CR LF; the
                            // last frame below ends with ETX instead, and emptying sendData there
                            // makes the following ACK trigger EOT.
                            st = Convert.ToChar(2).ToString() + st + Convert.ToChar(23).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + st + Convert.ToChar(23).ToString()) + "\r\n";
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + st);
                            GlobalData.DisplayDataReading(st);
                            byte[] data = Encoding.ASCII.GetBytes(st);
                            port.Write(data, 0, data.Length);
                        }
                        else
                        {
                            String st = Prefix + sendData;
                            ++Prefix;
                            if (Prefix > 7) Prefix = 0;
                            st = Convert.ToChar(2).ToString() + st + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + st + Convert.ToChar(3).ToString()) + "\r\n";
                            GlobalData.DisplayDataReading(st);
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + st);
                            byte[] data = Encoding.ASCII.GetBytes(st);
                            port.Write(data, 0, data.Length);
                            sendData = "";
                        }
                    }
                    else
                    {
                        // Any other reply during a transfer sends EOT, drops the unsent order text
                        // and resets the frame number.
                        byte[] data = Util.HexStringToByteArray("04");
                        port.Write(data, 0, data.Length);
                        isTransfer = false;
                        sendData = "";
                        Prefix = 1;
                    }
                }
                // Until an ENQ is seen, everything received is discarded, including a partial
                // frame in msg.
                if (!MsgData.StartsWith("05"))
                {
                    MsgData = "";
                    msg = "";
                }
                if (MsgData.StartsWith("05")&&MsgData.EndsWith("04"))
                {
                    GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                    DataLog dl = new DataLog();
                    dl.strPrefix = "hex";
                    dl.GeneralLog(MsgData);
                    Insert(MsgData);

                }

            }

        }

        /// <summary>
        /// Parses a finished session given as hex text, clearing MsgData so the next ENQ starts
        /// afresh; any exception is logged under errorinsert, so a bad session is dropped without
        /// leaving the port handler.
        /// </summary>
        public void Insert(string Data)
        {
            try
            {
                MsgData = "";
                Data = Data.Replace("05", "").Replace("04", "").Trim();
                Data = Util.HexString2Ascii(Data);
                string[] spt = Regex.Split(Data, "\r\n");
                Data = "";
                // Skips the piece after the final CR LF. Substring(2, Length - 5) drops STX and
                // the frame digit in front and the end code plus two checksum characters behind,
                // so STX,1,H,|,x,CR,ETX,c,c leaves H|x CR.
                for (int i = 0; i < spt.Length - 1; i++)
                {
                    Data += spt[i].Substring(2, spt[i].Length - 5);
                }
                // Frame texts are joined before splitting on CR, so a record cut at an ETB frame
                // boundary is rebuilt whole.
                spt = Data.Split('\r');

                string labno = "";
                String dtEntry = "";
                Mac_Observation objMac = new Mac_Observation();
                for (int i = 0; i < spt.Length; i++)
                {

                    if (spt[i].StartsWith("O|"))
                    {
                        // Order record: field 2 is the sample number and field 22 the date-time;
                        // an absent or empty field 22 falls back to the current time.
                        labno = spt[i].Split('|')[2].Trim();
                        try
                        {
                            dtEntry = spt[i].Split('|')[22].Trim();
                            if (string.IsNullOrEmpty(dtEntry))

                                dtEntry = DateTime.Now.ToString("yyyyMMddHHmmss");
                            
                        }
                        catch (Exception ex)
                        {
                            GlobalData.DisplayData(ex.Message);
                            dtEntry = DateTime.Now.ToString("yyyyMMddHHmmss");
                        }
                    }
                    else if (spt[i].StartsWith("R|"))
                    {
                        // Result record: the test code is the fourth ^ component of field 2 before
                        // any '/', the value is field 3 before any '/', and both are tagged with
                        // the sample and date of the preceding order record.
                        string param = spt[i].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                        string val = spt[i].Split('|')[3].Split('/')[0].Trim();
                        string reading = spt[i].Split('|')[6].Trim();

                        objMac.LabNo = labno;
                        objMac.dtentry = dtEntry;
                        objMac.Machine = Machine;
                        objMac.Param = Machine + "_" + param;
                        objMac.Suffix = "";
                        objMac.Reading = val;
                        objMac.AddRecord();

                    }
                    else if (spt[i].StartsWith("Q|"))
                    {
                        // Query record: components 2, 4 and 5 of field 2 give sample number, rack
                        // and position, set before sendMachineParam uses them; the break leaves
                        // any later records unread.
                        labno = spt[i].Split('|')[2].Split('^')[2].Trim();
                        RacNo = spt[i].Split('|')[2].Split('^')[4].Trim();
                        Pos = spt[i].Split('|')[2].Split('^')[5].Trim();
                        sendMachineParam(labno);
                        break;
                    }

                }
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                }
            }
            catch(Exception ex)
            {
                new DataLog() { strPrefix = "errorinsert" }.GeneralLog(ex.ToString());
            }
        }

        /// <summary>
        /// Builds the reply order for one sample and starts the transfer by writing ENQ; the frames
        /// go out later from port_DataReceived. An exception here is only displayed.
        /// </summary>
        public void sendMachineParam(string RequestCode)
        {
            try
            {
                string PrefixBarcode = "S1";
                string ss_Query = "1";

                _RequestCode = RequestCode.Trim();

                // A sample number containing U switches S1 and 1 to S2 and 2 in the order record.
                if (_RequestCode.Contains("U"))
                {
                    PrefixBarcode = "S2";
                    ss_Query = "2";
                }
                DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine ?? "") + "','" + MySqlHelper.EscapeString(_RequestCode) + "','') ");
                StringBuilder sb = new StringBuilder();
                StringBuilder objB = new StringBuilder();

                string PatientName = ""; 
                string PatientID = "";
                string Age = "";
                string Gender = "";
                // Each row adds one test as ^^^AssayNo^, joined by the repeat delimiter \: rows 10
                // and 20 give ^^^10^\^^^20^. Patient fields come from the last row; with no rows
                // the order has no tests and empty patient data.
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    if (dt.Rows.Count - 1 != i)
                    {
                        objB.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^\\");
                    }
                    else
                    {
                        objB.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^");
                        
                    }
                     
                    PatientName = dt.Rows[i]["Pname"].ToString();
                    PatientID = dt.Rows[i]["PatientID"].ToString();
                    Age = dt.Rows[i]["Age"].ToString();
                    Gender = dt.Rows[i]["Gender"].ToString();
                }

                sb.Append("H|\\^&*|||PowerLink||||||TSDWN^REPLY|||" + '\r');
                sb.Append("P|1|||||||||||||||||||||||||||||||||" + '\r');
                sb.Append("O|1|" + RequestCode.PadLeft(22, ' ') + "|0^" + RacNo + "^" + Pos + "^^" + PrefixBarcode + "^SC|"+ objB.ToString() + "|R||||||A||||"+ ss_Query + "||||||||||O|||||" + '\r');
                sb.Append("C|1|L|" + PatientName.Trim() + "^" + PatientID + "^" + Age + "^" + Gender + "^|G" + '\r');
                sb.Append("L|1|N" + '\r');

                sendData = sb.ToString();
                new DataLog() { strPrefix = "Order" }.GeneralLog(sendData);

                // Prefix and isTransfer are set before ENQ is written, so the analyzer's ACK is
                // read as the start of this transfer.
                Prefix = 1;
                isTransfer = true;
                GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));

                byte[] data = Util.HexStringToByteArray("05");
                port.Write(data, 0, data.Length);
                dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
            }
            catch(Exception ex)
            {
                GlobalData.DisplayDataReading(ex.Message);
            }
        
        }

        private void SendACK()
        {
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
            byte[] data = Util.HexStringToByteArray("06");
            port.Write(data, 0, data.Length);
        }
    }
     
}
