/*
 * Scans Data_Path for .UPL files and pairs result lines into single rows. An R|1 line gives the
 * test and value, and a following R|2 line gives a POS or NEG flag joined onto that value. Files
 * are processed once synchronously in load and then on a BackgroundWorker that the timer restarts
 * when idle. Each file is moved to Data_Path_BK afterwards.
 */
using System;
using System.Linq;
using System.IO;
using System.IO.Ports;
using System.ComponentModel;
using System.Timers;

public class Autoview_Blood_Group_analyser
    {
        #region Declaration
        string Machine = "";
        BackgroundWorker bwWork = new BackgroundWorker();
        FileInfo objFI;
        /// <summary>
        /// These values are kept across lines and files: an R|2 line pairs with the most recent R|1
        /// line, which may lie in an earlier file.
        /// </summary>
        string read2 = "", read1 = "", read3 = "", para = "";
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
            // This first pass runs on the thread that calls load, before the worker starts its own
            // pass.
            ProcessData();
            bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
            bwWork.RunWorkerAsync();
        }

        /// <summary>
        /// Common Function
        /// </summary>

        private void bwWork_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            ProcessData();
        }
        
        private void ProcessData()
        {
            string[] strFile = Directory.GetFiles(Util.getApp("Data_Path"), "*.UPL");
            foreach (string sFile in strFile)
            {
                try
                {
                    objFI = new FileInfo(sFile);
                    string[] strArr = File.ReadAllLines(sFile);

                    Mac_Observation objMac = new Mac_Observation();
                    foreach (string msg in strArr)
                    {
                        if(msg.StartsWith("O|"))
                        {
                            // Field 2 of an O line sets the lab number used by every later row of
                            // the same file until the next O line.
                            objMac.LabNo = msg.Split('|')[2].Trim();
                        }
                        if(msg.StartsWith("R|"))
                        {
                            // StartsWith also matches R|1 followed by more digits, such as R|10,
                            // and that line is then treated as a first line.
                            if(msg.StartsWith("R|1"))
                            {
                                para =  msg.Split('|')[2].Trim();
                                read1 = msg.Split('|')[3].Trim();
                            }
                            else if(msg.StartsWith("R|2"))
                            {
                                read2 = msg.Split('|')[3].Trim();
                            }
                            // For example, R|1|ABO|A followed by R|2|x|POS gives Param M_ABO for
                            // machine M and Reading A POSITIVE. A second line with neither POS nor
                            // NEG adds nothing.
                            if(read2.Contains("POS"))
                            {
                                read3 = read1 +  " POSITIVE";
                            }
                            else if(read2.Contains("NEG"))
                            {
                                read3 = read1 + " NEGATIVE";
                            }
                            if (read3 != "")
                            {
                                objMac.Param = Machine + "_" + para.Trim();
                                objMac.Machine = Machine;
                                objMac.Reading = read3.Trim();
                                objMac.AddRecord();
                                // read2 and read3 are cleared after each row so the flag is not
                                // reused by the next R|1 line; read1 and para stay.
                                read2 = "";
                                read3 = "";
                            }
                        }
                    }
                    if (objMac.dtRecord.Rows.Count > 0)
                        objMac.Insert();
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
            if(!bwWork.IsBusy)
                bwWork.RunWorkerAsync();
        }
    }
