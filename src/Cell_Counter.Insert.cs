/*
 * Decodes a hex-encoded analyser message, reads the lab number from O| records and the test and
 * reading from R| records, and adds one row per reading to a Mac_Observation. It then rounds the
 * readings whose Param appears in the DLC setting and moves the gap to 100 onto "_%N" rows before
 * saving. It writes the shared fields msg and rr.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data;

public partial class Cell_Counter
{
    public void Insert(string Data)
    {
      try
      {
        msg = "";
        // Each "02" and "04" pair is removed from the hex text before it is turned into ASCII.
        Data = Data.Replace("02", "").Replace("04", "").Trim();
        Data = Util.HexString2Ascii(Data);
        string[] lines = Data.Split('\n');

        lines = Data.Split('\r');

        string labno = "";
        string reading = "";
        string it = "";

        Mac_Observation m = new Mac_Observation();
        for (int i = 0; i < lines.Length; i++)
        {
          if (lines[i].StartsWith("O|"))
          {
            // The lab number is the third pipe field up to the first caret, e.g. "O|1|12345^A"
            // gives "12345", and it is used for each R| record until the next O| line.
            labno = lines[i].Split('|')[2].Split('^')[0].Trim();
          }
          if (lines[i].StartsWith("R|"))
          {
            // For example, "R|1|^^^CBC^^^WBC|7.456" gives test "WBC" and reading "7.46", so Param
            // becomes Machine + "_WBC".
            it = lines[i].Split('|')[2].Replace("^^^CBC^^^","").Trim();
            reading = lines[i].Split('|')[3].Trim();

            m.LabNo = labno;
            // Flagged, blank or other non-numeric readings such as ">" or "----" are kept
            // as text, because they cannot be parsed as numbers.
            decimal val;
            if (reading.Contains(">") | reading.Contains("<") | reading.Contains("----") | !decimal.TryParse(reading, out val))
            {
              rr = reading.Trim();
            }
            else
            {
              rr = System.Math.Round(val, 2).ToString();
            }
            m.Machine = Machine;
            m.Param = Machine + "_" + it;
            m.Suffix = "";
            m.Reading = rr.Trim();


            // Readings that come before any O| record are not added.
            if (labno != "")
            {
              m.AddRecord();
            }
          }
        }

        if (m.dtRecord.Rows.Count > 0)
        {
          string dlc = Util.getApp("DLC");
          double per = 100;
          double pp = 0;

          foreach (DataRow dr in m.dtRecord.Rows)
          {
            // This is a substring check against the whole setting text.
            if (dlc.Contains(dr["Param"].ToString()))
            {
              // Readings are rounded to whole numbers and padded to two digits, e.g. 7.6 becomes
              // "08".
              dr["Reading"] = System.Math.Round(Util.GetDouble(dr["Reading"]), 0).ToString().PadLeft(2, '0');
              pp += Util.GetDouble(dr["Reading"]);
              
            }
          }

          m.dtRecord.AcceptChanges();

          // For readings 60, 30 and 5, pp is 95 and per is 5, so a "_%N" row reading 60 becomes
          // "65". When the sum is over 100, per is negative and lowers that row.
          per = pp == 0 ? 0 : 100 - pp;
          if (per != 0)
          {
            foreach (DataRow dr in m.dtRecord.Rows)
            {
              if (dr["Param"].ToString().Contains("_%N"))
              {
                dr["Reading"] = System.Math.Round(Util.GetDouble(dr["Reading"]) + per, 0).ToString().PadLeft(2, '0');
              }
            }    
          }

          m.dtRecord.AcceptChanges();
          m.Insert();

        }
      }
      catch (Exception excpt)
      {
        // Any failure, such as a record with too few fields, is logged by its message only and is
        // not rethrown.
        new DataLog() { strPrefix = "Exception" }.GeneralLog(excpt.Message);
      }
    }
}
