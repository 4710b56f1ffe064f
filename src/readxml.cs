/*
 * Imports results from pipe-delimited text files. load runs ProcessData once on the calling thread
 * and again on the background worker. The timer reruns it whenever the worker is idle. Each line
 * of a file gives a lab number, a test code and a value rounded to two decimals. The lines are
 * saved per file, and each file is then moved to the backup folder.
 */
using System;
using System.Data;
using System.IO;
using System.Timers;
using System.IO.Ports;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using System.Threading;

public class readxml
{

    string Machine = "";
    private BackgroundWorker bwWork = new BackgroundWorker();

    FileInfo objFI;
    public void load()
    {
        Machine = Util.getApp("Machine");
      
        System.Timers.Timer time = new System.Timers.Timer();
        time.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        time.Elapsed += new ElapsedEventHandler(time_Elapsed);
        time.Enabled = true;
        time.Start();

        ProcessData();

        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
        bwWork.RunWorkerAsync();
    }

    void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {        
        ProcessData();
    }

    private void ProcessData()
    {

        DataSet ds = new DataSet();
        // An exception from reading the XML file or from the table lookup below is not caught in
        // this method and ends the run before any file is read.
        ds.ReadXml(Util.getApp("XmlFile"));

        DataTable dt1 = ds.Tables[9];

        string RDate = "";
        string[] Files = Directory.GetFiles(Util.getApp("Data_Path"), "*.txt");
        foreach (string F in Files)
        {
            try
            {
                objFI = new FileInfo(F);
                

                string[] ret_text = File.ReadAllLines(F);
                Mac_Observation objMac = new Mac_Observation();
                foreach (string line in ret_text)
                {
                    // Fields are taken by index: 0 is the lab number, 7 the test code and 14 the
                    // value. A line with fewer than 15 fields throws, and the catch moves the file
                    // to backup without saving any of its lines.
                    objMac.LabNo = line.Split('|')[0].Trim();
                    objMac.Param = Machine + "_" + line.Split('|')[7].Trim();

                    objMac.Machine = Machine;

                    string test_val = line.Split('|')[14].Trim();
                    // Rounded to two decimals; for example, a parsed 3.14159 is stored as "3.14".
                    objMac.Reading = Util.GetString(Math.Round(Util.GetDouble(test_val), 2));

                    objMac.AddRecord();
                }
                if (objMac.dtRecord.Rows.Count > 0)
                    objMac.Insert();

                string destfile = Util.getApp("Data_Path_BK") + "/" + objFI.Name;
                // Any existing backup with the same name is replaced, so the move does not fail on
                // it.
                if (File.Exists(destfile)) File.Delete(destfile);
                File.Move(F, destfile);

            }
            catch (Exception ex)
            {
                DataLog dl = new DataLog();
                dl.strPrefix = "Error";
                dl.GeneralLog(ex.GetBaseException().ToString());
                if (File.Exists(F))
                    File.Move(F, Util.getApp("Data_Path_BK") + "/" + objFI.Name);
            }
        }
    }   

    private void time_Elapsed(object sender, ElapsedEventArgs e)
    {
        if (!bwWork.IsBusy)
            bwWork.RunWorkerAsync();
    }
}
