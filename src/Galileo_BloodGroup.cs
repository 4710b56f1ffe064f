/*
 * Polls Data_Path for .txt files on a System.Timers.Timer and runs each pass on a
 * BackgroundWorker, so only one pass runs at a time. In each file, O| lines set the lab number,
 * and each R| line adds two records: the full reading under _ABDFULL2 and a normalised sign under
 * _Group. After the insert, the file moves to Data_Path_BK, replacing any file of the same name
 * there.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Timers;
using System.Windows.Forms;


public class Galileo_BloodGroup
{
    private BackgroundWorker bwWork = new BackgroundWorker();
    string Machine = "";
    /// <summary>
    /// Set for each file within one pass and used only to build that file's backup name.
    /// </summary>
    FileInfo objFI;
    public void load()
    {
        Machine = Util.getApp("Machine");
        System.Timers.Timer timer = new System.Timers.Timer();
        timer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        timer.Elapsed += new ElapsedEventHandler(time_Elapsed);
        timer.Enabled = true;
        timer.Start();
        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
        // Starts a first pass at once instead of waiting for the first interval.
        bwWork.RunWorkerAsync();
    }
    private void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
        ProcessData();
    }

    private void ProcessData()
    {
        string[] files = Directory.GetFiles(Util.getApp("Data_Path"), "*.txt");
        foreach (string file in files)
        {
            // A file that fails is logged and left in place for the next pass, and processing
            // moves on to the next file.
            try
            {
                objFI = new FileInfo(file);

                string[] lines = File.ReadAllLines(file);
                Mac_Observation objMac = new Mac_Observation();

                foreach (string line in lines)
                {
                    if (line.StartsWith("O|"))
                    {
                        // The lab number is field 2 with every '^' removed, so "12345^^" gives
                        // "12345".
                        objMac.LabNo = line.Split('|')[2].Replace("^", "");
                        GlobalData.DisplayData(objMac.LabNo);

                    }
                    else if (line.StartsWith("R|"))
                    {
                        string vTime = "";
                        try
                        {
                            // The entry time is field 12. A missing or empty field falls back to
                            // the current time in the same yyyyMMddHHmmss format.
                            vTime = line.Split('|')[12].Trim();
                            if (string.IsNullOrEmpty(vTime))
                                vTime = DateTime.Now.ToString("yyyyMMddHHmmss");

                        }
                        catch (Exception ex)
                        {
                            GlobalData.DisplayData(ex.Message);
                            vTime = DateTime.Now.ToString("yyyyMMddHHmmss");
                        }
                        objMac.dtentry = vTime;
                        objMac.Machine = Machine;
                        objMac.Param = Machine + "_ABDFULL2".Trim();
                        string vReading = line.Split('|')[3].Split('^')[0].Trim();
                        objMac.Reading = vReading.Trim();
                        objMac.AddRecord();

                        objMac.Param = Machine + "_Group".Trim();
                        // For field 3 "A^RH-", the first record stores "A". The second stores "-"
                        // after "RH" is removed, which maps to "Negative". Values other than +, -,
                        // Pos and Neg are stored unchanged.
                        string vReading1 = line.Split('|')[3].Split('^')[1].Replace("RH", "").Trim();
                        if (vReading1 == "+" || vReading1 == "Pos")
                        {
                            vReading1 = "Positive";
                        }
                        else if (vReading1 == "-" || vReading1 == "Neg")
                        {
                            vReading1 = "Negative";

                        }

                        objMac.Reading =vReading1.Trim() ;
                        objMac.AddRecord();



                    }
                }
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                    // The records are cleared after the insert, so each file writes only its own
                    // rows.
                    objMac.dtRecord.Clear();
                }

                string destPath = Util.getApp("Data_Path_BK") + "/" + objFI.Name;
                // Any existing backup with this name is deleted first, so File.Move does not fail
                // on a name clash.
                if (File.Exists(destPath))
                    File.Delete(destPath);
                File.Move(file, destPath);
            }
            catch (Exception ex)
            {
                DataLog d = new DataLog();
                d.strPrefix = "Error";
                d.GeneralLog(ex.GetBaseException().ToString());
            }
        }
    }

    private void time_Elapsed(object sender, ElapsedEventArgs e)
    {
        // RunWorkerAsync throws while a pass is still running, so ticks that arrive during a slow
        // pass are skipped.
        if (!bwWork.IsBusy)
            bwWork.RunWorkerAsync();
    }

}
