/*
 * Polls a folder for result files named PLGF.* and moves the ones that have stopped changing into
 * a local work folder. It reads a lab number and a concentration from each data line, stores them,
 * and moves each processed file into a backup folder. load runs a first pass on a BackgroundWorker
 * and starts a timer. The timer starts another pass only when the worker is not busy, so a tick
 * that finds a pass running is skipped. Files that fail to parse are also moved to backup, so they
 * are not read again.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.Timers;
using System.Data;

namespace DataServer
{
    public class nrlapollo
    {
        DataLog daa = new DataLog();
        BackgroundWorker bwWork = new BackgroundWorker();
        string Machine = "";
        string labno = "";
        string praam = "";
        string reading = "";
        FileInfo objFI;
        public void load()
        {
            daa.strPrefix = "error";
            Machine = Util.getApp("Machine");
            Timer TE = new Timer();
            TE.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            TE.Elapsed += new ElapsedEventHandler(time_Elapsed);
            TE.Enabled = true;
            TE.Start();

            bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
            bwWork.RunWorkerAsync();
        }

        private void bwWork_DoWork(object sender, DoWorkEventArgs e)
        {
            ProcessData();
        }
        private void ProcessData()
        {
            // The work folder sits under the application base directory and is created on first
            // use.
            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "mylocation"))
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "mylocation");
            string[] strFiles = Directory.GetFiles(Util.getApp("Data_Path"), "PLGF.*");

            foreach (string FilePath in strFiles)
            {
                try
                {
                    objFI = new FileInfo(FilePath);
                    // A file is moved only when its last write is more than 5.5 minutes old; newer
                    // files wait for a later pass.
                    if (File.GetLastWriteTime(FilePath).AddMinutes(5.5) < DateTime.Now)
                    {
                        string destinationFilePath =
                                    AppDomain.CurrentDomain.BaseDirectory + "mylocation/" + objFI.Name;
                        // A file of the same name already in the work folder is deleted so the
                        // move can replace it.
                        if (File.Exists(destinationFilePath))
                            System.IO.File.Delete(destinationFilePath);


                        File.Move(FilePath, destinationFilePath);

                    }
                }
                catch (Exception ex)
                {
                    // A file that cannot be moved is logged and left in place for the next pass.
                    DataLog dl = new DataLog();
                    dl.strPrefix = "firstmoveerror"; dl.GeneralLog(ex.ToString());
                }
            }

            // Every file in the work folder is processed, including files left there by an earlier
            // pass.
            string[] strFiles1 = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory + "mylocation", "PLGF.*");

            foreach (string FilePath in strFiles1)
            {
                try
                {
                    objFI = new FileInfo(FilePath);
                    string[] strLines = System.IO.File.ReadAllLines(FilePath);
                    Mac_Observation objObs = new Mac_Observation();
                    string labno = "";
                    string praam = "";
                    string reading = "";
                    // The first nine lines are skipped. Each later line is split on spaces with
                    // empty tokens dropped, and lines with fewer than five tokens are ignored.
                    for (int i = 9; i < strLines.Length; i++)
                    {
                        var res = strLines[i].Split(' ');

                        res = res.Where(item => item.Length > 0).ToArray();
                        if (res.Length < 5)
                            continue;

                        // The third token is the lab number and the fifth is the reading, so "1 A
                        // 12345 B 3.2" gives lab number 12345 and reading 3.2. Every reading is
                        // stored under Machine plus _CONC.
                        labno = res[2].Trim();
                        praam = "_CONC";
                        reading = res[4].Trim();




                        #region obsRecord Insertion

                        objObs.LabNo = labno.Trim();
                        objObs.Param = Machine + praam;
                        objObs.Reading = reading.Trim();
                        objObs.Suffix = "";
                        objObs.Machine = Machine.Trim();
                        objObs.AddRecord();
                    }
                    if (objObs.dtRecord.Rows.Count > 0)
                    {
                        objObs.Insert();
                        objObs.dtRecord.Clear();
                    }
                    string DestFile = Util.getApp("Data_Path_BK") + "/" + objFI.Name;
                    string DestFileWithRename = GetNextFileName(DestFile);
                    // After insertion, the file leaves the work folder under a name not yet used
                    // in the backup folder.
                    File.Move(FilePath, DestFileWithRename);
                    #endregion
                }
                catch (Exception ex)
                {
                    GlobalData.DisplayDataReading(ex.ToString());
                    // On failure the file is still moved to backup, so it is not retried.
                    if (File.Exists(FilePath))
                        File.Move(FilePath, GetNextFileName(Util.getApp("Data_Path_BK") + "/" + objFI.Name));
                }
            }
        }

        private void time_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!bwWork.IsBusy)
                bwWork.RunWorkerAsync();
        }

        string GetNextFileName(string fileName)
        {
            // Get the extension
            string extension = Path.GetExtension(fileName);

            // Get the full filename without the extension
            string tempFileName = Path.GetDirectoryName(fileName);
            string fileNameWithoutExtension = Path.Combine(
                tempFileName, Path.GetFileNameWithoutExtension(fileName));

            // Create a new filename
            int count = 0;
            // A numbered suffix is added before the extension until the name is free: if PLGF.001
            // exists, PLGF(1).001 is tried, then PLGF(2).001.
            while (File.Exists(fileName))
            {
                count += 1;
                fileName = string.Format(
                    "{0}({1}){2}", fileNameWithoutExtension, count, extension);
            }

            return fileName;
        }
    }
}
