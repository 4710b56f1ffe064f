/*
 * Tests startup: the program runs the interface class named in its configuration, and an unknown
 * class name is logged while the process keeps running. Frames here are FS-separated fields
 * between STX and ETX, with no checksum.
 */
using System.Threading;
using Xunit;

/// <summary>The program's start: the interface class named in the config runs.</summary>
public class StartTests
{
    const char FS = '\x1c', STX = '\x02', ETX = '\x03';

    /// <summary>
    /// Frame("I", "ORD77", "") gives STX I FS ORD77 FS ETX: a trailing empty field still leaves its
    /// separator.
    /// </summary>
    static string Frame(params string[] fields) => STX + string.Join(FS.ToString(), fields) + ETX;

    [Fact]
    public void XPandPlus_StoresResultMessage()
    {
        // The lab number is the fourth field, and results follow in groups of test, value, unit
        // and an empty field. The traffic log shows the frame's first bytes in hex: STX, "R", FS,
        // "1".
        using (var run = new ProgramRun("XPandPlus_Remedies", "XPSTART"))
        {
            run.Send(Frame("R", "1", "2", "LAB123", "4", "5", "6", "7", "8", "9", "10", "GLU", "95", "mg/dl", "", "CHOL", "180", "mg/dl", "", "CS"));
            Assert.Equal(new[] { "LAB123|XPSTART_GLU|95", "LAB123|XPSTART_CHOL|180" }, run.Observations(2));
            Assert.StartsWith("\x06" + STX + "M" + FS + "A" + FS + FS, run.WaitReply(ETX.ToString()));
            Assert.Contains("02 52 1C 31", run.Traffic);
        }
    }

    [Fact]
    public void XPandPlus_AnswersOrderQuery()
    {
        // Deletes first so a rerun starts without leftover rows. The program is started as
        // XPQUERY, which is the MachineName, while the tables key on MACHINEID XPQ.
        ProgramRun.Exec("delete from mac_machinemaster where MACHINEID='XPQ'");
        ProgramRun.Exec("delete from mac_machineparam where MACHINEID='XPQ'");
        ProgramRun.Exec("delete from mac_data where LabObservation_ID='XPQ-LO1'");
        ProgramRun.Exec("delete from mac_param_master where LabObservation_ID='XPQ-LO1'");
        ProgramRun.Exec("insert into mac_machinemaster(MACHINEID,MachineName) values('XPQ','XPQUERY')");
        ProgramRun.Exec("insert into mac_machineparam(Machine_ParamID,MACHINEID,AssayNo) values('XPQ_GLU','XPQ','GLU')");
        ProgramRun.Exec("insert into mac_param_master(LabObservation_ID,Machine_ParamID) values('XPQ-LO1','XPQ_GLU')");
        ProgramRun.Exec("insert into mac_data(LabNo,LabObservation_ID,PName) values('ORD77','XPQ-LO1','JOHN')");
        using (var run = new ProgramRun("XPandPlus_Remedies", "XPQUERY"))
        {
            run.Send(Frame("I", "ORD77", ""));
            string body = "D" + FS + "0" + FS + "0" + FS + "A" + FS + "JOHN" + FS + "ORD77" + FS + "1" + FS + FS + "0" + FS + "1" + FS + "**" + FS + "1" + FS + "1" + FS + "GLU" + FS;
            // WaitReply returns once the assay field has arrived; the expected frame ends with
            // "1F" before ETX.
            Assert.Contains(STX + body + "1F" + ETX, run.WaitReply("GLU" + FS));
        }
    }

    [Fact]
    public void UnknownMachineClass_KeepsRunning()
    {
        using (var run = new ProgramRun("NoSuchAnalyser", "NOSUCH"))
        {
            // After 1500 ms the process must still be running, so the missing class only produces
            // the logged message.
            Assert.Contains("MachineClass not found: NoSuchAnalyser", run.Window);
            Thread.Sleep(1500);
            Assert.True(run.Running);
        }
    }
}
