/*
 * Receives results from the analyser over the shared serial port and stores them through
 * `Mac_Observation`. `port_DataReceived` acknowledges every chunk, adds it to `msg` as hex text
 * and calls `Insert` once the joined text runs from 05 to 04. `Insert` decodes the text, removes
 * the per-frame wrapper from each line, joins the frames and saves each R record under the lab
 * number from the last O record. `load` sets DTR before opening the port and must run before any
 * data is handled.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Data;

public class D10_evmeria
{
    public void load()
    {
        Machine = Util.getApp("Machine");
        // The DTR setting is applied before `OpenPort` opens the shared port.
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
       
    }

    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    string msg = "";
    string Machine = "";
    Mac_Observation objMac = new Mac_Observation();

    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        try
        {
            
            if (port.IsOpen)
            {
                int n = port.BytesToRead;
                byte[] sByte = new byte[n];
                port.Read(sByte, 0, n);
                string dataBuffer = Util.ByteArrayToHexString(sByte).Trim();

                GlobalData.DisplayData(dataBuffer);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(dataBuffer));
                // Every chunk gets a 06 as soon as it arrives, even before the message is
                // complete.
                SendACK();

                msg = msg.Trim() + " " + dataBuffer.Trim();
                msg = msg.Trim();

                // Text before a 05 is dropped, so `msg` always starts at a message boundary or is
                // empty.
                if (!msg.StartsWith("05"))
                {
                    msg = "";
                }

                if (msg.StartsWith("05") && msg.EndsWith("04"))
                {
                    Insert(msg);
                }
                
            }
        }
        catch (Exception ex)
        {
            new DataLog() { strPrefix = "Exception" }.GeneralLog(ex.Message);
        }

    }


    public void Insert(string Data)
    {
        msg = "";
        try
        {
            Data = Util.HexString2Ascii(Data.Trim());

            // The decoded text is split into frames at CRLF. From each frame, the first 2 and last
            // 5 characters are removed before the frames are joined. For example, a 40-character
            // frame keeps characters 2 to 36. The piece after the last CRLF is skipped.
            string[] oData1 = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");

            Data = "";
            for (int i = 0; i < oData1.Length - 1; i++)
            {
                Data += oData1[i].Substring(2, oData1[i].Length - 5);
            }

            // The joined text is split into records at carriage returns. A record that was split
            // across two frames is rebuilt whole by this join.
            oData1 = Data.Split('\r');

            string LabNo = "";
            objMac = new Mac_Observation();
            for (int i = 0; i < oData1.Length - 1; i++)
            {
                if (oData1[i].Contains("O|"))
                {
                    // The lab number comes from field 2 of the O record and is used for each R
                    // record that follows it.
                    LabNo = oData1[i].Split('|')[2].Trim();
                }
                else if (oData1[i].Contains("R|"))
                {
                    string dtentry = "";
                    try
                    {
                        // The result timestamp is field 12 of the R record; if it is empty or
                        // missing, the current time is used.
                        dtentry = oData1[i].Split('|')[12].Trim();

                        if (string.IsNullOrEmpty(dtentry))
                            dtentry = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayData(ex.Message);
                        dtentry = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }

                    objMac.dtentry = dtentry;
                                
                    // The parameter code is field 2 with every '^' removed, and it is prefixed
                    // with the machine name.
                    string param = oData1[i].Split('|')[2].Replace("^","").Trim();
                    string value = oData1[i].Split('|')[3].Trim();

                    objMac.LabNo = LabNo;
                   
                    objMac.Machine = Machine; 
                    objMac.Param = Machine + "_" + param;
                    objMac.Suffix = "";
                    objMac.Reading = value;
                    objMac.AddRecord();
                }
            }

            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
        }
        catch (Exception e11)
        {
            new DataLog() { strPrefix = "Exception" }.GeneralLog(e11.Message);
        }

    }

    private void SendACK()
    {
        byte[] b = Util.HexStringToByteArray("06");
        port.Write(b, 0, b.Length);
    }


}
