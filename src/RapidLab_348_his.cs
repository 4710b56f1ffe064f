/*
 * Receives reports from the shared serial port, writes one byte back per chunk and stores the
 * readings. Chunks are joined as hex text in msg and handed to Insert once the header and the
 * five-byte trailer are present. Insert finds the lab number by searching for the patient-ID or
 * Level line. It then parses result rows into a code and a value, and saves them in one batch.
 */
using System;
using System.Data;
using System.IO.Ports;
using System.Text.RegularExpressions;

public class RapidLab_348_his
{
    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    string msg = "";

    string Machine = "";
    public void load()
    {

        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);


    }
    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;
        int i = port.BytesToRead;
        byte[] arb = new byte[i];
        port.Read(arb, 0, i);

        string st = Util.ByteArrayToHexString(arb).Trim();

        GlobalData.DisplayData(st);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(st));

        // Sent after every chunk, before the buffer is checked.
        SendACK();

        msg = msg.Trim() + " " + st.Trim();
        msg = msg.Trim();
        // The header checked for resetting is shorter than the one checked for completion. A
        // buffer is kept as long as it begins with the shorter prefix (or a leading part of it).
        if (!msg.StartsWith("2D 2D 2D 20 53 69 65") && !"2D 2D 2D 20 53 69 65".StartsWith(msg))
            msg = "";
        // A buffer that passes the shorter prefix test but lacks the longer header or the trailer
        // stays in msg and waits for more data.
        if (msg.StartsWith("2D 2D 2D 20 53 69 65 6D") && msg.EndsWith("0D 0A 0A 0A 0A"))
        {
            Insert(msg);
        }
    }

    public void Insert(string Data)
    {
        // Clearing first means the next chunk starts a new buffer even when parsing below fails.
        msg = "";
        try
        {
            Data = Util.HexString2Ascii(Data);
            string[] rec_data = Regex.Split(Data, "\r\n");

            string _Labno = "";
            string _TestCode = "";
            string _result = "";

            Mac_Observation objMac = new Mac_Observation();
            // Starts true; a Reference line turns it off and a Calculated Data line turns it on
            // again.
            bool _Is10_2 = true;
            // The last four lines are never scanned, and a report with four or fewer lines runs no
            // iterations.
            for (int i = 0; i < rec_data.Length - 4; i++)
            {
                // _Labno stays empty until this line is found, so no row before it is parsed.
                if (rec_data[i].StartsWith("Patient  ID"))
                {
                    _Labno = rec_data[i].Replace("Patient  ID", "").Trim();
                    // After the ID or "Level" line, scanning resumes at line 9, where the results
                    // begin, or at the next line if that is later.
                    if (i < 8) i = 8;
                    else continue;
                }

                if (rec_data[i].StartsWith("Level"))
                {
                    // A Level line uses the whole line text as the lab number.
                    _Labno = rec_data[i];
                    if (i < 8) i = 8;
                    else continue;
                }

                if (rec_data[i].Contains("Reference"))
                {
                    _Is10_2 = false;
                }
                if (rec_data[i].Contains("Calculated Data"))
                {
                    _Is10_2 = true;
                }


                // For example, a line of two letters padded to 11 characters and followed by
                // "12.3^  x" gives the code of those letters and the reading "12.3".
                if (!string.IsNullOrEmpty(_Labno) && rec_data[i].Length > 15 & _Is10_2)
                {
                    string temp = "";
                    _TestCode = rec_data[i].Substring(0, 10).Trim();

                    temp = rec_data[i].Trim().Substring(11).Trim();

                    if (!string.IsNullOrEmpty(temp))
                    {
                        _result = temp.Split(' ')[0].Replace("^", "").Replace("v", "").Trim();
                        objMac.LabNo = _Labno;
                        objMac.Param = Machine + "_" + _TestCode;
                        objMac.Machine = Machine;

                    }

                    if (i == 13 && rec_data[22].Contains("Calculated Data"))
                        i = 22;

                    if (i == 13 && rec_data[21].Contains("Calculated Data"))
                        i = 21;

                    if (i == 13 && rec_data[23].Contains("Calculated Data"))
                        i = 23;

                    // A --.-- value becomes an empty reading and is not added.
                    if (_result != "--.--") objMac.Reading = _result; else objMac.Reading = "";
                    objMac.Suffix = "";
                    if (objMac.Reading != "")
                        objMac.AddRecord();
                }
            }

            if (objMac.dtRecord.Rows.Count > 0)
                objMac.Insert();

        }
        catch (Exception ex)
        {
            DataLog dl = new DataLog();
            // Logs the innermost exception's message; rows parsed before the failure are not
            // saved.
            dl.GeneralLog(ex.GetBaseException().Message);
        }
    }

    private void SendACK()
    {
        byte[] arb = Util.HexStringToByteArray("06");
        port.Write(arb, 0, arb.Length);
    }
}
