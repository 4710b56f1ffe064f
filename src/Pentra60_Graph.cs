/*
 * Polls an OLE DB source on a Windows Forms timer and passes new analyzer rows on to the host
 * database. On each tick, getData reads two saved keys from text files in the application folder.
 * It selects the graph rows and the result rows whose keys are greater than those saved keys.
 * After each row it rewrites the matching file with that row's key, so the next tick starts after
 * the last row handled. Graph rows are registered through a stored procedure and their image files
 * are copied into a dated folder. Result rows are gathered into one Mac_Observation and written
 * together by a single Insert.
 */
using DataServer;
using System;
using System.Linq;
using System.Text;
using System.Data.OleDb;
using System.Data;
using System.IO;
public class Pentra60_Graph
{
    OleDbConnection con = new OleDbConnection();
   private   System.Windows.Forms.Timer _timer;
   string Machine = "", Param = "", Reading = "", barcode = "", lastbarcode = "";
   int len = 0;
   /// <summary>
   /// Used only to log a missing key file; the graph and result logs use their own DataLog
   /// instances.
   /// </summary>
   DataLog dlog = new DataLog();
    public void load()
    {
        try
        {
            Machine = Util.getApp("Machine");
            _timer = new System.Windows.Forms.Timer();
            // SyncInterval is read as the timer period in milliseconds. Tick runs on the form's
            // message loop, so one getData call finishes before the next tick is handled.
            _timer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            _timer.Start();
            _timer.Tick += new EventHandler(timer1_Tick);
        }
        catch (Exception ex)
        {
            new DataLog() { strPrefix = "Error" }.GeneralLog(ex.GetBaseException().ToString());
            GlobalData.DisplayDataReading(ex.GetBaseException().ToString());
        }
    }
    private void timer1_Tick(object sender, EventArgs e)
    {
        getData();
    }
    public void getData()
    {
        try
        {
        Mac_Observation objObs = new Mac_Observation();
        objObs.Machine = Machine;
        DataLog dd = new DataLog();
        string fileformat=Util.getApp("file");
        string str = "";
        // Only the first line of this file is used, as the last InterLinkGraphsPK already
        // processed.
        string path = AppDomain.CurrentDomain.BaseDirectory + "InterLinkGraphsPK.txt";
        if (File.Exists(path))
        {
            string[] sys1 = File.ReadAllLines(path);
           str = sys1[0];
        }
        else
       {
            dlog.GeneralLog("InterLinkGraphsPK File Not Found");
            GlobalData.DisplayDataReading("InterLinkGraphsPK File Not Found, Help : File Name should be InterLinkGraphsPK.txt");
        }
        // A missing file or a blank first line falls back to key 1, so rows from key 2 upward are
        // fetched.
        if (str.Trim() == "")
        {
            str = "1";
        }
        GlobalData.DisplayData("Last InterLinkGraphsPK:" + str);

        string lastPK2="";
        // This file holds the result-side key in the same way: first line only, and 1 when it is
        // blank or absent.
        string path2 = AppDomain.CurrentDomain.BaseDirectory + "InterLinkResultDetailsPK.txt";
        if (File.Exists(path2))
        {
            string[] sys2 = File.ReadAllLines(path2);
            lastPK2 = sys2[0];
        }
        else
        {
            dlog.GeneralLog("InterLinkResultDetailsPK File Not Found");
            GlobalData.DisplayDataReading("InterLinkResultDetailsPK File Not Found, Help : File Name should be InterLinkResultDetailsPK.txt");
        }
        if (lastPK2.Trim() == "")
        {
            lastPK2 = "1";
        }
        GlobalData.DisplayData("Last InterLinkResultDetailsPK:" + lastPK2);
            long lastGraphPK;
            // TryParse leaves lastGraphPK at 0 when the saved text is not numeric, and the query
            // then returns every row with a key above 0.
            long.TryParse(Util.GetString(str).Trim(), out lastGraphPK);
            string sql="select SampleNo,AnalyzerGraphParameter,GraphFileName,InterLinkGraphsPK from InterLinkGraphs where  InterLinkGraphsPK>"+lastGraphPK;
            DataTable dt = Util_Oledb.getDT(sql);
            DataLog objTest = new DataLog();
            if (dt.Rows.Count > 0)
            {
                // The destination is TargetFolder, then today's date as yyyyMMdd, then a doubled
                // backslash. Every copied file goes into the folder for the day it is polled, and
                // that folder is created on first use in the loop.
                string dfilePath = Util.getApp("TargetFolder") + "\\" + DateTime.Now.ToString("yyyyMMdd") + "\\\\";


                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    string LabNo;
                    // A seven-character SampleNo gets a leading zero, so 1234567 becomes 01234567.
                    // Values of any other length pass through unchanged.
                    if (dt.Rows[i][0].ToString().Length == 7)
                        LabNo = "0" + dt.Rows[i][0].ToString();
                    else
                        LabNo = dt.Rows[i][0].ToString();
                    string AnalyzerGraphParameter = dt.Rows[i][1].ToString();
                    string GraphFileName = dt.Rows[i][2].ToString();

                    if (!Directory.Exists(dfilePath))
                        Directory.CreateDirectory(dfilePath);

                    // Single quotes are doubled because these values are joined straight into the
                    // SQL text. The stored path is the same destination that the copy below writes
                    // to.
                    string sqlLabNo = LabNo.Replace("'", "''");
                    string sqlParameter = AnalyzerGraphParameter.Replace("'", "''");
                    string sQuery = "call insert_mac_graph('" + sqlLabNo + "','" + Util.getApp("Machine").Replace("'", "''") + "','" + sqlParameter + "','" + GraphFileName.Replace("'", "''") + "','" + dfilePath.Replace("'", "''") + sqlLabNo + "_" + sqlParameter + ".BMP')";
                     Util.exeQuery(sQuery);
                     dd.strPrefix = "GraphResult";
                     dd.GeneralLog("LabNo:"+LabNo+",GraphName:"+AnalyzerGraphParameter+",GraphFromLocation:"+GraphFileName.Replace("\\","~")+",GraphToLocation:"+dfilePath.Replace("\\\\","~")+LabNo+"_"+AnalyzerGraphParameter+".BMP");
                     GlobalData.DisplayData("LabNo:" + LabNo + ",GraphName:" + AnalyzerGraphParameter );

                     try
                     {
              // The copy overwrites any existing file of the same name. A copy failure is only
              // displayed and does not stop the key update that follows.
              System.IO.File.Copy(GraphFileName, dfilePath + LabNo + "_" + AnalyzerGraphParameter + ".BMP", true);
                     }
                     catch (Exception ex) { GlobalData.DisplayDataReading("Error Copy Graph :" + ex.Message.ToString()); }

                    string[] lst = new string[] { dt.Rows[i][3].ToString() };
                    // The key is written after every row, so an exception earlier in this
                    // iteration leaves the file at the previous row and that row is fetched again
                    // on the next tick.
                    System.IO.File.WriteAllLines(path, lst);
                    lst[0] = "";
                }
            }
            long lastResultPK;
            long.TryParse(lastPK2.Trim(), out lastResultPK);
            string sql2 = "select SampleNo,AnalyzerTestParameter,ResultValue,InterLinkResultDetailsPK from InterLinkResultDetails where InterLinkResultDetailsPK>" + lastResultPK;
            DataTable dt2 = Util_Oledb.getDT(sql2);
            if (dt2.Rows.Count > 0)
            {
                for (int i = 0; i < dt2.Rows.Count; i++)
                {
                    // The lab number gets the same seven-to-eight padding as the graph rows.
                    if (dt2.Rows[i][0].ToString().Length == 7)
                        objObs.LabNo = "0" + dt2.Rows[i][0].ToString();
                    else
                        objObs.LabNo = dt2.Rows[i][0].ToString();
                    objObs.Machine = Machine;
                    // The parameter name is prefixed with the machine name, so test WBC on machine
                    // M1 is stored as M1_WBC.
                    objObs.Param = Machine+"_"+dt2.Rows[i][1].ToString();
                    objObs.Suffix = "";
                    objObs.Reading = dt2.Rows[i][2].ToString();
                    // One observation object is reused for every row: its fields are overwritten
                    // and AddRecord is called each time, and the rows gathered in dtRecord are
                    // sent by the Insert after the loop.
                    objObs.AddRecord();
                    GlobalData.DisplayData("LabNo :"+dt2.Rows[i][0].ToString()+",Param :"+dt2.Rows[i][1].ToString()+",Reading :"+dt2.Rows[i][2].ToString());
                    string[] lst2 = new string[] { dt2.Rows[i][3].ToString() };
                    // The result key is advanced row by row, before the batched Insert below runs.
                    File.WriteAllLines(path2, lst2);
                    lst2[0] = "";
                   
                }
                if (objObs.dtRecord.Rows.Count > 0)
                {
                    objObs.Insert();
                }
            }
        }
        catch (Exception eee)
        {
            // The full exception text goes to the Error log; only the message is shown on screen.
            new DataLog() { strPrefix = "Error" }.GeneralLog(eee.ToString());
            GlobalData.DisplayDataReading(eee.Message.ToString());
        }
    }
}
