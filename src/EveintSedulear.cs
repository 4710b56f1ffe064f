/*
 * Runs two database stored procedures on a background worker: sync_MachineData through Util, then
 * insert_Mac_Detail through Util_local. The worker starts at load and again at each SyncInterval
 * tick when it is idle. Each call shows its start or its error message on the display.
 */
using DataServer;
using System;
using System.ComponentModel;
using System.IO;
using System.Timers;

public class EveintSedulear
{
    BackgroundWorker bwWork = new BackgroundWorker();
    string Machine = "";
    public void load()
    {
        Machine = Util.getApp("Machine");
        System.Timers.Timer t = new System.Timers.Timer();
        t.Interval = Util.GetInt(Util.getApp("SyncInterval")); // In milliseconds   
        t.Elapsed += new ElapsedEventHandler(time_Elapsed);
        t.Enabled = true; // Enable it   
        t.Start();
        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
        bwWork.RunWorkerAsync();
    }
    FileInfo objFI;
    DataLog dt = new DataLog();
    private void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
        // Each method catches its own errors, so a failure in machinedata still lets Macdata run.
        machinedata();
        Macdata();
       
    }

    private void machinedata()
    {
        try
        {
            dt.strPrefix = "EventScheduler";
            Util.exeQuery("CALL sync_MachineData();");
            GlobalData.DisplayData(DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss") + "  :       sync_MachineData Start");
        }
        catch (Exception e)
        {
            GlobalData.DisplayData(DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss") + "  :       sync_MachineData \t" + e.Message.ToString());
        }

    }
    private void Macdata()
    {
        try
        {
            Util_local.exeQuery("CALL insert_Mac_Detail();");
            GlobalData.DisplayDataReading(DateTime.Now.ToString("dd-MM-yyyy HH-mm-ss") + "  :       insert_Mac_Detail Start");
        }
        catch (Exception e)
        {
            GlobalData.DisplayDataReading(DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss") + "  :       insert_Mac_Detail \t" + e.Message.ToString());
        }
    }
    private void time_Elapsed(object sender, ElapsedEventArgs e)
    {
        // Ticks that arrive while the worker is busy are skipped.
        if (!bwWork.IsBusy) bwWork.RunWorkerAsync();
    }    
}
