/*
 * Polls Data_Path and its subfolders on a WinForms timer for .csv result exports. A file whose
 * name is not yet in Data_Path_BK is read line by line into one Mac_Observation; labelled lines
 * map to fixed parameter names, and one "Analyte Result" table is read as an eight-row block.
 * After the rows are inserted, the file moves to the backup folder. Any exception ends the current
 * scan and moves the file being read to ERRORFILE.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using System.IO;

    public class GENEXPERT_EXCEL
{
        private Timer _timer;

        Timer timer1;
        StreamReader objreader;
        string Machine = "";
        DataLog dlog = new DataLog();
        int tbno = 0;
        int tindex = 0;
        string flname = "";
        /// <summary>
        /// Column suffixes indexed by CSV column. Index 0 holds a dash and is never used, because
        /// column 0 holds the row name; column 1 gets "Ct".
        /// </summary>
        string[] dtr = new string[5] { "-", "Ct","EndPt","Analyte Result","Probe Check Result"};
        String Destination = "";
        

        public void load()
        {
            try
            {
                Machine = Util.getApp("Machine");
                dlog.strPrefix = "LOAD";
                dlog.GeneralLog(DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss"));
                // A WinForms timer ticks on the UI thread, so each scan runs there. The interval
                // is SyncInterval in milliseconds.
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
                    // Kept in a field so the catch block knows which file to log and move.
                    flname = filename;

                     Destination = Util.getApp("Data_Path_BK");
                    tindex = 0;
                     Destination = System.IO.Path.Combine(Destination, System.IO.Path.GetFileName(filename));

                    // A file whose name already exists in the backup folder is skipped and stays
                    // where it is.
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

                            

                                if (resultData.StartsWith("Sample Type"))
                                {
                                    // This parameter name is Machine followed by SampleType, with
                                    // no underscore.
                                    addObj.Param = Machine + "SampleType";
                                    addObj.Reading = resultData.Split(',')[1].Trim();
                                    addObj.AddRecord();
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

                                    // A result containing "NOT" selects the first Analyte Result
                                    // table (tbno 1); any other result selects the second (tbno
                                    // 2).
                                    if (resData.Contains("NOT"))
                                        tbno = 1;
                                    else
                                        tbno = 2;
               
                                    addObj.Reading = resData;
                                    addObj.AddRecord();
                                }
                                // tindex counts Analyte Result headers in the file. A block is
                                // read only when it matches tbno, so tbno 2 skips the first table
                                // and reads the second.
                                if (resultData.StartsWith("Analyte Result"))
                                {
                                    string line = objreader.ReadLine();
                                    tindex =  tindex + 1;

                                    if ( tbno == 1 && tindex == 1)
                                    {
                                        // Two lines after the header are consumed before the
                                        // block: one at the header step and one here. Then eight
                                        // data rows follow.
                                        line = objreader.ReadLine();
                                        for (int iLine = 0; iLine < 8;iLine++)
                                        {

                                            // This variant removes spaces from the row name. The
                                            // tbno 2 variant removes them from the values instead.
                                            string cata = line.Split(',')[0].Replace(" ","").Trim();

                                            for(int cc = 1; cc<line.Split(',').Length;cc++)
                                            {
                                                string data = line.Split(',')[cc].Trim();

                                                // A row "X,25.1,3" adds X + "Ct" = 25.1 and X +
                                                // "EndPt" = 3. A row with more than five columns
                                                // runs past dtr and throws, which sends the file to
                                                // ERRORFILE.
                                                addObj.Param = Machine + "_" + cata + dtr[cc];
                                                addObj.Reading = data;
                                                addObj.AddRecord();
                                            }
                                            // If fewer than eight rows remain, ReadLine returns
                                            // null and the next Split throws.
                                            line = objreader.ReadLine();


                                        }


                                    }
                                    else if (tbno == 2 && tindex == 2)
                                    {
                                        line = objreader.ReadLine();

                                        for (int iLine =0; iLine < 8; iLine++)
                                        {

                                            string cata = line.Split(',')[0].Trim();

                                            for(int cc = 1; cc < line.Split(',').Length;cc++)
                                            {

                                                string data = line.Split(',')[cc].Replace(" ", "").Trim();

                                                addObj.Param = Machine + "_" + cata + dtr[cc];
                                                addObj.Reading = data;
                                                addObj.AddRecord();
                                            }
                                            line = objreader.ReadLine();
                                        }
                                    }

                                }

                                 if (resultData.StartsWith("Start Time"))
                                {
                                    addObj.Param = Machine + "_StartTime";
                                    addObj.Reading = resultData.Split(',')[1].Trim();
                                    addObj.AddRecord();
                                }
                                else if (resultData.StartsWith("End Time"))
                                {
                                    addObj.Param =Machine + "_EndTime";
                                    addObj.Reading = resultData.Split(',')[1].Trim();
                                    addObj.AddRecord();
                                }
                                else if (resultData.StartsWith("Reagent Lot ID"))
                                {
                                    addObj.Param = Machine + "_ReagentLOT";
                                    addObj.Reading = resultData.Split(',')[1].Trim();
                                    addObj.AddRecord();
                                }
                                else if (resultData.StartsWith("Expiration Date"))
                                {
                                    addObj.Param = Machine + "_ExpirationDate";
                                    addObj.Reading = resultData.Split(',')[1].Trim();
                                    addObj.AddRecord();
                                }
                                else if (resultData.StartsWith("Cartridge S/N"))
                                {
                                    addObj.Param = Machine + "_CartridgeSN";
                                    addObj.Reading = resultData.Split(',')[1].Trim();
                                    addObj.AddRecord();
                                }
                               
                            }

                            // All rows for the file are written in one call, and the reader is
                            // closed here only when rows exist.
                            if (addObj.dtRecord.Rows.Count > 0)
                            {
                                addObj.Insert();
                                objreader.Close();

                            }

                   }
                       // The file moves to backup, and that name excludes it from later scans.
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
                    // The failing file moves to ERRORFILE under its own name, so it is not
                    // retried.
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
