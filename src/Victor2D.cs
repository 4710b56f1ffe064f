/*
 * Loads tab-separated result files into the observation store on a timer. load starts a timer and
 * a BackgroundWorker. Each pass of the worker first moves settled .txt files from the Filepath
 * folder to Filestore, then reads each .txt file in Data_Path, stores its rows and moves the file
 * to Data_Path_BK. The timer starts a pass only when the worker is idle, so two passes never
 * overlap.
 */
using System;
using System.Windows.Forms;
using System.IO.Ports;
using System.IO;
using System.ComponentModel;

public class Victor2D
{
    private System.ComponentModel.BackgroundWorker bwWork = new System.ComponentModel.BackgroundWorker();
    FileInfo objFI;

    private string Machine = "";
    private DataLog dm = new DataLog();
    private string testname = string.Empty;
    private string code = string.Empty;
    private string flag = string.Empty;
    private string MachineID = string.Empty;

    public void load()
    {
        Machine = Util.getApp("Machine");
        System.Timers.Timer tmr = new System.Timers.Timer();
        tmr.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        tmr.Elapsed += new System.Timers.ElapsedEventHandler(time_Elapsed);
        tmr.Enabled = true;
        tmr.Start();

        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
        // One pass runs at once, without waiting for the first tick.
        bwWork.RunWorkerAsync();
    }

    void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
        Filemove();
        ProcessData();
    }

    private void Filemove()
    {
        string[] filePaths = Directory.GetFiles(Util.getApp("Filepath"), "*.txt");
        foreach (string strFilePath in filePaths)
        {
            try
            {
                objFI = new FileInfo(strFilePath);
                // A file is moved only after 1.1 minutes, that is 66 seconds, without writes, so a
                // file still being written is left for a later pass.
                if (File.GetLastWriteTime(strFilePath).AddMinutes(1.1) < DateTime.Now)
                {
                    string strDestFilePath = Util.getApp("Filestore") + "/" + objFI.Name;

                    // File.Move throws when the target exists, so an older copy is deleted first.
                    if (File.Exists(strDestFilePath)) File.Delete(strDestFilePath);

                    File.Move(strFilePath, strDestFilePath);


                }
            }
            catch (Exception)
            {

            }
        }
    }


    private void ProcessData()
    {
        string[] filePaths = Directory.GetFiles(Util.getApp("Data_Path"), "*.txt");
        string strMessage = string.Empty;
        MachineID = Util.getApp("Machine");
        foreach (string strFilePath in filePaths)
        {
            try
            {
                objFI = new FileInfo(strFilePath);
                string[] strInLines = File.ReadAllLines(strFilePath);

                Mac_Observation objMac = new Mac_Observation();

                // Every line is taken as a record: field 1 is the lab number, field 2 the
                // parameter and field 5 the reading, so "x\tS1001\tGLU\tx\tx\t5.4" gives S1001,
                // Machine_GLU and 5.4. A line with fewer than six fields throws, nothing from that
                // file is inserted, and the file stays in Data_Path for the next pass.
                for (int i = 0; i <= strInLines.Length - 1; i++)
                {

                    objMac.LabNo = strInLines[i].Split('\t')[1];
                    objMac.Param = Machine + "_" + strInLines[i].Split('\t')[2].Trim();
                    objMac.Machine = Machine;
                    objMac.Reading = strInLines[i].Split('\t')[5];
                    objMac.AddRecord();
                    GlobalData.DisplayData(DateTime.Now + "BarcodeNo: " + objMac.LabNo + "Assayno: " + objMac.Param
                    + "Reading: " + objMac.Reading);
                    objMac.LabNo = "";
                    objMac.Param = "";
                    objMac.Reading = "";
                }
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                }

                string strBackupFilePath = Util.getApp("Data_Path_BK") + "/" + objFI.Name;

                if (File.Exists(strBackupFilePath)) File.Delete(strBackupFilePath);

                // A file reaches the backup folder only after its rows were inserted; an existing
                // backup with the same name is replaced.
                File.Move(strFilePath, strBackupFilePath);

                GlobalData.DisplayData(DateTime.Now + ": " + strMessage);

            }
            catch (Exception ex)
            {
                GlobalData.DisplayDataReading(ex.Message);
                DataLog dl = new DataLog();
                dl.strPrefix = "Error";
                dl.GeneralLog(ex.ToString());

            }

        }
    }



    private void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        //To avoide already running the thread
        if (!bwWork.IsBusy)
            bwWork.RunWorkerAsync();
    }
}
