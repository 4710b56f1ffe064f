/*
 * Collects hex text from an analyser between 05 and 04 and saves its result records through
 * Mac_Observation. Every read is acknowledged with 06 at once, whatever it contains, and the host
 * sends nothing else.
 */
using System;
using System.Linq;
using System.IO.Ports;

public class Cobas_B221
{
    
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    string LabNo = "";
    string Param = "";
    string Reading = "";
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
        if (port.IsOpen == false)
        {
            return;
        }
        int n = port.BytesToRead;
        byte[] buf = new byte[n];
        port.Read(buf, 0, n);
        string OutputHexData = Util.ByteArrayToHexString(buf).Trim(); //主执行出来的不是Ascii

        GlobalData.DisplayData(OutputHexData);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(OutputHexData));
        SendACK();
        msg = msg.Trim() + " " + OutputHexData.Trim();
        msg = msg.Trim();
        // Text is kept only while it starts with 05; a read that arrives with no message open is
        // dropped after being acknowledged.
        if (msg.StartsWith("05") == false)
        {
            msg = "";
        }

        if (msg.StartsWith("05") && msg.EndsWith("04"))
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
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            // Frame characters are not stripped here; the whole text is split on CR.
            string []temp = Data.Split('\r');            
            LabNo = "";
            Param = "";
            Reading = "";
            objObs = new Mac_Observation();
            // The loop skips the first two records and the last piece, taking the lab number and
            // results only from the records in between.
            for (int i = 2; i < temp.Length - 1; i++)                
            {
                if (temp[i].Contains("P|"))
                {
                    // The lab number is the fourth field of a line containing P|.
                    LabNo = temp[i].Split('|')[3].Trim();
                }
                // Requiring the first field to end in R excludes lines that merely contain R|
                // later on, and still matches a first field with extra characters in front.
                if (temp[i].Contains("R|") && temp[i].Split('|')[0].EndsWith("R"))
                {
                    Param = temp[i].Split('|')[2].Split('^')[3];
                    Reading = temp[i].Split('|')[3];
                    objObs.LabNo = LabNo;
                    objObs.Machine = Machine;
                    objObs.Suffix = "";
                    objObs.Param = Machine+"_" + Param;
                    objObs.Reading =  Reading;
                    // A result is kept only once a lab number has been read and the reading is not
                    // empty.
                    if (LabNo != "")
                    {
                        if (objObs.Reading != "")
                            objObs.AddRecord();                        
                    }
                }
            }
            if ( objObs.dtRecord.Rows.Count > 0)
                   objObs.Insert();
        }
        catch (Exception ex)
        {
            new DataLog() { strPrefix = "Error" }.GeneralLog(ex.ToString());
        }
    }
    private void SendACK()
    {
        byte[] data = Util.HexStringToByteArray("06");
        port.Write(data, 0, data.Length);
    }
}
