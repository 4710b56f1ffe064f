/*
 * Shared helpers for the device receivers. They read and write appSettings, run MySQL statements
 * and queries on connections built from the configured connection string, and turn nullable
 * database values into typed defaults. They also convert between text, spaced hex-pair strings and
 * bytes. Receivers turn each serial or TCP chunk into hex pairs with ByteArrayToHexString, gather
 * the pairs into a message, and get text back with HexString2Ascii and the framing helpers. The
 * checksum methods sum one frame's characters from its STX through its ETB or ETX, then reduce the
 * sum to hex digits or to one character.
 */
using System;
using System.Collections.Generic;
using System.Data;

using System.Windows.Forms;


using System.Data.Common;

using MySql.Data.MySqlClient;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;




using System.Security.Cryptography;
using System.Text;

using IO = System.IO;
using Microsoft.Win32;







/// <summary>
/// Single-byte control values, plus one-byte arrays that can be passed straight to a port or stream
/// write; the checksum methods below switch on these constants.
/// </summary>
public class ControlCodes
{
    public const byte ENQ = 0x05;
    public const byte ACK = 0x06;
    public const byte NAK = 0x15;
    public const byte EOT = 0x04;
    public const byte ETX = 0x03;
    public const byte ETB = 0x17;
    public const byte STX = 0x02;
    public const byte NEWLINE = 10;


    public static byte[] ACK_BUFF = { 0x06 };
    public static byte[] ENQ_BUFF = { 0x05 };
    public static byte[] NAK_BUFF = { 0x15 };
    public static byte[] EOT_BUFF = { 0x04 };
}

/// <summary>
/// Static helpers, called through the type name; its control constants match those in ControlCodes
/// byte for byte.
/// </summary>
public sealed class Util
{
    public const byte ENQ = 0x05;
    public const byte ACK = 0x06;
    public const byte NAK = 0x15;
    public const byte EOT = 0x04;
    public const byte ETX = 0x03;
    public const byte ETB = 0x17;
    public const byte STX = 0x02;
    public const byte NEWLINE = 10;


    public static byte[] ACK_BUFF = { 0x06 };
    public static byte[] ENQ_BUFF = { 0x05 };
    public static byte[] NAK_BUFF = { 0x15 };
    public static byte[] EOT_BUFF = { 0x04 };
    /// <summary>
    /// Every MySQL helper here builds its connection from this appSettings entry.
    /// </summary>
    public static string getConString()
    {
        return Util.getApp("ConnectionString");
    }
    /// <summary>
    /// Gives null when the key is absent from appSettings.
    /// </summary>
    public static string getApp(string str)
    {
        return System.Configuration.ConfigurationManager.AppSettings[str];
    }
    /// <summary>
    /// Writes the value into the running executable's config file and saves it. The key must
    /// already exist there: Settings[strKey] is null for an unknown key, so the assignment throws
    /// NullReferenceException.
    /// </summary>
    public static void setApp(string strKey, string strValue)
    {
        System.Configuration.Configuration key;
        key = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None);
        key.AppSettings.Settings[strKey].Value = strValue;
        key.Save();
    }
    /// <summary>
    /// A new GUID in its default hyphenated text form with the hyphens removed, which leaves 32 hex
    /// digits.
    /// </summary>
    public static string getHash()
    {
        return GetString(Guid.NewGuid()).Replace("-", "");
    }
    /// <summary>
    /// Returns an unopened connection; the caller opens and disposes it.
    /// </summary>
    public static MySqlConnection GetMySqlCon()
    {
        return new MySqlConnection(Util.getConString());
    }
    /// <summary>
    /// Open is called before the try, so if it throws there is nothing to close. Once the
    /// connection is open, it is closed and disposed even when the statement throws.
    /// </summary>
    public static void exeQuery(string qstr)
    {
        MySqlConnection con = new MySqlConnection(Util.getConString());
        MySqlCommand cmd = new MySqlCommand();
        cmd.CommandText = qstr;
        cmd.CommandType = CommandType.Text;
        cmd.Connection = con;
        con.Open();
        try
        {
            cmd.ExecuteNonQuery();
        }
        finally
        {
            if (con.State == ConnectionState.Open)
            {
                con.Close();
                con.Dispose();
            }
        }
    }
    /// <summary>
    /// The adapter opens and closes its own connection around Fill, so nothing is left open here. A
    /// query string holding several statements that return rows gives several tables.
    /// </summary>
    public static DataSet getDS(string qstr)
    {
        DataSet ds = new DataSet();
        MySqlDataAdapter d = new MySqlDataAdapter(qstr, Util.getConString());
        d.Fill(ds);
        return ds;
    }
    /// <summary>
    /// Only the first filled table is returned. A statement that returns no result set leaves
    /// Tables empty, and then Tables[0] throws.
    /// </summary>
    public static DataTable getDT(string qstr)
    {

        DataSet ds = new DataSet();
        MySqlDataAdapter d = new MySqlDataAdapter(qstr, Util.getConString());
        d.Fill(ds);
        if (ds != null)
            return ds.Tables[0];
        else
            return null;
    }
    /// <summary>
    /// The statement runs on the transaction's connection, so it commits or rolls back with the
    /// caller's other statements. The caller opens that connection and ends the transaction.
    /// </summary>
    public static void exeTnx(MySqlTransaction tnx, string qstr)
    {
        MySqlCommand cmd = new MySqlCommand();
        cmd.CommandText = qstr;
        cmd.Connection = tnx.Connection;
        cmd.Transaction = tnx;
        cmd.CommandType = CommandType.Text;
        cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// The first column of the first row, passed through GetString. No row, a NULL or an all-blank
    /// value all give "".
    /// </summary>
    public static string exeScalar(string qstr)
    {
        MySqlConnection con = new MySqlConnection(Util.getConString());
        MySqlCommand cmd = new MySqlCommand();
        cmd.CommandText = qstr;
        cmd.CommandType = CommandType.Text;
        cmd.Connection = con;
        con.Open();
        string retVal = "";
        try
        {
            retVal = Util.GetString(cmd.ExecuteScalar());
        }
        finally
        {
            if (con.State == ConnectionState.Open) { con.Close(); con.Dispose(); }
        }
        return retVal;
    }
    /// <summary>
    /// Same result rules as exeScalar, but it runs inside the caller's transaction and leaves the
    /// connection open.
    /// </summary>
    public static string exeScalarTnx(MySqlTransaction tnx, string qstr)
    {
        MySqlCommand cmd = new MySqlCommand();
        cmd.CommandText = qstr;
        cmd.Connection = tnx.Connection;
        cmd.Transaction = tnx;

        cmd.CommandType = CommandType.Text;
        return Util.GetString(cmd.ExecuteScalar());

    }
    /// <summary>
    /// The Get* converters share one rule: null, DBNull and text that is empty or only whitespace
    /// give the type's default. Any other value is parsed from its ToString() text and throws
    /// FormatException when it does not fit, for example GetInt("12.5").
    /// </summary>
    public static int GetInt(object obj)
    {
        if ((obj == null) || obj.Equals(System.DBNull.Value) || (obj.ToString().Trim() == string.Empty))
            return 0;
        return int.Parse(obj.ToString());
    }
    public static long GetLong(object obj)
    {
        if ((obj == null) || obj.Equals(System.DBNull.Value) || (obj.ToString().Trim() == string.Empty))
            return 0;
        return long.Parse(obj.ToString());
    }
    public static decimal GetDecimal(object obj)
    {
        if ((obj == null) || obj.Equals(System.DBNull.Value) || (obj.ToString().Trim() == string.Empty))
            return 0;
        return decimal.Parse(obj.ToString());
    }
    public static float GetFloat(object obj)
    {
        if ((obj == null) || obj.Equals(System.DBNull.Value) || (obj.ToString().Trim() == string.Empty))
            return 0;
        return float.Parse(obj.ToString());
    }
    public static double GetDouble(object obj)
    {
        if ((obj == null) || obj.Equals(System.DBNull.Value) || (obj.ToString().Trim() == string.Empty))
            return 0;
        return double.Parse(obj.ToString());
    }
    /// <summary>
    /// Blank input gives the value of GetMinDateTime instead of a parse.
    /// </summary>
    public static DateTime GetDateTime(object obj)
    {
        if ((obj == null) || obj.Equals(System.DBNull.Value) || (obj.ToString().Trim() == string.Empty))
            return GetMinDateTime();
        return DateTime.Parse(obj.ToString());
    }
    /// <summary>
    /// Parsed from text on each call, using the current culture's date rules.
    /// </summary>
    public static DateTime GetMinDateTime()
    {
        return DateTime.Parse("01/jan/0001");
    }

    /// <summary>
    /// Unlike the other converters this one never parses, so it cannot throw on bad text.
    /// Whitespace-only text gives "", while other text comes back untrimmed: " 5 " stays " 5 ".
    /// </summary>
    public static string GetString(object obj)
    {
        if ((obj == null) || obj.Equals(System.DBNull.Value) || (obj.ToString().Trim() == string.Empty))
            return "";
        return obj.ToString();
    }
    /// <summary>
    /// bool.Parse accepts only "true" or "false" in any letter case, with surrounding spaces
    /// allowed; "1" or "yes" throws.
    /// </summary>
    public static bool GetBoolean(object obj)
    {
        if ((obj == null) || obj.Equals(System.DBNull.Value) || (obj.ToString().Trim() == string.Empty))
            return false;
        return bool.Parse(obj.ToString());
    }

    /// <summary>
    /// Uses the current culture's separators, so "1,5" passes only where the comma is the decimal
    /// separator. NumberStyles.Float allows white space, a sign, a decimal point and an exponent,
    /// but not thousands separators.
    /// </summary>
    public static bool isNumeric(string val)
    {
        double result;
        return
        double.TryParse(val, NumberStyles.Float, CultureInfo.CurrentCulture, out result);
    }

    /// <summary>
    /// Each line is the local time padded to 25 characters, then " : " and the message, written
    /// under the Communication prefix.
    /// </summary>
    public static void Make_Log(string _msg)
    {
        DataLog dlNew = new DataLog();
        dlNew.strPrefix = "Communication";
        dlNew.GeneralLog(DateTime.Now.ToString().PadRight(25) + " : " + _msg);
    }

    /// <summary>
    /// Spaces are removed first, so "4142" and "41 42" both give "AB". The loop stops once fewer
    /// than two digits remain, so an odd trailing digit is skipped.
    /// </summary>
    public static String HexString2Ascii(String hexString)
    {
        hexString = hexString.Replace(" ", "");
        StringBuilder output = new StringBuilder();
        for (int i = 0; i <= hexString.Length - 2; i += 2)
        {
            output.Append(Convert.ToString(Convert.ToChar(
              int.Parse(hexString.Substring(i, 2), System.Globalization.NumberStyles.HexNumber))));
        }
        return output.ToString();
    }
    /// <summary>
    /// Each character's code becomes at least two hex digits, so "AB" gives "4142". Codes above
    /// 0xFF give more digits, so the two-digit pairing that HexString2Ascii reads back holds only
    /// for characters below 256.
    /// </summary>
    public static String ConvertToHex(String asciiString)
    {
        string hex = "";
        // getting ASCII Code
        string values = asciiString;
        foreach (char c in values)
        {
            int tmp = c;
            // Convert the decimal value to a hexadecimal value in string form.
            hex += String.Format("{0:x2}", System.Convert.ToUInt32(tmp.ToString()));
        }
        return hex.ToUpper();
    }
    /// <summary>
    /// Two digits make one byte after spaces are removed, so "02 31" gives {0x02, 0x31}. An odd
    /// count of digits makes the last Substring run past the end and throw.
    /// </summary>
    public static byte[] HexStringToByteArray(string s)
    {
        s = s.Replace(" ", "");
        byte[] buffer = new byte[s.Length / 2];
        for (int i = 0; i < s.Length; i += 2)
            buffer[i / 2] = Convert.ToByte(s.Substring(i, 2), 16);
        return buffer;
    }


    /// <summary>
    /// Each byte becomes two upper-case digits and a space, so {0x02, 0x0A} gives "02 0A " with a
    /// trailing space that callers trim. The receivers search this spaced form for whole pairs such
    /// as " 03 ".
    /// </summary>
    public static string ByteArrayToHexString(byte[] data)
    {
        StringBuilder sb = new StringBuilder(data.Length * 3);
        foreach (byte b in data)
            sb.Append(Convert.ToString(b, 16).PadLeft(2, '0').PadRight(3, ' '));
        return sb.ToString().ToUpper();
    }

    /// <summary>
    /// Takes each MLLP message ended by 0x1C off the front of buffer, without the text up to its
    /// 0x0B start byte; what follows the last 0x1C stays in buffer for the next read.
    /// </summary>
    public static List<string> TakeMllpMessages(ref string buffer)
    {
        List<string> messages = new List<string>();
        int end;
        while ((end = buffer.IndexOf((char)28)) >= 0)
        {
            string frame = buffer.Substring(0, end);
            buffer = buffer.Substring(end + 1);
            // IndexOf gives -1 when there is no 0x0B, and the +1 then keeps the whole frame.
            // Example: "xx" 0x0B "MSH|a" 0x1C "rest" yields "MSH|a" and leaves buffer as "rest".
            messages.Add(frame.Substring(frame.IndexOf((char)11) + 1));
        }
        return messages;
    }

    /// <summary>
    /// Takes each whole frame, from pair "02" to the first pair "03", off the front of a buffer of
    /// hex pairs; what follows stays in buffer if it opens the next frame, else buffer is emptied.
    /// </summary>
    public static List<string> TakeHexFrames(ref string buffer)
    {
        List<string> frames = new List<string>();
        // The added space lets a final "03" with nothing after it still match " 03 ". The index
        // points at the space before the pair, so end + 3 reaches just past it. For "02 41 03 02
        // 42", end is 5 and the frame is "02 41 03". Buffer becomes "02 42", which opens a frame
        // but has no end yet, so it is kept.
        int end = (buffer + " ").IndexOf(" 03 ");
        while (buffer.StartsWith("02") && end >= 0)
        {
            frames.Add(buffer.Substring(0, end + 3));
            buffer = buffer.Substring(end + 3).Trim();
            // Text after a frame that does not start with "02" cannot open a frame, so it is
            // dropped and does not block later frames.
            if (!buffer.StartsWith("02")) buffer = "";
            end = (buffer + " ").IndexOf(" 03 ");
        }
        return frames;
    }

    /// <summary>
    /// Removes each ASTM frame's STX and frame number, and its ETB or ETX, checksum and CR LF, so
    /// a record split over two frames is joined again.
    /// </summary>
    public static string StripAstmFraming(string text)
    {
        // A bare 0x03 is removed only when two hex digits and CR LF follow it. Example: STX "1H|x"
        // ETB "A5" CR LF STX "2|y" ETX "B0" CR LF becomes "H|x|y".
        return System.Text.RegularExpressions.Regex.Replace(text, "\x02[0-7]|[\x17\x03][0-9A-Fa-f]{2}\r\n", "");
    }

    /// <summary>
    /// The value of a field whose first two characters are its tag, so "a1AMP" gives "AMP"; a
    /// field that is missing or shorter than its tag gives "".
    /// </summary>
    public static string FieldValue(string[] fields, int index)
    {
        // A field of exactly two characters is only a tag and yields "" through Substring(2).
        if (index < 0 || index >= fields.Length || fields[index].Length < 2) return "";
        return fields[index].Substring(2);
    }

    /// <summary>
    /// A free path in the Data_Path_BK folder for a file archived now, named by the time as
    /// ddMMyyyyHHmmss; files archived in the same second get a numbered suffix.
    /// </summary>
    public static string BackupFileName()
    {
        // The stamp has one-second resolution, so a second file in the same second becomes
        // stamp_1.txt and a third becomes stamp_2.txt. A missing Data_Path_BK setting makes
        // Path.Combine throw ArgumentNullException.
        string stamp = DateTime.Now.ToString("ddMMyyyyHHmmss");
        string file = System.IO.Path.Combine(getApp("Data_Path_BK"), stamp + ".txt");
        for (int no = 1; System.IO.File.Exists(file); no++)
            file = System.IO.Path.Combine(getApp("Data_Path_BK"), stamp + "_" + no + ".txt");
        return file;
    }

    /// <summary>
    /// Drops four characters at index 2, then one at index 4 of the shortened text, so "1234567890"
    /// gives "12780". Input under nine characters throws ArgumentOutOfRangeException on one of the
    /// two Remove calls.
    /// </summary>
    public static string getLabNo_To_Machine(string LabNo)
    {
        string machineLabno = LabNo.Remove(2, 4);
        machineLabno = machineLabno.Remove(4, 1);
        return machineLabno;
    }
    public static string getMachine_To_LabNo(string MachineCode)
    {
        return MachineCode;

    }

    /// <summary>
    /// An STX resets the sum and is not counted. ETB or ETX is counted and ends the scan, so
    /// anything after it is ignored. The low byte of the sum becomes two upper-case hex digits.
    /// Example: STX "1A" ETX sums 0x31 + 0x41 + 0x03 = 0x75, giving "75".
    /// </summary>
    public static string computeCheckSum(string frame)
    {
        string checkSum = "00";

        int CharacterValue = 00;
        int Sum = 0;
        bool isExit = false;

        for (int i = 0; i < frame.Length; i++)
        {
            CharacterValue = System.Convert.ToInt32(frame[i]);
            switch (CharacterValue)
            {
                case ControlCodes.STX:
                    Sum = 00;
                    break;
                case ControlCodes.ETB:
                case ControlCodes.ETX:
                    Sum += CharacterValue;
                    isExit = true;
                    break;
                default:
                    Sum += CharacterValue;
                    break;
            }
            if (isExit)
            {
                break;
            }
        }

        // A zero sum, as for an empty frame, keeps "00". A single digit gets a leading zero: a sum
        // of 0x105 gives "5" and then "05".
        if (Sum > 0)
        {
            checkSum = Convert.ToString(Sum % 256, 16).ToUpper();
        }
        return checkSum.Length == 1 ? "0" + checkSum : checkSum;
    }

    public static string computeCheckSum_Elecsys(string frame)
    {
        string checkSum = "00";

        int CharacterValue = 00;
        int Sum = 0;
        bool isExit = false;

        for (int i = 0; i < frame.Length; i++)
        {
            CharacterValue = System.Convert.ToInt32(frame[i]);
            switch (CharacterValue)
            {
                case ControlCodes.STX:
                    Sum = 00;
                    break;
                case ControlCodes.ETB:
                case ControlCodes.ETX:
                    Sum += CharacterValue;
                    isExit = true;
                    break;
                default:
                    Sum += CharacterValue;
                    break;
            }
            if (isExit)
            {
                break;
            }
        }
        // The extra 3 raises every result, so STX "1A" ETX gives "78" here. An empty frame gives
        // "03" instead of "00".
        Sum += 3;
        if (Sum > 0)
        {
            checkSum = Convert.ToString(Sum % 256, 16).ToUpper();
        }
        return checkSum.Length == 1 ? "0" + checkSum : checkSum;
    }

    public static string computeCheckSum_ECI(string frame)
    {
        string checkSum = "00";

        int CharacterValue = 00;
        int Sum = 0;
        bool isExit = false;

        for (int i = 0; i < frame.Length; i++)
        {
            CharacterValue = System.Convert.ToInt32(frame[i]);
            switch (CharacterValue)
            {
                case ControlCodes.STX:
                    Sum = 00;
                    break;
                case ControlCodes.ETB:
                case ControlCodes.ETX:
                    Sum += CharacterValue;
                    isExit = true;
                    break;
                default:
                    Sum += CharacterValue;
                    break;
            }
            if (isExit)
            {
                break;
            }
        }

        if (Sum > 0)
        {
            // Bits 6 and 7 of the sum, divided by 64, are added back; then the low six bits are
            // kept and 32 is added, giving one character from space to '_'. Example: a sum of 117
            // adds (117 & 192) / 64 = 1, and 118 & 63 = 54, plus 32 gives 86, which is 'V'. A zero
            // sum still returns the two-character "00".
            checkSum = Convert.ToChar((int)(((long)Math.Round(Sum + (Sum & 192) / 64.0) & 63) + 32)).ToString();
        }

        return checkSum;
    }

}
