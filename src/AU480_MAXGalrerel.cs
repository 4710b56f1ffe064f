using DataServer;
using System;
using System.IO.Ports;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;
using System.Linq;
using System.Text;
using System.Data.Common;
using System.Data;

public class AU480_MAXGalrerel
{

    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    /// <summary>
    /// Holds hex text across events until a whole frame is present; the handler and parsers reset
    /// it.
    /// </summary>
    string msg = "";
    
    string Machine = "";

    /// <summary>
    /// True from the moment an order is written until a 06 reply; while it is set, single-byte
    /// replies are checked before frames.
    /// </summary>
    bool isTransfer = false;

    System.Text.StringBuilder sbOrder;

    #region "Load Data"
    public void load()
    {

        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    #endregion

    #region "Port Event"
    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int bytes = port.BytesToRead;
            Byte[] buffer = new Byte[bytes];
            // Reads only what is buffered now, so one frame may need several events to complete.
            port.Read(buffer, 0, bytes);
            string Data = Util.ByteArrayToHexString(buffer).Trim();
            GlobalData.DisplayData(Data);

            GlobalData.DisplayDataReading(Util.HexString2Ascii(Data));

            msg = msg.Trim() + " " + Data.Trim();
            msg = msg.Trim();

            // A buffer not opening with 02 is discarded, including a lone 06 or 15 added to an
            // empty msg.
            if (!msg.StartsWith("02"))
                msg = "";

            if (isTransfer)
            {
                // Recognised only when the reply is the entire chunk; with no stored order, the
                // NAK falls through with msg cleared.
                if (Data == "15") //Nack
                {
                    msg = "";
                    //Send the Order again
                    if (sendMsg != "")
                    {
                        // Resends the stored order in the same 02 and 03 framing; isTransfer stays
                        // set.
                        byte[] buff = Util.HexStringToByteArray("02 " + Util.ConvertToHex(sendMsg) + " 03");
                        port.Write(buff, 0, buff.Length);
                        return;
                    }
                }
                else if (Data == "06")
                {
                    //send end of transmission
                    byte[] buff = Util.HexStringToByteArray("02 " + Util.ConvertToHex("SE") + " 03");
                    // The SE frame ends the exchange, and clearing isTransfer returns later 06 and
                    // 15 bytes to normal handling.
                    port.Write(buff, 0, buff.Length);
                    isTransfer = false;
                    return;
                }

            }

            if (msg.StartsWith("02") && msg.EndsWith("03"))
            {

                GlobalData.DisplayDataReading(Util.HexString2Ascii(msg));

                // The ACK precedes parsing, so it is sent even when a handler throws.
                SendACK();
                // This test stands apart from the chain below. QCDATA empties msg, so the later
                // prefix checks fail and the final else runs.
                if (msg.StartsWith("02 44 51") && msg.EndsWith("03"))
                {
                    try
                    {
                        QCDATA(msg);
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayDataReading(ex.Message);
                        //Nothing
                    }

                }

                if (msg.StartsWith("02 44 20") && msg.EndsWith("03"))
                {
                    try
                    {
                        Insert(msg);
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayDataReading(ex.Message);
                        //Nothing
                    }

                }
                else if (msg.StartsWith("02 52 20") && msg.EndsWith("03"))
                {
                    try
                    {
                        sendOrder(msg);
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayDataReading(ex.Message);
                        //Nothing
                    }
                }
                else
                {
                    // Any complete frame not starting 02 44 20 or 02 52 20, QC frames included,
                    // ends here with msg cleared.
                    msg = "";

                }
            }
           
        }

    }
    #endregion


    #region "Insert result from Instrument"
    /// <summary>
    /// Insert Data from Instrumnet to Collectionlog
    /// </summary>
    /// <param name="Data">Instrumnent Raw Value</param>
    public void QCDATA(string Data)
    {
        // Cleared first so later events build a new frame.
        msg = "";
        Data = Data.Replace("02 44 42 03", "").Replace("02 44 45 03", "").Trim();
        // Split into frames at each 03; the piece after the last 03 is skipped by the Length - 1
        // bound.
        string[] str = Regex.Split(Data, "03");
        Data = "";
        Mac_Observation ob = new Mac_Observation();
        ob.Machine = Machine;
        for (int k = 0; k < str.Length - 1; k++)
        {
            Data = str[k].Replace("02", "").Trim();
            Data = Util.HexString2Ascii(Data);

            // Only QC frames longer than 30 characters are parsed.
            if (Data.Length > 30)
            {
                // Characters 13 to 32, trimmed, form the lab number.
                string ResultID = Data.Substring(13, 20).Trim();
                ob.LabNo = ResultID;

                // QC results start at character 38 as 11-character records: a three-character
                // code, a six-character reading, and two characters not read.
                string readData = Data.Substring(38);
                // An incomplete tail ends the loop. For example, 30 characters give records at 0
                // and 11; at 22 the loop stops, since 22 + 11 exceeds 30.
                for (int i = 11, j = 0; j < readData.Length; j = j + i)
                {
                    if (j + i > readData.Length)
                        break;
                    string drData = readData.Substring(j, i);
                    // Machine "X" and code "012" are stored as "X_012".
                    ob.Param = Machine + "_" + drData.Substring(0, 3);
                    ob.Reading = System.Text.RegularExpressions.Regex.Replace(drData.Substring(3, 6).Trim(), @"\s", "");
                    ob.AddRecord();
                }
            }
        }
        // The database is written only if a record was added.
        if (ob.dtRecord.Rows.Count > 0)
        {
            ob.Insert();
        }
    }


    
    /// <summary>
    /// Parses result frames longer than 50 characters, reading a 22-character lab number field and
    /// results from character 64 onward.
    /// </summary>
    public void Insert(string Data)
    {
        msg = "";
        Data = Data.Replace("02 44 42 03", "").Replace("02 44 45 03", "").Trim();
        // Each 03 ends a frame; the trailing piece after the last one is skipped.
        string[] str = Regex.Split(Data, "03");
        Data = "";
        Mac_Observation ob = new Mac_Observation();
        ob.Machine = Machine;

        for (int k = 0; k < str.Length - 1; k++)
        {
            Data = str[k].Replace("02", "").Trim();
            Data = Util.HexString2Ascii(Data);

            if (Data.Length > 50)
            {
                // Characters 13 to 34, trimmed, give the lab number.
                string ResultID = Data.Substring(13, 22).Trim();
                ob.LabNo = ResultID;

                // From character 64, records are 11 characters each: three for the code, six for
                // the reading.
                string readData = Data.Substring(64);
                for (int i = 11, j = 0; j < readData.Length; j = j + i)
                {
                    if (j + i > readData.Length)
                        break;
                    string drData = readData.Substring(j, i);
                    // The code carries the Machine prefix, and the reading has all whitespace
                    // removed.
                    ob.Param = Machine + "_" + drData.Substring(0, 3);
                    ob.Reading = System.Text.RegularExpressions.Regex.Replace(drData.Substring(3, 6).Trim(), @"\s", "");
                    ob.AddRecord();
                }
            }
        }

        // Written once per call, after which the collected rows are cleared.
        if (ob.dtRecord.Rows.Count > 0)
        {
            ob.Insert();
            ob.dtRecord.Clear();
        }
    }
    #endregion

    #region "Send Order"

    string Pos = "";
    string RacNo = "";
    string sequenceNo = "";
    int _starIndex = 0;
    int preFix = 1;

    /// <summary>
    /// Last order text, kept so a 15 reply can resend it.
    /// </summary>
    string sendMsg = "";

    private void sendOrder(string Data)
    {

        try
        {
            // Every 02 and 03 pair is removed before decoding to text.
            Data = Data.Replace("02", "").Replace("03", "").Trim();
            Data = Util.HexString2Ascii(Data);

            msg = "";
            // A request shorter than 25 characters throws here; the catch below reports it and no
            // order is sent.
            string strHeader = Data.Substring(0, 25);
            // The sample ID is the trimmed text from character 13 to the end.
            string SampleID = Data.Substring(13).Trim();

            // Machine and sample ID are escaped before being placed in the CALL; a null Machine
            // becomes empty.
            DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine ?? "") + "','" + MySqlHelper.EscapeString(SampleID) + "','') ");


            string assayNo = "";
            string Pname = "";
            foreach (DataRow drr in dt.Rows)
            {
                // Assay numbers are left-padded to three characters each, so 7 and 105 give "
                // 7105"; Pname keeps the last row's value.
                assayNo = assayNo + (drr["AssayNo"].ToString()).PadLeft(3, ' ');
                Pname = drr["pname"].ToString();
                string patientId = drr["PatientID"].ToString();
                string gender = drr["Gender"].ToString();
                string bday = drr["Age"].ToString().Replace("-", ",");

                int byear = Util.GetInt(drr["Age"].ToString().Replace("-",""));

                int tdyear = Util.GetInt(System.DateTime.Now.ToString("yyyymmdd"));

                int aa = (tdyear - byear) / 10000;

            }

            // Set before the write so the next 06 or 15 reply is treated as an answer to this
            // order.
            isTransfer = true;

            // Each N becomes a space and the first character becomes S. Then come four spaces,
            // EM00000, the name left-aligned in 20 characters and the three-wide assay list.
            sendMsg = "S" + Data.Replace("N", " ").Substring(1) + "    EM00000" + Pname.PadRight(20,' ') + assayNo;

            GlobalData.DisplayDataReading(sendMsg);
            byte[] buff = Util.HexStringToByteArray("02 " + Util.ConvertToHex(sendMsg) + " 03");
            port.Write(buff, 0, buff.Length);
        }
        catch (Exception ex)
        {
            // Errors are shown with a SendOrderError label and the full exception text.
            GlobalData.DisplayDataReading("SendOrderError \t" + ex.ToString());
            //Nothing
        }

    }


    /// <summary>
    /// Writes the single byte 06.
    /// </summary>
    private void SendACK()
    {

        byte[] buff = Util.HexStringToByteArray("06");
        port.Write(buff, 0, buff.Length);
    }
    #endregion
}
