using System;
using System.Linq;
using System.IO.Ports;
using System.Data;

public class LH750
{
    /// <summary>
    /// Replaced in load by the shared GlobalData.comPort.
    /// </summary>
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
        // Machine is read before the handler is attached, so it is already set when any data
        // arrives.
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
        string strBuff = Util.ByteArrayToHexString(buffer).Trim();
        DataLog dl = new DataLog();
        dl.strPrefix = "RECEIVE";
        dl.GeneralLog(strBuff + "->");
        GlobalData.DisplayData(strBuff);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(strBuff));
        // Joining with one space keeps msg a run of two-character hex tokens that the checks below
        // rely on.
        msg = msg.Trim() + " " + strBuff.Trim();
        msg = msg.Trim();
        

        // A buffer that does not start with 30 is dropped.
        if (!msg.StartsWith("30")) msg = "";
        if (msg.StartsWith("30") && msg.EndsWith("03"))
        {
                dl.strPrefix = "";
                dl.GeneralLog(msg + "->Lenght:"+msg.Length);
            // A report ending in 03 is handed on only above 1800 characters. For n tokens joined
            // by spaces (3n-1 characters), that is at least 601 bytes; a shorter one keeps
            // accumulating.
            if (msg.Length > 1800)
            {
                string newMsg = msg;
                // Cleared before Insert runs, so later data starts a new report.
                msg = "";
                Insert(newMsg);
            }
        }
    }

    public void Insert(string Data)
    {
        DataLog dl = new DataLog();
        dl.strPrefix = "Insert";
        dl.GeneralLog("->" + Data);
        string asciiData = Util.HexString2Ascii(Data);

        // Tokens 03, 02 and 46 are removed before conversion; because tokens are space-separated,
        // only whole bytes match.
        Data = Data.Replace("03", "").Replace("02", "").Replace("46", "");
        Data = Util.HexString2Ascii(Data);
        // CR is removed so lines split on LF alone.
        Data = Data.Replace("\r", "");
        string ID = "";
        string ID1 = "";

        string[] st = Data.Split('\n');
        
         try
        {
            string param = "";
            string reading = "";
            int offset = 0;
            int b3cnt = 0;
            int paramNo = 1;
            Mac_Observation objMac = new Mac_Observation();
            objMac.LabNo = ID;
            if (Data.Contains("DIFF"))
            {
                ID = st[16].ToString().Split(' ')[1].Trim();
                objMac.LabNo = ID;
            }
            else
            {
                ID = st[16].ToString().Split(' ')[1].Trim();
                objMac.LabNo = ID;
            }
            for (int i = 0; i <= st.Length - 1; i++)
            {
                if (st[i].StartsWith("WBC"))
                {


                    // Takes ten lines from the WBC line onward. Each line needs a space, or
                    // Split(' ')[1] throws and the whole report is dropped. The parameter number
                    // advances only when a reading is non-empty.
                    for (int j = i; j < i + 10; j++)
                    {
                        param = Machine + "_" + paramNo;
                        reading = st[j].ToString().Split(' ')[1].Trim();
                        // Readings longer than four characters are shortened. Parameter 5 is
                        // parsed whole if numeric. Other numeric readings keep their last four
                        // characters, so "0012.5" becomes "12.5" before Util.GetDecimal.
                        // Non-numeric readings keep their last four, except parameter 3, which
                        // loses every occurrence of its last five characters.
                        if (reading.Length > 4)
                        {
                            if (paramNo == 5 && Util.isNumeric(reading))
                            {
                                reading = Util.GetDecimal(reading).ToString();
                            }
                            else
                                if (Util.isNumeric(reading))
                                {
                                    reading = Util.GetDecimal(reading.Substring(reading.Length - 4).Trim()).ToString();
                                }
                                else
                                {
                                    if (paramNo == 3)
                                    {
                                        reading = reading.Replace(reading.Substring(reading.Length - 5).ToString(), "");
                                    }
                                    else
                                    {
                                        reading = reading.Substring(reading.Length - 4).ToString();
                                    }
                                }
                        }

                        objMac.Param = param;
                        objMac.Machine = Machine;
                        objMac.Reading = reading;
                        if (reading != "")
                        {
                            paramNo++;
                            objMac.AddRecord();
                        }
                    }
                }
                if (st[i].Contains("Y#"))
                {

                    // Takes thirteen lines from the Y# line, skipping offsets 5 and 6. A line with
                    // no space gives an empty reading, which uses up no number. Numbering
                    // continues from the WBC block, and running past the last line throws and
                    // drops the report.
                    for (int j = i; j < i + 13; j++)
                    {
                        if (j != i + 5 && j != i + 6)
                        {
                            param = Machine + "_" + (paramNo);
                            if (st[j].Contains(" ")) reading = st[j].ToString().Split(' ')[1]; else reading = "";
                            if (reading.Length > 4)
                            {
                                if (Util.isNumeric(reading))
                                    reading = Util.GetDecimal(reading.Substring(reading.Length - 4)).ToString();
                                else
                                    reading = reading.Substring(reading.Length - 4).ToString();
                            }

                            objMac.Param = param;
                            objMac.Machine = Machine;
                            objMac.Reading = reading;
                            if (reading != "")
                            {
                                paramNo++;
                                objMac.AddRecord();
                            }
                        }
                    }
                }
            }
            // All rows went into one Mac_Observation, so the report is stored by a single Insert,
            // and only if it produced at least one row.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }

        }
        catch (Exception ex)
        {
            // Any parsing failure is logged, and none of the report's rows are stored.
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
