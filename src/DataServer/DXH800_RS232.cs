/*
 * Runs a two-way ASTM-style exchange with an analyser over the shared serial port: it stores the
 * results the analyser sends and answers its queries with orders from the database.
 * port_DataReceived buffers hex in msg and the session in MsgData, acknowledges ENQ and frames,
 * and passes a finished session to Insert, which strips the framing and reads O, R and Q records.
 * A Q record makes sendMachineParam build the order text in sendData, set isTransfer and send ENQ.
 * Each later ACK from the analyser makes the handler send the next numbered frame, and EOT after
 * the last one. sendData, Prefix, strIndex and isTransfer are shared by these steps and are reset
 * together when a transfer ends.
 */
using System;
using System.IO.Ports;
using System.Text.RegularExpressions;

namespace DataServer
{
   public class DXH800_RS232
    {
        private SerialPort port = new SerialPort();
        private string msg = "";
        private String Machine = "";
        public String RacNo;
        public String Pos;

        /// <summary>
        /// Order text waiting to be sent, one frame per line; emptied when a transfer ends.
        /// </summary>
        private string sendData = "";
        /// <summary>
        /// True from the ENQ sent by sendMachineParam until the transfer ends, while incoming
        /// chunks are read as replies to the host's frames.
        /// </summary>
        private bool isTransfer = false;
        private string _RequestCode = "";
        /// <summary>
        /// Number of the next outgoing frame; cycles 1 to 7 and then 0.
        /// </summary>
        int Prefix = 1;
        private string MsgData="";
        /// <summary>
        /// Index of the next sendData line to send; equals the line count once every frame has
        /// gone.
        /// </summary>
        private int strIndex = 0;

        #region DataTransfer
        DataLog dlMsgLog = new DataLog();
        public void load()
        {
            Machine = Util.getApp("Machine");
            dlMsgLog.strPrefix = "Trace";
            GlobalData.OpenPort();
            GlobalData.DtrEnable = true;
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {         
            if (!port.IsOpen)
                return;
            int bytes = port.BytesToRead;
            byte[] hex = new byte[bytes];            
            port.Read(hex, 0, bytes);
            string datahex = Util.ByteArrayToHexString(hex).Trim();
            msg = msg.Trim() + " " + datahex.Trim();
            msg = msg.Trim();

            dlMsgLog.GeneralLog(("Machine:").PadLeft(15, ' ') + Util.HexString2Ascii(datahex));
            // Only a chunk that is exactly ENQ opens a session; it is appended to MsgData and
            // acknowledged.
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
            else if (msg.StartsWith("04 05"))
            {                
                if (MsgData.StartsWith("05"))
                {
                    Insert(MsgData);
                }
                MsgData = "05";
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("04"))
            {                
                MsgData = MsgData + " " + msg;
                msg = "";
            }
            else if (msg.Contains("06"))
            {
                msg = "";
                MsgData = "";
            }
            MsgData = MsgData.Trim();
            // While an order is being sent, a chunk of exactly 06 moves the transfer on; any other
            // chunk ends it with EOT and resets the send state.
            if (isTransfer)
            {
                if (datahex == "06")
                {
                    // An order of four lines (H, P, O, L) splits into 4 pieces; after four frames
                    // strIndex is 4, so the fifth ACK is answered with EOT instead of a frame.
                    if (sendData.Split('\n').Length == strIndex)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));                        
                        byte[] hex1 = Util.HexStringToByteArray("04");
                        Prefix = 1;
                        strIndex = 0;
                        dlMsgLog.GeneralLog(("Host:").PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(hex1, 0, hex1.Length);
                        isTransfer = false;
                        sendData = "";
                    }
                    else
                    {
                        // The frame is the frame number plus one line, which keeps its trailing
                        // CR; after the frame numbered 7, Prefix becomes 0.
                        string Frame = Prefix + sendData.Split('\n')[strIndex];
                        Prefix++;
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }
                        strIndex++;
                        // Wraps the frame in STX (char 2) and ETX (char 3), adds
                        // Util.computeCheckSum of the STX-to-ETX text and CR LF, and sends it as
                        // ASCII bytes.
                        Frame = Convert.ToChar(2) + Frame + Convert.ToChar(3) + Util.computeCheckSum(Convert.ToChar(2) + Frame + Convert.ToChar(3)) + "\r\n";
                        GlobalData.DisplayDataReading(Frame);                       
                        dlMsgLog.GeneralLog(("Host:").PadLeft(15, ' ') + Frame);
                        byte[] hex2 = System.Text.Encoding.ASCII.GetBytes(Frame);
                        port.Write(hex2, 0, hex2.Length);
                    }
                }
                else
                {
                    byte[] hex1 = Util.HexStringToByteArray("04");
                    port.Write(hex1, 0, hex1.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                    strIndex = 0;
                }
            }
            // Data not preceded by ENQ is dropped, so bytes outside a session never reach Insert.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }
            // A session that starts with ENQ and ends with EOT is logged, shown and parsed, and
            // both buffers are cleared.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                DataLog dlHex = new DataLog();
                dlHex.strPrefix = "Hex";
                dlHex.GeneralLog(MsgData);
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
                MsgData = "";
                msg = "";
            }
        }
        #endregion

        #region Insert
        public void Insert(string Data)
        {
            try
            {
                MsgData = "";
                // ENQ and EOT bytes are removed, the rest decoded to text and split on CR LF into
                // frames; the piece after the last CR LF is skipped.
                Data = Data.Replace("05", "").Replace("04", "").Trim();
                Data = Util.HexString2Ascii(Data);
                string[] strArries = Regex.Split(Data, "\r\n");
                Data = "";
                for (int indexFrame = 0; indexFrame < strArries.Length - 1; indexFrame++)
                {
                    // Drops the first two characters (STX and frame number) and the last three
                    // (ETX and the two checksum characters) of each frame, then joins the frame
                    // texts so a record split over frames is whole again.
                    Data += strArries[indexFrame].Substring(2, strArries[indexFrame].Length - 5);
                }
                // Records in the joined text are separated by CR.
                string[] strValues = Data.Split('\r');

                string LabNo = "";
                string reading = "";
                string param = "";
                Mac_Observation objMac = new Mac_Observation();
                for (int index = 0; index < strValues.Length; index++)
                {
                    if (strValues[index].StartsWith("O|"))
                    {
                        LabNo = strValues[index].Split('|')[2].Trim();
                    }
                    else if (strValues[index].StartsWith("R|"))
                    {
                        // With '!' as component separator, "R|1|!!!AB|7.5!..." splits field 2 into
                        // "", "", "", "AB", so param is "AB", and the first component of field 3
                        // gives "7.5".
                        param = strValues[index].Split('|')[2].Split('!')[3].Trim();
                        reading = strValues[index].Split('|')[3].Split('!')[0].Trim();
                        objMac.LabNo = LabNo;
                        objMac.Machine = Machine;
                        objMac.Param = Machine + "_" + param;
                        objMac.Suffix = "";
                        objMac.Reading = reading;
                        objMac.AddRecord();
                    }
                    else if (strValues[index].StartsWith("Q|"))
                    {
                        // For "Q|1|!12345", the second component of field 2 is the request code
                        // "12345"; break ends parsing, but results already collected are still
                        // inserted below.
                        LabNo = strValues[index].Split('|')[2].Split('!')[1].Trim();

                        sendMachineParam(LabNo);
                        break;
                    }
                }
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                }
            }
            catch (Exception exInsert)
            {
                DataLog dlInsert = new DataLog() { strPrefix = "Error" };
                dlInsert.GeneralLog(exInsert.GetBaseException().ToString());
            }
        }

        #endregion
        #region MachineOrder
        /// <summary>
        /// Looks up the orders for this machine and request code and starts sending them; the
        /// header "\!~" declares '\' as repeat, '!' as component and '~' as escape delimiter,
        /// matching the '!' splits in Insert.
        /// </summary>
        public void sendMachineParam(string RequestCode)
        {
            System.Text.StringBuilder strOrder = new System.Text.StringBuilder();
            System.Text.StringBuilder strAssayNo = new System.Text.StringBuilder();
            string pname = "";
            string pid = "";
            string age = "";
            string gender = "";           
            // Both values pass through EscapeSql before they are placed into the CALL text.
            System.Data.DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + EscapeSql(Machine) + "','" + EscapeSql(RequestCode) + "','')");
            if (dt.Rows.Count != 0)
            {
                for (int iOrder = 0; iOrder < dt.Rows.Count; iOrder++)
                {
                    if ((dt.Rows.Count - 1)!=iOrder)
                    {
                        // Each assay number is written as "!!!" plus the number, with '\' between
                        // repeats; rows "A1" and "B2" give "!!!A1\!!!B2".
                        strAssayNo.Append("!!!" + dt.Rows[iOrder]["AssayNo"].ToString() + "\\");
                    }
                    else
                    {
                        strAssayNo.Append("!!!" + dt.Rows[iOrder]["AssayNo"].ToString());
                    }
                    // Name (spaces removed), ID, age and gender are overwritten on every row, so
                    // the P record carries the last row's values.
                    pname = dt.Rows[iOrder]["Pname"].ToString().Replace(" ", "");
                    pid = dt.Rows[iOrder]["PatientID"].ToString();
                    age = dt.Rows[iOrder]["Age"].ToString();
                    DateTime dob = System.DateTime.Now;
                    gender = dt.Rows[iOrder]["Gender"].ToString(); ;
                    // "Male" and "Female" become M and F; any other value, empty included, becomes
                    // U.
                    if (gender == "Male")
                    {
                        gender = "M";
                    }
                    else if (gender == "Female")
                    {
                        gender = "F";
                    }
                    else
                    {
                        gender = "U";
                    }
                }
        strOrder.Append("H|\\!~|||LISHOST|||||||P|1|\r\n");
        strOrder.Append("P|1||" + pid + "||!" + pname +  "!||" + age + "!Y|" + gender + "|W||||||||||||||||\r\n");
        strOrder.Append("O|1|" + RequestCode + "||" + strAssayNo.ToString() + "|R||||||N||||Whole blood\r\n");
        strOrder.Append("L|1|N\r");
                sendData = strOrder.ToString();
                DataLog dlOrder = new DataLog() { strPrefix = "Order" };
                dlOrder.GeneralLog(sendData);
                // Primes the send state and writes ENQ; the frames go out only as the analyser's
                // ACKs arrive in port_DataReceived.
                Prefix = 1;
                isTransfer = true;
                GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
                byte[] hex = Util.HexStringToByteArray("05");
                port.Write(hex, 0, hex.Length);
                dlMsgLog.GeneralLog(("Host:").PadLeft(15, ' ') + Util.HexString2Ascii("05"));

            }
            else
            {
                // With no matching order, only a header and an L record with code F are sent,
                // through the same ENQ handshake.
                strOrder.Append("H|\\!~|||LISHOST|||||||P|1|\r\n");
                strOrder.Append("L|1|F\r");
                sendData = strOrder.ToString();
                DataLog dlOrder = new DataLog() { strPrefix = "NoOrder" };
                dlOrder.GeneralLog(sendData);
                Prefix = 1;
                isTransfer = true;
                GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
                byte[] hex = Util.HexStringToByteArray("05");
                port.Write(hex, 0, hex.Length);
                dlMsgLog.GeneralLog(("Host:").PadLeft(15, ' ') + Util.HexString2Ascii("05"));
            }
        }

        private static string EscapeSql(string value)
        {
            // null becomes an empty string; any other value goes through MySqlHelper.EscapeString.
            return value == null ? "" : MySql.Data.MySqlClient.MySqlHelper.EscapeString(value);
        }

        #endregion
        /// <summary>
        /// Writes one ACK byte 06 to the shared port and traces it.
        /// </summary>
        private void SendACK()
        {
            dlMsgLog.GeneralLog(("Host:").PadLeft(15, ' ') + Util.HexString2Ascii("06"));
            byte[] hex = Util.HexStringToByteArray("06");
            port.Write(hex, 0, hex.Length);
        }
    }
}
