/*
 * Works on a timer and does two jobs on a background worker: it imports result files and writes
 * order messages for pending batch rows. ProcessData reads each .UPL file in Data_Path and pairs
 * R|1 and R|2 records into one reading per test under the O record's lab number. It saves those
 * readings, then moves the file to Data_Path_BK. OrderQuery takes one unsent row for the machine,
 * collects all rows with the same macNo, writes an order message per row through OrderPath logs,
 * and marks the rows sent. The timer starts the worker only when it is idle, so passes do not
 * overlap.
 */
using DataServer;
using System;



using System.Net.Sockets;

using System.IO;

using System.Linq;

using System.Text;


using System.IO.Ports;

using System.Timers;
public class Autoview_Ultra_Max
{



    private System.ComponentModel.BackgroundWorker bwWork = new System.ComponentModel.BackgroundWorker();
    string imagecode = "";

    string Machine = "";
    string moveImage = "";
    string AntiA = "";
    string AntiB = "";
    string AntiD = "";
    string Ctrl = "";
    string A1Cells = "";
    string BCells = "";
    string Image1 = "";
    string read2 = "";
    string read1 = "";
    string read3 = "";
    string para = "";

    FileInfo objFI;
    FileInfo image;
    FileInfo infomove;


    public void load()
    {


        Machine = Util.getApp("Machine");

        System.Timers.Timer time = new System.Timers.Timer();
        // SyncInterval is taken as milliseconds, as Timer.Interval expects.
        time.Interval =Util.GetInt(Util.getApp("SyncInterval"));
       time.Elapsed += new ElapsedEventHandler(time_Elapsed);
        time.Enabled = true;


        time.Start();
        bwWork.DoWork += new System.ComponentModel.DoWorkEventHandler(bwWork_DoWork);

        // The first pass runs at once instead of waiting for the first tick.
        bwWork.RunWorkerAsync();


    }


    private void bwWork_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
    {

        ProcessData();
        OrderQuery();


    }




    public   void OrderQuery()
    {

        System.Data.DataTable dt = new System.Data.DataTable();

        OrderPath dlc = new OrderPath();


        StringBuilder sbmsg = new StringBuilder();
        string Labno = "";
        StringBuilder sb = new StringBuilder();


        // The first query only finds one pending macNo. The second fetches every row for that
        // macNo, matching machine_id through the machine master by name.
        sb.Append(" SELECT Labno,macNo,Assayno FROM mac_batch_list WHERE machine_ID='" + SqlEscape(Util.getApp("Machine")) + "'and issent='0'  LIMIT 1 ");
        dt = Util_local.getDT(sb.ToString());

        sb = new StringBuilder();


        if (dt.Rows.Count > 0)
        {
            sb.Append("  SELECT * FROM mac_batch_list WHERE machine_id=(select machineid from mac_machinemaster where machineName='" + SqlEscape(Util.getApp("Machine")) + "')   ");
            sb.Append("  and macNo='" + SqlEscape(dt.Rows[0]["MacNo"].ToString()) + "'  ");

            dt = Util_local.getDT(sb.ToString());

        }


        if (dt.Rows.Count > 0)
        {
            string CupId = dt.Rows[0]["MacNo"].ToString();


            // The first row's lab number is used for every row; it is padded to 15 characters and
            // trimmed again in the update.
            Labno = dt.Rows[0]["LabNo"].ToString().PadLeft(15, ' ');




            sb = new StringBuilder();

            // The builder is cleared on each pass, so each log holds only that row's message.
            for (int p = 0; p < dt.Rows.Count; p++)
            {
                sb.Clear();
                // Each message has header, patient, order and terminator records; the patient and
                // order records carry the cup id rather than the lab number.
                sb.Append("H|\\^&|||OCD^AV2G^1.0^|||||||P|1|" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
                sb.Append("P|1||" + CupId + "||" + CupId + "|VELTADOR^INFO||19790519000000|M||||||||||||||||||||||||||\r\n");
                sb.Append("O|1|" + CupId + "||GROUPING|N|" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "|||||||||CENTBLOOD|||||||" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "|||F|||||\r\n");
                sb.Append("L" + "\r");
                string strmsg = sb.ToString();
                 
                 
                // Both prefixes are timestamps to the second, so messages written within the same
                // second get the same prefixes.
                dlc.strPrefix1 =  System.DateTime.Now.ToString("yyyyMMddHHmmss");
                dlc.strPrefix2 = "DNL"+ System.DateTime.Now.ToString("yyyyMMddHHmmss");

                dlc.GeneralLog(strmsg);
                dlc.GeneralLog1(strmsg);

            }


            // Rows are marked sent only after all messages are logged, each matched by lab number,
            // observation id and machine.
            for (int p = 0; p < dt.Rows.Count; p++)
            {
                string sql = "update mac_batch_list set isSent=1,dtSent=now() where labno='" + SqlEscape(Labno.Trim()) + "' and labObservation_ID='" + SqlEscape(dt.Rows[p]["labObservation_ID"].ToString()) + "' and Machine_ID='" + SqlEscape(Machine) + "'";
                Util_local.exeQuery(sql);
            }

        }

    }






    private void ProcessData()
    {

        string[] filePaths = Directory.GetFiles(Util.getApp("Data_Path"), "*.UPL");

        foreach (string file in filePaths)
        {
            try
            {

                objFI = new FileInfo(file);

                string[] messages = File.ReadAllLines(file);


                Mac_Observation Observe = new Mac_Observation();

                foreach (string message in messages)
                {

                    if (message.StartsWith("O|"))
                    {
                       

                            Observe.LabNo = message.Split('|')[2].Trim();

                    }
                    if (message.StartsWith("R|"))
                    {
                        // R|1 supplies the test code and reading, and R|2 supplies a flag. A
                        // reading is stored only once a flag containing POS or NEG appends
                        // Positive or Negative to it.
                        if (message.StartsWith("R|1"))
                        {

                            para = message.Split('|')[2].Trim();
                            read1 = message.Split('|')[3].Trim();


                        }
                        else if (message.StartsWith("R|2"))
                        {

                            read2 = message.Split('|')[3].Trim();
                        }
                        if (read2.Contains("POS"))
                        {
                            read3 = read1 + " Positive";

                        }
                        if (read2.Contains("NEG"))
                        {
                            read3 = read1 + " Negative";

                        }

                        if (read3 != "")
                        {

                            Observe.Param = Machine + "_" + para.Trim();
                            Observe.Machine =Machine;
                            Observe.Reading = read3.Trim();

                            Observe.AddRecord();
                            // Only read2 and read3 are reset after a store. para and read1 are
                            // fields, so an R|2 without its own R|1 reuses the last values, even
                            // values from a previous file.
                            read3 = "";
                            read2 = "";

                        }

                    }


                }



                if (Observe.dtRecord.Rows.Count > 0)
                {

                    Observe.Insert();

                }





                // An existing backup with the same name is deleted first, since File.Move throws
                // when the destination exists.
                string file1 = Util.getApp("Data_Path_BK") + "/" + objFI.Name;
                if (File.Exists(file1))
                    File.Delete(file1);
                File.Move(file, file1);
            }
            catch (Exception ex)
            {
                DataLog dl = new DataLog();
                dl.strPrefix = "Error";
                dl.GeneralLog(ex.GetBaseException().ToString());
                // A file that failed is still moved to the backup folder, so it is not picked up
                // again on the next pass.
                if (File.Exists(file))
                    File.Move(file, Util.getApp("Data_Path_BK") + "/" + objFI.Name);

            }

        }
    }



    void time_Elapsed(object sender, ElapsedEventArgs e)
    {
        if (!bwWork.IsBusy)
            bwWork.RunWorkerAsync();


    }

    /// <summary>
    /// Escapes text for the MySQL string literals in OrderQuery; null becomes an empty string.
    /// </summary>
    private static string SqlEscape(string value)
    {
        return value == null ? "" : MySql.Data.MySqlClient.MySqlHelper.EscapeString(value);
    }

}
