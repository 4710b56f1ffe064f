/*
 * Copies unsynchronised results from an OLE DB Archive table into the observation store on a
 * timer. load starts a Windows Forms timer that calls getData every SyncInterval milliseconds, and
 * also calls it immediately. getData turns each Archive row with IsSync 0 into one observation and
 * one matching access record, then inserts both batches together.
 */
using DataServer;
using System;
using System.Linq;
using System.Data.OleDb;
using System.Data;

using System.Windows.Forms;

namespace Machine
{
    public class QuantimateAuto
    {
        OleDbConnection con = new OleDbConnection();
        string Machine = "";
        string Param = "";
        string Reading = "";
        string barcode = "";
        string lastbarcode = "";
        string lastLabno = "";
        int len = 0;
        int second = 0;
        DataLog dlog = new DataLog();

        public string sampleid = "";


        public void load()
        {
            try
            {
                Machine = Util.getApp("Machine");
                dlog.strPrefix = "LOAD";
                dlog.GeneralLog(DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss"));

                _timer = new System.Windows.Forms.Timer();
                // Interval must be at least 1. A smaller setting makes the setter throw, so the
                // catch below logs it and no polling starts.
                _timer.Interval = Util.GetInt(Util.getApp("SyncInterval")); ;
                _timer.Tick += new EventHandler(timer1_Tick);
                _timer.Start();
                // The first pass runs right away instead of waiting one interval.
                getData();

            }
            catch (Exception ex)
            {
                DataLog dl = new DataLog();
                dl.strPrefix = "Error";
                dl.GeneralLog(ex.ToString());
            }

        }

        String[] detail;

        int counter = 0;
        int counterError = 0;
        private System.Windows.Forms.Timer _timer;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.ProgressBar progressBar1;

        /// <summary>
        /// Wraps getData so that a failing poll is logged and the next tick still runs.
        /// </summary>
        private void timer1_Tick(Object sender, EventArgs e)
        {
            try
            {
                getData();
            }
            catch (Exception ex)
            {
                DataLog dl = new DataLog();
                dl.strPrefix = "ERROR";
                dl.GeneralLog(ex.ToString());
            }
        }
      

        /// <summary>
        /// Both collectors are filled row by row in step, so each access record lines up with an
        /// observation for the same SampleID.
        /// </summary>
        public void getData()
        {
            Mac_Observation objmacobser = new Mac_Observation();
            Mac_Observation_Access objmacobserac = new Mac_Observation_Access();



            objmacobser.Machine = Machine;
            string str = "select SampleID,Method,Result from Archive where IsSync=0 order by TestDate desc";
            DataTable dt = Util_Oledb.getDT(str);
            foreach (DataRow dr in dt.Rows)
            {

                objmacobser.LabNo = dr[0].ToString();
                objmacobserac.LabNo = dr[0].ToString();
                objmacobserac.IsSync = "1";
                // The parameter name joins the machine and Method, e.g. machine Q and method M1
                // give Q_M1; Result becomes the reading.
                this.Param = Machine + "_" + dr[1].ToString();
                this.Reading = dr[2].ToString();
                objmacobser.Param = Param;
                objmacobser.Reading = Reading;
                objmacobser.AddRecord();
                objmacobserac.AddRecord();

            }

            try
            {
                // Nothing is inserted when the query returns no rows. Query errors aren't caught
                // here but by load or timer1_Tick.
                if (objmacobser.dtRecord.Rows.Count > 0)
                {

                    objmacobser.Insert();
                    objmacobserac.Insert();

                }
            }
            catch (Exception ex)
            {
                DataLog dl = new DataLog();
                dl.strPrefix = "ERROR";
                dl.GeneralLog(ex.ToString());
            }




        }

    }
}
