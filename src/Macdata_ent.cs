/*
 * Stages patient and test request details in a DataTable and writes them row by row into MySQL
 * through the stored procedure insert_mac_data. Callers set the properties, call AddRecord for
 * each test, and then call Insert or SyncRecord. Those methods replace dtRecord with a copy of
 * what DataLog.Read_ResultLog returns and send the first row, log it with Sync_Log and remove it,
 * repeating until the table is empty or a call fails. The rows left over are given to
 * Write_ResultLog at the end.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;

public class Macdata_ent
{
    MySqlTransaction _objTrans;
    /// <summary>
    /// Pending rows for insert_mac_data. Several column names differ from the property names, so
    /// AddRecord and the two send methods must agree on the column keys.
    /// </summary>
    public DataTable dtRecord;
    #region Get/Set

    private string _LabNo = "";

    public virtual string LabNo
    {
        get { return _LabNo; }
        set { _LabNo = value; }
    }
    private string _PatientName = "";

    public virtual string PatientName
    {
        get { return _PatientName; }
        set { _PatientName = value; }
    }
    private string _Age = "";

    public virtual string Age
    {
        get { return _Age; }
        set { _Age = value; }
    }
    private string _Gender = "";

    public virtual string Gender
    {
        get { return _Gender; }
        set { _Gender = value; }
    }
    private string _dtrun = "";

    public virtual string dtrun
    {
        get { return _dtrun; }
        set { _dtrun = value; }
    }

    private string _TestCode = "";

    public virtual string TestCode
    {
        get { return _TestCode; }
        set { _TestCode = value; }
    }
    private string _Testname = "";

    public virtual string Testname
    {
        get { return _Testname; }
        set { _Testname = value; }
    }
    #endregion


    /// <summary>
    /// Created with the instance, opened by Insert or SyncRecord, and closed and disposed in their
    /// finally blocks. It is skipped entirely when the table is empty.
    /// </summary>
    private MySqlConnection _objCon = Util.GetMySqlCon();


    public virtual MySqlTransaction objTrans
    {
        get { return _objTrans; }
        set { _objTrans = value; IsLocalConn = false; }

    }

    bool IsLocalConn = true;

    public Macdata_ent()
    {
        // Seven columns are defined. Insert and SyncRecord read six of them, and dtEntry is never
        // sent.
        dtRecord = new DataTable();
        dtRecord.Columns.Add("LabNo");
        dtRecord.Columns.Add("LabObservation_ID");
        dtRecord.Columns.Add("dtEntry");
        dtRecord.Columns.Add("PName");
        dtRecord.Columns.Add("Age");
        dtRecord.Columns.Add("Gender");
        dtRecord.Columns.Add("LabObservationName");


        dtRecord.AcceptChanges();
    }


    /// <summary>
    /// Copies the properties into a new row as they stand at call time. Any property not reassigned
    /// before the next call repeats its previous value.
    /// </summary>
    public void AddRecord()
    {
        DataRow dr = dtRecord.NewRow();
        dr["LabNo"] = LabNo;
        // TestCode is stored under LabObservation_ID, dtrun under dtEntry, PatientName under PName
        // and Testname under LabObservationName.
        dr["LabObservation_ID"] = TestCode;
        dr["dtEntry"] = dtrun;
        dr["PName"] = PatientName;
        dr["Age"] = Age;
        dr["Gender"] = Gender;
        dr["LabObservationName"] = Testname;
        dtRecord.Rows.Add(dr);
        dtRecord.AcceptChanges();
    }

    /// <summary>
    /// Insert, Sync Data
    /// </summary>
    public void Insert()
    {
        DataLog objLog = new DataLog();
        // The copy replaces dtRecord, so only the rows in Read_ResultLog's result are sent.
        dtRecord = objLog.Read_ResultLog(dtRecord).Copy();
        objLog.Write_ResultLog(dtRecord);
        // Returning before the try leaves the connection unopened. The check also ensures that
        // Rows[0] exists when the do-while first runs.
        if (dtRecord.Rows.Count == 0)
            return;
        try
        {
            _objCon.Open();

            String strSQL = "insert_mac_data";
            // A single stored-procedure command is reused for all rows, with parameters matched by
            // name.
            MySqlCommand objSql = new MySqlCommand(strSQL, _objCon);
            objSql.CommandType = CommandType.StoredProcedure;


            do
            {
                DataRow dr = dtRecord.Rows[0];

                objSql.Parameters.Add(new MySqlParameter("@_LabNo", (dr["LabNo"].ToString())));
                // The stored column names map back to the procedure's parameter names:
                // LabObservation_ID goes to @_TestCode, PName to @_PatientName and
                // LabObservationName to @_Testname.
                objSql.Parameters.Add(new MySqlParameter("@_TestCode", (dr["LabObservation_ID"].ToString())));
                objSql.Parameters.Add(new MySqlParameter("@_PatientName", (dr["PName"].ToString())));
                objSql.Parameters.Add(new MySqlParameter("@_Age", (dr["Age"].ToString())));
                objSql.Parameters.Add(new MySqlParameter("@_Gender", (dr["Gender"].ToString())));
                objSql.Parameters.Add(new MySqlParameter("@_Testname", (dr["LabObservationName"].ToString())));



                objSql.ExecuteNonQuery();

                // Clearing is required because the command is reused. Otherwise each row would add
                // another set of the same six parameters.
                objSql.Parameters.Clear();

                // Sync_Log reads the row before Delete, after which its values are no longer
                // accessible.
                objLog.Sync_Log(dr);
                dr.Delete();
                // Takes the deleted row out of Rows so that the next row becomes Rows[0] and Count
                // decreases.
                dtRecord.AcceptChanges();
            } while (dtRecord.Rows.Count > 0);


        }
        catch (Exception ex)
        {
            // A failure skips the removal steps, so the failing row and all later ones remain in
            // dtRecord.
            objLog.GeneralLog(ex.Message);
        }
        finally
        {
            // The table holds nothing here after a full run, and the rows not yet sent after a
            // failure.
            objLog.Write_ResultLog(dtRecord);
            _objCon.Close();
            _objCon.Dispose();
        }
    }


    /// <summary>
    /// Same as Insert, except that it does not call Write_ResultLog before the empty check.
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
            String strSQL = "insert_mac_data";
            MySqlCommand objSql = new MySqlCommand(strSQL, _objCon);
            objSql.CommandType = CommandType.StoredProcedure;


            do
            {
                DataRow dr = dtRecord.Rows[0];

                objSql.Parameters.Add(new MySqlParameter("@_LabNo", (dr["LabNo"].ToString())));
                objSql.Parameters.Add(new MySqlParameter("@_TestCode", (dr["LabObservation_ID"].ToString())));
                objSql.Parameters.Add(new MySqlParameter("@_PatientName", (dr["PName"].ToString())));
                objSql.Parameters.Add(new MySqlParameter("@_Age", (dr["Age"].ToString())));
                objSql.Parameters.Add(new MySqlParameter("@_Gender", (dr["Gender"].ToString())));
                objSql.Parameters.Add(new MySqlParameter("@_Testname", (dr["LabObservationName"].ToString())));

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
