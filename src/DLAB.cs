/*
 * Imports results from text files. On start and then on every timer tick, a background worker
 * reads each .txt file in the Data_Path folder, stores one reading per line through
 * Mac_Observation and moves the file to the Data_Path_BK folder. The timer starts the worker only
 * when it is idle, so two passes never overlap.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Timers;
using System.ComponentModel;




    public class DLAB
    {
        FileInfo objFI;
        BackgroundWorker bwWork = new BackgroundWorker();
        string Machine = "";
        public void load()
        {
            Machine = Util.getApp("Machine");
            System.Timers.Timer t = new System.Timers.Timer();
            // SyncInterval is a millisecond count and must be positive for the timer to accept it.
            t.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            t.Elapsed += new ElapsedEventHandler(time_Elapsed);
            t.Enabled = true;
            t.Start();
            bwWork.DoWork += new System.ComponentModel.DoWorkEventHandler(bwWork_DoWork);
            bwWork.RunWorkerAsync();
        }

        private void bwWork_DoWork(object sender, DoWorkEventArgs e)
        {
            ProcessData();
        }
        private void ProcessData()
        {
            string[] strFiles = Directory.GetFiles(Util.getApp("Data_Path"), "*.txt");
            string filename = "";
            foreach (string strFile in strFiles)
            {

                try
                {
                    objFI = new FileInfo(strFile);
                    string[] data = File.ReadAllLines(strFile);

                    Mac_Observation objMac = new Mac_Observation();
                    foreach (string strdata in data)
                    {
                        // Each line is '|'-separated: field 0 is the lab number, field 8 the
                        // parameter and field 14 the reading. A line with fewer than 15 fields
                        // throws, and then no row from that file is stored.
                        objMac.LabNo = strdata.Split('|')[0].Trim();
                        objMac.Param = Machine + "_" + strdata.Split('|')[8].Trim();
                        objMac.Machine=Machine;
                        string strr = strdata.Split('|')[14].Trim();
                        // Readings are rounded to two decimals; for example, 3.14159 becomes 3.14.
                        objMac.Reading = Util.GetString(Math.Round(Util.GetDouble(strr),2));
                        objMac.AddRecord();
                        GlobalData.DisplayData(DateTime.Now.ToString("yyyyMMdd hh:mm:ss tt") + ":  BarcodeNo  :" + objMac.LabNo);
                    }
                    if (objMac.dtRecord.Rows.Count > 0)
                    {
                        objMac.Insert();
                    }

                    // An older backup with the same name is deleted first, so after a successful
                    // import GetNextFileName returns the plain name.
                    string strBk12 = Util.getApp("Data_Path_BK") + "/" + objFI.Name;
                    if (File.Exists(strBk12))
                        File.Delete(strBk12);
                    filename = GetNextFileName(strBk12);
                    File.Move(strFile, filename);

                }
                catch (Exception ex)
                {
                    GlobalData.DisplayDataReading(ex.GetBaseException().ToString());
                    GlobalData.DisplayDataReading(ex.TargetSite.ToString());

                    // A file that failed is still moved to the backup folder, under a numbered
                    // name if the plain name is taken, so the next pass does not pick it up.
                    string strBk = Util.getApp("Data_Path_BK") + "/" + objFI.Name;
                    if (File.Exists(strFile)) filename = GetNextFileName(strBk);
                    File.Move(strFile, filename);
                }
            }
        }


        private void time_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!bwWork.IsBusy)
                bwWork.RunWorkerAsync();
        }

        /// <summary>
        /// Example: if bk/a.txt exists it tries bk/a(1).txt, then bk/a(2).txt, and so on, returning
        /// the first name that does not exist.
        /// </summary>
        private string GetNextFileName(string fileName)
        {
            string extension = Path.GetExtension(fileName);
            string directory = Path.GetDirectoryName(fileName);
            string pureFilename = Path.Combine(directory, Path.GetFileNameWithoutExtension(fileName));
            int num = 0;
            while (File.Exists(fileName))
            {
                num++;
                fileName = string.Format("{0}({1}){2}", pureFilename, num, extension);
            }
            return fileName;
        }
    }
