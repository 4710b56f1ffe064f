using System;
using System.Linq;
using System.IO.Ports;
using System.Globalization;

public class LH750apollo
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    string sendData = "";
    bool isTransfer = false;
    int startIndex = 0;

    public string RacNo;
    public string Pos;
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
            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);
            string strBuff = Util.ByteArrayToHexString(buffer).Trim();
            DataLog dl = new DataLog();
            dl.strPrefix = "RECEIVE";
            dl.GeneralLog(strBuff + "->");
            GlobalData.DisplayData(strBuff);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(strBuff));
            msg = msg.Trim() + " " + strBuff.Trim();
            msg = msg.Trim();

            if (!msg.StartsWith("30"))
            {
                msg = "";
            }
            if (msg.StartsWith("30") && msg.EndsWith("03"))
            {
                dl.strPrefix = "";
                dl.GeneralLog(msg + "->Lenght:" + msg.Length);
                // With n tokens joined by spaces (3n-1 characters), more than 2000 characters
                // means at least 668 bytes.
                if (msg.Length > 2000)
                {
                    string newMsg = msg;
                    msg = "";
                    Insert(newMsg);
                }
            }
        }
    }

    public void Insert(string Data)
    {

        string asciiData = Util.HexString2Ascii(Data);

        Mac_Observation objMac = new Mac_Observation();

        // Drops the first six characters, which are the first two tokens and their spaces.
        Data = Data.Substring(6);
        // Removes the token runs 02 30 31 through 02 30 35 and every 0A and 2D token. Each pattern
        // ends in a space, so only whole tokens match.
        Data = Data.Replace("02 30 31 ", "").Replace("02 30 32 ", "").Replace("02 30 33 ", "").Replace("02 30 34 ", "").Replace("02 30 35 ", "").Replace("0A ", "").Replace("2D ", "");
        string[] data_exp = Data.Split(' ');
        Data = "";
        // Rebuilds the hex without its last two tokens. Each 03 is cut out together with the four
        // tokens before it: from "41 42 43 44 45 46 03" the last 14 characters go, leaving "41 42
        // ".
        for (int i = 0; i < data_exp.Length - 2; i++)
        {
            Data = Data + " " + data_exp[i];
            Data = Data.Trim();
            if (data_exp[i] == "03")
            {
                Data = Data.Substring(0, Data.Length - 14);
            }
        }

        Data = Util.HexString2Ascii(Data);

        string[] st = Data.Split('\r');

        try
        {
            objMac.LabNo = "";
            string dtEntry = null;
            // Lines before index 14 are not read.
            for (int i = 14; i <= st.Length - 1; i++)
            {

                
                if (st[i].Contains("DATE"))
                {
                    // The DATE value must be MM/dd/yy and becomes that day at midnight as
                    // yyyyMMddHHmmss. A value that does not parse throws and drops the report.
                    // Rows added before any DATE line carry a null dtentry.
                    dtEntry = DateTime.ParseExact(st[i].Replace("DATE", "").Trim(), "MM/dd/yy",
                System.Globalization.CultureInfo.InvariantCulture).ToString("yyyyMMddHHmmss");
                    if (string.IsNullOrEmpty(dtEntry)) dtEntry = DateTime.Now.ToString("yyyyMMddHHmmss"); 
                }
                
                // Lines containing ID1STATUS P are not taken as ID or WBC lines, but the Y# check
                // below still runs for them.
                if (!st[i].Contains("ID1STATUS P"))
                {
                    if (st[i].Contains("ID1 "))
                    {
                        // The lab number is the second word, set on objMac for the rows added
                        // after it.
                        string ID = st[i].ToString().Split(' ')[1].Trim();
                        objMac.LabNo = ID;
                    }

                    else
                        if (st[i].StartsWith("WBC"))
                        {
                            // Reads the ten lines from the WBC line onward. The first word is the
                            // parameter name, and a line without a space has no reading.
                            for (int j = i; j < i + 10 && j < st.Length; j++)
                            {
                                string Param = st[j].ToString().Split(' ')[0].Trim();
                                string reading = st[j].Contains(" ") ? st[j].ToString().Split(' ')[1].Trim() : "";
                                objMac.Param = Machine + "_" + Param;
                                objMac.Machine = Machine;
                                objMac.Reading = reading.Trim();
                                objMac.dtentry = dtEntry;
                                if (reading != "")
                                {
                                    objMac.AddRecord();
                                }
                            }
                        }
                }
                if (st[i].Contains("Y#"))
                {

                    // Takes fourteen lines from the Y# line, stopping at the end of the array;
                    // offsets 5 and 6 are skipped, as are lines of six characters or fewer.
                    for (int j = i; j < i + 14 && j < st.Length; j++)
                    {
                        if (j != i + 5 && j != i + 6 && st[j].Length > 6)
                        {
                            string Param = st[j].ToString().Split(' ')[0].Trim();
                            string reading;
                            if (st[j].Contains(" "))
                            {
                                reading = st[j].ToString().Split(' ')[1].Trim();
                            }
                            else
                            {
                                reading = "";
                            }
                            objMac.Param = Machine + "_" + Param;
                            objMac.Machine = Machine;
                            objMac.Reading = reading.Trim();
                            objMac.dtentry = dtEntry;
                            if (reading != "")
                            {
                                objMac.AddRecord();
                            }
                        }
                    }
                }
            }
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
                objMac.dtRecord.Clear();
            }

        }
        catch (Exception ex)
        {
            DataLog dlog = new DataLog();
            dlog.strPrefix = "ERROR";
            dlog.GeneralLog(ex.ToString());

        }

    }


    private void SendACK()
    {
        byte[] sendData = Util.HexStringToByteArray("06");
        port.Write(sendData, 0, sendData.Length);
    }
}
