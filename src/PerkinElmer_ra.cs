/*
 * Polls a folder of semicolon-separated text result files, with one line per sample, and turns
 * each field into a parameter reading that is stored through Mac_Observation. load reads the
 * machine name, then starts a timer and a BackgroundWorker. Each worker run first moves settled
 * files from Filepath into Filestore. It then parses every file in Data_Path, inserts that file's
 * readings and archives it. The timer restarts the worker only when it is idle, so filemove and
 * ProcessData never overlap and can share the objFI field. Errors in filemove are dropped
 * silently, while errors in ProcessData are logged and leave that file in Data_Path.
 */
using System;
using System.Linq;
using System.Text;
using System.Timers;
using System.ComponentModel;
using System.IO;
using System.Data;

/// <summary>
/// Work is started only through load. Apart from load, TruncateFunction is the only non-private
/// member.
/// </summary>
public class PerkinElmer_ra
    {
    //Start Excuting the Code
    public void load()
    {
        // Machine must be set before the worker starts, because ProcessData builds every parameter
        // name and Machine value from it.
        Machine = Util.getApp("Machine");//Reading Machine Name from Config file.

        System.Timers.Timer time = new System.Timers.Timer();//Intalizing the Timer Class
        // Timer.Interval is in milliseconds, so a SyncInterval of 60000 starts a run about once a
        // minute. The setter throws if the value is zero or negative.
        time.Interval = Util.GetInt(Util.getApp("SyncInterval"));//Assigning Interval Time from Config, Based on the Interval time the Events will get execute.
        // Elapsed is raised on a thread-pool thread, not on the thread that called load.
        time.Elapsed += new ElapsedEventHandler(time_Elapsed);// When Ever Interval time Raises the Timer Event,Then time_Elapsed will be called.
        time.Enabled = true;//Making Interval Object to be Enabled 
        time.Start();//Starting the interval Process 
        // The handler is attached once, and the same worker instance is reused for every later run
        // started by time_Elapsed.
        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);//Adding the bwWork Background Process
        // This first run starts right away instead of waiting a full interval.
        bwWork.RunWorkerAsync();//Executing Background Process
    }

    /// <summary>
    /// Runs on a thread-pool thread supplied by the BackgroundWorker. An exception thrown outside
    /// the per-file try blocks, for example by Directory.GetFiles on a missing folder, ends this
    /// run. No RunWorkerCompleted handler is attached, so that exception is not reported, and the
    /// next timer tick starts a fresh run.
    /// </summary>
    private void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
        // The move runs before the parse in the same worker pass. A file moved now is read in this
        // pass only if Filestore and Data_Path name the same folder.
        filemove();//It will move files which are raw_data path to Filestore
        ProcessData();//Read the files and creating the Observations and Inserting into database.
    }

    #region "File Move"
    //Funcation for moving files from Raw data path to Filestore path
    private void filemove()
    {
        // Only files ending in .txt at the top level of Filepath are considered; subfolders are
        // not searched.
        string[] files = Directory.GetFiles(Util.getApp("Filepath"), "*.txt");
        foreach (string fn in files)
        {
          
            try
            {
                objFI = new FileInfo(fn);
                // GetLastWriteTime returns local time, which matches DateTime.Now in the
                // comparison below.
                DateTime fileDate = File.GetLastWriteTime(fn);
                // A file counts as finished only when its last write is more than 5.5 minutes old.
                // A file written 5 minutes ago is left for a later run, so a file still being
                // written is not moved midway.
                if (fileDate.AddMinutes(5.5) < DateTime.Now)
                {
                    string destinationfileName = Util.getApp("Filestore") + "/" + objFI.Name;

                    if (File.Exists(destinationfileName)) File.Delete(destinationfileName);
                    // The moved file is renamed to the current time as ddMMyyyyHHmmss instead of
                    // keeping its name. If two files are moved within the same second, the second
                    // target already exists and File.Move throws. The empty catch swallows that,
                    // and the file stays in Filepath to be retried on the next run.
                    File.Move(fn, Path.Combine(Util.getApp("Filestore"), DateTime.Now.ToString("ddMMyyyyHHmmss") + ".txt"));
                }
            }
            catch (Exception)
            {

            }
        }
    }
    #endregion

    #region "Data Process"
    /// <summary>
    /// Each file is handled inside its own try block, so a failure in one file is logged and the
    /// loop goes on to the next file.
    /// </summary>
    private void ProcessData()
    {
       
        //Reading File from Filestore Folder
        string[] files = Directory.GetFiles(Util.getApp("Data_Path"), "*.txt");
        foreach (string fn in files)
        {
          

            try
            {
                // objFI keeps the source file's name, which is used below to build the
                // Data_Path_BK path.
                objFI = new FileInfo(fn);
                // ReadAllLines loads the whole file at once. An empty file gives no lines, so
                // nothing is added, but the file is still archived.
                string[] lines = File.ReadAllLines(fn);//Reading Each Line of the File
                // One Mac_Observation is shared by all lines of the file, and Insert is called
                // once after the last line. Nothing from the file reaches Insert until every line
                // has been parsed.
                Mac_Observation obj = new Mac_Observation();//Instatiating Mac_Observation Class


                foreach (string strLine in lines)//Reading Each Line from the Filestore File
                {

                    // count is the column number used both in the switch and in the parameter
                    // name. It starts at 3 while i starts at 2, so count always equals i + 1; for
                    // example, field index 5 is column "6".
                    int count = 3;
                    // Split keeps empty fields, so two semicolons in a row give an empty string at
                    // that index, and the empty-value branches below act on it.
                    string[] str = strLine.Split(';');// Spliting Each Line By Semicolon
                    // A line with fewer than two fields, such as an empty one, is skipped. Any
                    // exception jumps to the catch below before Insert and the move, so nothing
                    // from that file is saved and the file stays in Data_Path to be read again on
                    // the next run.
                    if (str.Length < 2)
                        continue;
                    // Field 0 is never read. LabNo is set per line, so every reading added from
                    // this line carries that line's lab number.
                    obj.LabNo = str[1].Trim();//Second Part of the Split contains LabNO


                    // The last six fields of each line are never read. For a 100-field line, i
                    // runs from 2 to 93 and count from 3 to 94, so cases 95, 96 and 97 are reached
                    // only on lines of at least 103 fields. A line of 8 or fewer fields adds no
                    // readings.
                    for (int i = 2; i < str.Length - 6; i++)// Reading Each File parameter based on their index
                    {
                        // Reset for each column, so a case that assigns nothing, such as an
                        // unmapped code, stores an empty reading instead of the previous column's
                        // value.
                        obj.Reading = "";
                        //Checking the index value and adding the paramerer to the database 
                        switch (count.ToString())
                        {
                            case "6":
                                string input6 = str[i].ToString();
                                // Math.Round uses banker's rounding by default, so a midpoint goes
                                // to the even digit: 2.125 becomes 2.12, not 2.13.
                                obj.Reading = Util.GetString(Math.Round(Util.GetDouble(input6), 2));
                                break;
                            // Columns 14, 16, 23, 25, 32, 34, 45 and 47 all share this same "1:"
                            // handling.
                            case "14":
                                string input14 = str[i].ToString();
                                // For these columns only a non-empty value is written, with a "1:"
                                // prefix. When the field is empty, Reading stays empty, and
                                // AddRecord below still runs for this column.
                                if (input14 != "")
                                {
                                    obj.Reading = "1:" + input14;
                                }
                                else
                                {
                                    dm.strPrefix = "reading";
                                }
                                break;

                            case "16":
                                string input16 = str[i].ToString();
                                if (input16 != "")
                                {
                                    obj.Reading = "1:" + input16;
                                }
                                else
                                {
                                    dm.strPrefix = "reading";
                                }
                                break;

                            // Columns 19, 20, 21, 28, 29, 30, 37, 38, 39, 41, 42, 50, 51 and 52
                            // all share this mapping. The match is exact and case-sensitive, so
                            // "low" or " Low" passes through unchanged and untrimmed. Any other
                            // text, including an empty field, is stored as it is.
                            case "19":
                                string input19 = str[i].ToString();
                                switch (input19)
                                {
                                    case "Low":
                                        input19 = "LOW";
                                        break;
                                    case "Signed":
                                        input19 = "SIGNED";
                                        break;
                                    case "Increased":
                                        input19 = "INCREASED";
                                        break;
                                }
                                obj.Reading = input19;
                                break;
                            case "20":
                                string input20 = str[i].ToString();
                                switch (input20)
                                {
                                    case "Low":
                                        input20 = "LOW";
                                        break;
                                    case "Signed":
                                        input20 = "SIGNED";
                                        break;
                                    case "Increased":
                                        input20 = "INCREASED";
                                        break;
                                }
                                obj.Reading = input20;
                                break;
                            case "21":
                                string input21 = str[i].ToString();
                                switch (input21)
                                {
                                    case "Low":
                                        input21 = "LOW";
                                        break;
                                    case "Signed":
                                        input21 = "SIGNED";
                                        break;
                                    case "Increased":
                                        input21 = "INCREASED";
                                        break;
                                }
                                obj.Reading = input21;
                                break;
                            case "23":
                                string input23 = str[i].ToString();
                                if (input23 != "")
                                {
                                    obj.Reading = "1:" + input23;
                                }
                                else
                                {
                                    dm.strPrefix = "reading";
                                }
                                break;
                            case "25":
                                string input25 = str[i].ToString();
                                if (input25 != "")
                                {
                                    obj.Reading = "1:" + input25;
                                }
                                else
                                {
                                    dm.strPrefix = "reading";
                                }
                                break;
                            case "28":
                                string input28 = str[i].ToString();
                                switch (input28)
                                {
                                    case "Low":
                                        input28 = "LOW";
                                        break;
                                    case "Signed":
                                        input28 = "SIGNED";
                                        break;
                                    case "Increased":
                                        input28 = "INCREASED";
                                        break;
                                }
                                obj.Reading = input28;
                                break;
                            case "29":
                                string input29 = str[i].ToString();
                                switch (input29)
                                {
                                    case "Low":
                                        input29 = "LOW";
                                        break;
                                    case "Signed":
                                        input29 = "SIGNED";
                                        break;
                                    case "Increased":
                                        input29 = "INCREASED";
                                        break;
                                }
                                obj.Reading = input29;
                                break;
                            case "30":
                                string input30 = str[i].ToString();
                                switch (input30)
                                {
                                    case "Low":
                                        input30 = "LOW";
                                        break;
                                    case "Signed":
                                        input30 = "SIGNED";
                                        break;
                                    case "Increased":
                                        input30 = "INCREASED";
                                        break;
                                }
                                obj.Reading = input30;
                                break;
                            case "32":
                                string input32 = str[i].ToString();
                                if (input32 != "")
                                {
                                    obj.Reading = "1:" + input32;
                                }
                                else
                                {
                                    dm.strPrefix = "reading";
                                }
                                break;
                            case "34":
                                string input34 = str[i].ToString();
                                if (input34 != "")
                                {
                                    obj.Reading = "1:" + input34;
                                }
                                else
                                {
                                    dm.strPrefix = "reading";
                                }
                                break;
                            case "37":
                                string input37 = str[i].ToString();
                                switch (input37)
                                {
                                    case "Low":
                                        input37 = "LOW";
                                        break;
                                    case "Signed":
                                        input37 = "SIGNED";
                                        break;
                                    case "Increased":
                                        input37 = "INCREASED";
                                        break;
                                }
                                obj.Reading = input37;
                                break;
                            case "38":
                                string input38 = str[i].ToString();
                                switch (input38)
                                {
                                    case "Low":
                                        input38 = "LOW";
                                        break;
                                    case "Signed":
                                        input38 = "SIGNED";
                                        break;
                                    case "Increased":
                                        input38 = "INCREASED";
                                        break;
                                }
                                obj.Reading = input38;
                                break;
                            case "39":
                                string input39 = str[i].ToString();
                                switch (input39)
                                {
                                    case "Low":
                                        input39 = "LOW";
                                        break;
                                    case "Signed":
                                        input39 = "SIGNED";
                                        break;
                                    case "Increased":
                                        input39 = "INCREASED";
                                        break;
                                }
                                obj.Reading = input39;
                                break;
                            case "41":
                                string input41 = str[i].ToString();
                                switch (input41)
                                {
                                    case "Low":
                                        input41 = "LOW";
                                        break;
                                    case "Signed":
                                        input41 = "SIGNED";
                                        break;
                                    case "Increased":
                                        input41 = "INCREASED";
                                        break;
                                }
                                obj.Reading = input41;
                                break;
                            case "42":
                                string input42 = str[i].ToString();
                                switch (input42)
                                {
                                    case "Low":
                                        input42 = "LOW";
                                        break;
                                    case "Signed":
                                        input42 = "SIGNED";
                                        break;
                                    case "Increased":
                                        input42 = "INCREASED";
                                        break;
                                }
                                obj.Reading = input42;
                                break;
                            case "45":
                                string input45 = str[i].ToString();
                                if (input45 != "")
                                {
                                    obj.Reading = "1:" + input45;
                                }
                                else
                                {
                                    dm.strPrefix = "reading";
                                }
                                break;
                            case "47":
                                string input47 = str[i].ToString();
                                if (input47 != "")
                                {
                                    obj.Reading = "1:" + input47;
                                }
                                else
                                {
                                    dm.strPrefix = "reading";
                                }
                                break;
                            case "50":
                                string input50 = str[i].ToString();
                                switch (input50)
                                {
                                    case "Low":
                                        input50 = "LOW";
                                        break;
                                    case "Signed":
                                        input50 = "SIGNED";
                                        break;
                                    case "Increased":
                                        input50 = "INCREASED";
                                        break;
                                }
                                obj.Reading = input50;
                                break;
                            case "51":
                                string input51 = str[i].ToString();
                                switch (input51)
                                {
                                    case "Low":
                                        input51 = "LOW";
                                        break;
                                    case "Signed":
                                        input51 = "SIGNED";
                                        break;
                                    case "Increased":
                                        input51 = "INCREASED";
                                        break;
                                }
                                obj.Reading = input51;
                                break;
                            case "52":
                                string input52 = str[i].ToString();
                                switch (input52)
                                {
                                    case "Low":
                                        input52 = "LOW";
                                        break;
                                    case "Signed":
                                        input52 = "SIGNED";
                                        break;
                                    case "Increased":
                                        input52 = "INCREASED";
                                        break;
                                }
                                obj.Reading = input52;
                                break;
                            // Columns 53, 54, 56, 57, 58 and 66 to 70 are cut to two decimals by
                            // TruncateFunction rather than rounded, so 3.456 becomes 3.45.
                            case "53":
                                string input53 = str[i].ToString();
                                obj.Reading = Util.GetString(TruncateFunction(Util.GetDecimal(input53), 2));
                                break;
                            case "54":
                                string input54 = str[i].ToString();
                                obj.Reading = Util.GetString(TruncateFunction(Util.GetDecimal(input54), 2));
                                break;
                            case "56":
                                string input56 = str[i].ToString();
                                obj.Reading = Util.GetString(TruncateFunction(Util.GetDecimal(input56), 2));
                                break;
                            case "57":
                                string input57 = str[i].ToString();
                                obj.Reading = Util.GetString(TruncateFunction(Util.GetDecimal(input57), 2));
                                break;
                            case "58":
                                string input58 = str[i].ToString();
                                obj.Reading = Util.GetString(TruncateFunction(Util.GetDecimal(input58), 2));
                                break;
                            case "66":
                                string input66 = str[i].ToString();
                                obj.Reading = Util.GetString(TruncateFunction(Util.GetDecimal(input66), 2));
                                break;
                            case "67":
                                string input67 = str[i].ToString();
                                obj.Reading = Util.GetString(TruncateFunction(Util.GetDecimal(input67), 2));
                                break;
                            case "68":
                                string input68 = str[i].ToString();
                                obj.Reading = Util.GetString(TruncateFunction(Util.GetDecimal(input68), 2));
                                break;
                            case "69":
                                string input69 = str[i].ToString();
                                obj.Reading = Util.GetString(TruncateFunction(Util.GetDecimal(input69), 2));
                                break;
                            case "70":
                                string input70 = str[i].ToString();
                                obj.Reading = Util.GetString(TruncateFunction(Util.GetDecimal(input70), 2));
                                break;
                            // The code is compared as text, so "051" or " 51" does not match any
                            // case.
                            case "93":
                                string input93 = str[i].ToString();
                                // Only the listed codes are mapped. Any other code, including an
                                // empty field, stores an empty reading.
                                switch (input93)
                                {
                                    case "0":
                                        obj.Reading = "DEFAULT";
                                        break;
                                    case "51":
                                        obj.Reading = "AFRO-CARIBBEAN";
                                        break;
                                    case "52":
                                        obj.Reading = "ASIAN";
                                        break;
                                    case "53":
                                        obj.Reading = "CAUCASIAN";
                                        break;
                                    case "54":
                                        obj.Reading = "ORIENTAL";
                                        break;
                                    case "60":
                                        obj.Reading = "OTHER";
                                        break;

                                }
                                break;
                               
                            // Rounded to one decimal with the same banker's rounding as column 6,
                            // so 0.25 becomes 0.2.
                            case "95":
                                string input95 = str[i].ToString();
                                obj.Reading = Util.GetString(Math.Round(Util.GetDouble(input95), 1));
                                break;
                            case "96":
                                string input96 = str[i].ToString();

                                // Empty maps to "NOT KNOWN". Any value other than "0", "1" or
                                // empty stores an empty reading.
                                switch (input96)
                                {
                                    case "0":
                                        obj.Reading = "NO";
                                        break;
                                    case "1":
                                        obj.Reading = "YES";
                                        break;
                                    case "":
                                        obj.Reading = "NOT KNOWN";
                                        break;
                                }

                                break;
                            case "97":
                                string input97 = str[i].ToString();

                                // Same mapping as column 96. Unlisted values store an empty
                                // reading.
                                switch (input97)
                                {
                                    case "":
                                        obj.Reading = "NOT KNOWN";
                                        break;
                                    case "0":
                                        obj.Reading = "NO";
                                        break;
                                    case "1":
                                        obj.Reading = "YES";
                                        break;
                                }

                                break;
                            // An 8-character value in yyyyMMdd order is rewritten as dd/MM/yyyy by
                            // taking characters 6-7, 4-5 and 0-3. The characters are not checked
                            // to be digits. A value of any other length is stored trimmed and
                            // otherwise unchanged.
                            case "91":
                                if (str[i].Length == 8)
                                {
                                    // The length test uses the untrimmed field. If those 8
                                    // characters include spaces, Trim shortens the value and
                                    // Substring(6, 2) can throw, which sends the whole file to the
                                    // error log without an insert.
                                    string input911 = str[i].Trim();
                                    string part11 = input911.Substring(6, 2).Trim();
                                    string part21 = input911.Substring(4, 2).Trim();
                                    string tmp11 = part11 + "/" + part21 + "/" + input911.Substring(0, 4).Trim();
                                    obj.Reading = tmp11.ToString();
                                }
                                else
                                {
                                    obj.Reading = str[i].Trim();
                                }
                                break;
                                

                            case "92":

                                // Column 92 uses the same yyyyMMdd to dd/MM/yyyy rewrite and the
                                // same untrimmed length test as column 91.
                                if (str[i].Length == 8)
                                {
                                    string input922 = str[i].Trim();
                                    string part12 = input922.Substring(6, 2).Trim();
                                    string part22 = input922.Substring(4, 2).Trim();
                                    string tmp12 = part12 + "/" + part22 + "/" + input922.Substring(0, 4).Trim();
                                    obj.Reading = tmp12.ToString();
                                }
                                else 
                                {
                                    obj.Reading = str[i].Trim();
                                }
                                break;
                                
                            // Every column number without a case of its own, such as 3, 4 or 5,
                            // stores the trimmed field as it is.
                            default:
                                obj.Reading = str[i].Trim();
                                break;
                        }
                        // The parameter name is the machine name plus the column number; for
                        // example, machine X and column 6 give "X_6". Changing how count is
                        // numbered would change every stored parameter name.
                        obj.Param = Machine + "_" + count;
                        obj.Machine = Machine;
                        // AddRecord runs for every column in range, including columns whose
                        // Reading ended up empty.
                        obj.AddRecord();//Adding Record
                        // count advances together with i, which keeps count equal to i + 1 for the
                        // next field.
                        count++;
                    }//End of Reading & Adding Each Line of Filestore file.
                }//End of Reading Each Lines'
                // When dtRecord has no rows, which can happen when no line had enough fields for
                // AddRecord to be called, Insert is skipped but the file is still archived below.
                if (obj.dtRecord.Rows.Count > 0)
                {
                    obj.Insert();//Inserting the Observation Objects to database
                }
                string destinationfileName = Util.getApp("Data_Path_BK") + "/" + objFI.Name;

                if (File.Exists(destinationfileName)) File.Delete(destinationfileName);
                // The archived file is renamed to the current time as ddMMyyyyHHmmss. Files
                // processed within the same second get a numbered suffix so they do not collide.
                File.Move(fn, Util.BackupFileName());

            }
            catch (Exception Ex)//If any error occurs during the Process Will Log it
            {
                // A new DataLog with the "Error" prefix is used here, separate from the dm field.
                // Exception.ToString writes the message and the stack trace.
                DataLog dl = new DataLog();
                dl.strPrefix = "Error";
                dl.GeneralLog(Ex.ToString());
            }
        }//End of For
    }//End of the Function
    #endregion

    /// <summary>
    /// Scales the number by 10 to the power of digits, drops the fraction by casting to int, then
    /// scales back, which truncates toward zero. For example, 12.3456 becomes 1234.56, then 1234,
    /// then 12.34, and -1.239 becomes -1.23. If the scaled value is beyond int range, the cast
    /// throws OverflowException, which the catch in ProcessData logs, so that file is not inserted.
    /// </summary>
    public decimal TruncateFunction(decimal number, int digits)
    {        decimal stepper = (decimal)(Math.Pow(10.0, (double)digits));        int temp = (int)(stepper * number);        return (decimal)temp / stepper;    }

    //Time Elapsed Event
    void time_Elapsed(object sender, ElapsedEventArgs e)
    {
        // RunWorkerAsync throws InvalidOperationException while the worker is still running, so a
        // tick that arrives during a long run is skipped rather than queued. The next run then
        // waits for a later tick.
        if (!bwWork.IsBusy) bwWork.RunWorkerAsync();
    }

    //Private Variables
    private BackgroundWorker bwWork = new BackgroundWorker();
    /// <summary>
    /// Shared by filemove and ProcessData, which run one after the other on the worker thread, and
    /// each of them sets it before using it.
    /// </summary>
    private FileInfo objFI;
    /// <summary>
    /// Set once in load, and stays empty until load runs.
    /// </summary>
    private string Machine = "";
    /// <summary>
    /// ProcessData only sets its strPrefix, and nothing in this class logs through it.
    /// </summary>
    DataLog dm = new DataLog();

    
}
