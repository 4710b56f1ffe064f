using System;
using System.Linq;
using System.Text;
using Xunit;

/// <summary>Messages of the serial analysers of part 6, and the steps they are sent in.</summary>
public static class S6
{
    public const string ENQ = "\u0005", ACK = "\u0006", NAK = "\u0015", EOT = "\u0004", STX = "\u0002", ETX = "\u0003", CR = "\r", LF = "\n";

    /// <summary>One ASTM frame: STX, frame number, the record and CR, ETX, checksum, CR LF.</summary>
    public static string Frame(int n, string record)
    {
        string body = (n % 8) + record + CR + ETX;
        return STX + body + (body.Sum(c => (int)c) % 256).ToString("X2") + CR + LF;
    }

    /// <summary>The records as frames numbered from 1.</summary>
    public static string[] Frames(params string[] records) => records.Select((r, i) => Frame(i + 1, r)).ToArray();

    /// <summary>ENQ, the records as frames, EOT, in one write.</summary>
    public static string Astm(params string[] records) => ENQ + string.Concat(Frames(records)) + EOT;

    /// <summary>ENQ, all records in one frame (CR between records), EOT.</summary>
    public static string One(params string[] records) => ENQ + Frame(1, string.Join(CR, records)) + EOT;

    /// <summary>Fields of a fixed-position report, CR after each; fields not given are empty.</summary>
    public static string Fields(int count, params (int i, string v)[] values)
    {
        var f = new string[count];
        for (int i = 0; i < count; i++) f[i] = "";
        foreach (var v in values) f[v.i] = v.v;
        return string.Join(CR, f) + CR;
    }

    /// <summary>A Coulter LH report: block number 01, lines (CR) with the kind at line 9, lines 15 and
    /// 16 giving the sample, readings from line 25, a 4-byte trailer and ETX.</summary>
    public static string Coulter(string kind, params string[] readings)
    {
        var lines = Enumerable.Range(0, 25).Select(i => "L" + i).ToArray();
        lines[9] = kind; lines[15] = "ID2 LAB15"; lines[16] = "ID1 LAB16";
        return "01" + string.Join(CR, lines.Concat(readings).Concat(new[] { "END" })) + CR + "1234" + ETX;
    }

    /// <summary>Sends ENQ, each frame and EOT one at a time, each after the program's ACK of the one before.</summary>
    public static void Handshake(ProgramRun run, params string[] records)
    {
        var pieces = new[] { ENQ }.Concat(Frames(records)).ToArray();
        foreach (string p in pieces)
        {
            int acks = run.Replies.Count(c => c == '\u0006');
            run.Send(p);
            ProgramRun.Until(() => run.Replies.Count(c => c == '\u0006') > acks, 10000);
        }
        run.Send(EOT);
    }

    /// <summary>A booked test: the machine (by name), its assay code, and the lab number's order in mac_data.</summary>
    public static void Book(string machine, string labNo, params string[] assays)
    {
        string id = "M-" + machine;
        ProgramRun.Exec("delete from mac_machinemaster where MACHINEID=@p0", id);
        ProgramRun.Exec("insert into mac_machinemaster(MACHINEID,MachineName) values(@p0,@p1)", id, machine);
        foreach (string a in assays)
        {
            ProgramRun.Exec("delete from mac_machineparam where Machine_ParamID=@p0", machine + "_" + a);
            ProgramRun.Exec("insert into mac_machineparam(Machine_ParamID,MACHINEID,AssayNo) values(@p0,@p1,@p2)", machine + "_" + a, id, a);
            ProgramRun.Exec("delete from mac_param_master where LabObservation_ID=@p0", "LO-" + machine + a);
            ProgramRun.Exec("insert into mac_param_master(LabObservation_ID,Machine_ParamID) values(@p0,@p1)", "LO-" + machine + a, machine + "_" + a);
            ProgramRun.Exec("insert into mac_data(LabNo,LabObservation_ID,PName,PatientID,Age,Gender) values(@p0,@p1,'JOHN DOE','PID9','40','M')", labNo, "LO-" + machine + a);
        }
    }

    /// <summary>The class started, its analyser's records sent in the ASTM handshake, and the rows it stored.</summary>
    public static void AstmJob(string machineClass, string[] rows, params string[] records)
    {
        using (var run = new ProgramRun(machineClass, machineClass.Replace('.', '_')))
        {
            Handshake(run, records);
            Assert.Equal(rows, run.Observations(rows.Length).ToArray());
        }
    }
}

/// <summary>ASTM analysers answered frame by frame.</summary>
public class Serial6aTests
{
    [Theory]
    [InlineData("Koni", "LAB1|Koni_TSH|2.5")]
    [InlineData("KX21_New", "10037697|KX21_New_WBC|3.344")]
    [InlineData("KX21sigma", "10037697|KX21sigma_WBC|3.344")]
    [InlineData("LH500", "10037697|TSH|2.5")]
    public void AstmMessage_Stored(string machineClass, string row)
    {
        string msg = machineClass == "Koni" ? S6.Astm("H|\\^&|||KONI", "P|1||", "O|1|LAB1||^^^TSH", "R|1|^^^TSH|2.5|uIU/mL||N||F", "L|1|N")
            : machineClass == "LH500" ? S6.One("H|\\^&|||LH500", "P|1||", "O|1|10037697||^^^TSH", "R|1|^^^TSH|2.5|uIU/mL||N||F||", "L|1|N")
            : S6.One("H|\\^&|||CDRuby", "P|1||", "O|1|10037697|0124|^^^CBC^1^1", "R|1|^^^CBC^^^WBC|3.344|||||F", "R|2|^^^CBC^^^NEU|----|||||F", "L|1|N");
        ProgramRun.SerialJob(machineClass, msg, new[] { row }, S6.ACK);
    }

    [Fact]
    public void Imola_StoresResults() => ProgramRun.SerialJob("Imola",
        S6.Astm("H|\\^&|||Imola", "P|1|LAB1||", "O|1|LAB1||^^^TSH", "R|1|^^^TSH|2.5|uIU/mL", "L|1|N"),
        new[] { "LAB1|TSH|2.5" }, S6.ACK);

    [Fact]
    public void Imulite200_StoresResults() => S6.AstmJob("Imulite200", new[] { "LAB1|Imulite200_TSH|2.5" },
        "H|\\^&|||IMMULITE", "P|1", "O|1|LAB1||^^^TSH", "R|1|^^^TSH|2.5|uIU/mL", "L|1|N");

    [Fact]
    public void Imulite200_AnswersOrderQuery()
    {
        S6.Book("Imulite200", "ORD1", "TSH");
        using (var run = new ProgramRun("Imulite200", "Imulite200"))
        {
            S6.Handshake(run, "H|\\^&|||IMMULITE", "Q|1|^ORD1||ALL", "L|1|N");
            run.WaitReply(S6.ENQ);
            run.Send(S6.ACK);
            Assert.Contains(S6.Frame(1, "O|1|ORD1||^^^TSH^|R|19931011091233|19931011091233"), run.WaitReply(S6.ETX));
        }
    }
}

/// <summary>Fixed-layout reports: fields at set places, lines, or positions from the MachineParam file.</summary>
public class Serial6bTests
{
    [Fact]
    public void KTM_iris_StoresLine() => ProgramRun.SerialJob("KTM_iris", "NO. LAB1 ISE 4.1 140 101 1.20 7.40\r\n",
        new[] { "LAB1|KTM_iris_K|4.1", "LAB1|KTM_iris_Na|140", "LAB1|KTM_iris_Cl|101", "LAB1|KTM_iris_Cal|1.20", "LAB1|KTM_iris_pH|7.40" }, S6.ACK);

    [Fact]
    public void KX21_Apllo_StoresFields() => ProgramRun.SerialJob("KX21_Apllo",
        S6.STX + "D1 U 0 0 0 0 0 0 123456 0 0 7.5 12.345 " + string.Join(" ", Enumerable.Repeat("--", 23)) + S6.ETX,
        new[] { "123456|KX21_Apllo_1|7.5", "123456|KX21_Apllo_2|12.3" }, S6.ACK);

    [Theory]
    [InlineData("Koden3Part_privedex", 17, 18, 30)]
    [InlineData("Koden5Part", 16, 17, 29)]
    public void Koden_StoresFields(string machineClass, int lab, int wbc, int hgb) => ProgramRun.SerialJob(machineClass,
        S6.STX + S6.Fields(46, (0, "MEK"), (lab, "LAB17"), (wbc, "7.5H"), (hgb, "12.3")) + S6.ETX,
        new[] { "LAB17|" + machineClass + "_WBC|7.5", "LAB17|" + machineClass + "_HGB|12.3" }, S6.ACK);

    [Theory]
    [InlineData("LH250_New", "RETIC", "LAB16|LH250_New_WBC|7.5")]
    [InlineData("LH750_CRL", "DIFF", "LAB16|WBC|7.5")]
    [InlineData("LH750_CRL", "CBC", "LAB15|WBC|7.5")]
    [InlineData("LH750_TELTAVAN", "DIFF", "LAB16|LH750_TELTAVAN_WBC|7.5")]
    public void Coulter_StoresReport(string machineClass, string kind, string row) =>
        ProgramRun.SerialJob(machineClass, S6.Coulter(kind, "WBC 7.5"), new[] { row }, S6.ACK);

    [Fact]
    public void KX21_prime_MapsThroughWindow()
    {
        using (var run = new ProgramRun("KX21_prime", "KX21_prime", "MachineParam=param.txt"))
        {
            System.IO.File.WriteAllText(System.IO.Path.Combine(run.Dir, "param.txt"),
                "Machine_Param:labno,strIndex:0,strLength:6,strDecimal:1\nMachine_Param:WBC,strIndex:6,strLength:4,strDecimal:10\n");
            run.Send(S6.STX + "LAB0010075**" + S6.ETX);
            run.SaveMapBarcode("LAB1");
            Assert.Equal(new[] { "LAB1|KX21_prime_WBC|7.5" }, run.Observations(1).ToArray());
        }
    }
}
