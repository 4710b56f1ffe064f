/*
 * Reads bytes from the shared serial port and builds a message that runs from a 05 byte to a 04
 * byte. Each part of the message is answered with the 06 that SendACK writes, and the complete
 * message is then parsed into observation records. load must run first: it opens the port held by
 * GlobalData and hooks port_DataReceived. Across events, msg holds the current partial frame and
 * MsgData holds the message gathered so far. Insert converts the hex text to ASCII and stores each
 * R record with the lab number from the O record before it. A second path, guarded by isTransfer,
 * writes the lines of sendData one at a time as numbered frames, one for each 06 received.
 */
using System;
using System.IO.Ports;
using System.Data;
using System.Text.RegularExpressions;

namespace DataServer
{
    public class SYS400
    {
        public string RacNo;
        public string Pos;
        SerialPort port = new SerialPort();
        string msg = "";
        string Machine = "";
        string sendData = "";
        bool isTransfer = false;
        string _RequestCode = "";
        /// <summary>
        /// Frame number put in front of each sendData line; it counts up from 1 and goes to 0 after
        /// 7, so frames are numbered 1 to 7, then 0, 1 and so on.
        /// </summary>
        int Prefix = 1;
        string MsgData = "";
        /// <summary>
        /// Index of the next sendData line to send; when it equals the line count, every line has
        /// been sent.
        /// </summary>
        int strIndex = 0;
        DataLog dd = new DataLog();
        DataLog dlMsgLog = new DataLog();

        public void load()
        {
            Machine = Util.getApp("Machine");
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
        }

        private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            if (!port.IsOpen) return;
            // Reads every byte buffered so far; one event can carry part of a frame or more than
            // one, so the hex text is kept in msg across events.
            int n = port.BytesToRead;
            byte[] comByte = new byte[n];
            port.Read(comByte, 0, n);
            string p = Util.ByteArrayToHexString(comByte).Trim();
            // Hex pairs are separated by spaces, so joining with one space keeps msg a single pair
            // list; for example, '02 31' and then '33 0D 0A' give '02 31 33 0D 0A'.
            msg = msg.Trim() + " " + p.Trim();
            msg = msg.Trim();

            dlMsgLog.GeneralLog("SYS400:".PadLeft(15, ' ') +  Util.HexString2Ascii(p));

            // A lone 05 starts a message; it is kept in MsgData so the check at the end can see
            // where the message began.
            if (msg == "05")
            {
                MsgData += " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
            {
                MsgData += " " + msg;
                msg = "";
                SendACK();
            }

            else if (msg.StartsWith("04"))
            {
                MsgData += " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.Contains("06"))
            {
                msg = "";
                MsgData = "";
            }
            MsgData = MsgData.Trim();

            if (isTransfer)
            {
                if (p == "06")
                {
                    // Splitting on '\n' gives the line count; once strIndex reaches it, 04 is
                    // written and the counters and transfer state go back to their start values.
                    if (sendData.Split('\n').Length == strIndex)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] bytESend = Util.HexStringToByteArray("04");
                        Prefix = 1;
                        strIndex = 0;
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(bytESend, 0, bytESend.Length);
                        isTransfer = false;
                        sendData = "";
                    }
                    else
                    {
                        string str = (Prefix + sendData.Split('\n')[strIndex]);
                        Prefix++;
                        if (Prefix > 7)
                            Prefix = 0;
                        strIndex++;

                        // The line is wrapped as character 2, text, character 3, then the checksum
                        // of those three parts and CR LF; for example, Prefix 1 and line 'ABC'
                        // give the body '1ABC'.
                        str = (System.Convert.ToChar(2) + str + System.Convert.ToChar(3) + Util.computeCheckSum(System.Convert.ToChar(2) + str + System.Convert.ToChar(3)) + "\r\n");

                        GlobalData.DisplayDataReading(str);
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + str);

                        byte[] bytESendTest = System.Text.Encoding.ASCII.GetBytes(str);
                        port.Write(bytESendTest, 0, bytESendTest.Length);
                    }
                }
                else
                {
                    // Any reply other than 06 during a transfer ends it with 04 and resets the
                    // state, without sending the line again.
                    byte[] bytESend = Util.HexStringToByteArray("04");
                    port.Write(bytESend, 0, bytESend.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                }
            }
            // MsgData must begin with 05; anything else is thrown away together with msg, so data
            // outside a message is ignored.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }
            // Only when both ends are present is the message logged, shown and parsed; MsgData is
            // then cleared for the next message.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                DataLog dl = new DataLog();
                dl.strPrefix = "Hex";
                dl.GeneralLog(MsgData);
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
                MsgData = "";
            }

        }

        /// <summary>
        /// After the 05 and 04 pairs are removed and the text is decoded, it is split into frames
        /// on CR LF, and the piece after the last CR LF is skipped. Substring(2, Length-5) drops
        /// two characters at the front and three at the end of each frame before the frames are
        /// joined. The joined text is split on CR into records, and the loop bound skips the last
        /// two. Failures are logged under EXceptioninsert.
        /// </summary>
        public void Insert(string Data)
        {
            try
            {
                msg = "";
                Data = Data.Replace("05", "").Replace("04", "").Trim();

                Data = Util.HexString2Ascii(Data);
                string[] str = Regex.Split(Data, "\r\n");

                Data = "";
                for (int j = 0; j < str.Length - 1; j++)
                {
                    Data += str[j].Substring(2, str[j].Length - 5);
                }
                str = Data.Split('\r');
                string labno = "";

                Mac_Observation objMac = new Mac_Observation();

                string reading = "";
                string param = "";

                for (int k = 0; k < str.Length - 2; k++)
                {
                    if (str[k].StartsWith("O|"))
                    {
                        // In an O record, field 2 up to its first '^' is the lab number, and it is
                        // kept for the R records that follow.
                        labno = str[k].Split('|')[2].Trim().Split('^')[0].Trim();
                    }
                    if (str[k].StartsWith("R|"))
                    {
                        // In an R record, the fourth '^' part of field 2 is the parameter and
                        // field 3 is the reading; 'R|1|^^^GLU|5.2' gives GLU and 5.2.
                        param = str[k].Split('|')[2].Trim().Split('^')[3].Trim();
                        reading = str[k].Split('|')[3].Trim();

                        objMac.LabNo = labno;
                        objMac.Machine = Machine;
                        objMac.Param = Machine + "_" + param;
                        objMac.Suffix = "";
                        objMac.Reading = reading;
                        // Rows are added only after an O record has supplied a lab number, and
                        // readings of '----' are skipped.
                        if (labno != "")
                        {
                            if (objMac.Reading != "----")
                                objMac.AddRecord();
                        }
                    }
                }
                // All rows gathered in the one Mac_Observation are inserted together, and the last
                // lab number is logged.
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    dd.strPrefix = "BarcodeDetails";
                    dd.GeneralLog(DateTime.Now.ToString("dd:MM:yyyy:HH:mm:ss") + " =>  " + labno);
                    objMac.Insert();
                }
            }
            catch (Exception x)
            {
                dd.strPrefix = "EXceptioninsert";
                dd.GeneralLog(x.ToString());
            }

        }

        private void SendACK()
        {
            byte[] bytESend = Util.HexStringToByteArray("06");
            port.Write(bytESend, 0, bytESend.Length);
        }
    }
}
