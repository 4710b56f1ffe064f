/*
 * Integration tests that build a small SQLite file of an analyser's tables, start the program for
 * one machine class against it through ProgramRun, and check the stored readings as
 * "LabNo|Param|Reading" strings and the marks written back to the file. AnalyserDb opens a new
 * connection on every call, so each Exec or Column stands alone and closes the file again. Each
 * test creates the file before the run starts and may add rows while it runs. It deletes the file
 * after the run is disposed. Several tests sleep past another sync pass and read again, to show
 * that nothing was stored twice.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

/// <summary>
/// The analyser's own database, made with the engine that stands in for Access in the program
/// (SQLite through Mono.Data.Sqlite): a file of the analyser's tables.
/// </summary>
public static class AnalyserDb
{
    /// <summary>
    /// The factory is taken from the static Instance field of a type found by reflection in the
    /// loaded assembly. If that assembly cannot be loaded, the type initializer fails and every
    /// test that touches AnalyserDb fails with it.
    /// </summary>
    static readonly DbProviderFactory F = (DbProviderFactory)Assembly.Load("Mono.Data.Sqlite, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756")
        .GetType("Mono.Data.Sqlite.SqliteFactory").GetField("Instance").GetValue(null);

    /// <summary>
    /// The test inserts use values(...) without column names, so this column order decides where
    /// each value lands. In ('2','G8LAB2',0.8,5.6,38,...) 0.8 goes to Element3, 5.6 to Element5 and
    /// 38 to IFCC, and the G8 tests expect F|0.8, HbA1c|5.6 and IFCC|38.
    /// </summary>
    public const string MeasureData = "create table MeasureData(RecNo TEXT, Barcode TEXT, Element3 REAL, Element5 REAL, IFCC REAL, DateTime DATETIME, FlagJudg TEXT, IsSync INTEGER)";

    /// <summary>A new database file holding what the statements make.</summary>
    public static string Create(params string[] sql)
    {
        // Eight hex characters of a new GUID give each test its own file. With no statements, Exec
        // only opens and closes a connection, which leaves an empty SQLite file; the test for an
        // Archive table that appears later relies on this.
        string file = Path.Combine(Path.GetTempPath(), "analyser-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".db");
        Exec(file, sql);
        return file;
    }

    static DbConnection Open(string file)
    {
        DbConnection con = F.CreateConnection();
        // Version=3 selects the SQLite 3 file format, and Default Timeout sets the default command
        // timeout to 30 seconds.
        con.ConnectionString = "Data Source=" + file + ";Version=3;Default Timeout=30";
        con.Open();
        return con;
    }

    public static void Exec(string file, params string[] sql)
    {
        // All statements run in the given order on one connection, each in its own command and
        // with no transaction. A failing statement throws and leaves the earlier ones applied.
        using (DbConnection con = Open(file))
            foreach (string s in sql)
                using (DbCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = s;
                    cmd.ExecuteNonQuery();
                }
    }

    /// <summary>The first column of each row, as text.</summary>
    public static string[] Column(string file, string sql)
    {
        using (DbConnection con = Open(file))
        using (DbCommand cmd = con.CreateCommand())
        {
            cmd.CommandText = sql;
            var dt = new DataTable();
            // The whole result is loaded before the connection closes. A NULL in the first column
            // becomes an empty string, and REAL or INTEGER values become their text, so callers
            // compare plain strings.
            using (DbDataReader r = cmd.ExecuteReader()) dt.Load(r);
            return dt.Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToArray();
        }
    }

    /// <summary>Waits until the statement's first column reads as expected.</summary>
    public static string[] WaitColumn(string file, string sql, string[] expected, int ms = 15000)
    {
        // The result of Until is ignored, so on timeout this still returns the last read and the
        // caller's Assert.Equal reports the mismatch.
        ProgramRun.Until(() => Column(file, sql).SequenceEqual(expected), ms);
        return Column(file, sql);
    }
}

/// <summary>The G8 family: unsynced MeasureData rows are stored and marked IsSync.</summary>
public class AccessG8Tests
{
    /// <summary>
    /// Each case gives the machine class, the machine code and the two Param|Reading pairs expected
    /// for G8LAB2. The OLD1 row already has IsSync 1 and must not be stored. Afterwards both rows
    /// must read IsSync 1.
    /// </summary>
    [Theory]
    [InlineData("G8_Star", "G8STAR", "F|0.8", "HbA1c|5.6")]
    [InlineData("G8database", "G8DB", "F|0.8", "HbA1c|5.6")]
    [InlineData("G8_Star_evmeria", "G8EVM", "F|0.8", "HbA1c|5.6")]
    [InlineData("G8_Dralefen", "G8DRA", "HbA1c|5.6", "IFCC|38")]
    public void MeasureData_UnsyncedRowStoredAndMarked(string machineClass, string machine, string first, string second)
    {
        string db = AnalyserDb.Create(AnalyserDb.MeasureData,
            "insert into MeasureData values('1','OLD1',0.7,5.1,32,'2026-01-05 09:00:00','',1)",
            "insert into MeasureData values('2','G8LAB2',0.8,5.6,38,'2026-01-05 10:00:00','',0)");
        // Oledb_ConStr points the program at this test's file; the settings are passed as
        // key=value strings.
        using (var run = new ProgramRun(machineClass, machine, "Oledb_ConStr=Data Source=" + db, "SyncInterval=1000"))
        {
            Assert.Equal(new[] { "G8LAB2|" + machine + "_" + first, "G8LAB2|" + machine + "_" + second }, run.Observations(2));
            Assert.Equal(new[] { "1", "1" }, AnalyserDb.WaitColumn(db, "select IsSync from MeasureData order by RecNo", new[] { "1", "1" }));
        }
        File.Delete(db);
    }
}

/// <summary>Other analysers that keep their results in an Access database.</summary>
public class AccessOtherTests
{
    [Fact]
    public void GenioS_ArchivioFractionsStoredOnce()
    {
        // The first archivio row has an empty IDpaz and is expected to be skipped. The second
        // row's five fractions are expected in column order as Albumin, Alpha 1, Alpha 2, Beta and
        // Gamma.
        string db = AnalyserDb.Create(
            "create table archivio(IDpaz TEXT, Dataesame DATETIME, fraz1 REAL, fraz2 REAL, fraz3 REAL, fraz4 REAL, fraz5 REAL)",
            "insert into archivio values('','2026-01-05 09:00:00',50,5,10,12,23)",
            "insert into archivio values('GEN1','2026-01-05 10:00:00',58.2,4.1,9.6,11.3,16.8)");
        using (var run = new ProgramRun("GenioS", "GENIO", "Oledb_ConStr=Data Source=" + db, "SyncInterval=1000"))
        {
            var rows = new[] { "GEN1|GENIO_Albumin|58.2", "GEN1|GENIO_Alpha 1|4.1", "GEN1|GENIO_Alpha 2|9.6", "GEN1|GENIO_Beta|11.3", "GEN1|GENIO_Gamma|16.8" };
            Assert.Equal(rows, run.Observations(5));
            // archivio has no sync column. Reading again after a further pass checks that the same
            // five readings were not stored a second time.
            System.Threading.Thread.Sleep(2000);
            Assert.Equal(rows, run.Observations(5));
        }
        File.Delete(db);
    }

    [Fact]
    public void QuantimateAuto_ArchiveRowsStoredAndMarked()
    {
        // Archive is the analyser's query over its SAMPLE_ITEM_TEST_RESULT table.
        string db = AnalyserDb.Create(
            "create table SAMPLE_ITEM_TEST_RESULT(SAMPLE_ID TEXT, ITEM TEXT, result REAL, TestDate DATETIME, issync INTEGER)",
            "create view Archive as select SAMPLE_ID as SampleID, ITEM as Method, result as Result, TestDate, issync as IsSync from SAMPLE_ITEM_TEST_RESULT",
            "insert into SAMPLE_ITEM_TEST_RESULT values('Q7','CRP',12.5,'2026-01-05 10:00:00',0)",
            "insert into SAMPLE_ITEM_TEST_RESULT values('Q7','PCT',0.4,'2026-01-05 09:00:00',0)");
        using (var run = new ProgramRun("Machine.QuantimateAuto", "QUANT", "Oledb_ConStr=Data Source=" + db, "SyncInterval=1000"))
        {
            // Both readings of sample Q7 are expected, although the program reads the Archive view
            // and not the table.
            Assert.Equal(new[] { "Q7|QUANT_CRP|12.5", "Q7|QUANT_PCT|0.4" }, run.Observations(2));
            // The check reads issync from SAMPLE_ITEM_TEST_RESULT itself, the table behind the
            // view.
            Assert.Equal(new[] { "1", "1" }, AnalyserDb.WaitColumn(db, "select issync from SAMPLE_ITEM_TEST_RESULT", new[] { "1", "1" }));
            System.Threading.Thread.Sleep(1500);
            // The count stays 2 after another pass, so rows already marked are not read again.
            Assert.Equal(2, run.Observations(2).Count);
        }
        File.Delete(db);
    }

    [Fact]
    public void QuantimateAuto_SyncsArchiveThatIsNotThereYetAtStart()
    {
        // The file starts with no tables. Archive is created only after about three seconds of
        // running, and its reading must still arrive, so a table missing at start does not stop
        // later passes.
        string db = AnalyserDb.Create();
        using (var run = new ProgramRun("Machine.QuantimateAuto", "QUANT", "Oledb_ConStr=Data Source=" + db, "SyncInterval=1000"))
        {
            System.Threading.Thread.Sleep(3000);
            AnalyserDb.Exec(db, "create table Archive(SampleID TEXT, Method TEXT, Result REAL, TestDate DATETIME, IsSync INTEGER)",
                "insert into Archive values('Q8','CRP',12.5,'2026-01-05 10:00:00',0)");
            Assert.Equal(new[] { "Q8|QUANT_CRP|12.5" }, run.Observations(1));
        }
        File.Delete(db);
    }
}

/// <summary>The G8 classes that keep their place in INDEX.txt, and the one that asks for the barcode.</summary>
public class AccessG8IndexTests
{
    /// <summary>INDEX.txt, which these classes only move on, holds the date to read from.</summary>
    [Theory]
    [InlineData("G8_New", "G8NEW")]
    [InlineData("G8_Accuprobe", "G8ACC")]
    // A missing result-file folder does not keep the timer from reading MeasureData.
    [InlineData("G8_Accuprobe", "G8ACC", "{dir}/Missing")]
    public void MeasureData_RowsAfterIndexDateStoredOnce(string machineClass, string machine, string file = "{dir}")
    {
        // OLD1 and OLD3 are dated before the date written to INDEX.txt and G8LAB2 after it, and
        // all three have IsSync 0. Only G8LAB2 is expected, so the index date decides and not the
        // flag. These classes give HbA1c and IFCC, not F.
        string db = AnalyserDb.Create(AnalyserDb.MeasureData,
            "insert into MeasureData values('1','OLD1',0.7,5.1,32,'2025-01-01 08:00:00','',0)",
            "insert into MeasureData values('3','OLD3',0.7,5.1,32,'2025-12-31 08:00:00','',0)",
            "insert into MeasureData values('2','G8LAB2',0.8,5.6,38,'2026-01-05 10:00:00','',0)");
        using (var run = new ProgramRun(machineClass, machine, "Oledb_ConStr=Data Source=" + db, "SyncInterval=2000", "file=" + file))
        {
            // INDEX.txt is written into run.Dir after the run has started. The sleep and the
            // second read then check that G8LAB2 is not stored again.
            File.WriteAllText(Path.Combine(run.Dir, "INDEX.txt"), "01/01/2026 00:00:00");
            var rows = new[] { "G8LAB2|" + machine + "_HbA1c|5.6", "G8LAB2|" + machine + "_IFCC|38" };
            Assert.Equal(rows, run.Observations(2));
            System.Threading.Thread.Sleep(2500);
            Assert.Equal(rows, run.Observations(2));
        }
        File.Delete(db);
    }

    [Fact]
    public void G8_RecNo_StoresOnlyRecordsWrittenAfterStart()
    {
        // Record 9 is there before the run starts and is not expected to be stored.
        string db = AnalyserDb.Create(AnalyserDb.MeasureData,
            "insert into MeasureData values('9','OLD9',0.7,5.1,32,'2026-01-05 09:00:00','',0)");
        using (var run = new ProgramRun("G8_RecNo", "G8RECNO", "Oledb_ConStr=Data Source=" + db, "SyncInterval=1000"))
        {
            // Record 10 is inserted after the start and is the only one stored. INDEX.txt then
            // holds "10", the RecNo of that record.
            AnalyserDb.Exec(db, "insert into MeasureData values('10','G8LAB10',0.8,5.6,38,'2026-01-05 10:00:00','',0)");
            Assert.Equal(new[] { "G8LAB10|G8RECNO_F|0.8", "G8LAB10|G8RECNO_HbA1c|5.6" }, run.Observations(2));
            Assert.Equal("10", File.ReadAllText(Path.Combine(run.Dir, "INDEX.txt")));
        }
        File.Delete(db);
    }

    [Fact]
    public void g8_test_StoresNewRowsOnce()
    {
        // Both rows have IsSync 0, yet only G8LAB2 is expected and not the earlier QC-1 row.
        string db = AnalyserDb.Create(AnalyserDb.MeasureData,
            "insert into MeasureData values('1','QC-1',0.7,5.1,32,'2026-01-05 09:00:00','',0)",
            "insert into MeasureData values('2','G8LAB2',0.8,5.6,38,'2026-01-05 10:00:00','',0)");
        using (var run = new ProgramRun("g8_test", "G8TEST", "Oledb_ConStr=Data Source=" + db, "SyncInterval=1000"))
        {
            Assert.Equal(new[] { "G8LAB2|G8TEST_F|0.8", "G8LAB2|G8TEST_HbA1c|5.6" }, run.Observations(2));
            System.Threading.Thread.Sleep(2000);
            // After a further pass the count is still 2, so G8LAB2 was not stored twice.
            Assert.Equal(2, run.Observations(2).Count);
            // A row of the next year is newer, though its month and day come earlier.
            AnalyserDb.Exec(db, "insert into MeasureData values('3','G8LAB3',0.9,6.2,44,'2027-01-01 09:00:00','',0)");
            Assert.Equal(new[] { "G8LAB2|G8TEST_F|0.8", "G8LAB2|G8TEST_HbA1c|5.6", "G8LAB3|G8TEST_F|0.9", "G8LAB3|G8TEST_HbA1c|6.2" }, run.Observations(4));
        }
        File.Delete(db);
    }

    [Fact]
    public void G8_pop_NewestRowMappedInWindowAndMarked()
    {
        string db = AnalyserDb.Create(AnalyserDb.MeasureData,
            "insert into MeasureData values('2','G8LAB2',0.8,5.6,38,'2026-01-05 10:00:00','',0)");
        using (var run = new ProgramRun("G8_pop", "G8POP", "Oledb_ConStr=Data Source=" + db, "SyncInterval=1000"))
        {
            // The row is marked IsSync before any reading is stored. Its reading appears only once
            // the Map Barcode G8 window is saved with null, so the barcode in the grid is kept.
            Assert.Equal(new[] { "1" }, AnalyserDb.WaitColumn(db, "select IsSync from MeasureData", new[] { "1" }));
            run.SaveMapBarcode(null, "Map Barcode G8");
            Assert.Equal(new[] { "G8LAB2|G8POP_HbA1c|5.6" }, run.Observations(1));
            // The next sample's window holds that sample alone.
            AnalyserDb.Exec(db, "insert into MeasureData values('3','G8LAB3',0.9,6.2,44,'2026-01-05 11:00:00','',0)");
            run.SaveMapBarcode(null, "Map Barcode G8");
            // Three readings are asked for within 4000 but only two are expected, which checks
            // that the second window did not store G8LAB2 again.
            Assert.Equal(new[] { "G8LAB2|G8POP_HbA1c|5.6", "G8LAB3|G8POP_HbA1c|6.2" }, run.Observations(3, 4000));
        }
        File.Delete(db);
    }
}

/// <summary>The G8's peaks (PeakData) and graph files, and Pentra 60 graphs and results.</summary>
public class AccessGraphTests
{
    const string PeakData = "create table PeakData(RecNo TEXT, Barcode TEXT, PeakNo TEXT, PeakName TEXT, PeakShape TEXT, BaseStart TEXT, BaseEnd TEXT, PeakStart TEXT, PeakTop TEXT, PeakEnd TEXT, PeakArea TEXT, PeakAreaPer TEXT, DateTime DATETIME)";

    /// <summary>
    /// Peaks reads the program's own PeakData table through ProgramRun.Query and not the analyser
    /// file. It orders by ID so rows come back in the order they were inserted.
    /// </summary>
    static string[] Peaks(string barcode) =>
        ProgramRun.Query("select concat(RecNo,'|',PeakName,'|',PeakArea,'|',DateTime) from PeakData where Barcode=@p0 order by ID", barcode).Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToArray();

    [Fact]
    public void G8_Graph_CopiesPeaksAtStartAndMovesFiles()
    {
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "g8graph-" + Guid.NewGuid().ToString("N").Substring(0, 8))).FullName;
        Directory.CreateDirectory(Path.Combine(dir, "in"));
        Directory.CreateDirectory(Path.Combine(dir, "out"));
        File.WriteAllText(Path.Combine(dir, "in", "G8LAB3.png"), "graph");
        string db = AnalyserDb.Create(PeakData, "insert into PeakData values('3','G8GRAPH3','1','A1c','0','1','2','3','4','5','120.5','5.6','2026-01-05 10:00:00')");
        // G8_Graph reaches the analyser file through ODBC. This odbc.ini defines the DSN mydns
        // with the SQLite3 driver, and ODBCINI makes the driver manager read it.
        File.WriteAllText(Path.Combine(dir, "odbc.ini"), "[mydns]\nDriver=SQLite3\nDatabase=" + db + "\n");
        Environment.SetEnvironmentVariable("ODBCINI", Path.Combine(dir, "odbc.ini"));
        // Old rows for this barcode are removed first, so Peaks returns only what this run copied.
        ProgramRun.Exec("delete from PeakData where Barcode='G8GRAPH3'");
        using (var run = new ProgramRun("G8_Graph", "G8GRAPH", "SyncInterval=1000", "PathLocation=" + dir + "/in/", "MoveLocation=" + dir + "/out/"))
        {
            Assert.Equal(new[] { "3|A1c|120.5|2026-01-05 10:00:00" }, Peaks("G8GRAPH3"));
            Assert.True(ProgramRun.Until(() => File.Exists(Path.Combine(dir, "out", "G8LAB3.png")) && !File.Exists(Path.Combine(dir, "in", "G8LAB3.png")), 10000));
        }
        Directory.Delete(dir, true);
        File.Delete(db);
    }

    [Fact]
    public void G8_New_CopiesPeaksNewerThanStored()
    {
        ProgramRun.Exec("delete from PeakData where Barcode in ('G8NEW4','G8NEW5')");
        // The program database already holds a G8NEW4 peak with the same DateTime as the one in
        // the file. Only the newer G8NEW5 must be copied, and G8NEW4 must stay a single row.
        ProgramRun.Exec("insert into PeakData(RecNo,Barcode,PeakName,DateTime) values('4','G8NEW4','A1c','2026-02-01 08:00:00')");
        string db = AnalyserDb.Create(AnalyserDb.MeasureData, PeakData,
            "insert into PeakData values('4','G8NEW4','1','A1c','0','1','2','3','4','5','99','5.0','2026-02-01 08:00:00')",
            "insert into PeakData values('5','G8NEW5','1','A1c','0','1','2','3','4','5','130.25','6.1','2026-02-01 09:30:00')");
        using (var run = new ProgramRun("G8_New", "G8NEWP", "Oledb_ConStr=Data Source=" + db, "SyncInterval=1000"))
        {
            Assert.True(ProgramRun.Until(() => Peaks("G8NEW5").Length > 0, 10000));
            System.Threading.Thread.Sleep(1500);
            Assert.Equal(new[] { "5|A1c|130.25|2026-02-01 09:30:00" }, Peaks("G8NEW5"));
            Assert.Single(Peaks("G8NEW4"));
        }
        File.Delete(db);
    }

    [Fact]
    public void G8_Accuprobe_ImportsResultFileAtStartAndMovesIt()
    {
        string inbox = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "g8acc-" + Guid.NewGuid().ToString("N").Substring(0, 8))).FullName;
        string done = Directory.CreateDirectory(Path.Combine(inbox, "done")).FullName;
        // The .mdb file holds comma-separated text lines. The expected params are TestResult and
        // StartTime, the names without their spaces, and the Sample ID line gives the lab number.
        File.WriteAllText(Path.Combine(inbox, "R1.mdb"), "Sample ID,GX55\r\nTest Result,MTB DETECTED\r\nStart Time,01/05/26 10:00\r\n");
        string db = AnalyserDb.Create(AnalyserDb.MeasureData);
        using (var run = new ProgramRun("G8_Accuprobe", "G8ACF", "Oledb_ConStr=Data Source=" + db, "file=" + inbox, "Destination=" + done))
        {
            Assert.Equal(new[] { "GX55|G8ACF_TestResult|MTB DETECTED", "GX55|G8ACF_StartTime|01/05/26 10:00" }, run.Observations(2));
            // After the import the file must appear in the Destination folder.
            Assert.True(ProgramRun.Until(() => File.Exists(Path.Combine(done, "R1.mdb")), 5000));
        }
        Directory.Delete(inbox, true);
        File.Delete(db);
    }

    [Fact]
    public void Pentra60_Graph_CopiesGraphAndStoresResult()
    {
        string bmp = Path.Combine(Path.GetTempPath(), "wbc-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".bmp");
        File.WriteAllText(bmp, "BM graph");
        string db = AnalyserDb.Create(
            "create table InterLinkGraphs(InterLinkGraphsPK INTEGER, SampleNo TEXT, AnalyzerGraphParameter TEXT, GraphFileName TEXT)",
            "create table InterLinkResultDetails(InterLinkResultDetailsPK INTEGER, SampleNo TEXT, AnalyzerTestParameter TEXT, ResultValue TEXT)",
            "insert into InterLinkGraphs values(5,'1234567','WBC','" + bmp + "')",
            "insert into InterLinkResultDetails values(8,'1234567','WBC','7.2')");
        // Old mac_graph rows for P60G are removed, so Rows[0] below belongs to this run.
        ProgramRun.Exec("delete from mac_graph where Machine_ID='P60G'");
        using (var run = new ProgramRun("Pentra60_Graph", "P60G", "Oledb_ConStr=Data Source=" + db, "SyncInterval=1000", "TargetFolder={dir}/Graphs"))
        {
            // SampleNo 1234567 is expected as 01234567, padded to eight digits. The same padded
            // number names the copied graph file.
            Assert.Equal(new[] { "01234567|P60G_WBC|7.2" }, run.Observations(1));
            // The graph copy goes under TargetFolder, in a folder named for today's date as
            // yyyyMMdd, with the name SampleNo_Param.BMP.
            string copy = Path.Combine(run.Dir, "Graphs", DateTime.Now.ToString("yyyyMMdd"), "01234567_WBC.BMP");
            Assert.True(ProgramRun.Until(() => File.Exists(copy), 5000), copy);
            Assert.Equal("BM graph", File.ReadAllText(copy));
            Assert.Equal("01234567|WBC", ProgramRun.Query("select concat(LabNo,'|',Param) from mac_graph where Machine_ID='P60G'").Rows[0][0]);
        }
        File.Delete(db);
        File.Delete(bmp);
    }
}
