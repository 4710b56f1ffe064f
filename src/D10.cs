/*
 * Reads instrument results from the shared serial port, acknowledges every received chunk and
 * stores one A1c reading per message. load hooks port_DataReceived to GlobalData.comPort. That
 * handler gathers chunks as hex text until the buffer starts with 05 and ends with 04, cuts the
 * payload out of each 05 piece and passes it to Insert. Insert converts the hex back to text and
 * keeps the first R record containing A1c^AREA, with the lab number of the O record before it.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;

public class D10
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";

    DataLog dlMsgLog = new DataLog();
    String MsgData = "";
    public string RacNo;
    public string Pos;
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }


    /// <summary>
    /// Each event reads exactly the bytes available now and appends them as hex to msg; an
    /// acknowledgement is sent for every chunk, whether or not it completes a message.
    /// </summary>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int nos = port.BytesToRead;
            byte[] RxData = new byte[nos];
            port.Read(RxData, 0, nos);

            string tmpData = (Util.ByteArrayToHexString(RxData)).Trim();
            msg = msg.Trim() + " " + tmpData.Trim();
            MsgData = msg.Trim();

            SendACK();

            // Buffered text containing '06' anywhere is dropped, and so is text that does not
            // start with 05.
            if (msg.Contains("06"))
            {
                msg = "";
                MsgData = "";
            }
            MsgData = MsgData.Trim();
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                // A line break goes before each 05 and after each 04, and all '02' and spaces are
                // removed. Each piece starting with 05 is walked two hex characters at a time from
                // index 2 up to the first '04'. Example: piece '0531323304' plus a carriage return
                // gives forData '313233'.
                MsgData = msg.Replace("05", "\r\n05");
                MsgData = MsgData.Replace("04", "04\r\n");
                MsgData = MsgData.Replace("02", "");

                MsgData = MsgData.Replace(" ", "");
                string[] msgData = MsgData.Split(new char[] { '\n' });
                for (int k = 0; k < msgData.Length; k++)
                {
                    string forData = "";
                    if (msgData[k].StartsWith("05"))
                    {
                        for (int j = 2; j <= msgData[k].Length - 2; j = j + 2)
                        {
                            if (msgData[k].Substring(j, 2) == "04")
                            {
                                j = msgData[k].Length;
                            }
                            else
                            {
                                forData = forData + msgData[k].Substring(j, 2);
                            }
                        }

                        GlobalData.DisplayData(Util.HexString2Ascii(forData));
                        Insert(forData);

                    }
                }

                MsgData = "";
                msg = "";
            }
        }
    }

    /// <summary>
    /// Only the first R record containing A1c^AREA is stored, because the loop breaks after it.
    /// Each line is tested after its first character; an empty line makes Substring(1) throw, the
    /// empty catch ends the call, and nothing is stored.
    /// </summary>
    public void Insert(string Data)
    {
        try
        {

            MsgData = "";
            Data = Data.Trim();
            Data = Util.HexString2Ascii(Data);
            string[] ResultString = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            Data = "";
            string LabNo = "";
            Mac_Observation obs = new Mac_Observation();
            for (int i = 0; i < ResultString.Length; i++)
            {
                if (ResultString[i].Substring(1).StartsWith("O|"))
                {
                    LabNo = ResultString[i].Split(new char[] { '|' })[2].Trim();
                }
                else if (ResultString[i].Substring(1).StartsWith("R|") && ResultString[i].Contains("A1c^AREA"))
                {
                    // Code is the fifth '^' part of field 2, and Reading is field 3 as it stands.
                    string Code = ResultString[i].Split(new char[] { '|' })[2].Split(new char[] { '^' })[4].Trim();
                    string Reading = ResultString[i].Split(new char[] { '|' })[3].Trim();
                    obs.LabNo = LabNo;
                    obs.Machine = Machine;
                    obs.Param = Machine + "_" + Code;
                    obs.Suffix = "";
                    obs.Reading = Reading;

                    obs.AddRecord();
                    break;
                }

            }

            if (obs.dtRecord.Rows.Count > 0)
            {
                obs.Insert();
            }
        }
        catch (Exception)
        {
        }
    }

    private void SendACK()
    {
        // The log line pads 'Host:' to 15 characters; the single byte 06 is then written to the
        // port.
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] buffer = Util.HexStringToByteArray("06");
        port.Write(buffer, 0, buffer.Length);
    }
}
