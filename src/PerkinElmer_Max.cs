/*
 * Polls folders for semicolon-separated text files and stores each field as a reading. load starts
 * a background worker at once and a timer that restarts it every SyncInterval milliseconds unless
 * it is still running. Each run first moves settled files from Filepath to Filestore, then parses
 * every file in Data_Path. Each line becomes one row per field, numbered from its position and
 * converted by that number, and each line's rows are inserted through Mac_Observation. A fully
 * processed file is moved to a name from Util.BackupFileName; a file that throws stays put and is
 * read again on the next run.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Text;
using System.IO.Ports;
using System.IO;
using System.Windows.Forms;
using System.Timers;

using System.Threading;
using MySql.Data.MySqlClient;

using System.Globalization;

public class PerkinElmer_Max
{
    /// <summary>
    /// One worker serves both load and the timer, and the timer checks IsBusy before restarting it,
    /// so two runs never overlap.
    /// </summary>
    BackgroundWorker bwWork = new BackgroundWorker();
    string Machine = "";

    /// <summary>
    /// Shared log whose prefix ProcessData sets to ratiodetails for the trace lines it writes.
    /// </summary>
    DataLog dm = new DataLog();



    /// <summary>
    /// Set per file in filemove and ProcessData; ProcessData reads its Name for the backup path
    /// after the line loop, so it must still refer to the current file there.
    /// </summary>
    System.IO.FileInfo objFI;

    public void load()
    {
        Machine = Util.getApp("Machine");
        System.Timers.Timer aTimer = new System.Timers.Timer();
        // A System.Timers.Timer interval is in milliseconds; Util.GetInt converts the configured
        // text.
        aTimer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        aTimer.Elapsed += new ElapsedEventHandler(time_Elapsed);
        aTimer.Enabled = true;
        aTimer.Start();
        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
        bwWork.RunWorkerAsync();
    }
    private void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
        filemove();
        ProcessData();
    }
    #region "ProcessData"
    /// <summary>
    /// Moves each .txt in Filepath to Filestore once it has not been written for 5.5 minutes,
    /// replacing a same-named file there; a file written two minutes ago waits for a later run. An
    /// error on one file skips just that file.
    /// </summary>
    private void filemove()
    {

        string[] sourceFiles = Directory.GetFiles(Util.getApp("Filepath"), "*.txt");
        foreach (string obj in sourceFiles)
        {
            try
            {
                objFI = new FileInfo(obj);
                if (File.GetLastWriteTime(obj).AddMinutes(5.5) < DateTime.Now)
                {

                    string destFile = Util.getApp("Filestore") + "/" + objFI.Name;

                    if (File.Exists(destFile))
                        File.Delete(destFile);
                    File.Move(obj, destFile);
                }

            }
            catch (Exception exe)
            {
                continue;
            }
        }
    }
    private void ProcessData()
    {
        string[] sourceFiles = Directory.GetFiles(Util.getApp("Data_Path"), "*.txt");
        dm.strPrefix = "ratiodetails";
        DataTable dt_result = new DataTable();
        DataRow dr;
        dt_result.Columns.Add("LabNo");
        dt_result.Columns.Add("Machine");
        dt_result.Columns.Add("Param");
        dt_result.Columns.Add("Suffix");
        dt_result.Columns.Add("Reading");
        dt_result.Columns.Add("Result");
        dt_result.AcceptChanges();
        foreach (string obj in sourceFiles)
        {
            try
            {
                objFI = new System.IO.FileInfo(obj);
                string[] AllLines = System.IO.File.ReadAllLines(obj);
                // One Mac_Observation per file; its table is replaced with each line's rows before
                // every Insert.
                Mac_Observation objMac = new Mac_Observation();
                foreach (var b in AllLines)
                {
                    // j is the parameter number and starts at 3 for field index 2, so field i
                    // always gets number i + 1.
                    int j = 3;
                    string[] arrdata = b.Split(';');
                    // A line with fewer than two fields, such as an empty one, is skipped.
                    if (arrdata.Length < 2)
                        continue;
                    // Field 1 is the lab number shared by every row built from this line.
                    string labno1 = arrdata[1].Trim();
                    // The last six fields are never read: a line of 20 fields yields indexes 2 to
                    // 13, numbers 3 to 14.
                    for (int i = 2; i < arrdata.Length - 6; i++)
                    {
                        dr = dt_result.NewRow();
                        string param = j.ToString();
                        // The number, as text, picks the conversion; numbers not listed store the
                        // trimmed field.
                        switch (param)
                        {
                            case "6":
                                string F1value = arrdata[i].ToString();
                                // Parsed as a double and rounded to 2 places, so 12.3456 becomes
                                // 12.35.
                                string F1value1 = Util.GetString(Math.Round(Util.GetDouble(F1value), 2));
                                dr["Reading"] = F1value1;
                                break;
                            case "8":
                                string F1Ratio = arrdata[i].ToString();
                                // Splits the integer into weeks and days. For example 45 becomes
                                // "6/3", because 45 / 7 = 6 and 45 % 7 = 3. Text that is not an
                                // integer is stored as it is.
                                int F1Days;
                                if (int.TryParse(F1Ratio, out F1Days))
                                {
                                    int I1Quotient = F1Days / 7;
                                    int I1Remainder = F1Days % 7;
                                    F1Ratio = I1Quotient + "/" + I1Remainder;
                                }
                                dr["Reading"] = F1Ratio.Trim();
                                break;
                            case "14":
                            case "16":
                                string F2Ratio = arrdata[i].ToString();
                                // Logs the raw value before conversion and the stored value after
                                // it.
                                dm.GeneralLog("\n" + objMac.LabNo + "=>" + param + "=" + F2Ratio);
                                if (F2Ratio != "")
                                {
                                    // A non-empty value gets a 1: prefix, so 250 becomes 1:250.
                                    dr["Reading"] = "1:" + F2Ratio;
                                }
                                else
                                {
                                    dr["Reading"] = "";
                                }
                                dm.GeneralLog("after " + objMac.LabNo + "=>" + param + "=" + dr["Reading"] + "\n");
                                break;

                            case "19":
                            case "20":
                            case "21":
                            case "28":
                            case "29":
                            case "30":
                                string Indication = arrdata[i].ToString();
                                // Only the exact words Low, Signed and Increased are upper-cased;
                                // any other text, in any case, is stored unchanged.
                                if (Indication == "Low")
                                {
                                    Indication = "LOW";
                                }
                                else if (Indication == "Signed")
                                {
                                    Indication = "SIGNED";
                                }
                                else if (Indication == "Increased")
                                {
                                    Indication = "INCREASED";
                                }
                                dr["Reading"] = Indication;
                                break;
                            case "23":
                            case "25":
                            case "32":
                            case "34":
                            case "45":
                            case "47":
                                string F3Ratio = arrdata[i].ToString();
                                dm.GeneralLog("\n" + objMac.LabNo + "=>" + param + "=" + F3Ratio);
                                if (F3Ratio != "")
                                {
                                    // Same 1: prefix rule as numbers 14 and 16, so 40 becomes
                                    // 1:40.
                                    dr["Reading"] = "1:" + F3Ratio;
                                }
                                else
                                {
                                    dr["Reading"] = "";
                                }
                                dm.GeneralLog("after " + objMac.LabNo + "=>" + param + "=" + dr["Reading"] + "\n");
                                break;

                            case "37":
                            case "38":
                            case "39":
                            case "41":
                            case "42":
                            case "50":
                            case "51":
                            case "52":
                                string Indication1 = arrdata[i].ToString();
                                if (Indication1 == "Low")
                                {
                                    Indication1 = "LOW";
                                }
                                else if (Indication1 == "Signed")
                                {
                                    Indication1 = "SIGNED";
                                }
                                else if (Indication1 == "Increased")
                                {
                                    Indication1 = "INCREASED";
                                }
                                dr["Reading"] = Indication1;
                                break;
                            case "53":
                            case "63":
                            case "73":
                            case "54":
                            case "56":
                            case "57":
                            case "58":
                            case "66":
                            case "67":
                            case "68":
                            case "69":
                            case "70":
                                string F4value = arrdata[i].ToString();
                                // Truncated, not rounded, to 2 places, so 4.567 becomes 4.56; an
                                // empty field leaves Reading unset on the row.
                                if (F4value != "") dr["Reading"] = Util.GetString(TruncateFunction(Util.GetDecimal(F4value), 2));
                                break;

                            case "93":
                                string str = arrdata[i].ToString();
                                // Known codes become words; any other value leaves Reading unset.
                                if (str == "0")
                                {
                                    dr["Reading"] = "DEFAULT";
                                }
                                else if (str == "51")
                                {
                                    dr["Reading"] = "AFRO-CARIBBEAN";
                                }
                                else if (str == "52")
                                {
                                    dr["Reading"] = "ASIAN";
                                }
                                else if (str == "53")
                                {
                                    dr["Reading"] = "CAUCASIAN";
                                }
                                else if (str == "54")
                                {
                                    dr["Reading"] = "ORIENTAL";
                                }
                                else if (str == "60")
                                {
                                    dr["Reading"] = "OTHER";
                                }
                                break;
                            case "95":
                                string F5value = arrdata[i].ToString();
                                // Rounded to 1 place, so 3.46 becomes 3.5.
                                string F5value1 = Util.GetString(Math.Round(Util.GetDouble(F5value), 1));
                                dr["Reading"] = F5value1;
                                break;
                            case "96":
                            case "97":
                                string str1 = arrdata[i].ToString();
                                // 0 and 1 map to NO and YES and empty to NOT KNOWN; any other
                                // value leaves Reading unset.
                                if (str1 == "0")
                                {
                                    dr["Reading"] = "NO";
                                }
                                else if (str1 == "1")
                                {
                                    dr["Reading"] = "YES";
                                }
                                else if (str1 == "")
                                {
                                    dr["Reading"] = "NOT KNOWN";
                                }
                                break;
                            case "91":
                            case "92":

                                // The untrimmed field must be exactly 8 characters to be read as
                                // yyyyMMdd and rewritten by mydate; other lengths are stored
                                // trimmed. An 8-character field that is not such a date throws and
                                // ends processing of this file.
                                if (arrdata[i].Length == 8)
                                {
                                    string tdate = arrdata[i].Trim();
                                    dr["Reading"] = mydate(tdate);
                                }
                                else
                                {
                                    dr["Reading"] = arrdata[i].Trim();

                                }
                                break;
                            default:
                                dr["Reading"] = arrdata[i].Trim();
                                break;



                        }
                        // Param joins machine and number, so machine M1 and the field at index 5
                        // give M1_6.
                        dr["Param"] = Machine + "_" + param;
                        dr["Machine"] = Machine;
                        dr["Suffix"] = "";

                        dr["LabNo"] = labno1.Trim();
                        dt_result.Rows.Add(dr);
                        j = j + 1;
                    }



                    // Each line is inserted on its own: objMac gets a copy, and both tables are
                    // cleared so the next line starts empty.
                    if (dt_result.Rows.Count > 0)
                    {

                        objMac.dtRecord = dt_result.Copy();
                        objMac.Insert();
                        objMac.dtRecord.Clear();
                        dt_result.Clear();
                    }



                }
                string obj1 = Util.getApp("Data_Path_BK") + "/" + objFI.Name;
                if (File.Exists(obj1))
                    File.Delete(obj1);

                // The backup file is named by timestamp, not by the original name, so the delete
                // above removes a same-named file that this move never writes. Files moved in the
                // same second get a numbered suffix so they do not collide.
                File.Move(obj, Util.BackupFileName());
            }

            catch (Exception ex)
            {
                // A local log with prefix Error records the full exception and the partial rows
                // are dropped. The move above was not reached, so the file stays in Data_Path, and
                // lines inserted before the error have already been sent.
                DataLog dm = new DataLog();
                dm.strPrefix = "Error";
                dm.GeneralLog(ex.ToString());
                dt_result.Clear();

            }


        }
    }
    /// <summary>
    /// Cuts toward zero by scaling, casting to int and scaling back: 3.456 with 2 digits gives
    /// 345.6, then 345, then 3.45, and -1.239 gives -1.23. A scaled value outside the Int32 range
    /// makes the cast throw OverflowException.
    /// </summary>
    public decimal TruncateFunction(decimal number, int digits)
    {
        decimal multiplier = (decimal)Math.Pow(10, digits);
        int integerPortion = (int)(multiplier * number);
        return (decimal)integerPortion / multiplier;
    }
    #endregion



    /// <summary>
    /// Each tick finds the worker either idle, and starts it, or busy, and does nothing, so a slow
    /// run delays the next one instead of queuing it.
    /// </summary>
    private void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        if (!bwWork.IsBusy)
            bwWork.RunWorkerAsync();
    }



    /// <summary>
    /// Parses the text as a double, rounds it to 2 places and returns it as text.
    /// </summary>
    string myroundof(string r1)
    {
        r1 = Util.GetString(Math.Round(Util.GetDouble(r1), 2));
        return r1;
    }



    /// <summary>
    /// Throws FormatException unless the text is an exact yyyyMMdd date; the invariant culture
    /// keeps slashes as the separators in the output.
    /// </summary>
    private string mydate(string date)
    {
        DateTime TODATE = DateTime.ParseExact(date, @"yyyyMMdd", CultureInfo.InvariantCulture);
        return TODATE.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
    }
}
