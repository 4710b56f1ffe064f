/*
 * Runs a two-way ASTM-style link with an instrument on the shared serial port: it receives and
 * stores results and answers sample queries with order messages. port_DataReceived builds up msg
 * until a lone ENQ, a CR LF-terminated frame or an EOT is complete, ACKs it, and adds it to
 * MsgData; a full ENQ-to-EOT message is parsed by Insert. A Q record makes Insert call
 * sendMachineParam, which puts the order in sendData and sends ENQ. Each later lone ACK from the
 * instrument releases the next frame of up to 240 characters, and EOT follows once sendData is
 * empty. isTransfer, Prefix and sendData carry this progress between events.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Data;
using System.Text.RegularExpressions;
 
using System.Windows.Forms;

 

namespace DataServer
{
    public class EM200_New
    {
        SerialPort port = new SerialPort();
        string msg = "";

        string Machine = "";

        string sendData = "";
        /// <summary>
        /// Set by sendMachineParam while an order is pending; cleared when EOT is sent.
        /// </summary>
        bool isTransfer = false;
        string _RequestCode = "";
        /// <summary>
        /// Outgoing frame number; it runs 1 to 7 and then wraps to 0.
        /// </summary>
        int Prefix = 1;
        string MsgData = "";
        public string RacNo, Pos;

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
                int bytes = port.BytesToRead;
                byte[] buffer = new byte[bytes];
                port.Read(buffer, 0, bytes);
                string hexstr = Util.ByteArrayToHexString(buffer).Trim();

                //============ Message ==========
                msg = msg.Trim() + " " + hexstr.Trim();
                msg = msg.Trim();

                dlMsgLog.GeneralLog("EM200:".PadLeft(15, ' ') + Util.HexString2Ascii(hexstr));

                // ENQ counts only when msg is exactly 05. Partial frames stay in msg until their
                // bytes end with CR LF.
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
                    // A chunk containing 06, such as the instrument's ACK during an order
                    // transfer, clears both buffers instead of being added to a message.
                    msg = "";
                    MsgData = "";
                }

               
                MsgData = MsgData.Trim();
                // ================batch output================
                if (isTransfer)
                {
                    byte[] bb;
                    if (hexstr == "06")
                    {
                        // Each lone ACK sends the next piece of sendData; once sendData is empty,
                        // the ACK is answered with EOT.
                        if (sendData.Length == 0)
                        {
                            GlobalData.DisplayDataReading((Util.HexString2Ascii("04")));
                            bb = Util.HexStringToByteArray("04");
                            dlMsgLog.GeneralLog("Host:".PadLeft(15,' ') + Util.HexString2Ascii("04"));
                            port.Write(bb, 0, bb.Length);
                            isTransfer = false;
                        }
                        else
                        {
                            string strL;
                            // Long orders are cut into 240-character pieces. A 500-character order
                            // goes out as frames of 240, 240 and 20 characters, numbered 1, 2 and
                            // 3. The first two end with ETB (character 23) and the last with ETX.
                            if (sendData.Length > 240)
                            {
                                strL = Prefix + sendData.Substring(0, 240);

                                Prefix++;
                                if (Prefix > 7)
                                {
                                    Prefix = 0;
                                }
                                sendData = sendData.Substring(240);

                                // The checksum is computed by Util.computeCheckSum over STX, the
                                // text and ETB, and the frame closes with CR LF.
                                strL = Convert.ToChar(02) + strL + Convert.ToChar(23) + Util.computeCheckSum(Convert.ToChar(02) + strL + Convert.ToChar(23)) + "\r\n";

                                dlMsgLog.GeneralLog("Host:".PadLeft(15,' ') + strL);
                                GlobalData.DisplayDataReading((strL));
                                bb = Encoding.ASCII.GetBytes(strL);
                                port.Write(bb, 0, bb.Length);
                            }
                            else
                            {
                                strL = Prefix + sendData;
                                Prefix++;
                                if (Prefix > 7)
                                {
                                    Prefix = 0;
                                }
                                // The remaining text is sent as the final frame, closed with ETX,
                                // and sendData is emptied so the next ACK gets EOT.
                                strL = Convert.ToChar(02) + strL + Convert.ToChar(03) + Util.computeCheckSum(Convert.ToChar(02) + strL + Convert.ToChar(03)) + "\r\n";
                                GlobalData.DisplayDataReading((strL));
                                dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + strL);
                                bb = Encoding.ASCII.GetBytes(strL);
                                port.Write(bb, 0, bb.Length);
                                sendData = "";
                            }
                        }
                    }
                    else
                    {
                        // Any chunk other than a lone ACK during a transfer ends it with EOT and
                        // clears the pending data.
                        bb = Util.HexStringToByteArray("04");
                        port.Write(bb, 0, bb.Length);
                        isTransfer = false;
                        sendData = "";
                        Prefix = 1;

                    }
                }
                // ===============end===========================

                if (!MsgData.StartsWith("05"))
                {
                    // Data not begun by an ENQ is dropped together with msg.
                    MsgData = "";
                    msg = "";
                }

                if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
                {
                    GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                    Insert(MsgData);
                }
            }
        }

        public void Insert(string Data)
        {
            MsgData = "";
            try
            {
                Data = Data.Replace("05", "").Replace("04", "").Trim();
                Data = Util.HexString2Ascii(Data);
                string[] strTemp = Regex.Split(Data, "\r\n");
                Data = "";
                // Each CR LF-terminated frame loses STX and the frame number at the front, and ETX
                // or ETB plus two checksum characters at the end; a 20-character frame keeps
                // characters 2 to 16. The piece after the final CR LF is skipped.
                for (int i = 0; i < strTemp.Length - 1; i++)
                {
                    Data += strTemp[i].Substring(2, strTemp[i].Length - 5);
                }

                string[] strArr = Data.Split('\r');

                string LabNo = "";
                string param = "";
                string reading = "";

                Mac_Observation objMac = new Mac_Observation();

                // R records use the latest O record's lab number. For "R|1|^^^GLU/1|5.4/x", both
                // fields are cut at '/', so Param is "GLU" and Reading is "5.4".
                for (int i = 0; i < strArr.Length; i++)
                {
                    if (strArr[i].StartsWith("O|"))
                    {
                        LabNo = strArr[i].Split('|')[2].Split('^')[0].Trim();
                    }
                    else if (strArr[i].StartsWith("R|"))
                    {
                        param = strArr[i].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                        reading = strArr[i].Split('|')[3].Split('/')[0].Trim();

                        objMac.LabNo = LabNo;
                        objMac.Machine = Machine;
                        objMac.Param = Machine + "_" + param;
                        objMac.Suffix = "";
                        objMac.Reading = reading;
                        objMac.AddRecord();


                    }
                    else if (strArr[i].StartsWith("Q|"))
                    {
                        // The lab number is the second '^' component of field 2. RacNo and Pos are
                        // cleared before the order reply starts, and the loop then stops, although
                        // earlier results are still stored.
                        LabNo = strArr[i].Split('|')[2].Split('^')[1].Trim();
                        RacNo = "";
                        Pos = "";
                        sendMachineParam(LabNo);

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
                dlMsgLog.GeneralLog("Error:".PadLeft(15, ' ') + ex.ToString());
            }

        }

        /// <summary>
        /// Builds the E 1394-97 order message for RequestCode from the rows GlobalData.getOrder
        /// returns, then starts sending it. Tests are added as "^^^AssayNo", joined by '`', the
        /// repeat delimiter the H record declares. Patient name, ID, age and gender are overwritten
        /// row by row, so the last row's values go into the C record. With no rows, the test field
        /// is empty.
        /// </summary>
        public void sendMachineParam(string RequestCode)
        {
            _RequestCode = RequestCode;
            DataTable olddtable = GlobalData.getOrder(RequestCode);
            StringBuilder strSb = new StringBuilder();
            StringBuilder strSb1 = new StringBuilder();
            string Name = "";
            string PatientID = "";
            string Age = "";
            string Gender = "";
            

            for (int i = 0; i < olddtable.Rows.Count; i++)
            {
                if (!(olddtable.Rows.Count-1 == i))
                {
                    strSb1.Append("^^^" + olddtable.Rows[i]["AssayNo"].ToString() + "`");
                }
                else
                {
                    strSb1.Append("^^^" + olddtable.Rows[i]["AssayNo"].ToString());
                }
                Name = olddtable.Rows[i]["Pname"].ToString();
                PatientID = olddtable.Rows[i]["PatientID"].ToString();
                Age = olddtable.Rows[i]["Age"].ToString();
                Gender = olddtable.Rows[i]["Gender"].ToString();
            }

            // The H record declares '|' as the field delimiter, '`' as repeat, '^' as component
            // and '&' as escape. Every record ends with CR only, so sendData is one run of text
            // that the transfer cuts by length rather than by record.
            strSb.Append("H|`^&||||||||||P|E 1394-97|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r");

            
            // The P record carries the request code in field 5 and a fixed U; patient details
            // travel in the C record instead.
            strSb.Append("P|1|0|||"+ RequestCode +"|||U||||||||0|0\r");

            strSb.Append("O|1|" + RequestCode + "||" + strSb1.ToString() + "|R||||||A||||1||||||||||O|||||\r");
            strSb.Append("C|1|L|" + Name.Trim() + "^" + PatientID + "^" + Age +"^"+Gender+"^|G\r");
            strSb.Append("L|1|N\r");
            
            sendData = strSb.ToString();
            DataLog objLogger = new DataLog();
            objLogger.strPrefix = "Order";
            objLogger.GeneralLog(sendData);
            // Transfer state is set before ENQ is written, because the instrument's ACK to it
            // triggers the first frame.
            Prefix = 1;
            isTransfer = true;
            GlobalData.DisplayDataReading((Util.HexString2Ascii("05")));
            byte[] array = Util.HexStringToByteArray("05");
            port.Write(array, 0, array.Length);
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
            
        }

        private void SendACK()
        {
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
            byte[] array = Util.HexStringToByteArray("06");
            port.Write(array, 0, array.Length);
        }
    }
}
