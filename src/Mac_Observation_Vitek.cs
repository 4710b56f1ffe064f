/*
 * Uses the same buffered insert pattern as Mac_Observation, for readings that also carry a run
 * time, type, parameter name, interpretation and observation name. Callers set the properties and
 * call AddRecord for each reading, then call Insert or SyncRecord. Both methods merge the rows
 * from DataLog.Read_ResultLog into dtRecord, send each row through the shared connection to the
 * insert_mac_observation_vitek stored procedure, and write back whatever was not sent. No QC check
 * or HTTP push happens here.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data;

public class Mac_Observation_Vitek
{
    MySqlTransaction _objTrans;
    public virtual string LabNo
    {
        get { return _LabNo; }
        set { _LabNo = value; }
    }
    public virtual string Machine
    {
        get { return _Machine; }
        set { _Machine = value; }
    }
    public virtual string Param
    {
        get { return _Param; }
        set { _Param = value; }
    }
    public virtual string Reading
    {
        get { return _Reading; }
        set { _Reading = value; }
    }
    public virtual string PatientName
    {
        get { return _PatientName; }
        set { _PatientName = value; }
    }
    public virtual string PatientId
    {
        get { return _PatientId; }
        set { _PatientId = value; }
    }
    public virtual string Suffix
    {
        get { return _Suffix; }
        set { _Suffix = value; }
    }
    public virtual string dtrun
    {
        get { return _dtrun; }
        set { _dtrun = value; }
    }
    public virtual string Type
    {
        get { return _Type; }
        set { _Type = value; }
    }
    public virtual string ParamName
    {
        get { return _ParamName; }
        set { _ParamName = value; }
    }
    public virtual string Interpretation
    {
        get { return _Interpretation; }
        set { _Interpretation = value; }
    }
    public virtual string ObservationName
    {
        get { return _ObservationName; }
        set { _ObservationName = value; }
    }	
    /// <summary>
    /// Pending readings in ten columns. AddRecord, Insert and SyncRecord all use these exact names,
    /// and Read_ResultLog is given this table so the rows it returns share the same layout.
    /// </summary>
    public DataTable dtRecord;
    private string _LabNo = "";
    private string _Machine = "";
    private string _Param = "";
    private string _Reading = "";
    private string _PatientName = "";
    private string _PatientId = "";
    private string _Suffix = "";
    private string _dtrun = "";
    private string _Type = "";
    private string _ParamName = "";
    private string _Interpretation = "";
    private string _ObservationName = "";

    /// <summary>
    /// One connection per instance; Insert and SyncRecord both close and dispose it in their
    /// finally blocks.
    /// </summary>
    MySqlConnection _objCon = Util.GetMySqlCon();
    private bool IsLocalConn = true;

    public Mac_Observation_Vitek()
    {
        dtRecord = new DataTable();
        dtRecord.Columns.Add("LabNo");
        dtRecord.Columns.Add("Machine");
        dtRecord.Columns.Add("Param");
        dtRecord.Columns.Add("Suffix");
        dtRecord.Columns.Add("Reading");
        dtRecord.Columns.Add("dtrun");
        dtRecord.Columns.Add("Type");
        dtRecord.Columns.Add("ParamName");
        dtRecord.Columns.Add("Interpretation");
        dtRecord.Columns.Add("ObservationName");
        dtRecord.AcceptChanges();
    }

    public virtual MySqlTransaction objTrans
    {
        get { return _objTrans; }
        set
        {
            _objTrans = value;
            IsLocalConn = false;
        }
    }

    /// <summary>
    /// Copies the current property values into a new row; PatientName and PatientId are not kept.
    /// The properties are not reset after the call, so each must be overwritten before the next
    /// reading.
    /// </summary>
    public void AddRecord()
    {
        DataRow dr = dtRecord.NewRow();
        dr["LabNo"] = LabNo;
        dr["Machine"] = Machine;
        dr["Param"] = Param;
        dr["Suffix"] = Suffix;
        dr["Reading"] = Reading;
        dr["dtrun"] = dtrun;
        dr["Type"] = Type;
        dr["ParamName"] = ParamName;
        dr["Interpretation"] = Interpretation;
        dr["ObservationName"] = ObservationName;
        dtRecord.Rows.Add(dr);
        dtRecord.AcceptChanges();
    }

    public void Insert()
    {
        DataLog dLog = new DataLog();
        // Merges the read-back rows into the buffer as a copy, then passes the merged buffer to
        // Write_ResultLog before anything is sent.
        dtRecord = dLog.Read_ResultLog(dtRecord).Copy();
        dLog.Write_ResultLog(dtRecord);
        // With nothing buffered, the method returns without opening the connection.
        if (dtRecord.Rows.Count == 0) return;
        try
        {
            _objCon.Open();
            string sp = "insert_mac_observation_vitek";
            MySqlCommand cmd = new MySqlCommand(sp, _objCon);
            cmd.CommandType = CommandType.StoredProcedure;
            do
            {
                // Row 0 is always the next row to send. Deleting it and calling AcceptChanges
                // moves the rest up, so the loop runs once per row and stops when the table is
                // empty.
                DataRow dr = dtRecord.Rows[0];
                cmd.Parameters.Add(new MySqlParameter("@_LabNo", dr["LabNo"].ToString()));
                cmd.Parameters.Add(new MySqlParameter("@_MachineID", dr["Machine"].ToString()));
                cmd.Parameters.Add(new MySqlParameter("@_Machine_Param", dr["Param"].ToString()));
                cmd.Parameters.Add(new MySqlParameter("@_Suffix", dr["Suffix"].ToString()));
                cmd.Parameters.Add(new MySqlParameter("@_Reading", dr["Reading"].ToString()));
                cmd.Parameters.Add(new MySqlParameter("@_dtrun", dr["dtrun"].ToString()));
                cmd.Parameters.Add(new MySqlParameter("@_Type", dr["Type"].ToString()));
                cmd.Parameters.Add(new MySqlParameter("@_ParamName", dr["ParamName"].ToString()));
                cmd.Parameters.Add(new MySqlParameter("@_Interpretation", dr["Interpretation"].ToString()));
                cmd.Parameters.Add(new MySqlParameter("@_ObservationName", dr["ObservationName"].ToString()));

                cmd.ExecuteNonQuery();
                // Clearing the parameters lets the reused command take a fresh set of the same ten
                // names for the next row.
                cmd.Parameters.Clear();
                // A row is passed to Sync_Log and removed only after its insert has succeeded.
                dLog.Sync_Log(dr);
                dr.Delete();
                dtRecord.AcceptChanges();
            }
            while (dtRecord.Rows.Count > 0);
        }
        catch (Exception ex) { dLog.GeneralLog(ex.Message); }
        finally
        {
            // Writes the unsent rows back; after a full run this is an empty table.
            dLog.Write_ResultLog(dtRecord);
            _objCon.Close();
            _objCon.Dispose();
        }
    }

    #region Sync

    /// <summary>
    /// Works the same as Insert, except the buffer is not written back before the loop; only the
    /// finally block hands the remaining rows to Write_ResultLog.
    /// </summary>
    public void SyncRecord()
    {
        DataLog dLog = new DataLog();
        dtRecord = dLog.Read_ResultLog(dtRecord).Copy();
        if (dtRecord.Rows.Count == 0) return;
        try
        {
            _objCon.Open();
            string sp = "insert_mac_observation_vitek";
            MySqlCommand cmd = new MySqlCommand(sp, _objCon);
            cmd.CommandType = CommandType.StoredProcedure;

            do
            {
                DataRow dr = dtRecord.Rows[0];
                cmd.Parameters.Add(new MySqlParameter("@_LabNo", dr["LabNo"].ToString()));
                cmd.Parameters.Add(new MySqlParameter("@_MachineID", dr["Machine"].ToString()));
                cmd.Parameters.Add(new MySqlParameter("@_Machine_Param", dr["Param"].ToString()));
                cmd.Parameters.Add(new MySqlParameter("@_Suffix", dr["Suffix"].ToString()));
                cmd.Parameters.Add(new MySqlParameter("@_Reading", dr["Reading"].ToString()));
                cmd.Parameters.Add(new MySqlParameter("@_dtrun", dr["dtrun"].ToString()));
                cmd.Parameters.Add(new MySqlParameter("@_Type", dr["Type"].ToString()));
                cmd.Parameters.Add(new MySqlParameter("@_ParamName", dr["ParamName"].ToString()));
                cmd.Parameters.Add(new MySqlParameter("@_Interpretation", dr["Interpretation"].ToString()));
                cmd.Parameters.Add(new MySqlParameter("@_ObservationName", dr["ObservationName"].ToString()));

                cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
                dLog.Sync_Log(dr);
                dr.Delete();
                dtRecord.AcceptChanges();
            } while (dtRecord.Rows.Count > 0);
        }
        catch (Exception ex)
        {
            dLog.GeneralLog(ex.Message);
        }
        finally
        {
            dLog.Write_ResultLog(dtRecord);
            _objCon.Close();
            _objCon.Dispose();
        }
    }

    #endregion
}
