/*
 * Imports results from HL7 files dropped into a folder, on a timer. load runs ProcessData once on
 * the background worker, and each timer tick reruns it if the worker is idle. Each run reads the
 * .hl7 files that have not been written to for the configured number of seconds. It takes lab
 * numbers from OBR lines and test codes and values from OBX lines, saves the records, and moves
 * each file to the backup folder.
 */
using System;
using System.IO;
using System.Timers;
using System.ComponentModel;
using System.Threading;

public class Responce5HResult
{
    /// <summary>
    /// The IsBusy check on this worker keeps timer ticks from starting a second run while one is
    /// active.
    /// </summary>
    private BackgroundWorker bwWork = new BackgroundWorker();

    FileInfo objFI;
    string Machine = "";

    public void load()
    {
        Machine = Util.getApp("Machine");

        System.Timers.Timer time = new System.Timers.Timer();
        // The interval is in milliseconds, and System.Timers.Timer throws if it is zero or less.
        time.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        time.Elapsed += new ElapsedEventHandler(time_Elapsed);
        time.Enabled = true;
        time.Start();

        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
        bwWork.RunWorkerAsync();
    }

    void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
        ProcessData();
    }

    private void ProcessData()
    {
        string[] Files = Directory.GetFiles(Util.getApp("Data_Path"), "*.hl7");
        string Lab = "";
        // Created once for the whole run, as is Lab, so a lab number read in one file carries over
        // to OBX lines that come before any OBR line in the next file.
        Mac_Observation objMac = new Mac_Observation();
        foreach (string F in Files)
        {
            try
            {
                objFI = new FileInfo(F);
                // Files written within the last Time seconds are left for a later run; for
                // example, with Time set to 30, a file last written at 10:00:00 is taken after
                // 10:00:30.
                if (File.GetLastWriteTime(F).AddSeconds(Util.GetInt(Util.getApp("Time"))) < DateTime.Now)
                {
                    string[] ret_text = File.ReadAllLines(F);
                    Mac_Observation objMac1 = new Mac_Observation();

                    for (int m = 0; m < ret_text.Length; m++)
                    {
                        // A malformed line, such as one with too few fields, throws inside this
                        // try and is skipped alone, and reading goes on with the next line.
                        try
                        {
                            if (ret_text[m].StartsWith("OBR|"))
                            {
                                // The lab number is the fifth ^ component of field 4, counting the
                                // segment name as field 0.
                                Lab = ret_text[m].Split('|')[4].Split('^')[4].Trim();
                            }
                            else if (ret_text[m].StartsWith("OBX|"))
                            {
                                // The test code is the second ^ component of field 3; the value is
                                // field 5, unchanged.
                                string test = ret_text[m].Split('|')[3].Split('^')[1].Trim();
                                string Result = ret_text[m].Split('|')[5];

                                objMac.LabNo = Lab;

                                objMac.Param = Machine + "_" + test;
                                objMac.Machine = Machine;
                                objMac.Reading = Result;
                                if (Lab != "")
                                {
                                    // Values of ---- and values of 20 or more characters are not
                                    // stored.
                                    if (objMac.Reading != "----" && objMac.Reading.Length < 20)
                                    {
                                        GlobalData.DisplayData(Lab + ": " + test + ": " + Result);
                                       
                                        objMac.AddRecord();
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    if (objMac.dtRecord.Rows.Count > 0)
                    {
                        objMac.Insert();
                    }

                    // Any existing backup with the same name is deleted first, so the move does
                    // not fail on it.
                    string destfile = Util.getApp("Data_Path_BK") + "/" + objFI.Name;
                    if (File.Exists(destfile)) File.Delete(destfile);
                    File.Move(F, destfile);
                }
            }
            catch (Exception ex)
            {
                GlobalData.DisplayDataReading(ex.Message);
                DataLog dl = new DataLog();
                dl.strPrefix = "Error";
                dl.GeneralLog(ex.GetBaseException().ToString());
                // A file that failed is still moved out, so it is not retried on every tick; this
                // move does not delete an existing backup first.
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
