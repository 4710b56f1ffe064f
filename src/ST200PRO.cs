/*
 * Collects an analyser's serial output as hex text and turns each complete report into observation
 * records. load reads the machine name, opens the shared port through GlobalData and attaches
 * port_DataReceived. The handler appends each chunk to msg, and once the text passes a completion
 * test it hands msg to Insert. Insert decodes the text into ASCII lines and picks out the patient
 * ID, the date and the per-analyte readings. It passes them to Mac_Observation for one database
 * insert; msg is shared by the handler and Insert, and both clear it.
 */
using System;
using System.Linq;
using System.IO.Ports;

public class ST200PRO
{

    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    Mac_Observation objObs = new Mac_Observation();
    DataLog dlMsgLog = new DataLog();

 
    /// <summary>
    /// Must run before any data arrives, because it attaches the handler; the Machine value read
    /// here prefixes every Param that Insert builds.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    /// <summary>
    /// A report can span many chunks, so nothing is parsed until the accumulated msg passes one of
    /// the two completion tests below.
    /// </summary>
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
      
        // msg holds every chunk so far as hex pairs joined by single spaces, which is the form the
        // EndsWith and StartsWith tests compare against.
        msg = msg.Trim() + " " + strData.Trim();
        msg = msg.Trim();
        DataLog dg = new DataLog();
        dg.strPrefix = "insertsection";

        // Lengths count hex text at about three characters per byte, so 1500 characters is roughly
        // 500 bytes and 1000 about 333. A message starting with 53 is taken once it passes 1000
        // characters, even if its trailer has not arrived; any later bytes then start a new msg.
        if(msg.EndsWith("1B 00 20 0A") && msg.Length > 1500)
        {
            dg.GeneralLog("msg.EndsWith(20 0A) ) => " + msg.Length.ToString());
            dg.GeneralLog("\n" + msg.ToString());
            Insert(msg);
            msg = "";
        }
        else if (msg.StartsWith("53") && msg.Length > 1000)
        {
            dg.GeneralLog("msg.EndsWith(53) ) => " + msg.Length.ToString());
            dg.GeneralLog("\n" + msg.ToString());
            Insert(msg);
            msg = "";
        }
    }

    /// <summary>
    /// Any exception is logged and drops the whole message, including readings already gathered.
    /// One case is a line shorter than 12 characters reaching Substring(4, 8).
    /// </summary>
    public void Insert(string Data)
    {
        msg = "";
        try
        {
            // Every 1B and 21 pair is removed before decoding. The mmol/L replacement runs on hex
            // text, so the decoded lines still carry the unit, which the Na, K and Cl tests below
            // look for.
            Data = Data.Replace("1B", "").Replace("21", "");
            Data = Util.HexString2Ascii(Data.Trim().Replace("mmol/L", ""));
            Data = Data.Replace("\0", "");
            Mac_Observation objObs = new Mac_Observation();
            string labNo = "";
            string TestCode = "";
            string TestResult = "";
            string[] strRetResult = Data.Split('\n');

            DataLog dlMsgLog = new DataLog();
            // Both loops stop one element early. Text such as "a\nb\n" splits into a, b and an
            // empty string, and only a and b are read; a last line without a newline is never
            // read.
            for (int iRetRow = 0; iRetRow < strRetResult.Length - 1; iRetRow++)
            {
                dlMsgLog.strPrefix = "St200";
                dlMsgLog.GeneralLog(iRetRow + " => " + strRetResult[iRetRow].ToString());
            }

            String entDate = "";
            

            for (int iRetRow = 0; iRetRow < strRetResult.Length - 1; iRetRow++)
            {
                if (strRetResult[iRetRow].Contains("Patient ID :"))
                {
                    labNo = strRetResult[iRetRow].Replace("Patient ID :", "").Replace("\0", "").Trim();
                }
                if (strRetResult[iRetRow].Contains("Date  time: "))
                {
                    try
                    {
                        entDate = strRetResult[iRetRow].Replace("Date  time: ", "").Trim();
                        // Parsed with the current culture; text that cannot be parsed throws, and
                        // the local time now is used instead.
                        entDate = Convert.ToDateTime(entDate).ToString("yyyyMMddHHmmss");
                        if (string.IsNullOrEmpty(entDate))
                            entDate = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    catch(Exception ex)
                    {
                        GlobalData.DisplayData(ex.Message);
                        entDate = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                }
                // Set on every row, so whichever date has been parsed so far is the one current
                // when AddRecord runs.
                objObs.dtentry = entDate;

                // The reading is the 8 characters from index 4, with = and unit text removed.
                // Example: "Na  = 140.0 mmol/L" gives "= 140.0 " and then "140.0". TestCode is the
                // text before the first space, so Param becomes Machine + "_Na".
                if (strRetResult[iRetRow].StartsWith("Na") && strRetResult[iRetRow].Contains("mmol/L"))
                {
                    TestCode = strRetResult[iRetRow].Split(' ')[0].Replace("\0", "").Trim();
                    TestResult = strRetResult[iRetRow].Substring(4, 8).Replace("\0", "").Replace("=", "").Replace("mmol/L ", "").Trim();
                    objObs.LabNo = labNo;
                    objObs.Param = Machine+"_"+TestCode;
                    objObs.Machine = Machine;
                    objObs.Reading = TestResult;
                }

                if (strRetResult[iRetRow].StartsWith("K") && strRetResult[iRetRow].Contains("mmol/L"))
                {
                    TestCode = strRetResult[iRetRow].Split(' ')[0].Replace("\0", "").Trim();
                    TestResult = strRetResult[iRetRow].Substring(4, 8).Replace("\0", "").Replace("=", "").Replace("mmol/L ", "").Trim();
                    objObs.LabNo = labNo;
                    objObs.Param = Machine + "_" + TestCode;
                    objObs.Machine = Machine;
                    objObs.Reading = TestResult;
                }

                // For iCa, pH and Li, only lines without mV are taken.
                if (strRetResult[iRetRow].StartsWith("iCa") && !strRetResult[iRetRow].Contains("mV"))
                {
                    TestCode = strRetResult[iRetRow].Split(' ')[0].Replace("\0", "").Replace("=", "").Trim();
                    TestResult = strRetResult[iRetRow].Substring(4, 8).Replace("\0", "").Replace("=", "").Replace("mmol/L ", "").Replace("mg/dL", "").Trim();
                    objObs.LabNo = labNo;
                    objObs.Param = Machine + "_" + TestCode;
                    objObs.Machine = Machine;
                    objObs.Reading = TestResult;
                }

                if (strRetResult[iRetRow].StartsWith("pH") && !strRetResult[iRetRow].Contains("mV"))
                {
                    TestCode = strRetResult[iRetRow].Split(' ')[0].Replace("i", "").Replace("\0", "").Replace("=", "").Trim();
                    TestResult = strRetResult[iRetRow].Substring(4, 8).Replace("\0", "").Replace("=", "").Replace("mmol/L ", "").Replace("mg/dL", "").Trim();
                    objObs.LabNo = labNo;
                    objObs.Param = Machine + "_" + TestCode;
                    objObs.Machine = Machine;
                    objObs.Reading = TestResult;
                }

                if (strRetResult[iRetRow].StartsWith("Li") && !strRetResult[iRetRow].Contains("mV"))
                {
                    TestCode = strRetResult[iRetRow].Split(' ')[0].Replace("\0", "").Replace("=", "").Trim();
                    TestResult = strRetResult[iRetRow].Substring(4, 8).Replace("\0", "").Replace("=", "").Replace("mmol/L ", "").Replace("mg/dL", "").Trim();
                    objObs.LabNo = labNo;
                    objObs.Param = Machine + "_" + TestCode;
                    objObs.Machine = Machine;
                    objObs.Reading = TestResult;
                }
                if (strRetResult[iRetRow].StartsWith("Cl") && !strRetResult[iRetRow].Contains("mV"))
                {
                    TestCode = strRetResult[iRetRow].Split(' ')[0].Replace("i", "").Replace("\0", "").Replace("=", "").Trim();
                    TestResult = strRetResult[iRetRow].Substring(4, 8).Replace("\0", "").Replace("=", "").Replace("mmol/L ", "").Trim();
                    objObs.LabNo = labNo.Trim();
                    objObs.Param = Machine + "_" + TestCode.Trim();
                    objObs.Machine = Machine.Trim();
                    objObs.Reading = TestResult.Trim();
                }

                // Reading is kept from row to row, but Param is cleared after AddRecord, so the
                // same reading is not added again on the next row; only a new match sets Param
                // again.
                if (objObs.Param != "")
                {
                    if (objObs.Reading != "")
                    {
                        objObs.AddRecord();
                        objObs.Param = "";
                    }
                }
            }

            if (objObs.dtRecord.Rows.Count > 0)
            {
                objObs.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog dlMsgLog = new DataLog();
            dlMsgLog.strPrefix = "EXception";
            dlMsgLog.GeneralLog(ex.ToString());
        }
    }

    private void SendACK()
    {
        Byte[] sendBytes = Util.HexStringToByteArray("06");
        port.Write(sendBytes, 0, sendBytes.Length);
    }
}
