/*
 * Exchanges messages with an analyser on the shared serial port. Every read except an ACK during
 * an order transfer is acknowledged and appended as hex to msg. Once msg holds both ENQ and EOT,
 * its STX bytes are removed and Insert parses it, storing R results through Mac_Observation and
 * calling sendMachineParam for each O record. sendMachineParam looks up the orders for that lab
 * number, builds one outgoing message and sends ENQ. Each later lone ACK goes to purgeOrder, which
 * sends the whole message as a single frame and then EOT. load must run first to attach the
 * handler.
 */
using System;
using System.Data;
using System.Text;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Threading;
using MySql.Data.MySqlClient;

namespace DataServer
{
    public class Cobas_C111
    {
        #region VariableDeclaration
        private SerialPort port = new SerialPort();
        private string msg = "";
        private string Machine = "";
        
        /// <summary>
        /// The whole pending outgoing message. purgeOrder sends it as one frame and empties it, so
        /// an empty value means the next ACK gets EOT.
        /// </summary>
        private string sendData = "";
        private Boolean isTransfer = false;
        public string RacNo;
        public string Pos;
        private string _RequestCode = "";
        /// <summary>
        /// Frame number for the next outgoing frame, 1 to 7, then 0.
        /// </summary>
        private int Prefix = 1;
        private string MsgData = "";
        private DataLog dlMsgLog = new DataLog();
        #endregion

        #region Main Function
        /// <summary>
        /// Attaches port_DataReceived to the port opened by GlobalData; it must run before data
        /// arrives.
        /// </summary>
        public void load()
        {
            Machine = Util.getApp("Machine");
            dlMsgLog.strPrefix = "Trace";
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

            System.Timers.Timer time = new System.Timers.Timer();
            time.Interval = Util.GetInt(5000);
        }

        void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
        }



        /// <summary>
        /// msg keeps the hex text across events until a message is complete.
        /// </summary>
        void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!port.IsOpen) return;
            int noOfBytes = port.BytesToRead;
            byte[] data = new byte[noOfBytes];

            port.Read(data, 0, noOfBytes);

            string ReceivedMessage = Util.ByteArrayToHexString(data).Trim();


            // While an order is out, the analyser's ACK sends the next frame, as in Cobas_C111_New.
            if (isTransfer && ReceivedMessage == "06") { purgeOrder(); return; }
            // Every other read is acknowledged at once, including partial frames and the ENQ and
            // EOT bytes themselves.
            SendACK();
            msg = msg.Trim() + ' ' + ReceivedMessage.Trim();
            msg = msg.Trim().TrimStart(new Char[] { });

            dlMsgLog.GeneralLog(":".PadLeft(15, ' ') + Util.HexString2Ascii(ReceivedMessage));
            // Text that does not begin with ENQ is discarded, so bytes received before an ENQ
            // never accumulate.
            if (!msg.StartsWith("05"))
            {
                // Purge Message Which is not Valid
                msg = "";
            }
            // The message is handed on as soon as a 04 pair appears anywhere after the ENQ.
            // Removing the "02" pairs strips STX, but frame numbers, checksums, CR LF, ENQ and EOT
            // stay in the text.
            if (msg.Contains("05") && msg.Contains("04"))
            {
                msg = msg.Replace("02", "");
                GlobalData.DisplayData(Util.HexString2Ascii(msg));
                Insert(msg);
                msg = "";
            }
        }

        /// <summary>
        /// Errors end the parse and are logged; rows collected until then are not stored.
        /// </summary>
        public void Insert(string Data)
        {

            try
            {


                MsgData = "";
                // Convert Hex to Data
                Data = Util.HexString2Ascii(Data);

                // Splitting on LF gives one element per frame. Each element starts with the
                // frame-number digit left after STX was removed, and the first element also begins
                // with the ENQ byte.
                string[] DataArr = Regex.Split(Data, "\n");
                Data = "";



                string LabNo = "";
                string Reading = "";
                string Param = "";
                Mac_Observation objObservation = new Mac_Observation();

                for (int i = 0; i < DataArr.Length; i++)
                {

                    // Records too short to hold a frame number and type are skipped.
                    if (DataArr[i].Length < 2) continue;
                    // Substring(1) skips the frame-number digit. Example: "2O|1|123^x|..." is an
                    // order record, and its field 2, "123^x", gives LabNo "123".
                    if (DataArr[i].Substring(1).StartsWith("O|"))
                    {
                        //Reading Start
                        LabNo = DataArr[i].Split('|')[2].Trim();

                        if (LabNo.Contains("^"))
                            LabNo = LabNo.Split('^')[0].Trim();

                        // Each O record triggers an order query and a new ENQ while the rest of
                        // the message is still being parsed.
                        sendMachineParam(LabNo);

                    }
                    else if (DataArr[i].Substring(1).StartsWith("R|"))
                    {
                        Param = DataArr[i].Split('|')[2].Split('^')[3].Trim();

                        // "//not" is removed before "//" and "/" so the whole marker goes:
                        // "ABC//not" becomes "ABC" rather than "ABCnot".
                        Param = Param.Replace("//not", "");
                        Param = Param.Replace("//", "");
                        Param = Param.Replace("/", "");


                        Reading = DataArr[i].Split('|')[3].Trim();
                        Reading = Reading.Replace("//not", "");


                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        // Stored as machine name, underscore, cleaned code.
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading;

                        objObservation.AddRecord();
                    }
                }

                if (objObservation.dtRecord.Rows.Count > 0) objObservation.Insert();
            }
            catch (Exception ex)
            {
                dlMsgLog.GeneralLog("Error:".PadLeft(15, ' ') + ex.ToString());
            }
        }

        /// <summary>
        /// Runs the select_MachineOrder procedure with the escaped machine name and lab number,
        /// builds the outgoing records into sendData and sends ENQ; the analyser's ACK then reaches
        /// purgeOrder.
        /// </summary>
        public void sendMachineParam(string RequestCode)
        {
            DataTable dtOrder = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine) + "','" + MySqlHelper.EscapeString(RequestCode) + "','') ");
            StringBuilder sb = new StringBuilder();

            StringBuilder sbAssyno = new StringBuilder();
            // Add Request Code.
            string pName = "";
            string PatientID = "";
            string Age = "";
            string Gender = "";

            for (int k = 0; k < dtOrder.Rows.Count; k++)
            {
                // Assay specifiers are joined with '\' and the last one ends with '^'. Example:
                // AssayNo 10 and 20 give "^^^10\^^^20^"; with no rows the test field is empty.
                if (dtOrder.Rows.Count - 1 != k)
                    sbAssyno.Append("^^^" + dtOrder.Rows[k]["AssayNo"].ToString() + "\\");
                else
                    sbAssyno.Append("^^^" + dtOrder.Rows[k]["AssayNo"].ToString() + "^");
                pName = dtOrder.Rows[k]["Pname"].ToString();
                PatientID = dtOrder.Rows[k]["PatientID"].ToString();
                Age = dtOrder.Rows[k]["Age"].ToString();
                Gender = dtOrder.Rows[k]["Gender"].ToString();

            }

            StringBuilder sbs = new StringBuilder();

            sbs.Append("H|\\^&|||Operator|||||c111|TSDWN^BATCH|P|1|20050720003527\r\n");
            sbs.Append("P|1\r\n");
            // All tests share one O record, which carries the lab number exactly as received.
            sbs.Append("O|1|" + RequestCode + "||" + sbAssyno.ToString() + "|R||||||A||||||||||||||Q\r\n");
            sbs.Append("L|1|N\r\n");


            sendData = sbs.ToString();
            DataLog prntLog = new DataLog();
            prntLog.strPrefix = "Order";
            prntLog.GeneralLog(sendData);

            // Prefix restarts at 1, so the single frame of this message is numbered 1.
            Prefix = 1;
            isTransfer = true;
            // Ask for Wait to Analyzer
            GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
            byte[] sendByte = Util.HexStringToByteArray("05");
            port.Write(sendByte, 0, sendByte.Length);
            // Debug
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
        }

        /// <summary>
        /// Called for each lone ACK while isTransfer is set. The first call sends all of sendData
        /// as one frame; the next finds sendData empty and sends EOT, which ends the transfer.
        /// </summary>
        private void purgeOrder()
        {
            if (sendData.Length == 0)
            {

                GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                byte[] data = Util.HexStringToByteArray("04");
                // Debug
                dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                port.Write(data, 0, data.Length);
                isTransfer = false;

                // A non-empty _RequestCode starts another order cycle right after the EOT.
                if (_RequestCode != "") sendMachineParam(_RequestCode);
            }
            else
            {
                // All records, each ending in CR LF, go into one frame: STX, frame number,
                // records, ETX, a checksum over STX through ETX, then CR LF.
                string prefxfrm = (Prefix) + sendData;
                Prefix++;
                if (Prefix > 7) Prefix = 0;
                prefxfrm = Convert.ToChar(2).ToString() + prefxfrm + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + prefxfrm + Convert.ToChar(3).ToString()) + "\r\n";
                GlobalData.DisplayDataReading(prefxfrm);

                dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + prefxfrm);
                byte[] data = System.Text.Encoding.ASCII.GetBytes(prefxfrm);
                port.Write(data, 0, data.Length);
                sendData = "";
            }


        }

        /// <summary>
        /// Writes one ACK byte and logs it.
        /// </summary>
        private void SendACK()
        {
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
            byte[] sendByte = Util.HexStringToByteArray("06");
            port.Write(sendByte, 0, sendByte.Length);
        }
        #endregion
    }
}
