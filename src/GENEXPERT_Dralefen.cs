/*
 * Imports instrument CSV exports on a Windows Forms timer. Each tick, Insert scans the configured
 * folder and its subfolders for .csv files whose name is not yet in the Destination folder. It
 * reads each file line by line, turning labelled lines and one analyte table into observations
 * under the file's Sample ID. It then saves them and moves the file to Destination. Any exception
 * stops the scan for that tick and moves the file in progress to the ERRORFILE folder.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.IO;

public class GENEXPERT_Dralefen
{

    System.Windows.Forms.Timer _timer;

    System.Windows.Forms.Timer timer1;
	string Machine="";
     
	DataLog dlog=new DataLog();

    System.IO.StreamReader objreader;
	int tbno=0;
	int tindex=0;
	string flname="";
	/// <summary>
	/// Column suffixes by position: column j of an analyte row is named with dtr[j], so index 0 is
	/// unused and a row with more than five columns throws.
	/// </summary>
	string[] dtr={"-","Ct","EndPt","Analyte Result","Probe Check Result"};
    string Destination = "";
    public void load()
    {
        try
        {
            Machine = Util.getApp("Machine");
            dlog.strPrefix="LOAD";
			dlog.GeneralLog(DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss"));
            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            _timer.Start();
            _timer.Tick += new EventHandler(timer1_Tick);
        }
        catch (Exception ex)
        {
			new DataLog() { strPrefix = "ErrorLoad" }.GeneralLog(ex.ToString());
        }
    }

    public void Insert()
    {
        String file = Util.getApp("file");
        try
        {
            // Subfolders are searched too; a file whose name already exists in Destination is left
            // in place and found again on every tick.
            string[] filePaths = Directory.GetFiles(file, "*.csv", SearchOption.AllDirectories);

            for (int itr = 0; itr < filePaths.Length; itr++)
            {


                string fileName = filePaths[itr];
                flname = fileName;

                Destination = Util.getApp("Destination");
                tindex = 0;
                // The target keeps the file name, so two source files with the same name in
                // different subfolders map to one target.
                Destination = Path.Combine(Destination, Path.GetFileName(fileName));

                if (File.Exists(fileName) && !File.Exists(Destination))
                {
                    Mac_Observation obj = new Mac_Observation();
                    obj.Machine = Machine;
                    if (File.Exists(fileName))
                    {
                        objreader = new System.IO.StreamReader(fileName);
                        while (objreader.Peek() != -1)
                        {

                            string tdata = objreader.ReadLine();
                            // Each labelled line takes its value from the second comma field,
                            // trimmed.
                            if (tdata.StartsWith("Sample Type"))
                            {
                                obj.Param = Machine + "SampleType";
                                obj.Reading = tdata.Split(',')[1].Trim();
                                obj.AddRecord();
                            }
                            else if (tdata.StartsWith("Sample ID,"))
                            {
                                string Labno = tdata.Split(',')[1].Trim();
                                obj.LabNo = Labno;
                            }
                            else if (tdata.StartsWith("Test Result"))
                            {
                                obj.Param = Machine + "_TestResult";

                                string reading = tdata.Split(',')[1].Trim();

                                // tbno chooses which analyte table is read: 1 when the result text
                                // contains "NOT", otherwise 2.
                                if (reading.Contains("NOT"))
                                {
                                    tbno = 1;
                                }
                                else
                                {
                                    tbno = 2;
                                }

                                obj.Reading = reading;
                                obj.AddRecord();
                            }

                            // tindex counts "Analyte Result" headings in the current file; only
                            // the first is read when tbno is 1, only the second when it is 2.
                            if (tdata.StartsWith("Analyte Result"))
                            {
                                // The line right after the heading is read here and, for the
                                // chosen table, replaced before use, so it is skipped.
                                string rowData = objreader.ReadLine();
                                tindex++;
                                if (tbno == 1 && tindex == 1)
                                {
                                    rowData = objreader.ReadLine();

                                    // Reads exactly eight rows; if the file ends sooner, ReadLine
                                    // returns null and the Split throws, sending the file to the
                                    // error folder.
                                    for (int i = 0; i < 8; i++)
                                    {
                                        // Spaces are removed from the row label here and from the
                                        // values in the tbno 2 table; "Probe D,25.3,120" gives
                                        // "_ProbeDCt" = 25.3 and "_ProbeDEndPt" = 120.
                                        string type = rowData.Split(',')[0].Replace(" ", "").Trim();
                                        for (int j = 1; j < rowData.Split(',').Length; j++)
                                        {
                                            string value = rowData.Split(',')[j].Trim();
                                            obj.Param = Machine + "_" + type + dtr[j];
                                            obj.Reading = value;
                                            obj.AddRecord();
                                        }
                                        // The line read after the eighth row is not examined by
                                        // the outer loop.
                                        rowData = objreader.ReadLine();
                                    }
                                }
                                else if (tbno == 2 && tindex == 2)
                                {
                                    rowData = objreader.ReadLine();

                                    for (int i = 0; i < 8; i++)
                                    {
                                        string type = rowData.Split(',')[0].Trim();
                                        for (int j = 1; j < rowData.Split(',').Length; j++)
                                        {
                                            string value = rowData.Split(',')[j].Replace(" ", "").Trim();
                                            obj.Param = Machine + "_" + type + dtr[j];
                                            obj.Reading = value;
                                            obj.AddRecord();
                                        }
                                        rowData = objreader.ReadLine();
                                    }
                                }
                            }
                            if (tdata.StartsWith("Start Time"))
                            {
                                obj.Param = Machine + "_StartTime";
                                obj.Reading = tdata.Split(',')[1].Trim();
                                obj.AddRecord();
                            }
                            else if (tdata.StartsWith("End Time"))
                            {
                                obj.Param = Machine + "_EndTime";
                                obj.Reading = tdata.Split(',')[1].Trim();
                                obj.AddRecord();
                            }
                            else if (tdata.StartsWith("Reagent Lot ID"))
                            {
                                obj.Param = Machine + "_ReagentLOT";
                                obj.Reading = tdata.Split(',')[1].Trim();
                                obj.AddRecord();
                            }
                            else if (tdata.StartsWith("Expiration Date"))
                            {
                                obj.Param = Machine + "_ExpirationDate";
                                obj.Reading = tdata.Split(',')[1].Trim();
                                obj.AddRecord();
                            }
                            else if (tdata.StartsWith("Cartridge S/N"))
                            {
                                obj.Param = Machine + "_CartridgeSN";
                                obj.Reading = tdata.Split(',')[1].Trim();
                                obj.AddRecord();
                            }
                        }

                        if (obj.dtRecord.Rows.Count > 0)
                        {
                            obj.Insert();
                            objreader.Close();
                        }
                    }
                    // Moving the file to Destination marks it as done, so later scans skip it.
                    File.Move(fileName, Destination);
                    Destination = "";
                }



            }


        }
        catch (Exception ex)
        {
            DataLog dlp = new DataLog();
            // If the exception happened before any file was opened, objreader is null and there
            // is nothing to close.
            if (objreader != null) objreader.Close();
            // The failing file's path is logged before it is moved, then the exception text.
            dlp.strPrefix = "fileName";
            dlp.GeneralLog(flname);
            String failedFile = Util.getApp("ERRORFILE");

            failedFile = Path.Combine(failedFile, Path.GetFileName(flname));

            // Later files in the list are not processed until the next tick.
            if (File.Exists(flname)) File.Move(flname, failedFile);


            dlp.strPrefix = "ERRORInsert";
            dlp.GeneralLog(ex.ToString());
            Destination = "";

            flname = "";

        }
    }

    private void timer1_Tick(object sender, EventArgs e)
    {
        Insert();
    }
}
