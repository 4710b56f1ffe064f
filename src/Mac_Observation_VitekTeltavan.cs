/*
 * Collects readings with run time, type, parameter name, interpretation and observation name and
 * posts them to MySQL through the mac_Observation_vitek stored procedure. A caller fills the
 * properties and calls AddRecord for each reading, then calls Insert. The rows pass through
 * DataLog first, then go to the database one at a time from the front, and each leaves the table
 * only after its call and Sync_Log succeed. SyncRecord runs that loop on the log's rows alone.
 * Either way, the rows left unsent are written back and the connection is disposed when the method
 * ends.
 */
using System;
using System.Data;

public class Mac_Observation_VitekTeltavan
{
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
	private MySql.Data.MySqlClient.MySqlTransaction _objTrans;
	private MySql.Data.MySqlClient.MySqlConnection _objCon = Util.GetMySqlCon();
	public DataTable dtRecord;
	private bool IsLocalConn = true;

	public virtual string LabNo {
		get { return _LabNo; }
		set { _LabNo = value; }
	}

	public virtual string Machine {
		get { return _Machine; }
		set { _Machine = value; }
	}

	public virtual string Param {
		get { return _Param; }
		set { _Param = value; }
	}

	public virtual string Reading {
		get { return _Reading; }
		set { _Reading = value; }
	}

	public virtual string PatientName {
		get { return _PatientName; }
		set { _PatientName = value; }
	}

	public virtual string PatientId {
		get { return _PatientId; }
		set { _PatientId = value; }
	}

	public virtual string Suffix {
		get { return _Suffix; }
		set { _Suffix = value; }
	}

	public virtual string dtrun {
		get { return _dtrun; }
		set { _dtrun = value; }
	}

	public virtual string Type {
		get { return _Type; }
		set { _Type = value; }
	}

	public virtual string ParamName {
		get { return _ParamName; }
		set { _ParamName = value; }
	}

	public virtual string Interpretation {
		get { return _Interpretation; }
		set { _Interpretation = value; }
	}

	public virtual string ObservationName {
		get { return _ObservationName; }
		set { _ObservationName = value; }
	}

	public virtual MySql.Data.MySqlClient.MySqlTransaction objTrans {
		get { return _objTrans; }
		set {
			_objTrans = value;
			IsLocalConn = false;
		}
	}


	public Mac_Observation_VitekTeltavan()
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

	/// <summary>
	/// Snapshots the properties into a row. Nothing clears them, so a reading that leaves
	/// ObservationName unset inherits the previous one.
	/// </summary>
	public void AddRecord()
	{
		DataRow MyRow;
		MyRow = dtRecord.NewRow();
		MyRow["LabNo"] = LabNo;
		MyRow["Machine"] = Machine;
		MyRow["Param"] = Param;
		MyRow["Suffix"] = Suffix;
		MyRow["Reading"] = Reading;
		MyRow["dtrun"] = dtrun;
		MyRow["Type"] = Type;
		MyRow["ParamName"] = ParamName;
		MyRow["Interpretation"] = Interpretation;
		MyRow["ObservationName"] = ObservationName;
		dtRecord.Rows.Add(MyRow);
		// Each row is accepted at once, so a later Delete only marks it, and AcceptChanges is what
		// takes it out.
		dtRecord.AcceptChanges();
	}

	public void Insert()
	{
		DataLog objLog = new DataLog();
		// Replaces the table with a copy of what Read_ResultLog gives back; because it is a copy,
		// the deletes below touch only this instance's table.
		dtRecord = objLog.Read_ResultLog(dtRecord).Copy();
		// Handed to the log before the connection is tried, so a failed open still leaves the rows
		// with Write_ResultLog.
		objLog.Write_ResultLog(dtRecord);
		if (dtRecord.Rows.Count == 0) {
			return;
		}

		try {
			// Opening inside try means a failed open is logged like any other error, and finally
			// still writes the rows back.
			_objCon.Open();
			string strSP = "mac_Observation_vitek";
			MySql.Data.MySqlClient.MySqlCommand objCmd = new MySql.Data.MySqlClient.MySqlCommand(strSP, _objCon);
			objCmd.CommandType = CommandType.StoredProcedure;
			do {
				// Always the first row: each pass removes it, so index 0 walks the table, and the
				// loop stops when Count reaches zero.
				DataRow dataRow = dtRecord.Rows[0];
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_LabNo", dataRow["LabNo"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_MachineID", dataRow["Machine"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Machine_Param", dataRow["Param"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Suffix", dataRow["Suffix"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Reading", dataRow["Reading"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_dtrun", dataRow["dtrun"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Type", dataRow["Type"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_ParamName", dataRow["ParamName"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Interpretation", dataRow["Interpretation"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_ObservationName", dataRow["ObservationName"].ToString()));
				objCmd.ExecuteNonQuery();
				// Without this, the next pass would add a second set of parameters beside the
				// first.
				objCmd.Parameters.Clear();
				// Sync_Log sees the row only after the call returned without error.
				objLog.Sync_Log(dataRow);
				dataRow.Delete();
				dtRecord.AcceptChanges();
			} while (dtRecord.Rows.Count > 0);
		} catch (Exception ex) {
			// Only ex.Message is logged here, whereas the URO class logs the inner exception.
			objLog.GeneralLog(ex.Message);
		} finally {
			// Whatever is left goes back to the log: an empty table after success, or the failed
			// row and those behind it after an error.
			objLog.Write_ResultLog(dtRecord);
			_objCon.Close();
			_objCon.Dispose();
		}
	}

	/// <summary>
	/// Sends the log's rows without writing them back first; with no rows it returns before the
	/// connection is opened.
	/// </summary>
	public void SyncRecord()
	{
		DataLog objLog = new DataLog();
		dtRecord = objLog.Read_ResultLog(dtRecord).Copy();
		if (dtRecord.Rows.Count == 0) {
			return;
		}

		try {
			_objCon.Open();
			string strSP = "mac_Observation_vitek";
			MySql.Data.MySqlClient.MySqlCommand objCmd = new MySql.Data.MySqlClient.MySqlCommand(strSP, _objCon);
			objCmd.CommandType = CommandType.StoredProcedure;
			do {
				DataRow dataRow = dtRecord.Rows[0];
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_LabNo", dataRow["LabNo"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_MachineID", dataRow["Machine"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Machine_Param", dataRow["Param"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Suffix", dataRow["Suffix"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Reading", dataRow["Reading"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_dtrun", dataRow["dtrun"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Type", dataRow["Type"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_ParamName", dataRow["ParamName"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Interpretation", dataRow["Interpretation"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_ObservationName", dataRow["ObservationName"].ToString()));
				objCmd.ExecuteNonQuery();
				objCmd.Parameters.Clear();
				objLog.Sync_Log(dataRow);
				dataRow.Delete();
				dtRecord.AcceptChanges();
			} while (dtRecord.Rows.Count > 0);
		} catch (Exception ex) {
			objLog.GeneralLog(ex.Message);
		} finally {
			objLog.Write_ResultLog(dtRecord);
			_objCon.Close();
			_objCon.Dispose();
		}
	}
}
