/*
 * Reads result messages from an analyser on the shared serial port and stores them as
 * Mac_Observation records. The handler answers every received chunk with 0x06 and appends it to
 * msg as hex text until the buffer starts with 02 and ends with 03. Insert then decodes that
 * frame, picks fields by fixed token position and writes them. load must run first so that port is
 * GlobalData.comPort and the handler is attached.
 */
using System;
using System.Text;
using System.IO.Ports;

public class KX21_Apllo
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;
        int bytes = port.BytesToRead;
        byte[] buffer = new byte[bytes];
        port.Read(buffer, 0, bytes);
        string data = Util.ByteArrayToHexString(buffer).Trim();
        GlobalData.DisplayData(data);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(data));
        SendACK();
        msg = msg.Trim() + " " + data.Trim();
        msg = msg.Trim();
        // A buffer that does not open with 02 is thrown away, so bytes that arrive before a frame
        // start are lost.
        if (!msg.StartsWith("02"))
            msg = "";
        if (msg.StartsWith("02") && msg.EndsWith("03"))
        {
            Insert(msg);
        }
    }
    public void Insert(string Data)
    {
        // msg is cleared before parsing, so chunks that arrive after this call start a new frame.
        msg = "";
        try
        {
            Data = Data.Replace("02", "").Replace("03", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] FirstList = Data.Split(' ');
            int seq = 1;
            // Token 8 holds the lab number in its first six characters. A shorter token, or fewer
            // than 36 tokens, throws an exception that the catch below only logs.
            string strLabNo = FirstList[8].Substring(0, 6).Trim();
            string result="";
            string value="";
            Mac_Observation objResult = new Mac_Observation();
            if (strLabNo != "")
            {
                for (int i = 11; i < 36; i++)
                {
                    if (FirstList[i] != "" && FirstList[i] != "--" && FirstList[i] != "*******+")
                    {
                        // seq advances only for kept tokens, so parameter names follow the order
                        // of the non-blank fields. With Machine "KX21", the first kept field is
                        // "KX21_1" even when placeholders come before it.
                        result = Util.GetString(Machine + "_" + seq);
                        value = FirstList[i].Trim().Split(' ')[0].Trim();
                        objResult.LabNo = strLabNo.Trim();
                        objResult.Machine = Machine.Trim();
                        objResult.Param = result.Trim();
                        objResult.Suffix = "";
                        // Values longer than four characters are cut to their first four, so
                        // "12345" gives "1234". Shorter values go through GetFloat and back to
                        // text.
                        if (value.Length > 4)
                        {
                            objResult.Reading = value.Substring(0, 4);
                        }
                        else
                            objResult.Reading = Util.GetString(Util.GetFloat(value)).Trim();
                        if (objResult.Reading != "")
                            objResult.AddRecord();
                        seq++;
                    }
                }
                if (objResult.dtRecord.Rows.Count > 0)
                {
                    objResult.Insert();
                    seq = 1;
                }
            }
        }
        catch (Exception ex)
        {
            DataLog log = new DataLog();
            log.GeneralLog(ex.Message);
        }
    }
    void SendACK()
    {
        byte[] bytes1 = Util.HexStringToByteArray("06");
        port.Write(bytes1, 0, bytes1.Length);
    }
}
