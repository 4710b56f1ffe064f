/*
 * Tests analyser interfaces whose hospital side is reached through a SQL Server connection string
 * that names the shared test database. Covered are ASTM result transfers and host queries, AU
 * fixed-width frames, and timer jobs that copy rows between the local mac_ tables and the hospital
 * tables. Each test seeds hospital rows with ProgramRun.Exec, starts the program for one class and
 * machine id, and plays the analyser with Session/Say or TakeOrder. It then reads stored
 * observations, or polls tables with Rows until the job has written them. Tests in the "LabSync"
 * collection do not run in parallel with each other, and each test uses its own lab numbers
 * because the database is shared.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using Xunit;

/// <summary>
/// The hospital SQL Server jobs: the hospital side lives in the test database (db/hospital.sql),
/// reached through the SqlClient stand-in with a SQL Server connection string.
/// </summary>
[Collection("LabSync")]
public class SqlServerTests
{
    /// <summary>
    /// ASTM low-level control characters: the ACK count in replies is how Say paces the transfer,
    /// and ENQ, ETX and EOT are what TakeOrder waits for.
    /// </summary>
    public const char STX = '\u0002', ETX = '\u0003', EOT = '\u0004', ENQ = '\u0005', ACK = '\u0006', CR = '\r';
    /// <summary>
    /// Addresses the same database as ProgramRun.Database, so rows the program writes to the
    /// hospital side can be read back through ProgramRun.Query.
    /// </summary>
    public static readonly string Hospital = "Server=127.0.0.1,3306;Database=" + ProgramRun.Database + ";User ID=dataserver;Password=dataserver";
    /// <summary>
    /// Both the remote and the local connection-string settings point at that one database;
    /// SyncInterval=1000 is passed for the timer-driven jobs.
    /// </summary>
    static readonly string[] SqlSettings = { "SqlConnectionString=" + Hospital, "SqlConnectionString_local=" + Hospital, "SyncInterval=1000" };

    /// <summary>Rows of a query as "a|b|c", waiting until there are at least that many.</summary>
    public static string[] Rows(int atLeast, string sql, params object[] args)
    {
        // Re-runs the query on every poll and keeps the latest result; after 20000 ms it returns
        // whatever it has, possibly fewer rows, so the caller's Assert.Equal shows the mismatch. A
        // row (7, "AU1", "001", 95) becomes "7|AU1|001|95".
        string[] rows = null;
        ProgramRun.Until(() => (rows = ProgramRun.Query(sql, args).Rows.Cast<DataRow>()
            .Select(r => string.Join("|", r.ItemArray.Select(Convert.ToString))).ToArray()).Length >= atLeast, 20000);
        return rows;
    }

    /// <summary>One ASTM frame: STX, frame number, record, CR, ETX, checksum, CR LF.</summary>
    static string Frame(int fn, string record)
    {
        // The checksum covers everything after STX up to and including ETX. For fn 1 and "L|1|N",
        // the codes 49+76+124+49+124+78+13+3 add up to 516, and 516 % 256 = 4 gives "04".
        string body = fn + record + CR + ETX;
        return STX + body + (body.Sum(c => c) % 256).ToString("X2") + "\r\n";
    }

    /// <summary>Sends ENQ, each record as a frame and EOT, each after the ACK of the one before.</summary>
    static void Session(ProgramRun run, params string[] records)
    {
        // Each Say waits for a new ACK before the next frame goes. Frame numbers run 1..7 and then
        // wrap to 0 on the eighth record, and EOT is sent without waiting because no ACK follows
        // it.
        Say(run, ENQ.ToString());
        for (int i = 0; i < records.Length; i++) Say(run, Frame((i + 1) % 8, records[i]));
        run.Send(EOT.ToString());
    }

    static void Say(ProgramRun run, string text)
    {
        // Counts the ACKs before sending, so only an ACK that arrives after this text counts.
        // After 10000 ms the wait gives up silently, and later assertions report the failure.
        int acks = run.Replies.Count(c => c == ACK);
        run.Send(text);
        ProgramRun.Until(() => run.Replies.Count(c => c == ACK) > acks, 10000);
    }

    /// <summary>Plays the analyser's side of the host's order: ACKs the ENQ and every frame.</summary>
    static string TakeOrder(ProgramRun run)
    {
        // Handles an order sent as a single frame: it acknowledges the ENQ, then the first frame
        // ending in ETX, and returns once EOT appears. The returned text holds all replies,
        // including earlier ACKs, so callers check it with Contains.
        run.WaitReply(ENQ.ToString());
        run.Send(ACK.ToString());
        run.WaitReply(ETX.ToString());
        run.Send(ACK.ToString());
        return run.WaitReply(EOT.ToString());
    }

    static void HospitalOrder(string reqNo, string name, int testCode, string paramCode, string machine, string assay)
    {
        // Seeds the chain an order query resolves: the hospital test row, the machine, the machine
        // parameter "machine_assay", and the mapping from ParamCode to that parameter. "insert
        // ignore" lets a machine or parameter that already exists be seeded again without failing.
        ProgramRun.Exec("insert into TestDetail_CallaRo(ReqNo,PatName,Age,PatSex,IPOP,TestCode,TestName,ParamCode,ParamName) values(@p0,@p1,'45','M','OP',@p2,'KFT',@p3,'Creatinine')", reqNo, name, testCode, paramCode);
        ProgramRun.Exec("insert ignore into mac_machinemaster(MACHINEID,MachineName) values(@p0,@p0)", machine);
        ProgramRun.Exec("insert ignore into mac_machineparam(Machine_ParamID,MACHINEID,AssayNo) values(@p0,@p1,@p2)", machine + "_" + assay, machine, assay);
        ProgramRun.Exec("insert into mac_param_master(LabObservation_ID,Machine_ParamID) values(@p0,@p1)", paramCode, machine + "_" + assay);
    }

    [Fact]
    public void ACLTOP300MIVOTOR_StoresResults()
    {
        // The stored parameter is expected as machine id, test and unit ("_PT_s"), and the sample
        // as the O record's third field.
        using (var run = new ProgramRun("ACLTOP300MIVOTOR", "ACLTOP300MIVOTOR", SqlSettings))
        {
            Session(run, "H|@^\\|||ACL-TOP|||||LIS||P|1394-97|", "P|1", "O|1|ACL1||^^^PT|R", "R|1|^^^PT|12.5|s||||F", "L|1|N");
            Assert.Equal(new[] { "ACL1|ACLTOP300MIVOTOR_PT_s|12.5" }, run.Observations(1));
        }
    }

    [Fact]
    public void ACLTOP300MIVOTOR_AnswersQueryFromHospital()
    {
        // The order must carry AssayNo 020 from mac_machineparam, not ParamCode 801. The patient
        // name appears without its space, and mac_data must receive the hospital row's TestCode
        // and IPOP.
        HospitalOrder("ACLQ1", "JOHN DOE", 12, "801", "ACLTOP300MIVOTOR", "020");
        using (var run = new ProgramRun("ACLTOP300MIVOTOR", "ACLTOP300MIVOTOR", SqlSettings))
        {
            Session(run, "H|@^\\|||ACL-TOP|||||LIS||P|1394-97|", "Q|1|^ACLQ1||ALL||||||||O", "L|1|N");
            string order = TakeOrder(run);
            Assert.Contains("P|1||||^JOHNDOE||||||||\rO|1|ACLQ1||^^^020|R||||||||||P||||||||||Q\rL|1|F\r" + ETX, order);
            Assert.Equal(new[] { "ACLQ1|801|12|OP" }, Rows(1, "select LabNo, LabObservation_ID, TestCode, IPOP from mac_data where LabNo='ACLQ1'"));
        }
    }

    [Fact]
    public void CobaseC311mivotor_StoresResults()
    {
        using (var run = new ProgramRun("CobaseC311mivotor", "CobaseC311mivotor", SqlSettings))
        {
            // The result's test field "^^^989/" is expected as parameter "_989": the trailing
            // slash and the unit are not part of it.
            Session(run, "H|\\^&|||c311^1|||||host|RSUPL^BATCH|P|1", "P|1|", "O|1|COB1|0^5001^1^^S1^SC|^^^989^|R", "R|1|^^^989/|12.3|mg/dL||N||F||||20261213", "L|1|N");
            Assert.Equal(new[] { "COB1|CobaseC311mivotor_989|12.3" }, run.Observations(1));
        }
    }

    [Fact]
    public void CobaseC311mivotor_AnswersQueryFromHospital()
    {
        // The sample number is the third component of the query's field 3. The reply pads it to 22
        // characters, right-aligned, and the C record carries name, age and sex from the seeded
        // hospital row.
        HospitalOrder("COBQ1", "JANE ROE", 13, "802", "CobaseC311mivotor", "989");
        using (var run = new ProgramRun("CobaseC311mivotor", "CobaseC311mivotor", SqlSettings))
        {
            Session(run, "H|\\^&|||c311^1|||||host|TSREQ^REAL|P|1", "Q|1|^^COBQ1^0050^50001^001^^S1^SC||ALL||||||||O", "L|1|N");
            string order = TakeOrder(run);
            Assert.Contains("O|1|" + "COBQ1".PadLeft(22) + "|0^50001^001^^S1^SC|^^^989^|R||||||A||||1||||||||||O|||||\rC|1|L|JANE ROE^^45^M^|G\rL|1|N\r" + ETX, order);
        }
    }

    /// <summary>An AU frame: sample no at 13..34, sex at 38, age at 39..41, 11-character results from 104.</summary>
    static string AuResult(string labNo, string sex, string age, params string[] results) =>
        STX + ("D 0101001    " + labNo.PadRight(22) + "   " + sex + age).PadRight(104) + string.Concat(results.Select(r => r.PadRight(11))) + ETX;

    [Fact]
    public void AU700_talvalix_StoresAndCopiesResultsToHospital()
    {
        // equipmentID=7 is written as EquipmentID in v_biochemistryEI. Only two 11-character
        // result blocks are sent, yet three observations are expected: the job adds test 1111 with
        // reading 70 after 020. The reply must be exactly one ACK, and the hospital view shows
        // 95.0 as 95.
        using (var run = new ProgramRun("AU700_talvalix", "AU700_talvalix", SqlSettings.Concat(new[] { "equipmentID=7" }).ToArray()))
        {
            run.Send(AuResult("AU1", "M", "045", "020  1.2", "001 95.0"));
            Assert.Equal(new[] { "AU1|AU700_talvalix_020|1.2", "AU1|AU700_talvalix_1111|70", "AU1|AU700_talvalix_001|95.0" }, run.Observations(3));
            Assert.Equal(ACK.ToString(), run.Replies);
            Assert.Equal(new[] { "7|AU1|001|95", "7|AU1|020|1.2", "7|AU1|1111|70" },
                Rows(3, "select EquipmentID, `Sample No`, EquipmnetTestID, `Equipment Result` from v_biochemistryEI where `Sample No`='AU1' order by EquipmnetTestID"));
            Assert.Equal(new[] { "1", "1", "1" }, Rows(3, "select isSync from mac_observation where Machine_ID='AU700_talvalix' and isSync=1"));
        }
    }

    [Fact]
    public void AU700_talvalix_AnswersQueryFromHospital()
    {
        // EquipmentID 7 matches the equipmentID setting. The reply starts with an ACK, then a
        // frame that turns the query's leading R into S and adds "E", the gender letter, age, the
        // name padded to 20, the RegCode padded to 40, and the test code.
        ProgramRun.Exec("insert into eisample_tests(SampleNo,EquipmentID,EquipmentTestCode,PatientName,RegCode,Gender,Age,TestComponentname,SampleType) values('AUQ1',7,'20','RAM KUMAR','REG9','Male','45','Creatinine','Serum')");
        using (var run = new ProgramRun("AU700_talvalix", "AU700_talvalix", SqlSettings.Concat(new[] { "equipmentID=7" }).ToArray()))
        {
            string query = "R 0101001    AUQ1        ";
            run.Send(STX + query + ETX);
            string order = "S" + query.Substring(1) + "    EM04500" + "RAM KUMAR".PadRight(20) + "REG9".PadRight(40) + " 20";
            Assert.Equal(ACK + (STX + order + ETX), run.WaitReply(ETX.ToString()));
            // A sample number with an N, booked with no gender: the order keeps both as they are.
            ProgramRun.Exec("insert into eisample_tests(SampleNo,EquipmentID,EquipmentTestCode,PatientName,RegCode,Gender,Age,TestComponentname,SampleType) values('AUN2',7,'20','SITA','REG8','','45','Creatinine','Serum')");
            query = "R 0101002    AUN2        ";
            run.Send(STX + query + ETX);
            // A blank gender leaves a space where "M" stood; EndsWith is used because the replies
            // to the first query are still in the buffer.
            order = "S" + query.Substring(1) + "    E 04500" + "SITA".PadRight(20) + "REG8".PadRight(40) + " 20";
            Assert.EndsWith(STX + order + ETX, run.WaitReply(order + ETX));
        }
    }

    [Fact]
    public void H9Database_ImportsNewChromatogramRows()
    {
        // This row exists before the program starts, and the assertion expects only the later row,
        // so rows present at start are not imported. The reading "006.2" is stored as "6.2".
        ProgramRun.Exec("insert into LIS_CHROMOTOGRAM(LIS_MACHNAME,LIS_LABID,LIS_MACHTESTID,LIS_RESULT) values('H9','OLD1','A1C','5.0')");
        using (var run = new ProgramRun("H9Database", "H9Database", SqlSettings))
        {
            ProgramRun.Exec("insert into LIS_CHROMOTOGRAM(LIS_MACHNAME,LIS_LABID,LIS_MACHTESTID,LIS_RESULT) values('H9','H9LAB1','A1C','006.2')");
            Assert.Equal(new[] { "H9LAB1|H9Database_A1C|6.2" }, run.Observations(1));
        }
    }

    [Fact]
    public void MivotorMacSync_CopiesReadingsToHospital()
    {
        // TmParamCode 701 comes through the mac_param_master mapping and Testcode 55 from the
        // hospital row with that ParamCode. In TmDate the seconds of dtEntry become 00, and isSync
        // is set to 1 once the row is copied.
        ProgramRun.Exec("insert into test_master(LabObservation_id) values('701')");
        ProgramRun.Exec("insert into mac_param_master(LabObservation_ID,Machine_ParamID) values('701','MMS_GLU')");
        ProgramRun.Exec("insert into TestDetail_CallaRo(ReqNo,TestCode,ParamCode) values('MMS1',55,'701')");
        using (var run = new ProgramRun("MivotorMacSync", "MMS", SqlSettings))
        {
            ProgramRun.Exec("insert into mac_observation(LabNo,Machine_ID,Machine_ParamID,Reading,dtEntry) values('MMS1','MMS','MMS_GLU','5.4','2026-12-13 10:20:30')");
            Assert.Equal(new[] { "MMS|MMS1|701|5.4|12/13/2026 10:20:00|MMS_GLU|55" },
                Rows(1, "select TmMachineId,VstDestination,TmParamCode,TmResult,TmDate,Machine_ParamID,Testcode from InterfaceData_CallaRo where VstDestination='MMS1'"));
            Assert.Equal(new[] { "1" }, Rows(1, "select isSync from mac_observation where LabNo='MMS1' and isSync=1"));
        }
    }

    [Fact]
    public void MivotorMacSync2_CopiesHospitalTestsAndReadings()
    {
        // VstDestination gets the lab number cut at its hyphen ("MS2A-F" becomes "MS2A"). The
        // hospital test row is copied into mac_data under the full number, and the observation
        // gets both isSync and Macissync set.
        ProgramRun.Exec("insert into mac_param_master(LabObservation_ID,Machine_ParamID) values('702','MS2_GLU')");
        ProgramRun.Exec("insert into TestDetail_CallaRo(ReqNo,PatName,TestCode,TestName,ParamCode,ParamName) values('MS2A-F','ANU',66,'Sugar','702','Glucose')");
        using (var run = new ProgramRun("MivotorMacSync2", "MS2", SqlSettings))
        {
            ProgramRun.Exec("insert into mac_observation(LabNo,Machine_ID,Machine_ParamID,Reading) values('MS2A-F','MS2','MS2_GLU','7.1')");
            Assert.Equal(new[] { "MS2|MS2A|702|7.1|MS2_GLU|66" },
                Rows(1, "select TmMachineId,VstDestination,TmParamCode,TmResult,Machine_ParamID,Testcode from InterfaceData_CallaRo where VstDestination='MS2A'"));
            Assert.Equal(new[] { "MS2A-F|ANU|66|Sugar|702|Glucose" }, Rows(1, "select LabNo,PName,TestCode,InvestigationName,LabObservation_ID,LabObservationName from mac_data where LabNo='MS2A-F'"));
            Assert.Equal(new[] { "1|1" }, Rows(1, "select isSync,Macissync from mac_observation where LabNo='MS2A-F' and isSync=1"));
        }
    }

    [Fact]
    public void MivotorMacSync3_CopiesHospitalTestsAndReadings()
    {
        // Two directions are checked: a mac_data row ("MS3A-R") goes to InterfaceData_CallaRo as
        // "MS3A" and gets IsSync, and the hospital row MS3B goes into mac_data, marking the
        // matching observation Macissync.
        ProgramRun.Exec("insert into TestDetail_CallaRo(ReqNo,PatName,TestCode,TestName,ParamCode,ParamName) values('MS3B','VED',88,'Lipid','704','Cholesterol')");
        using (var run = new ProgramRun("MivotorMacSync3", "MS3", SqlSettings))
        {
            ProgramRun.Exec("insert into mac_data(LabNo,LabObservation_ID,Reading,MachineName,Machine_ParamID,TestCode,SyncdtEntry) values('MS3A-R','703','8.2','MS3','MS3_GLU','77',now())");
            ProgramRun.Exec("insert into mac_observation(LabNo,Machine_ID,Machine_ParamID,Reading) values('MS3B','MS3','MS3_CHOL','180')");
            Assert.Equal(new[] { "MS3|MS3A|703|8.2|MS3_GLU|77" },
                Rows(1, "select TmMachineId,VstDestination,TmParamCode,TmResult,Machine_ParamID,Testcode from InterfaceData_CallaRo where VstDestination='MS3A'"));
            Assert.Equal(new[] { "1" }, Rows(1, "select IsSync from mac_data where LabNo='MS3A-R' and IsSync=1"));
            Assert.Equal(new[] { "MS3B|VED|88|704" }, Rows(1, "select LabNo,PName,TestCode,LabObservation_ID from mac_data where LabNo='MS3B'"));
            Assert.Equal(new[] { "1" }, Rows(1, "select Macissync from mac_observation where LabNo='MS3B' and Macissync=1"));
            // A reading the hospital table refuses for a while is sent once the table takes it again.
            ProgramRun.Exec("rename table InterfaceData_CallaRo to InterfaceData_CallaRo_off");
            // The finally block restores the table even when the wait fails, so later tests and
            // the retry below find it again.
            try
            {
                ProgramRun.Exec("insert into mac_data(LabNo,LabObservation_ID,Reading,MachineName,Machine_ParamID,TestCode,SyncdtEntry) values('MS3C','705','9.4','MS3','MS3_UREA','79',now())");
                Assert.True(ProgramRun.Until(() => run.Window.IndexOf("InterfaceData_CallaRo", StringComparison.OrdinalIgnoreCase) >= 0, 10000), run.Window);
            }
            finally { ProgramRun.Exec("rename table InterfaceData_CallaRo_off to InterfaceData_CallaRo"); }
            // Rows polls for up to 20000 ms, long enough for the job's next run to insert MS3C
            // once the table is back.
            Assert.Equal(new[] { "MS3|MS3C|705|9.4|MS3_UREA|79" },
                Rows(1, "select TmMachineId,VstDestination,TmParamCode,TmResult,Machine_ParamID,Testcode from InterfaceData_CallaRo where VstDestination='MS3C'"));
        }
    }
}
