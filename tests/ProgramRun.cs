using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using MySql.Data.MySqlClient;

/// <summary>
/// Starts the real program as a user does: a copy of its build in a folder of its own, with a
/// config naming the interface class, and a linked pair of terminals (socat) whose one end is the
/// program's serial port and whose other end plays the analyser.
/// </summary>
public sealed class ProgramRun : IDisposable
{
    public static readonly string Repo = FindRepo();
    public static readonly string Database = Environment.GetEnvironmentVariable("DATASERVER_DB") ?? "dataserver";
    public static string ConString => "server=127.0.0.1;port=3306;database=" + Database + ";uid=dataserver;pwd=dataserver;SslMode=None;AllowPublicKeyRetrieval=true;CharSet=utf8";

    public readonly string Dir;
    public readonly string Machine;
    Process program, socat, xvfb;
    string display;
    FileStream analyser, analyserIn;
    readonly MemoryStream received = new MemoryStream();
    // Runs of one machine in parallel collections would delete each other's rows: one at a time.
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> Busy = new System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim>();
    SemaphoreSlim busy;

    /// <param name="settings">"Key=Value" pairs that replace the config's values; a path-like
    /// value may use {dir} for the program's folder.</param>
    public ProgramRun(string machineClass, string machine, params string[] settings)
    {
        Machine = machine;
        busy = Busy.GetOrAdd(machine.ToUpperInvariant(), m => new SemaphoreSlim(1));
        if (!busy.Wait(300000)) busy = null;
        Exec("delete from mac_observation where Machine_ID=@p0", machine);
        Dir = Path.Combine(Path.GetTempPath(), "ds-" + machineClass.Replace('.', '_') + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        string bin = Path.Combine(Repo, "bin", "Debug", "net48");
        Directory.CreateDirectory(Dir);
        foreach (string f in Directory.GetFiles(bin))
            File.Copy(f, Path.Combine(Dir, Path.GetFileName(f)));

        var values = new Dictionary<string, string>
        {
            ["MachineClass"] = machineClass,
            ["Machine"] = machine,
            ["PortName"] = Path.Combine(Dir, "ttyAnalyser"),
            ["ConnectionString"] = ConString,
            ["ConnectionString_local"] = ConString,
        };
        foreach (string s in settings)
        {
            int eq = s.IndexOf('=');
            values[s.Substring(0, eq)] = s.Substring(eq + 1).Replace("{dir}", Dir);
        }
        string config = Path.Combine(Dir, "DataServer.exe.config");
        XDocument doc = XDocument.Load(config);
        XElement app = doc.Root.Element("appSettings");
        foreach (var kv in values)
        {
            XElement add = app.Elements("add").FirstOrDefault(e => (string)e.Attribute("key") == kv.Key);
            if (add == null) app.Add(add = new XElement("add", new XAttribute("key", kv.Key)));
            add.SetAttributeValue("value", kv.Value);
        }
        doc.Save(config);

        socat = Run("socat", "pty,raw,echo=0,link=" + Path.Combine(Dir, "ttyAnalyser") + " pty,raw,echo=0,link=" + Path.Combine(Dir, "ttyTest"));
        Until(() => File.Exists(Path.Combine(Dir, "ttyAnalyser")) && File.Exists(Path.Combine(Dir, "ttyTest")), 10000);
        // One stream writes and another reads: a FileStream is not safe for a read on one thread
        // and a write on another.
        analyser = new FileStream(Path.Combine(Dir, "ttyTest"), FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
        analyserIn = new FileStream(Path.Combine(Dir, "ttyTest"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
        var reader = new Thread(() =>
        {
            byte[] buf = new byte[4096];
            try
            {
                int n;
                while ((n = analyserIn.Read(buf, 0, buf.Length)) > 0)
                    lock (received) received.Write(buf, 0, n);
            }
            catch (Exception) { }
        });
        reader.IsBackground = true;
        reader.Start();

        xvfb = new Process { StartInfo = new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1280x1024x24 -nolisten tcp") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true } };
        xvfb.Start();
        xvfb.BeginErrorReadLine();
        display = ":" + xvfb.StandardOutput.ReadLine().Trim();
        var psi = new ProcessStartInfo("mono", "DataServer.exe") { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        psi.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Repo, "stubs", "ptyioctl.so");
        psi.EnvironmentVariables["DISPLAY"] = display;
        psi.EnvironmentVariables["PATH"] = Path.Combine(Repo, "stubs", "browser") + ":" + Environment.GetEnvironmentVariable("PATH");
        // A start that shows nothing within the wait (a busy machine) is tried once more.
        for (int attempt = 1; ; attempt++)
        {
            program = Process.Start(psi);
            program.OutputDataReceived += (s, e) => { };
            program.ErrorDataReceived += (s, e) => { };
            program.BeginOutputReadLine();
            program.BeginErrorReadLine();
            if (Until(() => Window.Contains("Started ") || Window.Contains("MachineClass"), 45000)) break;
            if (attempt == 2) throw new Exception("the program did not start " + machineClass + ": " + Window);
            try { program.Kill(); program.WaitForExit(5000); } catch (Exception) { }
        }
    }

    /// <summary>The decoded text the window showed (the program's "out" log).</summary>
    public string Window => ReadLogs("_out.txt");
    /// <summary>The raw traffic the window showed, in hex (the program's "in" log).</summary>
    public string Traffic => ReadLogs("_in.txt");
    /// <summary>What the program wrote to the log of the given prefix.</summary>
    public string Log(string prefix) => ReadLogs("_" + prefix + ".txt");
    public bool Running => !program.HasExited;

    string ReadLogs(string suffix)
    {
        string log = Path.Combine(Dir, "DataLog");
        if (!Directory.Exists(log)) return "";
        var sb = new StringBuilder();
        foreach (string f in Directory.GetFiles(log).Where(f => f.EndsWith(suffix)))
        {
            try
            {
                using (var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs)) sb.Append(sr.ReadToEnd());
            }
            catch (IOException) { }
        }
        return sb.ToString();
    }

    /// <summary>Writes what the analyser sends; text is sent as Latin-1 bytes.</summary>
    public void Send(string text) => Send(Encoding.GetEncoding(28591).GetBytes(text));
    public void Send(byte[] bytes)
    {
        analyser.Write(bytes, 0, bytes.Length);
        analyser.Flush();
    }

    /// <summary>Everything the program has written to the analyser so far, as Latin-1 text.</summary>
    public string Replies
    {
        get { lock (received) return Encoding.GetEncoding(28591).GetString(received.ToArray()); }
    }

    /// <summary>Waits until the replies contain the text, and returns all replies.</summary>
    public string WaitReply(string contains, int ms = 10000)
    {
        Until(() => Replies.Contains(contains), ms);
        return Replies;
    }

    /// <summary>Asserts that the program writes nothing more to the analyser within the time.</summary>
    public void SendsNothingFor(int ms)
    {
        string before = Replies;
        Thread.Sleep(ms);
        Xunit.Assert.Equal(before, Replies);
    }

    /// <summary>Rows of mac_observation stored for this run's machine, as "LabNo|Param|Reading"
    /// ("LabNo|Param|Reading|Suffix" with suffix).</summary>
    public List<string> Observations(int atLeast, int ms = 30000, bool suffix = false)
    {
        Func<List<string>> rows = () => Query("select LabNo, Machine_ParamID, Reading, Suffix from mac_observation where Machine_ID=@p0 order by ID", Machine)
            .Rows.Cast<DataRow>().Select(r => r[0] + "|" + r[1] + "|" + r[2] + (suffix ? "|" + r[3] : "")).ToList();
        Until(() => rows().Count >= atLeast, ms);
        Thread.Sleep(300);
        return rows();
    }

    /// <summary>Whether expected rows name the suffix too ("LabNo|Param|Reading|Suffix").</summary>
    public static bool WithSuffix(string[] rows) => rows.Any(r => r.Split('|').Length > 3);

    public static DataTable Query(string sql, params object[] args)
    {
        using (var con = new MySqlConnection(ConString))
        using (var cmd = new MySqlCommand(sql, con))
        {
            for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i]);
            var dt = new DataTable();
            new MySqlDataAdapter(cmd).Fill(dt);
            return dt;
        }
    }

    public static void Exec(string sql, params object[] args)
    {
        using (var con = new MySqlConnection(ConString))
        using (var cmd = new MySqlCommand(sql, con))
        {
            for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i]);
            con.Open();
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// One job of a serial interface: the program started with the class (Machine is the class
    /// name with '.' as '_'), the analyser's message written to the pty, the reply it must send
    /// (null: none checked) and the rows "LabNo|Param|Reading" it must store.
    /// </summary>
    public static void SerialJob(string machineClass, string message, string[] rows, string reply = null, params string[] settings)
    {
        using (var run = new ProgramRun(machineClass, machineClass.Replace('.', '_'), settings))
        {
            run.Send(message);
            if (reply != null) Xunit.Assert.Contains(reply, run.WaitReply(reply));
            Xunit.Assert.Equal(rows, run.Observations(rows.Length, suffix: WithSuffix(rows)).ToArray());
        }
    }

    /// <summary>
    /// Waits for a window of this program with the title, types the sample number into its
    /// Sample No box (null: keeps what it shows) and presses Save, as the user does (xdotool).
    /// </summary>
    public void SaveMapBarcode(string sampleId, string title = "Map Barcode", int ms = 20000)
    {
        string win = WaitWindow(title, ms);
        if (win == null) throw new Exception("no window " + title + ": " + Window);
        Thread.Sleep(1000);
        if (sampleId != null)
        {
            Xdotool("windowfocus --sync " + win);
            Xdotool("mousemove --window " + win + " 150 20 click 1");
            Thread.Sleep(300);
            Xdotool("key ctrl+a BackSpace");
            Xdotool("type --delay 30 " + sampleId);
            Thread.Sleep(300);
        }
        Until(() =>
        {
            Xdotool("mousemove --window " + win + " 355 21 click 1");
            Thread.Sleep(500);
            return Xdotool("search --name \"^" + title + "$\"").Trim() == "";
        }, 15000);
    }

    /// <summary>The id of this program's window with the title, once it shows; null if none.</summary>
    public string WaitWindow(string title, int ms = 20000)
    {
        string win = "";
        Until(() => (win = Xdotool("search --name \"^" + title + "$\"").Trim()) != "", ms);
        return win == "" ? null : win.Split('\n')[0];
    }

    string Xdotool(string args)
    {
        var psi = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.EnvironmentVariables["DISPLAY"] = display;
        using (var p = Process.Start(psi))
        {
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return o;
        }
    }

    static int nextPort = new Random().Next(12000);

    /// <summary>A port that nothing listens on now, below the range the system gives outgoing
    /// connections, so that no client socket takes it before the program listens.</summary>
    public static int FreePort()
    {
        while (true)
        {
            int port = 20000 + Interlocked.Increment(ref nextPort) % 12000;
            try
            {
                var l = new TcpListener(IPAddress.Any, port);
                l.Start();
                l.Stop();
                return port;
            }
            catch (SocketException) { }
        }
    }

    public static bool Until(Func<bool> done, int ms)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            try { if (done()) return true; } catch (Exception) { }
            Thread.Sleep(100);
        }
        try { return done(); } catch (Exception) { return false; }
    }

    static Process Run(string file, string args)
    {
        var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
        var p = Process.Start(psi);
        p.BeginErrorReadLine();
        p.BeginOutputReadLine();
        return p;
    }

    static string FindRepo()
    {
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (d != null && !File.Exists(Path.Combine(d, "DataServer.csproj"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
        return d;
    }

    public void Dispose()
    {
        foreach (var p in new[] { program, socat, xvfb })
            try { if (p != null && !p.HasExited) p.Kill(); p?.WaitForExit(5000); } catch (Exception) { }
        try { analyser?.Dispose(); analyserIn?.Dispose(); } catch (Exception) { }
        try { Directory.Delete(Dir, true); } catch (Exception) { }
        busy?.Release();
        busy = null;
    }
}
