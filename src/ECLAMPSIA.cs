/*
 * Watches a data folder for semicolon-separated text exports, turns each column of each data line
 * into one observation row, and saves the rows through Mac_Observation. load starts a background
 * worker once, plus a timer whose Elapsed handler restarts the worker only when it is idle, so
 * ProcessData runs never overlap. ProcessData works in two passes. The first moves settled files
 * from Data_Path into a mylocation folder under the application directory. The second parses every
 * file in that folder and then moves it to Data_Path_BK. While parsing, the header name of each
 * column picks a formatting rule that rewrites the reading before the row is stored.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.IO;
using System.Timers;
using System.Data;
using System.ComponentModel;

public class ECLAMPSIA
{
    /// <summary>
    /// Holds the file being handled. The catch block of the parse loop reads objFI.Name, and
    /// because the field is set before any step that can throw, the name always belongs to the
    /// current file.
    /// </summary>
    FileInfo objFI;
    BackgroundWorker bwWork = new BackgroundWorker();
    /// <summary>
    /// Read once in load and used as the prefix of every stored Param.
    /// </summary>
    string Machine = "";
    /// <summary>
    /// Logs data lines whose field count differs from the header's.
    /// </summary>
    DataLog daa = new DataLog();
    public void load()
    {
        daa.strPrefix = "error";
        Machine = Util.getApp("Machine");
        Timer time = new Timer();
        // System.Timers.Timer.Interval is in milliseconds, so SyncInterval is read as a
        // millisecond value.
        time.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        time.Elapsed += new ElapsedEventHandler(time_Elapsed);
        time.Enabled = true;
        time.Start();
        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
        // The first pass runs at once rather than after a full timer interval.
        bwWork.RunWorkerAsync();
    }
    private void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
        ProcessData();
    }
    private void ProcessData()
    {
        // Creating the folder up front lets the GetFiles call on it in the second pass succeed
        // even on the very first run.
        if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "mylocation"))
            Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "mylocation");
        string[] files = Directory.GetFiles(Util.getApp("Data_Path"), "*.txt");
        foreach (string file in files)
        {
            try
            {
                objFI = new FileInfo(file);
                // Only files last written more than 5.5 minutes ago are moved. A file written at
                // 10:00 stays put until the first run at or after 10:05:30.
                if (File.GetLastWriteTime(file).AddMinutes(5.5) < DateTime.Now)
                {
                    var newfile = AppDomain.CurrentDomain.BaseDirectory + "mylocation/" + objFI.Name;
                    // The old copy is deleted first because File.Move throws when the destination
                    // file already exists.
                    if (File.Exists(newfile))
                        File.Delete(newfile);
                    File.Move(file, newfile);
                }
            }
            catch (Exception ex)
            {
                // A failed move is only logged; the file stays in Data_Path and is tried again on
                // the next run.
                DataLog dp1 = new DataLog();
                dp1.strPrefix = "firstmoveerror";
                dp1.GeneralLog(ex.ToString());
            }
        }
        // Parses every .txt file in mylocation, including files that a previous run moved there
        // but did not finish.
        string[] files1 = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory + "mylocation", "*.txt");
        string LabNo = "", Param = "", Reading = "";
        // A single table is reused for all files in the run and is emptied after each flush to
        // Mac_Observation.
        DataTable dt = new DataTable();
        dt.Columns.Add("LabNo");
        dt.Columns.Add("Machine");
        dt.Columns.Add("Param");
        dt.Columns.Add("Suffix");
        dt.Columns.Add("Reading");
        dt.Columns.Add("Result");
        dt.AcceptChanges();
        DataLog dlException = new DataLog();
        dlException.strPrefix = "hell";
        foreach (string file in files1)
        {
            try
            {
                objFI = new FileInfo(file);
                DateTime dt_fileDateTime = File.GetLastWriteTime(file);
                string[] AllLines = File.ReadAllLines(file);
                // Each file gets its own Mac_Observation, which receives that file's batches.
                Mac_Observation objObservation = new Mac_Observation();
                int counter = 1;
                string[] str = AllLines[0].Split(';');
                for (int i = 2; i < AllLines.Length; i++)
                {
                    string[] data = AllLines[i].Split(';');
                    // Column 0 is the lab number. It is stored on every row of the line, and
                    // column 0 itself also becomes a row.
                    LabNo = data[0].Trim();
                    for (int row = 0; row < str.Length; row++)
                    {
                        // A row is built only when the line has exactly as many fields as the
                        // header. Otherwise the mismatch is logged once for each header column.
                        if (str.Length == data.Length)
                        {
                            Param = str[row].Trim();
                            Reading = data[row].Trim();
                            DataRow dr = dt.NewRow();
                            // Contains and StartsWith are ordinal and case-sensitive here, and the
                            // first matching branch wins. An empty date stays empty instead of
                            // going through ParseExact.
                            if (Param.Contains("BloodPressureCollected") || Param.Contains("Dob") || Param.Contains("BiochemCollected") || Param.Contains("DatingScanDate"))
                            {
                                if (Reading != "")
                                    Reading = mydate(Reading);
                            }
                            else if (Param.Contains("Bmi") || Param.StartsWith("UaDopplerMoM") || Param.Contains("PLGFMoM") || Param.Contains("PAPPAMoM") || Param.Contains("MapMoM") || Param.Contains("MAP"))
                            {
                                // Rounds to two decimals. The UaDopplerMoM check that follows
                                // compares the formatted text, so only a value that formats as
                                // exactly 0 becomes N/A.
                                Reading = myroundof(Reading);
                                if (Param.Contains("UaDopplerMoM") && Reading == "0")
                                {
                                    Reading = "N/A";
                                }
                            }
                            else if (Param.Contains("CutoffEarly") || Param.Contains("CutoffLate") || Param.Contains("PriorRiskLate"))
                            {
                                // The reading is logged before and after the 1: prefix is added.
                                dlException.GeneralLog(LabNo + "=>" + Param + "=" + Reading);
                                Reading = myration(Reading);
                                dlException.GeneralLog("after " + LabNo + "=>" + Param + "=" + Reading);
                            }
                            else if (Param.Contains("PriorRiskEarly") || Param.Contains("PosteriorRiskLate") || Param.Contains("PosteriorRiskEarly"))
                            {
                                // Same treatment as the branch above for the remaining prior and
                                // posterior risk columns.
                                dlException.GeneralLog(LabNo + "=>" + Param + "=" + Reading);
                                Reading = myration(Reading);
                                dlException.GeneralLog("after " + LabNo + "=>" + Param + "=" + Reading);
                            }
                            else if (Param.StartsWith("GestationDays"))
                            {
                                // Converts a day count into weeks/days text; a reading that is not
                                // an integer throws and fails the whole file.
                                Reading = mybirthdays(Reading);
                            }
                            else if (Param.Contains("Smoker"))
                            {
                                // The -1 test must come first, because -1 also contains 1. Any
                                // reading that matches no test keeps its raw text.
                                if (Reading.Contains("-1")){
                                    Reading = "Not known";
                                }
                                else if (Reading.Contains("0")){
                                    Reading = "Non-smoker";
                                }
                                else if (Reading.Contains("1")){
                                    Reading = "Smoker";
                                }
                            }
                            else if (Param.Contains("Ethnicity"))
                            {
                                // As in the other coded fields, -1 is tested before 1. The
                                // trailing spaces in some labels are removed by the Trim when the
                                // reading is stored.
                                if (Reading.Contains("-1"))
                                {
                                    Reading = "Not known";
                                }
                                else if (Reading.Contains("2"))
                                {
                                    Reading = "ASIAN";
                                }
                                else if (Reading.Contains("1"))
                                {
                                    Reading = "Afro-Caribbean";
                                }
                                else if (Reading.Contains("3"))
                                {
                                    Reading = "Far East";
                                }
                                else if (Reading.Contains("4"))
                                {
                                    Reading = "Caucasian ";
                                }
                                else if (Reading.Contains("5"))
                                {
                                    Reading = "Mixed ";
                                }
                            }
                            else if (Param.Contains("Parity"))
                            {
                                if (Reading.Contains("-1"))
                                {
                                    Reading = "Not known";
                                }
                                else if (Reading.Contains("0"))
                                {
                                    Reading = "Nulliparous";
                                }
                                else if (Reading.Contains("1"))
                                {
                                    Reading = "One previous pregnancy";
                                }
                                else if (Reading.Contains("2"))
                                {
                                    Reading = "Two or more";
                                }
                            }
                            else if (Param.Contains("Familyhistoryofpre-eclampsia"))
                            {
                                if (Reading.Contains("-1"))
                                {
                                    Reading = "Not known";
                                }
                                else if (Reading.Contains("0"))
                                {
                                    Reading = "No";
                                }
                                else if (Reading.Contains("1"))
                                {
                                    Reading = "Patient";
                                }
                                else if (Reading.Contains("2"))
                                {
                                    Reading = "Mother";
                                }
                                else if (Reading.Contains("3"))
                                {
                                    Reading = "Both";
                                }
                            }
                            else if (Param.Contains("ChronicHypertension"))
                            {
                                if (Reading.Contains("-1"))
                                {
                                    Reading = "Not known";
                                }
                                else if (Reading.Contains("0"))
                                {
                                    Reading = "No";
                                }
                                else if (Reading.Contains("1"))
                                {
                                    Reading = "Untreated ";
                                }
                                else if (Reading.Contains("2"))
                                {
                                    Reading = "Medication";
                                }
                            }
                            else if (Param.Contains("InterpretationLate") || Param.Contains("InterpretationEarly"))
                            {
                                // A reading that contains neither 1 nor 2 is stored unchanged.
                                if (Reading.Contains("1"))
                                {
                                    Reading = "Low Risk";
                                }
                                else if (Reading.Contains("2"))
                                {
                                    Reading = "High Risk";
                                }
                            }

                            // For example, Machine X1 and header Bmi give the Param X1_Bmi.
                            dr["Param"] = Machine + "_" + Param.Trim();
                            dr["Suffix"] = "";
                            dr["Reading"] = Reading.Trim();
                            dr["Machine"] = Machine.Trim();
                            dr["LabNo"] = LabNo.Trim();
                            dt.Rows.Add(dr);
                            counter += 1;
                            Reading = "";
                            Param = "";
                            // Rows are flushed in batches of 27; the rows left over below 27 are
                            // flushed once the file's last line is read.
                            if (dt.Rows.Count == 27)
                            {
                                // A copy is handed to objObservation for Insert, and then both
                                // tables are cleared so the next batch starts empty.
                                objObservation.dtRecord = dt.Copy();
                                objObservation.Insert();
                                objObservation.dtRecord.Clear();
                                dt.Clear();
                            }
                        }
                        else
                        {

                            daa.GeneralLog(LabNo + " =  parameter length = " + str.Length + " and read= " + data.Length);
                        }
                    }
                }
                // Flushes the last partial batch of the file before the file is moved away.
                if (dt.Rows.Count > 0)
                {
                    objObservation.dtRecord = dt.Copy();
                    objObservation.Insert();
                    dt.Clear();
                }
                var _filename = Util.getApp("Data_Path_BK") + "/" + objFI.Name;
                // GetNextFileName picks a free name so that an earlier backup is not overwritten.
                var newname = GetNextFileName(_filename);
                File.Move(file, newname);
            }
            catch (Exception ex)
            {
                DataLog dp = new DataLog();
                dp.strPrefix = "Error";
                dp.GeneralLog(ex.ToString());

                // After a failure, rows from batches already inserted for this file stay inserted.
                // The file goes to the backup folder under its plain name, so it is not parsed
                // again.
                if (File.Exists(file))
                    File.Move(file, Util.getApp("Data_Path_BK") + "/" + objFI.Name);
            }
        }
    }
    private void time_Elapsed(object sender, ElapsedEventArgs e)
    {
        // Skips the tick while a run is still in progress. RunWorkerAsync on a busy worker would
        // throw.
        if (!bwWork.IsBusy)
            bwWork.RunWorkerAsync();
    }
    private string mydate(string date)
    {
        // Converts yyyy-MM-dd text to dd/MM/yyyy. Any other format makes ParseExact throw, which
        // fails the current file.
        return DateTime.ParseExact(date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture).ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
    }
    private string myroundof(string r1)
    {
        // Rounds the value returned by Util.GetDouble to two decimals, so 1.2349 becomes 1.23.
        r1 = Util.GetString(Math.Round(Util.GetDouble(r1), 2));
        return r1;
    }
    private string myration(string r2)
    {
        // Prefixes the reading as a ratio, so 250 becomes 1:250.
        r2 = "1:" + r2;
        return r2;
    }
    private string mybirthdays(string r2)
    {
        // Splits the day count into whole weeks and leftover days, so 89 gives 12 weeks and 5 days
        // and returns 12/5.
        int dy = int.Parse(r2);
        int week = dy / 7;
        int day = dy % 7;
        return week + "/" + day;
    }
    private string GetNextFileName(string fileName)
    {
        // Appends (1), (2) and so on before the extension until no file by that name exists. If
        // a.txt and a(1).txt exist, the result is a(2).txt.
        string extension = Path.GetExtension(fileName);
        string pathname = Path.GetDirectoryName(fileName);
        string filenameWitoutExtension = Path.Combine(pathname, Path.GetFileNameWithoutExtension(fileName));
        int count = 0;
        while (File.Exists(fileName))
        {
            count++;
            fileName = string.Format("{0}({1}){2}", filenameWitoutExtension, count, extension);
        }
        return fileName;
    }
}
