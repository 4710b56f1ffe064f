/*
 * Stores result frames from an instrument on the shared serial port and replies to its order
 * queries. load sets GlobalData.DtrEnable and then opens the shared port and hooks
 * port_DataReceived. That handler builds msg from a 02 byte until the frame ends in 03. Frames
 * that start with '02 52' and end with '17 03' go to Insert and are then acknowledged. Frames that
 * start with '02 51' go to sendOrder, which writes an order frame and sets isTransfer. Every other
 * frame, and all incomplete input, is answered with 06.
 */
using System;
using System.IO.Ports;
using System.Data;

namespace DataServer
{
    public class Toshiba_daldadex_bi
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
        string sendMsg = "";
        string sendMsg1 = "";
        string LabNo = "";
        System.Text.StringBuilder sbOrder;

        public void load()
        {
            Machine = Util.getApp("Machine");
            GlobalData.DtrEnable = true;
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
        }

        private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            if (port.IsOpen)
            {
                int n = port.BytesToRead;
                byte[] comByte = new byte[n];
                port.Read(comByte, 0, n);
                string p = Util.ByteArrayToHexString(comByte).Trim();
                GlobalData.DisplayData(p);

                GlobalData.DisplayDataReading(Util.HexString2Ascii(p));

                msg = msg.Trim() + " " + p.Trim();
                msg = msg.Trim();

                // Anything before a 02 is dropped, so msg holds a frame from its start.
                if (!msg.StartsWith("02"))
                    msg = "";
                // While an order is waiting for a reply, 15 resends sendMsg1 and 06 ends the
                // transfer with "SE".
                if (isTransfer)
                {
                    if (p == "15")
                    {
                        msg = "";
                        if (sendMsg1 != "")
                        {
                            byte[] bytESend = Util.HexStringToByteArray("02 " + Util.ConvertToHex(sendMsg1) + " 03");
                            port.Write(bytESend, 0, bytESend.Length);
                            return;
                        }

                    }
                    else
                    {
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
                    // A result frame must end with the pair '17 03'; a '02 52' frame that ends
                    // only in '03' reaches the final else branch, where it is cleared and
                    // acknowledged.
                    if (msg.StartsWith("02 52") && msg.EndsWith("17 03"))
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
                    else
                    {
                        if (msg.StartsWith("02 51") && msg.EndsWith("03"))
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
                }
                else
                    SendACK();
            }
        }

        /// <summary>
        /// The whole hex frame, with its framing pairs, is decoded to ASCII. Characters 7 to 16 are
        /// the lab number, and results start at character 49. The text '1A' and 'EXP1' both end a
        /// result, so both are turned into '#' and split on, and the piece after the last '#' is
        /// skipped. A result that fails to parse is logged and skipped without losing the others,
        /// and any other failure is logged under Error.
        /// </summary>
        public void Insert(string Data)
        {
            msg = "";
            try
            {
                string labNo = "";
                Data = Util.HexString2Ascii(Data.Trim());
                labNo = Data.Substring(7, 10).Trim();
                Data = Data.Substring(49).Replace("1A", "#").Replace("EXP1", "#");
                Mac_Observation objMac = new Mac_Observation();

                string[] Param = Data.Split('#');
                for (int i = 0; i < Param.Length - 1; i++)
                {
                    Param[i] = Param[i].Trim();
                    if (labNo != "")
                    {
                        try
                        {
                            objMac.LabNo = labNo;
                            objMac.Machine = Machine;
                            // The first word is the parameter and the text from index 2 is the
                            // reading; 'GL 5.2' gives GL and 5.2.
                            objMac.Param = Machine + "_" + Param[i].Split(' ')[0].Trim();
                            objMac.Reading = Param[i].Substring(2).Trim();
                            objMac.Suffix = "";
                            objMac.AddRecord();
                        }
                        catch (Exception ex)
                        {
                            DataLog dl = new DataLog();
                            dl.strPrefix = "Error";
                            dl.GeneralLog(ex.GetBaseException().ToString());
                        }
                    }
                }
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                }
            }
            catch (Exception ex)
            {
                DataLog dl = new DataLog();
                dl.strPrefix = "Error";
                dl.GeneralLog(ex.GetBaseException().ToString());
            }
        }
        /// <summary>
        /// The 02 and 03 pairs are removed and the text is decoded. LabNo is the 20 characters from
        /// index 6, and everything from index 2 is sent back as the order body. The order is 'O ',
        /// that body, '  1', the sample type right-aligned in 4 characters ('2' becomes '   2'),
        /// and then '1'. It is written between 02 and '17 17 03' and kept in sendMsg1 so it can be
        /// resent.
        /// </summary>
        private void sendOrder(string Data)
        {
            Data = Data.Replace("02", "").Replace("03", "").Trim();
            Data = Util.HexString2Ascii(Data);
            msg = "";
            LabNo = Data.Substring(6, 20).Trim();

            string Sampletype = "2"; string AssayNumbers = "";
            string Assay = Data.Substring(2);
            // isTransfer is set before the write, so the next 15 or 06 is taken as the reply to
            // this order.
            isTransfer = true;
            sendMsg1 = "O " + Assay + "  1" + Sampletype.PadLeft(4, ' ') + "1";

            GlobalData.DisplayDataReading(sendMsg1);

            byte[] bytESend = Util.HexStringToByteArray("02 " + Util.ConvertToHex(sendMsg1) + " 17 17 03");

            string hex = "02 " + Util.ConvertToHex(sendMsg1) + "1717 03";
            string s = Util.HexString2Ascii(hex);

            port.Write(bytESend, 0, bytESend.Length);

        }
        private void SendACK()
        {
            byte[] bytESend = Util.HexStringToByteArray("06");
            port.Write(bytESend, 0, bytESend.Length);
        }
    }
}
