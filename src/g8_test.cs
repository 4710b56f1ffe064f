/*
 * Copies new rows from an OleDb MeasureData table into Mac_Observation records on a Windows Forms
 * timer, tracking progress in a DateTime watermark file. Each tick, getData reads INDEX.txt from
 * the application folder and selects rows newer than the stored time, newest first. It adds two
 * records per row, one for the F value and one for the HbA1c value. After the insert succeeds, it
 * writes the newest row's DateTime back to the file, so the next tick only fetches later rows.
 */
using DataServer;
using System;
using System.Threading;
using System.Net.Sockets;
using System.IO;
using System.IO.Ports;
using System.Data;
using System.Net.NetworkInformation;
using System.Data.OleDb;
using System.Windows.Forms;
using System.Timers;
public class g8_test
{
    OleDbConnection con = new OleDbConnection();
    String Machine = "";
    String Param = "";
    string Reading = "";

    DataLog dlog = new DataLog();
    public string sampleid = "";

    System.Windows.Forms.Timer _timer;
    public void load()
    {
        try
        {
            Machine = Util.getApp("Machine");
            dlog.strPrefix = "LOAD";
            dlog.GeneralLog(DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss"));
            _timer = new System.Windows.Forms.Timer();
            // SyncInterval is used as the tick period in milliseconds.
            _timer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            _timer.Start();
            _timer.Tick += new EventHandler(timer1_Tick);
            GlobalData.DisplayData("AutoGenerateSync");
        }
        catch (Exception ex)
        {
            new DataLog { strPrefix = "Error" }.GeneralLog("Erroronload: " + ex.Message);
        }
    }
    void timer1_Tick(object sender, EventArgs e)
    {
        getData();
    }
    public void getData()
    {
        Mac_Observation objMac = new Mac_Observation();
        objMac.Machine = Machine;

        string path = System.AppDomain.CurrentDomain.BaseDirectory + "INDEX.txt";
        // If the watermark file is missing, an empty one is created.
        if (!File.Exists(path))
        {
            StreamWriter sw = File.CreateText(path);
            sw.Close();
            sw.Dispose();
        }

        string[] arr = File.ReadAllLines(path);
        if (arr.Length == 0)
            arr = new string[] { "00-00-00 00:00:00" };
        DataTable dt = new DataTable();
        try
        {
            // Both sides are formatted as year-first text, so text order follows time order. The
            // descending sort puts the newest row first, and that row becomes the next watermark.
            string str = " select Barcode,Element5,Element3,DateTime FROM MeasureData where  " +
                           "Format$(DateTime, 'yyyy/mm/dd hh:nn:ss') > Format$(?, 'yyyy/mm/dd hh:nn:ss') and barcode not like '%-%' order by DateTime desc ";

            OleDbDataAdapter da = new OleDbDataAdapter(str, Util_Oledb.GetOleDbCon());
            // OleDb parameters are positional; this value fills the single '?'.
            da.SelectCommand.Parameters.AddWithValue("@index", arr[0].ToString());
            da.Fill(dt);
        }
        catch (Exception ex)
        {
            // If the query fails, dt stays empty, nothing is inserted, and the watermark does not
            // change.
            GlobalData.DisplayData(ex.Message + "  " + arr[0].ToString());
        }
        foreach (DataRow dr in dt.Rows)
        {
            objMac.LabNo = dr[0].ToString();
            // An unparseable date throws out of getData before the insert and before the watermark
            // is updated.
            string dt1 = Convert.ToDateTime(dr[3].ToString().Trim()).ToString("yyyyMMddHHmmss");

            string paramF = Machine + "_F";
            string readingF = dr[2].ToString();
            objMac.Param = paramF;
            objMac.Reading = readingF;
            objMac.dtentry = dt1;
            objMac.AddRecord();
            Param = Machine + "_HbA1c";
            Reading = dr[1].ToString();
            objMac.dtentry = dt1;
            objMac.Param = Param;
            objMac.Reading = Reading;
            // The newest row's time is shown next to each barcode, so the display shows where the
            // watermark will move.
            GlobalData.DisplayData(dt.Rows[0]["DateTime"].ToString() + ": " + dr[0].ToString());
            objMac.AddRecord();


        }
        try
        {
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
            // The watermark is written only after the insert; if the insert throws, the same rows
            // are selected again on the next tick.
            if (dt.Rows.Count > 0)
                File.WriteAllText(path, dt.Rows[0]["DateTime"].ToString());
        }
        catch (Exception ex)
        {
            new DataLog { strPrefix = "ERROR" }.GeneralLog(ex.ToString());
        }
    }

}
