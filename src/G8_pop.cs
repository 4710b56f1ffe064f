/*
 * Each timer tick takes the newest MeasureData row still flagged IsSync=0, sets IsSync=1 for its
 * barcode in the same database and shows a win_Map_Barcode_g8 form holding that row's HbA1c
 * record. At most one row is handled per tick, so older unsynced rows come up on later ticks once
 * the newer ones are flagged.
 */
using System;
using System.Windows.Forms;

using System.Data.OleDb;
using System.Data;
using DataServer;


public class G8_pop
{
    #region Declaration Section
    
    OleDbConnection con = new OleDbConnection();
    private string Machine = "";
    private string Param = "";
    private string Reading = "";
    private string IFCC = "";
    string lastbarcode = "";
    string lastLabno = "";
    int len = 0;
    int second = 0;
    string[] detail;


    /// <summary>
    /// Shared connection, opened and closed around each IsSync update in getData.
    /// </summary>
    OleDbConnection _objCon = Util_Oledb.GetOleDbCon();
    DataLog dlog = new DataLog();
    Mac_Observation obj = new Mac_Observation();
    Mac_Observation_Access_g8 obj2 = new Mac_Observation_Access_g8();
    public string sampleid = "";
    int counter;
    int counterError;

    private System.Windows.Forms.Timer _timer;

    #endregion
    private System.Windows.Forms.Timer timer1;
    private System.Windows.Forms.ProgressBar progressBar1;



    public void load()
    {

        try
        {
Machine = Util.getApp("Machine");
            dlog.strPrefix = "LOAD";
            dlog.GeneralLog(DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss"));

            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            _timer.Start();

            _timer.Tick += new EventHandler(timer1_Tick);

        }
        catch (Exception ex)
        {
            DataLog dlog = new DataLog();
            dlog.strPrefix = "Error";
            dlog.GeneralLog("Error");
            dlog.strPrefix = "ErrorDetails";
            dlog.GeneralLog(ex.ToString());

        }

    }


    private void timer1_Tick(object sender, EventArgs e)
    {

        getData();

    }
    DataTable dtbarcode;
    public void getData()
    {
        // Replaced each tick, so the form gets only this tick's record.
        obj = new Mac_Observation();
        obj.Machine = Machine;

        // TOP 1 with the newest datetime first, so the loop below runs at most once.
        string Query1 = "select top 1 Barcode,Element5 FROM MeasureData where IsSync=0 order by datetime desc";
        dtbarcode = Util_Oledb.getDT(Query1);

        DataTable dtRecord = new DataTable();

        foreach (DataRow row in dtbarcode.Rows)
        {
            obj.LabNo = row[0].ToString();
            Param = Machine + "_HbA1c";
            Reading = row[1].ToString();
            
            obj.Param = Param;
            obj.Reading = Reading;
            obj.AddRecord();

            //Sync update
            string Query = "update MeasureData set IsSync=1 where Barcode=?";
            // Flags every row with this barcode, not only the one read. This happens before the
            // form is shown, so the row is not picked again even if showing the form fails.
            OleDbCommand scmd = new OleDbCommand(Query, _objCon);
            scmd.Parameters.AddWithValue("@Barcode", obj.LabNo);
            _objCon.Open();
            scmd.CommandType = CommandType.Text;
            scmd.ExecuteNonQuery();
            scmd.Parameters.Clear();
            _objCon.Close();


        
        
        }


        if (dtbarcode.Rows.Count > 0)
        {
            try
            {

                // Invoke runs the delegate on the thread that owns txtAsciiData, and the form is
                // built and shown there.
                GlobalData.txtAsciiData.Invoke(new EventHandler(delegate
                {
                    win_Map_Barcode_g8 frmMap = new win_Map_Barcode_g8();
                    // Copy gives the form its own table with structure and rows, unaffected when
                    // obj is replaced on the next tick.
                    frmMap.dtRecord = obj.dtRecord.Copy();
                    frmMap.Show();
                     


                }));


            }
            catch (Exception ex)
            {

                // Only failures from showing the form are logged here; the query and update above
                // have no catch.
                DataLog dlogg = new DataLog();
                dlogg.strPrefix = "ERROR";
                dlogg.GeneralLog(ex.ToString());
            }

        }

    }


    }
