/*
 * Exchanges ASTM-style frames with an instrument over a serial port, driven entirely by the port's
 * DataReceived event. Incoming bytes are kept as hex text: ENQ, each complete frame and EOT are
 * gathered in MsgData, with ACK sent after ENQ and after each frame. A gathered ENQ-to-EOT
 * exchange is passed to Insert, which stores R records through Mac_Observation or, on a Q record,
 * calls sendMachineParam. That method stores the order text in sendData and sends ENQ. The same
 * event handler then sends the text one frame per ACK and finishes with EOT, so sendData, Prefix,
 * strIndex and isTransfer persist across events.
 */
using System;
using System.Text;
using System.Data;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.IO.Ports;

/// <summary>
/// Summary description for BIOLIS50i
/// </summary>
public class BIOLIS50i
{
        public string RacNo; 
        public string Pos;

        /// <summary>
        /// Replaced in load by the shared GlobalData.comPort.
        /// </summary>
        private SerialPort port = new SerialPort();

        string msg = "";
        string Machine = "";
        string sendData = "";
        /// <summary>
        /// True from the ENQ sent by sendMachineParam until the EOT that ends the transfer.
        /// </summary>
        bool isTransfer = false;
        string _RequestCode = "";
        int Prefix = 1; //Prefix 1 to 7 NOT 0 to 6
        /// <summary>
        /// MsgData is the hex text of the incoming exchange gathered so far; strIndex is the index
        /// of the next sendData line to send.
        /// </summary>
        string MsgData = "";
        int strIndex = 0;
        DataLog dlMsgLog = new DataLog();

        /// <summary>
        /// Must run before any traffic: it opens the shared port, sets DTR and subscribes the
        /// handler that drives both receiving and sending.
        /// </summary>
        public void load()
        {

            Machine = Util.getApp("Machine");

            dlMsgLog.strPrefix = "Trace";
            GlobalData.OpenPort();
            GlobalData.DtrEnable = true;
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }



        /// <summary>
        /// Reads every byte waiting and adds its hex text to msg. msg keeps partial data across
        /// events until a rule below matches it; for example, the first half of a frame does not
        /// yet end in "0D 0A", so it waits for the rest.
        /// </summary>
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!port.IsOpen)
                return;


            int iLoop = port.BytesToRead;
            byte[] bOutFrame = new byte[iLoop];
            port.Read(bOutFrame, 0, iLoop);

            string tempMessage = Util.ByteArrayToHexString(bOutFrame).Trim();
            msg = msg.Trim() + " " + tempMessage.Trim();
            msg = msg.Trim();

            dlMsgLog.GeneralLog("Biolis:".PadLeft(15, ' ') + Util.HexString2Ascii(tempMessage));


            #region Receive
            if (msg == "05")
            {
                MsgData = MsgData + " " + msg;// -> MsgData = "05"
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
            }
            else if(msg.Contains("06"))
            {
                msg = "";
                MsgData = "";
            }
            MsgData = MsgData.Trim();
            #endregion

            #region send
            // Acts only when this read is exactly one ACK during a transfer. For a header, P, O
            // and L record, splitting sendData on LF gives four pieces, each ending in CR. The ACK
            // to ENQ sends piece 1 and later ACKs send pieces 2 to 4; the fifth ACK finds strIndex
            // equal to 4, sends EOT and resets the send state.
            if (isTransfer)
            {
                if (tempMessage == "06")
                {
                    if (sendData.Split('\n').Length == strIndex)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] bArry = Util.HexStringToByteArray("04");
                        Prefix = 1;
                        strIndex = 0;
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(bArry, 0, bArry.Length);
                        isTransfer = false;
                        sendData = "";
                    }
                    else
                    {


                        string cSend = Prefix + sendData.Split('\n')[strIndex];
                        Prefix++;
                        // Frame numbers run 1 to 7; after frame 7 Prefix becomes 8 and is set to
                        // 0, so the eighth frame is numbered 0.
                        if (Prefix > 7) Prefix = 0;
                        strIndex++;

                        cSend = System.Convert.ToChar(2).ToString() + cSend + System.Convert.ToChar(3).ToString() + Util.computeCheckSum(System.Convert.ToChar(2).ToString() + cSend + System.Convert.ToChar(3).ToString()) + "\r\n";
                        GlobalData.DisplayDataReading(cSend);
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + cSend);
                        byte[] QTID1 = System.Text.Encoding.ASCII.GetBytes(cSend);
                        port.Write(QTID1, 0, QTID1.Length);
                    }
                }
                else
                {
                    byte[] bArry = Util.HexStringToByteArray("04");
                    port.Write(bArry, 0, bArry.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                    strIndex = 0;
                }
            }
            #endregion

            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }

            // Insert clears MsgData first, so the next ENQ starts a new exchange.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                DataLog dataLog = new DataLog();
                dataLog.strPrefix = "Hex";
                dataLog.GeneralLog(MsgData);
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);

            }
        }

        #region Order_Receiver
        public void Insert(string Data)
        {
            try
            {
                MsgData = "";

                Data = Data.Replace("05", "");
                Data = Data.Replace("04", "");
                Data = Data.Trim();
                Data = Util.HexString2Ascii(Data);
                string[] result = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
                Data = "";

                for (int i = 0; i < result.Length - 1; i++)
                {
                    // Frames are CR LF separated, and the last split piece is skipped. Each frame
                    // loses its first two characters (STX and frame number) and its last three
                    // (end byte and two checksum characters); for example, STX "1R|1|x\r" ETX "A7"
                    // becomes "R|1|x\r".
                    Data += result[i].Substring(2, result[i].Length - 5);
                }

                result = Data.Split('\r');

                string _sampleNo = "";
                string _reading = "";
                string param = "";


                Mac_Observation objOrder = new Mac_Observation();
                for (int j = 0; j < result.Length; j++)
                {
                    if (result[j].StartsWith("O|"))
                    {
                        _sampleNo = result[j].Split('|')[2].Trim();// Barcode
                    }
                    else if (result[j].StartsWith("R|"))
                    {
                        // The parameter is the fifth ^ component of field 2, prefixed with the
                        // machine name: "^^^^GLU" on machine "M1" gives "M1_GLU".
                        param = result[j].Split('|')[2].Split('^')[4].Trim();
                        _reading = result[j].Split('|')[3].Trim();
                        objOrder.LabNo = _sampleNo;
                        objOrder.Machine = Machine;
                        objOrder.Param = Machine + "_" + param;
                        objOrder.Suffix = "";
                        objOrder.Reading = _reading;
                        objOrder.AddRecord();
                    }
                    else if (result[j].StartsWith("Q|")) //Query format
                    {
                        // The lab number is the second ^ component of field 2; the query ends
                        // parsing.
                        string _LabNo = result[j].Split('|')[2].Split('^')[1].Trim(); //Barcode BIOLIS50i 1

                        sendMachineParam(_LabNo);                        
                        _LabNo = "";

                        break;
                    }

                }

                if (objOrder.dtRecord.Rows.Count > 0)
                {
                    objOrder.Insert();
                }
            }

            catch (Exception ex)
            {
                DataLog aDl = new DataLog();
                aDl.strPrefix = "Error";
                aDl.GeneralLog(ex.GetBaseException().ToString());
            }
        }

        /// <summary>
        /// Rows from GlobalData.getOrder are joined into one test field with backslashes between
        /// entries: rows A and B give "^^^A^^0\^^^B^^0". With no rows, only the header and
        /// terminator are queued. Either way the method sends ENQ and returns, and
        /// port_DataReceived sends the frames on the ACKs that follow.
        /// </summary>
        public void sendMachineParam(string RequestCode)
        {
            _RequestCode = RequestCode;
            DataTable dtOrder = GlobalData.getOrder(RequestCode);

            StringBuilder str = new StringBuilder();
            StringBuilder Rparam = new StringBuilder();

            for (int i = 0; i < dtOrder.Rows.Count; i++)
            {
                if (!((dtOrder.Rows.Count - 1)== i))
                Rparam.Append("^^^" + dtOrder.Rows[i]["Machine_Param"].ToString() + "^^0\\");
                else
                {
                    Rparam.Append("^^^" + dtOrder.Rows[i]["Machine_Param"].ToString() + "^^0");
                }
            }

            if (Rparam.ToString() == "")
            {
                str.Append("H|\\^&|||HOST^P_1|||||BiOLiS NEO^SYSTEM1||P|1|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
                str.Append("L|1|N\r");
                sendData = str.ToString();
                DataLog aaDl = new DataLog();
                aaDl.strPrefix = "NoOrder";
                aaDl.GeneralLog(sendData);
                Prefix = 1;
                isTransfer = true;
                GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
                byte[] bArry = Util.HexStringToByteArray("05");
                port.Write(bArry, 0, bArry.Length);
                dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
                return;
            }

            str.Append("H|\\^&|||HOST^P_1|||||BiOLiS NEO^SYSTEM1||P|1|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
            str.Append("P|1\r\n");
            str.Append("O|1|" + RequestCode +  "|0^1^1|"+ Rparam.ToString() + "|R||||||N||||Serum||||||||||O\r\n");

            str.Append("L|1|N\r");
            sendData = str.ToString();
            DataLog aDl = new DataLog();
            aDl.strPrefix = "Order";
            aDl.GeneralLog(sendData);
            Prefix = 1;
            isTransfer = true;
            GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
            byte[] pArry = Util.HexStringToByteArray("05");
            port.Write(pArry, 0, pArry.Length);

            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
        }
        #endregion



        private void SendACK()
        {
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
            byte[] bArry = Util.HexStringToByteArray("06");
            port.Write(bArry, 0, bArry.Length);
        }
}
