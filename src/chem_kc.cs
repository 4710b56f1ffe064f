/*
 * Polls Data_Path for *.txt files in which every line is a '|'-separated result: field 0 is the
 * lab number, field 7 the test, and field 14 the value rounded to two decimals. Each file's rows
 * are inserted together, and the file is then moved to Data_Path_BK, replacing a backup of the
 * same name. load starts a SyncInterval timer and a first pass on a BackgroundWorker; each tick
 * starts a pass only when none is running.
 */
using System;
using System.IO;
using System.Data;
using System.Threading;
using System.ComponentModel;
using System.Timers;

public class chem_kc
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

                // No line is skipped: a blank line or one with fewer than 15 fields throws, so the
                // whole file goes to the catch and none of its rows are inserted.
                foreach (string no in content)
                {
                     obs.LabNo = no.Split('|')[0].Trim();
                     obs.Param = Machine + "_" + no.Split('|')[7].Trim();
                     obs.Machine = Machine;
                     string rs = no.Split('|')[14].Trim();
                     // E.g. a value of "5.678" is stored as 5.68.
                     obs.Reading = Util.GetString(Math.Round(Util.GetDouble(rs), 2));
                    
                     obs.AddRecord();

                }
                if (obs.dtRecord.Rows.Count > 0)  {  obs.Insert(); }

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
                // A failing file is moved to backup anyway, so it is not read again.
                if (File.Exists(file))
                    File.Move(file, Util.getApp("Data_Path_BK") + "/" + objFI.Name);
            }
        }
    }
    private void time_Elapsed(object sender, ElapsedEventArgs e)
    {
        if (!bwWork.IsBusy)
        {
            bwWork.RunWorkerAsync();
        }
    }

}
