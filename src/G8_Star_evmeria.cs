/*
 * Polls an OleDb MeasureData table on a Windows Forms timer and copies each result row that is not
 * yet synced into Mac_Observation records. load reads the Machine setting and starts the timer,
 * and every tick runs getData. Each row yields two records from two of its columns. A second
 * batch, Mac_Observation_Access_zaltavan, records each row's LabNo with IsSync "1", and that batch
 * is inserted only after the main batch has been inserted.
 */
using DataServer;
using System;
using System.Threading;
using System.Net.Sockets;
using System.IO.Ports;
using System.Data;
using System.Net.NetworkInformation;
using System.Data.OleDb;
using System.Windows.Forms;
using System.Timers;
public class G8_Star_evmeria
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
        Mac_Observation_Access_zaltavan objMAccess = new Mac_Observation_Access_zaltavan();
        objMac.Machine = Machine;

        // Only rows with IsSync 0 are read, and barcodes containing '-' are skipped.
        string str = " select  Barcode,Element5,Element3,datetime FROM MeasureData where IsSync=0 and barcode not like '%-%' ";

        DataTable dt = Util_Oledb.getDT(str);
        foreach (DataRow dr in dt.Rows)
        {
                objMac.LabNo = dr[0].ToString();
                objMAccess.LabNo = dr[0].ToString();
                // The date column is converted to yyyyMMddHHmmss. An unparseable value throws out
                // of getData before anything is inserted.
                string dt1 = Convert.ToDateTime(dr[3].ToString().Trim()).ToString("yyyyMMddHHmmss");
                objMAccess.IsSync = "1";

                // Column 2 (Element3) is stored under the parameter Machine_F, and column 1
                // (Element5) under Machine_HbA1c.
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
                GlobalData.DisplayData(DateTime.Now + ": " + dr[0].ToString());
                objMac.AddRecord();
                objMAccess.AddRecord();

            
        }
        try
        {
            // If objMac.Insert throws, objMAccess.Insert does not run, so the rows stay unmarked.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
                objMAccess.Insert();
            }
        }
        catch (Exception ex)
        {
            new DataLog { strPrefix = "ERROR" }.GeneralLog(ex.ToString());
        }
    }
}
