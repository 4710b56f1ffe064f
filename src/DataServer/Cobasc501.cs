/*
 * Handles an analyzer on the shared serial port: incoming ENQ-to-EOT sessions of STX frames are
 * collected as hex text, acknowledged piece by piece and parsed by Insert into Mac_Observation
 * results. A query record in a session makes sendMachineParam build an order message and send ENQ.
 * port_DataReceived then pushes the order out in frames of at most 240 characters, one per ACK,
 * and ends with EOT. The fields msg, MsgData, sendData, isTransfer and Prefix carry this state
 * across events.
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
    public class CobasC501
    {
        SerialPort port = new SerialPort();
        String msg = "";
        string Machine = "";
        String sendData = "";
        /// <summary>
        /// Set by sendMachineParam and cleared when EOT is sent or the transfer is aborted; it
        /// decides whether an incoming ACK releases the next frame.
        /// </summary>
        bool isTransfer = false;
        public string RacNo;
        string _RequestCode = "";
        public String Pos;
        /// <summary>
        /// Outgoing frame number, restarted at 1 for each order and cycling 1..7, 0.
        /// </summary>
        int Prefix = 1;
        String MsgData = "";
        DataLog dlMsgLog = new DataLog();

        /// <summary>
        /// Must be called before traffic starts; the handler is attached to GlobalData.comPort,
        /// which replaces the port created in the field initialiser.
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
                // Reads can end mid-frame, so the hex text is accumulated in msg until a whole
                // frame, ENQ or EOT is recognised.
                msg = msg.Trim() + " " + tmp.Trim();
                msg = msg.Trim();
                dlMsgLog.GeneralLog("CobasC501:".PadLeft(15, ' ') + Util.HexString2Ascii(tmp));
                if (msg == "05")
                {
                    MsgData = MsgData + " " + msg;
                    msg = "";
                    SendACK();
                }
                else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
                {
                    // STX at the start and CR LF at the end mark one whole frame; it joins the
                    // session and is acknowledged.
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
                    // An ACK from the analyzer clears both buffers, so any half-collected session
                    // is lost.
                    msg = "";
                    MsgData = "";
                }
                MsgData = MsgData.Trim();

                if (isTransfer)
                {
                    // The transfer advances only when this read is exactly one ACK.
                    if (tmp == "06")
                    {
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
                            // With more than 240 characters left, the first 240 go out in an ETB
                            // frame and the rest wait; 500 characters go out as 240, 240 and 20
                            // over three ACKs.
                            String st = Prefix + sendData.Substring(0, 240);
                            ++Prefix;
                            if (Prefix > 7) Prefix = 0;
                            sendData = sendData.Substring(240);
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
                            // Final frame: ETX replaces ETB and the checksum covers STX through
                            // ETX; emptying sendData makes the next ACK send EOT.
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
                        // A reply other than a single ACK ends the transfer with EOT and discards
                        // the unsent order.
                        byte[] data = Util.HexStringToByteArray("04");
                        port.Write(data, 0, data.Length);
                        isTransfer = false;
                        sendData = "";
                        Prefix = 1;
                    }
                }
                // Nothing is kept until a session has begun with ENQ.
                if (!MsgData.StartsWith("05"))
                {
                    MsgData = "";
                    msg = "";
                }
                if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
                {
                    GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                    DataLog dl = new DataLog();
                    dl.strPrefix = "Hexdata";
                    dl.GeneralLog(MsgData);
                    Insert(MsgData);

                }

            }
        }

        /// <summary>
        /// Converts one finished session from hex text to records and stores its results; a query
        /// record diverts to sendMachineParam, and exceptions from either path are logged under
        /// Error with their base exception.
        /// </summary>
        public void Insert(string Data)
        {
            try
            {
                MsgData = "";
                string dtEntry = "";
                Data = Data.Replace("05", "").Replace("04", "").Trim();
                Data = Util.HexString2Ascii(Data);
                string[] spt = Regex.Split(Data, "\r\n");
                Data = "";
                // Each CR LF-terminated frame loses STX and the frame digit at the front and ETB
                // or ETX plus two checksum characters at the end; the piece after the last CR LF
                // is skipped.
                for (int i = 0; i < spt.Length - 1; i++)
                {
                    Data += spt[i].Substring(2, spt[i].Length - 5);
                }
                // Joining before splitting on CR rebuilds records that an ETB frame split in two.
                spt = Data.Split('\r');

                string labno = "";
                Mac_Observation objMac = new Mac_Observation();
                for (int i = 0; i < spt.Length; i++)
                {

                    if (spt[i].StartsWith("O|"))
                    {
                        // Order record: the sample number is the first ^ component of field 2, and
                        // field 22 gives the date-time, or the current time if absent or empty.
                        labno = spt[i].Split('|')[2].Split('^')[0].Trim();
                        try
                        {
                            dtEntry = spt[i].Split('|')[22].Trim();
                            if (string.IsNullOrEmpty(dtEntry))
                            {
                                dtEntry = DateTime.Now.ToString("yyyyMMddHHmmss");
                            }
                        }
                        catch (Exception ex)
                        {
                            GlobalData.DisplayData(ex.Message);
                            dtEntry = DateTime.Now.ToString("yyyyMMddHHmmss");
                        }
                    }
                    else if (spt[i].StartsWith("R|"))
                    {
                        string param = spt[i].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                        // The whole of field 3 is the stored reading, with its test code taken
                        // from component 3 of field 2 before any '/'.
                        string reading = spt[i].Split('|')[3].Trim();

                        objMac.dtentry = dtEntry;
                        objMac.LabNo = labno;
                        objMac.Machine = Machine;
                        objMac.Param = Machine + "_" + param.Trim();
                        objMac.Suffix = "";
                        objMac.Reading = reading.Trim();
                        objMac.AddRecord();

                    }
                    else if (spt[i].StartsWith("Q|"))
                    {
                        // Query record: sample number, rack and position come from components 2, 4
                        // and 5 of field 2; processing stops after the order is sent.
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
            catch (Exception ex)
            {
                new DataLog() { strPrefix = "Error" }.GeneralLog(ex.GetBaseException().ToString());
            }
        }

        /// <summary>
        /// Looks up the tests for the sample with select_MachineOrder, formats H, P, O, C and L
        /// records separated by CR, and starts the transfer with ENQ. There is no try block here,
        /// so a failure propagates to the caller's catch.
        /// </summary>
        public void sendMachineParam(string RequestCode)
        {
            _RequestCode = RequestCode;
            DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine ?? "") + "','" + MySqlHelper.EscapeString(RequestCode ?? "") + "','') ");
            StringBuilder sb = new StringBuilder();
            StringBuilder objB = new StringBuilder();
            string PatientName = "";
            string PatientID = "";
            string Age = "";
            string Gender = "";
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Every test but the last is followed by the repeat delimiter \, so three tests
                // give ^^^a^\^^^b^\^^^c^. Patient data is taken from the last row.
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
            // The order record always uses S1 and 1, left-pads the sample number to 22 characters
            // and carries rack and position from the query.
            sb.Append("O|1|" + RequestCode.PadLeft(22, ' ') + "|0^" + RacNo + "^" + Pos + "^^S1^SC|" + objB.ToString() + "|R||||||A||||1||||||||||O|||||" + '\r');
            sb.Append("C|1|L|" + PatientName.Trim() + "^" + PatientID + "^" + Age + "^" + Gender + "^|G" + '\r');
            sb.Append("L|1|N" + '\r');

            sendData = sb.ToString();
            new DataLog() { strPrefix = "Order" }.GeneralLog(sendData);

            // State is set before ENQ goes out so the answering ACK finds isTransfer already true.
            Prefix = 1;
            isTransfer = true;
            GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));

            byte[] data = Util.HexStringToByteArray("05");
            port.Write(data, 0, data.Length);
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
        }

        /// <summary>
        /// Sends a single ACK byte and logs it.
        /// </summary>
        private void SendACK()
        {
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
            byte[] data = Util.HexStringToByteArray("06");
            port.Write(data, 0, data.Length);
        }
    }
}
