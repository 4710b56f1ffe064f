/*
 * Polls a database table on a Windows Forms timer and copies unsynced results into observations.
 * Each tick, getData reads MeasureData rows with IsSync=0 and adds an HbA1c and an IFCC
 * observation per row. It also queues each row's barcode in a second batch marked IsSync "1" and
 * saves both batches in turn.
 */
using DataServer;
using System;
using System.Data;
using System.Data.OleDb;
using System.Windows.Forms;

public class G8_Dralefen
{
     
	System.Data.OleDb.OleDbConnection con = new OleDbConnection();

    private string[] detail;
    string Machine = "";
	string Param = "";
	string Reading = "";
	string IFCC="";
	
	string lastbarcode="";
	string lastLabno="";
	
	int counter;
    int counterError;
	int len = 0;
	
	int second=0;
	DataLog dlog=new DataLog();

    System.Windows.Forms.Timer _timer;

    System.Windows.Forms.Timer timer1;

    System.Windows.Forms.ProgressBar progressBar1;
	public string sampleid="";
	 
    public void load()
    {
        try
        {
            Machine = Util.getApp("Machine");
            dlog.strPrefix="LOAD";
			dlog.GeneralLog(DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss"));
            _timer = new System.Windows.Forms.Timer();
            // The interval is the SyncInterval setting in milliseconds; a value below 1 makes the
            // Timer throw, which the catch logs only as "Error".
            _timer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            _timer.Start();
            // Ticks arrive through the Windows message loop, so a handler attached just after
            // Start still gets the first tick.
            _timer.Tick += new EventHandler(timer1_Tick);
        }
        catch (Exception)
        {
			  new DataLog() { strPrefix = "Error" }.GeneralLog("Error");
        }
    }

    private void timer1_Tick(object sender, EventArgs e)
    {
        getData();
    }

    public void getData()
    {
        Mac_Observation obj = new Mac_Observation();
        Mac_Observation_Access_g8 dt = new Mac_Observation_Access_g8();
        obj.Machine = Machine;
        string strSQL = " select  Barcode,Element5,IFCC FROM MeasureData where IsSync=0  ";

 
        // Only the inserts below sit in the try block, so a failing query escapes the Tick
        // handler.
        DataTable dtResult = Util_Oledb.getDT(strSQL);
        foreach (DataRow dr in dtResult.Rows)
        {
            
            obj.LabNo = dr[0].ToString();
            dt.LabNo = dr[0].ToString();
            dt.IsSync = "1";
            Param = Machine + "_HbA1c";
            Reading = dr[1].ToString();
            obj.Param = Param;
            obj.Reading = Reading;
            obj.AddRecord();
            // Both observations share the row's barcode as lab number; Element5 becomes HbA1c and
            // the IFCC column becomes IFCC.
            obj.Param=Machine+"_IFCC";
            obj.Reading=dr[2].ToString();
            obj.AddRecord();
            dt.AddRecord();
        }
      
        try
        {
            if (obj.dtRecord.Rows.Count > 0)
            {
                // Observations are saved first; if that throws, the IsSync batch is not saved
                // either.
                obj.Insert();
                dt.Insert();
            }
        }
        catch (Exception ex)
        {
            new DataLog() { strPrefix = "ERROR" }.GeneralLog(ex.ToString());
        }
    }
}
