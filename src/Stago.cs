/*
 * Reads frames that start with 02 and end with 03 00 from the shared serial port and stores one
 * reading per sample ID. The handler sends ACK for each chunk, keeps msg only while it starts with
 * 02 and calls Insert once the frame end arrives. Insert clears msg, decodes the text, takes the
 * test code from a fixed offset and pairs sample IDs with readings.
 */
using System;
using System.Linq;
using System.IO.Ports;

public class Stago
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
        if (!port.IsOpen)
            return;
        int BytesToReadCount = port.BytesToRead;
        byte[] bytes = new byte[BytesToReadCount];
        port.Read(bytes, 0, BytesToReadCount);
        String strData = Util.ByteArrayToHexString(bytes).Trim();
        GlobalData.DisplayData(strData);

        GlobalData.DisplayDataReading(Util.HexString2Ascii(strData));
        SendACK();
        msg = msg.Trim() + " " + strData.Trim();
        msg = msg.Trim();
        // Text that does not start with 02 is thrown away, so a frame start that arrives in the
        // middle of such a chunk is lost with it.
        if (!msg.StartsWith("02"))
            msg = "";

        if (msg.StartsWith("02") && msg.EndsWith("03 00"))
        {
            Insert(msg);
        }
    }

    public void Insert(string Data)
    {
        msg = "";
        try
        {
            // Every 02 and 03 pair is removed before decoding, including data bytes that have
            // those values.
            Data = Data.Replace("02", "").Replace("03", "").Trim();
            Data = Util.HexString2Ascii(Data);              
          
            string[] strReader = Data.Split(' ');
            string TestCode = "";
            string Reading = "";
            string lblNo = "";
            
            // The test code is the three characters at index 25 of the decoded text, with S
            // removed. Text shorter than 28 characters throws, which is logged and stores nothing;
            // an empty code also stores nothing.
            TestCode = Data.Substring(25, 3).Replace("S", "").Trim();

            Mac_Observation objObservation = new Mac_Observation();
            if (TestCode != "")
            {
                // Tokens from index 10 on whose text contains S or F are sample IDs, and the
                // reading is the token two places after it; if that token is missing, no
                // reading is recorded for that sample.
                for (int i = 10; i < strReader.Length; i++)
                {
                    // Example: tokens "S123", "x", "12.5" give lab number 123 and reading 12.5.
                    // Both values reset after use, so each matching token yields at most one
                    // record.
                    if (strReader[i].Contains("S") | strReader[i].Contains("F"))
                    {
                        lblNo = strReader[i].Replace("S", "").Replace("F", "").Trim();
                        Reading = i + 2 < strReader.Length ? strReader[i + 2].Trim() : "";
                    }
                    if (lblNo != "")
                    {
                        objObservation.LabNo = lblNo;
                        objObservation.Param = Machine + "_" + TestCode;
                        objObservation.Machine = Machine;
                        // Only the first 5 characters of the reading are kept; a shorter
                        // reading is kept whole.
                        objObservation.Reading = Reading.Length > 5 ? Reading.Substring(0, 5) : Reading;
                        objObservation.Suffix = "";
                        if (objObservation.Reading != "")
                            objObservation.AddRecord();
                        Reading = "";
                        lblNo = "";
                    }
                }

                if (objObservation.dtRecord.Rows.Count > 0)
                    objObservation.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog dg = new DataLog();
            dg.GeneralLog(ex.Message);
        }
    }

    private void SendACK()
    {
        Byte[] sendBytes = Util.HexStringToByteArray("06");
        port.Write(sendBytes, 0, sendBytes.Length);
    }
}
