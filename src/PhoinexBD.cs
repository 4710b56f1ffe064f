/*
 * Receives results over the shared serial port and stores them through BDSync. Each incoming chunk
 * is acknowledged and appended as hex text to msg, and a frame from hex 05 to hex 04 is logged and
 * passed to Insert. Insert strips per-line framing, splits the text into records, and turns each O
 * record and each qualifying R record into a row. The R rows are named from the table load reads
 * from the antibiotic database table, and all rows of a frame go out in one BDSync.Insert.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.IO.Ports;
using System.Security.Cryptography;
using MySql.Data.MySqlClient;
using System.Diagnostics;
public class PhoinexBD
{
    SerialPort port = new SerialPort();
    string msg = "", Machine = "";
    string RacNo, Pos;
    DataLog dlMsgLog = new DataLog();
    DataTable antibiotic = new DataTable();

    public void load()
    {
        try
        {
            // If the query throws, the table stays empty, so later name lookups find nothing, and
            // loading continues.
            antibiotic = new DataTable();
            antibiotic = Util.getDT("SELECT * FROM antibiotic ;");
            GlobalData.DisplayData("AntiBiotic Export Successfully");
        }
        catch (Exception ex)
        {
            GlobalData.DisplayDataReading((ex.InnerException ?? ex).ToString());
            GlobalData.DisplayData("AntiBiotic Export Failed");
        }

        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";

        GlobalData.DtrEnable = true;

        GlobalData.OpenPort();

        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen)
            return;

        int bytes = port.BytesToRead;
        byte[] buffer = new byte[bytes];
        port.Read(buffer, 0, bytes);

        string recievedData = Util.ByteArrayToHexString(buffer).Trim();
        GlobalData.DisplayData(recievedData);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(recievedData));


        // Every chunk is acknowledged as it arrives, before it is known whether it completes a
        // frame.
        SendACK();
        msg = msg.Trim() + " " + recievedData.Trim();
        msg = msg.Trim();
        // Only text beginning with 05 is kept between chunks; anything else is discarded.
        if (!msg.StartsWith("05"))
        {
            msg = "";
        }

        if (msg.StartsWith("05") && msg.EndsWith("04"))
        {
            DataLog dm = new DataLog();
            dm.strPrefix = "BD";
            dm.GeneralLog(Util.HexString2Ascii(msg));
            Insert(msg);
            msg = "";
        }

    }
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] b = Util.HexStringToByteArray("06");
        port.Write(b, 0, b.Length);
    }


    public void Insert(string Data)
    {
        // Splits the hex text on 04; the piece after the final 04 is empty and ends the method.
        string[] Data2 = Regex.Split(Data, "04");
        foreach (var item in Data2)
        {
            Data = item;






            if (string.IsNullOrEmpty(Data)) return;


            try
            {

                Data = Util.HexString2Ascii(Data);
                string[] newline = Regex.Split(Data, "\r\n");
                Data = "";
                // Every line except the piece after the last CRLF loses its first 2 and last 3
                // characters before joining, so a 10-character line keeps characters 2 to 6; a
                // line under 5 characters throws into the catch.
                for (int i = 0; i < newline.Length - 1; i++)
                {
                    Data += newline[i].Substring(2, newline[i].Length - 5);
                }
                // The joined text is split on carriage returns into records; the loop below skips
                // the piece after the last one.
                newline = Data.Split('\r');

                BDSync BDSync = new BDSync();

                string labNo = "";
                string parmname = "";
                string abtname = "";
                string abtvalue = "";
                string intr = "";
                int type;
                for (int i = 0; i < newline.Length - 1; i++)
                {


                    if (newline[i].StartsWith("O|"))
                    {
                        // In an O record, field 2 split on '^' holds the lab number in part 0 and
                        // a name in part 2; both carry over to the R records that follow.
                        labNo = newline[i].Split('|')[2].Split('^')[0].Trim();
                        parmname = newline[i].Split('|')[2].Split('^')[2].Trim();


                        type = 1;


                        BDSync.Type = type.ToString();

                        BDSync.LabNo = labNo.Trim();

                        BDSync.ObservationName = parmname.ToString();

                        BDSync.Machine = Machine.Trim();
                        // O rows use type 1 and the fixed parameter Machine plus _ORG, with the
                        // part-2 name as the reading.
                        BDSync.Param = Machine + "_" + "ORG".Trim();


                        BDSync.Reading = parmname.Trim();

                        BDSync.dtrun = "";

                        // Interpretation and ParamName are not set for an O row, so AddRecord
                        // repeats whatever the previous R row of this frame left in them.
                        BDSync.AddRecord();

                    }
                    if (newline[i].StartsWith("R|"))
                    {
                        // Only R records containing both MIC^ and |^ are stored: the code is part
                        // 5 of field 2, and the value and interpretation are parts 1 and 2 of
                        // field 3.
                        if (newline[i].Contains("MIC^") && newline[i].Contains("|^"))
                        {
                            abtname = newline[i].Split('|')[2].Split('^')[5].Trim();


                            abtvalue = newline[i].Split('|')[3].Split('^')[1].Trim();
                            intr = newline[i].Split('|')[3].Split('^')[2].Trim();


                            // Case-insensitive lookup of the code in the table's code column: a
                            // match sets Name, a miss leaves ParamName empty, and an empty table
                            // leaves the previous value.
                            foreach (DataRow dr in antibiotic.Rows)
                            {
                                if (abtname.ToLower() == dr["code"].ToString().ToLower())
                                {
                                    BDSync.ParamName = dr["Name"].ToString();
                                    break;
                                }
                                else
                                {
                                    BDSync.ParamName = "";
                                }
                            }

                            BDSync.LabNo = labNo.Trim();

                            BDSync.Machine = Machine.Trim();
                            BDSync.Param = abtname.Trim();
                            BDSync.Reading = abtvalue.Trim();
                            BDSync.Interpretation = intr.Trim();
                            BDSync.ObservationName = parmname.ToString();
                            type = 2;


                            BDSync.Type = type.ToString();

                            BDSync.dtrun = "";

                            BDSync.AddRecord();


                        }

                    }



                }
                // All rows of this piece are sent together in one call.
                if (BDSync.dtRecord.Rows.Count > 0)
                {

                    BDSync.Insert();


                }






            }
            catch (Exception ex)
            {


                // An error in one piece is shown and logged with its base exception, then the next
                // piece is handled.
                GlobalData.DisplayData("InsertException" + ex.Message.ToString());
                DataLog dm = new DataLog();

                dm.strPrefix = "Exception";
                dm.GeneralLog(ex.GetBaseException().ToString());
            }
        }

    }
}
