/*
 * Tests folder-based analyser interfaces. FolderRun makes a temporary folder tree and starts the
 * program for one machine class with settings pointing into it. Its Drop places a result file in
 * one step, and Ends waits for a file to appear. FolderRun.Job drops one file, compares the stored
 * rows with the expected ones in order, and checks where the file went and that it left its drop
 * place. Other tests seed mac_batch_list or mac_machinemaster first, then check written order
 * files and rows marked sent, renamed image copies, or a file read at start and then deleted.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

/// <summary>
/// One run of a folder interface: its folders made beforehand ({f} in a setting is their parent),
/// then the program started with the class (Machine is the class name with '.' as '_').
/// </summary>
public sealed class FolderRun : IDisposable
{
    /// <summary>
    /// A fresh folder per run under the temp path, named "dsf-" plus the first eight hex digits of
    /// a new Guid so that runs never share files; Dispose deletes it.
    /// </summary>
    public readonly string F = Path.Combine(Path.GetTempPath(), "dsf-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    /// <summary>
    /// The program started for this folder tree; Dispose stops it before the folder is deleted.
    /// </summary>
    public readonly ProgramRun Run;

    public FolderRun(string machineClass, string[] settings, Action<FolderRun> beforeStart = null, string machine = null)
    {
        // All six subfolders exist before the program starts, since its settings point into them.
        foreach (string d in new[] { "Data", "DataBK", "In", "Orders", "Images", "Move" })
            Directory.CreateDirectory(Path.Combine(F, d));
        // beforeStart runs after the folders exist but before the program starts, so files it
        // writes are already there at the first scan (readxml, GenioGalranix, extra image
        // folders).
        beforeStart?.Invoke(this);
        // The default settings come first and the caller's after them, and "{f}" is replaced with
        // F in all, so "Filepath={f}/In" points at the In subfolder; machine, when given, replaces
        // the name derived from the class.
        Run = new ProgramRun(machineClass, machine ?? machineClass.Replace('.', '_'), new[] { "SyncInterval=1000", "Data_Path={f}/Data", "Data_Path_BK={f}/DataBK" }
            .Concat(settings).Select(s => s.Replace("{f}", F)).ToArray());
    }

    /// <summary>Puts a whole file ("Data/r.txt") in place at once, last written an hour ago.</summary>
    public void Drop(string path, string content)
    {
        // The content is written under a temporary name in F itself, which no setting watches, and
        // then moved, so the watched folder never holds a partly written file.
        string tmp = Path.Combine(F, "drop.part");
        // Latin-1 turns each character up to U+00FF into one byte, so tests can write raw bytes
        // such as the four image bytes in imagemove.
        File.WriteAllText(tmp, content, System.Text.Encoding.GetEncoding(28591));
        // The last write time is set an hour back, so the file counts as old by that time as soon
        // as it appears.
        File.SetLastWriteTime(tmp, DateTime.Now.AddHours(-1));
        // The move fails if the target name already exists in the folder.
        File.Move(tmp, Path.Combine(F, path));
    }

    /// <summary>Waits for a file: "DataBK/r.txt", or any file of a folder ("DataBK/").</summary>
    public bool Ends(string path, int ms = 15000) => ProgramRun.Until(() => path.EndsWith("/")
        ? Directory.GetFiles(Path.Combine(F, path)).Length > 0 : File.Exists(Path.Combine(F, path)), ms);

    /// <summary>
    /// One job: the file dropped ("r.txt" goes to Data), the rows "LabNo|Param|Reading" it must
    /// leave and where the file must end.
    /// </summary>
    public static void Job(string machineClass, string drop, string content, string[] rows, string endsAt, params string[] settings)
    {
        // A bare file name goes to Data, so "r.txt" becomes "Data/r.txt", while "In/r.txt" is kept
        // as given.
        if (!drop.Contains("/")) drop = "Data/" + drop;
        using (var f = new FolderRun(machineClass, settings))
        {
            f.Drop(drop, content);
            // Rows are compared in order after waiting for exactly as many rows as expected.
            Assert.Equal(rows, f.Run.Observations(rows.Length).ToArray());
            // On failure the message includes the program's window text.
            Assert.True(f.Ends(endsAt), drop + " did not end at " + endsAt + ": " + f.Run.Window);
            // The file must also have left the place it was dropped.
            Assert.False(File.Exists(Path.Combine(f.F, drop)));
        }
    }

    public void Dispose()
    {
        // The program is stopped first so it holds no files open; a failed folder delete is
        // ignored.
        Run.Dispose();
        try { Directory.Delete(F, true); } catch (Exception) { }
    }
}

public class FolderAToMTests
{
    /// <summary>
    /// Each case drops one file and expects one row and the file in DataBK under the same name:
    /// "R-AP1" is stored as AP1 and "0.52 Abs" as 0.52, 4.567 is rounded to 4.57, and the two ABO
    /// records join into "A POSITIVE" or, for Autoview_Ultra_Max, "A Positive".
    /// </summary>
    [Theory]
    [InlineData("Autoplex", "r.txt", "1\tR-AP1\tHBs_Ag\tx\t0.52 Abs\n", "AP1|Autoplex_HBsAg|0.52")]
    [InlineData("BIOSYSTEM_A15", "r.txt", "BS1\tGLU\tx\t95\n", "BS1|BIOSYSTEM_A15_GLU|95")]
    [InlineData("Autoview_Blood_Group_analyser", "r.UPL", "H|\\^&\nO|1|AV1||GROUPING\nR|1|ABO|A|\nR|2|ABO|POS|\nL|1\n", "AV1|Autoview_Blood_Group_analyser_ABO|A POSITIVE")]
    [InlineData("Autoview_Ultra_Max", "r.UPL", "H|\\^&\nO|1|AX1||GROUPING\nR|1|ABO|A|\nR|2|ABO|POS|\nL|1\n", "AX1|Autoview_Ultra_Max_ABO|A Positive")]
    [InlineData("Ceveron_Alpha", "r.txt", "\u00021H|\\^&\n\u00022O|1|CV1||^^^PT|\n\u00023R|1|^^^^^^INR|1.2|\n\u00024L|1\n", "CV1|Ceveron_Alpha_PTINR|1.2")]
    [InlineData("DLAB", "r.txt", "DL1|1|2|3|4|5|6|7|GLU|9|10|11|12|13|4.567\n", "DL1|DLAB_GLU|4.57")]
    [InlineData("DataServer.CS480Insert", "r.txt", "MSH|^~\\&|CS480\nPID|1\nOBR|1|CS1\nOBX|1|NM|GLU^Glucose|95|mg/dL\n", "CS1|DataServer_CS480Insert_GLU|95")]
    [InlineData("cheam100_demo", "r.txt", "No\tSample\tTest\tResult\n1\tR-CH1\tGLU\t5.678 mg/dL\n", "CH1|cheam100_demo_GLU|5.68")]
    [InlineData("chem_kc", "r.txt", "KC1|1|2|3|4|5|6|GLU|8|9|10|11|12|13|12.346\n", "KC1|chem_kc_GLU|12.35")]
    public void StoresFileAndMovesIt(string cls, string name, string content, string row) =>
        FolderRun.Job(cls, name, content, new[] { row }, "DataBK/" + name);

    [Theory]
    [InlineData(27)]
    [InlineData(30)]
    public void ECLAMPSIA_StoresEveryColumnOfARow(int columns)
    {
        // Column names SampleId, Bmi, then V2 up to V(columns-1), so 27 columns give V2 to V26.
        var head = new[] { "SampleId", "Bmi" }.Concat(Enumerable.Range(2, columns - 2).Select(i => "V" + i)).ToArray();
        // Data values in the same positions: the sample, 24.567 for Bmi, then each column's own
        // index.
        var data = new[] { "EC1", "24.567" }.Concat(Enumerable.Range(2, columns - 2).Select(i => i.ToString())).ToArray();
        // One row per column, the SampleId row included; only Bmi is rounded, 24.567 to 24.57.
        var rows = head.Select((h, i) => "EC1|ECLAMPSIA_" + h + "|" + (i == 1 ? "24.57" : data[i])).ToArray();
        // Semicolon-separated header and data lines with one empty line between them.
        FolderRun.Job("ECLAMPSIA", "r.txt", string.Join(";", head) + "\n\n" + string.Join(";", data) + "\n", rows, "DataBK/r.txt");
    }

    [Fact]
    public void MINICAP_Filemove_StoresFractionsOfADatLine()
    {
        // Fixed-width line: "00001", sample in 15, 246 spaces, ten 10-character names (ALB, GAM,
        // seven blank, TP), then ten 5-digit values (00562, 00123, seven 00000, 00045), 50 zeros
        // and 12 spaces.
        string line = "00001" + "MC1".PadRight(15) + new string(' ', 246) + "ALB".PadRight(10) + "GAM".PadRight(10) + new string(' ', 70) + "TP".PadRight(10)
            + "00562" + "00123" + new string('0', 35) + "00045" + new string('0', 50) + new string(' ', 12);
        // Blank name fields still give rows with empty parameter and reading; "00562" is stored as
        // 562 and "00045" as 45.
        var rows = new[] { "MC1|MINICAP_Filemove_ALB|562", "MC1|MINICAP_Filemove_GAM|123" }.Concat(Enumerable.Repeat("MC1|MINICAP_Filemove_|", 7))
            .Concat(new[] { "MC1|MINICAP_Filemove_TP|45" }).ToArray();
        FolderRun.Job("MINICAP_Filemove", "r.DAT", line + "\r\n", rows, "DataBK/r.DAT");
    }
}

public class FolderGToRTests
{
    /// <summary>
    /// Galileo "A^RH+" is split into ABDFULL2 A and Group Positive, and bgapollo "A Pos" into Full1
    /// and Full2; Cobas turns 95 into "&gt;95" by its NTE record; Cobas and Victor read from In;
    /// RapidlifeFtp's file moves as "RL1_r.txt"; nrlapollo's results come after nine header lines,
    /// and an empty line between samples does not stop the reading.
    /// </summary>
    [Theory]
    [InlineData("Galileo_BloodGroup", "r.txt", "H|\\^&\nP|1\nO|1|^GB1||^^^ABO\nR|1|^^^ABD|A^RH+|||||||F||20261213120000\nL|1|N\n", new[] { "GB1|Galileo_BloodGroup_ABDFULL2|A", "GB1|Galileo_BloodGroup_Group|Positive" }, "DataBK/r.txt")]
    [InlineData("Galileo_bgapollo.Galileo_bgapollo", "r.astm", "H|\\^&\nP|1\nO|1|GA1||^^^ABO\nR|1|^^^ABOD Full|A Pos|||||||F||20261213120000\nL|1|N\n", new[] { "GA1|Galileo_bgapollo_Galileo_bgapollo_ABOD Full1|A", "GA1|Galileo_bgapollo_Galileo_bgapollo_ABOD Full2|Positive" }, "DataBK/r.astm")]
    [InlineData("Cobas8000_Insert", "In/r.txt", "MSH|^~\\&|cobas8000\rPID|1\rSPM|1|CB1\rOBX|1|NM|GLU||95|mg/dL\rNTE|1|L|26^above\r", new[] { "CB1|Cobas8000_Insert_GLU|>95" }, "DataBK/r.txt", "Filepath={f}/In", "Filestore={f}/Data")]
    [InlineData("Victor2D", "In/r.txt", "1\tVC1\tTSH\tx\tx\t2.5\n", new[] { "VC1|Victor2D_TSH|2.5" }, "DataBK/r.txt", "Filepath={f}/In", "Filestore={f}/Data")]
    [InlineData("Responce5HResult", "r.hl7", "MSH|^~\\&|respons910\nPID|1\nOBR|1|||^^^^R51\nOBX|1|NM|^GLU||95|mg/dL\nOBX|2|NM|^HGB||13.5|g/dL\nOBX|3|NM|^PLT||251|10^3/uL", new[] { "R51|Responce5HResult_GLU|95", "R51|Responce5HResult_HGB|13.5", "R51|Responce5HResult_PLT|251" }, "DataBK/r.hl7", "Time=0")]
    [InlineData("RapidlifeFtp", "r.txt", "\u001CiPID\u001DRL1\u001CpH\u001D7.40\u0004\n", new[] { "RL1|RapidlifeFtp_iPID|RL1", "RL1|RapidlifeFtp_pH|7.40" }, "DataBK/RL1_r.txt")]
    [InlineData("DataServer.nrlapollo", "PLGF.001", "1\n2\n3\n4\n5\n6\n7\n8\n9\n1  A1  NR1  x  45.6\n", new[] { "NR1|DataServer_nrlapollo_CONC|45.6" }, "DataBK/PLGF.001")]
    [InlineData("DataServer.nrlapollo", "PLGF.002", "1\n2\n3\n4\n5\n6\n7\n8\n9\n1  A1  NR2  x  45.6\n\n2  A2  NR3  x  46.1\n", new[] { "NR2|DataServer_nrlapollo_CONC|45.6", "NR3|DataServer_nrlapollo_CONC|46.1" }, "DataBK/PLGF.002")]
    public void StoresFileAndMovesIt(string cls, string drop, string content, string[] rows, string endsAt, params string[] settings) =>
        FolderRun.Job(cls, drop, content, rows, endsAt, settings);

    [Fact]
    public void readxml_StoresFilesOnItsTimer()
    {
        // Ten empty elements t0 to t9 inside a run element, written before the program starts.
        string xml = "<run>" + string.Concat(Enumerable.Range(0, 10).Select(i => "<t" + i + " a=\"1\"/>")) + "</run>";
        using (var f = new FolderRun("readxml", new[] { "XmlFile={f}/run.xml" }, r => File.WriteAllText(Path.Combine(r.F, "run.xml"), xml)))
        {
            // The reading 5.6789 is expected rounded to 5.68.
            f.Drop("Data/r.txt", "RX1|1|2|3|4|5|6|GLU|8|9|10|11|12|13|5.6789\n");
            Assert.Equal(new[] { "RX1|readxml_GLU|5.68" }, f.Run.Observations(1).ToArray());
            // The file must reach DataBK on the program's timer.
            Assert.True(f.Ends("DataBK/r.txt"), f.Run.Window);
        }
    }
}

public class PerkinElmerGenexpertHumastarTests
{
    /// <summary>
    /// PerkinElmer parameters are named by 1-based field position: the third field 12.5 becomes
    /// "_3", 3.456 is rounded to 3.46, and an empty eighth field stores an empty reading; "DataBK/"
    /// waits for any file. GENEXPERT stores "Sample Type" as SampleType without an underscore, and
    /// draladex keeps a trailing space after the number; HUMASTAR reads the lab number from the P
    /// record.
    /// </summary>
    [Theory]
    [InlineData("PerkinElmer_New", "r.txt", "1;PN1;12.5;a;b;c;d;e;f\n", new[] { "PN1|PerkinElmer_New_3|12.5" }, "DataBK/")]
    [InlineData("PerkinElmer_Max", "In/r.txt", "1;PM1;12.5;a;b;c;d;e;f\n", new[] { "PM1|PerkinElmer_Max_3|12.5" }, "DataBK/", "Filepath={f}/In", "Filestore={f}/Data")]
    [InlineData("PerkinElmer_Max", "In/r.txt", "1;PM2;12.5;1;2;3.456;4;;a;b;c;d;e;f\n", new[] { "PM2|PerkinElmer_Max_3|12.5", "PM2|PerkinElmer_Max_4|1", "PM2|PerkinElmer_Max_5|2", "PM2|PerkinElmer_Max_6|3.46", "PM2|PerkinElmer_Max_7|4", "PM2|PerkinElmer_Max_8|" }, "DataBK/", "Filepath={f}/In", "Filestore={f}/Data")]
    [InlineData("PerkinElmer_ra", "In/r.txt", "1;PR1;12.5;a;b;c;d;e;f\n", new[] { "PR1|PerkinElmer_ra_3|12.5" }, "DataBK/", "Filepath={f}/In", "Filestore={f}/Data")]
    [InlineData("PerkinElmernewRA", "In/r.txt", "1;PA1;12.5\n", new[] { "PA1|PerkinElmernewRA_3|12.5" }, "DataBK/r.txt", "Filepath={f}/In", "Filestore={f}/Data")]
    [InlineData("PerkinElmernewRA", "In/r.txt", "1;PA2;12.5\n\n", new[] { "PA2|PerkinElmernewRA_3|12.5" }, "DataBK/r.txt", "Filepath={f}/In", "Filestore={f}/Data")]
    [InlineData("GENEXPERT_EXCEL", "r.csv", "Sample ID,GX1\nSample Type,Sputum\nTest Result,MTB NOT DETECTED\nStart Time,2026/12/13 10:00\n", new[] { "GX1|GENEXPERT_EXCELSampleType|Sputum", "GX1|GENEXPERT_EXCEL_TestResult|MTB NOT DETECTED", "GX1|GENEXPERT_EXCEL_StartTime|2026/12/13 10:00" }, "DataBK/r.csv")]
    [InlineData("GENEXPERT_Dralefen", "r.csv", "Sample ID,GD1\nSample Type,Sputum\nTest Result,MTB NOT DETECTED\n", new[] { "GD1|GENEXPERT_DralefenSampleType|Sputum", "GD1|GENEXPERT_Dralefen_TestResult|MTB NOT DETECTED" }, "DataBK/r.csv", "file={f}/Data", "Destination={f}/DataBK")]
    [InlineData("GENEXPERTdraladex", "r.csv", "Sample ID,GL1\nTest Result,HIV-1 DETECTED 1.2E03 IU/mL\n", new[] { "GL1|GENEXPERTdraladex_TestResult|HIV-1 DETECTED 1.2E03 " }, "DataBK/r.csv")]
    [InlineData("HUMASTAR200", "r.txt", "H|\\^&\nP|1||HM1\nR|1|GLU|||||x|95\nL|1\n", new[] { "HM1|HUMASTAR200_GLU|95" }, "DataBK/r.txt", "PathLocation={f}/Data/", "MoveLocation={f}/DataBK/")]
    [InlineData("HUMASTAR200_Bi", "r.astm", "H|\\^&\nP|1||HB1\nR|1|GLU|||||x|95\nL|1\n", new[] { "HB1|HUMASTAR200_Bi_GLU|95" }, "DataBK/r.astm")]
    [InlineData("HUMASTAR200_Bid", "r.astm", "H|\\^&\nP|1||HD1\nR|1|GLU|||||x|95\nL|1\n", new[] { "HD1|HUMASTAR200_Bid_GLU|95" }, "DataBK/r.astm")]
    public void StoresFileAndMovesIt(string cls, string drop, string content, string[] rows, string endsAt, params string[] settings) =>
        FolderRun.Job(cls, drop, content, rows, endsAt, settings);
}

public class FolderOrderAndImageTests
{
    /// <summary>
    /// Clears the machine's orders, adds one pending order (lab number ORD1, cup C11, assay ALB,
    /// observation "LO-" plus the machine), and adds a machine master row only when master is set.
    /// </summary>
    static void Seed(string machine, bool master)
    {
        ProgramRun.Exec("delete from mac_batch_list where Machine_ID=@p0", machine);
        ProgramRun.Exec("delete from mac_machinemaster where MACHINEID=@p0", machine);
        ProgramRun.Exec("insert into mac_batch_list(Machine_ID,LabNo,MacNo,AssayNo,LabObservation_ID) values(@p0,'ORD1','C11','ALB',@p1)", machine, "LO-" + machine);
        if (master) ProgramRun.Exec("insert into mac_machinemaster(MACHINEID,MachineName) values(@p0,@p0)", machine);
    }

    /// <summary>The pending order of mac_batch_list written as a file, and its row marked sent.</summary>
    [Theory]
    [InlineData("Autoview_Ultra", true, "Orders/", "O|1|C11||GROUPING|N|")]
    [InlineData("Autoview_Ultra_Max", true, "Orders/", "O|1|C11||GROUPING|N|")]
    [InlineData("Autoview_Ultra", true, "Orders/", "O|1|C11||GROUPING|N|", 2)]
    [InlineData("Autoview_Ultra_Max", true, "Orders/", "O|1|C11||GROUPING|N|", 2)]
    [InlineData("MINICAP_Filemove", true, "Orders/import.txt", "N\tSER\tC11             \tALB             \tT15")]
    [InlineData("HUMASTAR200_Bi", false, "Orders/C11.astm", "O|1|||ALB|false|")]
    [InlineData("HUMASTAR200_Bid", false, "Orders/ORD1.txt", "O|1|||ALB|False|")]
    public void WritesOrderFile(string cls, bool master, string file, string contains, int tests = 1)
    {
        // The "O_" prefix keeps these rows apart from rows that other tests keep under the plain
        // class name.
        string machine = "O_" + cls;
        Seed(machine, master);
        // A second test, RH, for the same lab number and cup.
        if (tests == 2) ProgramRun.Exec("insert into mac_batch_list(Machine_ID,LabNo,MacNo,AssayNo,LabObservation_ID) values(@p0,'ORD1','C11','RH',@p1)", machine, "LO2-" + machine);
        // All three order-path settings point at Orders, so the order file lands there whichever
        // setting the class reads.
        using (var f = new FolderRun(cls, new[] { "OrderPathBAK={f}/Orders", "OrderPathTRA={f}/Orders", "Data_PathA15Import={f}/Orders" }, null, machine))
        {
            Assert.True(f.Ends(file), "no order file " + file + ": " + f.Run.Window);
            // Gives the writer time to finish the file before it is read.
            Thread.Sleep(500);
            // For a folder target the first file found is read.
            string path = file.EndsWith("/") ? Directory.GetFiles(Path.Combine(f.F, file)).First() : Path.Combine(f.F, file);
            Assert.Contains(contains, File.ReadAllText(path));
            // One order message (H, P, O, L) is written for each test of the cup, none repeated.
            if (tests == 2) Assert.Equal(2, Directory.GetFiles(Path.Combine(f.F, "Orders"), "*.txt").Sum(p => File.ReadAllText(p).Split(new[] { "H|\\^&" }, StringSplitOptions.None).Length - 1));
            // The first batch row's IsSent must read "1" within 5 s.
            Assert.True(ProgramRun.Until(() => ProgramRun.Query("select IsSent from mac_batch_list where Machine_ID=@p0", machine).Rows[0][0].ToString() == "1", 5000));
        }
    }

    /// <summary>The reading of a booked barcode, and its Anti-D image labelled and filed by test id.</summary>
    [Fact]
    public void Autoview_Ultra_StoresResultAndLabelsItsImage()
    {
        Seed("Autoview_Ultra", true);
        // The order already counts as sent, so the run only handles results.
        ProgramRun.Exec("update mac_batch_list set IsSent=1 where Machine_ID='Autoview_Ultra'");
        ProgramRun.Exec("delete from mac_data where BarcodeNo='AU1'");
        // Books the barcode AU1 with test id T55, the name the image is expected to take.
        ProgramRun.Exec("insert into mac_data(LabNo,BarcodeNo,LabObservation_ID,Test_ID) values('AU1','AU1','LO-Autoview_Ultra','T55')");
        // Bitmap is loaded by its assembly-qualified name through reflection.
        var bitmap = Type.GetType("System.Drawing.Bitmap, System.Drawing, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
        using (var f = new FolderRun("Autoview_Ultra", new[] { "Image_Path={f}/Images", "checkpath={f}/Images", "ImageMove={f}/Move", "ImageBKP={f}/Cropped", "NameImage={f}/Named", "imageBK={f}/ImagesBK" },
            r => Array.ForEach(new[] { "Cropped", "Named", "ImagesBK" }, d => Directory.CreateDirectory(Path.Combine(r.F, d)))))
        {
            // A 1700 by 800 bitmap saved as Images/img.jpg, the file the Anti-D record names.
            using (var bmp = (IDisposable)Activator.CreateInstance(bitmap, 1700, 800))
                bitmap.GetMethod("Save", new[] { typeof(string) }).Invoke(bmp, new object[] { Path.Combine(f.F, "Images/img.jpg") });
            // The M record of Anti-D names img.jpg; the two ABO results are expected to join into
            // "A Positive".
            f.Drop("Data/r.UPL", "H|\\^&\nO|1|AU1||GROUPING\nM|1|Anti-A|x|x|35^\nM|1|Anti-D|^^^^^img.jpg|x|40^\nR|1|ABO|A|\nR|2|ABO|POS|\nL|1\n");
            Assert.Equal(new[] { "AU1|Autoview_Ultra_ABO|A Positive" }, f.Run.Observations(1).ToArray());
            // The image must appear as T55.jpg in Move, Cropped and Named, and under its own name
            // in ImagesBK.
            Assert.True(f.Ends("DataBK/r.UPL") && f.Ends("Move/T55.jpg") && f.Ends("Cropped/T55.jpg") && f.Ends("Named/T55.jpg") && f.Ends("ImagesBK/img.jpg"), f.Run.Window);
        }
    }

    [Fact]
    public void GenioGalranix_StoresTheFileAtStartAndDeletesIt()
    {
        // Sixty-four columns of "0"; column 1 holds the sample, column 2 total protein 6.84, and
        // column 14 the name Albumin with its value 55.12 in column 59.
        var cols = Enumerable.Repeat("0", 64).ToArray();
        cols[1] = "GG1"; cols[2] = "6.84"; cols[14] = "Albumin"; cols[59] = "55.12";
        foreach (int i in new[] { 16, 18, 20, 22, 36 }) cols[i] = "NULL";
        // Globulin in column 16 pairs with NULL in column 60 and is expected to leave no row.
        cols[16] = "Globulin"; cols[60] = "NULL";
        // PathLocation names the file itself, which beforeStart drops so it is present when the
        // program starts.
        using (var f = new FolderRun("GenioGalranix", new[] { "PathLocation={f}/Data/genio.csv" }, r => r.Drop("Data/genio.csv", "head\n" + string.Join(",", cols) + "\n")))
        {
            // Both readings are expected with one decimal: 55.12 as 55.1 and 6.84 as 6.8.
            Assert.Equal(new[] { "GG1|GenioGalranix_Albumin|55.1", "GG1|GenioGalranix_TotProtein|6.8" }, f.Run.Observations(2).ToArray());
            // The file must be deleted within 5 s.
            Assert.True(ProgramRun.Until(() => !File.Exists(Path.Combine(f.F, "Data/genio.csv")), 5000));
        }
    }

    [Fact]
    public void imagemove_MovesImagesToBackup()
    {
        using (var f = new FolderRun("imagemove", new string[0]))
        {
            // "LSHHI55.jpg" is expected in DataBK as "55.jpg", while "56.jpg" keeps its name.
            f.Drop("Data/LSHHI55.jpg", "\u00ff\u00d8\u00ff\u00e0");
            f.Drop("Data/56.jpg", "\u00ff\u00d8\u00ff\u00e0");
            Assert.True(f.Ends("DataBK/55.jpg") && f.Ends("DataBK/56.jpg"), f.Run.Window);
        }
    }
}

public class PerkinElmerRatioTests
{
    /// <summary>An empty ratio field (code 14) stores an empty reading, not the field before it.</summary>
    [Theory]
    [InlineData("PerkinElmer_New", "Data/r.txt")]
    [InlineData("PerkinElmer_ra", "In/r.txt")]
    public void PerkinElmer_EmptyRatioStoresNoEarlierValue(string cls, string drop)
    {
        // Twenty empty fields with the lab number in field 1 and "7" in field 12, the thirteenth
        // field, which stores as "_13".
        var fields = Enumerable.Repeat("", 20).ToArray();
        fields[0] = "1"; fields[1] = "PE2"; fields[12] = "7";
        using (var f = new FolderRun(cls, new[] { "Filepath={f}/In", "Filestore={f}/Data" }))
        {
            f.Drop(drop, string.Join(";", fields) + "\n");
            // Waits for twelve rows and checks two of them by membership rather than position.
            var rows = f.Run.Observations(12);
            Assert.Contains("PE2|" + cls + "_13|7", rows);
            // The empty fourteenth field must store an empty reading.
            Assert.Contains("PE2|" + cls + "_14|", rows);
        }
    }
}
