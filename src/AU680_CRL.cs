/*
 * Drives an analyser over the shared serial port. Bytes from each DataReceived event are appended
 * to msg as hex text. Once the buffer starts with 02 and ends with 03, it is acknowledged with 06
 * and dispatched. Frames starting 02 44 20 go to Insert, which stores results through
 * Mac_Observation. Frames starting 02 52 20 go to SendOrder, which looks up orders and writes a
 * framed reply. After that reply, isTransfer sends the analyser's next 15 to a resend of sendMsg
 * and its next 06 to a framed SE, which ends the exchange. load must run first to open the port
 * and attach the handler.
 */
using DataServer;
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;

public class AU680_CRL
    {
        #region Declaration
        SerialPort port = new SerialPort();
        DataTable dtRef = null;
        string msg = "";
        string Machine = "";
        /// <summary>
        /// Raised by SendOrder before its reply is written and lowered after the answering 06, so
        /// that answer is read as a response instead of as frame data.
        /// </summary>
        Boolean isTransfer = false;
        int _starIndex = 0;
        string Pos = "";
        string RacNo = "";
        string sequenceNo = "";
        System.Text.StringBuilder sbOrder;
        int preFix = 1;
        string sendMsg = "";
        DataLog dlMsgLog = new DataLog();
        #endregion


        #region ProgramStart
        public void load()
        {
            Machine = Util.getApp("Machine");

            dlMsgLog.strPrefix = "Hexa";
            
            //Open comport   
            GlobalData.OpenPort();

            //Assign opened port for working
            port = GlobalData.comPort;

            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }
        #endregion

        #region Common Function

        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (port.IsOpen != true)
                return;

            int bytes = port.BytesToRead;

            byte[] comBuffer = new byte[bytes];

            port.Read(comBuffer, 0, bytes);

            string data = Util.ByteArrayToHexString(comBuffer).Trim();

            GlobalData.DisplayData(data);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(data));
            // A frame split over several events is rebuilt here one space-separated chunk at a
            // time, which is why the 02 and 03 tests below look at the whole buffer.
            msg = msg.Trim() + " " + data.Trim();
            msg = msg.Trim();

            if (data.StartsWith("06"))
            {
                dlMsgLog.GeneralLog("Au680:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
            }
            if (!msg.StartsWith("02"))
            {
                msg = "";
            }
            if (isTransfer == true)
            {
                // On 15 the stored reply is written again with the same 02…03 framing, and msg is
                // cleared so the 15 is not kept as frame data.
                if (data == "15")
                {
                    msg = "";
                    if (sendMsg != "")
                    {
                        byte[] comBufferSend = Util.HexStringToByteArray("02 " + Util.ConvertToHex(sendMsg) + " 03");
                        port.Write(comBufferSend, 0, comBufferSend.Length);
                        return;
                    }
                }
                else if (data == "06")
                {
                    byte[] comBufferSend = Util.HexStringToByteArray("02 " + Util.ConvertToHex("SE") + " 03");
                    port.Write(comBufferSend, 0, comBufferSend.Length);
                    isTransfer = false;
                    return;
                }
            }
            // SendACK runs before dispatch, so a complete frame is acknowledged even when Insert
            // or SendOrder then throws; their exceptions are only displayed.
            if ((msg.StartsWith("02") && msg.EndsWith("03")))
            {
                SendACK();
                dlMsgLog.GeneralLog(msg);
                dlMsgLog.GeneralLog("Au680:".PadLeft(15, ' ') + Util.HexString2Ascii(msg));
                if (msg.StartsWith("02 44 20") && msg.EndsWith("03"))
                {
                    try
                    {
                        Insert(msg);
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayDataReading(ex.Message);
                    }
                }
                else if (msg.StartsWith("02 52 20") && msg.EndsWith("03"))
                {
                    try
                    {
                        SendOrder(msg);
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayDataReading(ex.Message);
                    }
                }
                else
                {
                    msg = "";
                }
            }
        }
        #endregion

        #region Implement functionality

        public void Insert(string Data)
        {
            msg = "";
            //        02 44 42 03 02 44 20 20 20 20 20 53 43 20 36 31 31 31 31 45 39 30 30 31 32 32 34 34 33 39 45 41 30 30 31 32 32 32 35 31 39 45 41 30 30 31 32 32 39 33 38 44 45 38 45 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 03
            Data = Data.Replace("02 44 42 03", "").Replace("02 44 45 03", "").Trim();
            // Each 03 token ends one frame; the loop skips the last piece, which is whatever
            // follows the final 03.
            string[] strArr = Regex.Split(Data, "03");
            Data = "";
            Mac_Observation objMac = new Mac_Observation { Machine = Machine };
            for (int i = 0; i < strArr.Length - 1; i++)
            {
                Data = strArr[i].Replace("02", "").Trim();
                Data = Util.HexString2Ascii(Data);
                if (Data.Length > 50)
                {
                    string LabNo = Data.Substring(13, 20).Trim();
                    objMac.LabNo = LabNo;
                    // Results start at character 64 in 10-character blocks: 2 characters for the
                    // test code, then 6 for the value. With 25 characters, blocks start at 0 and
                    // 10; the one at 20 is skipped because 20 + 10 exceeds 25.
                    string Data1 = Data.Substring(64);
                    for (int index = 0, length = 10; index < Data1.Length; index += length)
                    {
                        if (index + length <= Data1.Length)
                        {
                            string Temp = Data1.Substring(index, length);
                            // An E anywhere in the block, value included, adds the _ST suffix,
                            // e.g. code AB on machine M gives M_AB_ST instead of M_AB.
                            if (Temp.Contains("E"))
                            {
                                objMac.Param = Machine + "_" + Temp.Substring(0, 2) + "_ST";
                                objMac.Reading = Regex.Replace(Temp.Substring(2, 6).Trim(), @"\s", "");
                            }
                            else
                            {
                                objMac.Param = Machine + "_" + Temp.Substring(0, 2);
                                objMac.Reading = Regex.Replace(Temp.Substring(2, 6).Trim(), @"\s", "");
                            }
                            objMac.AddRecord();
                        }
                    }
                }
            }
            if (objMac.dtRecord.Rows.Count > 0)
                objMac.Insert();
        }

        void SendOrder(string Data)
        {
            Data = Data.Replace("02", "").Replace("03", "").Trim();
            Data = Util.HexString2Ascii(Data);
            msg = "";
            // A request text shorter than 13 characters throws here, and port_DataReceived only
            // displays that exception.
            string LabNo = Data.Substring(13).Trim();
            DataTable dt = Util_local.getDT(@"CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine ?? "") + "','" + MySqlHelper.EscapeString(LabNo ?? "") + "','') ");
            string AssayNo = "";
            string PatientID = "";
            foreach (DataRow dr in dt.Rows)
            {
                // Assay numbers are right-aligned to two characters and joined, e.g. 5 and 12 give
                // " 512". PatientID keeps the last row's value, and with no rows the reply carries
                // 20 spaces and no assays.
                AssayNo += dr["AssayNo"].ToString().PadLeft(2, ' ');
                string PatientName = dr["pname"].ToString();
                PatientID = dr["PatientID"].ToString();
            }
            isTransfer = true;
            // The reply swaps the request text's first character for S, then adds fixed text, the
            // padded patient id and the assay list; it is kept in sendMsg for a resend on 15.
            sendMsg = "S" + Data.Substring(1) + "    EM00000" + PatientID.PadRight(20, ' ') + AssayNo;
            GlobalData.DisplayDataReading(sendMsg);
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + sendMsg);
            byte[] comBuffer = Util.HexStringToByteArray("02 " + Util.ConvertToHex(sendMsg) + " 03");
            port.Write(comBuffer, 0, comBuffer.Length);
        }

        void SendACK()
        {
            byte[] comBuffer = Util.HexStringToByteArray("06");
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
            port.Write(comBuffer, 0, comBuffer.Length);
        }

        #endregion 
    }
