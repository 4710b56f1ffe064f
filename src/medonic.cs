/*
 * Receive-only serial link for an analyzer whose output is read as lines of tagged text.
 * port_DataReceived displays and acknowledges every chunk, and keeps buffering hex text in msg
 * only while it starts with ENQ (05) or with the pair 3C 21. A buffer that runs from ENQ to EOT,
 * or that starts and ends with 3C 21, goes to Insert. Insert takes the sample id from the line
 * after <smpinfo> and one result from each line after <smpresults>, then writes them together
 * through Mac_Observation.
 */
using System;
using System.IO.Ports;

public class medonic
{
    SerialPort port = new SerialPort();
    
    string msg = "";
    string Machine = "";
    Mac_Observation objMac = new Mac_Observation();

    public void load()
    {
        Machine = Util.getApp("Machine");
        // DTR is enabled on the shared port before it is opened.
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;

        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            if (!port.IsOpen) return;
            int length = port.BytesToRead;
            byte[] msgByte = new byte[length];
            port.Read(msgByte, 0, length);
            string msg1 = Util.ByteArrayToHexString(msgByte).Trim();
            GlobalData.DisplayData(msg1);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(msg1));
            // Every chunk is acknowledged with ACK, whatever it contains.
            SendACK();
            msg = msg.Trim() + " " + msg1.Trim();
            msg = msg.Trim();
            // The buffer survives only if it begins with ENQ or with the pair 3C 21; anything else
            // is dropped.
            if (!msg.StartsWith("05") && !msg.StartsWith("3C 21"))
            {
                msg = "";
            }
            if (msg.StartsWith("05") && msg.EndsWith("04"))
            {
                Insert(msg);
            }
            // A buffer that begins and ends with 3C 21 is passed on, and a single chunk that does
            // both is passed on at once.
            if (msg.StartsWith("3C 21") && msg.EndsWith("3C 21"))
            {
                Insert(msg);
            }
        }
        catch (Exception ex)
        {
            DataLog log = new DataLog();
            log.strPrefix = "Exception";
            log.GeneralLog(ex.Message);
        }
    }
    public void Insert(string Data)
    {
        // Cleared first, so the next chunk starts a fresh buffer.
        msg = "";
        try
        {
            Data = Util.HexString2Ascii(Data.Trim());
            string[] strLIS = Data.Split('\n');
            string Assay = "";
            string AssayNo = "";
            string Reading = "";
            Mac_Observation objMac = new Mac_Observation();
            for (int i = 0; i < strLIS.Length-1; i++)
            {
                if (strLIS[i].Contains("<smpinfo>"))
                {
                    int j = i;
                    // After splitting on '<', the fifth piece minus "v>" is the value, so for a
                    // line such as <p><n>ID</n><v>123</v></p> the sample id is "123".
                    Assay = strLIS[++j].Split('<')[4].Replace("v>", "").Trim();
                    i = j;
                }
                if (strLIS[i].Contains("<smpresults>"))
                {
                    for (int j = i = i + 1; j < strLIS.Length; j++)
                    {
                        // Result lines stop at the first line with fewer than five '<' pieces; the
                        // third piece minus "n>" is the assay and the fifth minus "v>" is the
                        // reading.
                        if (strLIS[j].Split('<').Length < 5)
                            break;
                        AssayNo = strLIS[j].Split('<')[2].Replace("n>", "").Trim();
                        Reading = strLIS[j].Split('<')[4].Replace("v>", "").Trim();                        
                        objMac.LabNo = Assay;
                        objMac.Machine = Machine;
                        objMac.Param = Machine + "_" + AssayNo;
                        objMac.Suffix = "";
                        objMac.Reading = Reading;
                        objMac.AddRecord();
                    }
                }               
            }
            // Rows collected for all results are written together in one call.
            if (objMac.dtRecord.Rows.Count > 0)
                objMac.Insert();
        }
        catch (Exception)
        {
            DataLog log = new DataLog();
            log.strPrefix = "_Exception";
            log.GeneralLog(msg);
        }
    }
       
    void SendACK()
    {
        byte[] arrMsgSend = Util.HexStringToByteArray("06");
        port.Write(arrMsgSend, 0, arrMsgSend.Length);
    }    
}
