/*
 * Collects readings with a result field and posts them to MySQL through the
 * insert_mac_observation_insert stored procedure. Callers set the properties and call AddRecord
 * for each reading, then call Insert. Insert passes the rows through DataLog, sends them front
 * first, and drops each row after its call and Sync_Log succeed. SyncRecord resends what the log
 * returns without adding rows. However the loop ends, the unsent rows are written back and the
 * connection is disposed.
 */
using System;
using System.Data;

public class Mac_Observation_URO
{
	private string _LabNo = "";
	private string _Machine = "";
	private string _Param = "";
	private string _Reading = "";
	private string _PatientName = "";
	private string _PatientId = "";
	private string _Suffix = "";
	private string _Result = "";
	private MySql.Data.MySqlClient.MySqlTransaction _objTrans;
	private MySql.Data.MySqlClient.MySqlConnection _objCon = Util.GetMySqlCon();
	/// <summary>
	/// Rows waiting to be sent, in the six columns the constructor adds; AddRecord and both send
	/// loops read them by name.
	/// </summary>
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

	public virtual string Result {
		get { return _Result; }
		set { _Result = value; }
	}

	public virtual MySql.Data.MySqlClient.MySqlTransaction objTrans {
		get { return _objTrans; }
		set {
			_objTrans = value;
			IsLocalConn = false;
		}
	}


	public Mac_Observation_URO()
	{
		dtRecord = new DataTable();
		dtRecord.Columns.Add("LabNo");
		dtRecord.Columns.Add("Machine");
		dtRecord.Columns.Add("Param");
		dtRecord.Columns.Add("Suffix");
		dtRecord.Columns.Add("Reading");
		dtRecord.Columns.Add("Result");
		dtRecord.AcceptChanges();
	}

	/// <summary>
	/// Adds a row from the current properties. They are not reset, so an unset field repeats the
	/// last reading's value.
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
		MyRow["Result"] = Result;
		dtRecord.Rows.Add(MyRow);
		dtRecord.AcceptChanges();
	}

	public void Insert()
	{
		DataLog objLog = new DataLog();
		// From here on the method works on a copy of what Read_ResultLog returns, which is written
		// back at once, before any database work.
		dtRecord = objLog.Read_ResultLog(dtRecord).Copy();
		objLog.Write_ResultLog(dtRecord);
		if (dtRecord.Rows.Count == 0) {
			return;
		}

		try {
			_objCon.Open();
			string strSP = "insert_mac_observation_insert";
			MySql.Data.MySqlClient.MySqlCommand objCmd = new MySql.Data.MySqlClient.MySqlCommand(strSP, _objCon);
			objCmd.CommandType = CommandType.StoredProcedure;
			do {
				DataRow dataRow = dtRecord.Rows[0];
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_LabNo", dataRow["LabNo"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_MachineID", dataRow["Machine"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Machine_Param", dataRow["Param"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Suffix", dataRow["Suffix"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Reading", dataRow["Reading"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Result", dataRow["Result"].ToString()));
				// One procedure call per row. A failure here jumps to catch before the row is
				// logged or removed.
				objCmd.ExecuteNonQuery();
				objCmd.Parameters.Clear();
				objLog.Sync_Log(dataRow);
				// Delete only marks the accepted row; AcceptChanges drops it, and the next row
				// becomes Rows[0].
				dataRow.Delete();
				dtRecord.AcceptChanges();
			} while (dtRecord.Rows.Count > 0);
		} catch (Exception ex) {
			// When there is an inner exception, its full text, stack trace included, is logged;
			// otherwise only the outer message is logged.
			objLog.GeneralLog(ex.InnerException != null ? ex.InnerException.ToString() : ex.Message);
		} finally {
			// What remains is the failed row and any rows after it, or nothing after a clean run.
			objLog.Write_ResultLog(dtRecord);
			_objCon.Close();
			_objCon.Dispose();
		}
	}

	/// <summary>
	/// The same loop as Insert, but the log is not written before sending; with no rows returned,
	/// the method returns at once.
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
			string strSP = "insert_mac_observation_insert";
			MySql.Data.MySqlClient.MySqlCommand objCmd = new MySql.Data.MySqlClient.MySqlCommand(strSP, _objCon);
			objCmd.CommandType = CommandType.StoredProcedure;
			do {
				DataRow dataRow = dtRecord.Rows[0];
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_LabNo", dataRow["LabNo"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_MachineID", dataRow["Machine"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Machine_Param", dataRow["Param"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Suffix", dataRow["Suffix"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Reading", dataRow["Reading"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Result", dataRow["Result"].ToString()));
				objCmd.ExecuteNonQuery();
				objCmd.Parameters.Clear();
				objLog.Sync_Log(dataRow);
				dataRow.Delete();
				dtRecord.AcceptChanges();
			} while (dtRecord.Rows.Count > 0);
		} catch (Exception ex) {
			objLog.GeneralLog(ex.InnerException != null ? ex.InnerException.ToString() : ex.Message);
		} finally {
			objLog.Write_ResultLog(dtRecord);
			_objCon.Close();
			_objCon.Dispose();
		}
	}
}
