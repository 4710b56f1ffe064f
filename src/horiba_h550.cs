/*
 * Receives results over serial as a handshake: a lone 05 token, then frames that begin with 02 and
 * end with 0D 0A, then 04. Chunks build up in msg until one of these shapes is seen, and it is
 * then appended to MsgData. The 05 and each complete frame are acknowledged with 06, but the 04 is
 * not. When MsgData runs from 05 to 04, Insert strips the frame wrappers, joins the frames and
 * splits records on carriage returns. "O|" records give the lab number, and "R|" records give a
 * parameter and reading that are inserted together. All received text and each acknowledgement are
 * written to the "Trace" log.
 */
using System;

public class HORIBA_H550
{
    public string RacNo;
    public string Pos;
    private System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();
    String msg = "", Machine = "", MsgData = "";
    /// <summary>
    /// This log is shared by the receive handler and SendACK, so the trace shows both directions in
    /// order.
    /// </summary>
    DataLog dlMsgLog = new DataLog();
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        GlobalData.DtrEnable = true;
        port = GlobalData.comPort;
        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);



    }
    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen)
            return;
        int intBufSize = port.BytesToRead;
        byte[] inBuf = new byte[intBufSize];
        port.Read(inBuf, 0, intBufSize);
        string strRecvData = Util.ByteArrayToHexString(inBuf).Trim();
        msg = msg.Trim() + " " + strRecvData.Trim();
        msg = msg.Trim();
        GlobalData.DisplayData(strRecvData);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(strRecvData));
        dlMsgLog.GeneralLog(DateTime.Now + " " + "HORIBA_H550:".PadLeft(15, ' ') + Util.HexString2Ascii(strRecvData));
        // A transfer opens only when the buffered text is exactly the token 05.
        if (msg == "05")
        {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("02") && msg.EndsWith("0D 0A")) {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("04"))
        {
            MsgData = MsgData + " " + msg;
            msg = "";
        }
        else if (msg.Contains("06"))
        {
            msg = "";
            MsgData = "";
        }
        MsgData = MsgData.Trim();
        // If no 05 opened the transfer, both buffers are cleared, so frames without a preceding 05
        // are dropped.
        if (!MsgData.StartsWith("05"))
        {
            MsgData = "";
            msg = "";
        }
        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
        {
            DataLog dl = new DataLog();
            Insert(MsgData);
            msg = "";
        }


    }
    public void Insert(string Data)
    {
        try
        {
            // The buffers are emptied before parsing, so they are clear for the next transfer even
            // if parsing throws.
            MsgData = "";
            msg = "";
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            // Splitting on CRLF leaves one piece per frame, and the loop skips the piece after the
            // last CRLF.
            string[] line0 = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < line0.Length - 1; i++)
            {
                // The first two and last three characters of each piece are removed; a
                // 10-character piece keeps characters 2 to 6. A piece shorter than 5 characters
                // throws, and the catch logs it.
                Data += line0[i].Substring(2, line0[i].Length - 5);
            }

            // Records are split only after the frames are joined, so a record that spans two
            // frames is whole again.
            string[] line = Data.Split('\r');


            string LabNo = "", Param = "", Reading = "";
            Mac_Observation objObs = new Mac_Observation();

            for (int i = 0; i < line.Length; i++)
            {
                if (line[i].StartsWith("O|"))
                {
                    // For field 2 "L123^01", the part before the first caret, "L123", becomes the
                    // lab number.
                    LabNo = line[i].Split('|')[2].Trim();
                    if (LabNo.Contains("^"))
                        LabNo = line[i].Split('|')[2].Split('^')[0].Trim();
                }
                else if (line[i].StartsWith("R|"))
                {
                    // Field 2 "^^^WBC" gives the component "WBC" at index 3. Every R record is
                    // added, even when no lab number was seen.
                    Param = line[i].Split('|')[2].Split('^')[3].Trim();
                    Reading = line[i].Split('|')[3].Trim();
                    objObs.LabNo = LabNo;
                    objObs.Machine = Machine;
                    objObs.Param = Machine + "_" + Param;
                    objObs.Suffix = "";
                    objObs.Reading = Reading;
                    objObs.AddRecord();
                }
                else if (line[i].StartsWith("Q|"))
                { }
            }
            if (objObs.dtRecord.Rows.Count > 0)
            {
                DataLog dlBarcode = new DataLog();
                dlBarcode.strPrefix = "BarcodeDetails";
                // Only the last lab number of the transfer is logged.
                dlBarcode.GeneralLog(DateTime.Now + " =>  " + LabNo);
                objObs.Insert();
            }
        }
        catch (Exception excc)
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "Error";
            dl.GeneralLog(excc.GetBaseException().ToString());
        }
    }

    private void SendACK()
    {
        dlMsgLog.GeneralLog(DateTime.Now + " " + "Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] b = Util.HexStringToByteArray("06");
        port.Write(b, 0, b.Length);
    }
}
