/*
 * Reads analyzer output from the shared serial port and acknowledges every chunk. Hex text is
 * buffered until it forms a session that starts with ENQ (05) and ends with EOT (04). Insert then
 * removes those markers and turns the hex back into text. It scans the O| and R| record lines for
 * the lab number and the test readings, and saves them through Mac_Observation.
 */
using System;
using System.Linq;
using System.IO.Ports;

public class Pentra80NRL
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    string LabNo = "";
    string Param = "";
    string Reading = "";
    DataLog dd = new DataLog();
    Mac_Observation objObs = new Mac_Observation();
    public void load()
    {
        Machine = Util.getApp("Machine");
        
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int n = port.BytesToRead;
            byte[] buf = new byte[n];
            port.Read(buf, 0, n);
            // The received bytes are handled as hex text, for example a single ENQ byte reads as
            // 05, and all framing checks below compare against these tokens.
            string s = Util.ByteArrayToHexString(buf).Trim();
            GlobalData.DisplayData(s);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(s));
            // ACK (06) is sent for every chunk, before the buffer is checked.
            SendACK();
            msg = msg.Trim() + " " + s.Trim();   
            msg = msg.Trim();
            // A buffer that does not begin with ENQ is dropped, so any bytes that arrive before a
            // session opens are lost.
            if (!msg.StartsWith("05"))
            {
                msg = "";
            }
            if (msg.StartsWith("05") && msg.EndsWith("04"))
            {
                Insert(msg);
                // A second ACK follows once a whole session has been stored.
                SendACK();
                msg = "";
            }
        }
    }


    public void Insert(string Data)
    {

        try
        {
            msg = "";
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data =Util.HexString2Ascii( Data);

            string[] arrResult1 = Data.Split('\n');

            string BarcodeNo = "";
            Mac_Observation objObs = new Mac_Observation();
            // The first two and last two lines are skipped. Each R| line takes the barcode from
            // the most recent O| line above it.
            for (int i = 2; i < arrResult1.Length - 2; i++)
            {

                if (arrResult1[i].Contains("O|") && arrResult1[i].Contains("^^^"))
                {
                    BarcodeNo = arrResult1[i].Split('|')[2].Split('^')[0].Trim();
                }
                if (arrResult1[i].Contains("R|") && arrResult1[i].Contains("^^^"))
                {
                    string Param1 = "";
                    // The parameter is the fourth ^-separated part of field 2 and the value is
                    // field 3. For example, R|1|^^^WBC|6.5 gives WBC and 6.5.
                    Param1 = arrResult1[i].Split('|')[2].Split('^')[3];
                    string Value1 = arrResult1[i].Split('|')[3];

                    objObs.LabNo = BarcodeNo;
                    objObs.Machine = Machine;
                    objObs.Param = Machine + "_" + Param1;
                    objObs.Suffix = "";
                    objObs.Reading = Value1;
                    // A result is stored only when a barcode has been seen and its value is not
                    // the ---- placeholder.
                    if (BarcodeNo != "")
                    {
                        if (objObs.Reading != "----")
                        {
                            objObs.AddRecord();
                        }
                    }
                }

            }

            if (objObs.dtRecord.Rows.Count > 0)
            {
                dd.strPrefix = "BarcodeDetails";

                dd.GeneralLog(DateTime.Now.ToString("dd:MM:yyyy:HH:mm:ss") + " =>  " + BarcodeNo);
                objObs.Insert();
                // The rows are cleared after Insert because this object holds the whole session's
                // records.
                objObs.dtRecord.Clear();
            }
        }
        catch (Exception ex)
        {
            dd.strPrefix = "EXceptioninsert";
            dd.GeneralLog(ex.ToString());
        }

    }
    void SendACK()
    {
        byte[] array = Util.HexStringToByteArray("06");
        port.Write(array, 0, array.Length);
    }
}
