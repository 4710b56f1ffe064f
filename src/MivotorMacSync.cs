/*
 * Copies unsynced analyzer results from mac_observation into InterfaceData_CallaRo, once at load
 * and then on each timer tick. The timer starts the background worker only when it is idle, so
 * passes never overlap. Each pass looks up the test code for a result's lab number and parameter
 * in Vw_TestDetail_CallaRo, inserts through Sql_Util, and marks the source rows synced through
 * Util.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Text;
using System.Timers;
using System.ComponentModel;

public class MivotorMacSync
{
    BackgroundWorker bwWork = new BackgroundWorker();
    private readonly System.Timers.Timer timer1 = new System.Timers.Timer();
    private MySqlConnection _objCon = Util.GetMySqlCon();
    private DataLog Errorlog = new DataLog();
    public void load()
    {
        Errorlog.strPrefix = "ErrorLog";
        GlobalData.DisplayData("MivotorMacSync");
        // SyncInterval is in milliseconds, as for any System.Timers.Timer.
        timer1.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        timer1.Elapsed += new ElapsedEventHandler(time_Elapsed);
        timer1.Enabled = true;
        timer1.Start();
        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
        bwWork.RunWorkerAsync();
    }

    private void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
        Macobservation();
    }

    private void time_Elapsed(object sender, ElapsedEventArgs e)
    {
        // A tick that finds the previous pass still running is skipped.
        if (!bwWork.IsBusy)
        {
            bwWork.RunWorkerAsync();
        }
    }


    /// <summary>
    /// Reads the rows with issync=0 that match both a parameter master row and a test master row;
    /// other rows are not read.
    /// </summary>
    private void Macobservation()
    {
        DataLog dLog = new DataLog();
        dLog.strPrefix = "MacobservationTrace";
        try
        {
            StringBuilder sqlQry = new StringBuilder();

            sqlQry.Append(" SELECT mo.`Machine_ID`,mo.`Labno`,tm.LabObservation_id,mo.`reading`,mo.`dtEntry`,mo.`Machine_ParamID` ");
            sqlQry.Append(" FROM mac_observation mo ");
            sqlQry.Append(" INNER JOIN `mac_param_master` mpm ON mpm.Machine_ParamID=mo.Machine_ParamID ");
            sqlQry.Append(" INNER JOIN test_master tm ON tm.LabObservation_id=mpm.LabObservation_id  ");
            sqlQry.Append(" WHERE mo.issync=0; ");


            string query = sqlQry.ToString();
            DataTable dtRecord = Util.getDT(query);

            dLog.GeneralLog("QuerydatatableRowsCount:" + dtRecord.Rows.Count);
            foreach (DataRow dr in dtRecord.Rows)
            {
                // The test code is the first column of the first match; no match leaves it at 0.
                DataTable dtAssay = Sql_Util.getDT(" Select Testcode from Vw_TestDetail_CallaRo where ReqNo='"+dr["Labno"].ToString().Replace("'", "''") +"' and paramcode="+dr["LabObservation_id"].ToString()+" ;");
                int assayno = 0;
                if (dtAssay.Rows.Count > 0)
                {
                     assayno =int.Parse ( dtAssay.Rows[0][0].ToString());
                }
                else
                {
                     assayno = 0;
                }
                if (dtRecord.Rows.Count > 0)
                {
                    // The entry time is cut to the minute, with seconds written as 00.
                    string dtentry = Convert.ToDateTime(dr["dtEntry"].ToString()).ToString("yyyy-MM-dd HH:mm:00");
                    string InsertQuery2 = "Insert into InterfaceData_CallaRo(TmMachineId,VstDestination,TmParamCode,TmResult,TmDate,Machine_ParamID,TmTime,UpdFlag,Testcode,Repeated) values ('" + dr["Machine_ID"].ToString().Replace("'", "''") + "','" + dr["Labno"].ToString().Replace("'", "''") + "','" + dr["LabObservation_id"].ToString().Replace("'", "''") + "','" + dr["reading"].ToString().Replace("'", "''") + "','" + dtentry + "','" + dr["Machine_ParamID"].ToString().Replace("'", "''") + "',0,0," + assayno + ",0 )  ";
                    
                    try
                    {
                        // A row with test code 0 is not inserted, but it still falls through and
                        // is marked synced.
                        if(assayno !=0)
                            Sql_Util.exeQuery(InsertQuery2);
                    }
                    catch (Exception e1)
                    {
                        dLog.GeneralLog("SqlInsert Error Barcode "+ dr["Labno"].ToString()+ e1.Message.ToString());
                        GlobalData.DisplayDataReading(e1.Message);
                        // A row whose insert fails is left unsynced, so it is retried on a
                        // later pass.
                        continue;
                    }

                }
                // Marks every row sharing this lab number, parameter and reading, not only this
                // one.
                Util.exeQuery("update mac_observation set issync=1 where labno='" + MySqlHelper.EscapeString(dr["Labno"].ToString()) + "' and  Machine_ParamID = '" + MySqlHelper.EscapeString(dr["Machine_ParamID"].ToString()) + "'  and  reading = '" + MySqlHelper.EscapeString(dr["reading"].ToString()) + "' ");
                dLog.GeneralLog("update mac_observation set issync = 1 where labno = '"+ dr["Labno"].ToString() +"' and  Machine_ParamID = '"+ dr["Machine_ParamID"].ToString() +"'  and  reading = '"+dr["reading"].ToString()+"' and Testcode="+assayno+" ");
                GlobalData.DisplayDataReading("Sync_BarCodeNo : " + dr["labno"].ToString()+": "+dr["labobservation_id"].ToString()+":"+dr["reading"].ToString());
            }
        }
        catch (Exception e1)
        {
            Errorlog.GeneralLog("Mac_observation Error" + e1.Message.ToString());
            GlobalData.DisplayDataReading(e1.Message);
        }
    }
}
