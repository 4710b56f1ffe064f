/*
 * Scans the Data_Path folder for .txt files on a BackgroundWorker, which load starts once and the
 * timer restarts whenever it is idle. Each tab-separated line becomes a result row, and each file
 * is then moved to Data_Path_BK.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.ComponentModel;
using System.Timers;

    public class Autoplex
    {
        #region Declaration
        string Machine = "";
        BackgroundWorker bwWork = new BackgroundWorker();
        FileInfo objFI;
        #endregion
        /// <summary>
        /// ProgramStart
        /// </summary>
        public void load()
        {
            Machine = Util.getApp("Machine");
            System.Timers.Timer myTimer = new System.Timers.Timer();
            myTimer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            myTimer.Elapsed += new ElapsedEventHandler(time_Elapsed);
            myTimer.Enabled = true;
            myTimer.Start();
            
            bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
            bwWork.RunWorkerAsync();
        }

        /// <summary>
        /// Common Function
        /// </summary>

        private void bwWork_DoWork(object sender, DoWorkEventArgs e)
        {
            ProcessData();
        }
        
        private void ProcessData()
        {
            string[] strFile = Directory.GetFiles(Util.getApp("Data_Path"), "*.txt");
            foreach (string sFile in strFile)
            {
                try
                {
                    objFI = new FileInfo(sFile);
                    string[] strArr = File.ReadAllLines(sFile);

                    Mac_Observation objMac = new Mac_Observation();
                    foreach (string msg in strArr)
                    {
                        // Fields 1, 2 and 4 give the lab number, test and reading. For example,
                        // x\tR-123\tAB_C\tx\t4.5 U/mL gives LabNo 123, Param M_ABC for machine M
                        // and Reading 4.5. A line with fewer than five fields throws, so none of
                        // that file's rows are inserted.
                        objMac.LabNo = msg.Split('\t')[1].Replace("R-", "").Trim();
                        objMac.Param = Machine + "_" + msg.Split('\t')[2].Replace("_", "").Trim();
                        objMac.Machine = Machine;
                        objMac.Reading = msg.Split('\t')[4].Replace("Abs", "").Replace("U/mL", "").Trim();
                        objMac.AddRecord();
                    }
                    if (objMac.dtRecord.Rows.Count > 0)
                        objMac.Insert();
                    // Moving the file out of Data_Path keeps later passes from reading it again;
                    // an existing backup of the same name is deleted first.
                    string newFile = Util.getApp("Data_Path_BK") + "/" + objFI.Name;
                    if (File.Exists(newFile))
                        File.Delete(newFile);
                    File.Move(sFile, newFile);
                }
                catch (Exception ex)
                {
                    DataLog objlog = new DataLog { strPrefix = "Error" };
                    objlog.GeneralLog(ex.GetBaseException().ToString());
                    if (File.Exists(sFile))
                        File.Move(sFile, Util.getApp("Data_Path_BK") + "/" + objFI.Name);
                }
            }
        }

        private void time_Elapsed(object sender, ElapsedEventArgs e)
        {
            // RunWorkerAsync throws on a busy BackgroundWorker, so a tick during a long pass is
            // skipped rather than queued.
            if(!bwWork.IsBusy)
                bwWork.RunWorkerAsync();
        }
    }
