using System.IO;
using System.Linq;
using Xunit;

/// <summary>Serial interfaces, part 2: each class stores what its analyser sends.</summary>
static class S2
{
    public const string STX = "\u0002", ETX = "\u0003", EOT = "\u0004", ENQ = "\u0005", ACK = "\u0006";

    /// <summary>An ASTM frame: STX, frame number, text, ETX, checksum, CR LF.</summary>
    public static string Frame(int n, string text)
    {
        string f = (n % 8) + text + ETX;
        return STX + f + (f.Sum(c => (int)c) % 256).ToString("X2") + "\r\n";
    }

    /// <summary>An ASTM session: ENQ, one frame per record, EOT, as separate writes.</summary>
    public static string[] Astm(params string[] records) =>
        new[] { ENQ }.Concat(records.Select((r, i) => Frame(i + 1, r + "\r"))).Concat(new[] { EOT }).ToArray();

    /// <summary>Writes each piece and waits briefly for the program's answer to it.</summary>
    public static void Steps(ProgramRun run, params string[] pieces)
    {
        foreach (string p in pieces)
        {
            int n = run.Replies.Length;
            run.Send(p);
            ProgramRun.Until(() => run.Replies.Length > n, 1500);
        }
    }

    public static void Job(string machineClass, string[] pieces, string[] rows, string reply = null, params string[] settings)
    {
        using (var run = new ProgramRun(machineClass, machineClass.Replace('.', '_'), settings))
        {
            Steps(run, pieces);
            if (reply != null) Assert.Contains(reply, run.WaitReply(reply));
            Assert.Equal(rows, run.Observations(rows.Length).ToArray());
        }
    }

    /// <summary>A fixed-position layout file (MachineParam.txt): "name:index:length" items.</summary>
    public static void Layout(ProgramRun run, params string[] items) =>
        File.WriteAllLines(Path.Combine(run.Dir, "MachineParam.txt"), items.Select(i =>
        {
            string[] p = i.Split(':');
            return "Machine_Param:" + p[0] + ",strIndex:" + p[1] + ",strLength:" + p[2] + ",strDecimal:1,strMul:1";
        }));

    /// <summary>An order booked for a machine: barcode, assay code, patient.</summary>
    public static void Order(string machine, string labNo, string assay, string name = "JOHN", string age = "30", string gender = "Male")
    {
        string id = machine + "-ID", param = machine + "_" + assay, lo = machine + "-LO";
        ProgramRun.Exec("delete from mac_machinemaster where MACHINEID=@p0", id);
        ProgramRun.Exec("delete from mac_machineparam where MACHINEID=@p0", id);
        ProgramRun.Exec("delete from mac_param_master where LabObservation_ID=@p0", lo);
        ProgramRun.Exec("delete from mac_data where LabObservation_ID=@p0", lo);
        ProgramRun.Exec("insert into mac_machinemaster(MACHINEID,MachineName) values(@p0,@p1)", id, machine);
        ProgramRun.Exec("insert into mac_machineparam(Machine_ParamID,MACHINEID,AssayNo) values(@p0,@p1,@p2)", param, id, assay);
        ProgramRun.Exec("insert into mac_param_master(LabObservation_ID,Machine_ParamID) values(@p0,@p1)", lo, param);
        ProgramRun.Exec("insert into mac_data(LabNo,LabObservation_ID,PName,PatientID,Age,Gender) values(@p0,@p1,@p2,'P1',@p3,@p4)", labNo, lo, name, age, gender);
    }
}

public class Serial2aTests
{
    const string STX = S2.STX, ETX = S2.ETX, EOT = S2.EOT, ENQ = S2.ENQ, ACK = S2.ACK;

    [Fact]
    public void Arkray() => S2.Job("Arkray", new[] { ENQ + "H|\\^&\nP|1\nO|1|ARK0001|\nR|1|^^^GLU|95|mg/dL\nL|1\n" + EOT },
        new[] { "ARK0001|Arkray_GLU|95" }, ACK);

    static string Au480(string lab, string blocks) => STX + ("D 0101").PadRight(13) + lab.PadRight(20) + "".PadRight(7) + ("0000").PadRight(24) + blocks + ETX;

    [Fact]
    public void Au480_sigma() => S2.Job("Au480_sigma", new[] { Au480("AU1", "01  95.0  02   180  ") },
        new[] { "AU1|01|95.0", "AU1|02|180" });

    [Fact]
    public void AutQuant400() => S2.Job("AutQuant400", S2.Astm("H|\\^&", "P|1", "O|1|AQ4^1||^^^GLU", "R|1|^^^GLU|95|mg/dL", "L|1|N"),
        new[] { "AQ4|AutQuant400_GLU|95" }, ACK);

    [Fact]
    public void AutoLumo2000() => S2.Job("AutoLumo2000", new[] { "{1,0,LUMO5,TSH,BC5,1,2.35F,mIU/L,20261213,120000,NORMAL}" },
        new[] { "LUMO5|AutoLumo2000_TSH|2.35" }, "{5,0,BC5,LUMO5,[S],TSH}");

    [Fact]
    public void AutoQuant100() => S2.Job("AutoQuant100", S2.Astm("H|\\^&|||^^AQ1", "R|1|^GLU|95|mg/dL", "L|1"),
        new[] { "AQ1|AutoQuant100_GLU|95" }, ACK);

    [Fact]
    public void AutoQuant200i() => S2.Job("AutoQuant200i", S2.Astm("H|\\^&", "P|1", "O|1|AQ2^1", "R|1|^^^GLU|95|mg/dL", "L|1"),
        new[] { "AQ2|AutoQuant200i_GLU|95" }, ACK);

    [Fact]
    public void Autora() => S2.Job("Autora", new[] { ENQ + STX + "H|\\^&|||Autora\rP|1\rO|1|AUT9^1|\rR|1|^^^GLU|95|mg/dL||N||F||||Autora\rL|1|M|\r" },
        new[] { "AUT9|Autora_^^^GLU|95" }, ACK);

    [Fact]
    public void Avg() => S2.Job("Avg", new[] { string.Join("\r\n", "--- SAMPLE REPORT ---", "13.12.2026", "", "Operator ID  AVG7", "", "", "", "", "",
            "pCO2       40.0 mmHg", "pO2        95.0 mmHg", "", "", "Na         140 mmol/L", "", "", "", "", "", "", "", "Calculated",
            "HCO3       24.1 mmol/L", "", "") + "\n\n\n\n" },
        new[] { "AVG7|Avg_pCO2|40.0", "AVG7|Avg_pO2|95.0", "AVG7|Avg_Na|140", "AVG7|Avg_HCO3|24.1" }, ACK);

    [Fact]
    public void B121omni() => S2.Job("B121omni", S2.Astm("H|\\^&", "P|1||B121", "R|1|^^^pH|7.40|", "R|2|^^^Na|-|", "L|1"),
        new[] { "B121|B121omni_pH|7.40" }, ACK);

    [Fact]
    public void BACTALERT() => S2.Job("BACTALERT", S2.Astm("H|\\^&", "P|1", "O|1|BA1||^^^BC", "R|1|^^^1^^BCULT|-|", "L|1|N"),
        new[] { "BA1|BACTALERT_BCULT|NEGATIVE" }, ACK);
}
