/*
 * Copies measurement rows between two MySQL databases on timers. One worker copies pending rows
 * from the Util database into the Util_local database. The other copies readings filled in locally
 * back to the Util database and then prunes old log files. Each worker runs once from load and
 * again on each tick of its own timer unless it is busy, so runs of the same worker never overlap,
 * though the two workers can run at once.
 */
using DataServer;
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.ComponentModel;
using System.Linq;
using System.IO;

public class WinMacData
{
    BackgroundWorker bwWork = new BackgroundWorker();
    BackgroundWorker bwWork_2 = new BackgroundWorker();
    System.Timers.Timer timer1 = new System.Timers.Timer();
    System.Timers.Timer timer2 = new System.Timers.Timer();
    MySqlConnection _objCon = Util.GetMySqlCon();
    DataLog Errorlog = new DataLog();

    public void load()
    {
        Errorlog.strPrefix = "ErrorLog";
        // Both timers use the SyncInterval setting in milliseconds; a value that parses to zero or
        // less makes this assignment throw.
        timer1.Interval =Util.GetInt(Util.getApp("SyncInterval"));
        timer1.Elapsed += new System.Timers.ElapsedEventHandler(time_Elapsed);
        timer1.Enabled = true;
        timer1.Start();

        timer2.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        timer2.Elapsed += new System.Timers.ElapsedEventHandler(time_Elapsed2);
        timer2.Enabled = true;
        timer2.Start();

        bwWork.DoWork += new System.ComponentModel.DoWorkEventHandler(bwWork_DoWork);
        bwWork.RunWorkerAsync();

        bwWork_2.DoWork += new System.ComponentModel.DoWorkEventHandler(bwWork2_DoWork);
        bwWork_2.RunWorkerAsync();
    }

    void bwWork2_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
    {

        SyncMacdataTwoToSix();
        DataDelete();
    }


    void bwWork_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
    {
        Mac_dataSixToTwo();
    }

    void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        // RunWorkerAsync throws on a busy worker, so a tick during a run is skipped.
        if (!bwWork.IsBusy)
        {
            bwWork.RunWorkerAsync();
        }
    }

    void time_Elapsed2(object sender, System.Timers.ElapsedEventArgs e)
    {
        if (!bwWork_2.IsBusy)
        {
            bwWork_2.RunWorkerAsync();
        }
    }

    string Esc(object value)
    {
        return MySqlHelper.EscapeString(value.ToString());
    }

    void Mac_dataSixToTwo()
    {

        DataTable dt = new DataTable();
        try
        {
            // Selects unsynced rows with an empty reading and status Receive entered since
            // midnight of the previous day; if the query throws, dt stays empty and nothing is
            // copied.
            dt = Util.getDT("  SELECT * FROM mac_data WHERE dtEntry>=DATE_FORMAT(DATE_ADD(CURRENT_DATE(),INTERVAL -1 DAY),'%Y%m%d000000') AND isSync = 0 AND Reading='' and STATUS='Receive'  ; ");
        }

        catch (Exception ex)
        {
            Errorlog.GeneralLog("fetch 6.0 mac_data Error:" + ex.Message);
        }
        try
        {

            foreach (DataRow dr in dt.Rows)
            {
                string orderStr = " INSERT INTO mac_data(LIS,LabNo,LabObservation_ID,Reading,machineid,RerunReason,reading1,machineid1,RerunReason1,reading2,machineid2,RerunReason2,reading3,machineid3,RerunReason3,dtEntry,PName,Age,DOB,Gender,MachineName,Test_id,BarcodeNo,LedgerTransactionNo,InvestigationName,LabObservationName,Temprature,VialID,isSync) ";
                orderStr += " VALUES ";
                // The copy is tagged with LIS 6, the value the reverse sync filters on.
                orderStr += "('6', '" + Esc(dr["LabNo"]) + "','" + Esc(dr["LabObservation_ID"]) + "','" + Esc(dr["Reading"]) + "','" + Esc(dr["machineid"]) + "', '" + Esc(dr["RerunReason"]) + "', '" + Esc(dr["reading1"]) + "', '" + Esc(dr["machineid1"]) + "', '" + Esc(dr["RerunReason1"]) + "','" + Esc(dr["reading2"]) + "','" + Esc(dr["machineid2"]) + "','" + Esc(dr["RerunReason2"]) + "','" + Esc(dr["reading3"]) + "','" + Esc(dr["machineid3"]) + "','" + Esc(dr["RerunReason3"]) + "','" + Convert.ToDateTime(dr["dtEntry"]).ToString("yyyy-MM-dd HH:mm:ss") + "','" + Esc(dr["PName"]) + "','" + Esc(dr["Age"]) + "','" + Esc(dr["DOB"]) + "' ,'" + Esc(dr["Gender"]) + "','" + Esc(dr["MachineName"]) + "','" + Esc(dr["Test_id"]) + "','" + Esc(dr["BarcodeNo"]) + "','" + Esc(dr["LedgerTransactionNo"]) + "','" + Esc(dr["InvestigationName"]) + "','" + Esc(dr["LabObservationName"]) + "','" + Esc(dr["Temprature"]) + "','" + Esc(dr["VialID"]) + "','" + Esc(dr["isSync"]) + "'  )";
                Util_local.exeQuery(orderStr);
                GlobalData.DisplayData(dr["LabNo"].ToString() + ": " + dr["LabObservationName"].ToString());
                // The source row is marked only after the local insert succeeds, so a failing
                // insert leaves it and all later rows for the next tick.
                orderStr = " UPDATE mac_data SET IsSync=1 WHERE ID=" + dr["ID"].ToString();
                Util.exeQuery(orderStr);
            }

        }
        catch (Exception ex)
        {
            GlobalData.DisplayData(ex.Message);
        }

    }

    void SyncMacdataTwoToSix()
    {

        DataTable dt = new DataTable();
        try
        {
            // Picks readings filled in during the last six hours that have not yet been sent back,
            // oldest first.
            dt = Util_local.getDT(" SELECT * FROM mac_data  WHERE MacDate>=DATE_ADD(NOW(),INTERVAL -6 HOUR) AND LIS=6 AND reading<>'' AND IsSyncNew=0 order by MacDate ; ");
        }
        catch (Exception ex)
        {
            Errorlog.GeneralLog(" Syncmac_data Error:" + ex.Message);
        }
        try
        {

            foreach (DataRow dr in dt.Rows)
            {
                // The match is by lab number and observation id, so every matching row in the Util
                // database takes the reading.
                string orderStr = " UPDATE mac_data SET MacDate=NOW(),Reading='" + Esc(dr["Reading"]) + "' WHERE labno='" + Esc(dr["labno"]) + "' AND `LabObservation_ID`='" + Esc(dr["LabObservation_ID"]) + "' ";
                Util.exeQuery(orderStr);
                GlobalData.DisplayDataReading(dr["LabNo"].ToString() + ": " + dr["LabObservationName"].ToString() + " :" + dr["Reading"].ToString());
                // IsSyncNew is set after the remote update, so a row whose update throws is
                // retried on the next tick.
                orderStr = " UPDATE mac_data SET IsSyncNew=1 WHERE ID=" + dr["ID"].ToString() + " ";
                Util_local.exeQuery(orderStr);
            }

        }
        catch (Exception ex)
        {
            GlobalData.DisplayDataReading(ex.Message);
        }

    }



    void DataDelete()
    {
        try
        {
            DirectoryInfo objDirec = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory + "/DataLog");
            // Each run of the second worker removes .txt logs created more than seven days ago.
            FileInfo[] filesToDelete =
                        objDirec.GetFiles("*.txt")
                        .Where(f => DateTime.UtcNow - f.CreationTimeUtc > TimeSpan.FromDays(7))
                        .ToArray();   // dump to array so we don't try to enumerate a collection as we delete it
            foreach (FileInfo file in filesToDelete)
                file.Delete();
        }
        catch (Exception ex)
        {
            GlobalData.DisplayDataReading(ex.Message);
        }
            
    }
}
