/*
 * On each timer tick, reads every MeasureData row with IsSync=0. For each barcode it builds two
 * observation records, "_F" from Element3 and "_HbA1c" from Element5, plus one record with IsSync
 * "1" in a second object. The two batches are inserted together, the second only after the first
 * has gone through.
 */
using DataServer;
using System;
using System.Data;
using System.Data.OleDb;




public class G8_Star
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
                // Values below 1 make the Interval setter throw, which ends in the catch with no
                // timer.
                _timer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
                _timer.Start();

                _timer.Tick += new EventHandler(timer1_Tick);
            }
            catch (Exception ex)
            {
                DataLog dlog = new DataLog();
                dlog.strPrefix = "Error";
                dlog.GeneralLog("Error"+ex.Message);

            }

        }


        private void timer1_Tick(object sender, EventArgs e)
        {

            getData();

        }
        public void getData()
        {
            Mac_Observation obj = new Mac_Observation();
            Mac_Observation_Access_g8 obj2 = new Mac_Observation_Access_g8();
            obj.Machine = Machine;
            string Query1 = " select  Barcode,Element5,Element3 FROM MeasureData where IsSync=0  ";
            // Runs outside the try, so a failure while reading MeasureData is not caught in this
            // method.
            DataTable dtbarcode = Util_Oledb.getDT(Query1);
            // With Machine "G8", a row with Element5 7.1 and Element3 0.4 gives records "G8_F"=0.4
            // and "G8_HbA1c"=7.1 under that barcode.
            foreach (DataRow row in dtbarcode.Rows)
            {
                obj.LabNo = row[0].ToString();
                obj2.LabNo =row[0].ToString();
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
                GlobalData.DisplayData(obj.LabNo);
                obj.AddRecord();

                obj2.AddRecord();


            }
            try
            {

                // obj2 is inserted only after obj.Insert returns without throwing; an exception
                // from either is logged with its details.
                if (obj.dtRecord.Rows.Count > 0)
                {
                    obj.Insert();
                    obj2.Insert();
                }



            }
            catch (Exception ex)
            {
                DataLog dlog1 = new DataLog();
                dlog1.strPrefix = "ERROR";
                dlog1.GeneralLog(ex.ToString());

            }

        }


    }
