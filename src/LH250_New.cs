/*
 * Receives hematology result frames over the shared serial port and stores the lines of RETIC
 * messages as Mac_Observation records. The handler answers each chunk, collects hex text in msg
 * from the first 30 token, and passes a buffer ending in 03 to insert. insert strips block
 * framing, decodes the text into carriage-return lines and reads fixed line positions.
 * sendMachineParam fills sendData with fixed fields and writes 05, but only while msg is empty.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Windows.Forms;


public class LH250_New
{
    public LH250_New()
    {
    }
    SerialPort port = new SerialPort();
    public string RacNo;
    public string Pos;
    string msg = "";
    string Machine = "";
    public void load()
    {
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        Machine = Util.getApp("Machine");
        GlobalData.DisplayData("Connection open successfully.");

    }
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);

            string data = Util.ByteArrayToHexString(buffer).Trim();
            new DataLog { strPrefix = "_Hex" }.GeneralLog(data);
            // A chunk that is exactly 16 is buffered and echoed back. A chunk that is exactly 05
            // gets the fixed two-byte reply 31 38 and is not buffered. Any other chunk is buffered
            // and answered with 06.
            if (data == "16")
            {
                msg = msg.Trim() + " " + data.Trim();
                msg = msg.Trim();
                byte[] hexdata1 = Util.HexStringToByteArray("16");
                port.Write(hexdata1, 0, hexdata1.Length);
            }
            else
                if (data == "05")
                {
                    byte[] hexdata1 = Util.HexStringToByteArray("31 38");
                    port.Write(hexdata1, 0, hexdata1.Length);
                }
                else
                {
                    msg = msg.Trim() + " " + data.Trim();
                    msg = msg.Trim();
                    SendACK();
                }
            // Bytes buffered ahead of the first 0x30 are dropped.
            if (!msg.StartsWith("30"))
            {
                // Padding with spaces matches only a whole 30 token and keeps the offset aligned.
                // For msg "06 41 30 02", IndexOf on " 06 41 30 02 " returns 6, and
                // msg.Substring(6) is "30 02".
                int p = (" " + msg + " ").IndexOf(" 30 ");
                msg = p >= 0 ? msg.Substring(p) : "";
            }
            if (msg.StartsWith("30") && msg.EndsWith("03") && msg.Length > 4)
            {
                insert(msg);
                msg = "";
            }
        }
    }
    private void insert(string _msg)
    {
        // Works on the msg field rather than on its parameter; the handler passes that same text
        // in.
        string temp = Util.HexString2Ascii(msg);
        try
        {
            // Drops the first two tokens ("30 02 " is six characters). Then removes each "02 30 3n
            // " block header for n from 1 to 5, and every 0A and 2D token.
            msg = msg.Substring(6);
            msg = msg.Replace("02 30 31 ", "").Replace("02 30 32 ", "").Replace("02 30 33 ", "").Replace("02 30 34 ", "").Replace("02 30 35 ", "").Replace("0A ", "").Replace("2D ", "");
            string[] list = msg.Split(' ');
            msg = "";
            for (int i = 0; i < list.Length; i++)
            {

                msg = msg + " " + list[i];
                msg = msg.Trim();
                // Appending an 03 token cuts the last 14 characters, which removes that 03 and the
                // four tokens before it: "AA BB CC DD EE 03" becomes "AA ".
                if (list[i] == "03")
                {
                    msg = msg.Substring(0, msg.Length - 14);
                }
            }
            string reult = Util.HexString2Ascii(msg);
            string[] message_list = reult.Split('\r');
            if (message_list.Length > 20)
            {
                bool check = false;
                if (message_list[9].Trim() == "RETIC")
                {
                    check = true;
                }
                if (check)
                {
                    string code = message_list[16];
                    string _LabNo = code.Split(' ')[1].Trim();
                    Mac_Observation objMacObs = new Mac_Observation();
                    // Each line from 25 to the next-to-last that has a space gives one record.
                    // With Machine "M1", the line "WBC 7.2" becomes Param "M1_WBC" with Reading
                    // "7.2".
                    for (int i = 25; i <= message_list.Length - 2; i++) // data start from 25 and end on last -2
                    {
                        if (message_list[i].Split(' ').Length > 1)
                        {
                            objMacObs.LabNo = _LabNo.Trim();
                            objMacObs.Machine = Util.getApp("Machine");
                            Machine = Util.getApp("Machine");
                            objMacObs.Reading = message_list[i].Split(' ')[1].Trim();
                            objMacObs.Param = Machine + "_" + message_list[i].Split(' ')[0].Trim();
                            GlobalData.DisplayDataReading(_LabNo.Trim() + "  |  " + message_list[i].Split(' ')[1].Trim() + "  |  " + message_list[i].Split(' ')[0].Trim());
                            objMacObs.AddRecord();
                        }
                    }

                    if (objMacObs.dtRecord.Rows.Count > 0)
                    {
                        objMacObs.Insert();
                        _LabNo = "";
                    }
                }
            }
        }
        catch (Exception ex)
        {
            new DataLog { strPrefix = "error" }.GeneralLog(Util.GetString(ex.InnerException));
        }
        msg = "";
    }
    void SendACK()
    {
        byte[] hexdata = Util.HexStringToByteArray("06");
        port.Write(hexdata, 0, hexdata.Length);
    }
    string sendData = "";
    bool isTransfer = false;
    int startIndex = 0;

    public void sendMachineParam()
    {
        // A non-empty msg means a reception is still being gathered, so nothing is sent.
        if (msg != "")
        {
            GlobalData.DisplayData("Please wait...");
        }
        else
        {
            StringBuilder SB = new StringBuilder();
            SB.AppendLine("ID 12345678");
            SB.AppendLine("PL DOE");
            SB.AppendLine("PF JOHN");
            SB.AppendLine("SN 123456789");
            SB.AppendLine("BD 21/12/1985");
            SB.AppendLine("SX M");
            SB.AppendLine("LN WARD1");
            SB.AppendLine("DL SAMPLELAB");
            SB.AppendLine("DF CALLARO");
            SB.AppendLine("U1 1");
            SB.AppendLine("U2 2");
            SB.AppendLine("U3 3");
            SB.AppendLine("CM 4");
            SB.AppendLine("RP 01");
            SB.AppendLine("ED 12/02/2013");
            SB.AppendLine("ET 13:05");
            SB.AppendLine("TS CBC,12345678");
            SB.AppendLine("SR 1");

            // AppendLine ends each field with Environment.NewLine, which is CR LF on Windows.
            // Splitting on '\r' and joining leaves each field in sendData followed by a line feed
            // only.
            for (int i = 0; i < SB.ToString().Split('\r').Length; i++)
            {
                sendData = sendData + SB.ToString().Split('\r')[i];
            }
            // Sets the transfer flag, rewinds startIndex to 0 and writes the single byte 05.
            isTransfer = true;
            startIndex = 0;
            byte[] hexdata = Util.HexStringToByteArray("05");
            port.Write(hexdata, 0, hexdata.Length);
            GlobalData.DisplayData("Enquiry Sent");
        }
    }
}
