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
}
