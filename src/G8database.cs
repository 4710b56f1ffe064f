/*
 * Each timer tick reads MeasureData rows with IsSync=0 whose barcode has no hyphen. For each it
 * writes "_F" (Element3) and "_HbA1c" (Element5) observation records and adds one IsSync "1"
 * record per barcode to a second object. After the observation records are inserted, the second
 * batch is inserted only once a MySQL connection has opened. Errors here are shown through
 * GlobalData rather than written to the log.
 */
using MySql.Data.MySqlClient;
using System;
using System.Windows.Forms;

using DataServer;
using System.Data;
using System.Data.OleDb;





public class G8database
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



        DataLog dlog = new DataLog();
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
                // Values below 1 make the Interval setter throw, and the catch logs the message
                // with no timer running.
                _timer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
                _timer.Start();

                _timer.Tick += new EventHandler(timer1_Tick);
            }
            catch (Exception ex)
            {
                DataLog dlog = new DataLog();
                dlog.strPrefix = "ErrorLoad";
                dlog.GeneralLog(ex.Message);

            }

        }


        private void timer1_Tick(object sender, EventArgs e)
        {

            getData();

        }
        public void getData()
        {
            try
            {
             

                Mac_Observation obj = new Mac_Observation();
                Mac_Observation_Access_g8 obj2 = new Mac_Observation_Access_g8();
                obj.Machine = Machine;
                // LIKE '%-%' excludes a barcode with a hyphen anywhere, so a barcode such as
                // "A-12" is never read here and stays unsynced.
                string Query1 = " select  Barcode,Element5,Element3 FROM MeasureData where IsSync=0  and barcode not like '%-%'  ";
                DataTable dtbarcode = Util_Oledb.getDT(Query1);
                foreach (DataRow row in dtbarcode.Rows)
                {
                    obj.LabNo = row[0].ToString();
                    obj2.LabNo = row[0].ToString();
                    obj2.IsSync = "1";

                    Param = Machine + "_F";
                    Reading = row[2].ToString();

                    obj.Param = Param;
                    obj.Reading = Reading;
                    obj.AddRecord();

                    Param = Machine + "_HbA1c";
                    Reading = row[1].ToString();

                    obj.Param = Param;
                    obj.Reading = Reading;
                    obj.AddRecord();

                    obj2.AddRecord();
                    // Shows the current time and barcode for each row read.
                    GlobalData.DisplayData(DateTime.Now + ": " + row[0].ToString());

                }
                try
                {

                    // obj is inserted first; if that throws, the MySQL step and obj2 are skipped
                    // and the inner catch shows the message.
                    if (obj.dtRecord.Rows.Count > 0)
                    {
                        obj.Insert();
                        // This connection only serves as a check before obj2.Insert; if Open
                        // throws, obj2 is skipped and the inner catch shows the message.
                        MySqlConnection mySql = Util.GetMySqlCon();
                        mySql.Open();
                        if (mySql.State == ConnectionState.Open)
                        {
                            obj2.Insert();
                            mySql.Close();
                        }
                        

                        
                    }



                }
                catch (Exception ex)
                {
                    GlobalData.DisplayDataReading(ex.Message.ToString());

                }
            }
            catch (Exception ex)
            {
                
            
                // The outer catch covers failures while reading MeasureData or building the
                // records.
                GlobalData.DisplayData(ex.Message);
               
            
            
            }

        }


    }
