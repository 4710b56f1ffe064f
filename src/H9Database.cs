/*
 * Polls the LIS_CHROMOTOGRAM table through Sql_Util on a Windows Forms timer and copies new
 * results into Mac_Observation. load writes the LIS_ID of the most recently created row to
 * INDEX.txt next to the executable. On each tick GetData reads the rows with a larger LIS_ID in
 * ascending order, stores one reading per row and moves the index to each row as it goes, then
 * inserts all readings at once.
 */
using System;
using System.Windows.Forms;
using System.Data;

public class H9Database
{
    private Timer _timer;
    string Machine = "";
    public string sampleid = "";

    public void load()
    {
        try
        {
            Machine = Util.getApp("Machine");

            _timer = new Timer();
            _timer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            _timer.Start();
            _timer.Tick += new EventHandler(Timer1_Tick);


            GlobalData.DisplayData("AutoGenerateRecno\r\nEvery Patient having a 8 Rows ");

            // Only rows added after startup are read: the index starts at the LIS_ID of the newest
            // row by creation time, or at 0 for an empty table.
            string Query = " SELECT  top 1 LIS_ID FROM LIS_CHROMOTOGRAM  order by LIS_CREATDDTTM desc; ";
            DataTable dt = Sql_Util.getDT(Query);
            string resultRecno = "0";
            if (dt.Rows.Count > 0)
            {
                resultRecno = dt.Rows[0]["LIS_ID"].ToString();
            }
            string FilePath = AppDomain.CurrentDomain.BaseDirectory + "INDEX.txt";

            System.IO.File.WriteAllText(FilePath, resultRecno.ToString());
        }
        catch (Exception ex)
        {
            DataLog datalog = new DataLog();
            datalog.strPrefix = "Error";
            datalog.GeneralLog("ErrorLoad: " + ex.Message);
        }
    }
    private void Timer1_Tick(object sender, EventArgs e)
    {
        GetData();
    }

    public void GetData()
    {
        Mac_Observation objMac = new Mac_Observation();

        objMac.Machine = Machine;

        string FilePath = AppDomain.CurrentDomain.BaseDirectory + "INDEX.txt";

        if (!System.IO.File.Exists(FilePath))
        {
            System.IO.StreamWriter fi = System.IO.File.CreateText(FilePath);
            fi.Close();
            fi.Dispose();
        }

        string[] str = System.IO.File.ReadAllLines(FilePath);

        DataTable dt = new DataTable();
        try
        {
            string Query = " select LIS_ID,LIS_MACHNAME,LIS_LABID,LIS_MACHTESTID,LIS_RESULT,LIS_CREATDDTTM "+ 
                "FROM LIS_CHROMOTOGRAM where (LIS_ID) >" + int.Parse(str[0]) + " order by LIS_ID ;";
            dt = Sql_Util.getDT(Query);
        }
        catch (Exception Ex)
        {
            GlobalData.DisplayData(Ex.Message + "  " + (str.Length > 0 ? str[0] : ""));
        }
        foreach (DataRow dRow in dt.Rows)
        {
            string date = Convert.ToDateTime(dRow["LIS_CREATDDTTM"].ToString().Trim()).ToString("yyyyMMddHHmmss");
            string Param = Machine + "_" + dRow["LIS_MACHTESTID"].ToString();
            // Leading zeros are removed, and a leading dot gets one zero back: "007.5" becomes
            // "7.5", "000.25" becomes "0.25", and "0" becomes an empty string.
            string Reading = dRow["LIS_RESULT"].ToString().TrimStart(new char[] { '0' });
            if (Reading.StartsWith("."))
            {
                Reading = "0" + Reading;
            }
                objMac.LabNo = dRow["LIS_LABID"].ToString();
            objMac.Param = Param;
            objMac.Reading = Reading;
            // dtentry receives the row's creation time formatted as yyyyMMddHHmmss.
            objMac.dtentry = date;
            objMac.AddRecord();

            GlobalData.DisplayData("LisID:" + dRow["LIS_ID"].ToString() + ", LabNo: "+ dRow["LIS_LABID"].ToString() +" , Reading: "+ dRow["LIS_RESULT"].ToString());
            
            // Rows come in ascending LIS_ID order, so the file ends at the largest LIS_ID read; it
            // is written before Insert runs.
            if (dt.Rows.Count > 0) System.IO.File.WriteAllText(FilePath, dRow["LIS_ID"].ToString());

        }

        try
        {
            // All readings of one tick go into a single Insert and are then cleared; a failure is
            // logged with the GetData prefix.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
                objMac.dtRecord.Clear();
            }
        }
        catch (Exception ex)
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "ERROR";
            dl.GeneralLog("GetData " + ex.ToString());
        }
    }

}
