/*
 * Moves instrument results into observation records in two ways. At load it scans a configured
 * folder tree for .mdb files and reads each one as comma-separated text lines. It turns labelled
 * lines and one eight-row result table into Param/Reading records, inserts them, and moves the
 * file to a destination folder, or to an error folder if anything throws. After that a Forms timer
 * calls getData every SyncInterval milliseconds, which reads MeasureData rows newer than the
 * datetime kept in INDEX.txt and records HbA1c and IFCC values per barcode. Machine is read first
 * because it prefixes every Param name.
 */
using DataServer;
using System;
using System.Windows.Forms;
using System.Data;
using System.Data.OleDb;
using System.IO;


public class G8_Accuprobe
{

    private string Machine = "";
    DataLog dlog = new DataLog();
    /// <summary>
    /// Table mode set by the last "Test Result" line: 1 when the result contains "NOT", else 2. It
    /// is not reset between files, so a file without that line uses the previous file's value.
    /// </summary>
    int tbno = 0;
    /// <summary>
    /// Counts "Test and Analyte Result" headers in the current file. It is reset to 0 before each
    /// file, so mode 1 reads the first such section and mode 2 the second.
    /// </summary>
    int tindex = 0;
    /// <summary>
    /// Path of the file being read, kept in a field so the catch in Insert can log it and move it
    /// to the error folder.
    /// </summary>
    string flname = "";
    /// <summary>
    /// Suffixes by field index within a table row: field 1 gets "Ct", 2 "EndPt", 3 "Analyte
    /// Result", 4 "Probe Check Result"; slot 0 is never read because the column loop starts at 1.
    /// </summary>
    private string[] dtr = { "-", "Ct", "EndPt", "Analyte Result", "Probe Check Result" };
    string Destination = "";

    public void load()
    {
        try
        {

            Machine = Util.getApp("Machine");
            // Runs the whole file import once, synchronously, before the timer exists; Machine has
            // to be set by then.
            Insert();
            dlog.strPrefix = "LOAD";
            dlog.GeneralLog(DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss"));

            _timer = new System.Windows.Forms.Timer();
            // The Interval setter throws for values below 1, and load then ends in its catch with
            // the import already done but no timer running.
            _timer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            _timer.Start();

            _timer.Tick += new EventHandler(timer1_Tick);

        }
        catch (Exception)
        {
            // Only the word "Error" is logged; the exception itself is not recorded.
            DataLog dlog = new DataLog();
            dlog.strPrefix = "Error";
            dlog.GeneralLog("Error");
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
                // The first line holds the watermark datetime. An empty file makes lines[0] throw
                // into the catch; if INDEX.txt is absent, index stays "" and the file is not
                // created below.
                index = lines[0];
            }

            // Both sides go through Format$ as yyyy/mm/dd text, whose order is time order.
            string strQry = "SELECT Element5,IFCC,Barcode,datetime FROM MeasureData where Format$(datetime, 'yyyy/mm/dd hh:nn:ss')> Format$(?, 'yyyy/mm/dd hh:nn:ss')";
            OleDbDataAdapter da = new OleDbDataAdapter(strQry, Util_Oledb.GetOleDbCon());
            // OleDb binds parameters by position (the ?), so the name given here does not matter.
            da.SelectCommand.Parameters.AddWithValue("@index", index);
            DataTable dt = new DataTable();
            da.Fill(dt);
            if (dt.Rows.Count > 0)
            {
                dlog.strPrefix = "INDEXSTART";
                dlog.GeneralLog(dt.Rows[0][0].ToString() + "# #" + dt.Rows[0][1].ToString());

                // The new watermark is the datetime of the last row in the order the provider
                // returned them, since the query sets no ORDER BY.
                string newdatetime = dt.Rows[dt.Rows.Count - 1]["datetime"].ToString();
                if (System.IO.File.Exists(strFileName))
                {
                    // The watermark is saved before the records are inserted, so if obj.Insert
                    // throws later the next tick still starts after these rows.
                    System.IO.File.WriteAllLines(strFileName, new string[] { newdatetime.ToString() });

                }

                obj.Machine = Machine;
               DataLog log = new DataLog();
             

                // Each source row yields two records under the same LabNo; with Machine "G8" they
                // are "G8_HbA1c" from Element5 and "G8_IFCC" from IFCC.
                for (int i = 0; i < dt.Rows.Count; i++)
                {
   
                    obj.LabNo = dt.Rows[i]["Barcode"].ToString();
                    obj.Param = Machine+"_HbA1c";
                    obj.Reading = dt.Rows[i]["Element5"].ToString();
                    obj.AddRecord();

                    obj.Param = Machine + "_IFCC";
                    obj.Reading = dt.Rows[i]["IFCC"].ToString();
                    obj.AddRecord();
                }

            
            }

            

            // obj gathers the records of all rows so one Insert call writes them; nothing is
            // written when no row is newer than the watermark.
            if (obj.dtRecord.Rows.Count > 0)
            {
                obj.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog dlog = new DataLog();
            dlog.strPrefix = "ERROR";
            dlog.GeneralLog(ex.ToString());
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
            // AllDirectories also picks up .mdb files in subfolders, and all of them go to the one
            // Destination folder under their bare file name.
            string[] files = System.IO.Directory.GetFiles(path, "*.mdb", SearchOption.AllDirectories);
            for (int i = 0; i < files.Length; i++)
            {
                string templatePath = files[i];
                flname = templatePath;
                Destination = Util.getApp("Destination");
                tindex = 0;
                Destination = Path.Combine(Destination, Path.GetFileName(templatePath));
                // A file whose name already exists in Destination is skipped and left where it is,
                // so of two same-named files in different subfolders only the first is imported.
                if (File.Exists(templatePath) && !File.Exists(Destination))
                {
                    Mac_Observation obj = new Mac_Observation();
                   
                    obj.Machine = Machine;

                    if (File.Exists(templatePath))
                    {
                        objreader = new StreamReader(templatePath);

                        // Lines are matched by prefix and their value is the text after the first
                        // comma, trimmed; a matching line with no comma makes Split(',')[1] throw.
                        while (objreader.Peek() != -1)
                        {

                            string graphlines = objreader.ReadLine();

                            if (graphlines.StartsWith("Sample Type"))
                            {
                                obj.Param = Machine+"SampleType";
                                obj.Reading = graphlines.Split(',')[1].Trim();
                                obj.AddRecord();
                            }
                            else if (graphlines.StartsWith("Sample ID"))
                            {
                                string barColDetail = graphlines.Split(',')[1].Trim();
                                // LabNo is only stored here, so records added before the "Sample
                                // ID" line carry whatever LabNo obj held until then.
                                obj.LabNo = barColDetail;
                            }
                            else if (graphlines.StartsWith("Test Result"))
                            {
                                obj.Param = Machine+"_TestResult";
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

                            // Not an else-if: after a table is read, the later prefix checks still
                            // run on this same header line, which matches none of them.
                            if (graphlines.StartsWith("Test and Analyte Result"))
                            {
                                // The line right after the header is read and dropped, and tindex
                                // counts this header; a section that fits neither mode leaves its
                                // remaining lines to the outer loop.
                                string lines = objreader.ReadLine();
                                tindex = tindex + 1;
                                if (tbno==1 && tindex==1)
                                {
                             
                                    // Mode 1 uses the first section; one more line is skipped
                                    // before the eight data rows.
                                    lines = objreader.ReadLine();

                                    // Exactly eight rows are read. Row "Int Ctrl, 31.2, 450, POS"
                                    // gives "G8_IntCtrlCt"=31.2, "G8_IntCtrlEndPt"=450 and
                                    // "G8_IntCtrlAnalyte Result"=POS. A row with more than four
                                    // fields after the name indexes past dtr, and a file ending
                                    // early leaves lines null; both throw into the catch.
                                    for (int l = 0; l < 8; l++)
                                    {
                                        string Param = lines.Split(',')[0].Replace(" ", "").Trim();

                                        for (int k = 1; k < lines.Split(',').Length; k++)
                                        {

                                            string Reading = lines.Split(',')[k].Trim();
                                            
                                            obj.Param = Machine+"_"+Param+dtr[k];
                                            obj.Reading =Reading;
                                            obj.AddRecord();
                            
                                        }
                                        // After the eighth row this reads one more line, which is
                                        // dropped without going through the prefix checks.
                                        lines = objreader.ReadLine();
                                        

                                    }
                       
                                }

                                else if (tbno==2 && tindex==2)
                                {
                             
                                    // Mode 2 uses the second section; here the spaces are stripped
                                    // from the readings while the name keeps its inner spaces, so
                                    // "Int Ctrl" gives "G8_Int CtrlCt".
                                    lines = objreader.ReadLine();

                                    for (int l = 0; l < 8; l++)
                                    {
                                        string Param = lines.Split(',')[0].Trim();

                                        for (int k = 1; k < lines.Split(',').Length; k++)
                                        {

                                            string Reading = lines.Split(',')[k].Replace(" ","").Trim();

                                            obj.Param = Machine+"_"+Param + dtr[k];
                                            obj.Reading = Reading;
                                            obj.AddRecord();

                                        }
                                        lines = objreader.ReadLine();
                                     
                                    
                                    }
                       
                                }
                            
                            }

                            // Each of these metadata lines gives one record named Machine plus a
                            // fixed suffix, such as "G8_StartTime".
                            if (graphlines.StartsWith("Start Time"))
                            {
                                obj.Param =Machine+"_StartTime";
                                obj.Reading = graphlines.Split(',')[1].Trim();
                                obj.AddRecord();

                            }
                            else if (graphlines.StartsWith("End Time"))
                            {
                                obj.Param =Machine+"_EndTime";
                                obj.Reading = graphlines.Split(',')[1].Trim();
                                obj.AddRecord();

                            }
                            else if (graphlines.StartsWith("Reagent Lot ID"))
                            {
                                obj.Param =Machine+"_ReagentLOT";
                                obj.Reading = graphlines.Split(',')[1].Trim();
                                obj.AddRecord();

                            }
                            else if (graphlines.StartsWith("Expiration Date"))
                            {
                                obj.Param =Machine+"_ExpirationDate";
                                obj.Reading = graphlines.Split(',')[1].Trim();
                                obj.AddRecord();

                            }
                            else if (graphlines.StartsWith("Cartridge S/N"))
                            {
                                obj.Param =Machine+"_CartridgeSN";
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

                    // Moving the file to Destination is what marks it as imported; the exists
                    // check at the top then skips that name on later runs.
                    File.Move(templatePath,
                     Destination);

                    Destination = "";

                }
            }
        }
        catch (Exception ex)
        {

            // The catch is outside the for loop, so the first failure ends this scan and the
            // remaining files wait for the next call to Insert.
            DataLog dlog = new DataLog();
            // objreader is null if the failure happens before any file was opened, and then there
            // is nothing to close.
            if (objreader != null) objreader.Close();
            dlog.strPrefix = "fileName";
            dlog.GeneralLog(flname);

            string flpath = Util.getApp("ERRORFILE");
            flpath = Path.Combine(flpath, Path.GetFileName(flname));

            // The failing file keeps its name in the ERRORFILE folder. File.Move throws if that
            // name is already there, and the exception then leaves Insert; when called from load
            // it reaches load's catch.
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

    /// <summary>
    /// Created in load; each Tick calls getData.
    /// </summary>
    private System.Windows.Forms.Timer _timer;
    private System.Windows.Forms.Timer timer1;

    #endregion




}
