/*
 * Reads an instrument's result stream from the shared serial port, acknowledging received chunks
 * with 06 and collecting them as hex text until a frame running from 05 to 04 is complete. Each
 * frame is unpacked to ASCII, logged and passed to Insert, which walks its pipe-delimited Q, O and
 * R records and stores final results through Mac_Observation. A Q record also leaves the rack and
 * position in RacNo and Pos, which sendMachineParam puts into an outgoing reply. That reply is
 * sent in steps, driven by 06 bytes arriving through the same receive handler and tracked by
 * isTransfer and startIndex.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Data;

public class LH500
{
    /// <summary>
    /// Replaced in load by the shared GlobalData.comPort, so load must run before any read or
    /// write.
    /// </summary>
    SerialPort port = new SerialPort();
    /// <summary>
    /// Received bytes as space-separated hex tokens, kept across DataReceived events until a whole
    /// 05…04 frame is present.
    /// </summary>
    string msg = "";
    string Machine = "";
    string sendData = "";
    /// <summary>
    /// True from the 05 sent by sendMachineParam until the 04 that ends the reply; while set, an
    /// incoming chunk of exactly 06 advances the reply.
    /// </summary>
    bool isTransfer = false;
    /// <summary>
    /// Reply step: 0 means the framed text goes next, 1 means the closing 04 goes next.
    /// </summary>
    int startIndex = 0;

    public string RacNo;
    public string Pos;
   

    public void load()
    {
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        Machine = Util.getApp("Machine");
    }


    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;
        int bytes = port.BytesToRead;
        byte[] buffer = new byte[bytes];
        port.Read(buffer, 0, bytes);
        string strBuff = Util.ByteArrayToHexString(buffer).Trim();

        // Joining with a single space keeps msg a run of two-character tokens, so the Replace
        // calls below match whole bytes only.
        msg = msg.Trim() + " " + strBuff.Trim();
        msg = msg.Trim();
        
        if (isTransfer)
        if (strBuff == "06")
        {
            DataLog dr = new DataLog();
            dr.strPrefix = "1234";
            if (startIndex == 0)
            {
                // The frame is char 2, the reply text, char 3, the checksum that
                // Util.computeCheckSum computes over the text alone, then CR LF.
                string data = Convert.ToChar(2) + sendData + Convert.ToChar(3) + Util.computeCheckSum(sendData) + "\r\n";

                

                dr.GeneralLog(data);
                startIndex = 1;
                byte[] send = System.Text.Encoding.ASCII.GetBytes(data);
                port.Write(send, 0, send.Length);
            }
            else if (startIndex == 1)
            {
                dr.GeneralLog("[EOT]");
                byte[] sendDat = Util.HexStringToByteArray("04");
                port.Write(sendDat, 0, sendDat.Length);
                isTransfer = false;
                startIndex = 0;
                // Returns before SendACK, so the 06 that ends the transfer is not answered.
                return;
            }
        }
        // Every chunk that reaches this point, whether whole or partial, is answered with 06,
        // including the one that sent the frame.
        SendACK();

        if (!msg.StartsWith("05")) msg = "";
        if (msg.StartsWith("05") && msg.EndsWith("04"))
        {

            // Each 05 now starts a line and each 04 ends one, so several frames in one buffer
            // split apart; 02 tokens and then spaces are removed, leaving packed hex.
            msg = msg.Replace("05", "\r\n05");
            msg = msg.Replace("04", "04\r\n");
            msg = msg.Replace("02", "");
            msg = msg.Replace(" ", "");
            string[] arrData = msg.Split('\n');
            msg = "";
            for (int i = 0; i < arrData.Length; i++)
            {
                string newReceive = "";
                if (arrData[i].StartsWith("05"))
                {
                    // Takes hex pairs after the leading 05, up to the first 04. For the piece
                    // "05414204\r", j steps through 2, 4 and 6: "41" and "42" are kept and "04"
                    // ends the loop, giving "4142".
                    for (int j = 2; j <= arrData[i].Length - 2; j = j + 2)
                    {
                        if (arrData[i].Substring(j, 2) == "04") j = arrData[i].Length; else newReceive += arrData[i].Substring(j, 2);
                    }
                    newReceive = Util.HexString2Ascii(newReceive);
                    DataLog dl = new DataLog();
                    dl.strPrefix = "Rec";
                    dl.GeneralLog(newReceive);
                    Insert(newReceive);
                }
            }
        }
    }

    /// <summary>
    /// Records are separated by CR, and the piece after the last CR is not read. LabNo is local, so
    /// an R record is stored only after an O record in the same call.
    /// </summary>
    public void Insert(string Data)
    {
        string LabNo = "";
        string sample_id = "";

        string[] lines = Data.Split('\r');
        string parameter = "";
     
        string ParaComp = "";

        for (int i = 0; i < lines.Length - 1; i++)
        {
            if (lines[i].StartsWith("Q|"))
            {
                // Field 2 split on '^' gives the sample id at index 2, the rack at 4 and the
                // position at 5; fewer components throw here.
                sample_id = lines[i].Split('|')[2].Split('^')[2].Trim();
                RacNo = lines[i].Split('|')[2].Split('^')[4].Trim();
                Pos = lines[i].Split('|')[2].Split('^')[5].Trim();
            }
            else if (lines[i].StartsWith("O|"))
            {
                LabNo = lines[i].Split('|')[2].Trim();
            }
            else if (lines[i].StartsWith("R|"))
            {
                if (lines[i].Split('|')[8].EndsWith("F"))
                {
                    if (LabNo != "")
                    {
                        string suffix = "";
                        string resultLabNo = LabNo;
                        // A lab number such as "1234-2" is stored as "1234" with suffix "2";
                        // without a hyphen the suffix stays empty.
                        if (LabNo.Split('-').Length > 1)
                        {
                            suffix = LabNo.Split('-')[1];
                            resultLabNo = LabNo.Split('-')[0];
                        }
                        string pp = lines[i].Split('|')[2];
                        pp = pp.Split('^')[3];
                        string reading = lines[i].Split('|')[3];
                        // A result whose parameter code matches the one just stored is skipped and
                        // the comparison reset, so three results in a row with code A are stored,
                        // skipped, stored.
                        if (ParaComp != pp)
                        {
                            ParaComp = pp;
                            parameter = resultLabNo;
                            // Each result gets its own Mac_Observation and its own Insert call.
                            Mac_Observation objObs = new Mac_Observation();
                            objObs.LabNo = resultLabNo;
                            objObs.Param = pp;
                            objObs.Machine = Machine;
                            objObs.Reading = reading;
                            objObs.Suffix = suffix;
                            objObs.AddRecord();
                            objObs.Insert();

                        }
                        else
                        {
                            ParaComp = "";

                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds the reply and starts it by sending 05; the rest is sent by the receive handler as 06
    /// bytes arrive.
    /// </summary>
    private void sendMachineParam(string RequestCode)
    {
        string suffix = "";
        if (RequestCode.Split('-').Length > 1)
        {
            suffix = RequestCode.Split('-')[1];
            RequestCode = RequestCode.Split('-')[0];
        }
        StringBuilder sb = new StringBuilder();
        // The hyphen is dropped rather than kept, so "1234-2" becomes "12342".
        RequestCode = RequestCode + suffix;
        StringBuilder temp = new StringBuilder();
        temp.Append("1H|\\^&|||cobas6000^1||||||TSDWN^REPLY\r");
        temp.Append("P|1||PatID|||||M||||||40^Y\r");
        // The timestamp is local time minus two hours, formatted as yyyyMMddHHmmss.
        temp.Append("O|1|" + RequestCode + "|0^" + RacNo + "^" + Pos + "^^S1^SC||^^^989^\\^^^990^|R||" + DateTime.Now.AddHours(-2).ToString("yyyyMMddHHmmss") + "||||A||||1||||||||||O\r");
        temp.Append("L|1|N\r");

        sendData = temp.ToString();

        DataLog dr = new DataLog();
        dr.strPrefix = "1234";
        dr.GeneralLog("[ENQ]");
        byte[] send = Util.HexStringToByteArray("05");
        port.Write(send, 0, send.Length);
        // Set only after the write, so from here a lone 06 counts as a reply step.
        isTransfer = true;
    }
    private void SendACK()
    {
        byte[] sendData = Util.HexStringToByteArray("06");
        port.Write(sendData, 0, sendData.Length);
    }
}
