/*
 * Collects readings with run time, type, parameter name, interpretation and RIS fields and posts
 * them to MySQL through the Mac_Observation_Adagio stored procedure. A caller sets the properties
 * and calls AddRecord once per reading, then calls Insert. Insert hands the rows to DataLog and
 * sends them one at a time, removing each row only after its call and Sync_Log succeed. SyncRecord
 * runs the same send loop on what Read_ResultLog returns, without adding rows. Both methods end by
 * writing back the unsent rows and disposing the connection.
 */
using System;
using System.Data;

public class Mac_Observation_Adagio
{
	private string _LabNo = "";
	private string _Machine = "";
	private string _Param = "";
	private string _Reading = "";
	private string _PatientName = "";
	private string _PatientId = "";
	private string _Suffix = "";
	private string _dtrun = "";
	private string _Type1 = "";
	private string _ParamName = "";
	private string _Interpretation = "";
	private string _RIS = "";
	private MySql.Data.MySqlClient.MySqlTransaction _objTrans;
	private MySql.Data.MySqlClient.MySqlConnection _objCon = Util.GetMySqlCon();
	/// <summary>
	/// The pending rows. AddRecord and both send loops read its columns by name, so a new field
	/// needs a column here, a line in AddRecord and a parameter in both loops.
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

	public virtual string dtrun {
		get { return _dtrun; }
		set { _dtrun = value; }
	}

	public virtual string Type1 {
		get { return _Type1; }
		set { _Type1 = value; }
	}

	public virtual string ParamName {
		get { return _ParamName; }
		set { _ParamName = value; }
	}

	public virtual string Interpretation {
		get { return _Interpretation; }
		set { _Interpretation = value; }
	}

	public virtual string RIS {
		get { return _RIS; }
		set { _RIS = value; }
	}

	public virtual MySql.Data.MySqlClient.MySqlTransaction objTrans {
		get { return _objTrans; }
		set {
			_objTrans = value;
			IsLocalConn = false;
		}
	}


	public Mac_Observation_Adagio()
	{
		dtRecord = new DataTable();
		dtRecord.Columns.Add("LabNo");
		dtRecord.Columns.Add("Machine");
		dtRecord.Columns.Add("Param");
		dtRecord.Columns.Add("Suffix");
		dtRecord.Columns.Add("Reading");
		dtRecord.Columns.Add("dtrun");
		dtRecord.Columns.Add("Type1");
		dtRecord.Columns.Add("ParamName");
		dtRecord.Columns.Add("Interpretation");
		dtRecord.Columns.Add("RIS");
		dtRecord.AcceptChanges();
	}

	/// <summary>
	/// Copies the current property values into a new row. Nothing resets the properties, so a field
	/// the caller does not set again carries over from the previous reading.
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
		MyRow["Type1"] = Type1;
		MyRow["ParamName"] = ParamName;
		MyRow["Interpretation"] = Interpretation;
		MyRow["RIS"] = RIS;
		dtRecord.Rows.Add(MyRow);
		dtRecord.AcceptChanges();
	}

	public void Insert()
	{
		DataLog objLog = new DataLog();
		// From here on the send works on a copy of what Read_ResultLog returns for the table, not
		// on the rows built by AddRecord.
		dtRecord = objLog.Read_ResultLog(dtRecord).Copy();
		// Written before the connection opens, so the rows reach the log even if opening fails.
		objLog.Write_ResultLog(dtRecord);
		// With no rows the method returns without opening or closing the connection.
		if (dtRecord.Rows.Count == 0) {
			return;
		}

		try {
			_objCon.Open();
			string strSP = "Mac_Observation_Adagio";
			MySql.Data.MySqlClient.MySqlCommand objCmd = new MySql.Data.MySqlClient.MySqlCommand(strSP, _objCon);
			objCmd.CommandType = CommandType.StoredProcedure;
			// A do-while is sound because the count was checked above; each pass sends Rows[0],
			// the front row still remaining.
			do {
				DataRow dataRow = dtRecord.Rows[0];
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_LabNo", dataRow["LabNo"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_MachineID", dataRow["Machine"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Machine_Param", dataRow["Param"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Suffix", dataRow["Suffix"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Reading", dataRow["Reading"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_dtrun", dataRow["dtrun"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Type1", dataRow["Type1"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_ParamName", dataRow["ParamName"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Interpretation", dataRow["Interpretation"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_RIS", dataRow["RIS"].ToString()));
				objCmd.ExecuteNonQuery();
				// Cleared so that the next row's parameters do not pile onto these.
				objCmd.Parameters.Clear();
				// Logged only after ExecuteNonQuery returns, so a row whose call failed is not
				// passed to Sync_Log.
				objLog.Sync_Log(dataRow);
				// The row was accepted when added, so Delete only marks it; AcceptChanges then
				// removes it, which moves the next row to index 0 and lowers Count until the loop
				// ends.
				dataRow.Delete();
				dtRecord.AcceptChanges();
			} while (dtRecord.Rows.Count > 0);
		} catch (Exception ex) {
			// Any error ends the loop, and only the message is logged; the failed row and those
			// after it stay in dtRecord.
			objLog.GeneralLog(ex.Message);
		} finally {
			// Writes back only the unsent rows: with five rows and a failure on the third, two
			// were removed and three are written.
			objLog.Write_ResultLog(dtRecord);
			_objCon.Close();
			_objCon.Dispose();
		}
	}

	/// <summary>
	/// Sends what the log returns without writing it back first; an empty result returns before
	/// opening.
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
			string strSP = "Mac_Observation_Adagio";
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
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Type1", dataRow["Type1"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_ParamName", dataRow["ParamName"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Interpretation", dataRow["Interpretation"].ToString()));
				objCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_RIS", dataRow["RIS"].ToString()));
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
