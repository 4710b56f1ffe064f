/*
 * Copies peak data to MySQL and empties an input folder. load first calls Insert, which through
 * PicData reads every row of PeakData over an ODBC data source and inserts each into the MySQL
 * PeakData table. It then starts a Forms timer whose ticks call getData. getData reads its paths
 * from configuration, copies each file at the top level of PathLocation to MoveLocation and
 * deletes the original.
 */
using System;

using System.Windows.Forms;
using System.Data;
using System.Data.Odbc;
using System.ComponentModel;
using MySql.Data.MySqlClient;

public class G8_Graph
    {
        #region Declaration Section

        private string Machine = "";
        private string LabNo = "";
        private string Param = "";
        private string Reading = "";
        string PathLocation = "";
        string MoveLocation = "";

        OdbcConnection con = new OdbcConnection("DSN=mydns");

        #endregion

        DataLog dlog = new DataLog();

        public int FileCount = 0;
        private BackgroundWorker bwWork = new BackgroundWorker();
        Mac_Observation objObservation = new Mac_Observation();

         public System.Windows.Forms.Timer _timer;
        public void load()
        {

          // Called before the try, so a failure in PicData leaves load with the exception and no
          // timer is started.
          Insert("");

            try
            {
                Machine = Util.getApp("Machine");
                _timer = new System.Windows.Forms.Timer();
                _timer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
                _timer.Start();

                _timer.Tick += new EventHandler(timer1_Tick);
            }
            catch (Exception ex)
            {
                DataLog dlog = new DataLog();
                dlog.strPrefix = "Error";
                dlog.GeneralLog(ex.GetBaseException().ToString());
                GlobalData.DisplayDataReading(ex.GetBaseException().ToString());
            }

        }

        private void timer1_Tick(object sender, EventArgs e)
        {

            getData();

        }


        /// <summary>
        /// Data is not used; the call goes straight to PicData.
        /// </summary>
        public void Insert(string Data)
        {


           
            PicData();



        }



        public void PicData()
        {

            // There is no filter, so every call selects all source rows and inserts each of them
            // into MySQL again.
            OdbcDataAdapter dr = new OdbcDataAdapter("select * FROM PeakData", con);
            con.Open();
            System.Data.DataTable dtRecord = new System.Data.DataTable();
            dr.Fill(dtRecord);

            string[] columns = { "RecNo", "Barcode", "PeakNo", "PeakName", "PeakShape", "BaseStart", "BaseEnd", "PeakStart", "PeakTop", "PeakEnd", "PeakArea", "PeakAreaPer" };

            foreach (DataRow row in dtRecord.Rows)
            {
               
                string Query = "insert into PeakData (RecNo,Barcode,PeakNo,PeakName,PeakShape,BaseStart,BaseEnd,PeakStart,PeakTop,PeakEnd,PeakArea,PeakAreaPer,DateTime)   values (@RecNo,@Barcode,@PeakNo,@PeakName,@PeakShape,@BaseStart,@BaseEnd,@PeakStart,@PeakTop,@PeakEnd,@PeakArea,@PeakAreaPer,@DateTime)";

                // Each row gets its own MySQL connection, opened for the one insert and closed in
                // finally even when the insert throws.
                MySqlConnection mySql = Util.GetMySqlCon();
                MySqlCommand cmd = new MySqlCommand(Query, mySql);
                foreach (string column in columns)
                {
                    // The twelve named columns are sent as strings; DateTime is left out of the
                    // array and converted below.
                    cmd.Parameters.AddWithValue("@" + column, row[column].ToString());
                }
                // The value from Util.GetDateTime is written in MySQL's yyyy-MM-dd HH:mm:ss text
                // form with a 24-hour hour.
                cmd.Parameters.AddWithValue("@DateTime", Util.GetDateTime(row["DateTime"]).ToString("yyyy-MM-dd HH:mm:ss"));
                try
                {
                    mySql.Open();
                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    mySql.Close();
                }
            
            }

        }

        public void getData()
        {

             Machine = Util.getApp("Machine");
            PathLocation = Util.getApp("PathLocation");
            MoveLocation = Util.getApp("MoveLocation");


            Timer _timer = new Timer();
            _timer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            _timer.Enabled = true;
            _timer.Start();


            System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(PathLocation);
            //here we are getting folder list 
            System.IO.DirectoryInfo[] Dir = di.GetDirectories("*.*");
            //here we are getting file list  
            System.IO.FileInfo[] myfiles = di.GetFiles();

            FileCount = myfiles.Length;


            for (int i = 0; i < FileCount; i++)
            {
                // Paths are built by concatenation, so PathLocation and MoveLocation must end with
                // a directory separator.
                System.IO.StreamReader myFile = new System.IO.StreamReader(PathLocation + myfiles[i].Name);
                string myString = myFile.ReadToEnd();
                myFile.Close();




                //here we are moving files 

                if (myString != null)
                {
                    try
                    {
                        // Copy overwrites any same-named file in MoveLocation, and the source is
                        // deleted only after the copy succeeds.
                        System.IO.File.Copy(PathLocation + myfiles[i].Name, MoveLocation + myfiles[i].Name, true);

                        // Errors from copy or delete are swallowed and the source stays for the
                        // next tick; errors while reading the file are not caught in this method.
                        System.IO.File.Delete(PathLocation + myfiles[i].Name);

                    }
                    catch (Exception)
                    {
                        /// do nothing
                    }

                }


            }



        
    

        }


       

   


    }
