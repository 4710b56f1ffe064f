/*
 * Syncs analyzer results in two steps per pass, run by a background worker at load and on each
 * idle timer tick. Mac_data first copies the test details of each lab number with Macissync=0 from
 * Vw_TestDetail_CallaRo into mac_data through the insert_mac_data procedure. SyncData then joins
 * unsynced mac_observation rows to those mac_data rows to get their test code, and inserts them
 * into InterfaceData_CallaRo. Running Mac_data first lets results whose details were just copied
 * go out in the same pass.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Text;
using System.Timers;
using System.ComponentModel;
using System.Data.Common;

public class MivotorMacSync2
{
    BackgroundWorker bwWork = new BackgroundWorker();
    private readonly System.Timers.Timer timer1 = new System.Timers.Timer();
    private MySqlConnection _objCon = Util.GetMySqlCon();
    private DataLog Errorlog = new DataLog();
    public void load()
    {
        Errorlog.strPrefix = "ErrorLog";
        GlobalData.DisplayData("MivotorMacSync");
        timer1.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        timer1.Elapsed += new ElapsedEventHandler(time_Elapsed);
        timer1.Enabled = true;
        timer1.Start();
        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
        bwWork.RunWorkerAsync();
    }

    private void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
        Mac_data();
        this.SyncData();
    }

    /// <summary>
    /// A tick is skipped while a pass is still running.
    /// </summary>
    private void time_Elapsed(object sender, ElapsedEventArgs e)
    {
        if (!bwWork.IsBusy)
        {
            bwWork.RunWorkerAsync();
        }
    }

    private void SyncData()
    {
        DataLog dLog = new DataLog();
        dLog.strPrefix = "MacobservationTrace";
        try
        {
            StringBuilder sqlQry = new StringBuilder();

            // Only results whose lab number and parameter have a mac_data row are read. Grouping
            // leaves one row per lab number, test code and parameter, so a result goes out once
            // for each test that contains it.
            sqlQry.Append("  SELECT mo.`Machine_ID`,mo.`Labno`,md.LabObservation_id,mo.`reading`,mo.`dtEntry`,mo.`Machine_ParamID` ,md.`TestCode`,md.`InvestigationName` " +
                "FROM mac_observation mo INNER JOIN `mac_param_master` mpm ON mpm.Machine_ParamID=mo.Machine_ParamID " +
                "INNER JOIN mac_data md ON md.`LabObservation_ID`=mpm.`LabObservation_id` AND md.`LabNo`=mo.`LabNo` " +
                "WHERE mo.issync=0 " +
                "GROUP BY mo.`Labno`,testcode,`LabObservation_ID`  ");




            string query = sqlQry.ToString();
            DataTable dtRecord = Util.getDT(query);

            dLog.GeneralLog("MacObservationDataRowsCountForSync:" + dtRecord.Rows.Count);
            foreach (DataRow dr in dtRecord.Rows)
            {
                // A row with an empty reading is not inserted, but it is still marked synced
                // below.
                if (dtRecord.Rows.Count > 0 && dr["reading"].ToString() != "")
                {
                    string dtentry = Convert.ToDateTime(dr["dtEntry"].ToString()).ToString("yyyy-MM-dd HH:mm:00");
                    // The lab number loses any -F, -R or -P suffix, so 1234-R is sent as 1234;
                    // TestCode is placed unquoted.
                    string InsertQuery2 = "Insert into InterfaceData_CallaRo(TmMachineId,VstDestination,TmParamCode,TmResult,TmDate,Machine_ParamID,TmTime,UpdFlag,Testcode,Repeated) values ('" + dr["Machine_ID"].ToString().Replace("'", "''") + "','" + dr["Labno"].ToString().Replace("-F", "").Replace("-R", "").Replace("-P", "").Replace("'", "''") + "','" + dr["LabObservation_id"].ToString().Replace("'", "''") + "','" + dr["reading"].ToString().Replace("'", "''") + "','" + dtentry + "','" + dr["Machine_ParamID"].ToString().Replace("'", "''") + "',0,0," + dr["TestCode"].ToString() + ",0 )  ";

                    try
                    {                                       
                        // Without a test code nothing is inserted; the row is marked synced
                        // anyway.
                        if (dr["TestCode"].ToString() != "")
                            Sql_Util.exeQuery(InsertQuery2);
                    } 
                    catch (Exception e1)
                    {
                        dLog.GeneralLog("SqlInsert Error Barcode " + dr["Labno"].ToString() + e1.Message.ToString());
                        GlobalData.DisplayDataReading(e1.Message);
                        // A row whose insert fails is left unsynced, so it is retried on a
                        // later pass.
                        continue;
                    }

                }
                // Marks all rows with this lab number, parameter and reading as synced.
                Util.exeQuery("update mac_observation set issync=1 where labno='" + MySqlHelper.EscapeString(dr["Labno"].ToString()) + "' and  Machine_ParamID = '" + MySqlHelper.EscapeString(dr["Machine_ParamID"].ToString()) + "'  and  reading = '" + MySqlHelper.EscapeString(dr["reading"].ToString()) + "' ");
                dLog.GeneralLog("update mac_observation set issync = 1 where labno = '" + dr["Labno"].ToString() + "' and  Machine_ParamID = '" + dr["Machine_ParamID"].ToString() + "'  and  reading = '" + dr["reading"].ToString() + "' and Testcode=" + dr["TestCode"].ToString() + " ");
                GlobalData.DisplayDataReading("Sync_BarCodeNo : " + dr["labno"].ToString() + ": " + dr["labobservation_id"].ToString() + ":" + dr["reading"].ToString());
            }
        }
        catch (Exception e1)
        {
            Errorlog.GeneralLog("Mac_observation Error" + e1.Message.ToString());
            GlobalData.DisplayDataReading(e1.Message);
        }
    }

    /// <summary>
    /// For each lab number with Macissync=0, copies its rows from the view into mac_data and then
    /// sets Macissync=1 for that lab number.
    /// </summary>
    private void Mac_data()
    {
        DataTable dt_Barcodes = Util.getDT(" SELECT `LabNo`  FROM `mac_observation` WHERE Macissync=0 GROUP BY labno  ;  ");
        DataLog dLog = new DataLog();
        dLog.strPrefix = "MacDataError";
        foreach (DataRow dr in dt_Barcodes.Rows)
        {
            GlobalData.DisplayData("MacLabNo " + dr["LabNo"].ToString());
            DataTable dt_observation = new DataTable();
            string qry = " SELECT * FROM Vw_TestDetail_CallaRo WHERE ReqNo='" + dr["LabNo"].ToString().Replace("'", "''") + "' ;";
            try
            {
                dt_observation = Sql_Util.getDT(qry);
                // A lab number the view does not know is marked done at once, so it is not looked
                // up again.
                if (dt_observation.Rows.Count < 0 || dt_observation.Rows.Count == 0)
                {
                    Util.exeQuery("update mac_observation set Macissync=1 where labno='" + MySqlHelper.EscapeString(dr["LabNo"].ToString()) + "'");
                    GlobalData.DisplayData("MacLabNoNotFoundInSql " + dr["LabNo"].ToString());
                    continue;
                }
            }
            catch (Exception ex)
            {
                dLog.GeneralLog("Vw_TestDetail_CallaRoError :" + ex.Message);
            }
            try
            {
                // One command is reused for all rows of the lab number; its parameters are cleared
                // after each successful call.
                _objCon.Open();
                string strquery = "insert_mac_data";
                MySqlCommand cmd = new MySqlCommand(strquery, _objCon);
                cmd.CommandType = CommandType.StoredProcedure;
                // Rows are consumed from the front: each successful insert deletes row 0, and
                // AcceptChanges removes it, so the loop ends when the table is empty. Rows[0]
                // needs at least one row, which the earlier count check gives.
                do
                {
                    DataRow drwar = dt_observation.Rows[0];
                    // Every copied row gets the current time, as yyyyMMddHHmmss, for its entry
                    // time.
                    string dateTime = System.DateTime.Now.ToString("yyyyMMddHHmmss").ToString();
                    cmd.Parameters.Add(new MySqlParameter("@_LabNo", drwar["ReqNo"].ToString()));
                    cmd.Parameters.Add(new MySqlParameter("@_dtEntry",dateTime ));
                    cmd.Parameters.Add(new MySqlParameter("@_PatientName", drwar["PatName"].ToString()));
                    cmd.Parameters.Add(new MySqlParameter("@_Age", drwar["Age"].ToString()));
                    cmd.Parameters.Add(new MySqlParameter("@_Gender", drwar["PatSex"].ToString()));
                    cmd.Parameters.Add(new MySqlParameter("@_IPOP", drwar["IPOP"].ToString()));
                    cmd.Parameters.Add(new MySqlParameter("@_TestCode", drwar["TestCode"].ToString()));
                    cmd.Parameters.Add(new MySqlParameter("@_InvestigationName", drwar["TestName"].ToString()));
                    cmd.Parameters.Add(new MySqlParameter("@_LabObservation_ID", drwar["ParamCode"].ToString()));
                    cmd.Parameters.Add(new MySqlParameter("@_LabObservationName", drwar["ParamName"].ToString()));

                    try
                    {
                        cmd.ExecuteNonQuery();
                        GlobalData.DisplayData("Macdata Insert: " + drwar["ReqNo"].ToString() + ": " + drwar["ParamName"].ToString());
                        cmd.Parameters.Clear();
                        drwar.Delete();
                        dt_observation.AcceptChanges();
                    }
                    catch (Exception ex)
                    {
                        dLog.GeneralLog("Macdata InsertError:" + ex.Message);
                    }
                } while (dt_observation.Rows.Count > 0);        
                // Once every row is copied, the lab number is marked done.
                if (dt_observation.Rows.Count <= 0)
                {
                     Util.exeQuery("update mac_observation set Macissync=1 where labno='" + MySqlHelper.EscapeString(dr["Labno"].ToString()) + "' ");
                }
            }
            catch (Exception ee)
            {
                dLog.GeneralLog((ee.InnerException ?? ee).ToString());
            }
            finally
            {
                // The shared connection is closed and disposed after each lab number.
                _objCon.Close();
                _objCon.Dispose();
            }
        }
    }
}
