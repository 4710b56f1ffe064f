/*
 * Copies analyser results between databases in two steps run on a background worker. Mac_data
 * first enriches pending observations with patient and test details, and SyncDataToSql then pushes
 * today's readings to an interface table. load runs the worker once immediately, and a timer it
 * starts reruns the worker on each SyncInterval tick when the worker is not busy, so the two steps
 * run in that order on each pass. Statements sent through Util are escaped for MySQL, while
 * statements sent through Sql_Util have their single quotes doubled.
 */
using System;
using System.ComponentModel;
using System.Data;
 using System.Linq;
using System.Threading;
 using System.Net.Sockets;
 using MySql;
using MySql.Data.MySqlClient;
using System.Timers;

public class MivotorMacSync3
{
    DataLog Errorlog= new DataLog();
    public void load()
    {
        
        Errorlog.strPrefix = "ErrorLog";
        GlobalData.DisplayData("MivotorMacSync");

        //Mac obs Sync
        timer1.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        // SyncInterval from configuration, in milliseconds.
        timer1.Elapsed += new ElapsedEventHandler(time_Elapsed);
        timer1.Enabled = true;
        timer1.Start();


        //SYnc to SQl From localDb 
        bwWork.DoWork += new DoWorkEventHandler(BwWork_DoWork);
        // Starts the first pass now instead of waiting for the first tick.
        bwWork.RunWorkerAsync();
        
    }
    /// <summary>
    /// A single connection field, opened and then closed and disposed around each lab number in
    /// Mac_data.
    /// </summary>
    MySqlConnection _objCon = Util.GetMySqlCon();
    BackgroundWorker bwWork = new BackgroundWorker();
    private readonly System.Timers.Timer timer1 = new System.Timers.Timer();
    private void BwWork_DoWork(object sender, DoWorkEventArgs e)
    {
        Mac_data();
        SyncDataToSql();
    }
    private void time_Elapsed(object sender, ElapsedEventArgs e)
    {

        // A tick is skipped while a pass is still running, because RunWorkerAsync on a busy
        // BackgroundWorker throws.
        if (!bwWork.IsBusy)
        {
            bwWork.RunWorkerAsync();
        }
    }

    private static string SqlText(object value)
    {
        // Doubles single quotes for literals in statements sent through Sql_Util.
        return Convert.ToString(value).Replace("'", "''");
    }

    private static string MySqlText(object value)
    {
        // Applies MySQL escaping for literals in statements sent through Util.
        return MySqlHelper.EscapeString(Convert.ToString(value));
    }

    private void SyncDataToSql()
    {
        
        DataLog dl = new DataLog();
        dl.strPrefix="MacobservationTrace";
      
            try
            {
                // Only rows entered today with a non-empty reading and issync=0 are picked;
                // unsynced rows from earlier days are not selected.
                DataTable dt = Util.getDT(@"  SELECT * FROM mac_data WHERE issync=0 AND DATE(`dtEntry`)=CURRENT_DATE AND `Reading`<>'' ");
                dl.GeneralLog("MacDataRowsCountForSync:" + dt.Rows.Count);
                foreach (DataRow dr in (dt).Rows)
                {
                    if (dt.Rows.Count > 0)
                    {
                        // Drops the seconds, so a time of 14:37:52 is sent as 14:37:00.
                        string entryDate = Convert.ToDateTime(dr["SyncdtEntry"].ToString()).ToString("yyyy-MM-dd HH:mm:00");

                        // "-F", "-R" and "-P" are stripped from the lab number, so "A123-R"
                        // becomes "A123". TmTime, UpdFlag and Repeated are always 0.
                        string sql = "Insert into InterfaceData_CallaRo(TmMachineId,VstDestination,TmParamCode,TmResult,TmDate,Machine_ParamID,TmTime,UpdFlag,Testcode,Repeated) " +
                                               "values ('" + SqlText(dr["MachineName"]) + "','" + SqlText((dr["Labno"].ToString()).Replace("-F", "").Replace("-R", "").Replace("-P", "")) + "','" + SqlText(dr["LabObservation_id"]) + "','" + SqlText(dr["Reading"]) + "','" + entryDate + "','" + SqlText(dr["Machine_ParamID"]) + "',0,0,'" + SqlText(dr["TestCode"]) + "',0 )  ";
                        try
                        {
                            // A row with an empty TestCode is not inserted but is still marked
                            // synced below.
                            if (dr["TestCode"].ToString() != "")
                                Sql_Util.exeQuery(sql);
                        }
                        catch (Exception ex)
                        {
                            dl.GeneralLog("SqlInsert Error Barcode " + dr["Labno"].ToString() + ex.Message.ToString());
                            GlobalData.DisplayDataReading(ex.Message);
                            // A row whose insert fails is left unsynced, so it is retried on a
                            // later pass.
                            continue;
                        }
                        
                    }
                    // Matches on lab number, parameter id, reading and test code, so every row
                    // with those same values is marked synced together.
                    Util.exeQuery(@"update mac_data set issync=1 where labno='" + MySqlText(dr["Labno"]) + "' and  Machine_ParamID = '" + MySqlText(dr["Machine_ParamID"]) + "'  and  reading = '" + MySqlText(dr["reading"]) + "' and TestCode= '" + MySqlText(dr["TestCode"]) + "' ");
                    dl.GeneralLog("update mac_data set issync = 1 where labno = '" + dr["Labno"].ToString().Replace("-F", "").Replace("-R", "").Replace("-P", "") + "' and  Machine_ParamID = '" + dr["Machine_ParamID"].ToString() + "'  and  reading = '" + dr["reading"].ToString() + "' and Testcode=" + dr["TestCode"].ToString() + " ");

                    GlobalData.DisplayDataReading("Sync_BarCodeNo : " + dr["labno"].ToString()+": "+dr["labobservation_id"].ToString()+":"+dr["reading"].ToString());


                }
            }
            catch (Exception ex)
            {
                Errorlog.GeneralLog("Mac_observation Error" + ex.Message.ToString());
                GlobalData.DisplayDataReading(ex.Message);
            }
    }

    private void Mac_data()
    {
      
        // One row per lab number that still has observations with Macissync=0.
        DataTable dtobs = Util.getDT(@" SELECT `LabNo`  FROM `mac_observation` WHERE Macissync=0 GROUP BY labno  ;  "); 
        DataLog dl = new DataLog();
        dl.strPrefix = "MacDataError";
        foreach (DataRow dr in dtobs.Rows)
        {


            string sqlQuery = "";
            GlobalData.DisplayData("MacLabNo "+dr["LabNo"].ToString());
            DataTable dt = new DataTable();
            string labno=dr["LabNo"].ToString();

            sqlQuery = @" SELECT * FROM Vw_TestDetail_CallaRo WHERE ReqNo='" + SqlText(labno) + @"' ;";

            try
            {
                dt = Sql_Util.getDT(sqlQuery);
                // If the view has no details for the lab number, its observations are marked done
                // so it is not looked up again.
                if (dt.Rows.Count == 0)
                {
                    Util.exeQuery(@"update mac_observation set Macissync=1 where labno='"+MySqlText(labno)+"'" );
                    GlobalData.DisplayData("VwTestDetail_labNoNotFoundSql" + labno);
                    continue;
                }
            }
            catch (Exception ex) { dl.GeneralLog("Vw_TestDetail_CallaRoError :" + ex.Message); }

            try
            {
                _objCon.Open();

                    string procQry = "insert_mac_data";


                   
                    MySqlCommand cmd3 = new MySqlCommand(procQry, _objCon);
                    cmd3.CommandType = CommandType.StoredProcedure;
                    // Each pass inserts the first row, then deletes it and accepts changes so the
                    // next row becomes Rows[0]; the loop ends when the table is empty.
                    do { 
                      
                    DataRow dr1 = dt.Rows[0];
                        string lmcDate = DateTime.Now.ToString("yyyyMMddHHmmss").ToString();
                        
                        
                            string LabNo = dr1["ReqNo"].ToString();
                            cmd3.Parameters.Add(new MySqlParameter("@_LabNo" , LabNo));
                            cmd3.Parameters.Add(new MySqlParameter("@_dtEntry", lmcDate));
                            cmd3.Parameters.Add(new MySqlParameter("@_PatientName", dr1["PatName"].ToString()));
                            cmd3.Parameters.Add(new MySqlParameter("@_Age", dr1["Age"].ToString()));
                            cmd3.Parameters.Add(new MySqlParameter("@_Gender", dr1["PatSex"].ToString()));
                            cmd3.Parameters.Add(new MySqlParameter("@_IPOP", dr1["IPOP"].ToString()));
                            cmd3.Parameters.Add(new MySqlParameter("@_TestCode", dr1["TestCode"].ToString()));
                            cmd3.Parameters.Add(new MySqlParameter("@_InvestigationName", dr1["TestName"].ToString()));
                            cmd3.Parameters.Add(new MySqlParameter("@_LabObservation_ID", dr1["ParamCode"].ToString()));
                            cmd3.Parameters.Add(new MySqlParameter("@_LabObservationName", dr1["ParamName"].ToString()));
                        
                      
                        try
                        {
                            cmd3.ExecuteNonQuery();
                            GlobalData.DisplayData("Macdata_Insert: " + dr1["ReqNo"].ToString() + ": " + dr1["ParamName"].ToString());
                            // Parameters are cleared only after a successful call, so each pass
                            // adds a fresh set.
                            cmd3.Parameters.Clear();
                            dr1.Delete();
                            dt.AcceptChanges();
                        }
                        catch (Exception ex)
                        {
                            dl.GeneralLog("Macdata InsertError:" + ex.Message);
                            // Stops at the failing row. Rows remain, so Macissync stays 0 and the
                            // next pass re-queries and re-inserts every row for this lab number.
                            break;
                        }
                    }
                    while (dt.Rows.Count > 0);
                    
                    // Observations are marked done only when every detail row was inserted.
                    if (dt.Rows.Count == 0)
                    {
                        Util.exeQuery(@"update mac_observation set Macissync=1 where labno='"+ MySqlText(dr["Labno"]) +"' ");
                    }
            }
            catch (Exception ex) { dl.GeneralLog((ex.InnerException ?? ex).ToString()); }
            finally
            {
                _objCon.Close();
                _objCon.Dispose();
            }
          
        }

    }

}
