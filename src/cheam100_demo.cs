/*
 * Polls Data_Path for *.txt exports. Each line containing "R-" is read as tab-separated fields:
 * field 1 is the lab number with "R-" removed, field 2 the test, and field 3 the result with "
 * mg/dL" removed and rounded to two places. The rows for each file are inserted together, and the
 * file is moved to Data_Path_BK. load starts a SyncInterval timer and a first BackgroundWorker
 * pass, and each tick starts a pass only when the worker is idle.
 */
using System;
using System.IO;
using System.Data;
using System.Threading;
using System.ComponentModel;
using System.Timers;

public class cheam100_demo
{
    private string Machine = "";
    FileInfo objFI;
    BackgroundWorker bwWork = new BackgroundWorker();
    public void load()
    {
        Machine = Util.getApp("Machine");
        System.Timers.Timer aTimer = new System.Timers.Timer();
        aTimer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        aTimer.Elapsed += new ElapsedEventHandler(time_Elapsed);
        aTimer.Enabled = true;
        aTimer.Start();
        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
        bwWork.RunWorkerAsync();
    }

    void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
        ProcessData();
    }

    void ProcessData()
    {
        string[] files = Directory.GetFiles(Util.getApp("Data_Path"), "*.txt");
        foreach (string file in files)
        {
            try
            {
                objFI = new FileInfo(file);
                string[] content = File.ReadAllLines(file);

                Mac_Observation obs = new Mac_Observation();
                foreach (string no in content)
                {
                    if (no.Contains("R-"))
                    {
                        obs.LabNo = no.Split('\t')[1].Replace("R-", "").Trim();
                        obs.Param = Machine + "_" + no.Split('\t')[2].Trim();
                        obs.Machine = Machine;
                        string rs = no.Split('\t')[3].Replace(" mg/dL", "").Trim();
                        // E.g. "123.456 mg/dL" is stored as 123.46.
                        obs.Reading = Util.GetString(Math.Round(Util.GetDouble(rs), 2));
                        obs.AddRecord();
                    }
                }
                if (obs.dtRecord.Rows.Count > 0) obs.Insert();
                // On success any backup of the same name is deleted first, so the move does not
                // collide with it.
                string newName = Util.getApp("Data_Path_BK") + "/" + objFI.Name;
                if (File.Exists(newName))
                    File.Delete(newName);
                File.Move(file, newName);
            }
            catch (Exception ex)
            {
                DataLog dl = new DataLog();
                dl.strPrefix = "Error";
                dl.GeneralLog(ex.GetBaseException().ToString());
                // A file that fails is moved to backup as well, so it is not read again on later
                // passes.
                if (File.Exists(file))
                    File.Move(file, Util.getApp("Data_Path_BK") + "/" + objFI.Name);
            }
        }
    }
    private void time_Elapsed(object sender, ElapsedEventArgs e)
    {
        if (!bwWork.IsBusy)
            bwWork.RunWorkerAsync();
    }
}
