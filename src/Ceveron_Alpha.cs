/*
 * Imports results from text files. Each *.txt file in Data_Path is read line by line: O records
 * set the lab number and a test-code prefix, R records become observations, and the file is then
 * moved to Data_Path_BK. load runs one pass on the calling thread and another on the
 * BackgroundWorker, and a timer restarts the worker every SyncInterval when it is idle.
 */
using System;
using System.IO;
using System.Threading;
using System.ComponentModel;
using System.Timers;

public class Ceveron_Alpha
{
    private string Machine = "";
    BackgroundWorker bwWork = new BackgroundWorker();
    FileInfo objFI;
    public void load()
    {
        Machine = Util.getApp("Machine");
        // This first pass runs synchronously, before the timer and worker are set up.
        ProcessData();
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

    private void ProcessData()
    {

        string[] files = Directory.GetFiles(Util.getApp("Data_Path"), "*.txt");
        foreach (string file in files)
        {
            try
            {
                objFI = new FileInfo(file);
                string[] content = File.ReadAllLines(file);

                Mac_Observation obs = new Mac_Observation();
                string LabNo = "";
                string Param = "";
                string Reading = "";
                string tpCode = "";

                foreach (string no in content)
                {
                     // Substring(2) skips a two-character line prefix; a line shorter than two
                     // characters carries no record and is skipped.
                     if (no.Length < 2)
                         continue;
                     if (no.Substring(2).StartsWith("O|"))
                     {
                         LabNo = no.Split('|')[2].Trim();
                         // tpCode is the fourth ^-component of the O record's fifth field, and it
                         // prefixes every parameter name that follows.
                         tpCode = no.Split('|')[4].Split('^')[3].Trim();
                     }
                     if (no.Substring(2).StartsWith("R|"))
                     {
                         // Results whose line contains MV^U1 or MV^U2 take the parameter from the
                         // eighth ^-component of the third field; all others take the seventh.
                         // E.g. tpCode "A" with component "X" gives Param "AX", stored as
                         // "<Machine>_AX".
                         if (no.Contains("MV^U1") | no.Contains("MV^U2"))
                         {
                             Param = tpCode + no.Split('|')[2].Split('^')[7].Trim();
                             Reading = no.Split('|')[3].Trim();
                         }
                         else
                         {
                             Param = tpCode + no.Split('|')[2].Split('^')[6].Trim();
                             Reading = no.Split('|')[3].Trim();
                         }
                         obs.Machine = Machine.Trim();
                         obs.LabNo = LabNo;
                         obs.Param = Machine.Trim() + "_" + Param;
                         obs.Reading = Reading;
                         obs.Machine = Machine;
                         obs.AddRecord();
                     }
                }

                if (obs.dtRecord.Rows.Count > 0) { obs.Insert(); }
                // A file is moved only after its rows are inserted, replacing any backup of the
                // same name; a file that throws stays in Data_Path and is read again on the next
                // pass.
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
            }
        }
    }
    private void time_Elapsed(object sender, ElapsedEventArgs e)
    {
        // Skips a tick while a pass is still running on the worker.
        if (!bwWork.IsBusy)
            bwWork.RunWorkerAsync();
    }
}
