using System;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// One job of a folder interface: its folders made beforehand ({f} in a setting is their parent),
/// the program started with the class (Machine is the class name with '.' as '_'), a result file
/// dropped into Data, then the rows it must store and the folder the file must end in.
/// </summary>
public sealed class FolderRun : IDisposable
{
    public readonly string F = Path.Combine(Path.GetTempPath(), "dsf-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    public readonly ProgramRun Run;

    public FolderRun(string machineClass, params string[] settings)
    {
        foreach (string d in new[] { "Data", "DataBK", "Store", "Orders", "Error", "Images" })
            Directory.CreateDirectory(Path.Combine(F, d));
        Run = new ProgramRun(machineClass, machineClass.Replace('.', '_'), new[] { "SyncInterval=1000", "Data_Path={f}/Data", "Data_Path_BK={f}/DataBK", "data_path_bk={f}/DataBK" }
            .Concat(settings).Select(s => s.Replace("{f}", F)).ToArray());
    }

    /// <summary>Puts a whole file into a folder at once (written beside it, then moved in).</summary>
    public string Drop(string name, string content, string folder = "Data")
    {
        string tmp = Path.Combine(F, name + ".part"), path = Path.Combine(F, folder, name);
        File.WriteAllText(tmp, content);
        File.Move(tmp, path);
        return path;
    }

    /// <summary>Waits until the file is in the folder (under the name, or any name when null).</summary>
    public bool Ends(string folder, string name, int ms = 15000) =>
        ProgramRun.Until(() => name == null ? Directory.GetFiles(Path.Combine(F, folder)).Length > 0 : File.Exists(Path.Combine(F, folder, name)), ms);

    public static void Job(string machineClass, string name, string content, string[] rows, string endsIn = "DataBK", params string[] settings)
    {
        using (var f = new FolderRun(machineClass, settings))
        {
            f.Drop(name, content);
            Assert.Equal(rows, f.Run.Observations(rows.Length).ToArray());
            Assert.True(f.Ends(endsIn, name), name + " not in " + endsIn + ": " + f.Run.Window);
            Assert.False(File.Exists(Path.Combine(f.F, "Data", name)));
        }
    }

    public void Dispose()
    {
        Run.Dispose();
        try { Directory.Delete(F, true); } catch (Exception) { }
    }
}

public class FolderTests
{
    [Theory]
    [InlineData("Autoplex", "r.txt", "1\tR-AP1\tHBs_Ag\tx\t0.52 Abs\n", "AP1|Autoplex_HBsAg|0.52")]
    [InlineData("BIOSYSTEM_A15", "r.txt", "BS1\tGLU\tx\t95\n", "BS1|BIOSYSTEM_A15_GLU|95")]
    [InlineData("Autoview_Blood_Group_analyser", "r.UPL", "H|\\^&\nO|1|AV1||GROUPING\nR|1|ABO|A|\nR|2|ABO|POS|\nL|1\n", "AV1|Autoview_Blood_Group_analyser_ABO|A POSITIVE")]
    [InlineData("Ceveron_Alpha", "r.txt", "\u00021H|\\^&\n\u00022O|1|CV1||^^^PT|\n\u00023R|1|^^^^^^INR|1.2|\n\u00024L|1\n", "CV1|Ceveron_Alpha_PTINR|1.2")]
    public void StoresFileAndMovesIt(string cls, string name, string content, string row) =>
        FolderRun.Job(cls, name, content, new[] { row });
}

public class FolderTests2
{
    [Theory]
    [InlineData("Galileo_BloodGroup", "r.txt", "H|\\^&\nP|1\nO|1|^GB1||^^^ABO\nR|1|^^^ABD|A^RH+|||||||F||20261213120000\nL|1|N\n", "GB1|Galileo_BloodGroup_ABDFULL2|A", "GB1|Galileo_BloodGroup_Group|Positive")]
    [InlineData("Galileo_bgapollo.Galileo_bgapollo", "r.astm", "H|\\^&\nP|1\nO|1|GA1||^^^ABO\nR|1|^^^ABOD Full|A Pos|||||||F||20261213120000\nL|1|N\n", "GA1|Galileo_bgapollo_Galileo_bgapollo_ABOD Full1|A", "GA1|Galileo_bgapollo_Galileo_bgapollo_ABOD Full2|Positive")]
    public void StoresFileAndMovesIt(string cls, string name, string content, params string[] rows) =>
        FolderRun.Job(cls, name, content, rows);
}

public class FolderTests3
{
    [Theory]
    [InlineData("DLAB", "r.txt", "DL1|1|2|3|4|5|6|7|GLU|9|10|11|12|13|4.567\n", "DL1|DLAB_GLU|4.57")]
    [InlineData("DataServer.CS480Insert", "r.txt", "MSH|^~\\&|CS480\nPID|1\nOBR|1|CS1\nOBX|1|NM|GLU^Glucose|95|mg/dL\n", "CS1|DataServer_CS480Insert_GLU|95")]
    [InlineData("cheam100_demo", "r.txt", "No\tSample\tTest\tResult\n1\tR-CH1\tGLU\t5.678 mg/dL\n", "CH1|cheam100_demo_GLU|5.68")]
    [InlineData("chem_kc", "r.txt", "KC1|1|2|3|4|5|6|GLU|8|9|10|11|12|13|12.346\n", "KC1|chem_kc_GLU|12.35")]
    public void StoresFileAndMovesIt(string cls, string name, string content, string row) =>
        FolderRun.Job(cls, name, content, new[] { row });
}
