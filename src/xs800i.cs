/*
 * Reads instrument output from a shared serial port, joins the pieces of each framed message and
 * stores its results as Mac_Observation records. load takes the port opened by GlobalData and
 * subscribes port_DataReceived. Each chunk becomes hex text, is shown, acknowledged and appended
 * to msg. A message that starts with 02, ends with 03 and contains the bytes 44 32 55 goes to
 * fillData, which cuts fields at positions read from configuration. Insert parses a line-based
 * layout and shows its results in a form.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Data;
using System.Text.RegularExpressions;
using DataServer;

public class xs800i
{
    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    string msg = "";
    string Machine = "";
    /// <summary>
    /// fillData and Insert each replace this with a new instance for every message they parse.
    /// </summary>
    Mac_Observation objMac = new Mac_Observation();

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
            // Reads only what is buffered now, so one message may arrive over several events.
            int intCount = port.BytesToRead;
            byte[] data = new byte[intCount];
            port.Read(data, 0, intCount);
            string strData = Util.ByteArrayToHexString(data).Trim();
            GlobalData.DisplayData(strData);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(strData));
            SendACK();
            msg = msg.Trim() + " " + strData.Trim();
            msg = msg.Trim();
            // Text that does not start with 02 is dropped, so anything received before the next 02
            // is lost.
            if (!msg.StartsWith("02"))
            {
                msg = "";
            }
            if (msg.StartsWith("02") && msg.EndsWith("03") && msg.Contains("44 32 55"))
            {
                fillData(msg);
                msg = "";
            }
        }
    }

    void fillData(string Data)
    {
        Data = Data.Replace("05", "").Replace("04", "");

        Data = Util.HexString2Ascii(Data);


        // These columns are read below as a parameter name, a start index, a length and a divisor.
        DataTable dtConfig = new DataTable();
        dtConfig.Columns.Add("Machine_Param");
        dtConfig.Columns.Add("strIndex");
        dtConfig.Columns.Add("strLength");
        dtConfig.Columns.Add("strDecimal");
        dtConfig.AcceptChanges();

        DataLog dlog = new DataLog();
        dtConfig = dlog.Read_Config(dtConfig).Copy();

        string LabNo = "";
        foreach (DataRow dr in dtConfig.Rows)
        {
            // Tabs and letter case are ignored when matching "labno", and only the first matching
            // row is used.
            if (Util.GetString(dr["Machine_Param"]).Replace("\t", "").ToLower() == "labno")
            {
                // The lab number is cut from the whole message, before Data is narrowed below.
                LabNo = Data.Substring(Util.GetInt(dr["strIndex"]), Util.GetInt(dr["strLength"]));
                break;
            }
        }
        try
        {
            LabNo = Util.GetString(LabNo);
            // Keeps the text between the second and third 'D'; for example, "aDbDcDd" gives "c".
            // If there are fewer than three parts, the error is swallowed and Data stays the whole
            // message.
            string[] g = Data.Split('D');
            Data = g[2];
        }
        catch (Exception exl)
        {
            string ss = exl.ToString();
            if (!string.IsNullOrEmpty(ss))
            {
            }
        }
        if (LabNo != "")
        {
            try
            {
                objMac = new Mac_Observation();
                foreach (DataRow dr in dtConfig.Rows)
                {
                    if (Util.GetString(dr["Machine_Param"]).Replace("\t", "").ToLower() != "labno")
                    {
                        try
                        {
                            // Positions count within the narrowed text. A row whose range runs
                            // past its end is logged and skipped, and the other rows still run.
                            string strReading = Data.Substring(Util.GetInt(dr["strIndex"]), Util.GetInt(dr["strLength"]));
                            strReading = strReading.Replace("*", "0");
                            // For example, if GetFloat reads "0123" as 123 and strDecimal is 10,
                            // the reading becomes "12.3".
                            strReading = Util.GetString(Util.GetFloat(strReading) / Util.GetFloat(dr["strDecimal"]));
                            objMac.LabNo = LabNo;
                            objMac.Machine = Machine;
                            objMac.Param = Machine + "_" + Util.GetString(dr["Machine_Param"]).Replace("\t", "").Trim();
                            objMac.Reading = strReading;
                            objMac.AddRecord();
                        }
                        catch (Exception ex) { dlog.GeneralLog(ex.Message); }
                    }
                }
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                }
            }
            catch (Exception ex)
            {
                string s = ex.ToString();
                if (!string.IsNullOrEmpty(s))
                {
                }
            }
        }
    }

    public void Insert(string Data)
    {
        msg = "";
        StringBuilder sb = new StringBuilder();

        try
        {
            Data = Data.Replace("02", "").Replace("03", "").Replace("*", "0").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] rowArr = Regex.Split(Data, "\r\n");
            Data = "";

            string strLabID = rowArr[10].Substring(10);

            objMac = new Mac_Observation();

            for (int i = 12; i <= 14; i++)
            {
                objMac.Machine = Machine;
                objMac.LabNo = strLabID;
                objMac.Param = Machine + "_" + rowArr[i].Substring(0, 2).Trim();
                objMac.Reading = rowArr[i].Substring(5, 3).Trim();
                objMac.AddRecord();
            }
            if (objMac.dtRecord.Rows.Count > 0)
            {
                // The form is built through a control's Invoke and gets a copy of the records;
                // nothing is stored on this path.
                GlobalData.txtAsciiData.Invoke(new EventHandler(delegate
                {
                    win_Map_Barcode f = new win_Map_Barcode();
                    f.dtRecord = objMac.dtRecord.Copy();
                    f.Show();
                }));
            }
        }
        catch (Exception ex)
        {
            // On an error, any records parsed before it are stored directly, and then the error is
            // logged.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
            DataLog dlog = new DataLog();
            dlog.GeneralLog(ex.ToString());
        }
    }

    private void SendACK()
    {
        byte[] arrAck = Util.HexStringToByteArray("06");
        port.Write(arrAck, 0, arrAck.Length);
    }
}
