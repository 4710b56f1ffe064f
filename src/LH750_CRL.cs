using System;
using System.Linq;
using System.Text;
using System.IO.Ports;

public class LH750_CRL
{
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
            // An exact 16 chunk is buffered and echoed, an exact 05 chunk is answered with 31 38
            // and not buffered, and any other chunk is buffered and answered with 06.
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
                // The padded search finds 30 only as a whole token. In "41 30 02" it returns 3,
                // which is also where "30" begins in msg, so the buffer becomes "30 02".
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
    /// <summary>
    /// Cleared at the start of every insert and after a successful write, so a lab number never
    /// carries from one message into the next.
    /// </summary>
    string _LabNo = "";
    private void insert(string _msg)
    {
        _LabNo = "";
        string temp = Util.HexString2Ascii(msg);
        try
        {
            // Skips the leading "30 02 " (six characters), then deletes the "02 30 31 " to "02 30
            // 35 " block headers and every 0A and 2D token.
            msg = msg.Substring(6);
            msg = msg.Replace("02 30 31 ", "").Replace("02 30 32 ", "").Replace("02 30 33 ", "").Replace("02 30 34 ", "").Replace("02 30 35 ", "").Replace("0A ", "").Replace("2D ", "");
            string[] list = msg.Split(' ');
            msg = "";
            for (int i = 0; i < list.Length; i++)
            {

                msg = msg + " " + list[i];
                msg = msg.Trim();
                // Cutting 14 characters removes this 03 and the four tokens before it, since each
                // token with its separating space takes three characters.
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
                if (message_list[9].Trim() == "DIFF")
                {
                    check = true;
                }
                if (check)
                {
                    string code = message_list[16];
                    _LabNo = code.Split(' ')[1];
                    if (string.IsNullOrEmpty(_LabNo) && Util.GetString(Util.getApp("PatientID")) == "1")
                    {
                        for (int i1 = 0; i1 < message_list.Length; i1++)
                        {
                            if (message_list[i1].StartsWith("PID"))
                            {
                                _LabNo = message_list[i1].Split(' ')[1];
                                break;
                            }
                        }
                    }
                }
                else
                {
                    string code = message_list[15];
                    _LabNo = code.Split(' ')[1];
                }
                // Every decoded line is shown and logged with its index, for example "16> ...", so
                // the log shows which position each line took.
                for (int i = 0; i < message_list.Length; i++)
                {
                    GlobalData.DisplayData(message_list[i]);
                    new DataLog { strPrefix = "_Rec" }.GeneralLog(i + "> " + message_list[i]);
                }
                Mac_Observation objMacObs = new Mac_Observation();
                // Readings are collected for every message of more than 20 lines, whether or not
                // it is a DIFF message. Param here is the bare first word, with no machine prefix.
                for (int i = 25; i <= message_list.Length - 2; i++) // data start from 25 and end on last -2
                {
                    if (message_list[i].Split(' ').Length > 1)
                    {
                        objMacObs.LabNo = _LabNo.Trim();
                        objMacObs.Machine = Util.getApp("Machine");
                        objMacObs.Reading = message_list[i].Split(' ')[1].Trim();
                        objMacObs.Param = message_list[i].Split(' ')[0].Trim();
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
        // While a frame is half gathered in msg, the request is refused with a wait notice.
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

            // With CR LF line ends, removing each '\r' leaves the fields in sendData separated by
            // line feeds.
            for (int i = 0; i < SB.ToString().Split('\r').Length; i++)
            {
                sendData = sendData + SB.ToString().Split('\r')[i];
            }
            isTransfer = true;
            startIndex = 0;
            byte[] hexdata = Util.HexStringToByteArray("05");
            port.Write(hexdata, 0, hexdata.Length);
            GlobalData.DisplayData("Enquiry Sent");
        }
    }

}
