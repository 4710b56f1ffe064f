/*
 * Polls a folder for tab-separated result files. A timer set from SyncInterval restarts a
 * background worker, which reads every .txt file in Data_Path, stores one reading per line, then
 * moves the file to Data_Path_BK. load also starts the worker at once, and a tick is ignored while
 * the worker is busy.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.ComponentModel;
using System.Timers;

public class BIOSYSTEM_A15
{
    #region BIOSYSTEM_A15

    FileInfo objFI;

    public void load()
    {
        Machine = Util.getApp("Machine");

        System.Timers.Timer SyncTimer = new System.Timers.Timer();
        SyncTimer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        SyncTimer.Elapsed += new ElapsedEventHandler(time_Elapsed);
        SyncTimer.Enabled = true;
        SyncTimer.Start();

        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
        bwWork.RunWorkerAsync();

    }
    BackgroundWorker bwWork = new BackgroundWorker();

    private void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
        ProcessData();
    }

    private void ProcessData()
    {
        string[] Files = Directory.GetFiles(Util.getApp("Data_Path"), "*.txt");

        foreach (string file in Files)
        {
            try
            {
                objFI = new FileInfo(file);

                string[] line = File.ReadAllLines(file);
                Mac_Observation ObjMac = new Mac_Observation();
                foreach (string data in line)
                {
                    // Each line needs at least four tab-separated fields, so "123\tGLU\tx\t5.4"
                    // stores 5.4 under Machine_GLU for lab 123. A shorter line throws.
                    ObjMac.LabNo = data.Split('\t')[0];
                    ObjMac.Param = Machine + "_" + data.Split('\t')[1].Trim();
                    ObjMac.Machine = Machine;
                    ObjMac.Reading = data.Split('\t')[3];

                    ObjMac.AddRecord();
                }
                if (ObjMac.dtRecord.Rows.Count > 0)
                    ObjMac.Insert();

                // An existing backup with the same name is deleted first, so it is replaced.
                string path = Util.getApp("Data_Path_BK") + "/" + objFI.Name;
                if (File.Exists(path))
                    File.Delete(path);
                File.Move(file, path);

            }
            catch (Exception exp)
            {
                new DataLog { strPrefix = "Error" }.GeneralLog(exp.GetBaseException().ToString());

                // On failure the file is still moved to the backup folder, so later passes do not
                // read it again.
                if (File.Exists(file))
                    File.Move(file, Util.getApp("Data_Path_BK") + "/" + objFI.Name);

            }
        }
    }

    private void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        if (!bwWork.IsBusy)
            bwWork.RunWorkerAsync();
    }

    string Machine = "";
    #endregion
}
