/*
 * Reads serial messages framed by 0B ... 1C 0D and stores the results they carry. Every chunk is
 * acknowledged with 06 and appended as hex text to msg, which is discarded unless it begins with
 * 0B. When the end marker arrives, Insert removes the 05 and 04 tokens, converts the text and
 * splits it into segments on carriage returns. It takes the lab number from field 5 of the second
 * segment and builds a trimmed parameter and reading from each later "OBX|" segment. The records
 * are inserted in one batch, and exceptions in Insert are dropped without logging.
 */
using System;

public class HS301
{
    System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();
    String msg = "";
    String Machine = "";
    String LabNo = "";
    String Param = "";
    String Reading = "";
    Mac_Observation objObs = new Mac_Observation();
    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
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
        GlobalData.DisplayData(strRecvData);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(strRecvData));
        SendACK();
        msg = msg.Trim() + " " + strRecvData.Trim();
        msg = msg.Trim();
        if (!msg.StartsWith("0B"))
        {

            msg = "";
        }
        // Insert and this line both clear msg, so the next message always starts from an empty
        // buffer.
        if (msg.StartsWith("0B") && msg.EndsWith("1C 0D"))
        {
            Insert(msg);
            msg = "";
        }
    }

    public void Insert(string Data)
    {
        try
        {
            msg = "";
            // Framing tokens are stripped while the text is still hex, since the matching works on
            // token text.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);

            string[] line = Data.Split('\n');
            line = Data.Split('\r');
            LabNo = "";
            Param = "";
            Reading = "";
            Mac_Observation objObs = new Mac_Observation();
            // The second segment must have at least six fields; otherwise the exception ends this
            // message silently.
            LabNo = line[1].Split('|')[5].Trim();
            // Every segment from the third onward is scanned.
            for (int i = 2; i < line.Length; i++)
            {
                if (line[i].Contains("OBX|"))
                {
                    if (line[i].Contains("WBC"))
                    {
                        // Field 3 is the parameter and field 5 the reading, both trimmed.
                        // "OBX|1|NM|HGB|x| 13.1 " gives "HGB" and "13.1".
                        Param = line[i].Split('|')[3].Trim();
                        Reading = line[i].Split('|')[5].Trim();
                    }
                    else
                    {
                        Param = line[i].Split('|')[3].Trim();
                        Reading = line[i].Split('|')[5].Trim();
                    }
                    objObs.LabNo = LabNo;
                    objObs.Machine = Machine;
                    objObs.Param = Machine + "_" + Param;
                    objObs.Suffix = "";
                    objObs.Reading = Reading;
                    if (LabNo != "")
                    {
                        // Readings equal to "--.--" after trimming are not recorded, and no result
                        // is recorded without a lab number.
                        if (objObs.Reading != "--.--")
                            objObs.AddRecord();
                    }
                }

            }
            // Nothing reaches the store when every segment was skipped.
            if (objObs.dtRecord.Rows.Count > 0)
                objObs.Insert();

        }

        catch (Exception) { }
    }
    private void SendACK()
    {
        byte[] b = Util.HexStringToByteArray("06");
        port.Write(b, 0, b.Length);
    }
}
