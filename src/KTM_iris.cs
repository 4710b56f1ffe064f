/*
 * Reads CR LF terminated result lines from the shared serial port and stores five readings per
 * sample. port_DataReceived acknowledges each chunk and logs it as ASCII with the Trace prefix. It
 * appends the chunk's hex to msg until the text ends with 0D 0A, then Insert parses the line and
 * msg is reset.
 */
using System;
using System.IO.Ports;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Text.RegularExpressions;



    public class KTM_iris
    {
        SerialPort port = new SerialPort();
        public string RacNo;
        public string Pos;
        String msg = "";
        string Machine = "";

        DataLog dlMsgLog = new DataLog();



        public void load()
        {
            Machine = Util.getApp("Machine");
            dlMsgLog.strPrefix = "Trace";
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            // DTR and RTS are raised on the shared port before the handler is attached.
            port.DtrEnable = true;
            port.RtsEnable = true;
            port.DataReceived += port_DataReceived;
        }


        void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (port.IsOpen)
            {
                int count = port.BytesToRead;

                byte[] bytes = new byte[count];

                port.Read(bytes, 0, count);

                SendACK();
                string b1 = Util.ByteArrayToHexString(bytes).Trim();
                msg = msg.Trim() + " " + b1.Trim();
                msg = msg.Trim();

                // Labels are padded to 15 characters so that log lines align.
                dlMsgLog.GeneralLog("KTM_iris:".PadLeft(15, ' ') + Util.HexString2Ascii(b1));

                // A line is complete when it ends in CR LF. msg is cleared after Insert returns,
                // whether or not parsing succeeded.
                if (msg.EndsWith("0D 0A"))
                {
                    Insert(msg);
                    msg = "";
                }
            }
        }

        public void Insert(string Data)
        {
            try
            {
                Data = Util.HexString2Ascii(Data);

                // Only the text before the first CR LF is parsed.
                string[] str = System.Text.RegularExpressions.Regex.Split(Data, @"\r\n");


                // Runs of spaces are collapsed so fields can be picked by position. For "A  17 x
                // 4.1 140 101 2.3 7.4", field 1 gives lab number 17, and fields 3 to 7 give K, Na,
                // Cl, Cal and pH.
                Data = System.Text.RegularExpressions.Regex.Replace(str[0], @" {2,}", " ");

                Mac_Observation objObs = new Mac_Observation();

                objObs.LabNo = Data.Split(' ')[1];
                objObs.Machine = Machine;
                objObs.Suffix = "";

                objObs.Param = Machine + "_K";
                objObs.Reading = Data.Split(' ')[3];
                objObs.AddRecord();

                objObs.Param = Machine + "_Na";
                objObs.Reading = Data.Split(' ')[4];
                objObs.AddRecord();

                objObs.Param = Machine + "_Cl";
                objObs.Reading = Data.Split(' ')[5];
                objObs.AddRecord();

                objObs.Param = Machine + "_Cal";
                objObs.Reading = Data.Split(' ')[6];
                objObs.AddRecord();

                objObs.Param = Machine + "_pH";
                objObs.Reading = Data.Split(' ')[7];
                objObs.AddRecord();

            
                // All five rows are written in one Insert call.
                if (objObs.dtRecord.Rows.Count > 0)
                {
                    objObs.Insert(); 
                }
            }
            catch (Exception ex)
            {
                // Too few fields raise IndexOutOfRangeException, which is logged here with the
                // full exception text; no rows are stored in that case.
                dlMsgLog.GeneralLog("KTM_iris:".PadLeft(15, ' ') + "Insert failed: " + ex.ToString());
            }
        }

        private void SendACK()
        {
            // The ACK is logged before it is written.
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));

            byte[] bytes = Util.HexStringToByteArray("06");

            port.Write(bytes, 0, bytes.Length); 

        }
    }
