/*
 * Flags measurement rows as synced in an OLE DB database by setting issync to 1 on every
 * MeasureData row whose Barcode equals a staged LabNo. Lab numbers go into dtRecord through
 * AddRecord. Insert or SyncRecord then swaps that table for a copy of DataLog.Read_ResultLog's
 * output and runs one update per row. Each updated row is logged with Sync_Log and removed, and
 * the remainder is handed to Write_ResultLog at the end. Insert waits half a second before it
 * starts, and SyncRecord does not.
 */
using DataServer;
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;

public class Mac_Observation_Access_g8
{
    OleDbTransaction _objTrans;
    /// <summary>
    /// Carries only LabNo and IsSync. The patient and reading properties are never copied into it.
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
    /// Opened inside Insert or SyncRecord and closed and disposed in their finally blocks. It is
    /// not touched when those methods return early on an empty table.
    /// </summary>
    private OleDbConnection _objCon = Util_Oledb.GetOleDbCon();


    public virtual OleDbTransaction objTrans
    {
        get { return _objTrans; }
        set { _objTrans = value; IsLocalConn = false; }

    }

    bool IsLocalConn = true;

    public Mac_Observation_Access_g8()
    {
        dtRecord = new DataTable();
        dtRecord.Columns.Add("LabNo");
        dtRecord.Columns.Add("IsSync");
        dtRecord.AcceptChanges();
    }


    /// <summary>
    /// Reads LabNo and IsSync from the properties at call time, so assign them before each call.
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
        // Blocks the calling thread for 500 ms before the staged rows are read and written back.
        System.Threading.Thread.Sleep(500);
        DataLog objLog = new DataLog();
        // Replaces dtRecord with a copy of Read_ResultLog's result, so only the rows in that
        // result get processed.
        dtRecord = objLog.Read_ResultLog(dtRecord).Copy();
        objLog.Write_ResultLog(dtRecord);
        // An empty table returns here, before the connection is opened. Otherwise the check
        // guarantees that Rows[0] exists for the do-while.
        if (dtRecord.Rows.Count == 0)
            return;
        else
        { 
        try
        {
            _objCon.Open();

            do
            {
                DataRow dr = dtRecord.Rows[0];

                // There is no result filter, so every MeasureData row with this barcode is marked.
                // The single ? is filled by position from the value added below.
                String strSQL = "update MeasureData set issync=1  where Barcode=? ";
                OleDbCommand objSql = new OleDbCommand(strSQL, _objCon);
                objSql.CommandType = CommandType.Text;
                // LabNo is the only value sent. IsSync stays in the row unused by the update.
                objSql.Parameters.AddWithValue("?", dr["LabNo"].ToString());
                objSql.ExecuteNonQuery();
                objSql.Parameters.Clear();


                // Must come before Delete, because a row's values cannot be read once it is
                // deleted.
                objLog.Sync_Log(dr);
                dr.Delete();
                // Without AcceptChanges the deleted row would stay at Rows[0], and the loop would
                // never see Count fall.
                dtRecord.AcceptChanges();
            } while (dtRecord.Rows.Count > 0);


        }
        catch (Exception ex)
        {
            // Logs the inner exception's full text if present, and otherwise only the message. The
            // row that failed and all later rows are still in dtRecord.
            objLog.GeneralLog(ex.InnerException != null ? ex.InnerException.ToString() : ex.Message);
        }
        finally
        {
            // On success the table is empty here, and after an exception it holds the rows not yet
            // marked.
            objLog.Write_ResultLog(dtRecord);
            _objCon.Close();
            _objCon.Dispose();
        }
        }
    }


    /// <summary>
    /// Works like Insert but skips both the 500 ms pause and the Write_ResultLog call before the
    /// empty check.
    /// </summary>
    public void SyncRecord()
    {
        DataLog objLog = new DataLog();
        dtRecord = objLog.Read_ResultLog(dtRecord).Copy();
        if (dtRecord.Rows.Count == 0)
            return;
        else
        {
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


}
