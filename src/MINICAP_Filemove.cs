/*
 * Polls a folder for .DAT result files, stores their readings, moves each file to a backup folder,
 * and writes pending orders as import lines. load starts a timer on the SyncInterval setting and
 * runs the BackgroundWorker once straight away. Each tick restarts the worker only when it is
 * idle, so ProcessData and ordermsg do not run twice at once. ProcessData parses fixed-column
 * lines into one Mac_Observation per file. ordermsg picks one unsent batch from mac_batch_list,
 * logs one line per test and marks those rows sent.
 */
using DataServer;
using System;
using System.Data;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using System.IO;
using System.IO.Ports;
using System.Timers;
using System.ComponentModel;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

public class MINICAP_Filemove
{
    FileInfo objFI;
    public string Machine = "";
    public string labno = "";
    public string Param = "";
    public string Reading = "";
    public void load()
    {
        Machine = Util.getApp("Machine");
        System.Timers.Timer theTimer = new System.Timers.Timer();

        theTimer.Interval = (double)Util.GetInt(Util.getApp("SyncInterval"));
        theTimer.Elapsed += new ElapsedEventHandler(time_Elapsed);
        theTimer.Enabled = true;
        theTimer.Start();

        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
        bwWork.RunWorkerAsync();
       
    }

    BackgroundWorker bwWork = new BackgroundWorker();
    void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
        ProcessData();
        ordermsg();
    }


    public void ordermsg()
    {
        string strsample = "";
        DataTable dt;
        OrderPath DL = new OrderPath();
        StringBuilder sb1 = new StringBuilder();
        string assay ="";

        StringBuilder sb = new StringBuilder();
        // One unsent row for this machine is read only to learn its MacNo. The second query then
        // loads every row with that MacNo, so a whole batch goes out together. If the first query
        // returns nothing, dt stays empty and nothing below runs.
        sb.Append(" SELECT Labno,macNo,Assayno FROM mac_batch_list WHERE machine_ID='" + MySqlHelper.EscapeString(Util.getApp("Machine") ?? "") + "'and issent='0'  LIMIT 1 ");
        dt = Util_local.getDT(sb.ToString());
        sb = new StringBuilder();
        if (dt.Rows.Count > 0)
        {
            sb.Append("SELECT * FROM mac_batch_list WHERE machine_id=(select machineid from mac_machinemaster where machineName='" + MySqlHelper.EscapeString(Util.getApp("Machine") ?? "") + "')   ");
            sb.Append("  and macNo='" + MySqlHelper.EscapeString(dt.Rows[0]["MacNo"].ToString()) + "'  ");
            dt = Util_local.getDT(sb.ToString());  
        }

        if (dt.Rows.Count > 0)
        {
           
            string macno = dt.Rows[0]["MacNo"].ToString();
            assay = dt.Rows[0]["LabNo"].ToString().PadLeft(15, ' '); 

            sb = new StringBuilder();
            for(int i =0;i <dt.Rows.Count;i++)
            {
                string testno1 = dt.Rows[i]["assayno"].ToString();
                  // One tab-separated line per test, with MacNo and assay number padded to 16
                  // characters, e.g. MacNo "123" becomes "123" followed by 13 spaces.
                  strsample = "N\tSER\t" + macno.PadRight(16) + "\t" + testno1.ToString().PadRight(16) + "\tT15";
                    DL.strPrefix1 = "import";
                    DL.GeneralLog(strsample.ToString());
            }
            
            for (int i = 0; i < dt.Rows.Count; i++)
            {

                // assay holds the first row's LabNo left-padded to 15 characters, so Trim restores
                // it; each row is then marked through its own labObservation_ID.
                string strsql = "update mac_batch_list set isSent=1,dtSent=now() where labno='" + MySqlHelper.EscapeString(assay.Trim()) + "' and labObservation_ID='" + MySqlHelper.EscapeString(dt.Rows[i]["labObservation_ID"].ToString()) + "' and Machine_ID='" + MySqlHelper.EscapeString(Machine ?? "") + "'";
                Util_local.exeQuery(strsql);
            }
        }
    }

    private void ProcessData()
    {
        string[] DAT_Files = System.IO.Directory.GetFiles(Util.getApp("Data_Path"), "*.DAT");
        foreach (string file in DAT_Files)
        {
            try
            {
                objFI = new FileInfo(file);
                string[] lines = System.IO.File.ReadAllLines(file);
                Mac_Observation objMac = new Mac_Observation();

                foreach (string stringLine in lines)
                {
                    // The lab number is columns 5 to 19 and the result block is columns 266 to
                    // 477. A line shorter than 478 characters throws, which sends the whole file
                    // to the catch below.
                    labno = stringLine.Substring(05, 15).Trim();
                    objMac.LabNo = labno;
                    string val = stringLine.Substring(266, 212);

                    int ParamLength = 10;
                    int ReadingLength = 5;

                    string Param = val.Substring(0, 100);
                    string Reading = val.Substring(100, 100);

                    // The block's first 100 characters hold ten 10-character test codes and the
                    // next 100 hold 5-character readings, so pass k pairs code k with reading k,
                    // e.g. "0012 " becomes "12". Reading stays longer than 10 characters through
                    // all ten passes (100 down to 55), so only its first 50 characters are used.
                    while (Param.Length >= ParamLength)
                    {
                        if (Param.Length >= ParamLength)
                        {
                            string sParam = Param.Substring(0, ParamLength);
                            Param = Param.Substring(ParamLength);
                            objMac.Param = Machine + "_" + sParam.Trim();
                            objMac.Machine = Machine;
                        }
                        if (Reading.Length > ParamLength)
                        {
                            string sReading = Reading.Substring(0, ReadingLength).Trim().TrimStart(new Char[] { '0' });
                            Reading = Reading.Substring(ReadingLength);
                            objMac.Reading = sReading.Trim();
                        }
                        objMac.AddRecord();
                    }
                }
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                }

                // An existing backup file with the same name is deleted first so File.Move does
                // not fail on it.
                string newPath = Util.getApp("Data_Path_BK") + "/" + objFI.Name;
                if (File.Exists(newPath))
                    File.Delete(newPath);

                File.Move(file, newPath);
            }
            catch (Exception Ex)
            {
                DataLog dl = new DataLog();
                dl.strPrefix = "Error";
                dl.GeneralLog(Ex.GetBaseException().ToString());

                // After a failure the file, if still present, is moved to the backup folder
                // anyway, so it is not read again on the next tick. Rows of a file that fails
                // while parsing are not stored.
                if (File.Exists(file))
                    File.Move(file, Util.getApp("Data_Path_BK") + "/" + objFI.Name);
            }
        }
    }

    private void time_Elapsed(object sender, ElapsedEventArgs e)
    {
        if (!bwWork.IsBusy) bwWork.RunWorkerAsync();
    }
}
