using Xunit;

/// <summary>The barcode-mapping windows and the QC notice.</summary>
public class WindowTests
{
    [Fact]
    public void MapBarcode_SavesReadingsWithTypedSampleNumber()
    {
        using (var run = new ProgramRun("Accurex", "ACCUREX"))
        {
            run.Send("Sample number: 12\nGLU = 95 mg/dL\nUREA= 30 mg/dL\n");
            run.SaveMapBarcode("LAB900");
            Assert.Equal(new[] { "LAB900|ACCUREX_GLU|95", "LAB900|ACCUREX_UREA|30" }, run.Observations(2));
        }
    }
}
