/*
 * Reads result files from a folder instead of a serial port. A BackgroundWorker runs ProcessData
 * once at load and again on each timer tick when no run is in progress, so runs never overlap.
 * Each .txt file is parsed into observations keyed by its "iPID" field and written through
 * Mac_Observation. The file is then moved to the backup folder, which also happens after an error.
 */
using System;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;

public class RapidlifeFtp
    {
        string Machine = "";
        private System.ComponentModel.BackgroundWorker bwWork = new System.ComponentModel.BackgroundWorker();
        FileInfo objFI;
        public void load()
        {
            Machine = Util.getApp("Machine");

            System.Timers.Timer t = new System.Timers.Timer();
            // The timer interval is taken in milliseconds from the "SyncInterval" setting.
            t.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            t.Elapsed += new System.Timers.ElapsedEventHandler(time_Elapsed);
            t.Enabled = true;
            t.Start();

            bwWork.DoWork += new System.ComponentModel.DoWorkEventHandler(bwWork_DoWork);
            // The first run starts at once, without waiting for the timer.
            bwWork.RunWorkerAsync();
        }

        private void bwWork_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            ProcessData();
        }

        private void ProcessData()
        {
            // Read all .txt files from the configured data path.
            string[] txtList = Directory.GetFiles(Util.getApp("Data_Path"), "*.txt");

            // Read each files bind to model and insert to DB from foreach loop
            foreach (string f in txtList)
            {
                try
                {
                    objFI = new FileInfo(f);

                    string[] lines = File.ReadAllLines(f);
                    string labno = null;

                    // Only the file's first line is used, split on EOT (\x04) into messages; an
                    // empty file throws here and takes the error path.
                    lines = Regex.Split(lines[0], @"\x04");

                    Mac_Observation objObservation = new Mac_Observation();


                    for (int s = 0; s < lines.Length; s++)
                    {

                        // Within a message, GS (\x1D) between a name and its value becomes '|', RS
                        // (\x1E) is removed, and FS (\x1C) separates the fields; "iPID<GS>123"
                        // becomes "iPID|123".
                        string value = lines[s].Replace("\u001D", "|").Replace("\u001E", "");

                        string[] lines2 = Regex.Split(value, @"\x1C");

                        #region Get LabNo

                        // The first field starting with "iPID" gives the lab number; labno keeps
                        // the last one found in the file for the backup name.
                        for (int i2 = 0; i2 < lines2.Length; i2++)
                        {
                            if (lines2[i2].StartsWith("iPID"))
                            {
                                objObservation.LabNo = lines2[i2].Split('|')[1].Trim();
                                labno = objObservation.LabNo.ToString();
                                break;
                            }
                        }
                        #endregion

                        foreach (string s2 in lines2)
                        {
                            // Once LabNo is set, every "name|value" field, iPID included, becomes
                            // Param "<Machine>_name"; empty values are shown but not stored.
                            if (objObservation.LabNo != "" && s2.Contains("|"))
                            {
                                objObservation.Param = Machine + "_" + s2.Split('|')[0].Trim();
                                objObservation.Machine = Machine;
                                string val = s2.Split('|')[1].Trim();
                                objObservation.Reading = val;
                                if (objObservation.Reading != "")
                                    objObservation.AddRecord();
                                GlobalData.DisplayData("BarCodeNo : " + objObservation.LabNo.ToString() + ": " + objObservation.Param.ToString() + ":" + objObservation.Reading.ToString());
                            }
                        }
                    }
                    if (objObservation.dtRecord.Rows.Count > 0)
                        objObservation.Insert();

                    string destFile = Util.getApp("Data_Path_BK") + "/" + objFI.Name;
                    if (File.Exists(destFile))
                        File.Delete(destFile);
                    // labno "L/12" and file "r.txt" give "L_12_r.txt"; with no iPID field labno is
                    // null and the name becomes "_r.txt".
                    File.Move(f, Path.Combine(Util.getApp("Data_Path_BK"), ToFileNamePart(labno) + "_" + objFI.Name));
                }
                catch (Exception ex)
                {
                    DataLog dl = new DataLog();
                    dl.strPrefix = "Error";
                    dl.GeneralLog(ex.Message.ToString());
                    dl.GeneralLog(ex.GetBaseException().ToString());
                    // On error the file is moved under its own name, without the lab number.
                    if (File.Exists(f))
                        File.Move(f, Util.getApp("Data_Path_BK") + "/" + objFI.Name);
                }
            }
        }

        private static string ToFileNamePart(string value)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(value))
                return value;
            char[] invalid = Path.GetInvalidFileNameChars();
            return new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }

        private void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // A tick that finds the worker still busy is skipped.
            if (!bwWork.IsBusy)
                bwWork.RunWorkerAsync();
        }
    }
