/*
 * Runs a serial exchange with an analyser. port_DataReceived builds frames in msg, logs each
 * complete frame as hex and as text, and answers 06 to every chunk it reads, whether or not a
 * frame is complete. Frames starting 02 44 20 or 02 44 48 go to Insert and 02 52 20 to sendOrder;
 * the handler's catch blocks display any exception from them. Insert names each result through
 * Validation5800, which appends _NA when the block holds a listed flag character. Orders keep
 * sendMsg and isTransfer so a 15 reply resends the order and a 06 reply ends it with SE.
 */
using DataServer;
using System;
using System.Data;
using System.IO.Ports;
using System.Text.RegularExpressions;

using System.Windows.Forms;

public class AU5800
{

    SerialPort port = new SerialPort();
    /// <summary>
    /// Hex text of the frame being assembled across reads; emptied when it does not begin with 02
    /// and after a complete frame is handled.
    /// </summary>
    string msg = "";
    string Machine = "";
    /// <summary>
    /// True from building an order until a 06 reply; while set, a lone 15 or 06 chunk is read as
    /// the reply.
    /// </summary>
    bool isTransfer = false;
    string sendMsg = "";

    /// <summary>
    /// Must run before data is expected: it reads the Machine setting and attaches the handler to
    /// the port GlobalData opens.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
    }

    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);

            string data = Util.ByteArrayToHexString(buffer).Trim();
            GlobalData.DisplayData(data);
            // Appending and trimming keeps single spaces between hex tokens so frame prefixes
            // match as text.
            msg = msg.Trim() + " " + data.Trim();
            msg = msg.Trim();
            if (!(msg.StartsWith("02")))
            {
                msg = "";
            }
            // The reply test looks at this chunk only, so 15 or 06 must arrive in its own read.
            if (isTransfer)
            {
                if (data == "15")
                {
                    msg = "";
                    if (sendMsg != "")
                    {
                        byte[] toSend = Util.HexStringToByteArray("02 " + Util.ConvertToHex(sendMsg) + " 03");
                        port.Write(toSend, 0, toSend.Length);
                        return;
                    }
                }
                else if (data == "06")
                {
                    byte[] toSend = Util.HexStringToByteArray("02 " + Util.ConvertToHex("SE") + " 03");
                    port.Write(toSend, 0, toSend.Length);
                    isTransfer = false;
                    return;
                }
            }
            // Only complete frames are logged, under the hexdata prefix, and shown as text.
            if (msg.StartsWith("02") && msg.EndsWith("03"))
            {
                DataLog DL = new DataLog();
                DL.strPrefix = "hexdata";
                DL.GeneralLog(msg);
                DL.GeneralLog(Util.HexString2Ascii(msg));

                GlobalData.DisplayDataReading(Util.HexString2Ascii(msg));
                // 02 44 20 and 02 44 48 frames both carry results and follow the same path.
                if (msg.StartsWith("02 44 20") && msg.EndsWith("03"))
                {
                    SendACK();
                    try
                    {
                        Insert(msg);
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayDataReading(ex.Message);
                    }
                }
                else if (msg.StartsWith("02 44 48") && msg.EndsWith("03"))
                {
                    SendACK();
                    try
                    {
                        Insert(msg);
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayDataReading(ex.Message);
                    }
                }
                else if (msg.StartsWith("02 52 20") && msg.EndsWith("03"))
                {
                    SendACK();
                    try
                    {
                        sendOrder(msg);
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayDataReading(ex.Message);
                    }
                }
                else
                {
                    msg = "";
                    // Unrecognised complete frames are still acknowledged, then dropped.
                    SendACK();
                }
            }
            else
            {
                // Partial chunks are acknowledged too, so a 06 is sent before the frame is
                // complete.
                SendACK();
            }

        }
    }

    /// <summary>
    /// Records of any length are parsed: above 64 characters results start at 64, otherwise at 38.
    /// A record under 38 characters throws, so the caller displays the error and none of that
    /// call's rows are written.
    /// </summary>
    public void Insert(string Data)
    {
        msg = "";
        Data = Data.Replace("02 44 42 03", "").Replace("02 44 45 03", "").Trim();
        string[] strarray = Regex.Split(Data, "03");

        Data = "";
        Mac_Observation observationT = new Mac_Observation();
        observationT.Machine = Machine;

        for (int i = 0; i < strarray.Length - 1; i++)
        {
            Data = strarray[i].Replace("02", "").Trim();
            Data = Util.HexString2Ascii(Data);
            if (Data.Length > 64)
            {
                string labno = Data.Substring(13, 20).Trim();
                observationT.LabNo = labno;

                string rdata = Data.Substring(64);

                // Results are 11-character blocks; a trailing block shorter than 11 characters is
                // skipped.
                for (int j = 11, k = 0; k < rdata.Length; k += j)
                {
                    if (k + j <= rdata.Length)
                    {

                        string sResult = rdata.Substring(k, j);
                        // A flagged result keeps its reading but is filed under a parameter name
                        // ending in _NA.
                        observationT.Param = Validation5800(sResult,labno);
                        // Any r in the 6-character reading is removed along with whitespace.
                        observationT.Reading = Regex.Replace(sResult.Substring(3, 6).Replace("r","").Trim(), @"\s", "");
                        observationT.AddRecord();

                    }
                }
            }
            else
            {
                string labno = Data.Substring(13, 20).Trim();
                observationT.LabNo = labno;

                string rdata = Data.Substring(38);

                for (int j = 11, k = 0; k < rdata.Length; k += j)
                {
                    if (k + j <= rdata.Length)
                    {
                        string sResult = rdata.Substring(k, j);
                        observationT.Param =  Validation5800(sResult,labno);
                        observationT.Reading = Regex.Replace(sResult.Substring(3, 6).Replace("r", "").Trim(), @"\s", "");
                        observationT.AddRecord();
                    }
                }
            }
        }
        if (observationT.dtRecord.Rows.Count > 0)
        {
            observationT.Insert();
        }
    }
    /// <summary>
    /// Has no catch of its own; any failure, including a request under 13 characters, reaches the
    /// catch in port_DataReceived.
    /// </summary>
    void sendOrder(string Data)
    {
        string uVal = "";
        Data = Data.Replace("02", "").Replace("03", "").Trim();
        Data = Util.HexString2Ascii(Data);
        msg = "";
        // sID is trimmed for the lookup and the U test; sID2 keeps its padding and goes into the
        // order unchanged.
        string sID = Data.Substring(13).Trim();

        string sID2 = Data.Substring(13);
        // head13 is exactly 13 characters, so head13.Substring(13) adds nothing and the order
        // holds request characters 1–12 followed by sID2.
        string head13 = Data.Substring(0, 13);
        if (sID.EndsWith("U"))
        {
            uVal = "U";
        }
        else
        {
            uVal = " ";
        }
        DataTable dtT = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + sID.Replace("\\", "\\\\").Replace("'", "''") + "','') ");

        string assayNo = "";
        string Pname = "";
        string pId = "";
        int Age = 0;
        string sex = "";
        // Each row adds a left-padded 3-character assay number; name, gender and age come from the
        // last row, and with no rows age is 000.
        foreach (DataRow dr in dtT.Rows)
        {
            assayNo += dr["AssayNo"].ToString().PadLeft(3, ' ');
            Pname = dr["pname"].ToString();
            pId = dr["PatientID"].ToString();
            sex = dr["Gender"].ToString();
            if (sex == "Male")
            {
                sex = "M";
            }
            else if (sex == "Female")
            {
                sex = "F";
            }
            else
            {
                sex = " ";
            }
            string age = dr["Age"].ToString().Replace("-", ",");

            // Subtracting a yyyyMMdd birth value from today's and dividing by 10000 gives
            // completed years, e.g. a difference of 339999 gives 33.
            int iAge = Util.GetInt(dr["Age"].ToString().Replace("-", ""));
            Int32 iCurrent = Util.GetInt(DateTime.Now.ToString("yyyyMMdd"));
            Age = (iCurrent - iAge) / 10000;
        }
        // Set before the write so a 15 or 06 arriving right after it is handled as the reply.
        isTransfer = true;
        sendMsg = "S" + head13.Substring(1, 12).Replace("N", uVal) + head13.Substring(13) + sID2 + "    E" + sex + Age.ToString().PadLeft(3, '0') + "00" + Pname.PadRight(20, ' ') + assayNo;
        GlobalData.DisplayDataReading(sendMsg);
        byte[] b = Util.HexStringToByteArray("02 " + Util.ConvertToHex(sendMsg) + " 03");
        port.Write(b, 0, b.Length);
    }
    void SendACK()
    {
        byte[] b = Util.HexStringToByteArray("06");
        port.Write(b, 0, b.Length);
    }
    /// <summary>
    /// Logs each block with its lab number under Readingvalidationdata, then names the parameter
    /// from Machine and the trimmed 3-character code. All four branches give the same result: a
    /// block with any listed character or pair, matched case-sensitively anywhere in its 11
    /// characters, code and reading included, gets _NA appended. With Machine M, "001  12.5  "
    /// gives M_001 and "001  12.5 h" gives M_001_NA.
    /// </summary>
    string Validation5800(string result, string labNo)
    {
                DataLog DL = new DataLog();
        DL.strPrefix = "Readingvalidationdata";
        DL.GeneralLog(labNo + " :  " + result);
        string rval = null;
        if (result.Contains("!") || result.Contains("#") || result.Contains("$") || result.Contains("%") || result.Contains("&") || result.Contains("*") || result.Contains("/") || result.Contains("?") || result.Contains("@") || result.Contains("a") || result.Contains("B"))
        {
            rval = Machine + "_" + result.Substring(0, 3).Trim() + "_NA";
        }

        else if (result.Contains("fh") || result.Contains("fl") || result.Contains("Fx") || result.Contains("G") || result.Contains("Gx") || result.Contains("h") || result.Contains("i") || result.Contains("J") || result.Contains("K") || result.Contains("l"))
        {
            rval = Machine + "_" + result.Substring(0, 3).Trim() + "_NA";

        }
        else if (result.Contains("R") || result.Contains("T") || result.Contains("U") || result.Contains("u") || result.Contains("Va") || result.Contains("Wa") || result.Contains("Y") || result.Contains("y") || result.Contains("Z"))
        {
            rval = Machine + "_" + result.Substring(0, 3).Trim() + "_NA";

        }
        else if (result.Contains("(") || result.Contains("ba") || result.Contains("D") || result.Contains("E") || result.Contains("F"))
        {
            rval = Machine + "_" + result.Substring(0, 3).Trim() + "_NA";

        }
        else
        {
            rval = Machine + "_" + result.Substring(0, 3).Trim();

        }

        return rval;
    }
}
