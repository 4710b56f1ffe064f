/*
 * Imports results into observation records from two sources on each timer tick. getData reads
 * MeasureData rows newer than the datetime kept in INDEX.txt and writes an HbA1c and an IFCC
 * record per barcode. It then calls PicData, which asks MySQL for the newest PeakData time it
 * holds and copies only later PeakData rows from the OleDb source. Insert, when called, scans a
 * folder tree for .mdb files, parses each as comma-separated text into records and moves it to a
 * destination or error folder. Machine, set in load, prefixes every Param name.
 */
using DataServer;
using MySql.Data.MySqlClient;
using System;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.Data.OleDb;

/// <summary>
/// Same import as G8_Accuprobe, but Insert is not called from load, and this class also has
/// PicData, which each tick copies only new PeakData rows to MySQL.
/// </summary>
public class G8_New
{

    private string Machine = "";
    DataLog dlog = new DataLog();
    /// <summary>
    /// Table mode set by the last "Test Result" line: 1 if the result contains "NOT", else 2. It
    /// carries over to the next file when that file has no such line.
    /// </summary>
    int tbno = 0;
    /// <summary>
    /// Number of "Test and Analyte Result" headers seen in the current file; zeroed per file so
    /// mode 1 reads section one and mode 2 section two.
    /// </summary>
    int tindex = 0;
    /// <summary>
    /// File being parsed, kept so the catch in Insert can log it and move it aside.
    /// </summary>
    string flname = "";
    /// <summary>
    /// Suffix per field index of a table row, 1 to 4; index 0 is never used because the column loop
    /// starts at 1.
    /// </summary>
    private string[] dtr = { "-", "Ct", "EndPt", "Analyte Result", "Probe Check Result" };
    string Destination = "";
    /// <summary>
    /// Built when the object is created, from the Oledb_ConStr setting, and left closed; the
    /// adapter in PicData opens and closes it around Fill.
    /// </summary>
    OleDbConnection con = new OleDbConnection(Util.getApp("Oledb_ConStr"));
    public void load()
    {
        try
        {
            Machine = Util.getApp("Machine");
            dlog.strPrefix = "LOAD";
            dlog.GeneralLog(DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss"));

            _timer = new System.Windows.Forms.Timer();
            // Values below 1 make the Interval setter throw, and load then ends in its catch
            // without a timer.
            _timer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            _timer.Start();

            _timer.Tick += new EventHandler(timer1_Tick);

            
           


        }
        catch (Exception)
        {
            // Only the word "Error" is logged, not the exception.
            DataLog dlog = new DataLog();
            dlog.strPrefix = "Error";
            dlog.GeneralLog("Error");

        }

    }
    public void PicData()
    {
        // Newest PeakData time already in MySQL, as yyyy/mm/dd text with a 24-hour hour (%H), so
        // it compares as a string against the formatted Access value; null when the MySQL table is
        // empty.
        string lastdate = Util.exeScalar("SELECT DATE_FORMAT(DATETIME,'%Y/%m/%d %H:%i:%s') FROM  PeakData ORDER BY DATETIME DESC LIMIT 1");
        // The comparison is strict, so a source row stamped with the same second as the newest
        // copied row is not selected.
        OleDbDataAdapter dr = new OleDbDataAdapter("SELECT RecNo,Barcode,PeakNo,PeakName,PeakShape,BaseStart,BaseEnd,PeakStart,PeakTop,PeakEnd,PeakArea,PeakAreaPer,DateTime FROM PeakData where Format(DateTime,\"yyyy/mm/dd hh:MM:ss\")>?",con);
        // With an empty MySQL table "" is sent; every non-empty formatted date sorts after "", so
        // all source rows that have a DateTime are copied.
        dr.SelectCommand.Parameters.AddWithValue("@lastdate", lastdate ?? "");
        System.Data.DataTable dtRecord = new System.Data.DataTable();
        dr.Fill(dtRecord);

        string[] columns = { "RecNo", "Barcode", "PeakNo", "PeakName", "PeakShape", "BaseStart", "BaseEnd", "PeakStart", "PeakTop", "PeakEnd", "PeakArea", "PeakAreaPer" };

        foreach (DataRow row in dtRecord.Rows)
        {
          

           

            string Query = "insert into PeakData (RecNo,Barcode,PeakNo,PeakName,PeakShape,BaseStart,BaseEnd,PeakStart,PeakTop,PeakEnd,PeakArea,PeakAreaPer,DateTime)   values (@RecNo,@Barcode,@PeakNo,@PeakName,@PeakShape,@BaseStart,@BaseEnd,@PeakStart,@PeakTop,@PeakEnd,@PeakArea,@PeakAreaPer,@DateTime)";

            // One MySQL connection per row, opened for its insert and closed in finally even if
            // the insert throws.
            MySqlConnection mySql = Util.GetMySqlCon();
            MySqlCommand cmd = new MySqlCommand(Query, mySql);
            foreach (string column in columns)
            {
                cmd.Parameters.AddWithValue("@" + column, row[column].ToString());
            }
            // Converted through Util.GetDateTime and written as yyyy-MM-dd HH:mm:ss; the other
            // twelve columns go as plain strings.
            cmd.Parameters.AddWithValue("@DateTime", Util.GetDateTime(row["DateTime"]).ToString("yyyy-MM-dd HH:mm:ss"));
            try
            {
                mySql.Open();
                cmd.ExecuteNonQuery();
            }
            finally
            {
                mySql.Close();
            }

        }



    }
    public void getData()
    {

        try
        {

            Mac_Observation obj = new Mac_Observation();

            string index = "";
            string path = Util.getApp("file");

            dlog.strPrefix = "GETDAT";
           
            //File To Read IndexNo
            string strFileName = System.AppDomain.CurrentDomain.BaseDirectory + "INDEX.txt";
            if (File.Exists(strFileName))
            {
                string[] lines = System.IO.File.ReadAllLines(strFileName);
                // First line is the watermark datetime; an empty file throws into the catch, and a
                // missing file leaves index as "" and is not created below.
                index = lines[0];
            }

            // String compare of yyyy/mm/dd values, so the year is weighed first.
            string strQry = "SELECT Element5,IFCC,Barcode,datetime FROM MeasureData where Format$(datetime, 'yyyy/mm/dd hh:nn:ss')> Format$(?, 'yyyy/mm/dd hh:nn:ss')";
            OleDbDataAdapter da = new OleDbDataAdapter(strQry, Util_Oledb.GetOleDbCon());
            // OleDb matches parameters by position, not by this name.
            da.SelectCommand.Parameters.AddWithValue("@index", index);
            DataTable dt = new DataTable();
            da.Fill(dt);
            if (dt.Rows.Count > 0)
            {
                dlog.strPrefix = "INDEXSTART";
                dlog.GeneralLog(dt.Rows[0][0].ToString() + "# #" + dt.Rows[0][1].ToString());

                // Last row in returned order becomes the new watermark; the query has no ORDER BY.
                string newdatetime = dt.Rows[dt.Rows.Count - 1]["datetime"].ToString();
                if (System.IO.File.Exists(strFileName))
                {
                    // Written before obj.Insert, so rows from a failed insert are not read again
                    // on the next tick.
                    System.IO.File.WriteAllLines(strFileName, new string[] { newdatetime.ToString() });

                }
                obj.Machine = Machine;
                DataLog log = new DataLog();


                // Two records per row under one LabNo: Machine "G8" gives "G8_HbA1c" from Element5
                // and "G8_IFCC" from IFCC.
                for (int i = 0; i < dt.Rows.Count; i++)
                {

                    obj.LabNo = dt.Rows[i]["Barcode"].ToString();
                    obj.Param = Machine + "_HbA1c";
                    obj.Reading = dt.Rows[i]["Element5"].ToString();
                    obj.AddRecord();

                    obj.Param = Machine + "_IFCC";
                    obj.Reading = dt.Rows[i]["IFCC"].ToString();
                    obj.AddRecord();
                }


            }


            if (obj.dtRecord.Rows.Count > 0)
            {
                obj.Insert();

            }
            // Runs only when the MeasureData part finished without throwing; a failure in PicData
            // ends in the same catch.
            PicData();
        }
        catch (Exception)
        {
            // Logs only the word "Error", without the exception.
            DataLog dl = new DataLog();
            dl.strPrefix = "Error";
            dl.GeneralLog("Error");

        }

    }



    private void timer1_Tick(object sender, EventArgs e)
    {

        getData();

    }

    StreamReader objreader;

    public void Insert()
    {

        string path = Util.getApp("file");

        try
        {
            // Subfolders are searched too, but every file lands in the one Destination folder
            // under its bare name.
            string[] files = System.IO.Directory.GetFiles(path, "*.mdb", SearchOption.AllDirectories);
            for (int i = 0; i < files.Length; i++)
            {
                string templatePath = files[i];
                flname = templatePath;
                Destination = Util.getApp("Destination");
                tindex = 0;
                Destination = Path.Combine(Destination, Path.GetFileName(templatePath));
                // A name already present in Destination is skipped and the file stays put, so
                // same-named files from different subfolders are imported only once.
                if (File.Exists(templatePath) && !File.Exists(Destination))
                {
                    Mac_Observation obj = new Mac_Observation();

                    obj.Machine = Machine;

                    if (File.Exists(templatePath))
                    {
                        objreader = new StreamReader(templatePath);

                        // Read as plain text; a matched line's value is the text after its first
                        // comma, and a matched line without a comma throws.
                        while (objreader.Peek() != -1)
                        {

                            string graphlines = objreader.ReadLine();

                            if (graphlines.StartsWith("Sample Type"))
                            {
                                obj.Param = Machine + "SampleType";
                                obj.Reading = graphlines.Split(',')[1].Trim();
                                obj.AddRecord();
                            }
                            else if (graphlines.StartsWith("Sample ID"))
                            {
                                string barColDetail = graphlines.Split(',')[1].Trim();
                                // Later records use this LabNo; records added before this line
                                // keep obj's earlier LabNo.
                                obj.LabNo = barColDetail;
                            }
                            else if (graphlines.StartsWith("Test Result"))
                            {
                                obj.Param = Machine + "_TestResult";
                                string Result = graphlines.Split(',')[1].Trim();
                                if (Result.Contains("NOT"))
                                {
                                    tbno = 1;
                                }
                                else
                                {
                                    tbno = 2;
                                }
                                obj.Reading = Result;
                                obj.AddRecord();
                            }

                            // A separate if, so the prefix checks further down also see this
                            // header line and match none of them.
                            if (graphlines.StartsWith("Test and Analyte Result"))
                            {
                                // The line after the header is dropped and tindex counts the
                                // header; a section fitting neither mode is left to the outer
                                // loop.
                                string lines = objreader.ReadLine();
                                tindex = tindex + 1;
                                if (tbno == 1 && tindex == 1)
                                {

                                    // Mode 1, first section: one more line is skipped before the
                                    // data rows.
                                    lines = objreader.ReadLine();

                                    // Eight rows are read. "Int Ctrl, 31.2, 450" becomes
                                    // "G8_IntCtrlCt"=31.2 and "G8_IntCtrlEndPt"=450. More than
                                    // four values after the name, or a file ending early (lines
                                    // null), throws into the catch.
                                    for (int l = 0; l < 8; l++)
                                    {
                                        string Param = lines.Split(',')[0].Replace(" ", "").Trim();

                                        for (int k = 1; k < lines.Split(',').Length; k++)
                                        {

                                            string Reading = lines.Split(',')[k].Trim();

                                            obj.Param = Machine + "_" + Param + dtr[k];
                                            obj.Reading = Reading;
                                            obj.AddRecord();

                                        }
                                        // The read after the eighth row consumes a line that never
                                        // reaches the prefix checks.
                                        lines = objreader.ReadLine();


                                    }

                                }

                                else if (tbno == 2 && tindex == 2)
                                {

                                    // Mode 2, second section: readings lose their spaces and the
                                    // name keeps its inner spaces.
                                    lines = objreader.ReadLine();

                                    for (int l = 0; l < 8; l++)
                                    {
                                        string Param = lines.Split(',')[0].Trim();

                                        for (int k = 1; k < lines.Split(',').Length; k++)
                                        {

                                            string Reading = lines.Split(',')[k].Replace(" ", "").Trim();

                                            obj.Param = Machine + "_" + Param + dtr[k];
                                            obj.Reading = Reading;
                                            obj.AddRecord();

                                        }
                                        lines = objreader.ReadLine();


                                    }

                                }

                            }

                            // Each metadata line adds one record, for example "G8_CartridgeSN" for
                            // the Cartridge S/N line.
                            if (graphlines.StartsWith("Start Time"))
                            {
                                obj.Param = Machine + "_StartTime";
                                obj.Reading = graphlines.Split(',')[1].Trim();
                                obj.AddRecord();

                            }
                            else if (graphlines.StartsWith("End Time"))
                            {
                                obj.Param = Machine + "_EndTime";
                                obj.Reading = graphlines.Split(',')[1].Trim();
                                obj.AddRecord();

                            }
                            else if (graphlines.StartsWith("Reagent Lot ID"))
                            {
                                obj.Param = Machine + "_ReagentLOT";
                                obj.Reading = graphlines.Split(',')[1].Trim();
                                obj.AddRecord();

                            }
                            else if (graphlines.StartsWith("Expiration Date"))
                            {
                                obj.Param = Machine + "_ExpirationDate";
                                obj.Reading = graphlines.Split(',')[1].Trim();
                                obj.AddRecord();

                            }
                            else if (graphlines.StartsWith("Cartridge S/N"))
                            {
                                obj.Param = Machine + "_CartridgeSN";
                                obj.Reading = graphlines.Split(',')[1].Trim();
                                obj.AddRecord();

                            }


                        }

                        if (obj.dtRecord.Rows.Count > 0)
                        {
                            obj.Insert();
                            objreader.Close();

                        }
                    }

                    // The move marks the file as imported, since the Destination check then skips
                    // its name.
                    File.Move(templatePath,
                     Destination);

                    Destination = "";

                }
            }
        }
        catch (Exception ex)
        {

            // The catch is outside the loop, so one failure stops the scan for the remaining
            // files.
            DataLog dlog = new DataLog();
            // objreader is null here if nothing was opened yet, and then there is nothing to close.
            if (objreader != null) objreader.Close();
            dlog.strPrefix = "fileName";
            dlog.GeneralLog(flname);

            string flpath = Util.getApp("ERRORFILE");
            flpath = Path.Combine(flpath, Path.GetFileName(flname));

            // The failing file moves under its own name to ERRORFILE; if that name exists there,
            // File.Move throws out of Insert.
            if (File.Exists(flname))
                File.Move(flname,
                    flpath);
            dlog.strPrefix = "ERROR";
            dlog.GeneralLog(ex.ToString());

            Destination = "";
            flname = "";

        }
    }

    #region Declaration Section

    private System.Windows.Forms.Timer _timer;
    private System.Windows.Forms.Timer timer1;

    #endregion




}
