/*
 * Polls a configured folder for semicolon-separated text files and turns each line into parameter
 * readings saved through Mac_Observation. load reads the machine name, starts a timer from the
 * SyncInterval setting and starts a BackgroundWorker at once. Each timer tick restarts the worker
 * only when it is not busy. ProcessData treats field 1 of a line as the lab number and each later
 * field as a numbered parameter code, and formats the value according to that code. It adds one
 * record per field, inserts all of a file's records together, then moves the file to the archive
 * folder.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using System.IO;
using System.Windows.Forms;
using System.Timers;
using System.Runtime.InteropServices;
using MySql.Data;
using MySql.Data.MySqlClient;
/// <summary>
/// Reads instrument text files in the background and saves one reading per parameter code for each
/// lab number.
/// </summary>
public class PerkinElmer_New
    {
        /// <summary>
        /// Holds the file currently being processed, so that its Name can build the archive path
        /// after the lines are read.
        /// </summary>
        System.IO.FileInfo objFI;
        /// <summary>
        /// One worker runs ProcessData; time_Elapsed checks IsBusy before starting it again.
        /// </summary>
        BackgroundWorker bwWork = new BackgroundWorker();
        /// <summary>
        /// Configured machine name, used both as the Machine value and as the prefix of every Param
        /// code.
        /// </summary>
        string Machine = "";
        /// <summary>
        /// Shared logger for empty ratio fields; strPrefix is set to "reading" before each write.
        /// </summary>
        DataLog dm = new DataLog();
        /// <summary>
        /// Must be called once to start processing: it runs a first pass at once and schedules more
        /// passes from the timer.
        /// </summary>
        public void load()
        {
            Machine = Util.getApp("Machine");
            // The timer is created here and is not stored in a field; only its Elapsed handler
            // ties it to this object. SyncInterval is read as milliseconds, which is the unit of
            // Timers.Timer.Interval.
            System.Timers.Timer tm = new System.Timers.Timer();
            tm.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            tm.Elapsed += new ElapsedEventHandler(time_Elapsed);
            tm.Enabled = true;
            tm.Start();
           
            // The handler is attached before the first RunWorkerAsync so the first pass runs
            // ProcessData.
            bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
            bwWork.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on a thread-pool thread, so the work in ProcessData does not hold up the caller of
        /// load.
        /// </summary>
        private void bwWork_DoWork(object sender, DoWorkEventArgs e)
        {
            ProcessData();
        }

      
        /// <summary>
        /// Each file is handled inside its own try block. A failure logs the exception and moves on
        /// to the next file, and because the move to the archive comes last, a file that fails
        /// before it stays in Data_Path and is read again on the next pass.
        /// </summary>
        void ProcessData()
        {
            // Only files ending in .txt directly in Data_Path are read; subfolders are not
            // searched.
            string[] files = System.IO.Directory.GetFiles(Util.getApp("Data_Path"), "*.txt");
            foreach (var filecvs in files)
            {
                try
                {
                    objFI = new System.IO.FileInfo(filecvs);
                    string[] lines = System.IO.File.ReadAllLines(filecvs);

                    // One Mac_Observation is used for the whole file, so the rows from every line
                    // build up in its dtRecord and are inserted together after the last line.
                    Mac_Observation mac = new Mac_Observation();

                    foreach (var line in lines)
                    {
                        // The parameter code starts at 3 for the first value field (index 2) and
                        // rises by one per field, so a field's code is always its index plus one;
                        // for example, fields[5] is code 6.
                        int p = 3;
                        string[] fields = line.Split(';');
                        // A line with fewer than two fields, such as an empty one, is skipped.
                        if (fields.Length < 2)
                            continue;
                        // LabNo is updated for each line before that line's records are added, so
                        // each row carries the lab number of its own line.
                        mac.LabNo = fields[1].Trim();
                        // The last six fields of a line are never read. For example, a line with
                        // 20 fields gives y from 2 to 13 and codes 3 to 14.
                        for (int y = 2; y < fields.Length - 6; y++)
                        {
                            
                            // The switch matches the code as a string, so each case label is the
                            // decimal text of p.
                            string o = p.ToString();
                            // Reading is cleared for each field, so a case that sets nothing
                            // stores an empty reading and not the value from the field before.
                            mac.Reading = "";
                            switch (o)
                            {
                                // Numeric fields are parsed with Util.GetDouble and rounded to two
                                // places; for example, "12.345" becomes 12.35 under the default
                                // midpoint rounding of Math.Round.
                                case "6":
                                    string s = fields[y].ToString();
                                    mac.Reading = Util.GetString(Math.Round(Util.GetDouble(s), 2));
                                    break;
                                // Codes 14, 16, 23, 25, 32, 34, 45 and 47 are ratios stored as
                                // "1:" plus the field, e.g. "250" becomes "1:250". An empty field
                                // only writes a log line and stores an empty reading.
                                case "14":
                                   
                                    string s1 = fields[y].ToString();
                                    if (s1 != "")
                                        mac.Reading = "1:" + s1;
                                    else
                                    {
                                        dm.strPrefix = "reading";
                                        dm.GeneralLog(System.DateTime.Now.ToString("dd:MM:yyyy:HH:mm:ss") + " =>  " + mac.LabNo + " : " + o + "=> " + s1);
                                    }

                                    break;
                                case "16":
                                    
                                    string s16 = fields[y].ToString();
                                    if (s16 != "")
                                        mac.Reading = "1:" + s16;
                                    else
                                    {
                                        dm.strPrefix = "reading";
                                        dm.GeneralLog(System.DateTime.Now.ToString("dd:MM:yyyy:HH:mm:ss") + " =>  " + mac.LabNo + " : " + o + "=> " + s16);
                                    }
                                    break;
                                case "19":
                                    string s19 = fields[y].ToString();
                                    // The three words Low, Signed and Increased are turned into
                                    // upper case when they match exactly; any other text,
                                    // including other casings, is stored unchanged.
                                    if (s19 == "Low") s19 = "LOW"; else if (s19 == "Signed") s19 = "SIGNED"; else if (s19 == "Increased") s19 = "INCREASED";
                                    mac.Reading = s19;
                                    break;
                                case "20":
                                    string s20 = fields[y].ToString();
                                    if (s20 == "Low") s20 = "LOW"; else if (s20 == "Signed") s20 = "SIGNED"; else if (s20 == "Increased") s20 = "INCREASED";
                                    mac.Reading = s20;
                                   
                                    break;
                                case "21":
                                    string s21 = fields[y].ToString();
                                    if (s21 == "Low") s21 = "LOW"; else if (s21 == "Signed") s21 = "SIGNED"; else if (s21 == "Increased") s21 = "INCREASED";
                                    mac.Reading = s21;
                                    break;
                                case "23":
                                    string s23 = fields[y].ToString();
                                    if (s23 != "")
                                        mac.Reading = "1:" + s23;
                                    else
                                    {
                                        dm.strPrefix = "reading";
                                        dm.GeneralLog(System.DateTime.Now.ToString("dd:MM:yyyy:HH:mm:ss") + " =>  " + o + "=> " + s23);
                                    }
                                    break;
                                case "25":
                                    string s25 = fields[y].ToString();
                                    if (s25 != "")
                                        mac.Reading = "1:" + s25;
                                    else
                                    {
                                        dm.strPrefix = "reading";
                                        dm.GeneralLog(System.DateTime.Now.ToString("dd:MM:yyyy:HH:mm:ss") + " =>  " + o + "=> " + s25);
                                    }
                                    break;
                                case "28":
                                    string s28 = fields[y].ToString();
                                    if (s28 == "Low") s28 = "LOW"; else if (s28 == "Signed") s28 = "SIGNED"; else if (s28 == "Increased") s28 = "INCREASED";
                                    mac.Reading = s28;

                                    break;
                                case "29":
                                    string s29 = fields[y].ToString();
                                    if (s29 == "Low") s29 = "LOW"; else if (s29 == "Signed") s29 = "SIGNED"; else if (s29 == "Increased") s29 = "INCREASED";
                                    mac.Reading = s29;
                                    break;
                                case "30":
                                    string s30 = fields[y].ToString();
                                    if (s30 == "Low") s30 = "LOW"; else if (s30 == "Signed") s30 = "SIGNED"; else if (s30 == "Increased") s30 = "INCREASED";
 
                                    mac.Reading = s30;
                                    break;
                                case "32":
                                    string s32 = fields[y].ToString();
                                    if (s32 != "")
                                        mac.Reading = "1:" + s32;
                                    else
                                    {
                                        dm.strPrefix = "reading";
                                        dm.GeneralLog(System.DateTime.Now.ToString("dd:MM:yyyy:HH:mm:ss") + " =>  " + o + "=> " + s32);
                                    }
                                    break;
                                case "34":
                                    string s34 = fields[y].ToString();
                                    if (s34 != "")
                                        mac.Reading = "1:" + s34;
                                    else
                                    {
                                        dm.strPrefix = "reading";
                                        dm.GeneralLog(System.DateTime.Now.ToString("dd:MM:yyyy:HH:mm:ss") + " =>  " + o + "=> " + s34);
                                    }
                                    break;
                                case "37":
                                    string s37 = fields[y].ToString();
                                    if (s37 == "Low") s37 = "LOW"; else if (s37 == "Signed") s37 = "SIGNED"; else if (s37 == "Increased") s37 = "INCREASED";
     
                                    mac.Reading = s37;
                                    break;
                                case "38":
                                    string s38 = fields[y].ToString();
                                    if (s38 == "Low") s38 = "LOW"; else if (s38 == "Signed") s38 = "SIGNED"; else if (s38 == "Increased") s38 = "INCREASED";
           
                                    mac.Reading = s38;
                                    break;
                                case "39":
                                    string s39 = fields[y].ToString();
                                    if (s39 == "Low") s39 = "LOW"; else if (s39 == "Signed") s39 = "SIGNED"; else if (s39 == "Increased") s39 = "INCREASED";
                           
                                    mac.Reading = s39;
                                    break;
                                case "41":
                                    string s41 = fields[y].ToString();
                                    if (s41 == "Low") s41 = "LOW"; else if (s41 == "Signed") s41 = "SIGNED"; else if (s41 == "Increased") s41 = "INCREASED";
                       
                                    mac.Reading = s41;
                                    break;
                                case "42":
                                    string s42 = fields[y].ToString();
                                    if (s42 == "Low") s42 = "LOW"; else if (s42 == "Signed") s42 = "SIGNED"; else if (s42 == "Increased") s42 = "INCREASED";
                         
                                    mac.Reading = s42;
                                    break;
                                case "45":
                                    string s45 = fields[y].ToString();
                                    if (s45 != "")
                                        mac.Reading = "1:" + s45;
                                    else
                                    {
                                        dm.strPrefix = "reading";
                                        dm.GeneralLog(System.DateTime.Now.ToString("dd:MM:yyyy:HH:mm:ss") + " =>  " + o + "=> " + s45);
                                    }
                                    break;
                                case "47":
                                    string s47 = fields[y].ToString();
                                    if (s47 != "")
                                        mac.Reading = "1:" + s47;
                                    else
                                    {
                                        dm.strPrefix = "reading";
                                        dm.GeneralLog(System.DateTime.Now.ToString("dd:MM:yyyy:HH:mm:ss") + " =>  " + o + "=> " + s47);
                                    }
                                    break;
                                case "50":
                                    string s50 = fields[y].ToString();
                                    if (s50 == "Low") s50 = "LOW"; else if (s50 == "Signed") s50 = "SIGNED"; else if (s50 == "Increased") s50 = "INCREASED";
                                
                                    mac.Reading = s50;
                                    break;
                                case "51":
                                    string s51 = fields[y].ToString();
                                    if (s51 == "Low") s51 = "LOW"; else if (s51 == "Signed") s51 = "SIGNED"; else if (s51 == "Increased") s51 = "INCREASED";
                              
                                    mac.Reading = s51;
                                    break;
                                case "52":
                                    string s52 = fields[y].ToString();
                                    if (s52 == "Low") s52 = "LOW"; else if (s52 == "Signed") s52 = "SIGNED"; else if (s52 == "Increased") s52 = "INCREASED";
                                  
                                    mac.Reading = s52;
                                    break;
                                case "53":
                                    string s53 = fields[y].ToString();
                                    // Codes 53, 54, 56, 57 and 58 cut the value to two decimals
                                    // instead of rounding; for example, 3.149 becomes 3.14.
                                    mac.Reading = Util.GetString(TruncateFunction(Util.GetDecimal(s53), 2));
                                    break;
                                case "54":
                                    string s54 = fields[y].ToString();
                                    mac.Reading = Util.GetString(TruncateFunction(Util.GetDecimal(s54), 2));
                                    break;
                                case "56":
                                    string s56 = fields[y].ToString();
                                    mac.Reading = Util.GetString(TruncateFunction(Util.GetDecimal(s56), 2));
                                    break;
                                case "57":
                                    string s57 = fields[y].ToString();
                                    mac.Reading = Util.GetString(TruncateFunction(Util.GetDecimal(s57), 2));
                                    break;
                                case "58":
                                    string s58 = fields[y].ToString();
                                    mac.Reading = Util.GetString(TruncateFunction(Util.GetDecimal(s58), 2));
                                    break;
                                case "66":
                                    string s66 = fields[y].ToString();
                                    // Codes 66 to 70 round to two places just like code 6.
                                    mac.Reading = Util.GetString(Math.Round(Util.GetDouble(s66), 2));
                                    break;
                                case "67":
                                    string s67 = fields[y].ToString();
                                    mac.Reading = Util.GetString(Math.Round(Util.GetDouble(s67), 2));
                                    break;
                                case "68":
                                    string s68 = fields[y].ToString();
                                    mac.Reading = Util.GetString(Math.Round(Util.GetDouble(s68), 2));
                                    break;
                                case "69":
                                    string s69 = fields[y].ToString();
                                    mac.Reading = Util.GetString(Math.Round(Util.GetDouble(s69), 2));
                                    break;
                                case "70":
                                    string s70 = fields[y].ToString();
                                    mac.Reading = Util.GetString(Math.Round(Util.GetDouble(s70), 2));
                                    break;
                          

                                // An ethnicity code outside the listed set, or an empty field,
                                // stores an empty reading.
                                case "93":
                                    string s93 = fields[y].ToString();
                                    if (s93 == "0") mac.Reading = "DEFAULT";
                                    else if (s93 == "51") mac.Reading = "AFRO-CARIBBEAN";
                                    else if (s93 == "52") mac.Reading = "ASIAN";
                                    else if (s93 == "53") mac.Reading = "CAUCASIAN";
                                    else if (s93 == "54") mac.Reading = "ORIENTAL";
                                    else if (s93 == "60") mac.Reading = "OTHER";
                                    break;
                                case "95":
                                    string s95 = fields[y].ToString();
                                    // Code 95 rounds to one decimal place; for example, 27.46
                                    // becomes 27.5.
                                    mac.Reading = Util.GetString(Math.Round(Util.GetDouble(s95), 1));
                                    break;
                                // Any text other than "0", "1" or empty stores an empty reading.
                                case "96":
                                    string s96 = fields[y].ToString();
                                    if (s96 == "0") mac.Reading = "NO";
                                    else if (s96 == "1") mac.Reading = "YES";
                                    else if (s96 == "") mac.Reading = "NOT KNOWN";
                                    break;

                                // Code 97 maps the same values as code 96, and any other text
                                // likewise stores an empty reading.
                                case "97":
                                    string s97 = fields[y].ToString();
                                    if (s97 == "") mac.Reading = "NOT KNOWN";
                                    else if (s97 == "0") mac.Reading = "NO";
                                    else if (s97 == "1") mac.Reading = "YES";
                                    break;
                                case "91":

                                    // An untrimmed field of exactly eight characters is read as
                                    // year (0-3), month (4-5) and day (6-7) and is rebuilt as
                                    // dd/mm/yyyy by moving substrings, with no check that it is a
                                    // real date. Any other length is stored trimmed.
                                    if (fields[y].Length == 8)
                                    {
                                        string gh = fields[y].Trim();
                                        string dd = gh.Substring(6, 2).Trim();
                                        string mm = gh.Substring(4, 2).Trim();
                                        string yyyy = gh.Substring(0, 4).Trim();
                                        string date = dd + "/" + mm + "/" + yyyy;
                                        mac.Reading = date.ToString();
                                    }
                                    else
                                    mac.Reading = fields[y].Trim();
                                    break;
                                case "92":
                                    // Code 92 uses the same eight-character date reshaping as code
                                    // 91.
                                    if (fields[y].Length == 8)
                                    {
                                        string gh = fields[y].Trim();
                                        string dd = gh.Substring(6, 2).Trim();
                                        string mm = gh.Substring(4, 2).Trim();
                                        string yyyy = gh.Substring(0, 4).Trim();
                                        string date = dd + "/" + mm + "/" + yyyy;
                                        mac.Reading = date.ToString();
                                    }
                                    else
                                        mac.Reading = fields[y].Trim();
                                    break;
                                default:
                                    // Any code without its own case, such as 3 or 7, stores the
                                    // trimmed field text as it is.
                                    mac.Reading = fields[y].Trim();
                                    break;
                            }
                            // Param combines the machine name with the code, so the same code from
                            // another machine gives a different Param.
                            mac.Param = Machine + "_" + o;
                            mac.Machine = Machine;
                            // AddRecord runs once for every field in range, so each code yields a
                            // row even when the switch set no Reading.
                            mac.AddRecord();

                            p = p + 1;
                        }
                    }
                    // A file whose lines all have fewer than nine fields adds no records, and
                    // Insert is skipped for it.
                    if (mac.dtRecord.Rows.Count > 0)
                    {
                        mac.Insert ();
                    }

                    // A file named like the source is deleted from the archive, yet the move below
                    // uses a timestamp name. Files moved within the same second get a numbered
                    // suffix so they do not collide.
                    string dfile = Util.getApp("Data_Path_BK") + "/" + objFI.Name;
                    if (System.IO.File.Exists(dfile))
                        System.IO.File.Delete(dfile);
                    // The move takes the file out of Data_Path, so later passes do not read it
                    // again.
                    System.IO.File.Move(filecvs, Util.BackupFileName());
                }
                catch (Exception ex)
                {
                    // A new logger with the "Error" prefix is used here, so the shared dm keeps
                    // its "reading" prefix.
                    DataLog dm = new DataLog();
                    dm.strPrefix = "Error";
                    dm.GeneralLog(ex.ToString());
                }

            }
        }
        /// <summary>
        /// Scales the number by 10 to the power digits, cuts off the fraction with an int cast,
        /// then scales back. For example, 2.567 with 2 digits gives 256.7, then 256, then 2.56; for
        /// -2.567 the cast goes toward zero and gives -2.56.
        /// </summary>
        public decimal TruncateFunction(decimal number, int digits)
        {
            decimal stepper = (decimal)Math.Pow(10.0, digits);
            // An explicit decimal-to-int conversion throws OverflowException when the scaled value
            // is outside the int range; in ProcessData that exception falls to the per-file catch.
            int temp = (int)(stepper * number);
            return (decimal)temp / stepper;
        }
        /// <summary>
        /// Runs on each timer tick and starts another pass only when the worker is not busy;
        /// calling RunWorkerAsync while it is busy would throw InvalidOperationException.
        /// </summary>
        void time_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!bwWork.IsBusy)
                bwWork.RunWorkerAsync();
           
         
        }
    }
