/*
 * Stores results from HL7 text files on a timer. load starts a timer that reruns a
 * BackgroundWorker unless it is busy. The worker first moves settled .txt files from Filepath to
 * Filestore, then parses each .txt file in Data_Path, stores its results and moves it to
 * Data_Path_BK. Within a file, SPM sets the lab number, OBX sets the assay code and reading, and
 * NTE adds the record, so each result is stored when its NTE line is reached.
 */
using DataServer;
using System;
using System.Linq;
using System.Text;
using System.Timers;
using System.IO;
using System.Data;
using System.ComponentModel;
using MySql.Data.MySqlClient;


public class Cobas8000_Insert
{
    BackgroundWorker bwWork = new BackgroundWorker();
    String Machine="";
    DataLog dm = new DataLog();
    FileInfo objFI = null;
    /// <summary>
    /// reading, code and flag are fields holding values from the last OBX or NTE line, so they
    /// carry over from line to line.
    /// </summary>
    String reading = "";
    String code = "";    
    String flag = "";
    String MachineID="";

    public void load()
    {
        Machine = Util.getApp("Machine");
        Timer timer = new Timer();
        // Timer.Interval is in milliseconds, so SyncInterval is read as milliseconds.
        timer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        timer.Elapsed += new ElapsedEventHandler(time_Elapsed);
        timer.Enabled = true;
        timer.Start();

        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
        // Runs once at start; later runs come from the timer.
        bwWork.RunWorkerAsync();
    }

    private void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
        Filemove();
        ProcessData();
    }

    private void Filemove()
    {
        String[] files = Directory.GetFiles(Util.getApp("Filepath"), "*.txt");
        foreach (String file in files)
        {
            // A file that cannot be moved is skipped without a message and tried again on the next
            // run.
            try
            {
                objFI = new FileInfo(file);
                // Only files not written for 1.1 minutes are moved, so a file still being written
                // is left for a later run.
                if (System.IO.File.GetLastWriteTime(file).AddMinutes(1.1) < DateTime.Now)
                {
                    String DesFile = Util.getApp("Filestore") + "/" + objFI.Name;
                    if (System.IO.File.Exists(DesFile)) System.IO.File.Delete(DesFile);
                    System.IO.File.Move(file, DesFile);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    private void ProcessData()
    {
        String[] files = Directory.GetFiles(Util.getApp("Data_Path"), "*.txt");
       string LabNo = string.Empty;
        MachineID = Util.getApp("Machine");
        foreach (string file in files)
        {
            try
            {
                objFI = new FileInfo(file);
                string[] getdata = File.ReadAllLines(file);

               
                Mac_Observation mo = new Mac_Observation();

                for (int i = 0; i <= getdata.Length - 1; i++)
                {
                    String AssayResult = "";
                    

                    if (getdata[i].StartsWith("SPM"))
                    {
                        mo.LabNo = getdata[i].Split('|')[2].Trim();
                        LabNo = mo.LabNo;
                    }

                    if (getdata[i].StartsWith("OBX"))
                    {
                        code = getdata[i].Split('|')[3].Trim();
                        // The reading is field 5 with "-1^", "1^" and "^" removed.
                        reading = getdata[i].Split('|')[5].Replace("-1^", "").Replace("1^", "").Replace("^", "").Replace("^1", "").Trim();
                    }

                    if (getdata[i].StartsWith("NTE"))
                    {
                        // The flag is component 0 of NTE field 3; it is looked up in machinealarm,
                        // and the AlarmName, when found, is stored as the result.
                        flag = getdata[i].Split('|')[3].Split('^')[0].Trim();

                      DataTable dt = new DataTable();
                       StringBuilder query = new StringBuilder();
                        query.Append("SELECT AlarmCode,AlarmName FROM machinealarm where AlarmID='" + MySqlHelper.EscapeString(flag) + "'");
                        dt = Util_local.getDT(query.ToString());

                        if (dt.Rows.Count > 0) AssayResult = dt.Rows[0]["AlarmName"].ToString();

                        query = new StringBuilder();
                        

                        // Codes 26 and 6 become '>' and 27 becomes '<', and that sign is put
                        // before the reading.
                        if (flag == "26")
                        {
                            flag = ">";
                        }
                        else if (flag == "27")
                        {
                            flag = "<";
                        }
                        else if (flag == "6")
                        {
                            flag = ">";
                        }
                        else
                           if (!flag.Contains("<") | !flag.Contains(">"))
                            {
                                flag = "";
                            }


                        mo.Param = MachineID + "_" + code;
                        mo.Machine = MachineID;
                        mo.Reading = flag + reading;
                        mo.Result = AssayResult;

                        if (mo.Reading != " ")
                        {
                            mo.AddRecord();
                        }
                    }
                }

                if (mo.dtRecord.Rows.Count > 0)
                {
                    mo.Insert();
                }

                // After storing, the file is moved to Data_Path_BK, replacing any file with the
                // same name.
                String desFile = Util.getApp("Data_Path_BK") + "/" + objFI.Name;
                if (System.IO.File.Exists(desFile)) System.IO.File.Delete(desFile);
                System.IO.File.Move(file, desFile);
              
                GlobalData.DisplayData(DateTime.Now + ": " + LabNo);
            }
            catch (Exception ex)
            {
                // Errors are shown and logged; the file stays in Data_Path and is read again on
                // the next run.
                GlobalData.DisplayDataReading(ex.Message);

                DataLog dl = new DataLog();
                dl.strPrefix = "Error";
                dl.GeneralLog(ex.ToString());
            }
        }
    }

    private void time_Elapsed(object sender, ElapsedEventArgs e)
    {
        // Skips a tick while the previous run is still working, so runs never overlap.
        if (!bwWork.IsBusy) bwWork.RunWorkerAsync();
    }
}
