/*
 * Collects serial bytes as a hex string, keeping them only while they start with, or could still
 * grow into, the 21 30 30 30 61 prefix, and treats the buffer as complete once a test near its end
 * finds 68. The buffer is then split at every occurrence of that prefix, and each part goes to
 * Insert. Insert reads a lab number line and result lines and stores them through Mac_Observation.
 * load must run first to open the shared port and attach the handler.
 */
using System;
using System.Linq;
using System.Data;
using System.IO.Ports;

public class Vitros250_rentelor
{
    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    string msg = "";
    string Machine = "";
    /// <summary>
    /// Reading and Param are fields, so their values carry over between lines and between calls to
    /// Insert.
    /// </summary>
    public string Reading = "";
    public string Param = "";
   
    Mac_Observation objMac = new Mac_Observation();
    
    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
       
                if (port.IsOpen)
                {
                    int k = port.BytesToRead;
                    byte[] d = new byte[k];
                    port.Read(d, 0, k);

                    string s = Util.ByteArrayToHexString(d).Trim();

                    GlobalData.DisplayData(s);
                    GlobalData.DisplayDataReading(Util.HexString2Ascii(s));

                    msg = msg.Trim() + " " + s.Trim();
                    msg = msg.Trim();

                    // Anything that neither starts with this prefix nor could be the start of it is
                    // treated as noise and the buffer is dropped.
                    if (!msg.StartsWith("21 30 30 30 61") && !"21 30 30 30 61".StartsWith(msg)) msg = "";

                    // abc is the offset of the two hex characters tested below: for a 40-character
                    // buffer it is 14, and for 26 or fewer characters it stays 0.
                    int abc = 0;
                    if (msg.Length > 26)
                        abc = msg.Length - 26;

                    if ((msg.StartsWith("21 30 30 30 61") && (msg.Substring(abc, 2) == "68")))
                    {
                        // A carriage return goes before each prefix so the split yields one part
                        // per record; the empty part in front of the first is skipped.
                        msg = msg.Replace("21 30 30 30 61", "\r21 30 30 30 61");

                        string[] array = msg.Split('\r');
                        foreach (var str in array)
                        {
                            if (!string.IsNullOrEmpty(str)) Insert(str);
                        }
                    }
                }
        }
        catch (Exception ex)
        {
            DataLog objDataLog = new DataLog();
            objDataLog.strPrefix = "Exception";
            objDataLog.GeneralLog(ex.Message);
        }
    }
    bool validateMsg(string p)
    {
        p = Util.HexString2Ascii(p);
        p = p.Replace('\n', ' ');
        string[] strArr = p.Split('\r');

        for (int i = 0; i < strArr.Length; i++)
        {
            if (strArr[i].Trim().Length > 4)
            {
                if (strArr[i].Trim().Substring(4, 1) == "h")
                {
                    return true;
                }
            }
        }
        return false;
    }

    public void Insert(string Data)
    {
        msg = "";
        Data = Data.Replace("0D", "").Replace("21", "");
        Data = Util.HexString2Ascii(Data.Trim());

        try
        {
            string[] all = Data.Split('\n');
            string LabNo = "";
            Mac_Observation objMac = new Mac_Observation();
            // The last two pieces of the split are never read; a line holding FF01.000 sets the
            // lab number from characters 28-37 and moves i on to the next line.
            for (int i = 0; i < all.Length - 2; i++)
            {
                if (all[i].Contains("FF01.000"))
                {
                    LabNo = all[i].Substring(28, 10).Trim();
                    i++;
                }
                if (all[i].Contains("/"))
                {
                    // Param is characters 4-8 and Reading characters 8-15 of a line with a slash;
                    // the two ranges share character 8.
                    Param = all[i].Substring(4, 5).TrimEnd(' ');
                    Reading = all[i].Substring(8, 8).TrimStart(' ').TrimEnd(' ');
                }
               
                if (Reading.EndsWith("."))
                    Reading = Reading.TrimEnd('.');
                // A reading of 99999.99 is not stored, and Param is cleared after each stored row
                // so a later line without a slash does not store the same result again.
                if (Reading != "99999.99" && Param != "")
                {

                    objMac.LabNo = LabNo;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + Param;
                    objMac.Suffix = "";
                    objMac.Reading = Reading;
                    objMac.AddRecord();
                    Param = "";
                }

            }

            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();

            }

        }
        catch (Exception ex)
        {
            DataLog objDataLog = new DataLog();
            objDataLog.strPrefix = "Exception";
            objDataLog.GeneralLog(ex.Message);
        }

    }
  
    private void SendACK()
    {
        byte[] cmd = Util.HexStringToByteArray("06");
        port.Write(cmd, 0, cmd.Length);
    }
}
