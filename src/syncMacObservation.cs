/*
 * Copies today's unsynced machine observations into the local database on a timer. load runs the
 * worker once and then on every SyncInterval tick, unless a pass is still busy. A pass reads
 * mac_observation rows dated today with isSync=0 through Util, sends each one to the
 * insert_mac_observation_insert procedure on a Util_local connection, marks it synced, and records
 * it in the ORDERINFO log and the daily Synced file.
 */
using DataServer;
using System;
using System.Timers;
using System.ComponentModel;
using System.Data;

public class syncMacObservation
{
    BackgroundWorker bwWork = new BackgroundWorker();
    public void load()
    {
        System.Timers.Timer time = new System.Timers.Timer();
        time.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        time.Elapsed += new System.Timers.ElapsedEventHandler(time_Elapsed);
        time.Enabled = true;
        time.Start();

        bwWork.DoWork += new System.ComponentModel.DoWorkEventHandler(bwWork_DoWork);
        bwWork.RunWorkerAsync();
    }

    void bwWork_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
    {
        syncData();
    }

    void syncData()
    {
        DataLog dl = new DataLog();
        DataLog dlm = new DataLog();
        // Only rows entered on the current date are read, so rows still unsynced when the date
        // changes are not picked up on later days.
        DataTable dt = Util.getDT(" SELECT * FROM `mac_observation` WHERE DATE(`dtEntry`)=CURRENT_DATE AND isSync=0 ");

        dlm.strPrefix = "ORDERINFO";
        dlm.GeneralLog(" SELECT * FROM `mac_observation` WHERE DATE(`dtEntry`)=CURRENT_DATE AND isSync=0 ");

        MySql.Data.MySqlClient.MySqlConnection con = Util_local.GetMySqlCon();
        try
        {
            con.Open();
            string storProc = "insert_mac_observation_insert";
            MySql.Data.MySqlClient.MySqlCommand cmd = new MySql.Data.MySqlClient.MySqlCommand(storProc, con);
            cmd.CommandType = CommandType.StoredProcedure;
            string UserId = "1529";
            // Always takes the first row and removes it once processed, so the loop ends when the
            // table is empty.
            while (dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];
                cmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_LabNo", dr["LabNo"].ToString()));
                cmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_MachineID", dr["Machine_ID"].ToString()));
                cmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Machine_Param", dr["Machine_ParamID"].ToString()));
                cmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Suffix", ""));
                cmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Reading", dr["Reading"].ToString()));
                cmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Result", dr["Result"].ToString()));
                cmd.ExecuteNonQuery();

                // The flag is set only after the procedure returns, so a row whose update is not
                // reached stays at isSync=0 and comes back on a later pass.
                Util.exeQuery("update mac_observation set isSync=1 where id='" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(dr["id"].ToString()) + "'");
                dlm.GeneralLog("update mac_observation set isSync=1 where id='" + dr["id"].ToString() + "'");
                // The command is reused, so its parameters are cleared before the next row adds
                // them again.
                cmd.Parameters.Clear();

                // Logged before Delete, since a deleted row's values can no longer be read.
                dl.Sync_Log(dr);
                dr.Delete();
                // Delete marks the row, and AcceptChanges removes it from Rows, which moves the
                // next row to index 0.
                dt.AcceptChanges();
            }
        }
        catch (Exception ex)
        {
            // Any error ends the pass, and the remaining rows stay unsynced for the next one.
            dl.GeneralLog(ex.Message);
        }
        finally
        {
            // The local connection is closed whether or not the pass completed.
            con.Close();
            con.Dispose();
        }
    }

    private void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        if (!bwWork.IsBusy) bwWork.RunWorkerAsync();
    }
}
