using Xunit;

/// <summary>Serial interfaces, part 3: each class stores what its analyser sends.</summary>
public class Serial3aTests
{
    [Theory]
    [InlineData("Cube_30_M", ">0101202401LAB1\u00100503241530  15\r", new[] { "LAB1|Cube_30_M_ESR|15" })]
    [InlineData("DataServer.Cube_30", ">0101202401LAB00002\u00100503241530  22\r", new[] { "LAB00002|DataServer_Cube_30_ESR|22" })]
    public void StoresReadings(string machineClass, string message, string[] rows)
    {
        ProgramRun.SerialJob(machineClass, message, rows);
    }
}
