using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>Helpers of the serial interfaces, part 8: messages of each analyser kind.</summary>
static class S8
{
    /// <summary>A block of the dry-chemistry analyser: SOH, length, sequence, type, text, checksum, CR.</summary>
    public static string Soh(char seq, char type, string text)
    {
        string body = "!" + seq + type + text;
        return "\u0001" + body + Util_ECI(body) + "\r";
    }

    /// <summary>The reply to a block: SOH, text, checksum, CR.</summary>
    public static string SohReply(string text) => "\u0001" + text + Util_ECI(text) + "\r";

    /// <summary>The one-character checksum of the dry-chemistry blocks.</summary>
    public static string Util_ECI(string frame)
    {
        int sum = frame.Sum(c => (int)c);
        return ((char)((((long)Math.Round(sum + (sum & 192) / 64.0)) & 63) + 32)).ToString();
    }

    /// <summary>Result block text: lab number at 16, "]" in the header, then results of one
    /// character test code and a reading, each ended by "}".</summary>
    public static string Vitros250(string labNo, params string[] results) =>
        new string('0', 16) + labNo.PadRight(19) + new string(' ', 11) + "]  " + string.Concat(results.Select(r => r[0] + " " + r.Substring(1).PadRight(8) + "}"));
}

public class Serial8aTests
{
    public static IEnumerable<object[]> Jobs()
    {
        string v250 = S8.Soh('1', 'D', S8.Vitros250("LAB801", "A140.5", "B4.12"));
        string[] v250Rows = { "LAB801|65|140.5", "LAB801|66|4.12" };
        yield return new object[] { "Vitros250_HOD", v250, v250Rows, S8.SohReply("#1Y") };
        yield return new object[] { "Vitros250_evmeria", v250, v250Rows, S8.SohReply("#1Y") };
        yield return new object[] { "Vitros250_rallevio", v250, v250Rows, S8.SohReply("#1Y") };
        yield return new object[] { "Vitros250_ni", "!" + "VITROS 250 05/01/17 10:20 S1" + "LAB802".PadRight(13) + "fGLU   140.5" + "fK     4.123" + "\r\n", new[] { "LAB802|GLU|140.5", "LAB802|K|4.12" }, "\u0006" };
        yield return new object[] { "Vitros250_rentelor", "!000a" + "\n" + "FF01.000".PadRight(28) + "LAB803".PadRight(10) + "\n0000GLU   140.50 mg/dL\n0000K      4.12 mmol/L\nEND\nh0000000\n", new[] { "LAB803|GLU|140.50", "LAB803|K|4.12" }, null };
    }

    [Theory]
    [MemberData(nameof(Jobs))]
    public void StoresWhatArrives(string machineClass, string message, string[] rows, string reply)
    {
        S4.Job(machineClass, message, rows, reply);
    }
}
