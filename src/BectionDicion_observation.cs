/*
 * Collects instrument observation readings in an in-memory DataTable and writes them one row at a
 * time into MySQL through the stored procedure insert_mac_observation_bd. Callers set the public
 * properties and call AddRecord for each reading, then call Insert or SyncRecord. Both of those
 * methods first replace dtRecord with a copy of what DataLog.Read_ResultLog returns for it, so the
 * rows sent are whatever that call yields. Each row that is sent is passed to Sync_Log and removed
 * from the table before the next one is read. Rows left unsent are handed to Write_ResultLog at
 * the end.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;


public class BectionDicion_observation
{
    MySqlTransaction _objTrans;
    /// <summary>
    /// Staging table of pending rows. Its eight column names are the keys AddRecord writes and
    /// Insert and SyncRecord read, so renaming a column means changing all three.
    /// </summary>
    public DataTable dtRecord;
    #region Get/Set

    private string _LabNo = "";

    public virtual string LabNo
    {
        get { return _LabNo; }
        set { _LabNo = value; }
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

    private string _PatientId = "";

    private string _Suffix = "";

    public virtual string Suffix
    {
        get { return _Suffix; }
        set { _Suffix = value; }
    }
    private string _mic = "";

    public virtual string mic
    {
        get { return _mic; }
        set { _mic = value; }
    }
    private string _Type = "";

    public virtual string Type
    {
        get { return _Type; }
        set { _Type = value; }
    }
    private string _ParamName = "";

    public virtual string ParamName
    {
        get { return _ParamName; }
        set { _ParamName = value; }
    }
    #endregion


    /// <summary>
    /// Created when the instance is constructed. Insert and SyncRecord open it, then close and
    /// dispose it in their finally blocks. When the table is empty they return before the try, so
    /// the connection is left untouched.
    /// </summary>
    private MySqlConnection _objCon = Util.GetMySqlCon();


    public virtual MySqlTransaction objTrans
    {
        get { return _objTrans; }
        set { _objTrans = value; IsLocalConn = false; }

    }


    bool IsLocalConn = true;

    public BectionDicion_observation()
    {
        dtRecord = new DataTable();
        dtRecord.Columns.Add("LabNo");
        dtRecord.Columns.Add("Machine");
        dtRecord.Columns.Add("Param");
        dtRecord.Columns.Add("Suffix");
        dtRecord.Columns.Add("Reading");
        dtRecord.Columns.Add("mic");

        dtRecord.Columns.Add("Type");
        dtRecord.Columns.Add("ParamName");
        // Marks the empty schema as unchanged before any rows are added.
        dtRecord.AcceptChanges();
    }


    /// <summary>
    /// Copies the current property values into a new row, so set every property before each call. A
    /// property that is not reassigned keeps its value from the previous row.
    /// </summary>
    public void AddRecord()
    {
        DataRow dr = dtRecord.NewRow();
        dr["LabNo"] = LabNo;
        dr["Machine"] = Machine;
        dr["Param"] = Param;
        dr["Suffix"] = Suffix;
        dr["Reading"] = Reading;
        dr["mic"] = mic;
        dr["Type"] = Type;
        dr["ParamName"] = ParamName;
        dtRecord.Rows.Add(dr);
        // Commits the added row so that it is in the Unchanged state like every other row in the
        // table.
        dtRecord.AcceptChanges();
    }

    /// <summary>
    /// Insert, Sync Data
    /// </summary>
    public void Insert()
    {
        DataLog objLog = new DataLog();
        // The copy of the returned table replaces dtRecord, so rows added with AddRecord reach the
        // database only if Read_ResultLog's result contains them.
        dtRecord = objLog.Read_ResultLog(dtRecord).Copy();
        objLog.Write_ResultLog(dtRecord);
        // Returning here, before the try, means the connection is neither opened nor disposed. The
        // check also guarantees that Rows[0] exists on the first pass of the do-while.
        if (dtRecord.Rows.Count == 0)
            return;
        try
        {
            _objCon.Open();

            String strSQL = "insert_mac_observation_bd";
            // One command object is reused for every row, and its parameters are bound by name to
            // the stored procedure.
            MySqlCommand objSql = new MySqlCommand(strSQL, _objCon);
            objSql.CommandType = CommandType.StoredProcedure;


            do
            {
                // Always reads the first row, because each processed row is removed before the
                // loop repeats.
                DataRow dr = dtRecord.Rows[0];

                objSql.Parameters.Add(new MySqlParameter("@_LabNo", (dr["LabNo"].ToString())));
                // The Machine and Param columns feed the @_MachineID and @_Machine_Param
                // parameters.
                objSql.Parameters.Add(new MySqlParameter("@_MachineID", (dr["Machine"].ToString())));
                objSql.Parameters.Add(new MySqlParameter("@_Machine_Param", (dr["Param"].ToString())));
                objSql.Parameters.Add(new MySqlParameter("@_Suffix", (dr["Suffix"].ToString())));
                objSql.Parameters.Add(new MySqlParameter("@_Reading", (dr["Reading"].ToString())));
                objSql.Parameters.Add(new MySqlParameter("@_mic", (dr["mic"].ToString())));
                objSql.Parameters.Add(new MySqlParameter("@_Type", (dr["Type"].ToString())));
                objSql.Parameters.Add(new MySqlParameter("@_ParamName", (dr["ParamName"].ToString())));
                objSql.ExecuteNonQuery();

                // The command is reused, so without this call the next row would add a second set
                // of the same parameter names.
                objSql.Parameters.Clear();

                // Sync_Log must run before Delete, because the values of a deleted row can no
                // longer be read.
                objLog.Sync_Log(dr);
                dr.Delete();
                // AcceptChanges takes the deleted row out of Rows. Without it, the row would stay
                // at index 0 and Count would never drop.
                dtRecord.AcceptChanges();
            } while (dtRecord.Rows.Count > 0);


        }
        catch (Exception ex)
        {
            // If ExecuteNonQuery throws, the removal steps for that row never run. The failing row
            // and every row after it therefore stay in dtRecord.
            objLog.GeneralLog(ex.Message);
        }
        finally
        {
            // Runs on both paths. After a full run the table is empty, and after a failure it
            // holds the rows that were not sent.
            objLog.Write_ResultLog(dtRecord);
            _objCon.Close();
            _objCon.Dispose();
        }
    }


    /// <summary>
    /// Works the same way as Insert, except that it does not call Write_ResultLog before the empty
    /// check.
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

            String strSQL = "insert_mac_observation_bd";
            MySqlCommand objSql = new MySqlCommand(strSQL, _objCon);
            objSql.CommandType = CommandType.StoredProcedure;


            do
            {
                DataRow dr = dtRecord.Rows[0];

                objSql.Parameters.Add(new MySqlParameter("@_LabNo", (dr["LabNo"].ToString())));
                objSql.Parameters.Add(new MySqlParameter("@_MachineID", (dr["Machine"].ToString())));
                objSql.Parameters.Add(new MySqlParameter("@_Machine_Param", (dr["Param"].ToString())));
                objSql.Parameters.Add(new MySqlParameter("@_Suffix", (dr["Suffix"].ToString())));
                objSql.Parameters.Add(new MySqlParameter("@_Reading", (dr["Reading"].ToString())));
                objSql.Parameters.Add(new MySqlParameter("@_mic", (dr["mic"].ToString())));
                objSql.Parameters.Add(new MySqlParameter("@_Type", (dr["Type"].ToString())));
                objSql.Parameters.Add(new MySqlParameter("@_ParamName", (dr["ParamName"].ToString())));
                objSql.ExecuteNonQuery();

                objSql.Parameters.Clear();

                objLog.Sync_Log(dr);
                dr.Delete();
                dtRecord.AcceptChanges();
            } while (dtRecord.Rows.Count > 0);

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
