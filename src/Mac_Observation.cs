/*
 * Buffers instrument readings as rows of dtRecord and writes them to MySQL one at a time through
 * the insert_mac_observation_insert stored procedure. A caller sets the scalar properties and
 * calls AddRecord for each reading, then calls Insert. Insert first merges the rows returned by
 * DataLog.Read_ResultLog into the buffer, and afterwards hands whatever was not sent back to
 * Write_ResultLog. When the QCCheckActivate setting is "1", each row is also checked against the
 * QC mapping table, and matches are posted as JSON to the QCPuchDataURL setting; the reply drives
 * QCStatus updates on mac_machineparam and an optional message form. SyncRecord repeats the
 * database loop without any QC step.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

public class Mac_Observation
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
    public virtual string Result
    {
        get { return _Result; }
        set { _Result = value; }
    }	
    public virtual string dtentry
    {
        get { return _dtentry; }
        set { _dtentry = value; }
    }
    /// <summary>
    /// Pending readings. Its seven columns, created in the constructor, are the exact names that
    /// AddRecord fills and that Insert, SyncRecord and QC_check_barcodeno read back.
    /// </summary>
    public DataTable dtRecord;
    private string _LabNo = "";
    private string _Machine = "";
    private string _Param = "";
    private string _Reading = "";
    private string _PatientName = "";
    private string _PatientId = "";
    private string _Suffix = "";
    private string _Result = "";
    private string _dtentry = "";


    /// <summary>
    /// One connection per instance, shared by Insert, SyncRecord and QC_update; QC_check_barcodeno
    /// uses whichever open connection Insert passes in.
    /// </summary>
    MySqlConnection _objCon = Util.GetMySqlCon();
    private bool IsLocalConn = true;

    private DataTable qcdatatable;
    /// <summary>
    /// Holds the last QC reply table stored by PushDatareport, so callers can inspect it after
    /// Insert returns.
    /// </summary>
    public DataTable qcdatatableproperty { get { return qcdatatable; }set { qcdatatable = value; } }
    /// <summary>
    /// Collects the QC rows found by QC_check_barcodeno during one Insert. Its five column names
    /// become the JSON keys that PushDatareport sends.
    /// </summary>
    private DataTable QC_update_datatable;
  

    /// <summary>
    /// Assigned in Insert just before PushDatareport is called; PushDatareport logs the reply
    /// through it, so it depends on that order.
    /// </summary>
    DataLog qclog;

    public Mac_Observation()
    {

        dtRecord = new DataTable();
        dtRecord.Columns.Add("LabNo");
        dtRecord.Columns.Add("Machine");
        dtRecord.Columns.Add("Param");
        dtRecord.Columns.Add("Suffix");
        dtRecord.Columns.Add("Reading");
        dtRecord.Columns.Add("Result");
        dtRecord.Columns.Add("EntryDate");
        dtRecord.AcceptChanges();


        QC_update_datatable = new DataTable();
        QC_update_datatable.Columns.Add("LabNo");
        QC_update_datatable.Columns.Add("Machine_Id");
        QC_update_datatable.Columns.Add("Machine_ParamID");
        QC_update_datatable.Columns.Add("Reading");
        QC_update_datatable.Columns.Add("EntryDate");
        QC_update_datatable.AcceptChanges();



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
    /// Copies the current property values into a new dtRecord row; PatientName and PatientId are
    /// not stored. The properties keep their values after the call, so each one must be overwritten
    /// before the next reading.
    /// </summary>
    public void AddRecord()
    {
        DataRow dr = dtRecord.NewRow();
        dr["LabNo"] = LabNo;
        dr["Machine"] = Machine;
        dr["Param"] = Param;
        dr["Suffix"] = Suffix;
        dr["Reading"] = Reading;
        dr["Result"] = Result;
        dr["EntryDate"] = dtentry;
        dtRecord.Rows.Add(dr);
        dtRecord.AcceptChanges();
    }

    public void Insert()
    {
        DataLog dLog = new DataLog();
        // Rows returned by Read_ResultLog replace the buffer as a copy. The buffer is passed in so
        // the reader gets its column layout.
        dtRecord = dLog.Read_ResultLog(dtRecord).Copy();
        dLog.Write_ResultLog(dtRecord);
        // An empty buffer ends the method before the connection is opened, which also skips the QC
        // push.
        if (dtRecord.Rows.Count == 0) return;
        try
        {
            _objCon.Open();
            string sp = "insert_mac_observation_insert";
            MySqlCommand cmd = new MySqlCommand(sp, _objCon);
            cmd.CommandType = CommandType.StoredProcedure;
            do
            {
           
                // Always takes row 0. After the row is deleted and AcceptChanges runs, the next
                // row moves to index 0, so three rows mean three passes and the loop stops at
                // zero.
                DataRow dr = dtRecord.Rows[0];       

                if (Util.getApp("QCCheckActivate") == "1")
                {
                    // The QC check runs before this row is inserted, so its 30-minute repeat query
                    // cannot see the row being sent now.
                    QC_check_barcodeno(_objCon, dr);
                }

                cmd.Parameters.Add(new MySqlParameter("@_LabNo", dr["LabNo"].ToString()));
                cmd.Parameters.Add(new MySqlParameter("@_MachineID", dr["Machine"].ToString()));
                cmd.Parameters.Add(new MySqlParameter("@_Machine_Param", dr["Param"].ToString()));
                cmd.Parameters.Add(new MySqlParameter("@_Suffix", dr["Suffix"].ToString()));
                cmd.Parameters.Add(new MySqlParameter("@_Reading", dr["Reading"].ToString()));
                cmd.Parameters.Add(new MySqlParameter("@_Result", dr["Result"].ToString()));

               cmd.ExecuteNonQuery();
                // The same command object is reused, so its parameters are cleared after each
                // call; otherwise the next row would add a second set with the same names.
                cmd.Parameters.Clear();
                // A row reaches Sync_Log and is removed only after ExecuteNonQuery succeeds, so a
                // failing row stays at index 0.
                dLog.Sync_Log(dr);
                dr.Delete();
                dtRecord.AcceptChanges();
            }
            while (dtRecord.Rows.Count > 0);
        }
        catch(Exception ex) { 
            // An exception ends the loop. The inner exception is logged when there is one,
            // otherwise the exception itself, and the rows not yet sent stay in dtRecord.
            dLog.GeneralLog((ex.InnerException ?? ex).ToString());
        
        }
        finally
        {
            // Whatever is left in dtRecord is written back, and after a full run that is an empty
            // table; unsent rows are therefore kept for a later Insert or SyncRecord.
            dLog.Write_ResultLog(dtRecord);
            _objCon.Close();
            _objCon.Dispose();
        }

        // The QC push runs after the connection is closed, even when the insert loop stopped
        // partway, and it uses only the rows collected before the failure.
        if (QC_update_datatable.Rows.Count > 0)
        {
            // Json.NET writes a DataTable as an array of objects keyed by column name, one object
            // per QC row.
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(QC_update_datatable);
            qclog = new DataLog();
            qclog.strPrefix = "QC_Json_data";
            qclog.GeneralLog(json);
            PushDatareport(json, Util.getApp("QCPuchDataURL"));
        }
       
    }
    /// <summary>
    /// Queues a reading for QC when its barcode, machine and assay appear in
    /// qc_control_centre_mapping and no identical reading was stored for that lab number in the
    /// last 30 minutes. It uses the caller's open connection and never closes it. Errors are shown
    /// through GlobalData.DisplayDataReading and do not stop the insert.
    /// </summary>
    public void QC_check_barcodeno(MySqlConnection con,DataRow datarow)
    {
        try
        {
            string mySql = null ;
            MySqlCommand _Mycom = new MySqlCommand();
            _Mycom.CommandType = CommandType.Text;
            _Mycom.Connection = con;
            mySql = "Select count(1) from qc_control_centre_mapping where BarcodeNo= @BarcodeNo AND MachineID=@MachineID AND Assayno=@Assayno ";
            _Mycom.CommandText = mySql;
            _Mycom.Parameters.AddWithValue("@BarcodeNo", datarow["LabNo"].ToString().Trim());
            _Mycom.Parameters.AddWithValue("@MachineID", datarow["Machine"].ToString().Trim());
            // The assay number is Param with every occurrence of Machine plus an underscore
            // removed. For example, Machine "M1" with Param "M1_GLU" gives "GLU".
            _Mycom.Parameters.AddWithValue("@Assayno", datarow["Param"].ToString().Replace(datarow["Machine"].ToString().Trim() + "_", "").Trim());
            int count = Convert.ToInt32(_Mycom.ExecuteScalar());
            if (count > 0)
            {

                mySql = "Select count(1) from mac_observation where `Labno` = @Labno AND `dtEntry`>=@dtEntry  AND Machine_paramID=@Machine_paramID AND  Reading=@Reading ; ";
                _Mycom.CommandText = mySql;
                _Mycom.Parameters.Clear();
                _Mycom.Parameters.AddWithValue("@Labno", datarow["LabNo"].ToString().Trim());
                // Lower bound of the window: at 10:45:00 this sends 10:15:00, formatted as a MySQL
                // datetime literal.
                _Mycom.Parameters.AddWithValue("@dtEntry", DateTime.Now.AddMinutes(-30).ToString("yyyy-MM-dd HH:mm:ss"));
                _Mycom.Parameters.AddWithValue("@Machine_paramID", datarow["Param"].ToString().Trim());
                _Mycom.Parameters.AddWithValue("@Reading", datarow["Reading"].ToString().Trim());
                int countlabno = Util.GetInt(_Mycom.ExecuteScalar());
                // A zero count means the reading is not a repeat within the window; readings that
                // match an existing row are not queued.
                if (countlabno == 0)
                {
                    DataRow newdatarow = QC_update_datatable.NewRow();
                    newdatarow["LabNo"] = datarow["LabNo"].ToString().Trim();
                    newdatarow["Machine_Id"] = datarow["Machine"].ToString().Trim();
                    newdatarow["Machine_ParamID"] = datarow["Param"].ToString().Trim();
                    newdatarow["Reading"] = datarow["Reading"].ToString().Trim();
                    newdatarow["EntryDate"] = datarow["EntryDate"].ToString().Trim();
                    QC_update_datatable.Rows.Add(newdatarow);
                    QC_update_datatable.AcceptChanges();
                }
            }

        }
        catch(Exception ex) {

            GlobalData.DisplayDataReading("QC_check_barcodeno_method: " + ex.Message);
        }
    }

    /// <summary>
    /// POSTs the JSON with a token header and reads the reply as a DataTable. The reply must carry
    /// the ResponseMessage, LockMachine, machine_id and Machine_ParamID columns that QC_update
    /// reads. A network failure, an HTTP error status or a parse error is reported through
    /// GlobalData.DisplayDataReading and skips both follow-up steps.
    /// </summary>
    private void PushDatareport(string json, string destinationUrl)
    {
        try
        {
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(destinationUrl);
            httpWebRequest.Headers.Add("token", "YOUR_QC_API_TOKEN");
            var bytes = Encoding.UTF8.GetBytes(json);
            httpWebRequest.ContentType = "application/json; encoding=utf-8";
            httpWebRequest.MediaType = "application/json";
            // ContentLength uses the UTF-8 byte count, which differs from json.Length when the
            // text has non-ASCII characters.
            httpWebRequest.ContentLength = bytes.Length;
            httpWebRequest.Accept = "application/json;  encoding=utf-8";
            httpWebRequest.Method = "POST";
            var stream = httpWebRequest.GetRequestStream();
            stream.Write(bytes, 0, bytes.Length);
            stream.Close();
            var response = (HttpWebResponse)httpWebRequest.GetResponse();
            string responseBody = "";



            using (var sr = new StreamReader(response.GetResponseStream()))
            {
                responseBody = sr.ReadToEnd();
                qclog.GeneralLog("Response: " + responseBody);

                DataTable dt = (System.Data.DataTable)Newtonsoft.Json.JsonConvert.DeserializeObject(responseBody, typeof(System.Data.DataTable));
                // The reply is stored before the updates run, so it is available even if QC_update
                // fails.
                qcdatatableproperty = dt;
                QC_update(dt);
                QC_pop_up(dt);


            }
        }
        catch(Exception ex) {

            GlobalData.DisplayDataReading("PushDataReportMethod : " + ex.Message);
        }
    }

    /// <summary>
    /// Maps each reply row to a QCStatus change on mac_machineparam. LockMachine "1" sets the
    /// status to 0; LockMachine "0" sets it to 1 unless ResponseMessage is "Data Not Found"; any
    /// other combination runs no statement. Each row gets its own command, and an error stops the
    /// remaining rows.
    /// </summary>
    private void QC_update(DataTable dt)
    {
        try
        {
            _objCon.Open();
            foreach (DataRow dr in dt.Rows)
            {
                MySqlCommand com = new MySqlCommand();
                string mySql = null;
                string _Responsemessage = dr["ResponseMessage"].ToString();
                com.CommandType = CommandType.Text;
                com.Connection = _objCon;
                if (dr["LockMachine"].ToString() == "1")
                {
                    mySql = "update mac_machineparam set QCStatus= 0 where machineid= @machineid and Machine_ParamID = @Machine_ParamID ";
                }
                else if (dr["LockMachine"].ToString() == "0" && _Responsemessage != "Data Not Found")
                {
                    mySql = "update mac_machineparam set QCStatus= 1 where machineid= @machineid and Machine_ParamID = @Machine_ParamID ";
                }

                com.CommandText = mySql;
                com.Parameters.AddWithValue("@machineid", dr["machine_id"].ToString());
                com.Parameters.AddWithValue("@Machine_ParamID", dr["Machine_ParamID"].ToString());
                // Parameters are bound even when no statement was chosen; this check is what skips
                // execution.
                if (!string.IsNullOrEmpty(mySql))
                {
                    com.ExecuteNonQuery();
                }
            }
        }
        catch(Exception ex) {

            GlobalData.DisplayDataReading("QCupdaueMethod: " + ex.Message);
        }
        finally
        {
            // Closes and disposes the connection only if it is open, so a failed Open leaves it as
            // it was.
            if (_objCon.State == ConnectionState.Open)
            {
                _objCon.Close();
                _objCon.Dispose();
            }
        }
    }

    /// <summary>
    /// Shows the QC reply in a W_QC_MessageForm when the popupactive setting parses to 1 and the
    /// reply has at least one row.
    /// </summary>
    private void QC_pop_up(DataTable dt)
    {
        if (Util.GetInt(Util.getApp("popupactive")) == 1)
        {
            if (dt.Rows.Count > 0)
            {

                // Invoke runs the form creation on the thread that owns GlobalData.txtAsciiData
                // and waits for it to finish. The form gets a copy of the table, so later changes
                // to dt do not reach it.
                GlobalData.txtAsciiData.Invoke(new EventHandler(delegate
                {
                    DataServer.Machine.W_QC_MessageForm w_QC_MessageForm = new DataServer.Machine.W_QC_MessageForm();
                    w_QC_MessageForm.qcformdatatable = dt.Copy();
                    w_QC_MessageForm.Show();
                }));
            }
        }
    }

    #region Sync

    /// <summary>
    /// Resends buffered rows with the same procedure and loop as Insert. Unlike Insert, it does not
    /// write the buffer back before the loop, runs no QC check and makes no QC push. Rows that fail
    /// stay in dtRecord and are written back in the finally block.
    /// </summary>
    public void SyncRecord()
    {
        DataLog dLog = new DataLog();
        dtRecord = dLog.Read_ResultLog(dtRecord).Copy();
        if (dtRecord.Rows.Count == 0) return;
        try
        {
            _objCon.Open();
            string sp = "insert_mac_observation_insert";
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
                cmd.Parameters.Add(new MySqlParameter("@_Result", dr["Result"].ToString()));

                cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
                dLog.Sync_Log(dr);
                dr.Delete();
                dtRecord.AcceptChanges();
            } while (dtRecord.Rows.Count > 0);
        }
       
        catch(Exception ex)
        {
            dLog.GeneralLog((ex.InnerException ?? ex).ToString());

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
