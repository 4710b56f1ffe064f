/*
 * Moves JPEG files from Data_Path to Data_Path_BK on a background worker. load runs the worker
 * once at once, and a System.Timers timer starts it again on each tick when it is idle. A name
 * starting with "LSHH" has every "LSHHI" removed before the move; other files keep their names.
 * Each file's failure is logged, and the file stays for the next run.
 */
using System;
using System.IO;
using System.Text;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;

public class imagemove
{
    private FileInfo objFI;
    string Machine = "";
    public void load()
    {
        Machine = Util.getApp("Machine");
        System.Timers.Timer time = new System.Timers.Timer();
        time.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        time.Elapsed += new System.Timers.ElapsedEventHandler(time_Elapsed);
        time.Enabled = true;

        time.Start();
        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
        bwWork.RunWorkerAsync();
    }

    private void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
            ProcessData();
    }



    DataLog dm = new DataLog();

    private void ProcessData()
    {


        FileInfo imagefinfo;
        string file = "";
        string[] imagefiles = Directory.GetFiles(Util.getApp("Data_Path"), "*.jpg");
        foreach (string imagefile in imagefiles)
        {

            try
            {
               
                imagefinfo = new FileInfo(imagefile);


                // The test is on "LSHH" but the removal is on "LSHHI": "LSHHI123.jpg" becomes
                // "123.jpg", while "LSHHX9.jpg" is moved with its name unchanged.
                if (imagefinfo.Name.StartsWith("LSHH"))
                {
                    string Imagefilename = imagefinfo.Name.Replace("LSHHI", "");

                    System.IO.File.Move(imagefile, Path.Combine(Util.getApp("Data_Path_BK"), Imagefilename));
                }

                else
                {
                    string destinationPath = Util.getApp("data_path_bk") + "/" + imagefinfo.Name;
                    // File.Move throws when the destination already exists; the catch logs it and
                    // the image stays in Data_Path for the next run.
                    System.IO.File.Move(imagefile, destinationPath);
                }

            }
            catch (Exception e)
            {
                file = "";
                
                DataLog imageerror = new DataLog();
                imageerror.strPrefix = "imageerror";
                imageerror.GeneralLog(Util.GetString(e.InnerException));
            }

        }

    }
    #region
    #region Event Handlers
    private void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        // A tick during a run is skipped, so two moves never work on the same files at once.
        if (!bwWork.IsBusy)
            bwWork.RunWorkerAsync();
    }
    #endregion
    #endregion

    /// <summary>
    /// Field initializers run at construction, so the worker exists before load subscribes to it.
    /// </summary>
    BackgroundWorker bwWork = new BackgroundWorker();
   
}
