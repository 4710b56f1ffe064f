/*
 * Drives each interface class through ProgramRun as if a serial analyser were on the other end of
 * the line, then checks the rows the program stored or the text it sent back. SerialDToH holds the
 * shared moves: Astm plays a framed result or query session, TakeOrders plays the receiving side
 * of the program's own session, and Order writes the booking rows that order answers are built
 * from. Order has to run before the program is asked about a barcode, which is why QueryJob books
 * first and then starts the run. Expected rows read barcode|parameter|value, and the parameter is
 * usually prefixed with the machine name the run was started under.
 */
using System.Linq;
using System.Threading;
using Xunit;

/// <summary>Serial interfaces from Dia_Lyte to H31, with the DataServer namespace's from Unicell_DXC_Batch1 on:
/// each stores what its analyser sends.</summary>
public static class SerialDToH
{
    /// <summary>
    /// An ASTM session as the analyser plays it: ENQ, one frame a record (STX, frame number,
    /// record, CR, ETX, checksum, CR LF), EOT, each write after the program's ACK of the last.
    /// </summary>
    public static void Astm(ProgramRun run, params string[] records)
    {
        // Counts the ACKs already received, so a second session in the same run (as in
        // ECL105R_StoresEachTransferOnce) waits for fresh ACKs instead of being satisfied by the
        // first session's.
        int acks = run.Replies.Count(c => c == '\u0006');
        run.Send("\u0005");
        // Pre-increment: each wait asks for one ACK more than had been counted before the write,
        // so the ENQ and every frame need their own reply before the next write goes.
        WaitAck(run, ++acks);
        for (int i = 0; i < records.Length; i++)
        {
            // Frame numbers run 1 to 7 and then wrap: the eighth record gets (7+1)%8 = 0 and the
            // ninth gets 1. The frame text from the number up to and including ETX is what the
            // checksum covers.
            string frame = (i + 1) % 8 + records[i] + "\r\u0003";
            run.Send("\u0002" + frame + Checksum(frame) + "\r\n");
            WaitAck(run, ++acks);
        }
        // EOT goes without waiting for anything, so callers follow Astm with their own wait,
        // Observations or TakeOrders.
        run.Send("\u0004");
    }

    /// <summary>
    /// Plays the analyser receiving the host's batch: waits for its ENQ, then ACKs each frame
    /// until the host's EOT; returns all the host sent. The first ACK always goes: a host whose
    /// idle timer sends EOT (EM360) may have sent one just after its ENQ.
    /// </summary>
    public static string TakeOrders(ProgramRun run, int ms = 15000)
    {
        // Waits for the program's ENQ for up to ms, 15 s by default, which the batch test relies
        // on to cover the program's sync interval.
        run.WaitReply("\u0005", ms);
        // At most 20 ACKs go out. The i == 0 clause sends the first ACK even when Replies already
        // ends in EOT right after the ENQ; after that, a trailing EOT ends the loop.
        for (int i = 0; i < 20 && (i == 0 || !run.Replies.EndsWith("\u0004")); i++)
        {
            // The length is taken before the ACK, so the wait below ends on the first new
            // character the program sends, whether a frame or EOT.
            int seen = run.Replies.Length;
            run.Send("\u0006");
            // Up to 3 s for each frame. A timeout does not stop the loop, so a program that stays
            // silent costs about 20 × (3 s + 0.1 s) = 62 s before the method returns.
            ProgramRun.Until(() => run.Replies.Length > seen, 3000);
            // Lets the rest of a frame that has begun arriving land before EndsWith looks at the
            // tail of the replies.
            Thread.Sleep(100);
        }
        // Returns the whole reply text of the run, including the ENQ and any ACKs from an earlier
        // session, so callers check it with Contains or EndsWith rather than equality.
        return run.Replies;
    }

    static void WaitAck(ProgramRun run, int count)
    {
        // Polls for up to 3 s until the ACK count reaches count. Until's result is not checked, so
        // a missing ACK does not stop the session here and shows up only in a later assertion; the
        // 100 ms sleep spaces the next write after the ACK.
        ProgramRun.Until(() => run.Replies.Count(c => c == '\u0006') >= count, 3000);
        Thread.Sleep(100);
    }

    /// <summary>
    /// Books tests for a barcode on a machine as select_MachineOrder reads them: the machine, its
    /// assay codes, and the booked tests without a reading.
    /// </summary>
    public static void Order(string machine, string labNo, params string[] assays)
    {
        // Clears earlier rows for this machine and barcode, so reruns and a later Order on the
        // same machine start from a known state. The LIKE on labNo + "%" removes every observation
        // id that starts with the barcode: booking "ORD79" removes "ORD79GLU" but leaves
        // "ORD78-1GLU".
        ProgramRun.Exec("delete from mac_machinemaster where MachineName=@p0", machine);
        ProgramRun.Exec("delete from mac_machineparam where MACHINEID=@p0", machine);
        ProgramRun.Exec("delete from mac_data where LabObservation_ID like @p0", labNo + "%");
        ProgramRun.Exec("delete from mac_param_master where LabObservation_ID like @p0", labNo + "%");
        // Both columns take the machine string.
        ProgramRun.Exec("insert into mac_machinemaster(MACHINEID,MachineName) values(@p0,@p0)", machine);
        foreach (string assay in assays)
        {
            // For each assay, the parameter id is machine + "_" + assay (for example "DIMQ_GLU")
            // and is linked to the observation id labNo + assay (for example "ORD78-1GLU"). The
            // mac_data row holds the barcode with fixed patient values (JOHN, P1, age 40, blank
            // gender), which the query tests look for in the program's answer.
            ProgramRun.Exec("insert into mac_machineparam(Machine_ParamID,MACHINEID,AssayNo) values(@p0,@p1,@p2)", machine + "_" + assay, machine, assay);
            ProgramRun.Exec("insert into mac_param_master(LabObservation_ID,Machine_ParamID) values(@p0,@p1)", labNo + assay, machine + "_" + assay);
            ProgramRun.Exec("insert into mac_data(LabNo,LabObservation_ID,PName,PatientID,Age,Gender) values(@p0,@p1,'JOHN','P1','40','')", labNo, labNo + assay);
        }
    }

    /// <summary>
    /// One order-query job: the order booked, the program started under that machine, the
    /// analyser's query session, and all the program sent back until its EOT.
    /// </summary>
    public static string QueryJob(string machineClass, string machine, string header, string query, string barcode, string assay)
    {
        // Booking comes first, so the rows exist by the time the program answers the query.
        Order(machine, barcode, assay);
        using (var run = new ProgramRun(machineClass, machine))
        {
            // The header, the query record and a terminator make one session; TakeOrders then
            // waits for the program's own ENQ.
            Astm(run, header, query, "L|1|N");
            return TakeOrders(run);
        }
    }

    /// <summary>
    /// Sums the character codes mod 256 and writes the result as two upper-case hex digits. For
    /// frame "1L|1|N\r" + ETX the sum is 49+76+124+49+124+78+13+3 = 516, and 516 % 256 = 4 gives
    /// "04".
    /// </summary>
    public static string Checksum(string frame) => (frame.Sum(c => (int)c) % 256).ToString("X2");
}

public class UnicellDxcBatch1Tests
{
    [Fact]
    public void Unicell_DXC_Batch1_StoresResults()
    {
        using (var run = new ProgramRun("DataServer.Unicell_DXC_Batch1", "DataServer_Unicell_DXC_Batch1", "SyncInterval=60000"))
        {
            // The order's barcode carries "^1" and the assay ids carry "/1" and "/2"; the expected
            // rows show the bare barcode LAB501 and the assay names GLU and UREA after the machine
            // name.
            SerialDToH.Astm(run, "H|\\^&|||DxC", "P|1", "O|1|LAB501^1||^^^GLU|R", "R|1|^^^GLU/1|95|mg/dL", "R|2|^^^UREA/2|30|mg/dL", "L|1|N");
            Assert.Equal(new[] { "LAB501|DataServer_Unicell_DXC_Batch1_GLU|95", "LAB501|DataServer_Unicell_DXC_Batch1_UREA|30" }, run.Observations(2));
        }
    }

    [Fact]
    public void Unicell_DXC_Batch1_SendsBatchOrders()
    {
        // Clears the batch rows for UNICELL1, so the count of sent rows checked below can only
        // reach 2 through this run's two inserts.
        ProgramRun.Exec("delete from mac_batch_list where Machine_ID='UNICELL1'");
        ProgramRun.Exec("insert into mac_batch_list(Machine_ID,MacNo,Machine_Param) values('UNICELL1','LAB777','GLU'),('UNICELL1','LAB777','UREA')");
        // SyncInterval is 500 here against 60000 in the results test; TakeOrders then waits up to
        // its default 15 s for the program's ENQ.
        using (var run = new ProgramRun("DataServer.Unicell_DXC_Batch1", "UNICELL1", "SyncInterval=500"))
        {
            string sent = SerialDToH.TakeOrders(run);
            // Both booked assays of LAB777 go in a single order record, joined by the backslash
            // repeat delimiter as ^^^GLU\^^^UREA.
            Assert.Contains("O|1|LAB777||^^^GLU\\^^^UREA|R|", sent);
            Assert.EndsWith("\u0004", sent);
            // Polls for up to 5 s until both batch rows show IsSent=1; Until's bool makes the
            // assertion fail on a timeout.
            Assert.True(ProgramRun.Until(() => ProgramRun.Query("select count(*) from mac_batch_list where Machine_ID='UNICELL1' and IsSent=1").Rows[0][0].ToString() == "2", 5000));
        }
    }
}

public class VidasToExDxUrinTests
{
    [Theory]
    [InlineData("DataServer.VIDAS_Rubi", "\u0005\u0002mt|1|2|3|4|5|6|ciLAB502|rnTSH|9|10|11|12|qn2.5 U/ml|\u001e%mt|1|2|3|4|5|6|ciLAB502|rnFT4|9|10|11|12|qn1.1|\u0003\u0004",
        new[] { "LAB502|DataServer_VIDAS_Rubi_TSH|2.5", "LAB502|DataServer_VIDAS_Rubi_FT4|1.1" }, "\u0006")]
    [InlineData("DataServer.Vasmetic_Evmeria_30", "00001LAB503=========  5.6\n", new[] { "LAB503|DataServer_Vasmetic_Evmeria_30_A1c|5.6" }, null)]
    [InlineData("DataServer.Vesmatic30_New", " ESR = RESULTS\r\n1\r\n2\r\n3\r\n4\r\n5\r\n6\r\n7\r\n8\r\n9\r\n000000LAB504.       12\r\n000000LAB534.       13\r\n000000LAB535.       14\r\n000000LAB536.       15\r\n000000LAB537.       16\r\n",
        new[] { "LAB504|DataServer_Vesmatic30_New_ESR|12", "LAB534|DataServer_Vesmatic30_New_ESR|13", "LAB535|DataServer_Vesmatic30_New_ESR|14", "LAB536|DataServer_Vesmatic30_New_ESR|15", "LAB537|DataServer_Vesmatic30_New_ESR|16" }, "\u0006")]
    [InlineData("DataServer.Vesmatic30_Sellanex", ">0031015200LAB505     \u00102512261030  12\r", new[] { "LAB505|DataServer_Vesmatic30_Sellanex_ESR|12" }, "\u000601\r")]
    [InlineData("DataServer.Vitros250_MM", "!000axxxxxxxxxxxxxxxxxxxxxxxxLAB507         GLyyyyyyyyyyyyyyyyyyyy95.5\r\n!000hxxxxxxxxxxxxxxxxxxxxxxxxLAB507         URyyyyyyyyyyyyyyyyyyyy30.2\r\n", new[] { "LAB507|DataServer_Vitros250_MM_GL|95.5", "LAB507|DataServer_Vitros250_MM_UR|30.2" }, "\u0006")]
    [InlineData("DataServer.act_diff", "\u0002ACT\r\rLAB508\r3\r4\r5\r12.5\r4.1H\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r\u0003", new[] { "LAB508|DataServer_act_diff_1|12.5", "LAB508|DataServer_act_diff_2|4.1" }, "\u0006")]
    [InlineData("DataServer.mythic18", "MYTHIC 18\r1\r2\r3\r4\rID;LAB511\rWBC;7.5;x10e3/uL;4-10;\rRBC;4.50;x10e6/uL;4-6;\r8\r9\r10\r11\r12\r13\r14\r15\r16\r17\r18\r19\r20\r21\r22\r23\r24\r25\r26\r27\r28\r29\rXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX\r", new[] { "LAB511|DataServer_mythic18_WBC|7.5", "LAB511|DataServer_mythic18_RBC|4.50" }, "\u0006")]
    [InlineData("DataServer.mythic18", "MYTHIC 18\r1\r2\r3\r4\rID;LAB512\rWBC;7.5;x10e3/uL;4-10;\rRBC;4.50;x10e6/uL;4-6;\rXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX\r", new[] { "LAB512|DataServer_mythic18_WBC|7.5", "LAB512|DataServer_mythic18_RBC|4.50" }, "\u0006")]
    [InlineData("DataServer.Vesmetic", "\u0005\u00021H|\\^&\r\n\u00022P|1\r\n\u00023O|1|LAB515\r\n\u00024R|1|^^^^ESR|12|mm/h\r\n\u00025L|1|N\r\n\u0003\u0004", new[] { "LAB515|DataServer_Vesmetic_ESR|12" }, "\u0006")]
    // several results for one sample, each in its own frame number
    [InlineData("DataServer.Vesmetic", "\u0005\u00021H|\\^&\r\n\u00022P|1\r\n\u00023O|1|LAB516\r\n\u00024R|1|^^^^ESR|12|mm/h\r\n\u00025R|2|^^^^ESR2|25|mm/h\r\n\u00026L|1|N\r\n\u0003\u0004", new[] { "LAB516|DataServer_Vesmetic_ESR|12", "LAB516|DataServer_Vesmetic_ESR2|25" }, "\u0006")]
    [InlineData("Vasmetic80", "\u0005\u00021H|\\^&\r\n\u00022P|1\r\n\u00023O|1|LAB517\r\n\u00024R|1|^^^^ESR|12|mm/h\r\n\u00025R|2|^^^^ESR2|25|mm/h\r\n\u00026L|1|N\r\n\u0003\u0004", new[] { "LAB517|Vasmetic80_ESR|12", "LAB517|Vasmetic80_ESR2|25" }, "\u0006")]
    [InlineData("Dia_Lyte", "\u0002DIALYTE 2026-12-13 10:30 00001ID 000000LAB514 K  4.1 mmol/L  Na  140 mmol/L  Cl  101 mmol/L  \r\n", new[] { "LAB514|Dia_Lyte_K|4.1", "LAB514|Dia_Lyte_Na|140", "LAB514|Dia_Lyte_Cl|101" }, "\u0006")]
    [InlineData("Electrolytemolq", "\u0002HEADER01140.2 4.10 101.5 LAB528 X\u0003", new[] { "LAB528|Electrolytemolq_NA|140.2", "LAB528|Electrolytemolq_K|4.10", "LAB528|Electrolytemolq_CL|101.5" }, "\u0006")]
    [InlineData("ExDx_Urin", "\u0002EXDX 2026-12-13 10:30:LAB531  ABCDEFGHIJKLXX140.2XXXXX4.10XXXX101.5\r\n\u0003", new[] { "LAB531|ExDx_Urin_Na|140.2", "LAB531|ExDx_Urin_K|4.10", "LAB531|ExDx_Urin_Cl|101.5" }, "\u0006")]
    public void StoresWhatTheAnalyserSends(string machineClass, string message, string[] rows, string reply)
    {
        ProgramRun.SerialJob(machineClass, message, rows, reply);
    }

    /// <summary>A stray byte on the line before the analyser's first message.</summary>
    [Theory]
    [InlineData("DataServer.VIDAS_Rubi", "\u0005\u0002mt|1|2|3|4|5|6|ciLAB502|rnTSH|9|10|11|12|qn2.5 U/ml|\u001e%mt|1|2|3|4|5|6|ciLAB502|rnFT4|9|10|11|12|qn1.1|\u0003\u0004",
        new[] { "LAB502|DataServer_VIDAS_Rubi_TSH|2.5", "LAB502|DataServer_VIDAS_Rubi_FT4|1.1" })]
    [InlineData("DataServer.act_diff", "\u0002ACT\r\rLAB508\r3\r4\r5\r12.5\r4.1H\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r.....\r\u0003", new[] { "LAB508|DataServer_act_diff_1|12.5", "LAB508|DataServer_act_diff_2|4.1" })]
    public void StoresAfterStrayByte(string machineClass, string message, string[] rows)
    {
        // The machine name is the class name with dots turned into underscores, e.g.
        // "DataServer.act_diff" runs as "DataServer_act_diff", which is the prefix the expected
        // rows carry.
        using (var run = new ProgramRun(machineClass, machineClass.Replace('.', '_')))
        {
            // A single 0xFF byte comes before any message, and an ACK is awaited for it. The real
            // message that follows must still be read from its start and give all its rows.
            run.Send("\u00ff");
            run.WaitReply("\u0006");
            run.Send(message);
            Assert.Equal(rows, run.Observations(rows.Length).ToArray());
        }
    }

    /// <summary>Vitros250_MM: a status frame, then a result whose lines come one at a time.</summary>
    [Fact]
    public void Vitros250_MM_StoresResultAfterStatusFrame()
    {
        using (var run = new ProgramRun("DataServer.Vitros250_MM", "DataServer_Vitros250_MM"))
        {
            // The status line comes first, and each line is a separate write 500 ms after the
            // last, so the program receives the result lines as separate arrivals.
            foreach (string line in new[] { "!000sSTATUS\r\n", "!000axxxxxxxxxxxxxxxxxxxxxxxxLAB509         GLyyyyyyyyyyyyyyyyyyyy95.5\r\n", "!000hxxxxxxxxxxxxxxxxxxxxxxxxLAB509         URyyyyyyyyyyyyyyyyyyyy30.2\r\n" })
            {
                run.Send(line);
                Thread.Sleep(500);
            }
            // Only the two result lines count: two rows for LAB509 and none from the status line.
            Assert.Equal(new[] { "LAB509|DataServer_Vitros250_MM_GL|95.5", "LAB509|DataServer_Vitros250_MM_UR|30.2" }, run.Observations(2));
        }
    }
}

public class Liaison2Tests
{
    /// <summary>
    /// The liaison2 rows drop both the machine prefix and the "-2" on the sample and carry a
    /// trailing field 2. The other class keeps the usual prefixed form with the plain sample.
    /// </summary>
    [Theory]
    [InlineData("DataServer.liaison2", "LAB510-2", new[] { "LAB510|AntiHCV|0.25|2", "LAB510|FT4|1.25|2" })]
    [InlineData("DataServer.liaison_torbenia", "LAB510", new[] { "LAB510|DataServer_liaison_torbenia_AntiHCV|0.25", "LAB510|DataServer_liaison_torbenia_FT4|1.25" })]
    public void StoresAstmResults(string machineClass, string sample, string[] rows)
    {
        using (var run = new ProgramRun(machineClass, machineClass.Replace('.', '_')))
        {
            // The order record names only AntiHCV, yet both result records are expected as rows.
            SerialDToH.Astm(run, "H|\\^&|||LIAISON", "P|1", "O|1|" + sample + "||^^^AntiHCV", "R|1|^^^AntiHCV|0.25|S/CO|<1|N", "R|2|^^^FT4|1.25|ng/dL|0.8-1.8|N", "L|1|N");
            Assert.Equal(rows, run.Observations(2, suffix: ProgramRun.WithSuffix(rows)));
        }
    }
}

public class Vasmetic20Tests
{
    [Fact]
    public void Vasmetic_20_StoresEachRecordOnce()
    {
        using (var run = new ProgramRun("DataServer.Vasmetic_20", "VASMETIC20"))
        {
            run.Send("00001LAB513____=6.2%    \r\n");
            // The second record is sent only after the first is stored. The final check expects
            // exactly two rows, so a record stored twice fails it.
            run.Observations(1);
            run.Send("00002LAB516____=5.4%    \r\n");
            // Values keep their % sign and trailing spaces, and the parameter is A1c with no
            // machine prefix.
            Assert.Equal(new[] { "LAB513|A1c|6.2%    ", "LAB516|A1c|5.4%    " }, run.Observations(2));
        }
    }
}

public class Dimensionexl200Tests
{
    /// <summary>
    /// The ASCII field separator, placed between the fields of every message in this test.
    /// </summary>
    const string FS = "\u001c";

    [Fact]
    public void Dimensionexl200_StoresResultsAndAnswersQuery()
    {
        SerialDToH.Order("DIMQ", "ORD78-1", "GLU");
        using (var run = new ProgramRun("Dimensionexl200", "DIMQ"))
        {
            // Result message: the barcode is the fourth field, and results follow in groups of
            // assay, value, unit and a blank field (here GLU 95 and CHOL 180). The stored
            // parameters take DIMQ as their prefix.
            run.Send("\u0002" + string.Join(FS, "R", "1", "2", "LAB517", "4", "5", "6", "7", "8", "9", "10", "GLU", "95", "mg/dl", "", "CHOL", "180", "mg/dl", "", "CS") + "\u0003");
            Assert.Equal(new[] { "LAB517|DIMQ_GLU|95", "LAB517|DIMQ_CHOL|180" }, run.Observations(2));
            // Query for ORD78-1, which was booked by the Order call before the run started.
            run.Send("\u0002I" + FS + "ORD78-1" + FS + "\u0003");
            // Expected order body: the barcode is the sixth field, followed later by the booked
            // assay GLU. The checksum covers the body only, without STX or ETX, and sits just
            // before ETX.
            string order = string.Join(FS, "D", "0", "0", "A", "", "ORD78-1", "1", "", "0", "1", "**", "1", "1", "GLU", "");
            // Waits until "GLU" + FS, the end of the order's assay field, has appeared before the
            // frame is checked.
            Assert.Contains("\u0002" + order + SerialDToH.Checksum(order) + "\u0003", run.WaitReply("GLU" + FS));
            // Books ORD79 while the program runs. Order also re-creates the DIMQ machine rows, and
            // the rows for ORD78-1 survive because they do not start with ORD79.
            SerialDToH.Order("DIMQ", "ORD79", "GLU");
            run.Send("\u0002I" + FS + "ORD79" + FS + "\u0003");
            // For the late booking, only the barcode field followed by a field of 1 is checked.
            Assert.Contains(FS + "ORD79" + FS + "1" + FS, run.WaitReply("ORD79" + FS));
        }
    }
}

public class DxH800ToEvolisTests
{
    /// <summary>
    /// The DxH_800 and Evolis_Max rows use ! as the component delimiter (header \!~) and the others
    /// use ^. ECL105 parameters carry _1_ between the machine and the assay, and the Evolis_Max
    /// value "0.3!N" is stored as 0.3.
    /// </summary>
    [Theory]
    [InlineData("DxH_800", new[] { "H|\\!~|||DXH", "P|1", "O|1|LAB518", "R|1|!!!WBC|7.5|10^3/uL", "R|2|!!!HGB|13.2|g/dL", "L|1|N" }, new[] { "LAB518|DxH_800_WBC|7.5", "LAB518|DxH_800_HGB|13.2" })]
    [InlineData("ECL105", new[] { "H|\\^&|||ECL", "P|1", "O|1|LAB519||^^^PT|R", "R|1|^^^PT|12.5|s", "L|1|N" }, new[] { "LAB519|ECL105_1_PT|12.5" })]
    [InlineData("ECL105", new[] { "H|\\^&|||ECL", "P|1", "O|1|LAB540||^^^INFO|R", "R|1|^^^INFO|5|s", "L|1|N" }, new[] { "LAB540|ECL105_1_INFO|5" })]
    [InlineData("EM200", new[] { "H|\\^&|||EM200", "P|1", "O|1|LAB521^1||^^^GLU|R", "R|1|^^^GLU/1|95|mg/dL", "R|2|^^^UREA/2|30|mg/dL", "L|1|N" }, new[] { "LAB521|EM200_GLU|95", "LAB521|EM200_UREA|30" })]
    [InlineData("EM200_BI", new[] { "H|\\^&|||EM200", "P|1", "O|1|LAB522||^^^GLU|R", "R|1|^^^GLU/1|95|mg/dL", "L|1|N" }, new[] { "LAB522|EM200_BI_GLU|95" })]
    [InlineData("EM200_Obnonex", new[] { "H|\\^&|||EM200", "P|1", "O|1|LAB523^1||^^^GLU|R", "R|1|^^^GLU/1|95|mg/dL", "L|1|N" }, new[] { "LAB523|EM200_Obnonex_GLU|95" })]
    [InlineData("EM360", new[] { "H|\\^&|||EM360", "P|1", "O|1|LAB524||^^^GLU|R", "R|1|^^^GLU/1|95|mg/dL", "L|1|N" }, new[] { "LAB524|EM360_GLU|95" })]
    [InlineData("ES60", new[] { "H|\\^&|||ES60", "P|1", "O|1|LAB525||^^^HB|R", "R|1|^^^HB|12|g/dL", "L|1|N" }, new[] { "LAB525|ES60_HB|12" })]
    [InlineData("Evolis", new[] { "H|\\^&|||EVOLIS", "P|1||LAB530", "O|1|LAB530||^^^HBS|R", "R|1|^^^HBS|0.5|S/CO||N", "L|1|N" }, new[] { "LAB530|Evolis_HBS|0.5" })]
    [InlineData("Evolis_Max", new[] { "H|\\!~|||EVOLIS", "P|1", "O|1|LAB532||!!!HIV|R", "R|1|!!!HIV|0.3!N|S/CO||N", "L|1|N" }, new[] { "LAB532|Evolis_Max_HIV|0.3" })]
    public void StoresAstmResults(string machineClass, string[] records, string[] rows)
    {
        using (var run = new ProgramRun(machineClass, machineClass.Replace('.', '_')))
        {
            SerialDToH.Astm(run, records);
            Assert.Equal(rows, run.Observations(rows.Length));
        }
    }

    [Fact]
    public void ECL105R_StoresEachTransferOnce()
    {
        using (var run = new ProgramRun("ECL105R", "ECL105R"))
        {
            // Two complete sessions run in one program run. The Observations(1) call between them
            // waits for the first session's row, and Astm counts the second session's ACKs on top
            // of the first session's.
            SerialDToH.Astm(run, "H|\\^&|||ECL", "P|1", "O|1|LAB520||^^^GLU|R", "R|1|^^^GLU|95|mg/dL||N", "L|1|N");
            run.Observations(1);
            SerialDToH.Astm(run, "H|\\^&|||ECL", "P|1", "O|1|LAB533||^^^GLU|R", "R|1|^^^GLU|101|mg/dL||N", "L|1|N");
            // Exactly two rows after both sessions means each transfer was stored once; the unit
            // is appended to the assay name, as in GLUmg/dL.
            Assert.Equal(new[] { "LAB520|ECL105R_GLUmg/dL|95", "LAB533|ECL105R_GLUmg/dL|101" }, run.Observations(2));
        }
    }

    /// <summary>
    /// Each row gives the query record, the barcode booked with GLU, and the order fragment the
    /// answer must contain. The EM360 fragment has the barcode after leading spaces, and the
    /// EM200_BI fragment repeats the barcode in the next field.
    /// </summary>
    [Theory]
    [InlineData("EM200", "Q|1|^ORD80001||^^^ALL", "ORD80001", "O|1|ORD80001||^^^GLU|R|")]
    [InlineData("EM200_BI", "Q|1|^ORD81||^^^ALL", "ORD81", "O|1|ORD81|ORD81|^^^GLU|")]
    [InlineData("EM200_Obnonex", "Q|1|^ORD82||^^^ALL", "ORD82", "O|1|ORD82||^^^GLU|R|")]
    [InlineData("EM360", "Q|1|^^ORD83^^1^2||^^^ALL", "ORD83", "O|1|                 ORD83|0^1^2^^S1^SC|^^^GLU")]
    public void AnswersQuery(string machineClass, string query, string barcode, string order)
    {
        // Here the machine names equal the class names, since none of them contains a dot.
        Assert.Contains(order, SerialDToH.QueryJob(machineClass, machineClass.Replace('.', '_'), "H|\\^&|||EM", query, barcode, "GLU"));
    }

    [Fact]
    public void Evolis_Max_AnswersQuery()
    {
        string sent = SerialDToH.QueryJob("Evolis_Max", "EVOQ", "H|\\!~|||EVOLIS", "Q|1|!ORD84||||", "ORD84", "HIV");
        // The patient record is built from Order's mac_data row: patient id P1, name JOHN, age 40,
        // and the blank gender shown as U.
        Assert.Contains("P|1|P1||42670070||JOHN^||40|U|||||\r", sent);
        Assert.Contains("O|1|ORD84||^^^HIV||", sent);
    }

    [Fact]
    public void DxH_800_AnswersQuery()
    {
        string sent = SerialDToH.QueryJob("DxH_800", "DXHQ", "H|\\!~|||DXH", "Q|1|!ORD79||||", "ORD79", "WBC");
        Assert.Contains("!Y|U|||||\r", sent);
        Assert.Contains("O|1|ORD79||!!!WBC|R|", sent);
        // The answer must end with EOT, and TakeOrders stops sending ACKs once a trailing EOT
        // appears.
        Assert.EndsWith("\u0004", sent);
    }
}

public class H31Tests
{
    [Fact]
    public void H31_StoresFieldsAtConfiguredPositions()
    {
        using (var run = new ProgramRun("H31", "H31"))
        {
            // A field layout file is written into the run's folder before the message is sent.
            // Each line names a parameter with a start index, a length and optionally a divisor;
            // the labno line gives the barcode.
            System.IO.File.WriteAllLines(System.IO.Path.Combine(run.Dir, "MachineParam.txt"), new[] { "Machine_Param:labno,strIndex:0,strLength:6", "Machine_Param:WBC,strIndex:10,strLength:4,strDecimal:10", "Machine_Param:HGB,strIndex:15,strLength:4,strDecimal:10" });
            // Indexes count from the character after ENQ: 0 to 5 is LAB612, 10 to 13 is "0075" and
            // 15 to 18 is "0132". Divided by 10, these give 7.5 and 13.2.
            run.Send("\u0005LAB612    0075 0132\u0003");
            Assert.Equal(new[] { "LAB612|H31_WBC|7.5", "LAB612|H31_HGB|13.2" }, run.Observations(2));
        }
    }
}

public class ElectrolytesAndUrisysWindowTests
{
    [Theory]
    [InlineData("Electroanalyzer_Elvimex", "\u0002ELVIMEX\r\n1\r\n2\r\n3\r\n4\r\n5\r\n6\r\n7\r\n8\r\nLAB527\r\n10\r\nNa=140mmol/L\r\nK=4.1mmol/L\r\nCl=101mmol/L\r\nEND\u0003",
        new[] { "LAB527|Electroanalyzer_Elvimex_Na|140", "LAB527|Electroanalyzer_Elvimex_K|4.1", "LAB527|Electroanalyzer_Elvimex_Cl|101" })]
    [InlineData("Electrolytes", "2026-12-13 10:30\nELECTROLYTES\nSample number: LAB529\nNa  140mmol/L\nK   4.1mmol/L\nCl  101mmol/L\n",
        new[] { "LAB529|Electrolytes_Na|140", "LAB529|Electrolytes_K|4.1", "LAB529|Electrolytes_Cl|101" })]
    public void StoresThroughMapBarcode(string machineClass, string message, string[] rows)
    {
        using (var run = new ProgramRun(machineClass, machineClass))
        {
            run.Send(message);
            // The expected rows are read only after SaveMapBarcode(null) has been called on the
            // run.
            run.SaveMapBarcode(null);
            Assert.Equal(rows, run.Observations(rows.Length));
        }
    }

    [Fact]
    public void Urisys2400Fenvovio_StoresThroughMapBarcode()
    {
        using (var run = new ProgramRun("DataServer.Urisys2400Fenvovio", "URISYS"))
        {
            // The barcode sits in the third O field as LAB509^1, and the GLU value is NEG^. The
            // expected rows show LAB509 with NEGATIVE for GLU and 6.0 for PH, under the machine
            // name URISYS.
            SerialDToH.Astm(run, "H|\\^&|||U2400", "P|1", "O|1||LAB509^1|", "R|1|^^^GLU|NEG^|", "R|2|^^^PH|6.0|", "L|1|N");
            run.SaveMapBarcode(null);
            Assert.Equal(new[] { "LAB509|URISYS_GLU|NEGATIVE", "LAB509|URISYS_PH|6.0" }, run.Observations(2));
        }
    }
}
