/*
 * Copies booking rows returned by the fetch_Data procedure into the insert_main_table_booking
 * procedure on a timer. Each pass runs on a background worker, which the timer starts only when it
 * is idle. A pass sends the rows one at a time over _objCon and calls sync_data only when every
 * row went through. A row is removed from the local table only after its insert succeeds, so a
 * failure stops the pass at the row that failed.
 */
using DataServer;
using System;
using MySql.Data.MySqlClient;
using System.Data;
using System.Windows.Forms;
using System.Timers;
using System.Threading;
using Newtonsoft.Json;
using System.ComponentModel;

    public class DataSyncApp
    {
        /// <summary>
        /// One connection is created per instance; the finally block closes and disposes it after
        /// each pass, and the next pass opens it again.
        /// </summary>
        MySqlConnection _objCon = Util_local.GetMySqlCon();
        /// <summary>
        /// Runs MYDATA off the timer thread; IsBusy keeps passes from overlapping.
        /// </summary>
        BackgroundWorker bwWork = new BackgroundWorker();
         string Machine = "";
        public void load()
        {
            Machine = Util.getApp("Machine");
            System.Timers.Timer t = new System.Timers.Timer();
            // SyncInterval is in milliseconds and must be positive for the timer.
            t.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            t.Elapsed += new ElapsedEventHandler(time_Elapsed);
            t.Enabled = true;
            t.Start();
            bwWork.DoWork += new System.ComponentModel.DoWorkEventHandler(bwWork_DoWork);
            bwWork.RunWorkerAsync(); ;
        }

        private void bwWork_DoWork(object sender, DoWorkEventArgs e)
        {
            MYDATA();   
        }

        public void MYDATA()
        {
            try
            {
                // Rows to send come from fetch_Data; an empty result ends the pass without
                // touching _objCon.
                DataTable dt = Util.getDT(" CALL fetch_Data ();");

                int done = 0;

                if (dt.Rows.Count > 0)
                {

                    DataLog dlInsertError = new DataLog();
                    dlInsertError.strPrefix = "insertError";
                    try
                    {
                        // Opened once before the loop; each row then closes and reopens it below.
                        _objCon.Open();
                        DataRow dr;
                        string strQry = "insert_main_table_booking";
                        // One command serves every row; its parameters are cleared after each
                        // execution, so each row starts with an empty list.
                        MySqlCommand Cmd = new MySqlCommand(strQry, _objCon);
                        Cmd.CommandType = CommandType.StoredProcedure;
                        do
                        {
                            // Always row 0: a sent row is deleted and AcceptChanges removes it, so
                            // the next row moves up and the loop ends when the table is empty.
                            dr = dt.Rows[0];

                            Cmd.Parameters.Add(new MySqlParameter("@_InterfaceCompany", dr["InterfaceCompany"].ToString()));
                            Cmd.Parameters.Add(new MySqlParameter("@_LedgerTransactionNo", dr["LedgerTransactionNo"].ToString()));
                            Cmd.Parameters.Add(new MySqlParameter("@_OPDNo", dr["OPDNo"].ToString()));
                            Cmd.Parameters.Add(new MySqlParameter("@_IPDNo", dr["IPDNo"].ToString()));
                            Cmd.Parameters.Add(new MySqlParameter("@_UHID", dr["UHID"].ToString()));
                            Cmd.Parameters.Add(new MySqlParameter("@_WardNo", dr["WardNo"].ToString()));
                            Cmd.Parameters.Add(new MySqlParameter("@_BedNo", dr["BedNo"].ToString()));
                            Cmd.Parameters.Add(new MySqlParameter("@_ItemID", dr["ItemID"].ToString()));
                            Cmd.Parameters.Add(new MySqlParameter("@_ItemName", dr["ItemName"].ToString()));
                            Cmd.Parameters.Add(new MySqlParameter("@_Title", dr["Title"].ToString()));
                            Cmd.Parameters.Add(new MySqlParameter("@_PName", dr["PName"].ToString()));
                            Cmd.Parameters.Add(new MySqlParameter("@_Age", dr["Age"].ToString()));
                            Cmd.Parameters.Add(new MySqlParameter("@_Gender", dr["Gender"].ToString()));
                            Cmd.Parameters.Add(new MySqlParameter("@_Mobile", dr["Mobile"].ToString()));
                            Cmd.Parameters.Add(new MySqlParameter("@_Address", dr["Address"].ToString()));
                            Cmd.Parameters.Add(new MySqlParameter("@_Doctor_ID", dr["Doctor_ID"].ToString()));
                            Cmd.Parameters.Add(new MySqlParameter("@_DoctorName", dr["DoctorName"].ToString()));
                            // CentreID, Panel_ID and IsSync are parsed as integers; a non-numeric
                            // value throws before the insert and ends the pass at this row.
                            Cmd.Parameters.Add(new MySqlParameter("@_CentreID", int.Parse(dr["CentreID"].ToString())));
                            Cmd.Parameters.Add(new MySqlParameter("@_Panel_ID", int.Parse(dr["Panel_ID"].ToString())));
                            Cmd.Parameters.Add(new MySqlParameter("@_PanelName", dr["PanelName"].ToString()));
                            Cmd.Parameters.Add(new MySqlParameter("@_Comments", dr["Comments"].ToString()));
                            Cmd.Parameters.Add(new MySqlParameter("@_PatientType", dr["PatientType"].ToString()));
                            Cmd.Parameters.Add(new MySqlParameter("@_IsSync", int.Parse(dr["IsSync"].ToString())));
                            Cmd.Parameters.Add(new MySqlParameter("@_SyncDate", dr["SyncDate"].ToString()));
                            Cmd.Parameters.Add(new MySqlParameter("@_STATUS", dr["STATUS"].ToString()));
                            string opdno = dt.Rows[0]["OPDNo"].ToString();

                            // Reconnects before each row; if the connection cannot be opened this
                            // pass stops and the next timer tick tries again.
                            do
                            {
                                try
                                {
                                    _objCon.Close();
                                    _objCon.Open();
                                }
                                catch (Exception ex)
                                {
                                    throw;
                                }
                            } while (_objCon.State == ConnectionState.Closed);

                            // The row is removed only after ExecuteNonQuery succeeds, so after any
                            // failure row 0 is still the row that failed.
                            Cmd.ExecuteNonQuery();
                            Cmd.Parameters.Clear();
                            dr.Delete();
                            dt.AcceptChanges();
                        } while (dt.Rows.Count > 0);


                        // Set only when the loop finishes with every row sent.
                        done = 1;
                    }
                    catch (Exception ex)
                    {
                        // Logs the identifiers of row 0, which is the row that failed.
                        dlInsertError.GeneralLog(DateTime.Now + " NotInserted :OPDNo: " + dt.Rows[0]["OPDNo"].ToString() + " IPDNo : " + dt.Rows[0]["IPDNo"].ToString());
                        dlInsertError.GeneralLog(ex.ToString());
                        if (ex.InnerException != null)
                            dlInsertError.GeneralLog(ex.InnerException.ToString());
                    }
                    finally
                    {
                        _objCon.Close();
                        _objCon.Dispose();
                    }


                    // sync_data runs only after a complete pass; any failure skips it until a
                    // later pass sends all rows.
                    if (dt.Rows.Count == 0 && done == 1)
                    {
                        Util.exeScalar(" CALL sync_data(); ");
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from fetch_Data or sync_data are shown on screen and do not stop the
                // timer.
                GlobalData.DisplayData(ex.ToString());
            }
        }

       

      

        /// <summary>
        /// Starts a new pass only if the previous one has finished.
        /// </summary>
        private void time_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!bwWork.IsBusy)
                bwWork.RunWorkerAsync();
        }
    }
