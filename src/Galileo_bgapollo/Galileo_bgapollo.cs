/*
 * Imports ASTM result files from the Data_Path folder into Mac_Observation records, then moves
 * each file to Data_Path_BK. A BackgroundWorker runs ProcessData once at load and again on every
 * timer tick. A tick starts the worker only when it is idle, so two passes never overlap. Inside a
 * file, an O record sets the lab number for the R records that follow it, and each R record
 * becomes one or two observations.
 */
using System;
using System.Linq;
using System.IO;
using System.Timers;
using System.ComponentModel;
using System.Threading;

namespace Galileo_bgapollo
{
    class Galileo_bgapollo
    {
        FileInfo objFI;
        private string Machine = "";
        BackgroundWorker bwWork = new BackgroundWorker();
        public void load()
        {
            Machine = Util.getApp("Machine");
            // System.Timers.Timer raises Elapsed on a pool thread; the work itself still runs on
            // the BackgroundWorker.
            System.Timers.Timer timer = new System.Timers.Timer();
            timer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            timer.Elapsed += new ElapsedEventHandler(time_Elapsed);
            timer.Enabled = true;
            timer.Start();
            bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
            bwWork.RunWorkerAsync();
        }
        void bwWork_DoWork(object sender, DoWorkEventArgs e)
        {
            ProcessData();
        }

        void ProcessData()
        {
            

            // Only files with the .astm extension are picked up on each pass.
            string[] filePaths = Directory.GetFiles(Util.getApp("Data_Path"), "*.astm");
            foreach (string file in filePaths)
            {
                try
                {
                    objFI = new System.IO.FileInfo(file);
                    string[] str = File.ReadAllLines(file);
                    // One observation batch per file. LabNo and dtentry carry over from earlier
                    // lines in the same file.
                    Mac_Observation obj = new Mac_Observation();


                    // Stops before the last line of the file.
                    for (int i = 0; i < str.Length - 1; i++)
                    {
                        string s = str[i];
                        if (s.StartsWith("O|"))
                        {
                            // The lab number is field 2 of the O record.
                            obj.LabNo = s.Split('|')[2].Trim();
                            GlobalData.DisplayData(DateTime.Now + " =>  " + obj.LabNo);
                        }
                        if (s.StartsWith("R|") && s.Contains("^"))
                        {
                            string DateTime = "";
                            try
                            {
                                // Field 12 of the R record is the result time. If it is empty or
                                // missing, the current time is used instead.
                                DateTime = s.Split('|')[12].Trim();
                                if (string.IsNullOrEmpty(DateTime)) DateTime = System.DateTime.Now.ToString("yyyyMMddHHmmss");
                            }
                            catch (Exception ex)
                            {
                                GlobalData.DisplayData(ex.Message);
                                DateTime = System.DateTime.Now.ToString("yyyyMMddHHmmss");
                            }
                            obj.dtentry = DateTime;
                            // An "ABOD Full" result gives two records from field 3, which is split
                            // on spaces. For example, "A Pos" stores "A" under the parameter name
                            // plus "1" and "Positive" under the parameter name plus "2". The
                            // second record is skipped when the line contains "Invalid".
                            if (s.Contains("ABOD Full"))
                            {
                                obj.Machine = Machine;
                                string para = s.Split('|')[2].Split('^')[3].Trim();

                                obj.Param = (Machine + "_" + para + "1");
                                string read = s.Split('|')[3].Split(' ')[0].Trim();
                                obj.Reading = (read.Trim());
                                obj.AddRecord();

                                obj.Param = (Machine + "_" + para + "2");
                                if (!s.Contains("Invalid"))
                                {
                                    string res = s.Split('|')[3].Split(' ')[1].Trim();
                                    if (res == "Pos")
                                    {
                                        res = "Positive";
                                    }
                                    else if (res == "Neg")
                                    {
                                        res = "Negative";
                                    }
                                    obj.Reading = (res.Trim());
                                    obj.AddRecord();
                                }
                            }
                            else
                            {
                                // Other R lines are used only when they are longer than 46
                                // characters. They store the first '^' component of field 3 under
                                // the fourth '^' component of field 2.
                                if (s.Length > 46)
                                {
                                    string para = s.Split('|')[2].Split('^')[3].Trim();

                                    obj.Machine = Machine;
                                    obj.Param = (Machine + "_" + para.Trim());
                                    string res = s.Split('|')[3].Split('^')[0].Trim();

                                    obj.Reading = (res.Trim());
                                    obj.AddRecord();
                                }
                            }
                        }
                    }
                    if (obj.dtRecord.Rows.Count > 0)
                    {
                        obj.Insert();
                    }
                    
                    // The move is the last step in the try block. If parsing or inserting throws,
                    // the file stays in Data_Path and is read again on the next pass.
                    String destinationPath = Util.getApp("Data_Path_BK") + "/" + objFI.Name;
                    // An existing backup with the same name is deleted first, because File.Move
                    // does not overwrite.
                    if (File.Exists(destinationPath))
                    {
                        File.Delete(destinationPath);
                    }
                    File.Move(file, destinationPath);
                }
                catch (Exception ex)
                {
                    GlobalData.DisplayDataReading(ex.Message);
                }
            }
        }

        private void time_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Skips the tick while a pass is still running.
            if (!bwWork.IsBusy)
            {
                bwWork.RunWorkerAsync();
            }
        }
    }
}
