/*
 * Moves settled text files from one configured folder to another, then reads semicolon-separated
 * files from Data_Path and saves a reading for each parameter code of each line. A timer and a
 * BackgroundWorker run filemove and then ProcessData on each pass, and a new pass starts only when
 * the worker is idle. ProcessData builds rows in one shared DataTable, copies them into a
 * Mac_Observation and inserts them once per line. A line that starts with the same first field as
 * the line before it and whose second field begins with "BP" has its rows replaced by thirteen
 * rows taken from fixed columns 113 to 125. Finished files are moved to Data_Path_BK under a
 * unique numbered name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.IO;
using System.Timers;
using System.Xml.Serialization;
using System.Globalization;
using MySql.Data.MySqlClient;
/// <summary>
/// Polls instrument files and records the readings of each line under the lab number from that line
/// or, for "BP" lines that follow a line with the same first field, from the earlier line.
/// </summary>
public class PerkinElmernewRA
    {
        /// <summary>
        /// Shared by filemove and ProcessData; each one sets it again for every file before using
        /// its Name.
        /// </summary>
        System.IO.FileInfo objFI;
        BackgroundWorker bwWork = new BackgroundWorker();
        string Machine = "";
        string lab2 = "";
        /// <summary>
        /// Logs the values of ratio fields; ProcessData sets its prefix to "ratiodetails" at the
        /// start of each pass.
        /// </summary>
        DataLog dm = new DataLog();
        public void load()
        {
            Machine = Util.getApp("Machine");
            System.Timers.Timer tm = new System.Timers.Timer();
            tm.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            tm.Elapsed += new ElapsedEventHandler(time_Elapsed);
            tm.Enabled = true;
            tm.Start();

            bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
            bwWork.RunWorkerAsync();
        }

        /// <summary>
        /// filemove always runs before ProcessData in the same pass, so files it moves on this pass
        /// can be read at once if the two folder settings match.
        /// </summary>
        private void bwWork_DoWork(object sender, DoWorkEventArgs e)
        {
            filemove();
            ProcessData();
        }
       
        /// <summary>
        /// Moves each .txt file from Filepath to Filestore, replacing any file of the same name
        /// there. Errors are only shown through GlobalData.DisplayDataReading, and the loop goes on
        /// to the next file.
        /// </summary>
        private void filemove()
        {
            string[] files = System.IO.Directory.GetFiles(Util.getApp("Filepath"), "*.txt");

            foreach (var filecvs in files)
            {
                try
                {
                    objFI = new System.IO.FileInfo(filecvs);
                    // Only files last written more than five and a half minutes ago are moved;
                    // newer files stay where they are for a later pass.
                    if (System.IO.File.GetLastWriteTime(filecvs).AddMinutes(5.5) < System.DateTime.Now)
                    {
                        string dfile = Util.getApp("Filestore") + "/" + objFI.Name;
                        if (System.IO.File.Exists(dfile))
                            System.IO.File.Delete(dfile);
                        System.IO.File.Move(filecvs, dfile);
                    }
                }
                catch (Exception ex)
                {
                    GlobalData.DisplayDataReading(ex.ToString());

                }

            }
        }
        /// <summary>
        /// Uses one DataTable for every file of the pass; it is emptied after each insert and in
        /// the catch, so rows from a line that failed do not carry into the next file.
        /// </summary>
        void ProcessData()
        {
            string[] files = System.IO.Directory.GetFiles(Util.getApp("Data_Path"), "*.txt");
            dm.strPrefix = "ratiodetails";
            // The Result column is created but never filled here, so it stays DBNull in every row.
            DataTable dtRecord = new DataTable();
            dtRecord.Columns.Add("LabNo");
            dtRecord.Columns.Add("Machine");
            dtRecord.Columns.Add("Param");
            dtRecord.Columns.Add("Suffix");
            dtRecord.Columns.Add("Reading");
            dtRecord.Columns.Add("Result");
            dtRecord.AcceptChanges();
            foreach (var filecvs in files)
            {
                try
                {
                    objFI = new System.IO.FileInfo(filecvs);
                    string[] lines = System.IO.File.ReadAllLines(filecvs);
                    // lab is the first field of the current line and labn is the first field of
                    // the last line that was inserted. A line matches the line before it when the
                    // two are equal.
                    string lab = "";
                    string labn = "";
                    string lab1 = "";
                    // Holds at most one entry: the raw text of the last inserted line. The "BP"
                    // branch uses it to take its lab number.
                    List<string> list = new List<string>();
                    int p;
                    string o;
                  
                    // A single Mac_Observation is reused for each line; its dtRecord is replaced
                    // by a copy of the shared table before every Insert.
                    Mac_Observation mac = new Mac_Observation();
                    for (int j=0;j < lines.Length;j++)
                    {
                        lab = lines[j].Split(';')[0];
                        p = 3;
                        string[] fields = lines[j].Split(';');
                        if (fields.Length < 2)
                            continue;

                        lab1 = fields[1].Trim();
                        // Unlike the other reader, every field from index 2 to the end is read, so
                        // a field's code is always its index plus one.
                        for (int y = 2; y < fields.Length; y++)
                        {
                            // A new DataRow starts with DBNull in every column, so a case that
                            // sets no Reading leaves that column DBNull.
                            DataRow rw = dtRecord.NewRow();
                            o = p.ToString();
                            switch (o)
                            {
                                case "6":
                                    string s = fields[y].ToString();
                                    rw["Reading"] = Util.GetString(Math.Round(Util.GetDouble(s), 2));
                                    break;
                                // Splits a count of days into whole weeks and leftover days, e.g.
                                // "93" gives "13/2". Text that is not an integer is stored as it
                                // is.
                                case "8":
                                    string s1 = fields[y].ToString();
                                     int totaldays;
                                     if (int.TryParse(s1, out totaldays))
                                     {
                                         int weeks = (totaldays / 7);
                                         int days = (totaldays % 7);
                                         s1 = weeks + "/" + days;
                                     }
                                    rw["Reading"] =s1.Trim();
                                    break;
                                case "14":
                                case "16":
                                case "127":
                                case "129":
                                case "133":
                                case "135":
                                case "141":
                                case "139":
                                    // The ratio codes log the raw field and the result under the
                                    // ratiodetails prefix. A non-empty value becomes "1:" plus the
                                    // text, for example "40" becomes "1:40", and an empty field
                                    // becomes an empty string.
                                    string s16 = fields[y].ToString();
                                    dm.GeneralLog("\n" + mac.LabNo +"=>"+o+"="+ s16);
                                    if (s16 != "")
                                        rw["Reading"] = "1:" + s16;
                                    else
                                        rw["Reading"] = "";

                                    dm.GeneralLog("after " + mac.LabNo + "=>" + o + "=" + rw["Reading"] + "\n");
                                    break;
                                case "19":
                                case "20":
                                case "21":
                                case "28":
                                case "29":
                                case "30":
                                case "131":
                                case "137":

                                case "143":
                                    string s19 = fields[y].ToString();
                                    if (s19 == "Low") s19 = "LOW"; else if (s19 == "Signed") s19 = "SIGNED"; else if (s19 == "Increased") s19 = "INCREASED";
                                    // After Low, Signed and Increased are mapped, ToUpper also
                                    // capitalises any other text in these codes, so "high" becomes
                                    // "HIGH".
                                    rw["Reading"] = s19.ToUpper();
                                    break;
                                
                                case "23":
                                case "25":
                                case "32":
                                case "34":
                                case "45":
                                case "47":
                                case "128":
                                case "134":
                                case "140":
                                    string s23 = fields[y].ToString();
                                    dm.GeneralLog("\n" + mac.LabNo + "=>" + o + "=" + s23);
                                    if (s23 != "")
                                        rw["Reading"] = "1:" + s23;
                                    else
                                        rw["Reading"] = "";

                                    dm.GeneralLog("after " + mac.LabNo + "=>" + o + "=" + rw["Reading"] + "\n");
                                    break;

                                case "37":
                                case "38":
                                case "39":
                                case "41":
                                case "42":
                                case "50":
                                case "51":
                                case "130":
                                case "136":
                                case "142":
                                    // This group maps only the three exact words Low, Signed and
                                    // Increased; any other text, such as "high", is stored in its
                                    // own casing.
                                    string s37 = fields[y].ToString();
                                    if (s37 == "Low") s37 = "LOW"; else if (s37 == "Signed") s37 = "SIGNED"; else if (s37 == "Increased") s37 = "INCREASED";
                                    rw["Reading"] = s37;
                                    break;

                                case "53":
                                case "63":
                                case "73":
                                case "54":
                                case "56":
                                case "57":
                                case "113":
                                    string s53 = fields[y].ToString();
                                    // An empty field leaves Reading as DBNull; other text is cut
                                    // to two decimals, so "7.999" becomes 7.99.
                                    if (s53 != "")
                                        rw["Reading"] = Util.GetString(TruncateFunction(Util.GetDecimal(s53), 2));
                                    break;
                                case "58":
                                case "66":
                                case "67":
                                case "68":
                                case "69":
                                case "70":
                                    string s58 = fields[y].ToString();
                                    if (s58 != "")
                                        rw["Reading"] = Util.GetString(TruncateFunction(Util.GetDecimal(s58), 2));
                                    break;
                                    case "52":
                                    string s52 = fields[y].ToString();
                                    if (s52 != "")
                                    {
                                        // Text holding true or false in any of three casings
                                        // becomes YES or NO. Otherwise the three flag words are
                                        // mapped exactly, other text is trimmed, and an empty
                                        // field gives UNKNOWN.
                                        if (s52.Contains("False") || s52.Contains("FALSE") || s52.Contains("false")) rw["Reading"] = "NO";
                                        else if (s52.Contains("True") || s52.Contains("TRUE") || s52.Contains("true")) rw["Reading"] = "YES"; 
                                        else if (s52 == "Low") rw["Reading"] = "LOW"; else if (s52 == "Signed") rw["Reading"] = "SIGNED"; else if (s52 == "Increased") rw["Reading"] = "INCREASED";
                                        else
                                        rw["Reading"] = s52.Trim();
                                    }
                                    else if (s52 == "")
                                        rw["Reading"] = "UNKNOWN";
  
                                    break;
                                case "93":
                                    string s93 = fields[y].ToString();
                                    // An ethnicity code outside the listed set, or an empty field,
                                    // leaves Reading as DBNull.
                                    if (s93 == "0") rw["Reading"] = "DEFAULT";
                                    else if (s93 == "51") rw["Reading"] = "AFRO-CARIBBEAN";
                                    else if (s93 == "52") rw["Reading"] = "ASIAN";
                                    else if (s93 == "53") rw["Reading"] = "CAUCASIAN";
                                    else if (s93 == "54") rw["Reading"] = "ORIENTAL";
                                    else if (s93 == "60") rw["Reading"] = "OTHER";
                                    break;
                                case "95":
                                    string s95 = fields[y].ToString();
                                    rw["Reading"] = Util.GetString(Math.Round(Util.GetDouble(s95), 1));
                                    break;
                                case "96":
                                case "97":
                                    string s96 = fields[y].ToString();
                                    // An empty field gives NOT KNOWN. Any text other than "0", "1"
                                    // or empty leaves Reading as DBNull.
                                    if (s96 == "0") rw["Reading"] = "NO";
                                    else if (s96 == "1") rw["Reading"] = "YES";
                                    else if (s96 == "") rw["Reading"] = "NOT KNOWN";
                                    break;
                                case "91":
                                case "92":
                                    // An eight-character field is converted by mydate. If those
                                    // characters are not a valid yyyyMMdd date, ParseExact throws,
                                    // and the rest of the file is abandoned in the catch below.
                                    if (fields[y].Length == 8)
                                    {
                                        string gh = fields[y].Trim();
                                        rw["Reading"] = mydate(gh);

                                    }
                                    else
                                        rw["Reading"] = fields[y].Trim();
                                    break;
                                default:
                                    rw["Reading"] = fields[y].Trim();
                                    break;
                            }
                            rw["Param"] = Machine + "_" + o;
                            rw["Machine"] = Machine;
                            rw["Suffix"] = "";
                            // Every row of the line is given fields[1] as its lab number; the "BP"
                            // branch below is the only place that uses another value.
                            rw["LabNo"] = lab1.Trim();
                            dtRecord.Rows.Add(rw);
                            p = p + 1;
                        }
                        // This block is skipped only when a line has exactly two fields, since
                        // every other line that gets past the length check adds at least one row.
                        if (dtRecord.Rows.Count > 0)
                        {
                            // labn starts empty, so the first line of a file only matches when its
                            // own first field is empty.
                            if (lab == labn)
                            {
                                // Only a matching line whose second field begins with "BP" is
                                // rebuilt; a matching line without it keeps its normal rows.
                                if (lines[j].Split(';')[1].StartsWith("BP"))
                                {
                                    // The rows just built from the current line are dropped and
                                    // replaced by the thirteen columns 113 to 125.
                                    dtRecord.Clear();
                                    // Reading column 125 needs at least 126 fields. A shorter line
                                    // throws IndexOutOfRangeException, which the catch logs before
                                    // leaving the file unmoved.
                                    for (int valm = 113; valm < 126; valm++)
                                    {
                                        DataRow rw = dtRecord.NewRow();
                                        // These rows take the lab number of the earlier line
                                        // stored in list, not the second field of this line.
                                        lab1 = list.ToArray()[0].ToString().Split(';')[1].Trim();
                                        string[] valfield = lines[j].Split(';');
                                        // Columns 114 and 115 are cut to two decimals when they
                                        // are not empty and otherwise stay DBNull; column 113 is
                                        // converted as a date when it has eight characters.
                                        if (valm == 114 | valm == 115)
                                        {
                                            string valn = valfield[valm].Trim().ToString();
                                            if (valn != "")
                                                rw["Reading"] = Util.GetString(TruncateFunction(Util.GetDecimal(valn), 2));
                                        }
                                        else if (valfield[valm].Length == 8 && valm == 113)
                                        {
                                            rw["Reading"] = mydate(valfield[valm].Trim());
                                        }
                                        else
                                            rw["Reading"] = valfield[valm].Trim();
                                        // p still holds the value reached by the field loop, one
                                        // more than the line's field count, so the codes continue
                                        // from there. For example, a line with 130 fields gives
                                        // codes 131 to 143.
                                        rw["Param"] = Machine + "_" + p;
                                        rw["Machine"] = Machine;
                                        rw["Suffix"] = "";
                                        rw["LabNo"] = lab1.Trim();
                                        dtRecord.Rows.Add(rw);
                                        p = p + 1;
                                    }
                                }
                                list.Clear();
                            }
                            // The current line becomes the reference for the next one, so each
                            // line is compared only with the line just before it.
                            list.Clear();
                            list.Add(lines[j]);
                            labn = list.ToArray()[0].ToString().Split(';')[0].Trim();
                            // A copy is handed over so the shared table can be cleared and reused
                            // for the next line straight after the insert.
                            mac.dtRecord = dtRecord.Copy();
                            GlobalData.DisplayData(DateTime.Now.ToString("yyyyMMdd hh:mm:ss tt") + ":  BarcodeNo  :" + lab1);
                            // Rows are inserted once per line, so lines already inserted stay
                            // saved if a later line in the same file throws.
                            mac.Insert();
                            dtRecord.Clear();
                            mac.dtRecord.Clear();
                        }
                    }
                  
                    // GetNextFileName finds a free name in Data_Path_BK, so an earlier archived
                    // file with the same name is kept and not replaced.
                    string dfile = Util.getApp("Data_Path_BK") + "/" + objFI.Name;
                    string nextFilename = GetNextFileName(dfile); 
                    System.IO.File.Move(filecvs,nextFilename );
                   
                }
                catch (Exception ex)
                {
                    // The error is both shown through GlobalData and written to a new logger with
                    // the "Error" prefix, so the shared dm keeps its "ratiodetails" prefix.
                    GlobalData.DisplayDataReading(ex.ToString());
                    DataLog dm = new DataLog();
                    dm.strPrefix = "Error";
                    dm.GeneralLog(ex.ToString());
                    dtRecord.Clear();
                }

            }
        }
        /// <summary>
        /// Cuts the value to the given number of decimals toward zero; for example, 5.678 with 2
        /// gives 5.67. A scaled value outside the int range throws OverflowException.
        /// </summary>
        public decimal TruncateFunction(decimal number, int digits)
        {
            decimal stepper = (decimal)Math.Pow(10.0, digits);
            int temp = (int)(stepper * number);
            return (decimal)temp / stepper;
        }
        /// <summary>
        /// Starts a new pass of filemove and ProcessData only when the worker is idle, since
        /// RunWorkerAsync throws on a busy worker.
        /// </summary>
        void time_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!bwWork.IsBusy)
                bwWork.RunWorkerAsync();

        }
        /// <summary>
        /// Parses the text with Util.GetDouble, rounds it to two places and returns it as a string;
        /// for example, "1.236" gives "1.24".
        /// </summary>
        string myroundof(string r1)
        {
            r1 = Util.GetString(Math.Round(Util.GetDouble(r1), 2)); return r1;
        }
        /// <summary>
        /// Parses an exact yyyyMMdd string with the invariant culture and returns it as dd/MM/yyyy.
        /// Any other shape throws FormatException.
        /// </summary>
        string mydate(string date)
        {
            return DateTime.ParseExact(date, "yyyyMMdd",CultureInfo.InvariantCulture).ToString("dd/MM/yyyy",CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Returns the given path if no file exists there. Otherwise it adds a rising number in
        /// brackets before the extension until it finds a free name: if "a.txt" and "a(1).txt" both
        /// exist, it returns "a(2).txt".
        /// </summary>
        string GetNextFileName(string fileName)
        {
            string extension = Path.GetExtension(fileName);
            string dirname = Path.GetDirectoryName(fileName);
            string filenamewom = Path.Combine(dirname, Path.GetFileNameWithoutExtension(fileName));
            int i = 0;
            // Each try is built from the name without its extension, so the suffixes never pile up
            // as in "a(1)(2).txt".
            while (File.Exists(fileName))
            {
                i++;
                fileName = string.Format("{0}({1}){2}", filenamewom, i, extension);
            }
            return fileName;
        }
    }
