using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

/// <summary>Serial interfaces, part 3: each class stores what its analyser sends.</summary>
static class Serial3
{
    public const string ENQ = "\u0005", STX = "\u0002", ETX = "\u0003", EOT = "\u0004", ACK = "\u0006", CR = "\r", LF = "\n";

    /// <summary>One ASTM frame per record: STX, frame number, record, CR, ETX, checksum, CR LF.</summary>
    public static string[] Frames(params string[] records)
    {
        return records.Select((r, i) =>
        {
            string body = ((i + 1) % 8) + r + CR + ETX;
            return STX + body + (body.Sum(c => (int)c) % 256).ToString("X2") + CR + LF;
        }).ToArray();
    }

    /// <summary>ENQ, one frame per record and EOT, each written on its own as an analyser does.</summary>
    public static string[] Astm(params string[] records) => new[] { ENQ }.Concat(Frames(records)).Concat(new[] { EOT }).ToArray();

    /// <summary>One job: the pieces written one after another, the reply that must come back and the rows stored.</summary>
    public static void Job(string machineClass, string[] pieces, string[] rows, string reply = null, params string[] settings)
    {
        using (var run = new ProgramRun(machineClass, machineClass.Replace('.', '_'), settings))
        {
            foreach (string p in pieces)
            {
                run.Send(p);
                Thread.Sleep(300);
            }
            if (reply != null) Assert.Contains(reply, run.WaitReply(reply));
            Assert.Equal(rows, run.Observations(rows.Length).ToArray());
        }
    }
}

public class Serial3aTests
{
    [Theory]
    [InlineData("Cube_30_M", ">0101202401LAB1\u00100503241530  15\r", new[] { "LAB1|Cube_30_M_ESR|15" })]
    [InlineData("DataServer.Cube_30", ">0101202401LAB00002\u00100503241530  22\r", new[] { "LAB00002|DataServer_Cube_30_ESR|22" })]
    public void StoresReadings(string machineClass, string message, string[] rows)
    {
        ProgramRun.SerialJob(machineClass, message, rows);
    }

    static readonly string[] D10Message = Serial3.Astm("H|\\^&|||D-10|||||||P|1", "P|1", "O|1|LAB10||^^^A1c|R",
        "R|1|^^^A1c^AREA|5.6|%|||N||F||||20240305101500", "L|1|N");

    [Theory]
    [InlineData("D10", "LAB10|D10_AREA|5.6")]
    [InlineData("D10_New", "LAB10|D10_New_A1cAREA|5.6")]
    [InlineData("DataServer.D10_New1", "LAB10|DataServer_D10_New1_AREA|5.6")]
    [InlineData("D10_evmeria", "LAB10|D10_evmeria_A1cAREA|5.6")]
    public void D10Family_StoresA1c(string machineClass, string row)
    {
        Serial3.Job(machineClass, D10Message, new[] { row }, Serial3.ACK);
    }

    [Fact]
    public void DIRUI_CS400_StoresResults()
    {
        Serial3.Job("DIRUI_CS400", Serial3.Astm("H|\\^&|||CS-400", "P|1", "O|1|S123^1^2||^^^GLU", "R|1|^^^GLU|5.4|mmol/L||N", "L|1|N"),
            new[] { "S123|DIRUI_CS400_GLU|5.4" }, Serial3.ACK);
    }

    [Theory]
    [InlineData("DIRUI_H_100", "\u0002No.0012\r\nID: LAB5\r\nDate:2024-03-05\r\nTime:10:15\r\n LEU Neg\r\n GLU 5.6 mmol/L\r\nOperator\r\n\u0003",
        new[] { "LAB5|DIRUI_H_100_LEU|Negative", "LAB5|DIRUI_H_100_GLU|5.6" })]
    [InlineData("DS100", "\u0002DS100\r\n2024/03/05 10:15\r\nNo.  LAB7\r\nGLU +-\r\nPRO +\r\nSG 1.020\r\nOperator\r\n\u0003",
        new[] { "LAB7|DS100_No.|LAB7", "LAB7|DS100_GLU|TRACE", "LAB7|DS100_PRO|POSITIVE", "LAB7|DS100_SG|1.020" })]
    public void UrinePrintouts_StoreResults(string machineClass, string message, string[] rows)
    {
        ProgramRun.SerialJob(machineClass, message, rows, Serial3.ACK);
    }

    [Fact]
    public void PE6000_StoresFieldsAtConfiguredPositions()
    {
        using (var run = new ProgramRun("PE6000", "PE6000"))
        {
            File.WriteAllText(Path.Combine(run.Dir, "MachineParam.txt"), "Machine_Param:labno,strIndex:2,strLength:9,strDecimal:1\n"
                + "Machine_Param:WBC,strIndex:25,strLength:3,strDecimal:10\nMachine_Param:LYM,strIndex:29,strLength:3,strDecimal:10\n");
            run.Send("@aLAB00006120240305101500072#315#057#&\0\0\0");
            Assert.Equal(new[] { "LAB000061|PE6000_WBC|7.2", "LAB000061|PE6000_LYM|31.5" }, run.Observations(2));
            Assert.Contains(Serial3.ACK, run.Replies);
        }
    }

    [Fact]
    public void Pentra60_StoresResults()
    {
        Serial3.Job("Pentra60", Serial3.Astm("H|\\!~|||ABX|||||||P|LIS2-A|20240305101500", "P|1||PID1|LAB60|DOE", "O|1|LAB60||!!!DIF|R",
            "R|1|^^^WBC^6690-2|7.2|10*3/uL||N", "R|2|^^^HGB^718-7|13.5|g/dL||N", "L|1|N"),
            new[] { "LAB60|Pentra60_WBC|7.2", "LAB60|Pentra60_HGB|13.5" }, Serial3.ACK);
    }
}
