/*
 * Polls a database table on a Windows Forms timer and stores five protein fraction readings per
 * patient ID. load reads the machine name and interval from settings and starts the timer, whose
 * ticks call getData. getData reads every row of the table, skips IDs already present in today's
 * log file for the GETDAT prefix, logs each new ID to that same DataLog, and adds five readings
 * per new ID to one Mac_Observation that is inserted once at the end.
 */
using DataServer;
using System;
using System.Linq;
using System.IO;
using System.IO.Ports;
using System.Data;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System.Data.OleDb;
using System.Windows.Forms;
using System.Data.SqlClient;

public class GenioS
{
    OleDbConnection con = new OleDbConnection();
    string Machine = "";
    string Param = "";
    string Reading = "";
    string barcode = "";
    string lastbarcode = "";
    private String[] detail;
    int len = 0;
    int counter;
    private int counterError;
    private DataLog dlog = new DataLog();
    private Timer _timer;
    int second = 0;
    private Timer timer1;
    private ProgressBar progressBar1;
    public void load() {
        try {

            Machine = Util.getApp("Machine");

            dlog.strPrefix = "LOAD";
            dlog.GeneralLog(DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss"));
            _timer = new Timer();
            // SyncInterval is in milliseconds; a value below 1 makes the Interval setter throw,
            // which the catch below logs only as "Error", and the timer is never started.
            _timer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            _timer.Start();
            _timer.Tick += new EventHandler(timer1_Tick);
        }
        catch (Exception ex) {
            DataLog objlog = new DataLog();
            objlog.strPrefix = "Error";
            objlog.GeneralLog("Error");
        }
    }

    private void timer1_Tick(object sender, EventArgs e)
    {
        getData();
    }

    public void getData() {
        try {
            Mac_Observation objData = new Mac_Observation();
            string LabNo = "";
            string file = Util.getApp("file");
            dlog.strPrefix = "GETDAT";

            // The whole table is read on every tick; filtering happens row by row against the log
            // file below.
            string strSql = "select * from  archivio";
            var wordArray = new string[] { };

 
            DataTable dtTemp=Util_Oledb.getDT(strSql);

            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/DataLog"))
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/DataLog");

            // The file name carries today's date and the GETDAT prefix, so only IDs logged today
            // are found; after the date changes the lookup starts from an empty list.
            string FilePath = AppDomain.CurrentDomain.BaseDirectory + "/DataLog/" + DateTime.Now.ToString("yyyyMMdd") + "_" + dlog.strPrefix + ".txt";

            if (File.Exists(FilePath))
            {
                wordArray = System.IO.File.ReadAllLines(FilePath);

            }


            foreach (DataRow dr in dtTemp.Rows)
            {
                string rstbrcode=dr["IDpaz"].ToString();

                if (rstbrcode != "")
                {
                    // The match is a substring test on each logged line, so ID 12 is treated as
                    // already seen if any line contains 312 or 120.
                    if(Array.FindIndex(wordArray, element => element.Contains(rstbrcode))  < 0 )
                    {
                        // The ID is written through dlog, whose prefix GETDAT is the one used to
                        // build the file path read above.
                        dlog.GeneralLog(rstbrcode);

                        //Albumin
                        objData.LabNo = dr["IDpaz"].ToString();
                        objData.Machine = Machine;
                        objData.Param = Machine + "_Albumin";
                        // Columns fraz1 to fraz5 map in order to Albumin, Alpha 1, Alpha 2, Beta
                        // and Gamma; the text is stored unconverted, so an empty cell becomes an
                        // empty reading.
                        objData.Reading = dr["fraz1"].ToString();
                        objData.AddRecord();

                        //Alpha 1
                        objData.Param = Machine + "_Alpha 1";
                        objData.Reading = dr["fraz2"].ToString();
                        objData.AddRecord();

                        //Alpha 2
                        objData.Param = Machine + "_Alpha 2";
                        objData.Reading = dr["fraz3"].ToString();
                        objData.AddRecord();

                        //Beta
                        objData.Param = Machine + "_Beta";
                        objData.Reading = dr["fraz4"].ToString();
                        objData.AddRecord();

                        //Gamma
                        objData.Param = Machine + "_Gamma";
                        objData.Reading = dr["fraz5"].ToString();
                        objData.AddRecord();




                    }
                }



            }

            // All new IDs from this tick are sent in one Insert call, and only when at least one
            // record was added.
            if (objData.dtRecord.Rows.Count > 0)
            {
                objData.Insert();

            }

        }
        catch (Exception ex) {
            // The exception text is not logged, only the word "Error".
            DataLog objlog = new DataLog();
            objlog.strPrefix = "Error";
            objlog.GeneralLog("Error");
        }

    }
}
