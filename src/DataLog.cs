/*
 * Stores program data in text files under the application's base directory: a daily log in
 * DataLog, daily result and sync files in Result, and rows of a machine parameter file named in
 * configuration. Each row is one line of comma-separated name:value pairs, and the read methods
 * split these back into the columns of a DataTable the caller supplies, whose column names must
 * match. File names are built from the current date and strPrefix, so callers set strPrefix before
 * calling, and instances with the same prefix write to the same file on the same day. Errors are
 * swallowed, except in Write_ResultLog, which logs them under the Exception prefix.
 */
using System;
using System.IO;
using System.Management;
using System.Windows.Forms;
using System.Data;


public class DataLog
{
    /// <summary>
    /// Suffix placed in file names after the date; it is empty unless set, which gives names such
    /// as yyyyMMdd_.txt.
    /// </summary>
    public string strPrefix
    {
        get { return _strPrefix; }
        set { _strPrefix = value; }
    }
    string _strPrefix = "";

    /// <summary>
    /// Adds one row to dt for each non-blank line of the file named by the MachineParam setting and
    /// returns the same table; a missing file leaves dt unchanged. A pair whose name is not a
    /// column of dt, or which has no colon, throws and silently ends the read, so the rows read up
    /// to then stay in the table.
    /// </summary>
    public DataTable Read_Config(DataTable dt)
    {
        try
        {
            // Also makes sure the Result folder exists, though nothing in this method writes to
            // it.
            if (!System.IO.Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + @"/Result"))
            {
                System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + @"/Result");
            }

            string cnfg_File = AppDomain.CurrentDomain.BaseDirectory + Util.getApp("MachineParam");
            if (File.Exists(cnfg_File))
            {
                string[] lines = File.ReadAllLines(cnfg_File);
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i].Trim() != "")
                    {
                        string[] cols = lines[i].Split(',');
                        DataRow dr = dt.NewRow();
                        for (int j = 0; j < cols.Length; j++)
                        {
                            // Only the text between the first and second colon is kept: the pair
                            // Time:12:30 stores 12 under column Time, whereas Read_ResultLog keeps
                            // 12:30.
                            dr[cols[j].Split(':')[0]] = cols[j].Split(':')[1];
                        }
                        dt.Rows.Add(dr);
                        // Marks the added row as unchanged straight away, so the returned table
                        // holds no pending additions.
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
    /// Appends one timestamped line to today's log file for the current prefix, but only when the
    /// CreateLog setting is exactly 1; failures are swallowed, so logging does not raise errors to
    /// its caller.
    /// </summary>
    public void GeneralLog(string exp)
    {
        try
        {
            if (Util.getApp("CreateLog") == "1")
            {
                // The local time text is padded to 25 characters so that messages line up in one
                // column after timestamps of differing length.
                exp = "" + System.DateTime.Now.ToString().PadRight(25, ' ') + exp;
                if (!System.IO.Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + @"/DataLog"))
                    System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + @"/DataLog");

                FileStream fs;
                StreamWriter swLog = null;
                // With prefix in, entries go to DataLog/yyyyMMdd_in.txt, so each day and each
                // prefix gets its own file.
                string _path = AppDomain.CurrentDomain.BaseDirectory + @"/DataLog/" + System.DateTime.Now.ToString("yyyyMMdd") + "_"+ _strPrefix+".txt";
                // Both branches write the same single line; the second creates the file first and
                // closes the stream it was created with.
                if (System.IO.File.Exists(_path))
                {
                    swLog = System.IO.File.AppendText(_path);
                    swLog.WriteLine(exp);
                    swLog.Close();
                    swLog.Dispose();
                }
                else
                {
                    fs = System.IO.File.Create(_path);
                    swLog = new System.IO.StreamWriter(fs);
                    swLog.WriteLine(exp);
                    swLog.Close();
                    swLog.Dispose();
                    fs.Close();
                }
            }
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Replaces today's result file with the rows of dt, one line of name:value pairs per row, in
    /// column order.
    /// </summary>
    public void Write_ResultLog(DataTable dt)
    {
        try
        {
            if (!System.IO.Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + @"/Result"))
                System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + @"/Result");

            string _path = AppDomain.CurrentDomain.BaseDirectory + @"/Result/" + System.DateTime.Now.ToString("yyyyMMdd") + "_" + _strPrefix + ".txt";
            // Deleting first means the file holds only the rows passed in this call, not those
            // from earlier calls on the same day.
            if (System.IO.File.Exists(_path))
                System.IO.File.Delete(_path);

            // An empty table therefore leaves no result file for today at all.
            if (dt.Rows.Count == 0)
            {
                return;
            }
            else
            {
                foreach (DataRow dr in dt.Rows)
                {
                    // For columns ID and Value holding 7 and 3.5, the line becomes ID:7,Value:3.5.
                    string colVal = "";
                    foreach (DataColumn col in dt.Columns)
                    {
                        // Values are not escaped, so a comma in a value breaks the split when the
                        // file is read back.
                        if (colVal == "") colVal = col.ColumnName + ":" + dr[col].ToString();
                        else
                            colVal += "," + col.ColumnName + ":" + dr[col].ToString();
                    }
                    FileStream fs;
                    StreamWriter swLog = null;

                    // The file is opened and closed again for every row; the first row creates it
                    // after the earlier delete, and later rows append.
                    if (System.IO.File.Exists(_path))
                    {
                        swLog = System.IO.File.AppendText(_path);
                        swLog.WriteLine(colVal);
                        swLog.Close();
                        swLog.Dispose();
                    }
                    else
                    {
                        fs = System.IO.File.Create(_path);
                        swLog = new System.IO.StreamWriter(fs);
                        swLog.WriteLine(colVal);
                        swLog.Close();
                        swLog.Dispose();
                        fs.Close();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are written through a separate instance with prefix Exception, so they land
            // in DataLog/yyyyMMdd_Exception.txt when logging is switched on.
            DataLog dl = new DataLog();
            dl.strPrefix = "Exception";
            dl.GeneralLog(ex.Message);
        }
    }

    /// <summary>
    /// Reads today's result file for the current prefix back into dt, the inverse of
    /// Write_ResultLog, and returns dt; a missing file leaves dt unchanged, and a failure keeps the
    /// rows added so far.
    /// </summary>
    public DataTable Read_ResultLog(DataTable dt)
    {
        try
        {
            if (!System.IO.Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + @"/Result"))
                System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + @"/Result");

            string _path = AppDomain.CurrentDomain.BaseDirectory + @"/Result/"  + System.DateTime.Now.ToString("yyyyMMdd")+"_" + _strPrefix + ".txt";
            if (File.Exists(_path))
            {
                string[] lines = File.ReadAllLines(_path);
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i].Trim() != "")
                    {
                        string[] cols = lines[i].Split(',');
                        DataRow dr = dt.NewRow();
                        for (int j = 0; j < cols.Length; j++)
                        {
                            // Splitting into at most two parts keeps everything after the first
                            // colon, so a value such as 12:30 survives the round trip.
                            dr[cols[j].Split(':')[0]] = cols[j].Split(new char[] { ':' }, 2)[1];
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
    /// Appends one row, as a line of name:value pairs over the columns of its table, to today's
    /// sync file; unlike Write_ResultLog it never deletes, so the file collects every row synced
    /// during the day.
    /// </summary>
    public void Sync_Log(DataRow dr)
    {
        try
        {
            if (!System.IO.Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + @"/Result"))
                System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + @"/Result");

            // No underscore separates Synced from the prefix: an empty prefix gives
            // Result/yyyyMMdd_Synced.txt.
            string _path = AppDomain.CurrentDomain.BaseDirectory + @"/Result/" + System.DateTime.Now.ToString("yyyyMMdd") + "_Synced" + _strPrefix + ".txt";
            string colVal = "";

            FileStream fs;
            StreamWriter swLog = null;

            foreach (DataColumn col in dr.Table.Columns)
            {
                if (colVal == "") colVal = col.ColumnName + ":" + dr[col].ToString();
                else
                    colVal += "," + col.ColumnName + ":" + dr[col].ToString();
            }

            if (System.IO.File.Exists(_path))
            {
                swLog = System.IO.File.AppendText(_path);
                swLog.WriteLine(colVal);
                swLog.Close();
                swLog.Dispose();
            }
            else
            {
                fs = System.IO.File.Create(_path);
                swLog = new System.IO.StreamWriter(fs);
                swLog.WriteLine(colVal);
                swLog.Close();
                swLog.Dispose();
                fs.Close();
            }
        }
        catch (Exception ex)
        {
        }
    }
    /// <summary>
    /// Performs the same read as Read_Config, filling dt from the MachineParam file and keeping
    /// only the text between the first and second colon of each pair.
    /// </summary>
    public DataTable ReadParam(DataTable dt)
    {
        try
        {
            if (!System.IO.Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + @"/Result"))
            {
                System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + @"/Result");
            }

            string cnfg_File = AppDomain.CurrentDomain.BaseDirectory + Util.getApp("MachineParam");
 
            if (File.Exists(cnfg_File))
            {
                string[] lines = File.ReadAllLines(cnfg_File);
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i].Trim() != "")
                    {
                        string[] cols = lines[i].Split(',');
                        DataRow dr = dt.NewRow();
                        for (int j = 0; j < cols.Length; j++)
                        {
                            dr[cols[j].Split(':')[0]] = cols[j].Split(':')[1];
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
}
