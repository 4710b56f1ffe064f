/*
 * Drives a serial link to a coagulation analyser using ASTM-style framing, both receiving results
 * and answering order queries. Incoming bytes are kept as space-separated hex text in msg until an
 * ENQ (05) ... EOT (04) message is complete, then Insert parses its records. R records become
 * observations, while a Q record makes sendMachineParam build an order message and send ENQ. From
 * then on isTransfer is true and each ACK from the analyser makes port_DataReceived send the next
 * frame of sendData, then EOT once nothing is left. load must run first, since it attaches the
 * handler to the shared port.
 */
using DataServer;
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text;

    public class ACLTOP700
    {
        /// <summary>
        /// Replaced in load by the shared GlobalData.comPort; the instance created here is not the
        /// one used.
        /// </summary>
        SerialPort port = new SerialPort();
        /// <summary>
        /// Hex text of the message being received, e.g. "05 02 31 ... 04", joined across
        /// DataReceived events.
        /// </summary>
        string msg = "";
        string Machine = "";
        /// <summary>
        /// Order text still to be framed and sent; shortened by 240 characters for each
        /// intermediate frame.
        /// </summary>
        string sendData = "";
        /// <summary>
        /// True while the host is the sender: analyser bytes are then read as replies to host
        /// frames, not as data.
        /// </summary>
        bool isTransfer = false;
        string _RequestCode = "";
        /// <summary>
        /// ASTM frame number placed after STX; runs 1..7, then wraps to 0.
        /// </summary>
        int Prefix = 1;
        public string RacNo, Pos;
        string MsgData = "";
        DataLog dlMsgLog = new DataLog();
        string header = "";
        /// <summary>
        /// Reads the machine name used to prefix parameter codes, opens the shared serial port and
        /// subscribes to its DataReceived event.
        /// </summary>
        public void load()
        {
            Machine = Util.getApp("Machine");
            dlMsgLog.strPrefix = "Trace";

            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += port_DataReceived;

        }

        /// <summary>
        /// Runs on the serial port's event thread for each chunk that arrives, so one message may
        /// span several calls; msg keeps the partial text between calls.
        /// </summary>
        void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (port.IsOpen)
            {

                int bytes = port.BytesToRead;
                byte[] buffer = new byte[bytes];
                port.Read(buffer, 0, bytes);
                string strOut = Util.ByteArrayToHexString(buffer).Trim();
                // Appends this chunk's hex to the running message and trims so StartsWith/EndsWith
                // tests see no stray spaces.
                msg = msg.Trim() + " " + strOut.Trim();
                msg = msg.Trim();
                // An ACK goes back for every chunk read while the analyser is the sender, before the
                // content is examined, except for the analyser's closing EOT.
                if (!isTransfer && strOut != "04")
                {
                    SendACK();
                }
                dlMsgLog.GeneralLog("ACL500:".PadLeft(15, ' ') + Util.HexString2Ascii(strOut));
                // Host-to-analyser sending: each ACK (06) moves the transfer on by one frame.
                if (isTransfer)
                {

                    if (strOut == "06")
                    {
                        // All frames have been acknowledged, so EOT ends the host's turn and the
                        // link goes back to receiving.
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
                            {
                                Prefix = 0;
                            }
                            sendData = sendData.Substring(240);
                            // Frame layout is STX, frame number, text, ETB, checksum of STX
                            // through ETB, then CR LF.
                            strF = Convert.ToChar(2) + strF + Convert.ToChar(23) + Util.computeCheckSum(Convert.ToChar(2) + strF + Convert.ToChar(23)) + "\r\n";
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + strF);
                            GlobalData.DisplayDataReading(strF);
                            byte[] data = Encoding.ASCII.GetBytes(strF);
                            port.Write(data, 0, data.Length);
                        }
                        else
                        {
                            // The last or only frame takes the rest of sendData and ends with ETX
                            // (3); clearing sendData makes the next ACK send EOT.
                            string strF = Prefix + sendData;
                            Prefix++;
                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }
                            strF = Convert.ToChar(2) + strF + Convert.ToChar(3) + Util.computeCheckSum(Convert.ToChar(2) + strF + Convert.ToChar(3)) + "\r\n";
                            GlobalData.DisplayDataReading(strF);
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + strF);
                            byte[] data = Encoding.ASCII.GetBytes(strF);
                            port.Write(data, 0, data.Length);
                            sendData = "";
                        }
                    }
                    else
                    {
                        // Any reply other than ACK during a transfer ends it with EOT and drops
                        // the rest of the order, resetting the frame number.
                        byte[] data2 = Util.HexStringToByteArray("04");
                        port.Write(data2, 0, data2.Length);
                        isTransfer = false;
                        sendData = "";
                        Prefix = 1;
                    }
                }

                // Anything that does not start with ENQ cannot be a result message and is thrown
                // away. This includes the ACKs just handled in transfer mode.
                if (!msg.StartsWith("05"))
                {
                    MsgData = "";
                    msg = "";
                }

                // A message is complete once it starts with ENQ and ends with EOT; Insert clears
                // msg before parsing.
                if (msg.StartsWith("05") && msg.EndsWith("04"))
                {
                    GlobalData.DisplayData(Util.HexString2Ascii(msg));
                    Insert(msg);

                }

            }
        }

        /// <summary>
        /// Parses one complete analyser message and saves R records as observations, or answers a Q
        /// record with an order. Any exception is caught and written to an "Exception" log.
        /// </summary>
        public void Insert(string Data)
        {
            msg = "";
            try
            {

                // ENQ and EOT are stripped on the hex text; after conversion each frame's STX and
                // frame number, and its end byte, checksum and CR LF, are removed so records rejoin.
                Data = Data.Replace("05", "").Replace("04", "");
                Data = Util.HexString2Ascii(Data.Trim());
                Data = Util.StripAstmFraming(Data);
                // Records are CR-separated; the loop stops before the last element, which is what
                // follows the final CR.
                string[] s = Data.Split('\r');
                string labno = "";
                Mac_Observation obs = new Mac_Observation();
                for (int i = 0; i < s.Length - 1; i++)
                {
                    // Field 2 of an O record is the specimen number attached to the R records that
                    // follow it.
                    if (s[i].StartsWith("O|"))
                    {
                        labno = s[i].Split('|')[2].Trim();
                    }
                    else if (s[i].StartsWith("Q|"))
                    {
                        labno = s[i].Split('|')[2].Trim();
                        // A query stops parsing: the order is sent and no observations from this
                        // message are saved.
                        sendMachineParam(labno);
                        break;
                    }
                    else if (s[i].StartsWith("R|"))
                    {
                        // Parameter key is field 2 with '^' removed, plus "_" and field 4; the
                        // stored Param is then prefixed with the machine name.
                        string param = s[i].Split('|')[2].ToString().Trim().Replace("^", "").Trim() + "_" + s[i].Split('|')[4].ToString();
                        string readg = s[i].Split('|')[3].Trim();
                        obs.LabNo = labno;
                        obs.Machine = Machine;
                        obs.Param = Machine + "_" + param;
                        obs.Suffix = "";
                        obs.Reading = readg;
                        obs.AddRecord();
                    }

                }
                // Observations are written in one batch only if at least one R record was added.
                if (obs.dtRecord.Rows.Count > 0)
                {
                    obs.Insert();
                }
            }
            catch (Exception ex)
            {
                DataLog dlog = new DataLog() { strPrefix = "Exception" };
                dlog.GeneralLog(ex.GetBaseException().ToString());
            }
        }

        /// <summary>
        /// Builds the ASTM order reply for one or more '@'-separated specimen numbers and starts
        /// the host-to-analyser transfer. For example, "A1@A2" gives a header, P|1 and O for A1,
        /// P|2 and O for A2, then L|1|F.
        /// </summary>
        public void sendMachineParam(string RequestCode)
        {

            string[] OrderArr = RequestCode.Replace("^", "").Split('@');
            StringBuilder str = new StringBuilder();
            _RequestCode = RequestCode;
            #region sporder
            str.Append("H|@^\\|||LinkPro|||||ACLTOP2||P|1394-97|\r");

            int index = 1;
            for (int i = 0; i < OrderArr.Length; i++)
            {
                RequestCode = OrderArr[i];
                StringBuilder assay = new StringBuilder();
                string patientName = "";
                // Each specimen's ordered assays come from the select_MachineOrder procedure, with
                // both arguments escaped.
                DataTable dr = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine) + "','" + MySqlHelper.EscapeString(RequestCode) + "','') ");
                for (int j = 0; j < dr.Rows.Count; j++)
                {

                    // Assays are joined as "^^^no" items separated by '@', with none after the
                    // last. With no rows the assay field and patient name stay empty.
                    if (dr.Rows.Count - 1 != j)
                    {
                        assay.Append("^^^" + dr.Rows[j]["AssayNo"].ToString() + "@");
                    }
                    else
                    {
                        assay.Append("^^^" + dr.Rows[j]["AssayNo"].ToString());
                    }
                    // Patient name comes from the last row, with spaces turned into '-'.
                    patientName = dr.Rows[j]["Pname"].ToString().Replace(" ", "-").Trim();
                    string PatID = dr.Rows[j]["PatientID"].ToString();
                    string Age = dr.Rows[j]["Age"].ToString();
                    string Sex = dr.Rows[j]["Gender"].ToString();

                }
                str.Append("P|" + index + "||||^" + patientName + "||||||||\r");
                str.Append("O|1|" + RequestCode + "||" + assay.ToString() + "|||||||||||P||||||||||Q\r");
                index = index + 1;
            }
            str.Append("L|1|F\r");
    #endregion

            // The whole order is queued in sendData; only ENQ is written now, and the frames go
            // out as the analyser ACKs them.
            sendData = str.ToString();
            new DataLog() { strPrefix = "Order" }.GeneralLog(sendData);
            Prefix = 1;
            isTransfer = true;
            GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
            byte[] data = Util.HexStringToByteArray("05");
            port.Write(data, 0, data.Length);
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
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
