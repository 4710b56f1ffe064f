/*
 * Reads a multi-line report from the shared serial port in chunks and stores its results as
 * observation records in one batch. load opens the port through GlobalData and attaches the
 * handler. port_DataReceived then acknowledges and buffers each chunk in msg as hex text, and
 * calls Insert when the buffer starts with the header bytes and ends with four 0A bytes. Insert
 * converts the buffer to text and reads the lab number and result lines.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Data;
using System.Data.SqlClient;

public class Avg
{
    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    string msg = "";
    String Machine = "";

    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

    }
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;
        int n = port.BytesToRead;
        byte[] buf = new byte[n];
        port.Read(buf, 0, n);

        string s = Util.ByteArrayToHexString(buf).Trim();
        GlobalData.DisplayData(s);

        GlobalData.DisplayDataReading(Util.HexString2Ascii(s));
        // Every chunk is acknowledged before the buffer check, whether or not it is kept.
        SendACK();

        msg = msg.Trim() + " " + s.Trim();
        msg = msg.Trim();


        // Any data not starting with the report header (or a leading part of it) is dropped, so a
        // partial report lost at its start is never parsed.
        if (!msg.StartsWith("2D 2D 2D 20 53") && !"2D 2D 2D 20 53".StartsWith(msg)) msg = "";
        if (msg.StartsWith("2D 2D 2D 20 53") && msg.EndsWith("0A 0A 0A 0A"))
        {
            Insert(msg);
        }
    }

 
    public void Insert(string Data)
    {
        // Clearing msg first means a report that throws during parsing is logged and not parsed
        // again.
        msg = "";
        try
        {
            Data = Util.HexString2Ascii(Data);

            string[] msgSplit = Regex.Split(Data, "\r\n");
            string strLabNo = "";
            string val = "";
            string lin = "";
            Mac_Observation objObservation = new Mac_Observation();
            bool Flg = true;
            // Parsing starts at line 3; the ID line moves t to 8 so the loop resumes at line 9, or
            // goes on at the next line if that is later.
            for (int t = 3; t < msgSplit.Length - 1; t++)
            {
                if (msgSplit[t].StartsWith("Operator ID"))
                {
                    strLabNo = msgSplit[t].Replace("Operator ID", "").Trim();
                    if (t < 8) t = 8;
                    else continue;
                }
                if (msgSplit[t].StartsWith("Level"))
                {
                    strLabNo = msgSplit[t];
                    if (t < 8) t = 8;
                    else continue;
                } if (msgSplit[t].Contains("Reference"))
                {
                    Flg = false;
                }
                if (msgSplit[t].Contains("Calculated"))
                {
                    Flg = true;
                }
                // Result lines must exceed 15 characters, follow a lab number, and lie outside a
                // section opened by Reference and closed by Calculated.
                if (!String.IsNullOrEmpty(strLabNo) && msgSplit[t].Length > 15 & Flg)
                {
                    string res = "";


                    lin = msgSplit[t].Substring(0, 10).Trim();
                    // For a line of AB, nine spaces and 12.0v mm, lin is AB and val is 12.0. An
                    // empty res leaves val and the fields as the previous line set them.
                    res = msgSplit[t].Trim().Substring(11).Trim();
                    if (!String.IsNullOrEmpty(res))
                    {
                        val = res.Split(' ')[0].Replace("^", "").Replace("v", "").Trim();
                        objObservation.LabNo = strLabNo;
                        objObservation.Param = Machine +"_"+ lin;
                        objObservation.Machine = Machine;
                    }
                        if (t == 13 && msgSplit[22].Contains("Calculated")) t = 22;
                        if (t == 13 && msgSplit[21].Contains("Calculated")) t = 21;
                        if (t == 13 && msgSplit[23].Contains("Calculated")) t = 23;

                        // A --.-- reading becomes empty and adds no row.
                        if (val != "--.--") objObservation.Reading = val; else objObservation.Reading = "";
                        objObservation.Suffix = "";
                        if (objObservation.Reading != "") objObservation.AddRecord();
                }
            }
            if (objObservation.dtRecord.Rows.Count > 0)
            {
                objObservation.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog _DataLog = new DataLog();
            _DataLog.GeneralLog(ex.Message);
        }
    }

    private void SendACK()
    {
        byte[] ACK = Util.HexStringToByteArray("06"); //ACK-Hex value
        port.Write(ACK, 0, ACK.Length);
    }
}
