/*
 * Polls a folder for result files on a Windows Forms timer and stores the results they contain.
 * load starts the timer, and each tick calls getData. getData reads the folder settings again and
 * handles every file directly inside PathLocation. "P|" lines set the lab number, and "R|" lines
 * add a parameter and reading to the shared collector, which is inserted once per file. The file
 * is then copied to MoveLocation and deleted. When parsing or inserting fails, the error is logged
 * under "ISSUE" and the file stays, so the next tick reads it again.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.InteropServices;



public class HUMASTAR200
{
    string Machine = "";
    String LabNo = "";
    String Param = "";
    String Reading = "";
    String PathLocation = "";
    String MoveLocation = "";
    string Createpath = "";
    private int len = 0;
    /// <summary>
    /// Holds the number of files found by the latest getData call.
    /// </summary>
    public int FileCount = 0;
    BackgroundWorker bwWork = new BackgroundWorker();
    Mac_Observation objObservation = new Mac_Observation();

    public void load()
    {
        try
        { 
            Machine = Util.getApp("Machine");
     
                // A Windows Forms timer raises Tick on the thread that created it and needs that
                // thread's message loop running.
                _timer = new System.Windows.Forms.Timer();
                // SyncInterval is in milliseconds. A value below 1 makes the Interval setter
                // throw, which the catch logs and shows.
                _timer.Interval = Util.GetInt(Util.getApp("SyncInterval"));              
                _timer.Start();
                _timer.Tick += new System.EventHandler(timer1_Tick);
          

        }
        catch (Exception ex)
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "Error";
            dl.GeneralLog(ex.GetBaseException().ToString());

            GlobalData.DisplayDataReading(ex.GetBaseException().ToString());
        }
    }

    public System.Windows.Forms.Timer _timer;

    private void timer1_Tick(object sender, EventArgs e)
    {
         getData();
    }

  

    public void getData()
    {




        // The settings are read on every tick, not only in load.
        Machine = Util.getApp("Machine");
        PathLocation = Util.getApp("PathLocation");
        MoveLocation = Util.getApp("MoveLocation");

        System.Windows.Forms.Timer time = new System.Windows.Forms.Timer();
      
        time.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        time.Enabled = true;
        time.Start();

        DirectoryInfo dirInfo = new DirectoryInfo(PathLocation);

        System.IO.DirectoryInfo[] dirInfo1 = dirInfo.GetDirectories("*.*");

        // Only files directly in PathLocation are listed; subfolders are not searched.
        System.IO.FileInfo[] fileInfo1 = dirInfo.GetFiles();
        FileCount = fileInfo1.Length;
        for (int pos = 0; pos < FileCount; pos++)
        {




                // The folder path and file name are joined by plain concatenation, so PathLocation
                // needs a trailing separator; the same holds for MoveLocation below.
                System.IO.StreamReader sr1 = File.OpenText(PathLocation + fileInfo1[pos].Name);

                string result1 = sr1.ReadToEnd();
                sr1.Close();
                if (result1 != null)
                {
                    try
                    {


                        string data1 = result1.ToString();
                        // Quotes are removed before splitting on newlines, and the loop skips the
                        // piece after the last newline.
                        string[] line = data1.Replace("\"", "").Split('\n');
                        for (int i = 0; i < line.Length - 1; i++)
                        {
                            if (line[i].Trim().StartsWith("P|"))
                            {

                                // LabNo is a field, so it keeps its value until the next "P|"
                                // line, even across files. For "P|1||L55" it becomes "L55".
                                LabNo = line[i].Split('|')[3];

                            }
                            if (line[i].Trim().StartsWith("R|"))
                            {
                                Param = line[i].Split('|')[2];
                                // The reading is field 8, so an "R|" line needs at least nine
                                // fields. A shorter one throws, and the file is logged and left in
                                // place.
                                Reading = line[i].Split('|')[8];

                                if (Param != "" && Reading != "")
                                {

                                    objObservation.LabNo = LabNo;
                                    objObservation.Machine = Machine;
                                    objObservation.Param = Machine + "_" + Param;
                                    objObservation.Suffix = "";
                                    objObservation.Reading = Reading;
                                    // objObservation is the class field, reused for every file and
                                    // every tick.
                                    objObservation.AddRecord();
                                }

                            }

                        }
                        if (objObservation.dtRecord.Rows.Count > 0)
                        {
                            objObservation.Insert();
                        }

                        // The copy overwrites any file of the same name in MoveLocation before the
                        // source is deleted.
                        File.Copy(PathLocation + fileInfo1[pos].Name, MoveLocation + fileInfo1[pos].Name, true);
                        File.Delete(PathLocation + fileInfo1[pos].Name);
                    }
                    catch (Exception E)
                    {
                        DataLog dl = new DataLog();
                        dl.strPrefix = "ISSUE";
                        dl.GeneralLog((E.InnerException ?? E).ToString());
                    }

                }




        }





    }

}
