/*
 * Imports HL7-style result files from a folder into the observation store on a background worker.
 * load arms a timer whose ticks restart the worker whenever it is idle, and it also starts one
 * pass at once. Each pass reads every .txt file in the data folder, turns OBR and OBX segments
 * into records on one Mac_Observation, inserts them as a batch and moves the file to the backup
 * folder. A file that throws before the move stays in the data folder and is read again on a later
 * pass.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Data.SqlClient;
using System.IO.Ports;


namespace DataServer
{
    public class CS480Insert
    {
        BackgroundWorker bwWork = new BackgroundWorker();
        private String Machine = "";


        System.IO.FileInfo objFI; 
        DataLog dm = new DataLog();
        string testname = "";
        string code = "";
        string flag = "";
        string MachineID="";
        public void load()
        {
            Machine = Util.getApp("Machine");
            System.Timers.Timer aTimer = new System.Timers.Timer();
            // SyncInterval is taken as milliseconds, the unit of System.Timers.Timer.Interval;
            // Elapsed is raised on a thread-pool thread.
            aTimer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            aTimer.Elapsed += new System.Timers.ElapsedEventHandler(time_Elapsed);
            aTimer.Enabled = true;
            aTimer.Start();
            bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
            // Starts the first pass immediately, so files are handled without waiting for the
            // first tick.
            bwWork.RunWorkerAsync();
        }
       

        private void bwWork_DoWork(object sender, DoWorkEventArgs e)
        {
            ProcessData();
        }

        private void ProcessData()
        {
            string[] FilePaths = Directory.GetFiles(Util.getApp("Data_Path"), "*.txt");
            MachineID = Util.getApp("Machine");
            foreach (string s in FilePaths)
            {
                try
                {

                    objFI = new System.IO.FileInfo(s);
                    string[] lines = System.IO.File.ReadAllLines(s);
                    Mac_Observation objmac = new Mac_Observation();
                        string strdata = "";
                        for (int i = 0; i < lines.Length; i++)
                        {
                           
                            // Removes NUL characters (char 0) and rejoins the lines with carriage
                            // returns, so the split below also separates segments that shared one
                            // physical line with a bare CR between them.
                            strdata += System.Text.RegularExpressions.Regex.Replace(lines[i], Convert.ToChar(0).ToString(), "") + "\r";
                        }
                        lines = strdata.Split('\r');
                        string param=null;
                        string reading = null;
                        string labno = null;
                        for (int index = 0; index <= lines.Length - 1; index++)
                        {
                            if (lines[index].StartsWith("OBR"))
                            {
                                // OBR field 2 sets the lab number for every following OBX until
                                // the next OBR; an OBX before any OBR is stored with a null lab
                                // number.
                                labno = lines[index].Split('|')[2].Trim();
                            }
                            else if (lines[index].StartsWith("OBX"))
                            {
                                // For "OBX|1|NM|AB^Name|5.4", field 3 "AB^Name" gives param "AB"
                                // and field 4 gives reading "5.4"; a segment with too few fields
                                // throws, and the file stays in place.
                                param = lines[index].Split('|')[3].Split('^')[0].Trim();
                                reading = lines[index].Split('|')[4].Trim();
                                objmac.Param = MachineID + "_" + param;
                                objmac.Machine = MachineID;
                                objmac.Reading = reading;
                                objmac.LabNo = labno;
                                objmac.AddRecord();
                            }
                        }

                        if (objmac.dtRecord.Rows.Count > 0)
                        { 
                        objmac.Insert();
                        objmac.dtRecord.Clear();
                        }                        
                        String strpath = Util.getApp("Data_Path_BK") + "/" + objFI.Name;

                        // File.Move throws when the destination already exists, so an older backup
                        // with the same name is deleted first.
                        if (File.Exists(strpath))
                            File.Delete(strpath); 
                        File.Move(s, strpath);
                              
                        GlobalData.DisplayData(System.DateTime.Now + ": " + labno );

                }
                catch (Exception ex)
                {
                    GlobalData.DisplayDataReading(ex.Message);
                    DataLog dm = new DataLog();
                    dm.strPrefix = "ProcessDataError";
                    dm.GeneralLog(ex.ToString());
                    dm.GeneralLog("ErrorfileName\t" + s);
                }
            }
        }

        /// <summary>
        /// RunWorkerAsync throws while the worker is still running, so a tick that arrives during a
        /// pass is skipped.
        /// </summary>
        private void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!bwWork.IsBusy )
                bwWork.RunWorkerAsync();
        }

       
    }
}
