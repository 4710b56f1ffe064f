/*
 * Load_Machine starts an instrument driver chosen at run time by class name, and OrderPath appends
 * lines of text to files under two configured folders. Load_Machine builds the driver by
 * reflection, calls its parameterless start method, and reports any problem on screen and in the
 * log instead of throwing. OrderPath's two methods differ only in the folder setting, the file
 * extension and which prefix property names the file, and both write only when CreateLog is "1".
 */
using System;
using MySql.Data.MySqlClient;
using System.IO.Ports;

public class Load_Machine
{
    /// <summary>
    /// Holds the created driver, so it is still referenced from this object after load returns.
    /// </summary>
    object objMachine;

    /// <summary>
    /// Creates the interface class named by its full name (e.g. DataServer.KX21, Machine.Galranix,
    /// PE6000) and starts it through load() or Load(); classes without either start in their
    /// constructor. A name that matches no class is shown and logged, and the program stays up.
    /// </summary>
    public void load(string _MachineClass)
    {
        try
        {
            // Without an assembly-qualified name, Type.GetType looks only in the calling assembly
            // and the core library, so a driver in another assembly needs its assembly name in the
            // setting.
            Type type = Type.GetType(_MachineClass ?? "");
            if (type == null)
            {
                GlobalData.DisplayDataReading("MachineClass not found: " + _MachineClass);
                Util.Make_Log("MachineClass not found: " + _MachineClass);
                return;
            }
            // Activator.CreateInstance needs a public parameterless constructor; a missing one, or
            // an exception thrown by it, ends up in the catch below.
            objMachine = Activator.CreateInstance(type);
            // Only methods taking no arguments are matched, and lowercase load is tried before
            // Load, so a class that has both is started through load.
            System.Reflection.MethodInfo start = type.GetMethod("load", Type.EmptyTypes) ?? type.GetMethod("Load", Type.EmptyTypes);
            if (start != null)
            {
                start.Invoke(objMachine, null);
            }
            GlobalData.DisplayDataReading("Started " + type.FullName);
        }
        catch (Exception ex)
        {
            // Exceptions thrown inside an invoked method or constructor arrive wrapped, so the
            // inner exception, when there is one, is shown and logged as the cause.
            GlobalData.DisplayDataReading("MachineClass " + _MachineClass + ": " + (ex.InnerException ?? ex).Message);
            Util.Make_Log((ex.InnerException ?? ex).ToString());
        }
    }
}

public class OrderPath
{
    /// <summary>
    /// strPrefix1 names the .txt file written by GeneralLog and strPrefix2 names the .TRA file
    /// written by GeneralLog1.
    /// </summary>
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
    public void GeneralLog(string exp)
    {
        // Any failure in this write is caught and discarded, leaving no record of it.
        try
        {
            if (Util.getApp("CreateLog") == "1")
            {
                // For example, strPrefix1 "A1" gives the OrderPathBAK folder, a slash, then
                // A1.txt.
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

    public void GeneralLog1(string exp)
    {
        try
        {
            if (Util.getApp("CreateLog") == "1")
            {
                // Same write as GeneralLog, but in the OrderPathTRA folder, named from strPrefix2
                // with a .TRA extension.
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
