/*
 * Stores result frames from an instrument on the shared serial port and answers its order requests
 * with an order frame. port_DataReceived builds msg from a 02 byte up to a 03 byte. It sends
 * frames starting with '02 44 20' to Insert and frames starting with '02 52 20' to sendOrder;
 * other frames only get the 06 from SendACK. sendOrder looks up the tests for the lab number,
 * writes the order and sets isTransfer. After that, a 15 reply resends sendMsg and a 06 reply ends
 * the exchange with an 'SE' frame. load calls Insert with an empty string, which finds no frames
 * and stores nothing, before the port is opened.
 */
using System;
using System.IO.Ports;
using System.Data;
using MySql.Data.MySqlClient;

namespace DataServer
{
    public class ToshibaBid
    {
        SerialPort port = new SerialPort();
        string msg = "";
        DataTable dtRef = null;
        string Machine = "";
        bool isTransfer = false;
        int _starIndex = 0;
        string Pos = "";
        string RacNo = "";
        string sequenceNo = "";
        int preFix = 1;
        /// <summary>
        /// Text of the last order sent; it is kept so a 15 reply can resend it unchanged.
        /// </summary>
        string sendMsg = "";
        System.Text.StringBuilder sbOrder;

        public void load()
        {
            Machine = Util.getApp("Machine");
            Insert("");
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
        }

        private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {

            if (!port.IsOpen) return;
            int n = port.BytesToRead;
            byte[] comByte = new byte[n];
            port.Read(comByte, 0, n);
            string p = Util.ByteArrayToHexString(comByte).Trim();
            GlobalData.DisplayData(p);

            GlobalData.DisplayDataReading(Util.HexString2Ascii(p));

            msg = msg.Trim() + " " + p.Trim();
            msg = msg.Trim();

            // Input that does not begin with 02 is dropped, so msg only holds a frame from its
            // start.
            if (!msg.StartsWith("02"))
                msg = "";
           
            if (isTransfer)
            {
                // If an order is stored, 15 resends it between 02 and 03; if none is stored,
                // control falls through to the frame checks below.
                if (p == "15")
                {
                    msg = "";
                    if (sendMsg != "")
                    {
                        byte[] bytESend = Util.HexStringToByteArray("02 " + Util.ConvertToHex(sendMsg) + " 03");
                        port.Write(bytESend, 0, bytESend.Length);
                        return;
                    }

                }
                else
                {
                    // A 06 reply accepts the order; an 'SE' frame is sent and the transfer ends.
                    if (p == "06")
                    {
                        byte[] bytESend = Util.HexStringToByteArray("02 " + Util.ConvertToHex("SE") + " 03");
                        port.Write(bytESend, 0, bytESend.Length);
                        isTransfer = false;
                        return;
                    }
                }
            }
            if (msg.StartsWith("02") && msg.EndsWith("03"))
            {
                if (msg.StartsWith("02 44 20") && msg.EndsWith("03"))
                {
                    try
                    {
                        Insert(msg);
                        SendACK();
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
                        sendOrder(msg);
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayDataReading(ex.Message);
                    }
                }
                else
                {
                    msg = "";
                    SendACK();
                }
            }
            else
                SendACK(); 
        }

        /// <summary>
        /// Splitting the hex text on '03' gives one piece per frame, and the piece after the last
        /// 03 is skipped. Each frame loses its '02' pairs and is decoded to ASCII, and frames of 50
        /// characters or fewer are ignored. Characters 6 to 15 hold the lab number, and results
        /// start at character 45 as 11-character blocks. In each block, characters 0 to 2 are the
        /// parameter code and characters 3 to 8 the reading.
        /// </summary>
        public void Insert(string Data)
        {
            msg = "";

          
            string[] str=System.Text.RegularExpressions.Regex.Split(Data, "03");

            Data="";
            Mac_Observation objMac = new Mac_Observation();
            objMac.Machine = Machine;
            for (int i = 0; i < str.Length - 1; i++)
            {
                Data = str[i].Replace("02", "").Trim();
                Data=Util.HexString2Ascii(Data);
                if (Data.Length > 50)
                {
                    string labno = Data.Substring(6, 10).Trim();

                    objMac.LabNo = labno;

                    string Param = Data.Substring(45);
                    while (Param.Length > 0)
                    {
                        objMac.Param = Machine + "_" + Param.Substring(0, 3);
                        objMac.Reading = Param.Substring(3, 6).Trim();

                        objMac.AddRecord();
                        if (Param.Length > 11)
                            Param = Param.Substring(11, Param.Length - 11);
                        else
                            Param = "";
                    }
                }
            }
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
        }
        /// <summary>
        /// The 02 and 03 pairs are removed and the text is decoded. The sequence number is the 4
        /// characters from index 3, and the lab number is the 20 characters from index 7. The
        /// select_MachineOrder procedure, given both values escaped, returns the tests for this
        /// machine and lab number. Each AssayNo is zero-padded to 3 digits and the results are
        /// joined, so 5 and 12 give '005012'. The name and patient id come from the last row.
        /// </summary>
        private void sendOrder(string Data)
        {
            Data = Data.Replace("02", "").Replace("03", "").Trim();
            Data = Util.HexString2Ascii(Data);
            msg = "";
            string seqNo = Data.Substring(3, 4).Trim();
            string labNo = Data.Substring(7, 20).Trim();
            DataTable dtOffMachine = Util_local.getDT("CALL select_MachineOrder('" +
                    MySqlHelper.EscapeString(Machine) + "','" + MySqlHelper.EscapeString(labNo) + "','') ");

            string assayno = "";
            string pName = "";
            string PatientID = "";
            foreach (DataRow dr in dtOffMachine.Rows)
            {
                assayno += dr["AssayNo"].ToString().PadLeft(3, '0');
                pName = dr["pname"].ToString();
                PatientID = dr["PatientID"].ToString();
            }
            // isTransfer is set before the write, so the next 15 or 06 is treated as the reply to
            // this order.
            isTransfer = true;
            // Fixed-width layout: the lab number, name and patient id are each right-aligned in 20
            // characters, followed by 20 blanks and then the assay list.
            sendMsg = "S  " + seqNo + labNo.PadLeft(20, ' ') + "    EM00000" + pName.PadLeft(20, ' ') +
                                        PatientID.PadLeft(20, ' ') +"".PadLeft(20,' ')+ assayno;
            GlobalData.DisplayDataReading(sendMsg);
            byte[] bytESend = Util.HexStringToByteArray("02 " + Util.ConvertToHex(sendMsg) + " 03");
            port.Write(bytESend, 0, bytESend.Length);
           
        }
        private void SendACK()
        {
            byte[] bytESend = Util.HexStringToByteArray("06");
            port.Write(bytESend, 0, bytESend.Length);
        }
    }
}
