/*
 * Drives serial interface classes from the outside: each test starts the real program through
 * ProgramRun, writes what an analyser would send, and then checks two things. The first is the
 * reply or order the program writes back; the second is the rows it stores, read in ID order.
 * SerialJob names the machine after the class with '.' turned to '_', so expected parameter ids
 * carry that prefix. ASTM sessions and queries go through SerialDToH.Astm and SerialDToH.QueryJob,
 * and the last two tests save their results through the Map Barcode window.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

/// <summary>Serial interfaces from Elecsys2010 to Immulite200_bid, with irsis, irsis1test, Vitek2 and
/// Vitech2C_TELTAVAN: each stores what its analyser sends.</summary>
public static class SerialEToI
{
    /// <summary>
    /// An irsis-type packet: ENQ, one frame (STX, frame number, the text as hex digits, ETB,
    /// checksum, CR LF), a closing frame (ETX, checksum, CR LF), EOT. The checksum "30" is also
    /// the hex of '0' in the text.
    /// </summary>
    public static string IrsisPacket(string text)
    {
        // Each ASCII byte becomes two uppercase hex digits, so "6.0" is sent as "362E30".
        string hex = string.Concat(Encoding.ASCII.GetBytes(text).Select(b => b.ToString("X2")));
        // The text frame ends with ETB and the closing frame carries only ETX and its checksum,
        // with no text.
        return "\u0005\u00021" + hex + "\u001730\r\n\u000330\r\n\u0004";
    }

    /// <summary>
    /// The expected rows take NO as the lab number, store Key PH1 as PH and GLU2 as GLU, and keep
    /// the element text (6.0, Neg) as the reading.
    /// </summary>
    public const string IrsisText = "<?xml version=\"1.0\"?>\r\n<RESULTS>\r\n<SA ID=\"1\" NO=\"LAB601\" DATE=\"2026-12-13 10:30\">"
        + "<AR N=\"1\" Key=\"PH1\" U=\"\" R=\"\" X=\"\">6.0</AR><AR N=\"2\" Key=\"GLU2\" U=\"\" R=\"\" X=\"\">Neg</AR>\r\n</RESULTS>\r\n";
}

public class IrsisToVitech2CTests
{
    /// <summary>
    /// Both irsis classes get the same packet and must reply ACK and store the same two rows, each
    /// under its own machine name.
    /// </summary>
    [Theory]
    [InlineData("DataServer.irsis")]
    [InlineData("DataServer.irsis1test")]
    public void Irsis_StoresTheResultElements(string machineClass)
    {
        // For example, "DataServer.irsis" gives "DataServer_irsis", so the first expected row is
        // "LAB601|DataServer_irsis_PH|6.0".
        string m = machineClass.Replace('.', '_');
        ProgramRun.SerialJob(machineClass, SerialEToI.IrsisPacket(SerialEToI.IrsisText), new[] { "LAB601|" + m + "_PH|6.0", "LAB601|" + m + "_GLU|Neg" }, "\u0006");
    }

    /// <summary>
    /// Vitek2 fields start with a two-letter code, and pi is also stored as the lab number. In the
    /// Elecsys2010 frame, records share one frame and are split by CR, with frame digits wrapping
    /// from 7 to 0; its FT4 result of "----" must give no row.
    /// </summary>
    [Theory]
    [InlineData("DataServer.Vitek2", "\u0002mtrsl|piLAB602|o1ECOLI|a1AM|a4S|zz|\u0004",
        new[] { "LAB602|DataServer_Vitek2_pi|LAB602", "LAB602|DataServer_Vitek2_o1|ECOLI", "LAB602|DataServer_Vitek2_a1|AM", "LAB602|DataServer_Vitek2_a4|S" }, "\u0006")]
    [InlineData("Elecsys2010", "\u00021H|\\^&|||Elecsys\r2P|1\r3C|1\r4C|2\r5C|3\r6C|4\r7O|1|LAB605|^^LAB605^^S1^SC|^^^^TSH|R\r0R|1|^^^^TSH|2.5|uIU/mL\r1R|2|^^^^FT4|----|ng/dL\r2L|1\r\u0003",
        new[] { "LAB605|Elecsys2010_TSH|2.5" }, "\u0006")]
    public void StoresWhatTheAnalyserSends(string machineClass, string message, string[] rows, string reply)
    {
        // SerialJob checks the reply first, then requires exactly these rows in this order.
        ProgramRun.SerialJob(machineClass, message, rows, reply);
    }

    [Fact]
    public void Vitech2C_TELTAVAN_StoresOrganismAndDrugs_AndRetiresEarlierRows()
    {
        // ProgramRun clears only mac_observation, so this table is reset here by hand. The seeded
        // OLD row must then be absent from the active rows read below.
        ProgramRun.Exec("delete from mac_observation_vitek where LabNo='LAB603'");
        ProgramRun.Exec("insert into mac_observation_vitek(LabNo,Machine_ParamID,Reading) values('LAB603','OLD','earlier run')");
        // The setting replaces the config's RemoveChar value for this run only.
        using (var run = new ProgramRun("DataServer.Vitech2C_TELTAVAN", "VITEKT", "RemoveChar=~"))
        {
            // ENQ, the frame and EOT go out in one write, unlike the bare STX message sent to
            // Vitek2.
            run.Send("\u0005\u0002mtrsl|piLAB603|o1ECOLI|ad|a1AM|a2Ampicillin|a3<=2|a4S|a5S|zz|\u0003\u0004");
            Assert.Contains("\u0006", run.WaitReply("\u0006"));
            string sql = "select concat_ws('|',Machine_ParamID,ParamName,Reading,Interpretation,Type,ObservationName) from mac_observation_vitek where LabNo='LAB603' and isactive=1 order by ID";
            // Until returns false on timeout instead of throwing, so a slow store shows up as a
            // mismatch in the assertion below.
            ProgramRun.Until(() => ProgramRun.Query(sql).Rows.Count >= 5, 15000);
            // Fields before the drug group give Type 1 rows. The a1 to a5 fields fold into one
            // Type 2 row with param AM, name "+Ampicillin", reading <=2 and interpretation S. The
            // organism ECOLI is the ObservationName of every row.
            Assert.Equal(new[] { "mt||rsl||1|ECOLI", "pi||LAB603||1|ECOLI", "o1||ECOLI||1|ECOLI", "ad||||1|ECOLI", "AM|+Ampicillin|<=2|S|2|ECOLI" },
                ProgramRun.Query(sql).Rows.Cast<System.Data.DataRow>().Select(r => r[0].ToString()));
        }
    }
}

public class FujiToGem3000Tests
{
    [Fact]
    public void FUJIPORT_StoresResults()
    {
        // The lab number follows ':' on the first line. Each result line such as "1GLU-P= 95
        // mg/dl" is stored as GLU-P with reading 95, dropping the leading digit and the unit.
        ProgramRun.SerialJob("FUJIPORT", "\u0002:LAB606 U/l\r\n1GLU-P= 95 mg/dl\r\n1BUN-P= 14 mg/dl\r\n\u0003", new[] { "LAB606|FUJIPORT_GLU-P|95", "LAB606|FUJIPORT_BUN-P|14" }, "\u0006");
    }

    [Fact]
    public void FUJIcom_StoresFixedBlocks()
    {
        // The blocks have fixed widths: 35 characters of header, 15 of lab number and 36 per
        // result. PadRight keeps each block at its width, so "LAB607" gets nine trailing spaces.
        string message = "\u0002" + "FUJICOM13-12-202610:30:0".PadRight(35) + "LAB607".PadRight(15) + "GLU-P =   95".PadRight(36) + "BUN-P =   14".PadRight(36) + "\u0003";
        ProgramRun.SerialJob("FUJIcom", message, new[] { "LAB607|FUJIcom_GLU-P|95", "LAB607|FUJIcom_BUN-P|14" }, "\u0006");
    }

    /// <summary>
    /// FUS2000 finds the lab number in field 3 of O and stores "*^^Neg" as Neg. GALILEO stores
    /// "A^Pos" as "A Pos", and Gem3000 keeps "7.40" with its trailing zero.
    /// </summary>
    [Theory]
    [InlineData("FUS2000", new[] { "H|\\^&|||FUS", "P|1", "O|1||LAB608", "R|1|GLU|*^^Neg", "R|2|PH|6.0", "L|1|N" }, new[] { "LAB608|FUS2000_GLU|Neg", "LAB608|FUS2000_PH|6.0" })]
    [InlineData("GALILEO", new[] { "H|\\^&|||GALILEO", "P|1", "O|1|LAB609^1^2||^^^ABO|R", "R|1|^^^ABO|A^Pos|", "L|1|N" }, new[] { "LAB609|GALILEO_ABO|A Pos" })]
    [InlineData("Gem3000", new[] { "H|\\^&|||GEM", "P|1||LAB613", "O|1|LAB613||^^^pH", "R|1|^^^pH|7.40|", "R|2|^^^pO2|95|mmHg", "L|1|N" }, new[] { "LAB613|Gem3000_pH|7.40", "LAB613|Gem3000_pO2|95" })]
    public void StoresAstmResults(string machineClass, string[] records, string[] rows)
    {
        // The machine name equals the class name here, so the rows are read under the bare class
        // name.
        using (var run = new ProgramRun(machineClass, machineClass))
        {
            SerialDToH.Astm(run, records);
            Assert.Equal(rows, run.Observations(rows.Length));
        }
    }

    [Theory]
    [InlineData("FUS2000", "O|1||{0}", "R|1|GLU|*^^Neg", "FUS2000_GLU|Neg")]
    [InlineData("GALILEO", "O|1|{0}^1^2||^^^ABO|R", "R|1|^^^ABO|A^Pos|", "GALILEO_ABO|A Pos")]
    public void StoresEachSessionOnce(string machineClass, string order, string result, string row)
    {
        // Waiting for the first row before the second session means two rows in all show the
        // second session did not store the first again.
        using (var run = new ProgramRun(machineClass, machineClass))
        {
            SerialDToH.Astm(run, "H|\\^&", "P|1", string.Format(order, "LAB621"), result, "L|1|N");
            run.Observations(1);
            SerialDToH.Astm(run, "H|\\^&", "P|1", string.Format(order, "LAB622"), result, "L|1|N");
            Assert.Equal(new[] { "LAB621|" + row, "LAB622|" + row }, run.Observations(2));
        }
    }

    /// <summary>
    /// GALILEO answers with O sequence 2 and the query's bare lab number; Gem3000's query carries
    /// the barcode in component 2.
    /// </summary>
    [Theory]
    [InlineData("GALILEO", "Q|1|ORD86||^^^ALL", "ORD86", "ABO", "O|2|ORD86||^^^ABO|R|")]
    [InlineData("Gem3000", "Q|1|^ORD87||^^^ALL", "ORD87", "pH", "O|1|ORD87||^^^pH|R|")]
    public void AnswersQuery(string machineClass, string query, string barcode, string assay, string order)
    {
        // QueryJob returns what the program sent back, which must hold the order and end with EOT.
        string sent = SerialDToH.QueryJob(machineClass, machineClass, "H|\\^&|||HOST", query, barcode, assay);
        Assert.Contains(order, sent);
        Assert.EndsWith("\u0004", sent);
    }
}

public class H100ToICount3CPTests
{
    /// <summary>
    /// "Neg" must be stored as "Negative" and the '*' before GLU dropped. H_100 also drops the '-'
    /// from "LAB-614", and in the last two cases an empty line between results must not end the
    /// reading.
    /// </summary>
    [Theory]
    [InlineData("H100", "\u0002\r\nNo.000001\r\n2026-12-13 10:30\r\nID:LAB612\r\n LEU Neg\r\n*GLU 5.5 mmol/L\r\n\u0003", new[] { "LAB612|H100_LEU|Negative", "LAB612|H100_GLU|5.5" })]
    [InlineData("H_100", "\u0002\r\nNo.000002\r\n2026-12-13 10:30\r\nID:LAB-614\r\nCOLOR Yellow\r\nCLARITY Clear\r\n LEU Neg\r\n*GLU 5.5 mmol/L\r\n\u0003", new[] { "LAB614|H_100_LEU|Negative", "LAB614|H_100_GLU|5.5" })]
    [InlineData("H100", "\u0002\r\nNo.000003\r\n2026-12-13 10:30\r\nID:LAB613\r\n LEU Neg\r\n\r\n*GLU 5.5 mmol/L\r\n\u0003", new[] { "LAB613|H100_LEU|Negative", "LAB613|H100_GLU|5.5" })]
    [InlineData("H_100", "\u0002\r\nNo.000004\r\n2026-12-13 10:30\r\nID:LAB-616\r\nCOLOR Yellow\r\nCLARITY Clear\r\n LEU Neg\r\n\r\n*GLU 5.5 mmol/L\r\n\u0003", new[] { "LAB616|H_100_LEU|Negative", "LAB616|H_100_GLU|5.5" })]
    public void StoresWhatTheAnalyserSends(string machineClass, string message, string[] rows)
    {
        ProgramRun.SerialJob(machineClass, message, rows, "\u0006");
    }

    [Fact]
    public void HumanCount_StoresTheResultRows()
    {
        // The class keeps at most 905 characters from "SerialNo.:" and reads up to the third line
        // from the end of that window; the header line is padded so that the window ends in the tail.
        string head = "SerialNo.:0001\r\nDate:2026-12-13{0}\r\nMode:WB\r\nPatientID:LAB615\r\nName:X\r\nAge:40\r\nSex:M\r\nL7\r\nL8\r\nL9\r\nL10\r\nL11\r\nWBC\tH\t12.5\t10^9/l\r\nRBC\t\t4.50\t10^12/l\r\nEND\r\n";
        // The padding makes the head exactly 705 characters from "SerialNo.:" (905 - 200), so the
        // 905-character window ends 200 characters into the 400 '#' characters.
        string report = string.Format(head, new string('.', 905 - 200 - string.Format(head, "").Length)) + new string('#', 400) + "\r\n";
        ProgramRun.SerialJob("HumanCount", "\u0001" + report + "\u0004", new[] { "LAB615|HumanCount_WBC|12.5", "LAB615|HumanCount_RBC|4.50" }, "\u0006");
        // A report shorter than 905 characters from "SerialNo.:" is read whole.
        ProgramRun.SerialJob("HumanCount", "\u0001" + string.Format(head, "") + "\u0004", new[] { "LAB615|HumanCount_WBC|12.5", "LAB615|HumanCount_RBC|4.50" }, "\u0006");
    }

    [Fact]
    public void ICount3CP_StoresTheResultRows()
    {
        // Results run from the line after "Param" to line 41 of the report, or to its end.
        string report = "\u0001" + string.Concat(Enumerable.Repeat("HEADER\n", 7)) + "Patient ID:\tLAB616\n" + string.Concat(Enumerable.Repeat("-\n", 31))
            + "Param\tFlag\tResult\tUnit\nWBC\t\t7.5\t10^9/L\nHGB\tL\t11.2\tg/dL\n\u0004";
        ProgramRun.SerialJob("ICount3CP", report, new[] { "LAB616|ICount3CP_WBC|7.5", "LAB616|ICount3CP_HGB|11.2" }, "\u0006");
        // A report that ends before line 41 is read to its end.
        ProgramRun.SerialJob("ICount3CP", report.Replace(string.Concat(Enumerable.Repeat("-\n", 31)), ""), new[] { "LAB616|ICount3CP_WBC|7.5", "LAB616|ICount3CP_HGB|11.2" }, "\u0006");
    }
}

public class Iq300ToImmuliteTests
{
    /// <summary>
    /// IMMAGE800 strips "/1" from the assay and puts the '&gt;' flag from field 7 in front of the
    /// reading, giving "&gt;1200".
    /// </summary>
    [Theory]
    [InlineData("IQ300Smart", new[] { "H|\\^&|||IQ", "P|1||LAB617||JOHN", "O|1|LAB617||^^^UA|R||||||||||||", "R|1|^^^RBC|2|/uL||||||||20261213103000", "R|2|^^^WBC|5|/uL||||||||20261213103000", "L|1|N" }, new[] { "LAB617|IQ300Smart_RBC|2", "LAB617|IQ300Smart_WBC|5" })]
    [InlineData("IMMAGE800", new[] { "H|\\^&|||IMMAGE", "P|1", "O|1|LAB618^1||^^^ALB|R", "R|1|^^^ALB/1|3.5|g/dL|||", "R|2|^^^IGG/1|1200|mg/dL||>|", "L|1|N" }, new[] { "LAB618|IMMAGE800_ALB|3.5", "LAB618|IMMAGE800_IGG|>1200" })]
    [InlineData("Immulite2000BI", new[] { "H|\\^&|||IMMULITE", "P|1", "O|1|LAB619^1||^^^TSH|R", "R|1|^^^TSH/1|2.5|uIU/mL||||||||20261213103000", "L|1|N" }, new[] { "LAB619|Immulite2000BI_TSH|2.5" })]
    [InlineData("Immulite200_bid", new[] { "H|\\^&|||IMMULITE", "P|1", "O|1|LAB620^1||^^^FT4|R", "R|1|^^^FT4/1|1.1|ng/dL|", "L|1|N" }, new[] { "LAB620|Immulite200_bid_FT4|1.1" })]
    public void StoresAstmResults(string machineClass, string[] records, string[] rows)
    {
        using (var run = new ProgramRun(machineClass, machineClass))
        {
            SerialDToH.Astm(run, records);
            Assert.Equal(rows, run.Observations(rows.Length));
        }
    }

    /// <summary>
    /// The Immulite200_bid order is matched with its frame digit 3, which puts the O record in the
    /// third frame.
    /// </summary>
    [Theory]
    [InlineData("IMMAGE800", "Q|1|^ORD88||^^^ALL", "ORD88", "ALB", "O|1|ORD88||^^^ALB|R|")]
    [InlineData("Immulite2000BI", "Q|1|^ORD89||^^^ALL", "ORD89", "TSH", "O|1|ORD89||^^^TSH^|R|")]
    [InlineData("Immulite200_bid", "Q|1|^ORD90||^^^ALL", "ORD90", "FT4", "3O|1|ORD90||^^^FT4^|R|")]
    public void AnswersQuery(string machineClass, string query, string barcode, string assay, string order)
    {
        string sent = SerialDToH.QueryJob(machineClass, machineClass, "H|\\^&|||HOST", query, barcode, assay);
        Assert.Contains(order, sent);
        Assert.EndsWith("\u0004", sent);
    }
}

public class Ge200AndElecLorretroWindowTests
{
    [Fact]
    public void GE200_StoresThroughMapBarcode()
    {
        using (var run = new ProgramRun("GE200", "GE200"))
        {
            // The file is written after start and sets fixed positions counted from the character
            // after STX: labno at 0 to 5, GLU at 10 to 13, HB at 15 to 18. HB "0132" divided by 10
            // gives 13.2 and GLU "0095" divided by 1 gives 95.
            File.WriteAllLines(Path.Combine(run.Dir, "MachineParam.txt"), new[] { "Machine_Param:labno,strIndex:0,strLength:6", "Machine_Param:GLU,strIndex:10,strLength:4,strDecimal:1", "Machine_Param:HB,strIndex:15,strLength:4,strDecimal:10" });
            run.Send("\u0002LAB611    0095 0132\u0003\r\n");
            // A null sample number keeps what the window shows, then presses Save; rows are only
            // expected after that.
            run.SaveMapBarcode(null);
            Assert.Equal(new[] { "LAB611|GE200_GLU|95", "LAB611|GE200_HB|13.2" }, run.Observations(2));
        }
    }

    [Fact]
    public void Elec_Lorretro_StoresThroughMapBarcode()
    {
        using (var run = new ProgramRun("Elec_Lorretro", "Elec_Lorretro"))
        {
            // The message starts with ESC '!' NUL. Each "K   = 4.10 mmol/L" line gives the name
            // before '=' and a reading kept as written, such as 4.10.
            run.Send("\u001b!\u0000 ELECTROLYTE ANALYZER\n PATIENT ID: LAB604\n SAMPLE 001\nK   = 4.10 mmol/L\nNa  = 140 mmol/L\nCl  = 101 mmol/L\nCa  = 1.20 mmol/L\nV\n");
            run.SaveMapBarcode(null);
            Assert.Equal(new[] { "LAB604|Elec_Lorretro_K|4.10", "LAB604|Elec_Lorretro_Na|140", "LAB604|Elec_Lorretro_Cl|101", "LAB604|Elec_Lorretro_Ca|1.20" }, run.Observations(4));
        }
    }
}
