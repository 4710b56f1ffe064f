using System;
using MySql.Data.MySqlClient;
using System.IO.Ports;

public class Load_Machine
{
    public void load(string _MachineClass)
    {
    }
}

/// <summary>
/// Writes order log lines to two configured locations: a .txt file named by strPrefix1 and a .TRA
/// file named by strPrefix2.
/// </summary>
public class OrderPath
{
    private string _strPrefix1 = "";
    private string _strPrefix2 = "";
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
    public string strPrefix2
    {
        get
        {
            return _strPrefix2;
        }
        set
        {
            _strPrefix2 = value;
        }
    }
    /// <summary>
    /// Writes only when CreateLog is "1"; failures, such as a missing OrderPathBAK folder, are
    /// ignored.
    /// </summary>
    public void GeneralLog(string exp)
    {
        try
        {
            if (Util.getApp("CreateLog") == "1")
            {
                string Log = Util.getApp("OrderPathBAK") + "/" + _strPrefix1 + ".txt";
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
            
        }
    }

    /// <summary>
    /// Same as GeneralLog, but the target is the OrderPathTRA folder with the .TRA extension.
    /// </summary>
    public void GeneralLog1(string exp)
    {
        try
        {
            if (Util.getApp("CreateLog") == "1")
            {
                string Log = Util.getApp("OrderPathTRA") + "/" + _strPrefix2 + ".TRA";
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

        }
    }
}
