/*
 * Collects rows in an in-memory table and sends them one at a time to the
 * insert_mac_observation_vitek stored procedure. Callers set the string properties, call AddRecord
 * to snapshot them as a row, repeat, then call Insert or SyncRecord. Both send methods first
 * replace dtRecord with a copy of what DataLog.Read_ResultLog returns for it. They then remove
 * each row once its call succeeds and Sync_Log has recorded it, and hand whatever is left to
 * Write_ResultLog. The MySQL connection is made when the object is created and disposed at the end
 * of either send method.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;
public class BDSync
{

    private string _LabNo = "";
    private string _Machine = "";
    private string _Param = "";
    private string _Reading = "";
    private string _Suffix = "";
    private string _Type = "";

    /// <summary>
    /// Insert and SyncRecord each open this connection and close and dispose it in their finally
    /// block; no member creates a replacement.
    /// </summary>
    MySqlConnection _objCon = Util.GetMySqlCon();
    private MySqlTransaction _objTrans;
    bool IsLocalConn = true;
    private string _ParamName = "";
    private string _Interpretation = "";
    private string _ObservationName="";
    private string _dtrun = "";
    /// <summary>
    /// Public, and replaced by a copy inside Insert and SyncRecord, so a reference taken before a
    /// send no longer points at the table being sent.
    /// </summary>
    public DataTable dtRecord;
    /// <summary>
    /// Column names here must match the keys AddRecord writes and the send methods read; columns
    /// added by name alone hold strings.
    /// </summary>
    public BDSync()
    {
        dtRecord = new DataTable();
        dtRecord.Columns.Add("LabNo");
        dtRecord.Columns.Add("Machine");
        dtRecord.Columns.Add("Param");
        dtRecord.Columns.Add("Suffix");
        dtRecord.Columns.Add("Reading");

        dtRecord.Columns.Add("Type");
        dtRecord.Columns.Add("dtrun");
      
        dtRecord.Columns.Add("ParamName");
        dtRecord.Columns.Add("Interpretation");
        dtRecord.Columns.Add("ObservationName");
      
        dtRecord.AcceptChanges();
    }
    public virtual string LabNo
    {
        get
        {
            return _LabNo;
        }
        set
        {
            _LabNo = value;
        }
    }
    public virtual string Machine
    {
        get
        {
            return _Machine;
        }
        set
        {
            _Machine = value;
        }
    }
    public virtual string Param
    {
        get
        {
            return _Param;
        }
        set
        {
            _Param = value;
        }
    }
    public virtual string Reading
    {
        get
        {
            return _Reading;
        }
        set
        {
            _Reading = value;
        }
    }
    public virtual string Suffix
    {
        get
        {
            return _Suffix;
        }
        set
        {
            _Suffix = value;
        }
    }
    public virtual string Type
    {
        get
        {
            return _Type;
        }
        set
        {
            _Type = value;
        }
    }
    /// <summary>
    /// Setting a transaction also sets IsLocalConn to false.
    /// </summary>
    public virtual MySqlTransaction objTrans
    {
        get
        {
            return _objTrans;
        }
        set
        {
            _objTrans = value;
            IsLocalConn = false;
        }
    }
    public virtual string ParamName
    {
        get
        {
            return _ParamName;
        }
        set
        {
            _ParamName = value;
        }
    }
    public virtual string Interpretation
    {
        get
        {
            return _Interpretation;
        }
        set
        {
            _Interpretation = value;
        }
    }
    public virtual string dtrun
    {
        get
        {
            return _dtrun;
        }
        set
        {
            _dtrun = value;
        }
    }

    public virtual string ObservationName
    {
        get
        {
            return _ObservationName;
        }
        set
        {
            _ObservationName = value;
        }
    }
    /// <summary>
    /// Snapshots the current property values into a new row. The properties keep their values
    /// afterward, so a field the caller does not set again is repeated in the next row.
    /// </summary>
    public void AddRecord()
    {
        DataRow dr = dtRecord.NewRow();
        dr["LabNo"] = LabNo;
        dr["Machine"] = Machine;
        dr["Param"] = Param;
        dr["Suffix"] = Suffix;
        dr["Reading"] = Reading;
        dr["Type"] = Type;
        dr["ParamName"] = ParamName;
        dr["Interpretation"] = Interpretation;
        dr["ObservationName"] = ObservationName;
        dr["dtrun"] = dtrun;

        dtRecord.Rows.Add(dr);
        dtRecord.AcceptChanges();
    }

    public void Insert()
    {
        DataLog objLog = new DataLog();
        // The rows sent below are those returned by Read_ResultLog for the current table, not
        // dtRecord as it stood before the call.
        dtRecord = objLog.Read_ResultLog(dtRecord).Copy();
        // Unlike SyncRecord, the rows are written to the result log before the empty check and
        // before any database work starts.
        objLog.Write_ResultLog(dtRecord);
        // Returning here, before the connection opens, is what lets the do-while below assume at
        // least one row.
        if (dtRecord.Rows.Count == 0)
            return;

        try
        {
            _objCon.Open();
            String commandName = "insert_mac_observation_vitek";
            MySqlCommand objcmd = new MySqlCommand(commandName, _objCon);
            objcmd.CommandType = CommandType.StoredProcedure;

            // Always sends row 0: after a successful call the row is deleted and accepted, which
            // removes it, so the next row moves to index 0 and the loop ends on an empty table.
            do
            {
                DataRow dr = dtRecord.Rows[0];
                objcmd.Parameters.Add(new MySqlParameter("@_LabNo", dr["LabNo"].ToString()));
                objcmd.Parameters.Add(new MySqlParameter("@_MachineID", dr["Machine"].ToString()));
                objcmd.Parameters.Add(new MySqlParameter("@_Machine_Param", dr["Param"].ToString()));
                objcmd.Parameters.Add(new MySqlParameter("@_Suffix", dr["Suffix"].ToString()));
                objcmd.Parameters.Add(new MySqlParameter("@_Reading", dr["Reading"].ToString()));
                objcmd.Parameters.Add(new MySqlParameter("@_dtrun", dr["dtrun"].ToString()));
                objcmd.Parameters.Add(new MySqlParameter("@_Type", dr["Type"].ToString()));
                objcmd.Parameters.Add(new MySqlParameter("@_ParamName", dr["ParamName"].ToString()));
                objcmd.Parameters.Add(new MySqlParameter("@_Interpretation", dr["Interpretation"].ToString()));
                objcmd.Parameters.Add(new MySqlParameter("@_ObservationName", dr["ObservationName"].ToString()));
                objcmd.ExecuteNonQuery();
              
                // The one command is reused for every row, so its parameters must be cleared or
                // the next row would add a second set with the same names.
                objcmd.Parameters.Clear();
                objLog.Sync_Log(dr);
                dr.Delete();
                dtRecord.AcceptChanges();
            }
            while (dtRecord.Rows.Count > 0);
        }
        catch (Exception ex)
        {
            // A failure stops the loop; the failing row and all after it are still in dtRecord,
            // because a row is removed only after ExecuteNonQuery and Sync_Log succeed.
            objLog.GeneralLog(ex.Message);
        }
        finally
        {
            // Runs on success and failure alike: after a full run the table is empty, otherwise
            // the unsent rows, failing row first, go to Write_ResultLog.
            objLog.Write_ResultLog(dtRecord);
            _objCon.Close();
            _objCon.Dispose();
        }
    }
    /// <summary>
    /// Same sending loop as Insert, but the result log is not written before sending, and an empty
    /// table returns before the try, so neither the log nor the connection is touched.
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
            String commandName = "insert_mac_observation_vitek";
            MySqlCommand objcmd = new MySqlCommand(commandName, _objCon);
            objcmd.CommandType = CommandType.StoredProcedure;

            do
            {
                DataRow dr = dtRecord.Rows[0];
                objcmd.Parameters.Add(new MySqlParameter("@_LabNo", dr["LabNo"].ToString()));
                objcmd.Parameters.Add(new MySqlParameter("@_MachineID", dr["Machine"].ToString()));
                objcmd.Parameters.Add(new MySqlParameter("@_Machine_Param", dr["Param"].ToString()));
                objcmd.Parameters.Add(new MySqlParameter("@_Suffix", dr["Suffix"].ToString()));
                objcmd.Parameters.Add(new MySqlParameter("@_Reading", dr["Reading"].ToString()));
                objcmd.Parameters.Add(new MySqlParameter("@_dtrun", dr["dtrun"].ToString()));
                objcmd.Parameters.Add(new MySqlParameter("@_Type", dr["Type"].ToString()));
                objcmd.Parameters.Add(new MySqlParameter("@_ParamName", dr["ParamName"].ToString()));
                objcmd.Parameters.Add(new MySqlParameter("@_Interpretation", dr["Interpretation"].ToString()));
                objcmd.Parameters.Add(new MySqlParameter("@_ObservationName", dr["ObservationName"].ToString()));
                objcmd.ExecuteNonQuery();
                objcmd.Parameters.Clear();
                objLog.Sync_Log(dr);
                dr.Delete();
                dtRecord.AcceptChanges();
            }
            while (dtRecord.Rows.Count > 0);
        }
        catch (Exception ex)
        {
            objLog.GeneralLog(ex.Message);
        }
        finally
        {
            objLog.Write_ResultLog(dtRecord);
            _objCon.Close();
            _objCon.Dispose();
        }
    }
    
}
