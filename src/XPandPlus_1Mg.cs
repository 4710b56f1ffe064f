/*
 * Drives a serial-port analyser through the shared `GlobalData.comPort`. `load` opens that port
 * with DTR set and subscribes to `DataReceived`. Each batch of bytes is turned into hex text and
 * appended to `msg` until the text starts with "02" and ends with "03". A complete frame is
 * logged, acknowledged and converted to ASCII, with "1C" turned into newlines. It is then
 * dispatched on its second character. An "I" query stores `RequestCode` and answers with orders
 * built by `getOrderString`. An "R" frame is answered and its results are stored through `Insert`.
 * "P" and "C" get fixed replies, and "M" updates the batch row for the last `RequestCode`.
 */
using DataServer;
using System;
using System.Text;
using System.IO.Ports;
using System.Data;


public class XPandPlus_1Mg
{
    SerialPort port = new SerialPort();
    /// <summary>
    /// Space-joined hex text collected across `DataReceived` events until one frame is complete.
    /// </summary>
    string msg = "";
    string Machine = "";
    Mac_Observation objMac = new Mac_Observation();
    /// <summary>
    /// Set by an "I" query and read by a later "M" frame. It stays empty until the first query
    /// arrives.
    /// </summary>
    string RequestCode = "";
    public void load()
    {
        Machine = Util.getApp("Machine");

        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;

        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            if (port.IsOpen)
            {
                int count = port.BytesToRead;
                byte[] abc = new byte[count];
                // Reads only the bytes available now, so one frame can arrive over several events.
                port.Read(abc, 0, count);
                string data = Util.ByteArrayToHexString(abc).Trim();
                msg = msg.Trim() + " " + data.Trim();

                msg = msg.Trim();

                // Accumulated text that does not begin with "02" is discarded. Leading noise, or a
                // chunk arriving mid-frame, is therefore dropped rather than merged into the next
                // frame.
                if (!msg.StartsWith("02"))
                {
                    msg = "";
                }
                if (msg.StartsWith("02") && msg.EndsWith("03"))
                {
                    new DataLog { strPrefix = "HEX" }.GeneralLog(msg.ToString());

                    GlobalData.DisplayData(msg);
                    // The ACK goes out before any parsing, so the analyser is acknowledged even if
                    // a branch below throws.
                    SendACK();
                    // After the conversion, `str[0]` is the "02" character and fields are
                    // separated by '\n'. `Substring(1, 1)` is therefore the record type: "02 49 1C
                    // …" gives "I".
                    String str = Util.HexString2Ascii(msg.Replace("1C","0A"));
                    GlobalData.DisplayDataReading(str);
                    
                    // Default reply body, sent only by the "P" branch.
                    String str3 = "N" + Convert.ToChar(28);
                    if (str.Substring(1, 1) == "M")
                    {
                        String str4 = "1";
                        // The third character selects the value written to isSent: "R" writes -1,
                        // anything else writes 1.
                        if (str.Substring(2, 1) == "R")
                        {
                            str4 = "-1";
                        }
                        Util_local.exeQuery("update mac_batch_list set isSent=" + str4 + ",dtSent=now() where macno='" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(RequestCode) + "' ");
                    }
                    else if (str.Substring(1, 1) == "P")
                    {
                        // Reply frame is the "02" character, then the body, then a checksum
                        // computed over the body alone, then the "03" character.
                        str3 = Convert.ToChar(2).ToString() + str3 + Util.computeCheckSum(str3) + Convert.ToChar(3).ToString();

                        Byte[] bb = System.Text.Encoding.ASCII.GetBytes(str3);

                        port.Write(bb, 0, bb.Length);
                        GlobalData.DisplayDataReading(str3);
                    }
                    else if (str.Substring(1, 1) == "R")
                    {
                        // "R" and "C" frames get the same reply body, the letters M and A
                        // separated by the 28 character.
                        str3 = "M" + Convert.ToChar(28) + "A" + Convert.ToChar(28) + Convert.ToChar(28);
                        str3 = Convert.ToChar(2).ToString() + str3 + Util.computeCheckSum(str3) + Convert.ToChar(3).ToString();
                        
                        Byte[] bb = System.Text.Encoding.ASCII.GetBytes(str3);

                        port.Write(bb, 0, bb.Length);
                        GlobalData.DisplayDataReading(str3);
                        // Receives the raw hex `msg` rather than `str`, and clears `msg` itself.
                        Insert(msg);
                    }
                    else if (str.Substring(1, 1) == "C")
                    {
                        str3 = "M" + Convert.ToChar(28) + "A" + Convert.ToChar(28) + Convert.ToChar(28);
                        str3 = Convert.ToChar(2).ToString() + str3 + Util.computeCheckSum(str3) + Convert.ToChar(3).ToString();

                        Byte[] bb = System.Text.Encoding.ASCII.GetBytes(str3);

                        port.Write(bb, 0, bb.Length);
                        GlobalData.DisplayDataReading(str3);
                    }
                    else if (str.Substring(1, 1) == "I")
                    {
                        // The request code is the field after the first separator.
                        RequestCode = str.Split('\n')[1];
                        
                        str3 = getOrderString(Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(RequestCode) + "','') "), RequestCode);
                        str3 = Convert.ToChar(2).ToString() + str3 + Util.computeCheckSum(str3) + Convert.ToChar(3).ToString();

                        Byte[] bb = System.Text.Encoding.ASCII.GetBytes(str3);

                        port.Write(bb, 0, bb.Length);
                        GlobalData.DisplayDataReading(str3);

                    }
                    msg = "";
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception drops the partial frame, so the next frame is collected from scratch.
            msg = "";
            new DataLog { strPrefix = "Exception" }.GeneralLog(ex.Message);
        }
    }


    /// <summary>
    /// Builds the order body for request code `r`. With no rows it returns "N" plus the 28
    /// character. Otherwise it returns a "D" record carrying PName, `r`, the sample value, the row
    /// count and one AssayNo per row, each field followed by the 28 character. The sample value
    /// defaults to 1, becomes 3 when vialid is "2" and 2 when it is "4". For example, two rows with
    /// vialid "4" and assays A1 and A2 end in "…2…1, 2, A1, A2" with separators in between.
    /// </summary>
    String getOrderString(DataTable dt, String r)
    {
        string str = "N" + Convert.ToChar(28);
        string vial = "";
        string PName = "";
        int sample = 1;

        if (dt.Rows.Count > 0)
        {
            PName = dt.Rows[0]["PName"].ToString();
            vial = dt.Rows[0]["vialid"].ToString();

            if (vial == "2")
            {
                sample = 3;
            }
            else if (vial == "4")
            {
                sample = 2;
            }

            str = "D" + Convert.ToChar(28) + "0" + Convert.ToChar(28) + "0" + Convert.ToChar(28) + "A" + Convert.ToChar(28) + PName + Convert.ToChar(28) + r + Convert.ToChar(28) + sample + Convert.ToChar(28) + Convert.ToChar(28) + "0" + Convert.ToChar(28) + "1" + Convert.ToChar(28) + "**" + Convert.ToChar(28) + "1" + Convert.ToChar(28) + dt.Rows.Count + Convert.ToChar(28);

            foreach (DataRow dr in dt.Rows)
            {
                str = str + dr["AssayNo"].ToString() + Convert.ToChar(28);
            }
        }

        return str;
    }





    /// <summary>
    /// Reads results from a complete "R" frame given as hex text. The "1C" separators become
    /// newlines, field 3 is the lab number, and results start at field 11 in groups of four:
    /// parameter at `i`, reading at `i+1`. Fields 11, 15, 19 and so on are checked while `i` stays
    /// below Length−2. Empty parameter fields and "mg/dl" are skipped.
    /// </summary>
    public void Insert(string Data)
    {
        msg = "";
        // A new `Mac_Observation` for each call, so only the readings of this frame are inserted
        // together.
        Mac_Observation objMac = new Mac_Observation();
        try
        {
            Data = Data.Replace("1C", "0A");
            Data = Util.HexString2Ascii(Data.Trim());

            string[] spldData  = Data.Split('\n');
            string LabNo = spldData[3];
       
            for (int i = 11; i < spldData.Length-2; i += 4)
            {
                if (spldData[i] != "" && spldData[i] != "mg/dl")
                {
                    string ParamNo = spldData[i];
                    String Result = spldData[i + 1];

                    objMac.LabNo = LabNo;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + ParamNo;
                    objMac.Suffix = "";
                    objMac.Reading = Result;
                    objMac.AddRecord();

                }
            }

            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
        }
        catch (Exception ex)
        {
            new DataLog { strPrefix = "_Exception" }.GeneralLog(msg);
            GlobalData.DisplayDataReading(ex.Message.ToString());
        }
    }

    private void SendACK()
    {
        // A single ACK byte, 0x06.
        byte[] buff = Util.HexStringToByteArray("06");
        port.Write(buff, 0, buff.Length);
    }


}
