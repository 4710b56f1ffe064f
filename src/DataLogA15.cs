/*
 * Appends one line of text per call to a file named from strPrefix1 with the .astm extension,
 * inside the folder given by the Data_PathA15Import setting, and writes only when the CreateLog
 * setting is "1".
 */
using System;

public class DataLogA15
{
    private string _strPrefix1 = "";
    public string strPrefix1
    {
        get
        {
            return _strPrefix1;
        }
        set
        {
            _strPrefix1 = value;
        }
    }
    public void GeneralLog(string exp)
    {
        try
        {
            if (Util.getApp("CreateLog") == "1")
            {
                // The file name is the prefix plus ".astm", so callers that set the same prefix
                // add to the same file.
                string Log = Util.getApp("Data_PathA15Import") + "/" + _strPrefix1 + ".astm";
                if (System.IO.File.Exists(Log))
                {
                    using (System.IO.StreamWriter w = System.IO.File.AppendText(Log))
                    {
                        w.WriteLine(exp);
                        w.Close();
                        w.Dispose();
                    }
                }
                else
                {
                    using (System.IO.FileStream sr = System.IO.File.Create(Log))
                    {
                        using (System.IO.StreamWriter w = new System.IO.StreamWriter(sr))
                        {
                            w.WriteLine(exp);
                            w.Close();
                            w.Dispose();
                            sr.Close();
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A failure while building the path or writing is not rethrown; its text is handed to
            // a DataLog with prefix "datalogA15cs".
            DataLog log = new DataLog();
            log.strPrefix = "datalogA15cs";
            log.GeneralLog(ex.ToString());
        }
    }
}
