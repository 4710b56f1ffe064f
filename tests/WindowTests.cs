/*
 * Drives the program end to end through ProgramRun: each test feeds raw instrument text into a run
 * and compares the saved observations, written as barcode|parameter|value. The QC test starts a
 * Python stub service on a free port and seeds a control barcode and a parameter with QCStatus 1.
 * After the reading, it expects the status to be 0 and a "QC Message" window to appear.
 */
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
            // The typed barcode replaces sample number 12, and each parameter gets the machine ID
            // prefix, so GLU becomes ACCUREX_GLU.
            run.SaveMapBarcode("LAB900");
            Assert.Equal(new[] { "LAB900|ACCUREX_GLU|95", "LAB900|ACCUREX_UREA|30" }, run.Observations(2));
        }
    }
}

/// <summary>The QC check: a control reading is posted to the QC service, whose reply locks the parameter and shows the notice.</summary>
public class QCCheckTests
{
    [Fact]
    public void ControlReading_LocksParameterAndShowsNotice()
    {
        int port = ProgramRun.FreePort();
        var qc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3",
            System.IO.Path.Combine(ProgramRun.Repo, "stubs", "qc_service.py") + " " + port + " XPQC_GLU=80:120") { UseShellExecute = false });
        try
        {
            // Deleting first keeps reruns from leaving duplicate mapping rows.
            ProgramRun.Exec("delete from qc_control_centre_mapping where MachineID='XPQC'");
            ProgramRun.Exec("delete from mac_machineparam where MACHINEID='XPQC'");
            ProgramRun.Exec("insert into qc_control_centre_mapping(BarcodeNo,MachineID,Assayno) values('QC1','XPQC','GLU')");
            ProgramRun.Exec("insert into mac_machineparam(Machine_ParamID,MACHINEID,AssayNo,QCStatus) values('XPQC_GLU','XPQC','GLU',1)");
            using (var run = new ProgramRun("XPandPlus_Remedies", "XPQC", "QCCheckActivate=1", "popupactive=1", "QCPuchDataURL=http://127.0.0.1:" + port + "/qc"))
            {
                run.Send("\u0002R\u001c1\u001c2\u001cQC1\u001c4\u001c5\u001c6\u001c7\u001c8\u001c9\u001c10\u001cGLU\u001c150\u001cmg/dl\u001c\u001cCS\u001c\u0003");
                // QC1, in the frame's fourth field, becomes the saved barcode.
                Assert.Equal(new[] { "QC1|XPQC_GLU|150" }, run.Observations(1));
                Assert.NotNull(run.WaitWindow("QC Message"));
                Assert.Equal("0", ProgramRun.Query("select QCStatus from mac_machineparam where Machine_ParamID='XPQC_GLU'").Rows[0][0].ToString());
            }
        }
        finally { qc.Kill(); }
    }
}
