/*
 * Marks sample results as synced in an OLE DB database. For each staged LabNo it sets issync to 1
 * on the SAMPLE_ITEM_TEST_RESULT rows whose SAMPLE_ID matches and whose result is above zero. Lab
 * numbers are staged into dtRecord through AddRecord. Insert or SyncRecord then replaces that
 * table with a copy of what DataLog.Read_ResultLog returns and runs one update per row. Each
 * updated row is passed to Sync_Log and dropped from the table, and whatever remains is passed to
 * Write_ResultLog at the end.
 */
using DataServer;
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;


public class Mac_Observation_Access
{
    OleDbTransaction _objTrans;
    /// <summary>
    /// Holds only the LabNo and IsSync columns. None of the other properties are stored in it.
    /// </summary>
    public DataTable dtRecord;
    #region Get/Set

    private string _LabNo = "";

    public virtual string LabNo
    {
        get { return _LabNo; }
        set { _LabNo = value; }
    }
    private string _IsSync = "";

    public virtual string IsSync
    {
        get { return _IsSync; }
        set { _IsSync = value; }
    }
    private string _Machine = "";

    public virtual string Machine
    {
        get { return _Machine; }
        set { _Machine = value; }
    }
    private string _Param = "";

    public virtual string Param
    {
        get { return _Param; }
        set { _Param = value; }
    }
    private string _Reading = "";

    public virtual string Reading
    {
        get { return _Reading; }
        set { _Reading = value; }
    }
    private string _PatientName = "";

    public virtual string PatientName
    {
        get { return _PatientName; }
        set { _PatientName = value; }
    }
    private string _PatientId = "";

    public virtual string PatientId
    {
        get { return _PatientId; }
        set { _PatientId = value; }
    }
    private string _Suffix = "";

    public virtual string Suffix
    {
        get { return _Suffix; }
        set { _Suffix = value; }
    }
    #endregion


    /// <summary>
    /// Created with the instance, opened by Insert or SyncRecord, and closed and disposed in their
    /// finally blocks. An early return on an empty table skips all of this.
    /// </summary>
    private OleDbConnection _objCon = Util_Oledb.GetOleDbCon();


    public virtual OleDbTransaction objTrans
    {
        get { return _objTrans; }
        set { _objTrans = value; IsLocalConn = false; }

    }

    bool IsLocalConn = true;

    public Mac_Observation_Access()
    {
        dtRecord = new DataTable();
        dtRecord.Columns.Add("LabNo");
        dtRecord.Columns.Add("IsSync");
        dtRecord.AcceptChanges();
    }


    /// <summary>
    /// Takes LabNo and IsSync from the properties as they are at call time, so set both before each
    /// call.
    /// </summary>
    public void AddRecord()
    {
        DataRow dr = dtRecord.NewRow();
        dr["LabNo"] = LabNo;
        dr["IsSync"] = IsSync;
        dtRecord.Rows.Add(dr);
        dtRecord.AcceptChanges();
    }

    /// <summary>
    /// Insert, Sync Data
    /// </summary>
    public void Insert()
    {
        DataLog objLog = new DataLog();
        // The copy replaces dtRecord, so the rows processed are the ones Read_ResultLog's result
        // contains.
        dtRecord = objLog.Read_ResultLog(dtRecord).Copy();
        objLog.Write_ResultLog(dtRecord);
        // This check comes before the try, so an empty table leaves the connection unopened. It
        // also ensures that Rows[0] exists on the first pass of the loop.
        if (dtRecord.Rows.Count == 0)
            return;
        try
        {
            _objCon.Open();

            do
            {
                DataRow dr = dtRecord.Rows[0];

                // Samples whose result is 0 or less are not marked. OLE DB binds each ? by
                // position, so the one value added below fills SAMPLE_ID.
                String strSQL = "update SAMPLE_ITEM_TEST_RESULT set issync=1  where SAMPLE_ID=? and result >0 ";
                // A new command is built for each row on the one connection that stays open.
                OleDbCommand objSql = new OleDbCommand(strSQL, _objCon);
                objSql.CommandType = CommandType.Text;
                // Only LabNo is sent. The IsSync column stays in the table but plays no part in
                // the update.
                objSql.Parameters.AddWithValue("?", dr["LabNo"].ToString());
                objSql.ExecuteNonQuery();
                objSql.Parameters.Clear();


                // Sync_Log runs while the row is still readable, because a deleted row's values
                // cannot be accessed.
                objLog.Sync_Log(dr);
                dr.Delete();
                // Removes the deleted row so that the next pending row moves to index 0 and Count
                // falls toward zero.
                dtRecord.AcceptChanges();
            } while (dtRecord.Rows.Count > 0);


        }
        catch (Exception ex)
        {
            // Logs the inner exception's full text when there is one, and otherwise only the
            // message. The failing row and those after it stay in dtRecord.
            objLog.GeneralLog(ex.InnerException != null ? ex.InnerException.ToString() : ex.Message);
        }
        finally
        {
            // Hands back whatever is left, which is nothing after a full run and the unsent rows
            // after a failure.
            objLog.Write_ResultLog(dtRecord);
            _objCon.Close();
            _objCon.Dispose();
        }
    }


    /// <summary>
    /// Works the same way as Insert, except that it does not call Write_ResultLog before checking
    /// for an empty table.
    /// </summary>
    public void SyncRecord()
    {
        DataLog objLog = new DataLog();
        dtRecord = objLog.Read_ResultLog(dtRecord).Copy();
        if (dtRecord.Rows.Count == 0)
            return;
        try
        {
            _objCon.Open();

            do
            {
                DataRow dr = dtRecord.Rows[0];

                String strSQL = "update SAMPLE_ITEM_TEST_RESULT set issync=1 where SAMPLE_ID=? and result >0  ";
                OleDbCommand objSql = new OleDbCommand(strSQL, _objCon);
                objSql.CommandType = CommandType.Text;
                objSql.Parameters.AddWithValue("?", dr["LabNo"].ToString());
                objSql.ExecuteNonQuery();
                objSql.Parameters.Clear();


                objLog.Sync_Log(dr);
                dr.Delete();
                dtRecord.AcceptChanges();
            } while (dtRecord.Rows.Count > 0);

        }
        catch (Exception ex)
        {
            objLog.GeneralLog(ex.InnerException != null ? ex.InnerException.ToString() : ex.Message);
        }
        finally
        {
            objLog.Write_ResultLog(dtRecord);
            _objCon.Close();
            _objCon.Dispose();
        }
    }


}
