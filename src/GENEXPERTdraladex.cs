/*
 * Uses the same timer-driven CSV scan and backup/error moves as the Excel variant. For each file,
 * only the Test Result reading is stored under the sample id; any text from "IU/mL" onward is cut
 * off. load runs one scan immediately before starting the timer.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using System.IO;

    public class GENEXPERTdraladex
    {
        private Timer _timer;

        Timer timer1;
        string Machine = "";
        DataLog dlog = new DataLog();
        int tbno = 0;
        int tindex = 0;
        string flname = "";
        string[] dtr  = new string[5] { "-", "Ct","EndPt","Analyte Result","Probe Check Result"};
        String Destination = "";
        StreamReader objreader;

        public void load()
        {
            try
            {
                Machine = Util.getApp("Machine");
            
                dlog.strPrefix = "LOAD";
                // Scans once at startup, so waiting files are handled without waiting for the
                // first tick.
                Insert();
                dlog.GeneralLog(DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss"));
                _timer = new Timer();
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

            
            string foldername = Util.getApp("Data_Path");

            try
            {

                string[] Feeds = Directory.GetFiles(foldername, "*.csv", SearchOption.AllDirectories);


                for (int i = 0; i < Feeds.Length; i++)
                {
                    string filename = Feeds[i];
                    
                    flname = filename;
                    
                    
                    Destination = Util.getApp("Data_Path_BK");


                    tindex = 0;
                    Destination = System.IO.Path.Combine(Destination, System.IO.Path.GetFileName(filename));

                    if (System.IO.File.Exists(filename) && !System.IO.File.Exists(Destination))
                    {
                        Mac_Observation addObj = new Mac_Observation();
                       


                        addObj.Machine = Machine;
                       
                        if (File.Exists(filename))
                        {
                            objreader = new StreamReader(filename);

                            while (objreader.Peek() != -1)
                            {

                                string resultData = objreader.ReadLine();



                                // Only sets Param, which the Test Result branch overwrites, so no
                                // sample-type row is stored.
                                if (resultData.StartsWith("Sample Type"))
                                {
                                    addObj.Param = Machine + "SampleType";
                                  
                                }
                                else if (resultData.StartsWith("Sample ID,"))
                                {
                                    string resData = resultData.Split(',')[1].Trim();
                                    addObj.LabNo = resData;

                                }
                                else if (resultData.StartsWith("Test Result"))
                                {
                                    addObj.Param = Machine + "_TestResult";
                                    string resData = resultData.Split(',')[1].Trim();
                                    if (resData.Contains("IU/mL") )
                                    {
                                        // Keeps the text before the first "IU/mL"; "250 IU/mL"
                                        // becomes "250 " with its trailing space.
                                        resData = System.Text.RegularExpressions.Regex.Split(resData, "IU/mL")[0];
                                    }

                                    if (resData.Contains("NOT"))
                                        tbno = 1;
                                    else
                                        tbno = 2;




                                    addObj.Reading = resData;
                                    addObj.AddRecord();
                                }

                            }

                            // The single Test Result row is written, and the reader is closed only
                            // when a row exists.
                            if (addObj.dtRecord.Rows.Count > 0)
                            {
                                addObj.Insert();
                                objreader.Close();

                            }


                  
                   }

                      // The file moves to the backup path; on failure the catch block moves it to
                      // ERRORFILE instead.
                      System.IO.File.Move(filename, Destination);
                      Destination = String.Empty;
                }
                }
            }
                catch (Exception ex)
            {
                    DataLog dl = new DataLog();
                    if (objreader != null)
                        objreader.Close();
                    dl.strPrefix = "fileName";
                    dl.GeneralLog(flname);

                    string sErrorFile = Util.getApp("ERRORFILE");
                    sErrorFile = Path.Combine(sErrorFile, Path.GetFileName(flname));
                    if (System.IO.File.Exists(flname))
                        System.IO.File.Move(flname, sErrorFile);



                    dl.strPrefix = "ERRORInsert";
                    dl.GeneralLog(ex.ToString());
                    Destination = String.Empty;
                    flname = String.Empty;
                
           
            }

        }

        
        void timer1_Tick(object sender, EventArgs e)
        {
            Insert();
        }
    


    }
