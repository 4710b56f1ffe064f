/*
 * Reads a comma-separated export file from the configured path and stores selected readings per
 * lab number through a shared Mac_Observation. Load pulls the machine name and file path from
 * settings, reads the whole file and hands the text to CopyData. CopyData strips double quotes,
 * splits the text into rows, skips the header and any row whose lab number holds "NULL", and takes
 * readings from fixed column positions, pairing a parameter-name column with a reading column.
 * Each stored reading is added and inserted at once, and the file is deleted only after every row
 * has been handled without an exception.
 */
using System;
using System.Linq;
using System.IO;
using System.IO.Ports;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

public class GenioGalranix
{
    string Machine = "";
    string LabNo = "";
    string Param = "";
    string Reading = "";
    string PathLocation = "";
    string MoveLocation = "";
    /// <summary>
    /// Shared by every row and column pair; each pair overwrites LabNo, Machine, Param, Suffix and
    /// Reading before AddRecord and Insert, so no values carry over from an earlier pair.
    /// </summary>
    Mac_Observation objObservation = new Mac_Observation();

	public void Load()
	{
        Machine = Util.getApp("Machine");
        PathLocation = Util.getApp("PathLocation");
        MoveLocation = Util.getApp("MoveLocation");
        // If the file is missing, Load does nothing and CopyData is not called.
        string filename = Path.GetFileName(PathLocation);
        if (File.Exists(PathLocation))
        {
            String Line = "";
            StreamReader reader = new StreamReader(PathLocation);
            Line = reader.ReadToEnd();
            reader.Close();
            if (Line != null)
            {
                CopyData(Line);
            }
        }
	}
    public void CopyData(string line)
    {
        try
        {
            string results = line.ToString();
            // Quotes are removed before splitting, so a quoted field such as "12.5" parses as
            // 12.5; splitting on '\n' alone leaves any '\r' at the end of the last column.
            string[] result = results.Replace("\"", "").Split('\n');
            // The upper bound drops the last element and i != 0 skips the header: for
            // "hdr\nr1\nr2\n" the split gives four elements and r1 and r2 are read, but without
            // the final newline r2 would be the dropped element.
            for (int i = 0; i < result.Length - 1; i++)
            {
                if (i != 0)
                {
                    // Column 1 is the lab number; a row whose value contains "NULL" is skipped
                    // entirely, and a row with fewer than 64 columns throws, ending the whole
                    // loop.
                    LabNo = result[i].Split(',')[1];

                    if (!LabNo.Contains("NULL"))
                    {

                        // Parameter names sit in columns 14, 16, 18, 20 and 22 and their readings
                        // in columns 59 to 63, in that order.
                        Param = result[i].Split(',')[14];
                        Reading = result[i].Split(',')[59];
                        // Readings are rounded to one decimal with Math.Round's default to-even
                        // midpoint rule, so 4.56 becomes 4.6 and 4.25 becomes 4.2; a "NULL"
                        // reading gives 0 but is then filtered out by the check below.
                        Decimal d = Reading.Contains("NULL") ? 0m : Math.Round(Convert.ToDecimal(Reading.ToString()), 1);

                        if (!Param.Contains("NULL") && !Reading.Contains("NULL"))
                        {
                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Param;
                            objObservation.Suffix = "";
                            objObservation.Reading = d.ToString();
                            objObservation.AddRecord();
                            objObservation.Insert();

                        }

                        Param = result[i].Split(',')[16];
                        Reading = result[i].Split(',')[60];
                        Decimal d1 = Reading.Contains("NULL") ? 0m : Math.Round(Convert.ToDecimal(Reading.ToString()), 1);
                        if (!Param.Contains("NULL") && !Reading.Contains("NULL"))
                        {
                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Param;
                            objObservation.Suffix = "";
                            objObservation.Reading = d1.ToString();
                            objObservation.AddRecord();
                            objObservation.Insert();

                        }



                        Param = result[i].Split(',')[18];
                        Reading = result[i].Split(',')[61];
                        Decimal d2 = Reading.Contains("NULL") ? 0m : Math.Round(Convert.ToDecimal(Reading.ToString()), 1);
                        if (!Param.Contains("NULL") && !Reading.Contains("NULL"))
                        {
                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Param;
                            objObservation.Suffix = "";
                            objObservation.Reading = d2.ToString();
                            objObservation.AddRecord();
                            objObservation.Insert();

                        }


                        Param = result[i].Split(',')[20];
                        Reading = result[i].Split(',')[62];
                        Decimal d3 = Reading.Contains("NULL") ? 0m : Math.Round(Convert.ToDecimal(Reading.ToString()), 1);
                        if (!Param.Contains("NULL") && !Reading.Contains("NULL"))
                        {
                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Param;
                            objObservation.Suffix = "";
                            objObservation.Reading = d3.ToString();
                            objObservation.AddRecord();
                            objObservation.Insert();

                        }

                        Param = result[i].Split(',')[22];
                        Reading = result[i].Split(',')[63];
                        Decimal d4 = Reading.Contains("NULL") ? 0m : Math.Round(Convert.ToDecimal(Reading.ToString()), 1);
                        if (!Param.Contains("NULL") && !Reading.Contains("NULL"))
                        {
                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Param;
                            objObservation.Suffix = "";
                            objObservation.Reading = d4.ToString();
                            objObservation.AddRecord();
                            objObservation.Insert();

                        }






                        // Column 2 has no name column beside it, so its reading is always stored
                        // under the fixed parameter name TotProtein.
                        Reading = result[i].Split(',')[2];
                        Decimal dTot = Reading.Contains("NULL") ? 0m : Math.Round(Convert.ToDecimal(Reading.ToString()), 1);
                        if (!Reading.Contains("NULL"))
                        {
                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_TotProtein";
                            objObservation.Suffix = "";
                            objObservation.Reading = dTot.ToString();
                            objObservation.AddRecord();
                            objObservation.Insert();

                        }

                        // Unlike the earlier pairs, this name and reading sit in adjacent columns
                        // 36 and 37.
                        Param = result[i].Split(',')[36];
                        Reading = result[i].Split(',')[37];
                        Decimal dTot1 = Reading.Contains("NULL") ? 0m : Math.Round(Convert.ToDecimal(Reading.ToString()), 1);
                        if (!Param.Contains("NULL") && !Reading.Contains("NULL"))
                        {
                            objObservation.LabNo = LabNo;
                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + Param;
                            objObservation.Suffix = "";
                            objObservation.Reading = dTot1.ToString();
                            objObservation.AddRecord();
                            objObservation.Insert();

                        }


                    }
                }
            }
            // Reached only when every row was handled; an exception skips the delete and leaves
            // the file in place.
            File.Delete(PathLocation);
        }
        catch (Exception ex)
        {
            // The full exception text, including the stack trace, is written to the general log.
            new DataLog().GeneralLog(ex.ToString());
        }

    }
}
