/*
 * Connects to a chemistry analyser over the shared serial port using fixed-column records carried
 * in ENQ/STX/EOT framing. port_DataReceived collects hex text per frame in msg, ACKs each ENQ,
 * full frame and EOT, and gathers the session in MsgData. When a session ends with EOT, Insert
 * reads results from fixed character positions, or hands a query to sendMachineParam. That method
 * queues an order in sendData and sends ENQ, and the same handler then sends it frame by frame on
 * each ACK.
 */
using DataServer;
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;



    public class Advia1800
    {
        SerialPort port = new SerialPort();
        /// <summary>
        /// Hex text of the current frame only; it moves to MsgData once it is recognised as
        /// complete.
        /// </summary>
        string msg = "";
        string Machine = "";
        string sendData = "";
        bool isTransfer = false;
        string _RequestCode = "";
        int Prefix = 1;
        public string RacNo, Pos;
        /// <summary>
        /// Hex text of the whole session from ENQ onward; it must start with 05 for the session to
        /// be kept.
        /// </summary>
        string MsgData = "";
        DataLog dlMsgLog = new DataLog();
        public void load()
        {
            Machine = Util.getApp("Machine");
            dlMsgLog.strPrefix = "Trace";
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += port_DataReceived;

        }

        /// <summary>
        /// Runs on the serial event thread per received chunk; a frame can arrive over several
        /// calls and is only moved into MsgData once complete.
        /// </summary>
        void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (port.IsOpen)
            {
                int bytes = port.BytesToRead;
                byte[] buffer = new byte[bytes];
                port.Read(buffer, 0, bytes);
                string strOut = Util.ByteArrayToHexString(buffer).Trim();
                msg = msg.Trim() + " " + strOut.Trim();
                msg = msg.Trim();
                dlMsgLog.GeneralLog("Advia1800:".PadLeft(15, ' ') + Util.HexString2Ascii(strOut));
                // A lone ENQ opens a session and is acknowledged at once.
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
                else if (msg.StartsWith("04"))
                {
                    MsgData = MsgData + " " + msg;
                    msg = "";
                    SendACK();
                }
                else if (msg.Contains("06"))
                {
                    msg = "";
                    MsgData = "";
                }
                MsgData = MsgData.Trim();
                // Host-to-analyser transfer: each ACK sends the next frame of at most 240
                // characters, ETB for intermediate frames and ETX for the last, and the ACK after
                // the last frame gets EOT. Frame numbers run 1..7 then 0.
                if (isTransfer)
                {
                    if (strOut == "06")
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
                            string strF = Prefix + sendData.Substring(0, 240);
                            Prefix++;
                            if (Prefix > 7)
                                Prefix = 0;
                            sendData = sendData.Substring(240);
                            strF = Convert.ToChar(2) + strF + Convert.ToChar(23) +	Util.computeCheckSum(Convert.ToChar(2)+strF+Convert.ToChar(23))+"\r\n" ;
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + strF);
                            GlobalData.DisplayDataReading(strF);
                            byte[] data = Encoding.ASCII.GetBytes(strF);
                            port.Write(data, 0, data.Length);
                        }
                        else
                        {
                            string strF = Prefix + sendData;
                            Prefix++;
                            if (Prefix > 7)
                                Prefix = 0;
                            strF = Convert.ToChar(2) + strF + Convert.ToChar(3) + Util.computeCheckSum(Convert.ToChar(2) + strF + Convert.ToChar(3))+"\r\n";
                            GlobalData.DisplayDataReading(strF);
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + strF);
                            byte[] data = Encoding.ASCII.GetBytes(strF);
                            port.Write(data, 0, data.Length);
                            sendData = "";
                        }
                    }
                    else
                    {
                        byte[] data2 = Util.HexStringToByteArray("04");
                        port.Write(data2, 0, data2.Length);

                        isTransfer = false;
                        sendData = "";
                        Prefix = 1;
                    }
                }
                if (!MsgData.StartsWith("05"))
                {   
                    MsgData = "";
                    msg = "";
                }
                // A full session starts with ENQ and ends with EOT; Insert also clears MsgData.
                if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
                {
                    GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                    Insert(MsgData);
                }
            }
        }

        /// <summary>
        /// Parses a session of fixed-width records, one per CRLF-separated line, and saves their
        /// results, or answers a query. The raw hex is logged under "IN" first, and exceptions are
        /// logged there too.
        /// </summary>
        public void Insert(string Data)
        {
            DataLog dlog = new DataLog();
            Mac_Observation obs = new Mac_Observation();
            try
            {                
                MsgData = "";
                dlog.strPrefix = "IN";
                dlog.GeneralLog(Data.ToString());
                Data = Data.Replace("05", "").Replace("04", "").Trim();
                Data = Util.HexString2Ascii(Data);
                string[] arr0 = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
                int z = arr0.Length;
                // The last split element, after the final CRLF, is skipped.
                for (int i = 0; i <= z - 2; i++)
                {
                    Data = arr0[i];
                    // Character 2 is the record type; for a 'Q' record the 10 characters from
                    // position 11 are the requested sample number.
                    if (arr0[i].Substring(2, 1) == "Q")
                    {
                        string Labno = arr0[i].Substring(11, 10).Trim();
                        sendMachineParam(Labno);
                        break;
                    }
                    // Two-digit code at positions 6-7 that picks where results start in the
                    // numeric layout below.
                    int RustType = Util.GetInt(Data.Substring(6, 2));
                    string Rac = "";
                    string Pos = "";
                    string ParamAndRed = "";
                    // A digit at position 19 selects a layout with the sample number at 27 and
                    // results at 97 (code 1) or 47. Otherwise the sample number is at 21 and
                    // results at 91. In both layouts the last 4 characters are cut from the
                    // results part.
                    if (Util.isNumeric(Data[19].ToString()))
                    {
                        Pos = (Data[19]).ToString();
                        Rac = Data.Substring(27, 13).Trim();
                        if (RustType == 1)
                            ParamAndRed = Data.Substring(97, Data.Length - 97);
                        else
                            ParamAndRed = Data.Substring(47, Data.Length - 47);
                        ParamAndRed = ParamAndRed.Substring(0, ParamAndRed.Length - 4);
                    }
                    else
                    {
                        Pos = (Data[19]).ToString();
                        Rac = Data.Substring(21, 13).Trim();
                        ParamAndRed = Data.Substring(91, Data.Length - 91);
                        ParamAndRed = ParamAndRed.Substring(0, ParamAndRed.Length - 4);
                    }
                    obs.LabNo = Rac;
                    obs.Machine = Machine;
                    // Results are 19-character entries: a 3-character parameter code, then an
                    // 11-character reading from position 4. For example, a 38-character results
                    // part yields two entries and the loop then ends.
                    do
                    {
                        string Param = Machine + "_" + ParamAndRed.Substring(0, 3).Trim();
                        // Flag letters and '/' in the reading field become spaces and 'd' is
                        // removed, leaving only the value after Trim.
                        string Reading = ParamAndRed.Substring(4, 11).Replace("R", " ").Replace("H", " ").Replace("L", " ").Replace("S", " ").Replace("/", " ").Replace("C", " ").Replace("d", "").Trim();
                        obs.Param = Param;
                        obs.Reading = Reading;
                        if (ParamAndRed.Length > 19)
                            ParamAndRed = ParamAndRed.Substring(19, ParamAndRed.Length - 19);
                        else ParamAndRed = "";
                        // Empty readings are not stored.
                        if (obs.Reading != "" && obs.Reading != "////////C")
                        {
                            obs.AddRecord();
                        }
                    } while (ParamAndRed.Length > 0);

                }
                if (obs.dtRecord.Rows.Count > 0)
                {
                    obs.Insert();
                }
            }
            catch (Exception ex)
            {
                dlog.GeneralLog(ex.ToString());
            }
        }

        /// <summary>
        /// Builds a fixed-width order record for one sample and starts the transfer by sending ENQ.
        /// Errors are shown on screen, not logged.
        /// </summary>
        public void sendMachineParam(string RequestCode)
        {
            string Rac = "";
            _RequestCode = RequestCode;
            try
            {
                DataTable dr = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine) + "','" + MySqlHelper.EscapeString(RequestCode) + "','') ");
                int cnt = dr.Rows.Count;
                StringBuilder str = new StringBuilder();
                StringBuilder str2 = new StringBuilder();
                string patientName = ""; string PatID = ""; string Age=""; 
                string Sex = "";
                // Header holds the assay count padded to 3 digits, e.g. two assays give "O
                // 0101002N0", followed by the sample number padded to 13 characters.
                str.Append("O 0101" + dr.Rows.Count.ToString().PadLeft(3, '0') + "N0");
                str.Append(RequestCode.PadRight(13, ' '));
                str.Append("                                       ");
                str.Append("M           ");
                str.Append(" 1.011");
                // Each assay is written as its number padded to 3 digits plus "M", e.g. assays 5
                // and 12 give "005M012M". Both branches append the same text.
                for (int i = 0; i < dr.Rows.Count; i++)
                {
                    if (dr.Rows.Count - 1 != i )
                        str2.Append(dr.Rows[i]["AssayNo"].ToString().PadLeft(3, '0') + "M");
                    else
                        str2.Append(dr.Rows[i]["AssayNo"].ToString().PadLeft(3, '0') + "M");
                    patientName = dr.Rows[i]["Pname"].ToString();
                    PatID = dr.Rows[i]["PatientID"].ToString();
                     Sex = dr.Rows[i]["Gender"].ToString();
                }
                str.Append(str2.ToString());
                str.Append(" ");                
                // Queued order text; the DataReceived handler frames and sends it once the
                // analyser ACKs the ENQ.
                sendData = str.ToString();
                Prefix = 1;
                isTransfer = true;
                GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
                byte[] data = Util.HexStringToByteArray("05");
                port.Write(data, 0, data.Length);
                dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
                // This framed string is only logged and displayed; the frames written to the port
                // are built from sendData in the DataReceived handler.
                string strF = Convert.ToChar(2) + sendData + Convert.ToChar(23) + Util.computeCheckSum(Convert.ToChar(2).ToString()) + Convert.ToChar(23) + "\r\n";
                new DataLog() { strPrefix = "Order" }.GeneralLog(strF);
                GlobalData.DisplayDataReading(strF);

            }
            catch (Exception ex)
            {
                GlobalData.DisplayDataReading(ex.ToString());
            }
        }
/// <summary>
/// Sends a single ACK byte (06) and logs it.
/// </summary>
private void SendACK()
{
    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
    byte[] ack = Util.HexStringToByteArray("06");
    port.Write(ack, 0, ack.Length);
}
}
