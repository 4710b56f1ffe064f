/*
 * Receives reports from the shared serial port and stores their readings, writing one byte back
 * after every chunk. port_DataReceived joins chunks as hex text in msg, drops anything that cannot
 * begin a report, and calls Insert once the header and trailer are both present. Insert clears
 * msg, splits the text into CR LF lines and saves the rows it parses in one batch.
 */
using System;
using System.Data;
using System.IO.Ports;
using System.Text.RegularExpressions;

public class RapidLab_348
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

        // A single byte is written back for every chunk, before the buffer is checked.
        SendACK();

        msg = msg.Trim() + " " + st.Trim();
        msg = msg.Trim();
        // msg is kept only while it starts with the header or is still a prefix of it; for
        // example, "2D 2D" is kept and "0A 2D" is cleared.
        if (!msg.StartsWith("2D 2D 2D 20 53") && !"2D 2D 2D 20 53".StartsWith(msg))
            msg = "";
        if (msg.StartsWith("2D 2D 2D 20 53") && msg.EndsWith("0A 0A 0A 0A"))
        {
            // msg is not cleared here; Insert clears it as its first step.
            Insert(msg);
        }
    }

    public void Insert(string Data)
    {
        msg = "";
        try
        {
            Data = Util.HexString2Ascii(Data);
            string[] rec_data = Regex.Split(Data, "\r\n");

            string _Labno = "";
            string _TestCode = "";
            string _result = "";

            Mac_Observation objMac = new Mac_Observation();
            // Starts true, so rows are read from the top until a Reference line turns it off and a
            // Calculated line turns it back on.
            bool _Is10_2 = true;


            _Labno = rec_data[5].Replace("Patient  ID ", "").Trim();

            for (int i = 3; i < rec_data.Length - 1; i++)
            {

                if (rec_data[i].StartsWith("Level"))
                {
                    _Labno = rec_data[i];
                    // After a "Level" line, scanning jumps ahead to line 9 (i becomes 8, then the
                    // loop increments it), or goes on at the next line if that is later.
                    if (i < 8) i = 8;
                    else continue;
                }

                if (rec_data[i].Contains("Reference"))
                {
                    _Is10_2 = false;
                }
                if (rec_data[i].Contains("Calculated"))
                {
                    _Is10_2 = true;
                }

                // & binds tighter than &&, so a line is parsed only when there is a lab number,
                // the line is over 15 characters and it lies inside a block.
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

                    if (i == 13 && rec_data[22].Contains("Calculated"))
                        i = 22;

                    if (i == 13 && rec_data[21].Contains("Calculated"))
                        i = 21;

                    if (i == 13 && rec_data[23].Contains("Calculated"))
                        i = 23;

                    // A --.-- value becomes an empty reading and is not added.
                    if (_result != "--.--") objMac.Reading = _result; else objMac.Reading = "";
                    
                    objMac.Suffix = "";
                    if (objMac.Reading != "")
                        objMac.AddRecord();

                }
            }

            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }

        }
        catch (Exception ex)
        {
            // Any failure is logged, and rows parsed so far are not saved.
            DataLog dl = new DataLog();
            dl.GeneralLog(ex.Message);
        }
    }

    private void SendACK()
    {
        byte[] arb = Util.HexStringToByteArray("06");
        port.Write(arb, 0, arb.Length);
    }
}
