/*
 * Receives analyser reports over the shared serial port as hex text, acknowledges each chunk and
 * converts each complete report into observation records. load opens the port through GlobalData
 * and attaches port_DataReceived, which accumulates chunks in msg and calls Insert once a
 * length-and-marker test passes. Insert decodes the text into lines and reads the patient ID, the
 * date and the analyte readings. It cuts each reading out by deleting labels and units rather than
 * by fixed offsets. pH lines are gated on the position of an ANALYZE SAMPLE line, which is kept in
 * the field kk across calls.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Text.RegularExpressions;

public class ST200PRO_2
{

    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    Mac_Observation objObs = new Mac_Observation();
    DataLog dlMsgLog = new DataLog();

    /// <summary>
    /// Index of the ANALYZE SAMPLE line in the message being parsed. It is only assigned when such
    /// a line is found, so until then it keeps the value left by an earlier message, or 0 at first.
    /// </summary>
    int kk;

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

        // An ACK byte goes back after every chunk, before the completion tests, whether or not the
        // message is complete.
        SendACK();

        msg = msg.Trim() + " " + strData.Trim();
        // Every FF pair is removed from the whole accumulated text on each chunk, so those bytes
        // never count toward the length tests or reach Insert.
        msg = msg.Replace("FF", "").Trim();
        DataLog dg = new DataLog();
        dg.strPrefix = "insertsection";

        // Lengths are measured in hex text at about three characters per byte: 1500 characters is
        // roughly 500 bytes, and 1000 about 333.
        if (msg.EndsWith("1B 00 20 0A") && msg.Length > 1500)
        {
            dg.GeneralLog("msg.EndsWith(20 0A) ) => " + msg.Length.ToString()+"\n");
            dg.GeneralLog(msg.ToString());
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
    /// Records from one message are inserted together at the end. Any exception from the parsing
    /// below is logged under the EXception prefix and drops the whole message.
    /// </summary>
    public void Insert(string Data)
    {
        msg = "";

        StringBuilder sb = new StringBuilder();
        sb.Append("53 61 6D ");
        sb.Append("70 6C 65 20 74 65 73 74 3A 20 32 37 0A 1B 00 44 61 74 65 20 1B 00 20 74 69 6D 65 3A 20 32 30 31 37 2D 31 32 2D 31 34 20 31 31 3A 30 ");
        sb.Append("35 3A 34 39 0A 1B 00 ");
        sb.Append("1B ");
        sb.Append("00 20 2D 20 2D 20 2D 20 2D 20 ");
        sb.Append("2D 20 2D 20 2D 20 2D 20 2D 20 ");
        sb.Append("2D 20 2D 20 2D 20 ");
        sb.Append("2D 20 2D 20 0A 50 61 74 69 65 6E 74 20 ");
        sb.Append("49 44 20 3A 20 46 31 31 32 35 33 34 36 0A 1B " );
        sb.Append("00 4E 61 6D 65 20 20 20 20 20 20 20 3A 20 0A 1B 00 4F 70 65 72 61 74 ");
        sb.Append("6F 72 20 49 44 3A 20 0A ");
        sb.Append("1B 00 53 61 6D 70 6C 65 20 4E 6F 20 20 3A 20 0A 1B 00 4E 61 20 20 20 3D 1B 20 20 ");
        sb.Append("31 34 33 2E 34 1B 00 20 6D 6D 6F 6C 2F 4C 20 ");
        sb.Append("0A 1B 00 4B 20 20 20 20 3D 1B 20 20 32 2E 39 37 1B 00 20 6D 6D 6F ");
        sb.Append("6C 2F 4C 20 0A 1B 00 69 43 61 20 20 3D 1B 20 20 4E 41 1B ");
        sb.Append("00 20 6D 6D 6F 6C 2F 4C 20 0A 1B 00 4C 69 20 20 ");
        sb.Append("20 3D 1B 20 20 4E 41 1B ");
        sb.Append("00 20 6D 6D 6F 6C 2F "); 
        sb.Append("4C 20 0A 1B 00 70 48 20 20 20 3D 1B 20 20 4E 41 0A 1B 00 43 6C 20 20 20 3D 1B 20 20 ");
        sb.Append("39 39 2E 32 1B 00 20 6D 6D 6F 6C 2F 4C 20 0A 1B 00 1B ");
        sb.Append("00 20 0A 1B 00 20 5F 20 ");
        sb.Append("5F 20 5F 20 5F 20 5F 20 5F 20 5F 20 5F "); 
        sb.Append("20 5F 20 5F 20 5F 20 5F 20 5F 20 5F 20 0A "); 
        sb.Append("1B 00 20 0A ");
        string sample = sb.ToString();

        try
        {
            // Removes the 1B, 21 and FF pairs before decoding; 00 bytes decode to \0 and are
            // deleted right after.
            Data = Data.Replace("1B", "").Replace("21", "").Replace("FF", "").Trim();
            Data = Util.HexString2Ascii(Data.Trim());
            Data = Data.Replace("\0", "");
            Mac_Observation objObs = new Mac_Observation();
            string labNo = "";
            string TestCode = "";
            string TestResult = "";
            string[] strRetResult = Data.Split('\n');

            DataLog dlMsgLog = new DataLog();
            for (int iRetRow = 0; iRetRow < strRetResult.Length - 1; iRetRow++)
            {
                dlMsgLog.strPrefix = "St200";
                dlMsgLog.GeneralLog(iRetRow +" => "+ strRetResult[iRetRow].ToString());
            }

            String entDate = "";
            
            // Stops before the last element of the split, which is the text after the final
            // newline; a last line without a newline is therefore not parsed.
            for (int iRetRow = 0; iRetRow < strRetResult.Length - 1; iRetRow++)
            {
                if (strRetResult[iRetRow].Contains("ANALYZE SAMPLE"))
                {
                    kk = iRetRow;
                }

                if (strRetResult[iRetRow].Contains("Date  time: "))
                {
                    try
                    {
                        entDate = strRetResult[iRetRow].Replace("Date  time: ", "").Trim();
                        entDate = Convert.ToDateTime(entDate).ToString("yyyyMMddHHmmss");
                        if (string.IsNullOrEmpty(entDate))
                            entDate = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayData(ex.Message);
                        entDate = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                }
                objObs.dtentry = entDate;

                if (strRetResult[iRetRow].Contains("Patient ID :"))
                {
                    // The label has no special regex characters, so it splits as plain text, and
                    // element 1 is everything after it. Example: "Patient ID : 123" gives "" and "
                    // 123", so labNo is "123".
                    string[] strSplits =
                   Regex.Split(strRetResult[iRetRow],
                               "Patient ID :");

                    labNo = strSplits[1].Trim();
                }

                // The reading is found by deleting text rather than by position. Example: "Na  =
                // 140.0 mmol/L " loses =, then "mmol/L ", then every "Na", then any "mm", leaving
                // "140.0" after Trim.
                if (strRetResult[iRetRow].StartsWith("Na") && strRetResult[iRetRow].Contains("mmol/L"))
                {
                    TestCode = strRetResult[iRetRow].Split(' ')[0].Replace("\0", "").Trim();
                    TestResult = strRetResult[iRetRow].Replace("\0", "").Replace("=", "").Replace("mmol/L ", "").Replace(TestCode,"").Replace("mm","").Trim();
                    objObs.LabNo = labNo;
                    objObs.Param = Machine + "_" + TestCode;
                    objObs.Machine = Machine;
                    objObs.Reading = TestResult;
                }

                if (strRetResult[iRetRow].StartsWith("K") && strRetResult[iRetRow].Contains("mmol/L"))
                {
                    TestCode = strRetResult[iRetRow].Split(' ')[0].Replace("\0", "").Trim();
                    TestResult = strRetResult[iRetRow].Replace("\0", "").Replace("=", "").Replace("mmol/L ", "").Replace(TestCode,"").Replace("mm","").Trim();
                    objObs.LabNo = labNo;
                    objObs.Param = Machine + "_" + TestCode;
                    objObs.Machine = Machine;
                    objObs.Reading = TestResult;
                }

                if (strRetResult[iRetRow].StartsWith("iCa") && strRetResult[iRetRow].Contains("mmol/L"))
                {
                    TestCode = strRetResult[iRetRow].Split(' ')[0].Replace("\0", "").Replace("=", "").Trim();
                    TestResult = strRetResult[iRetRow].Replace("\0", "").Replace("=", "").Replace("mmol/L ", "").Replace("mg/dL", "").Replace(TestCode,"").Replace("mm","").Trim();
                    objObs.LabNo = labNo;
                    objObs.Param = Machine + "_" + TestCode;
                    objObs.Machine = Machine;
                    objObs.Reading = TestResult;
                }

                if (strRetResult[iRetRow].StartsWith("Li") && strRetResult[iRetRow].Contains("mmol/L"))
                {
                    TestCode = strRetResult[iRetRow].Split(' ')[0].Replace("\0", "").Replace("=", "").Trim();
                    TestResult = strRetResult[iRetRow].Replace("\0", "").Replace("=", "").Replace("mmol/L ", "").Replace("mg/dL", "").Replace(TestCode,"").Replace("mm","").Trim();
                    objObs.LabNo = labNo;
                    objObs.Param = Machine + "_" + TestCode;
                    objObs.Machine = Machine;
                    objObs.Reading = TestResult;
                }

                // pH lines need no unit. They are accepted only when their index is above kk at
                // that point in the loop. kk is updated during this same pass, so rows before the
                // ANALYZE SAMPLE line are compared with the value from an earlier message, or 0.
                if (strRetResult[iRetRow].StartsWith("pH") && iRetRow > kk)
                {
                    TestCode = strRetResult[iRetRow].Split(' ')[0].Replace("\0", "").Replace("=", "").Trim();
                    TestResult = strRetResult[iRetRow].Replace("\0", "").Replace("=", "").Replace("mmol/L ", "").Replace("mg/dL", "").Replace(TestCode,"").Replace("mm","").Trim();
                    objObs.LabNo = labNo;
                    objObs.Param = Machine + "_" + TestCode;
                    objObs.Machine = Machine;
                    objObs.Reading = TestResult;
                }
                
                if (strRetResult[iRetRow].StartsWith("Cl") && strRetResult[iRetRow].Contains("mmol/L"))
                {
                    TestCode = strRetResult[iRetRow].Split(' ')[0].Replace("i", "").Replace("\0", "").Replace("=", "").Trim();
                    TestResult = strRetResult[iRetRow].Replace("\0", "").Replace("=", "").Replace("mmol/L ", "").Replace(TestCode,"").Replace("mm","").Trim();
                    objObs.LabNo = labNo.Trim();
                    objObs.Param = Machine + "_" + TestCode.Trim();
                    objObs.Machine = Machine.Trim();
                    objObs.Reading = TestResult.Trim();
                }

                // Param is cleared after each record, so the unchanged Reading is not added again
                // on the following rows.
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
                objObs.dtRecord.Clear();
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
