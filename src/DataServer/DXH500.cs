/*
 * Runs a two-way ASTM-style link with an instrument over the shared serial port: it collects
 * result messages and answers sample queries with order messages. port_DataReceived joins chunks
 * in msg until a whole ENQ, frame or EOT has arrived, ACKs it, and appends it to MsgData; a
 * complete ENQ-to-EOT message goes to Insert. Insert stores R-record results, and on a Q record it
 * calls sendMachineParam, which builds the order records into sendData and sends ENQ. After that,
 * each ACK from the instrument makes port_DataReceived send the next framed record, ending with
 * EOT. isTransfer, Prefix and strIndex carry this progress from one event to the next.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Data;
using System.Text.RegularExpressions;
 
using System.Windows.Forms;
 
namespace DataServer
{
    public class DXH500
    {
        SerialPort port = new SerialPort();
        string msg = "";
        string Machine = "";
        string sendData = "";
        /// <summary>
        /// True while an order built by sendMachineParam is being sent; it is switched off when EOT
        /// is sent.
        /// </summary>
        bool isTransfer = false;
        string _RequestCode = "";
        /// <summary>
        /// Frame number for the next outgoing frame; it counts 1 to 7 and then wraps to 0.
        /// </summary>
        int Prefix = 1;
        string MsgData = "";
        public string RacNo, Pos;
        /// <summary>
        /// Number of sendData records already sent in the current transfer.
        /// </summary>
        int strIndex = 0;

        DataLog dlMsgLog = new DataLog();
        public void load()
        {
            Machine = Util.getApp("Machine");
            dlMsgLog.strPrefix = "Trace";
            GlobalData.OpenPort();
            GlobalData.DtrEnable = true;
            port = GlobalData.comPort;
            port.DataReceived +=new SerialDataReceivedEventHandler(port_DataReceived);
           
        }

        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!port.IsOpen)
                return;
            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);
            string hexstr = Util.ByteArrayToHexString(buffer).Trim();
 
            //============ Message ==========
            msg = msg.Trim() + " " + hexstr.Trim();
            msg = msg.Trim();

            dlMsgLog.GeneralLog("DxH_800:".PadLeft(15, ' ') + Util.HexString2Ascii(hexstr));

            // ENQ counts only when msg equals 05 exactly. A frame counts as complete only once its
            // bytes end in CR LF, and until then msg keeps growing across events.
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
                // A chunk containing 06, such as the instrument's ACK during an order transfer,
                // clears both buffers, so it never reaches Insert.
                msg = "";
                MsgData = "";
            }
            MsgData = MsgData.Trim();
            // ================batch output================
            if (isTransfer)
            {
                byte[] bb;
                // Each lone ACK sends one record. sendData, as sendMachineParam builds it, splits
                // on '\n' into five records that each still end in CR, so after the fifth frame
                // strIndex is 5 and the next ACK sends EOT.
                if (hexstr == "06")
                {
                    if (sendData.Split('\n').Length == strIndex)
                    {
                        GlobalData.DisplayDataReading((Util.HexString2Ascii("04")));
                        bb = Util.HexStringToByteArray("04");
                        Prefix = 1;
                        strIndex = 0;
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(bb, 0, bb.Length);
                        isTransfer = false;
                        sendData = "";
                    }
                    else
                    {
                        // Frame text is the frame number followed by the record, for example
                        // "1H|..." for the first frame and then "2P|..."; after 7 the number wraps
                        // to 0.
                        string strL = Prefix + sendData.Split('\n')[strIndex];
                        Prefix++;
                        if (Prefix > 7)
                            Prefix = 0;
                        strIndex++;

                        // The frame is STX, the text, ETX, the checksum Util.computeCheckSum
                        // returns for STX+text+ETX, and then CR LF.
                        strL = Convert.ToChar(02)
                            + strL
                            + Convert.ToChar(03)
                            + Util.computeCheckSum(Convert.ToChar(02)
                            + strL
                            + Convert.ToChar(03))
                            + "\r\n";

                        GlobalData.DisplayDataReading((strL));
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + strL);
                        bb = Encoding.ASCII.GetBytes(strL);
                        port.Write(bb, 0, bb.Length);
                    }
                }
                else
                {
                    // Any chunk other than a lone ACK aborts the transfer: EOT is sent and all
                    // transfer state goes back to its starting values.
                    bb = Util.HexStringToByteArray("04");
                    port.Write(bb, 0, bb.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                    strIndex = 0;

                }
            }
            // ===============end===========================

            if (!MsgData.StartsWith("05"))
            {
                // A MsgData that does not start with ENQ is discarded along with msg, so only
                // messages whose first piece was an ENQ build up.
                MsgData = "";
                msg = "";
            }

            // A finished message is logged as hex, shown decoded, and then parsed; Insert clears
            // MsgData.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                DataLog objLogger = new DataLog();
                objLogger.strPrefix = "Hex";
                objLogger.GeneralLog(MsgData);
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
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
                // Each CR LF-terminated frame loses two leading characters (STX and frame number)
                // and three trailing ones (ETX or ETB plus the checksum). The piece after the
                // final CR LF is skipped, and a frame under five characters throws, so that
                // message is only logged.
                for (int i = 0; i < strTemp.Length -1; i++)
                {
                    Data += strTemp[i].Substring(2, strTemp[i].Length - 5);
                }

                string[] strArr = Data.Split('\r');

                string LabNo = "";
                string param = "";
                string reading = "";

                Mac_Observation objMac = new Mac_Observation();

                // Every record is checked. The lab number is field 2 of the latest O record with
                // every '!' removed, so "12345!!" becomes "12345".
                for (int i = 0; i < strArr.Length; i++)
                {
                    if (strArr[i].StartsWith("O|"))
                    {
                        LabNo = strArr[i].Split('|')[2].Replace("!", "").Trim();
                    }
                    else if (strArr[i].StartsWith("R|"))
                    {
                        param = strArr[i].Split('|')[2].Split('!')[3].Trim();
                        reading = strArr[i].Split('|')[3].Split('!')[0].Trim();

                        objMac.LabNo = LabNo;
                        objMac.Machine = Machine;
                        objMac.Param = Machine + "_" + param;
                        objMac.Suffix = "";
                        objMac.Reading = reading;
                        // Results are added with no filter on lab number or reading, so an R
                        // record that comes before any O record is stored with an empty lab
                        // number.
                        objMac.AddRecord();


                    }
                    else if (strArr[i].StartsWith("Q|"))
                    {
                        // A query takes the lab number from the second '!' component of field 2,
                        // and the loop ends after the order reply starts.
                        LabNo = strArr[i].Split('|')[2].Split('!')[1].Trim();
                        sendMachineParam(LabNo);
                        break;
                    }
                }
                // Results gathered before a Q record are still stored after the loop breaks.
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                }
            }
            catch (Exception ex)
            {
                DataLog objLogger = new DataLog();
                objLogger.strPrefix = "Error";
                objLogger.GeneralLog(ex.GetBaseException().ToString());
            }

        }

        /// <summary>
        /// Builds an LIS2-A order message for RequestCode from the rows GlobalData.getOrder
        /// returns, then starts sending it. Each row adds one test as "!!!AssayNo", with tests
        /// joined by '\', the repeat delimiter the H record declares. Patient fields are
        /// overwritten row by row, so the last row's values are sent.
        /// </summary>
        public void sendMachineParam(string RequestCode)
        {
            string LabNo = "";
            int Age = 0;
            _RequestCode = RequestCode;
            DataTable olddtable = GlobalData.getOrder(RequestCode);
            StringBuilder strSb = new StringBuilder();
            StringBuilder strSb1 = new StringBuilder();
            string Name = "";
            string PatientID = "";
            string Dob = "";
            string Gender = "";

            for (int i = 0; i < olddtable.Rows.Count; i++)
            {
                if (!(olddtable.Rows.Count-1 == i))
                {
                    strSb1.Append("!!!" + olddtable.Rows[i]["AssayNo"].ToString() + "\\");
                }
                else
                {
                    strSb1.Append("!!!" + olddtable.Rows[i]["AssayNo"].ToString());
                }

                Name = olddtable.Rows[i]["Pname"].ToString().Replace(" ","") + "!!";
                PatientID = olddtable.Rows[i]["PatientID"].ToString();

                // The Age column is treated as a yyyyMMdd birth date, with any dashes removed. It
                // is sent unchanged as Dob and turned into whole years by subtracting it from
                // today's yyyyMMdd number and dividing by 10000: the month-day part keeps the
                // difference below the next multiple of 10000 until the birthday has passed.
                Dob = olddtable.Rows[i]["Age"].ToString().Replace("-", "");
                int k = Util.GetInt(olddtable.Rows[i]["Age"].ToString().Replace("-", ""));
                int date = Util.GetInt(DateTime.Now.ToString("yyyyMMdd"));
                Age = (date - k) / 10000;
                Gender = olddtable.Rows[i]["Gender"].ToString();
                // Any value other than "Male" or "Female", including an empty one, is sent as "U".
                if (Gender == "Male")
                {
                    Gender = "M";
                }
                else if (Gender == "Female")
                {
                    Gender = "F";
                }
                else
                {
                    Gender = "U";
                }
            }
            // With no order rows, the test list becomes "!!!0", the patient fields and Gender stay
            // empty, and Age is 0.
            if (strSb1.ToString() == "")
                strSb1.Append("!!!0");

            // The H record declares '|' as the field delimiter, '\' as repeat, '!' as component
            // and '~' as escape, matching how the other records are built.
            strSb.Append("H|\\!~|||LISHOST|||||||P|LIS2-A|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");

            // Dob, Age and the Y flag are sent as one component field; Name already ends in "!!"
            // from the loop.
            strSb.Append("P|1||" + PatientID + "||" + Name + "||" + Dob + "!" + Age + "!Y|" + Gender + "|||||\r\n");

            strSb.Append("O|1|" + RequestCode + "||" + strSb1.ToString() + "|R|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||||A||||Whole blood\r\n");
            strSb.Append("C|1|L||G\r\n");
            // The last record ends in CR only, so splitting sendData on '\n' later gives exactly
            // five records, each ending in CR.
            strSb.Append("L|1|N\r");
            

            sendData = strSb.ToString();
            DataLog objLogger = new DataLog();
            objLogger.strPrefix = "Order";
            objLogger.GeneralLog(sendData);
            // Transfer state is set before ENQ is written, because the instrument's ACK to this
            // ENQ triggers the first frame in port_DataReceived.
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
