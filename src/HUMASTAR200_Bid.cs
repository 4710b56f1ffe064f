/*
 * Imports result files from a folder and sends pending test orders for one sample at a time,
 * driven by a timer. load starts a timer and a BackgroundWorker, and each tick restarts the worker
 * only when it is idle, so ProcessData and MYDATA never overlap. ProcessData turns the R records
 * of every *.astm file into Mac_Observation rows under the lab number from the preceding P record,
 * inserts them and moves the file to the backup folder. MYDATA takes one lab number that still has
 * unsent rows in mac_batch_list, builds an order message for it, hands it to OrderPath.GeneralLog
 * and marks those rows as sent.
 */
using DataServer;
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Ports;
using System.Timers;
using System.ComponentModel;
using MySql.Data.MySqlClient;

public class HUMASTAR200_Bid
    {

       
        /// <summary>
        /// Shared worker that runs ProcessData and then MYDATA; time_Elapsed checks IsBusy before
        /// restarting it, so only one run is active at a time.
        /// </summary>
        private BackgroundWorker bwWork = new BackgroundWorker();
        private string Machine = "";
        private string labno = "";
        string param = "";
        string read = "";
       

        public void load()
        {
            // Machine is read once here and used for observation names and the sent-flag update.
            Machine = Util.getApp("Machine");
            System.Timers.Timer aTimer = new System.Timers.Timer();
           
            // System.Timers.Timer takes the interval in milliseconds, and setting a value of zero
            // or less throws, so SyncInterval must be a positive number.
            aTimer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            aTimer.Elapsed += new ElapsedEventHandler(time_Elapsed);
            aTimer.Enabled = true;
            aTimer.Start();
            bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
            // Starts the first run at once instead of waiting a full interval for the first tick.
            bwWork.RunWorkerAsync();
        }
        /// <summary>
        /// Runs on a thread-pool thread; results are imported before orders are sent. An exception
        /// ends the run, BackgroundWorker keeps it, and the next tick starts again.
        /// </summary>
        void bwWork_DoWork(object sender, DoWorkEventArgs e)
        {
            ProcessData();
            MYDATA();
        }
        /// <summary>
        /// Sends at most one sample per call: only the first lab number from the grouped query is
        /// used, and any others wait for later ticks.
        /// </summary>
        public void MYDATA()
        {
            string strTest = "";
            DataTable dt = new DataTable();
            OrderPath dat = new OrderPath();
            StringBuilder dtMsg = new StringBuilder();
            string prefix="";


            StringBuilder strQuery = new StringBuilder();
            // Each configured value is escaped through SqlValue before it is placed inside single
            // quotes.
            strQuery.Append("SELECT labno FROM mac_batch_list WHERE machine_ID='" + SqlValue(Util.getApp("Machine")) + "'and issent='0' GROUP BY labno");
            dt = Util_local.getDT(strQuery.ToString());
            strQuery = new StringBuilder();
            // With no pending lab number dt stays the empty first result, so the block below is
            // skipped too.
            if (dt.Rows.Count > 0)
            {
                strQuery.Append("SELECT Labno,macNo,Assayno,labObservation_ID FROM mac_batch_list WHERE");
                strQuery.Append("   labno='" + SqlValue(dt.Rows[0]["LabNo"].ToString()) + "'  ");
                strQuery.Append("AND  machine_ID='" + SqlValue(Util.getApp("Machine")) + "'and issent='0'");
                // The second query returns one row per assay still unsent for that lab number on
                // this machine.
                dt = Util_local.getDT(strQuery.ToString());
            }
            if (dt.Rows.Count > 0)
            {
                string strTest2 = dt.Rows[0]["MacNo"].ToString();

                // The lab number fills both identifier fields of the P record and becomes the log
                // prefix.
                prefix = dt.Rows[0]["LabNo"].ToString().Trim();
                strQuery = new StringBuilder();
                StringBuilder data = new StringBuilder();
                data.Append("H|\\^&|||HSX00^V1.0|||||Host||P|1|20110117\r\n");
                data.Append("P|1||" + prefix + "||" + prefix + "||20050000|CANE|||||||||||||||||||||||||\r\n");
                data.Append("C|1|||\r\n");
                // Adds one O record per assay row, numbered from 1.
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    string para = dt.Rows[i]["assayno"].ToString();
                    // The O sequence number starts at 1; a sample with three assays gives O|1, O|2
                    // and O|3.
                    strTest = "O|" + (i + 1) + "|||" + para + "|False||||||||||Serum|||||||||||||||\r\n";
                    data.Append(strTest);
                }
                data.Append("L||N\r\n");

                dat.strPrefix1 = prefix.Trim();
                // Trim removes the CRLF after the L record before the message is handed over.
                dat.GeneralLog(data.ToString().Trim());
                // Rows are flagged only after the message is handed over, so a failure before this
                // point leaves them unsent for the next tick.
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    string s = "update mac_batch_list set isSent=1,dtSent=now() where labno='" + SqlValue(prefix.Trim()) + "' and labObservation_ID='" + SqlValue(dt.Rows[i]["labObservation_ID"].ToString()) + "' and Machine_ID='" + SqlValue(Machine) + "'";
                    Util_local.exeQuery(s);
                }
            }

        }
        private void ProcessData()
         {
                // GetFiles sits outside the try, so a missing Data_Path ends the whole run before
                // MYDATA.
                string[] str = Directory.GetFiles(Util.getApp("Data_Path"), "*.astm");
                foreach (string Fi in str)
                {
                    try
                    {
                        // Kept in a field so the catch block can still build the backup file name.
                        objFI = new FileInfo(Fi);
                        string[] str1 = File.ReadAllLines(Fi);
                        // One observation set per file; rows build up as R records are read and
                        // are inserted together.
                        Mac_Observation objObs = new Mac_Observation();
                        foreach (string s in str1)
                        {

                            string space = s.ToString();
                            // Double quotes are removed from every line before fields are split.
                            string st = space.Replace("\"", "");
                            string[] strdata = st.Split('\n');

                            for (int x = 0; x < strdata.Length; x++)
                            {
                                if (strdata[x].Trim().StartsWith("P|"))
                                {
                                    // Field 3 of a P record is the lab number; for example
                                    // "P|1||12345||..." gives "12345". It stays set for the R
                                    // records that follow.
                                    labno = strdata[x].Split('|')[3];
                                }
                                if (strdata[x].Trim().StartsWith("R|"))
                                {
                                    param = strdata[x].Split('|')[2];
                                    // An R record with fewer than nine fields throws here; the
                                    // catch then logs it and moves the file without inserting any
                                    // of its results.
                                    read = strdata[x].Split('|')[8];

                                    if (param != "" && read != "")
                                    {
                                        objObs.LabNo = labno.Trim();
                                        objObs.Machine = Machine;
                                        // The test code is prefixed with the machine name, so
                                        // machine "HS" and code "GLU" give "HS_GLU".
                                        objObs.Param = Machine + "_" + param.Trim();
                                        objObs.Suffix = "";
                                        objObs.Reading = read.Trim();
                                        objObs.AddRecord();
                                    }

                                }
                               
                            }
                           
                        }
                        if (objObs.dtRecord.Rows.Count > 0)
                        {
                            objObs.Insert();
                        }
                        // The file is moved even when it yields no results, and a file with the
                        // same name already in the backup folder is deleted first.
                        string NewPath = (Util.getApp("Data_Path_BK")) + "/" + objFI.Name;
                        if (File.Exists(NewPath))
                            File.Delete(NewPath);
                        File.Move(Fi, NewPath);

                    }
                    catch (Exception ex)
                    {
                        // Failures are logged under "ErrorInsert", and the file is moved aside if
                        // it is still there, so it is not read again on the next tick.
                        DataLog dtl = new DataLog();
                        dtl.strPrefix = "ErrorInsert";
                        dtl.GeneralLog(ex.GetBaseException().ToString());

                        if (File.Exists(Fi))
                            File.Move(Fi, Util.getApp("Data_Path_BK") + "/" + objFI.Name);
                    }

                }
         }


       
        private FileInfo objFI;


        /// <summary>
        /// Ticks that arrive while the worker is still busy are skipped rather than queued.
        /// </summary>
        void time_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!bwWork.IsBusy)
                bwWork.RunWorkerAsync();
        }

        /// <summary>
        /// Passes null through unchanged; any other value is escaped with MySqlHelper.EscapeString
        /// for use inside a quoted SQL literal.
        /// </summary>
        private static string SqlValue(string value)
        {
            return value == null ? null : MySqlHelper.EscapeString(value);
        }
    }
