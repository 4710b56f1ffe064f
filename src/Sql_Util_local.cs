/*
 * Mirrors Sql_Util against a second SQL Server database, whose connection string comes from the
 * SqlConnectionString_local app setting read through Sql_Util.getApp. Query methods take raw
 * command text. exeQuery and exeScalar own a short-lived connection, getDS and getDT hand
 * connection handling to SqlDataAdapter, and the Tnx methods run inside a transaction the caller
 * opened on its own connection. exeScalar and getMachine_To_LabNo call Sql_Util's GetString and
 * GetInt rather than this class's copies, while exeScalarTnx converts its result with
 * Convert.ToString instead.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;

public sealed class Sql_Util_local
{
    public static string getConString()
    {
        // Reads the key through Sql_Util.getApp rather than the getApp below; both read the same
        // appSettings, and a missing key gives null.
        return Sql_Util.getApp("SqlConnectionString_local");
    }
    public static string getApp(string str)
    {
        // Returns null for a key that is not present in appSettings.
        return ConfigurationManager.AppSettings[str];
    }
    /// <summary>
    /// Return instance of the sql connection
    /// </summary>
    public static SqlConnection GetSqlCon()
    {
        // Hands back an unopened connection that the caller must open and dispose.
        return new SqlConnection(getConString());
    }
    /// <summary>
    /// Execute query string which doesn't return any value
    /// </summary>
    /// <param name="qstr">Query String</param>
    public static void exeQuery(string qstr)
    {
        SqlConnection objCon = new SqlConnection(getConString());
        SqlCommand objSqlCmd = new SqlCommand();
        objSqlCmd.CommandText = qstr;
        objSqlCmd.CommandType = CommandType.Text;
        objSqlCmd.Connection = objCon;
        // Because the connection is opened outside the try, one that fails to open never reaches
        // the finally block.
        objCon.Open();
        try
        {
            objSqlCmd.ExecuteNonQuery();
        }
        finally
        {
            // The connection is released only while it is still open. If ExecuteNonQuery throws,
            // the connection is closed here and the exception continues to the caller.
            if (objCon.State == ConnectionState.Open)
            {
                objCon.Close();
                objCon.Dispose();
            }
        }
    }
    public static DataSet getDS(string qstr)
    {
        DataSet ds = new DataSet();
        SqlDataAdapter objDa = new SqlDataAdapter(qstr, getConString());
        // Fill opens the adapter's connection, runs the text and closes it again, putting each
        // result set into the DataSet as a table.
        objDa.Fill(ds);
        return ds;
    }
    public static DataTable getDT(string qstr)
    {
        DataSet ds = new DataSet();
        SqlDataAdapter objDa = new SqlDataAdapter(qstr, getConString());
        // The timeout is counted in seconds: 360000 is 100 hours, against the 30-second default
        // that getDS keeps.
        objDa.SelectCommand.CommandTimeout = 360000;
        objDa.Fill(ds);
        // Returns the first table only. Text that yields no result set leaves Tables empty, and
        // indexing it throws.
        if (ds != null)
            return ds.Tables[0];
        else
            return null;
    }
    /// <summary>
    /// Execute query string which doesn't return any value
    /// </summary>
    /// <param name="tnx">Transaction Object</param>
    /// <param name="qstr">Query String</param>
    public static void exeTnx(SqlTransaction tnx, string qstr)
    {
        SqlCommand objSqlCmd = new SqlCommand();
        objSqlCmd.CommandText = qstr;
        // The transaction must be live on an open connection; this method neither commits nor
        // closes.
        objSqlCmd.Connection = tnx.Connection;
        objSqlCmd.Transaction = tnx;
        objSqlCmd.CommandType = CommandType.Text;

        objSqlCmd.ExecuteNonQuery();
    }
    /// <summary>
    /// Execute a query and return scalar value
    /// </summary>
    /// <param name="qstr">Query String</param>
    /// <returns>Return scalar value of query</returns>
    public static string exeScalar(string qstr)
    {
        SqlConnection objCon = new SqlConnection(getConString());
        SqlCommand objSqlCmd = new SqlCommand();
        objSqlCmd.CommandText = qstr;
        objSqlCmd.CommandType = CommandType.Text;
        objSqlCmd.Connection = objCon;
        objCon.Open();
        string output = "";
        try
        {
            // Uses Sql_Util.GetString, so no row, a NULL value and blank text all come back as an
            // empty string.
            output = Sql_Util.GetString(objSqlCmd.ExecuteScalar());
        }
        finally
        {
            if (objCon.State == ConnectionState.Open)
            {
                objCon.Close();
                objCon.Dispose();
            }
        }
        return output;
    }
    /// <summary>
    /// Execute a query and return scalar value
    /// </summary>
    /// <param name="tnx">Transaction Object</param>
    /// <param name="qstr">Query String</param>
    /// <returns>Return scalar value of query</returns>
    public static string exeScalarTnx(SqlTransaction tnx, string qstr)
    {
        SqlCommand objSqlCmd = new SqlCommand();
        objSqlCmd.CommandText = qstr;
        objSqlCmd.Connection = tnx.Connection;
        objSqlCmd.Transaction = tnx;
        objSqlCmd.CommandType = CommandType.Text;
        // Unlike exeScalar, Convert.ToString keeps whitespace-only values. A NULL or missing
        // result still gives an empty string, but "  " is returned as "  " instead of "".
        return Convert.ToString(objSqlCmd.ExecuteScalar());
    }

    public static int GetInt(Object obj)
    {
        // Null, DBNull and text that trims to empty yield 0; other text goes to int.Parse, so "12"
        // gives 12 and "12a" throws FormatException.
        if (obj == null || Convert.IsDBNull(obj) || obj.ToString().Trim() == String.Empty)
            return 0;
        else
            return int.Parse(obj.ToString());
    }
    public static long GetLong(Object obj)
    {
        // Text beyond the long range throws OverflowException.
        if (obj == null || Convert.IsDBNull(obj) || obj.ToString().Trim() == String.Empty)
            return 0;
        else
            return long.Parse(obj.ToString());
    }
    public static Decimal GetDecimal(Object obj)
    {
        // Parsing follows the current culture's decimal separator, so "1.5" and "1,5" are read
        // differently depending on regional settings.
        if (obj == null || Convert.IsDBNull(obj) || obj.ToString().Trim() == String.Empty)
            return Decimal.Zero;
        else
            return Decimal.Parse(obj.ToString());
    }
    public static float GetFloat(Object obj)
    {
        if (obj == null || Convert.IsDBNull(obj) || obj.ToString().Trim() == String.Empty)
            return 0;
        else
            return float.Parse(obj.ToString());
    }
    public static double GetDouble(Object obj)
    {
        if (obj == null || Convert.IsDBNull(obj) || obj.ToString().Trim() == String.Empty)
            return 0.0;
        else
            return double.Parse(obj.ToString());
    }
    public static DateTime GetDateTime(Object obj)
    {
        // Empty input maps to the GetMinDateTime value instead of throwing.
        if (obj == null || Convert.IsDBNull(obj) || obj.ToString().Trim() == String.Empty)
            return GetMinDateTime();
        else
            return DateTime.Parse(obj.ToString());
    }
    public static DateTime GetMinDateTime()
    {
        return DateTime.Parse("01/jan/0001");
    }
    public static string GetString(Object obj)
    {
        // Returns the input's own ToString text, untrimmed, whenever it is not blank.
        if (obj == null || Convert.IsDBNull(obj) || obj.ToString().Trim() == String.Empty)
            return "";
        else
            return obj.ToString();
    }
    public static Boolean GetBoolean(Object obj)
    {
        if (obj == null || Convert.IsDBNull(obj) || obj.ToString().Trim() == String.Empty)
            return false;
        // Only True or False text in any letter case parses; numeric flags such as "0" throw
        // FormatException.
        return bool.Parse(obj.ToString());
    }
    public static Boolean isNumeric(string val)
    {
        Double dv = 0.0;
        // The parsed number is discarded; only whether the text parses as a float-style number in
        // the current culture is returned.
        return Double.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out dv);
    }
    public static string HexString2Ascii(string hexString)
    {
        hexString = hexString.Replace(" ", "");
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        // Each pair of hex digits becomes one character. With an odd digit count the final lone
        // digit is ignored, so "414" yields "A".
        for (int i = 0; i <= hexString.Length - 2; i += 2)
        {
            sb.Append(Convert.ToString(Convert.ToChar(int.Parse(hexString.Substring(i, 2), System.Globalization.NumberStyles.HexNumber))));
        }

        return sb.ToString();
    }
    public static string ConvertToHex(string asciiString)
    {
        string hex = "";
        foreach (char c in asciiString)
        {
            int tmp = c;
            // The x2 format pads to two lowercase digits, which ToUpper later raises: "a" becomes
            // "61". A character with a code above 255 gives three or four digits.
            hex += String.Format("{0:x2}", System.Convert.ToUInt32(tmp.ToString()));
        }
        return hex.ToUpper();
    }
    public static byte[] HexStringToByteArray(String s)
    {
        s = s.Replace(" ", "");
        // Each pair fills one byte. Spaces are removed first so output from ByteArrayToHexString
        // reads back; an odd number of digits throws.
        byte[] buffer = new byte[s.Length / 2];
        for (int i = 0; i < s.Length; i += 2)
            buffer[i / 2] = System.Convert.ToByte(s.Substring(i, 2), 16);
        return buffer;
    }
    public static string ByteArrayToHexString(byte[] data)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder(data.Length * 3);
        foreach (byte b in data)
            sb.Append(System.Convert.ToString(b, 16).PadLeft(2, '0').PadRight(3, ' '));
        return sb.ToString().ToUpper();
    }
    public static string getLabNo_To_Machine(string LabNo) //Lab no to Auto Analyzer Interface
    {
        // Input laid out as two characters, a four-character yyMM, two day digits, a "0" and the
        // rest loses the yyMM and the "0" through these two removals.
        string labNo = LabNo.Remove(2, 4);
        return labNo.Remove(4, 1);
    }
    public static string getMachine_To_LabNo(string MachineCode)
    {
        // Sql_Util.GetInt reads the two characters after the prefix. A value above today's day of
        // month selects last month's yyMM, so on the 10th a code with "15" gets the previous month
        // and one with "09" gets the current month.
        int mch = Sql_Util.GetInt(MachineCode.Substring(2, 2));
        DateTime dtime = DateTime.Now;
        int dd = System.DateTime.Now.Day;
        string midLabPrex;
        if (mch > dd)
        {
            dtime = DateTime.Now;
            dtime = dtime.AddMonths(-1);
            midLabPrex = MachineCode.Insert(2, dtime.ToString("yyMM"));
        }
        else
        {
            dtime = DateTime.Now;
            midLabPrex = MachineCode.Insert(2, dtime.ToString("yyMM"));
        }
        // After the four-character insertion the day digits sit at positions 6 and 7, so the "0"
        // lands right after them. The result is then left-padded with zeros to at least 12
        // characters.
        midLabPrex = midLabPrex.Insert(8, "0");
        return midLabPrex.PadLeft(12, '0');

    }
}
