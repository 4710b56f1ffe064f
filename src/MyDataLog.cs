/*
 * Keeps plain-text files under the application base directory, each named with today's date as
 * yyyyMMdd plus the strPrefix value. GeneralLog appends free text to DataLog/ when the CreateLog
 * setting is "1". Write_ResultLog and Read_ResultLog store and reload a DataTable in Result/ as
 * lines of Column:value pairs joined by commas, and Sync_Log appends one such line per row to a
 * separate _Synced file. ReadParam loads the same line format from the file named by the
 * MachineParam setting. Each method catches its own exceptions instead of throwing to the caller.
 */
using System;
using System.Data;
using System.IO;

public class MyDataLog
{
    /// <summary>
    /// Part of every file name, so instances with different prefixes write to separate files; it is
    /// empty by default.
    /// </summary>
    private String _strPrefix = "";
    public String strPrefix
    {
        get { return _strPrefix; }
        set { _strPrefix = value; }
    }

    #region Public Method



    /// <summary>
    /// Appends one line to DataLog/{yyyyMMdd}_{prefix}.txt, creating the folder and the file when
    /// needed. Nothing is written unless CreateLog is "1", and any I/O error is swallowed.
    /// </summary>
    public void GeneralLog(String exp)
    {
        try
        {

            if (Util.getApp("CreateLog") == "1")
            {
                if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/DataLog"))
                {
                    Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/DataLog");
                }
                String strLogPath;
                strLogPath = AppDomain.CurrentDomain.BaseDirectory + "/DataLog/" + DateTime.Now.ToString("yyyyMMdd") + "_" + _strPrefix + ".txt";
                if (File.Exists(strLogPath))
                {
                    StreamWriter swriter = File.AppendText(strLogPath);
                    swriter.WriteLine(exp);
                    swriter.Close();
                    swriter.Dispose();
                }
                else
                {
                    FileStream fsout = File.Create(strLogPath);
                    StreamWriter swout = new StreamWriter(fsout);
                    swout.WriteLine(exp);
                    swout.Close();
                    swout.Dispose();
                    fsout.Close();
                }
            }
        }
        catch (Exception ex)
        {

        }
    }

    /// <summary>
    /// Replaces today's result file with the rows of dt. The old file is deleted first, so
    /// afterwards the file holds only the current rows, and an empty table leaves no file at all.
    /// </summary>
    public void Write_ResultLog(DataTable dt)
    {
        try
        {
            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/Result"))
            {
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/Result");
            }
            String strLogPath;
            strLogPath = AppDomain.CurrentDomain.BaseDirectory + "/Result/" + DateTime.Now.ToString("yyyyMMdd") + "_" + _strPrefix + ".txt";
            if (File.Exists(strLogPath))
            {
                File.Delete(strLogPath);
            }
            if (dt.Rows.Count != 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    String dataToWrite = "";
                    foreach (DataColumn dc in dt.Columns)
                    {
                        // Builds one line per row. For example, columns LabNo and Reading with
                        // values 123 and 4.5 give "LabNo:123,Reading:4.5". Values are written as
                        // they are, with no escaping of commas or colons.
                        if (dataToWrite == "")
                            dataToWrite = dc.ColumnName + ":" + dr[dc].ToString();
                        else
                            dataToWrite = dataToWrite + "," + dc.ColumnName + ":" + dr[dc].ToString();
                    }
                    if (File.Exists(strLogPath))
                    {
                        StreamWriter swriter = File.AppendText(strLogPath);
                        swriter.WriteLine(dataToWrite);
                        swriter.Close();
                        swriter.Dispose();
                    }
                    else
                    {
                        FileStream fsout = File.Create(strLogPath);
                        StreamWriter swout = new StreamWriter(fsout);
                        swout.WriteLine(dataToWrite);
                        swout.Close();
                        swout.Dispose();
                        fsout.Close();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Errors go to the Exception-prefixed general log, which is itself written only when
            // CreateLog is "1".
            MyDataLog dLog = new MyDataLog();
            dLog.strPrefix = "Exception";
            dLog.GeneralLog(ex.Message);
        }
    }

    /// <summary>
    /// Adds the rows stored in today's result file to dt and returns the same table. Existing rows
    /// are kept, so a row already in dt and in the file appears twice. Every pair must name a
    /// column of dt; otherwise the exception ends the reading, the rows already added stay, and the
    /// rest are dropped without notice.
    /// </summary>
    public DataTable Read_ResultLog(DataTable dt)
    {
        try
        {
            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/Result"))
            {
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/Result");
            }
            String strLogPath;
            strLogPath = AppDomain.CurrentDomain.BaseDirectory + "/Result/" + DateTime.Now.ToString("yyyyMMdd") + "_" + _strPrefix + ".txt";
            if (File.Exists(strLogPath))
            {
                string[] str = File.ReadAllLines(strLogPath);
                for (int i = 0; i < str.Length; i++)
                {
                    if (str[i].Trim() != "")
                    {
                        string[] arry = str[i].Split(',');

                        DataRow dr = dt.NewRow();
                        for (int j = 0; j < arry.Length; j++)
                        {
                            // The value is split at the first colon only, so "Reading:1:2" fills
                            // Reading with "1:2". The column name comes from the part before the
                            // first colon.
                            dr[arry[j].Split(':')[0]] = arry[j].Split(new char[] { ':' }, 2)[1];
                        }
                        dt.Rows.Add(dr);
                        dt.AcceptChanges();
                    }
                }
            }
        }
        catch (Exception ex)
        {

        }
        return dt;
    }

    /// <summary>
    /// Appends one Column:value line for the given row to Result/{yyyyMMdd}_Synced{prefix}.txt.
    /// Read_ResultLog never reads this file, so synced rows are not loaded again.
    /// </summary>
    public void Sync_Log(DataRow dr)
    {
        try
        {
            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/Result"))
            {
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/Result");
            }
            String strLogPath;
            strLogPath = AppDomain.CurrentDomain.BaseDirectory + "/Result/" + DateTime.Now.ToString("yyyyMMdd") + "_Synced" + _strPrefix + ".txt";
            String dataToWrite = "";
            foreach (DataColumn dc in dr.Table.Columns)
            {
                if (dataToWrite == "")
                    dataToWrite = dc.ColumnName + ":" + dr[dc].ToString();
                else
                    dataToWrite = dataToWrite + "," + dc.ColumnName + ":" + dr[dc].ToString();
            }
            if (File.Exists(strLogPath))
            {
                StreamWriter swriter = File.AppendText(strLogPath);
                swriter.WriteLine(dataToWrite);
                swriter.Close();
                swriter.Dispose();
            }
            else
            {
                FileStream fsout = File.Create(strLogPath);
                StreamWriter swout = new StreamWriter(fsout);
                swout.WriteLine(dataToWrite);
                swout.Close();
                swout.Dispose();
                fsout.Close();
            }
        }
        catch (Exception ex)
        {

        }
    }

    /// <summary>
    /// Loads rows into dt from the file whose path is the base directory joined directly with the
    /// MachineParam setting. It uses the same line format as Read_ResultLog and the same silent
    /// stop on a bad column name.
    /// </summary>
    public DataTable ReadParam(DataTable dt)
    {
        try
        {
            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/Result"))
            {
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/Result");
            }
            String strLogPath;
            strLogPath = AppDomain.CurrentDomain.BaseDirectory + Util.getApp("MachineParam");
            if (File.Exists(strLogPath))
            {
                string[] readText = File.ReadAllLines(strLogPath);
                for (int i = 0; i < readText.Length; i++)
                {
                    if (readText[i].Trim() != "")
                    {
                        string[] arry = readText[i].Split(',');
                        DataRow dr = dt.NewRow();
                        for (int j = 0; j < arry.Length; j++)
                        {
                            // Unlike Read_ResultLog, the value here is the second piece of a split
                            // at every colon, so "Range:1:2" gives "1" and the rest is dropped.
                            dr[arry[j].Split(':')[0]] = arry[j].Split(':')[1];
                        }
                        dt.Rows.Add(dr);
                        dt.AcceptChanges();
                    }
                }
            }
        }
        catch (Exception ex)
        {

        }
        return dt;
    }

    #endregion
}
