/*
 * Reads framed messages from the analyser over the shared serial port, saves result and QC
 * readings, and answers order queries with a test-order message. Bytes arrive in
 * `port_DataReceived`, are turned into space-separated hex text and added to `msg` until a frame
 * that starts with 02 and ends with 03 is complete. The frame's header bytes pick `QCDATA`,
 * `Insert` or `SendOrder`, and each of these clears `msg` first. `SendOrder` sets `isTransfer` and
 * keeps the sent text in `sendMsg`, so the next single-byte 15 or 06 reply is handled as the
 * instrument's answer to that order. `load` must run first, because it opens the port and attaches
 * the handler.
 */
using DataServer;
using System;
using System.IO.Ports;

public class AU480_evmeria_3
{
    public void load()
    {
        // The machine name comes from application settings and is used as the prefix for every
        // parameter code written to `Mac_Observation`.
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        // The handler runs for every chunk the port reports, so one frame may arrive over several
        // calls; `msg` holds the part received so far.
        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
    }

    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    /// <summary>
    /// True from the moment an order is written until the instrument replies with 06; while it is
    /// set, a chunk of exactly 15 or 06 is read as that reply.
    /// </summary>
    bool isTransfer = false;
    string sendMsg = "";
    
    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {

        if (port.IsOpen)
        {
            int n = port.BytesToRead;
            byte[] sByte = new byte[n];
            port.Read(sByte, 0, n);
            string dataBuffer = Util.ByteArrayToHexString(sByte).Trim();
          
            GlobalData.DisplayData(dataBuffer);
            // Chunks are joined with one space so `msg` stays as "02 44 ... 03" style hex pairs
            // whatever the chunk sizes were.
            msg = msg.Trim() + " " + dataBuffer.Trim();
            msg = msg.Trim();

            // Anything that does not begin with a frame start is dropped, so noise between frames
            // never builds up in `msg`.
            if (!msg.StartsWith("02"))
            {
                msg = "";
            }
            
            if (isTransfer)
            {
                // A 15 reply makes the stored order be sent again, framed the same way. If
                // `sendMsg` is empty, control falls through to the frame check below.
                if (dataBuffer == "15")
                {
                    msg = "";
                   if (sendMsg != "")
                   {
                       byte[] b = Util.HexStringToByteArray("02 " + Util.ConvertToHex(sendMsg) + " 03");
                       port.Write(b, 0, b.Length);
                       return;
                   }
                }
                else if (dataBuffer == "06")
                {
                    // After the order is accepted with 06, a closing frame is sent and the
                    // transfer state is cleared, so later 06 or 15 chunks are no longer treated as
                    // order replies.
                    byte[] b = Util.HexStringToByteArray("02 " + Util.ConvertToHex("SE") + " 03");
                    port.Write(b, 0, b.Length);
                    isTransfer = false;
                    return;
                }
            }
            // A complete frame is acknowledged with 06 before and after it is shown as text, and
            // only then is it dispatched on its first three bytes.
            if (msg.StartsWith("02") && msg.EndsWith("03"))
            {
                SendACK();
                GlobalData.DisplayDataReading(Util.HexString2Ascii(msg));
                SendACK();

                if (msg.StartsWith("02 44 51") && msg.EndsWith("03"))
                {
                    try
                    {
                        QCDATA(msg);
                    }
                    catch (Exception ert)
                    {
                        GlobalData.DisplayDataReading(ert.Message);
                    }
                }
                if (msg.StartsWith("02 44 20") && msg.EndsWith("03"))
                {
                    try
                    {
                        Insert(msg);
                        
                    }
                    catch (Exception ert)
                    {
                        GlobalData.DisplayDataReading(ert.Message);
                    }
                }
                else if (msg.StartsWith("02 52 20") && msg.EndsWith("03"))
                {
                    try
                    {
                        SendOrder(msg);
                    }
                    catch (Exception ert)
                    {
                        GlobalData.DisplayDataReading(ert.Message);
                    }
                }
                else
                {
                    // A complete frame with an unknown header is thrown away. For a QC frame this
                    // branch also runs, but `QCDATA` has already cleared `msg`.
                    msg = "";
                }
            }
        }

    }
    public void QCDATA(string Data)
    {
        msg = "";
        // The two fixed frames named here are removed, and the rest is split at each 03. The piece
        // after the last 03 is empty or partial, so the loop stops one short of the end.
        Data = Data.Replace("02 44 42 03", "").Replace("02 44 45 03", "").Trim();
        string[] oData = System.Text.RegularExpressions.Regex.Split(Data, "03");

        Data = "";
        Mac_Observation objMac = new Mac_Observation();
        objMac.Machine = Machine;
        for (int i = 0; i < oData.Length - 1; i++)
        {
            Data = oData[i].Replace("02", "").Trim();
            Data = Util.HexString2Ascii(Data);

            if (Data.Length > 30)
            {
                // Fixed columns are used: the lab number is characters 13 to 32, and readings
                // start at character 38 in 11-character blocks (a 3-character test code, then a
                // 6-character value).
                string LabNo = Data.Substring(13, 20).Trim();

                objMac.LabNo = LabNo;
               
                
                string readings = Data.Substring(38);
                int step = 11;
                for (int j = 0; j < readings.Length; j += step)
                {
                    // A partial block at the end is skipped. For example, 25 reading characters
                    // give blocks at 0 and 11, and the 3 characters at 22 are ignored.
                    if (j + step > readings.Length)
                    {
                 
                    }
                    else
                    {
                        string reading = readings.Substring(j, step);
                        objMac.Param = Machine + "_" + reading.Substring(0, 3);
                        // All whitespace is removed from the value, so a right-aligned reading
                        // such as "  5.2 " is stored as "5.2".
                        objMac.Reading = System.Text.RegularExpressions.Regex.Replace(reading.Substring(3, 6).Trim(), @"\s", "");
                        objMac.dtentry = DateTime.Now.ToString("yyyyMMddHHmmss");
                        objMac.AddRecord();
                    }
                }

            }
        }
        if (objMac.dtRecord.Rows.Count > 0)
        {
            objMac.Insert();
        }
    }
    public void Insert(string Data)
    {
        msg = "";
        Data = Data.Replace("02 44 42 03", "").Replace("02 44 45 03", "").Trim();
        string[] oData = System.Text.RegularExpressions.Regex.Split(Data, "03");

        Data = "";
        Mac_Observation objMac = new Mac_Observation();
        objMac.Machine = Machine;
        for (int i = 0; i < oData.Length - 1; i++)
        {
            Data = oData[i].Replace("02", "").Trim();
            Data = Util.HexString2Ascii(Data);

            if (Data.Length > 50)
            {
                // Result frames use wider fields than QC frames: the lab number is characters 13
                // to 34, and readings begin at character 64. Frames of 50 characters or fewer are
                // skipped.
                string LabNo = Data.Substring(13, 22).Trim();

                objMac.LabNo = LabNo;

                string readings = Data.Substring(64);
                int step = 11;
                for (int j = 0; j < readings.Length; j += step)
                {
                    if (j + step > readings.Length)
                    {

                    }
                    else
                    {
                        string reading = readings.Substring(j, step);
                        objMac.Param = Machine + "_" + reading.Substring(0, 3);
                        objMac.Reading = System.Text.RegularExpressions.Regex.Replace(reading.Substring(3, 6).Trim(), @"\s", "");

                        // The rest of each 11-character block (2 characters) is stored as the
                        // result flag only when the FlagCheck setting is "1".
                        if(Util.getApp("FlagCheck") == "1")
                        {
                            string flag = System.Text.RegularExpressions.Regex.Replace(reading.Substring(9).Trim(), @"\s", "");
                            objMac.Result = flag;
                        }
                        objMac.dtentry = DateTime.Now.ToString("yyyyMMddHHmmss");
                        objMac.AddRecord();
                    }
                }

            }
        }
        if (objMac.dtRecord.Rows.Count > 0)
        {
            objMac.Insert();
            objMac.dtRecord.Clear();
        }
    }
    
    private void SendOrder(string Data)
    {
        try
        {
            // Removing 02 and 03 unwraps the request. The lab number is everything from character
            // 13 on.
            Data = Data.Replace("02", "").Replace("03", "").Trim();
            Data = Util.HexString2Ascii(Data);
            msg = "";

            string Head = Data.Substring(0, 25);
            string LabNo = Data.Substring(13).Trim();

            string Type = " ";


         // The lab number is escaped before it goes into the stored-procedure call. Each returned
         // row is one assay ordered for that sample.
         System.Data.DataTable dtcount1 = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(LabNo) + "','') ");

        string[] sampletype = Util.getApp("SampleType").Split(',');
                string rest;
        for (int is1 = 0; is1 < sampletype.Length; is1++)
        {
            // The sample type becomes "U" only if the first row's VialID matches one of the
            // comma-separated SampleType settings; otherwise it stays a single space.
            if (dtcount1.Rows.Count > 0 && dtcount1.Rows[0]["VialID"].ToString() == sampletype[is1].ToString())
            {
                Type = "U";
            }
        }

            rest = "";
            string Pname = "";
            foreach(System.Data.DataRow dr in dtcount1.Rows)
            {
                // Each assay number is right-aligned in 3 characters, so rows 5 and 12 give "  5
                // 12". Only the last row's patient name is kept.
                rest += dr["AssayNo"].ToString().PadLeft(3, ' ');
                Pname = dr["pname"].ToString();
                string pid = dr["PatientID"].ToString();
                string sex = dr["Gender"].ToString();

                if(sex == "Male")
                {

                }

                string agestr = dr["Age"].ToString().Replace("-", ",");
                int DOBNumber = Util.GetInt(dr["Age"].ToString().Replace("-", ""));
                int ToDayNo = Util.GetInt(DateTime.Now.ToString("yyyymmdd"));
                int numberOfYears = (ToDayNo - DOBNumber) / 10000;

            }
                    // The flag is set before the order is written, so the instrument's 06 or 15
                    // reply is matched to this order in the receive handler.
                    isTransfer = true;

                    // The reply reuses the request text: every "N" becomes the sample type, the
                    // first character is replaced by "S", and the fixed block, the name padded to
                    // 20 characters and the assay list are added. With no rows, the name is 20
                    // spaces and the assay list is empty.
                    sendMsg = "S" + Data.Replace("N", Type).Substring(1) + "    EM00000" + Pname.PadRight(20,' ') + rest;


                    GlobalData.DisplayDataReading(sendMsg);

                    byte[] b = Util.HexStringToByteArray("02 " + Util.ConvertToHex(sendMsg) + " 03");
                    port.Write(b, 0, b.Length);
                
        }
        catch(Exception e2)
        {
            GlobalData.DisplayDataReading("SendOrderError \t" + e2.ToString());
        }
    }

    private void SendACK()
    {
        // A single 06 byte, written raw with no frame.
        byte[] b = Util.HexStringToByteArray("06");
        port.Write(b, 0, b.Length);
    }


}
