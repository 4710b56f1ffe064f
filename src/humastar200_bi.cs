/*
 * Runs two jobs on a background worker: ProcessData imports result files, then MYDATA builds an
 * order message for one pending lab number. load starts the worker once immediately, and the
 * System.Timers timer restarts it on each tick unless a run is still busy. ProcessData parses
 * every "*.astm" file in Data_Path, inserts its results and moves the file to Data_Path_BK. MYDATA
 * reads unsent rows for this machine from mac_batch_list and builds header, patient, comment,
 * order and terminator lines. It passes that text to DataLogA15.GeneralLog, then marks the rows as
 * sent.
 */
using DataServer;
using System;
using System.IO;
using System.Windows.Forms;
using System.Data;
using System.ComponentModel;
using System.Text;
using System.Runtime.InteropServices;
using MySql.Data.MySqlClient;

public class HUMASTAR200_Bi
{
    string Machine = "";
    /// <summary>
    /// All work runs through this one worker, and its IsBusy check keeps runs from overlapping.
    /// </summary>
    BackgroundWorker bwWork = new BackgroundWorker();
	public void load()
    {
        Machine = Util.getApp("Machine");
        System.Timers.Timer time = new System.Timers.Timer();
        time.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        time.Elapsed += new System.Timers.ElapsedEventHandler(time_Elapsed);
        time.Enabled = true;
        
        time.Start();
        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
        // The first run starts at once instead of waiting for the first interval.
        bwWork.RunWorkerAsync();
    }

    private void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {

       
        // Files are imported before the order message is built, within the same run.
        ProcessData();
        MYDATA();
    }
    public void MYDATA()
    {
        string insertoption = "";
        DataTable dtSender = new DataTable();
        DataLogA15 logs = new DataLogA15();
        StringBuilder holder = new StringBuilder();
        string lab = "";

        StringBuilder query1 = new StringBuilder();
        // Unsent rows are grouped by lab number, and only the first group is used, so each run
        // handles at most one lab number. Values are passed through MySqlHelper.EscapeString
        // before being placed inside the quotes.
        query1.Append("SELECT labno FROM mac_batch_list WHERE machine_ID='" + MySqlHelper.EscapeString(Util.getApp("Machine")) + "'and issent='0' GROUP BY labno");
        dtSender = Util_local.getDT(query1.ToString());
        query1 = new StringBuilder();

        if (dtSender.Rows.Count > 0)
        {
            query1.Append("SELECT Labno,macNo,Assayno,labObservation_ID FROM mac_batch_list WHERE");
            query1.Append(" labno='" + MySqlHelper.EscapeString(dtSender.Rows[0]["LabNo"].ToString()) + "'  ");
            query1.Append(" AND machine_ID='" + MySqlHelper.EscapeString(Util.getApp("Machine")) + "'and issent='0'");
            dtSender = Util_local.getDT(query1.ToString());
        }
        // When the first query finds nothing, dtSender is that empty table and no message is
        // built.
        if (dtSender.Rows.Count > 0)
        {
            // The MacNo of the first row goes into field 3 of the single P line for all orders.
            string machineno = dtSender.Rows[0]["MacNo"].ToString();
            lab = dtSender.Rows[0]["LabNo"].ToString().Trim();
            query1 = new StringBuilder();
            StringBuilder sb = new StringBuilder();

            // The header ends with the current time as yyyyMMddHHmmss; the other header and
            // patient fields are fixed text.
            sb.Append("H|\\^&|||Sphera^V1.0|||||Host||P|1|" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");

            sb.Append("P|1||" + machineno + "||Sam|Callaro|19451212||||||||||||||||||||||||||" + "\r\n");

            sb.Append("C|1|||" + "\r\n");

            // Each row becomes one O line numbered from 1 with its assay number in field 4. Rows
            // with assays A1 and A2 give "O|1|||A1|..." and "O|2|||A2|...".
            for (int assay = 0; assay < dtSender.Rows.Count; assay++)
            {
                int loop = assay + 1;
                string assaynumnber = dtSender.Rows[assay]["assayno"].ToString();
                insertoption = "O|" + loop + "|||" + assaynumnber + "|false||||||||||Serum|||||||||||||||" + "\r\n";
                sb.Append(insertoption);
            }

            // The terminator line is appended without a trailing CRLF.
            sb.Append("L||N");
            logs.strPrefix1 = machineno.Trim();
            logs.GeneralLog(sb.ToString());
            // Each row is marked sent by lab number, observation ID and machine. A failed update
            // is logged and the loop continues with the next row.
            for (int upd = 0; upd < dtSender.Rows.Count; upd++)
            {
                try
                {
                    string lissent = "update mac_batch_list set isSent=1,dtSent=now() where labno='" + MySqlHelper.EscapeString(lab.Trim()) + "' and labObservation_ID='" + MySqlHelper.EscapeString(dtSender.Rows[upd]["labObservation_ID"].ToString()) + "' and Machine_ID='" + MySqlHelper.EscapeString(Machine) + "'";

                    Util_local.exeQuery(lissent);
                }
                catch (Exception exeup)
                {
                    DataLog obj = new DataLog();
                    obj.strPrefix = "exceptionupdate";
                    obj.GeneralLog(exeup.ToString());
                }

            }

        }
    }

     /// <summary>
     /// These fields outlive a single line, so a lab number set in one file stays in effect until
     /// the next "P|" line.
     /// </summary>
     string labno = "";
    string param = "";
    string read = "";
    FileInfo objFI;

    private void ProcessData()
    {
        string[] filePaths = Directory.GetFiles(Util.getApp("Data_Path"), "*.astm");
        foreach (string filepath in filePaths)
        {
            try
            {
                objFI = new FileInfo(filepath);
                // Each line is handled on its own after quotes are removed.
                string[] alltext = System.IO.File.ReadAllLines(filepath);
                Mac_Observation objObservation = new Mac_Observation();
                foreach (string letset in alltext)
                {
                    string lettext = letset.ToString();
                    string[] line = lettext.Replace("\"", "").Split('\n');
                    for (int i = 0; i < line.Length; i++)
                    {
                        if (line[i].Trim().StartsWith("P|"))
                        {

                            labno = line[i].Split('|')[3];

                        }
                        if (line[i].Trim().StartsWith("R|"))
                        {
                            param = line[i].Split('|')[2];
                            // The parameter is field 2 and the reading field 8; a line with fewer
                            // than nine fields throws into the catch for this file.
                            read = line[i].Split('|')[8];

                            if (param != "" && read != "")
                            {
                                objObservation.LabNo = labno.Trim();
                                objObservation.Machine = Machine;
                                objObservation.Param = Machine + "_" + param.Trim();
                                objObservation.Suffix = "";
                                objObservation.Reading = read.Trim();
                                objObservation.AddRecord();
                                GlobalData.DisplayData(DateTime.Now.ToString("yyyyMMdd hh:mm:ss tt") + ":  BarcodeNo  :" + objObservation.LabNo);
                            }

                        }

                    }
                }


                // Each file has its own collector, so each file's results are inserted separately.
                if (objObservation.dtRecord.Rows.Count > 0)
                {
                    objObservation.Insert();
                }

                // An existing backup of the same name is deleted first, because File.Move throws
                // when the destination exists.
                String destinationPath1 = (Util.getApp("Data_Path_BK") + "/" + objFI.Name);
                if (System.IO.File.Exists(destinationPath1))
                    System.IO.File.Delete(destinationPath1);
                System.IO.File.Move(filepath, destinationPath1);

            }
            catch (Exception e)
            {
                DataLog dm = new DataLog();
                dm.strPrefix = "ErrorInsert";
                dm.GeneralLog(e.GetBaseException().ToString());
                // On failure the file is still moved to the backup folder, so it is not parsed
                // again.
                if (System.IO.File.Exists(filepath))
                {
                    System.IO.File.Move(filepath, Util.getApp("Data_Path_BK") + "/" + objFI.Name);
                }


            }

        }
    }

    #region Event Handlers
    private void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        // A tick that arrives during a run is skipped rather than queued.
        if (!bwWork.IsBusy)
            bwWork.RunWorkerAsync();
    }
    #endregion
}
