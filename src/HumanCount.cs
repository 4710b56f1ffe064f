/*
 * Reads a result report from a serial-port instrument and stores each reading. load attaches
 * port_DataReceived to the shared port. Each chunk read is shown, answered with the byte 06 and
 * added as hex text to msg, which is emptied whenever it does not begin with token 01. When msg
 * starts with 01 and ends with 04, Insert removes the framing tokens and converts the text. From
 * the "SerialNo.:" marker on, it takes the lab number from the "PatientID:" line and a reading
 * from each later tab-separated line, and writes all of them in one batch; failures are only
 * logged.
 */
using System;

public class HumanCount
{
    System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();
    System.Data.DataTable dtRef = null;
    string msg = "";
    string Machine = "";

    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DtrEnable = true;
        port.RtsEnable = true;
        // Subscribing adds a handler each time, so calling load twice would process every chunk
        // twice.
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
        // IndexOf gives -1 when no 01 byte is present and 0 when the chunk already starts with
        // one; only a positive index with no pending report re-encodes the chunk from that byte.
        // For example, bytes 06 01 41 give startIdx 1 and the text "01 41".
        int startIdx = Array.IndexOf(inBuf, (byte)0x01);
        if (msg == "" && startIdx > 0)
        {
            byte[] rest = new byte[intBufSize - startIdx];
            Array.Copy(inBuf, startIdx, rest, 0, rest.Length);
            strRecvData = Util.ByteArrayToHexString(rest).Trim();
        }
        msg = msg.Trim() + " " + strRecvData.Trim();
        msg = msg.Trim();
        // Anything that does not begin a report is discarded, so bytes arriving between reports
        // never reach Insert.
        if (!msg.StartsWith("01"))
            msg = "";

        // Insert empties msg itself, so the next report starts from an empty buffer.
        if (msg.StartsWith("01") && msg.EndsWith("04"))
        {
            Insert(msg);

        }
    }

    /// <summary>
    /// Every chunk is answered, whether or not it completes a report.
    /// </summary>
    private void SendACK()
    {
        byte[] b = Util.HexStringToByteArray("06");
        port.Write(b, 0, b.Length);

    }

    public void Insert(string Data)
    {
        Mac_Observation Obj = new Mac_Observation();
        DataLog dlpro = new DataLog();
        msg = "";
        try
        {

            // The framing tokens are removed while the data is still hex text, before
            // HexString2Ascii turns it into characters.
            Data = Data.Replace("05", "").Replace("02", "").Replace("03", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            // After all spaces are removed, the markers searched for below are matched in their
            // spaceless form.
            Data = Data.Replace(" ", "");
            int start = Data.IndexOf("SerialNo.:");
            // At most 905 characters from "SerialNo.:" are kept (a shorter report is kept whole);
            // a report without the marker throws and is only logged.
            Data = Data.Substring(start, Math.Min(905, Data.Length - start));
          
                // The loop starts at index 2 and stops before the last two lines.
                string[] line = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
                Machine = Util.getApp("Machine");
                for (int i = 2; i < line.Length - 2; i++)
                {

                    if (line[i].Contains("PatientID:"))
                    {
                        String labno = line[i].Replace("PatientID:", "").Trim();
                        Obj.LabNo = labno;
                        Obj.Machine = Machine;
                        i = i + 9;

                    }
                    if (i >= 12)
                    {
                        // Field 0, prefixed with the machine name, is the parameter and field 2 is
                        // the reading. A line with fewer than three fields throws and ends the
                        // whole report in the catch.
                        string[] observal = System.Text.RegularExpressions.Regex.Split(line[i].ToString(), "\t");

                        string Param = Machine + "_" + observal[0];
                        Obj.Param = Param;
                        string Reading = observal[2];
                        Obj.Reading = Reading;
                        dlpro.GeneralLog(Obj.LabNo + "$" + Obj.Reading + "$" + Obj.Param);
                        // Readings seen before any PatientID line are logged but not recorded.
                        if (Obj.LabNo != "")
                        {
                            Obj.AddRecord();
                        }
                    }


                }
                // All collected readings go to the store in one Insert call, and only if at least
                // one was added.
                if (Obj.dtRecord.Rows.Count > 0)
                {
                    Obj.Insert();
                }

        
        }
        catch (Exception e)
        {
            DataLog dcmh = new DataLog();
            dcmh.GeneralLog(e.Message);
        }


    }


}
