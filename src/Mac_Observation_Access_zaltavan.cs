/*
 * Sets issync to 1 on MeasureData rows in an OLE DB database, matching Barcode against each LabNo
 * staged in dtRecord. AddRecord stages the values. Insert or SyncRecord then replaces the table
 * with a copy of what DataLog.Read_ResultLog returns and updates one barcode at a time. Every
 * barcode that is processed is passed to Sync_Log and removed from the table. Any rows still
 * pending are given to Write_ResultLog when the method finishes.
 */
using DataServer;
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;


public class Mac_Observation_Access_zaltavan
{
    OleDbTransaction _objTrans;
    /// <summary>
    /// Has only the LabNo and IsSync columns. The other properties are not stored in it.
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
    /// Opened by Insert or SyncRecord and closed and disposed in their finally blocks. An early
    /// return on an empty table leaves it alone.
    /// </summary>
    private OleDbConnection _objCon = Util_Oledb.GetOleDbCon();


    public virtual OleDbTransaction objTrans
    {
        get { return _objTrans; }
        set { _objTrans = value; IsLocalConn = false; }

    }

    bool IsLocalConn = true;

    public Mac_Observation_Access_zaltavan()
    {
        dtRecord = new DataTable();
        dtRecord.Columns.Add("LabNo");
        dtRecord.Columns.Add("IsSync");
        dtRecord.AcceptChanges();
    }


    /// <summary>
    /// Uses the LabNo and IsSync values current at call time, so set them before each call.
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
        // The rows processed are those in the copy of Read_ResultLog's result, which replaces the
        // table built by AddRecord.
        dtRecord = objLog.Read_ResultLog(dtRecord).Copy();
        objLog.Write_ResultLog(dtRecord);
        // Returning before the try keeps the connection closed on an empty table, and it
        // guarantees that Rows[0] exists on the first pass.
        if (dtRecord.Rows.Count == 0)
            return;
        try
        {
            _objCon.Open();

            do
            {
                DataRow dr = dtRecord.Rows[0];

                // No other condition is applied, so all MeasureData rows with this barcode get
                // issync set to 1.
                String strSQL = "update MeasureData set issync=1  where Barcode=? ";
                OleDbCommand objSql = new OleDbCommand(strSQL, _objCon);
                objSql.CommandType = CommandType.Text;
                // OLE DB fills each ? by position, so this one value becomes the Barcode. IsSync
                // is not sent.
                objSql.Parameters.AddWithValue("?", dr["LabNo"].ToString());
                objSql.ExecuteNonQuery();
                objSql.Parameters.Clear();


                // Called before Delete, while the row's values can still be read.
                objLog.Sync_Log(dr);
                dr.Delete();
                // Removing the deleted row brings the next pending row to index 0. Without this
                // the loop would keep reading the same deleted row.
                dtRecord.AcceptChanges();
            } while (dtRecord.Rows.Count > 0);


        }
        catch (Exception ex)
        {
            // Writes the inner exception's full text when available, and otherwise the message.
            // The rows from the failing one onward are left in dtRecord.
            objLog.GeneralLog(ex.InnerException != null ? ex.InnerException.ToString() : ex.Message);
        }
        finally
        {
            // Passes back the rows still pending: none after a full run, or the unsent ones after
            // an error.
            objLog.Write_ResultLog(dtRecord);
            _objCon.Close();
            _objCon.Dispose();
        }
    }


    /// <summary>
    /// Same as Insert, except that Write_ResultLog is not called before the empty check.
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

                String strSQL = "update MeasureData set issync=1  where Barcode=? ";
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
