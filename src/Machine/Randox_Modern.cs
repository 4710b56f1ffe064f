/*
 * Exchanges messages with an analyser over the shared serial port in both directions. Incoming
 * ENQ, framed records and EOT are each acknowledged and collected in MsgData. Once MsgData holds a
 * full ENQ…EOT message, Insert stores the results, or on a query record sendMachineParam builds an
 * order and sends ENQ. From then on isTransfer makes each received chunk release the next order
 * line as a frame until none remain, and EOT ends the transfer. msg, MsgData, sendData, Prefix and
 * strIndex are shared by these methods.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Windows.Forms;
using System.Data; 

namespace Machine
{
    public class Randox_Modern
    {
        SerialPort port = new SerialPort();
        string msg = "";
        string Machine = "";
        public string RacNo;
        public string Pos;
        public void load()
        {
            Machine = Util.getApp("Machine");
            dlMsgLog.strPrefix = "Trace";
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DtrEnable = true;
            port.RtsEnable = true;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }
        void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (port.IsOpen)
            {
                int byteCount = port.BytesToRead;
                byte[] buffer1 = new byte[byteCount];
                port.Read(buffer1, 0, byteCount);
                string strData = Util.ByteArrayToHexString(buffer1).Trim();

                // msg holds the current, possibly partial, chunk text; it is cleared as soon as
                // one of the cases below recognises it.
                msg = msg.Trim() + " " + strData.Trim();
                msg = msg.Trim();
                dlMsgLog.GeneralLog("Randox:".PadLeft(15, ' ') + Util.HexString2Ascii(strData));
                // A lone ENQ opens a message. It is kept so that MsgData later passes the
                // starts-with-05 test.
                if (msg == "05")
                {
                    MsgData = MsgData + " " + msg;
                    msg = "";
                    SendACK();
                }
                else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
                {
                    // A frame counts as complete once it begins with STX and ends with CR LF. A
                    // partial frame stays in msg and is extended by the next event.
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
                    // Text containing 06 clears both buffers without any reply, so the analyser's
                    // ACKs during host sending are not collected as data.
                    msg = "";
                    MsgData = "";

                }
                MsgData = MsgData.Trim();
                // While an order is being sent, every received chunk drives the next step. NAK
                // (15) aborts with EOT; otherwise the next line goes out, or EOT once all lines
                // are sent.
                if (isTransfer)
                {
                    byte[] retVal1;
                    // NAK is matched against this chunk alone, not msg, and all send state is
                    // reset.
                    if (strData == "15")
                    {
                        retVal1 = Util.HexStringToByteArray("04");
                        port.Write(retVal1, 0, retVal1.Length);
                        isTransfer = false;
                        sendData = "";
                        Prefix = 1;
                        strIndex = 0;
                    }
                    else if (sendData.Split('\n').Length == strIndex)
                    {
                        // Reached when strIndex equals the piece count. sendData ends "L|1" with
                        // CR and no LF, so its five lines split into five pieces, and strIndex 5
                        // means all were sent.
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        retVal1 = Util.HexStringToByteArray("04");
                        Prefix = 1;
                        strIndex = 0;

                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(retVal1, 0, retVal1.Length);
                        isTransfer = false;
                        sendData = "";
                    }
                    else
                    {

                        // Frame number followed by the line, which still carries its trailing CR.
                        string cmd = Prefix + sendData.Split('\n')[strIndex];
                        Prefix++;
                        // Frame numbers run 1 to 7, then wrap to 0: 1, 2, …, 7, 0, 1.
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }
                        strIndex++;
                        // Framed as STX, then the number and line, then ETX, the checksum of the
                        // number and line, and CR LF.
                        cmd = Convert.ToChar(0x02).ToString() + cmd + Convert.ToChar(0x03).ToString() + Util.computeCheckSum_Elecsys(cmd) + "\r\n";
                        GlobalData.DisplayDataReading(cmd);
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + cmd);
                        retVal1 = System.Text.Encoding.ASCII.GetBytes(cmd);
                        port.Write(retVal1, 0, retVal1.Length);
                    }
                }
                // MsgData and msg are dropped unless MsgData began with ENQ, so an unanchored
                // frame can't start a message.
                if (!MsgData.StartsWith("05"))
                {
                    MsgData = "";
                    msg = "";
                }
                // The EOT chunk completes the message, which is displayed as text and then parsed.
                if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
                {
                    GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                    Insert(MsgData);


                }


            }


        }

        /// <summary>
        /// Clears MsgData, strips the 05 and 04 pairs, converts to ASCII and splits on LF, then
        /// walks the records in order.
        /// </summary>
        public void Insert(string Data)
        {
            try
            {
                MsgData = "";
                Data = Data.Replace("05", "").Replace("04", "").Trim();
                Data = Util.HexString2Ascii(Data);
                String[] dataPkt = Data.Split('\n');
                Data = "";
                string labNo = "";
                Mac_Observation objMac = new Mac_Observation();
                for (int i = 0; i < dataPkt.Length; i++)
                {
                    // Field 2 of the patient record supplies the lab number for the result records
                    // after it.
                    if (dataPkt[i].Contains("P|"))
                    {
                        labNo = dataPkt[i].Split('|')[2].Trim();
                    }
                    else if (dataPkt[i].Contains("R|"))
                    {
                        // Field 2 is used whole as the code, e.g. "R|1|GLU|5.4|..." stores
                        // Machine_GLU with reading 5.4.
                        string paramCode = dataPkt[i].Split('|')[2].Trim();
                        string paramValue = dataPkt[i].Split('|')[3].Trim();

                        objMac.LabNo = labNo;
                        objMac.Machine = Machine;
                        objMac.Param = Machine + "_" + paramCode;
                        objMac.Suffix = "";
                        objMac.Reading = paramValue;
                        objMac.AddRecord();
                    }
                    else if (dataPkt[i].Contains("Q|"))
                    {
                        // A query triggers the order reply and stops parsing. Results collected
                        // before it are still inserted below.
                        labNo = dataPkt[i].Split('|')[2].Trim();
                        sendMachineParam(labNo);
                        break;
                    }
                    else
                        continue;

                }
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                }

            }
            catch (Exception ex)
            {
                // Records added before a parse failure are not inserted, because objMac.Insert is
                // skipped.
                dlMsgLog.GeneralLog("Insert Error:".PadLeft(15, ' ') + ex.ToString());
            }

        }
        /// <summary>
        /// Builds the order reply from the GlobalData.getOrder rows and starts sending it with ENQ.
        /// The frames follow from port_DataReceived while isTransfer is set.
        /// </summary>
        public void sendMachineParam(string RequestCode)
        {
            _RequestCode = RequestCode;
            DataTable dt = GlobalData.getOrder(RequestCode);

            StringBuilder sb = new StringBuilder();
            StringBuilder tests = new StringBuilder();

            string pname = ""; string PatientID = ""; string age = ""; string gender = "";

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Assay numbers are joined by backslashes, e.g. 3 and 12 give 3\12. The name comes
                // from the last row; an empty table gives no tests and an empty name.
                if ((dt.Rows.Count - 1) != i)
                    tests.Append(dt.Rows[i]["AssayNo"].ToString() + "\\");
                else
                    tests.Append(dt.Rows[i]["AssayNo"].ToString());
                pname = dt.Rows[i]["Pname"].ToString();
                PatientID = dt.Rows[i]["PatientID"].ToString();
                age = dt.Rows[i]["Age"].ToString();
                gender = dt.Rows[i]["Gender"].ToString();
            }
            sb.Append("H|\\^&|||Host|||||||||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
            sb.Append("P|1|" + RequestCode + "|||^^|||||||||\r\n");
            sb.Append("O|1|" + RequestCode + "||" + tests.ToString() + "\r\n");
            sb.Append("C|1|I|" + pname.Trim() + "|G\r\n");
            sb.Append("L|1\r");

            //trasnmission Starts here
            sendData = sb.ToString();
            new DataLog { strPrefix = "Order" }.GeneralLog(sendData);
            // Send state is set before ENQ goes out, so the analyser's first reply already finds
            // isTransfer true.
            Prefix = 1;
            isTransfer = true;
            GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
            byte[] retVal1 = Util.HexStringToByteArray("05");
            port.Write(retVal1, 0, retVal1.Length);
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
        }
        /// <summary>
        /// Logs and writes one ACK (06).
        /// </summary>
        private void SendACK()
        {
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
            byte[] retVal2 = Util.HexStringToByteArray("06");
            port.Write(retVal2, 0, retVal2.Length);
        }
        /// <summary>
        /// True from sendMachineParam's ENQ until EOT is sent after the last line or a NAK.
        /// </summary>
        private bool isTransfer = false;
        string _RequestCode = "";
        string sendData = "";
        int Prefix = 1;
        string MsgData = "";
        int strIndex = 0;
        DataLog dlMsgLog = new DataLog();
    }
}
