using DataServer;
using System;
using System.IO.Ports;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;
using System.Linq;
using System.Text;
using System.Data.Common;
using System.Data;

public class Au480_sigma
{

    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    string msg = "";
    
    string Machine = "";

    bool isTransfer = false;

    System.Text.StringBuilder sbOrder;
    /// <summary>
    /// Trace log for incoming frames; load gives it the logtrace prefix before the handler is
    /// attached.
    /// </summary>
    DataLog vallavex = new DataLog();
    #region "Load Data"
    public void load()
    {

        Machine = Util.getApp("Machine");
        vallavex.strPrefix ="logtrace";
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
            // Reads only what is buffered now, so a frame may be joined over several events.
            port.Read(buffer, 0, bytes);
            string Data = Util.ByteArrayToHexString(buffer).Trim();
            GlobalData.DisplayData(Data);

            GlobalData.DisplayDataReading(Util.HexString2Ascii(Data));

            msg = msg.Trim() + " " + Data.Trim();
            msg = msg.Trim();

            // Discards any buffer not opening with 02, including a lone 06 or 15 added to an empty
            // msg.
            if (!msg.StartsWith("02"))
                msg = "";

            if (isTransfer)
            {
                // Matches only a reply that is the whole chunk; with no stored order, the NAK
                // falls through with msg cleared.
                if (Data == "15") //Nack
                {
                    msg = "";
                    //Send the Order again
                    if (sendMsg != "")
                    {
                        // Resends the stored order in the same framing; isTransfer stays set.
                        byte[] buff = Util.HexStringToByteArray("02 " + Util.ConvertToHex(sendMsg) + " 03");
                        port.Write(buff, 0, buff.Length);
                        return;
                    }
                }
                else if (Data == "06")
                {
                    //send end of transmission
                    byte[] buff = Util.HexStringToByteArray("02 " + Util.ConvertToHex("SE") + " 03");
                    // The SE frame ends the exchange, and clearing isTransfer returns later
                    // replies to normal handling.
                    port.Write(buff, 0, buff.Length);
                    isTransfer = false;
                    return;
                }

            }

            if (msg.StartsWith("02") && msg.EndsWith("03"))
            {

                if (msg.StartsWith("02 44 20") && msg.EndsWith("03"))
                {
                    try
                    {
                        // Logs the hex length and content before parsing. Because Insert precedes
                        // SendACK, a failure leaves the frame unacknowledged.
                        vallavex.GeneralLog("msg lengthResult=> " + msg.Length + " : " + msg);
                        Insert(msg);
                        SendACK();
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
                        // No ACK byte is written for an order request; only the order frame from
                        // sendOrder goes out.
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
                    // Other complete frames are dropped but acknowledged.
                    msg = "";
                    SendACK();

                }
            }
            else
            {
                // Partial or discarded buffers are acknowledged as well.
                SendACK();
            }


        }

    }
    #endregion

    #region "Insert result from Instrument"
    /// <summary>
    /// Insert Data from Instrumnet to Collectionlog
    /// </summary>
    /// <param name="Data">Instrumnent Raw Value</param>
    public void Insert(string Data)
    {
        // Cleared first so the next event starts a fresh frame whatever happens below.
        msg = "";
        // Lab number of the frame currently being parsed.
        string samplenobarcode = "";
        Data = Data.Replace("02 44 42 03", "").Replace("02 44 45 03", "").Trim();
        // Each 03 ends a frame; the piece after the final 03 is skipped by the Length - 1 bound.
        string[] str = Regex.Split(Data, "03");
        Data = "";
        Mac_Observation ob = new Mac_Observation();
        ob.Machine = Machine;
        for (int k = 0; k < str.Length - 1; k++)
        {
            Data = str[k].Replace("02", "").Trim();
            Data = Util.HexString2Ascii(Data);
            // Each decoded frame is logged before its layout is decided.
            vallavex.GeneralLog(Data);
            // A frame counts as a routine layout when characters 40 to 43 are "0000" or 40 to 54
            // are blank. A frame under 55 characters takes the other layout.
            if (Data.Length >= 55 && (Data.Substring(40, 4) == "0000" || (Data.Substring(40, 15) == "               ")))
            {
                // Characters 13 to 32, trimmed, give the lab number.
                samplenobarcode = Data.Substring(13, 20).Trim();
                ob.LabNo = samplenobarcode;

                // Routine results start at character 64 as 10-character records: two characters of
                // code, six of reading.
                string readData = Data.Substring(64);
                // An incomplete tail ends the loop; 25 characters give records at 0 and 10 and
                // drop five.
                for (int i = 10, j = 0; j < readData.Length; j = j + i)
                {
                    if (j + i > readData.Length)
                        break;
                    string drData = readData.Substring(j, i);
                    // The whole record, code included, is searched for these characters; a hit
                    // stores the code with an _ST suffix.
                    if (drData.Contains("F") || drData.Contains("#") || drData.Contains("$") || drData.Contains("%")
                            || drData.Contains("&") || drData.Contains("?") || drData.Contains("@") || drData.Contains("D")
                            || drData.Contains("fh") || drData.Contains("Fx") || drData.Contains("h") || drData.Contains("i")
                            || drData.Contains("J") || drData.Contains("l") || drData.Contains("G"))
                    {
                        ob.Param = drData.Substring(0, 2) + "_ST";
                        // The reading is trimmed and any inner whitespace removed, so "1 2.3"
                        // becomes "12.3".
                        ob.Reading = System.Text.RegularExpressions.Regex.Replace(drData.Substring(2, 6).Trim(), @"\s", "");
                    }
                    else
                    {
                        ob.Param = drData.Substring(0, 2);
                        ob.Reading = System.Text.RegularExpressions.Regex.Replace(drData.Substring(2, 6).Trim(), @"\s", "");
                    }
                    ob.AddRecord();
                    
                }

            }
            else
            {
                // Other layout: parses the current frame from character
                // 38.
                for (int k1 = k; k1 <= k; k1++)
                {
                    // The enclosing loop runs once, with k1 equal to k, re-decoding the same
                    // frame.
                    Data = str[k1].Replace("02", "").Trim();
                    Data = Util.HexString2Ascii(Data);

                    // In this layout, only frames longer than 50 characters are parsed.
                    if (Data.Length > 50)
                    {
                        samplenobarcode = Data.Substring(13, 20).Trim();
                        ob.LabNo = samplenobarcode;

                        // Here results start at character 38, still as 10-character records with a
                        // two-character code and six-character reading.
                        string readData = Data.Substring(38);
                        for (int i = 10, j = 0; j < readData.Length; j = j + i)
                        {
                            if (j + i > readData.Length)
                                break;
                            string drData = readData.Substring(j, i);
                            // This value is replaced in both branches below, so stored codes carry
                            // no Machine prefix.
                            ob.Param = Machine + "_" + drData.Substring(0, 2);
                            // The same flag characters as the routine layout; a hit adds _ST to
                            // the code.
                            if (drData.Contains("F") || drData.Contains("#") || drData.Contains("$") || drData.Contains("%")
                              || drData.Contains("&") || drData.Contains("?") || drData.Contains("@") || drData.Contains("D")
                              || drData.Contains("fh") || drData.Contains("Fx") || drData.Contains("h") || drData.Contains("i")
                              || drData.Contains("J") || drData.Contains("l") || drData.Contains("G"))
                            {
                                ob.Param = drData.Substring(0, 2) + "_ST";
                                ob.Reading = System.Text.RegularExpressions.Regex.Replace(drData.Substring(2, 6).Trim(), @"\s", "");
                            }
                            else
                            {
                               
                                ob.Param = drData.Substring(0, 2);
                                ob.Reading = System.Text.RegularExpressions.Regex.Replace(drData.Substring(2, 6).Trim(), @"\s", "");
                            }
                            // Records from both layouts go into the same ob and are saved together
                            // after the loop.
                            ob.AddRecord();
                        }
                    }
                }
            }
        }
        
        // Written once per call, then the collected rows are cleared.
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

        // Every 02 and 03 pair is removed before decoding.
        Data = Data.Replace("02", "").Replace("03", "").Trim();
        Data = Util.HexString2Ascii(Data);
        
        msg = "";

        // The sample ID is the trimmed text from character 13 onward.
        string SampleID = Data.Substring(13).Trim();

        // Machine and sample ID are escaped before being placed in the CALL; a null Machine
        // becomes empty.
        DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine ?? "") + "','" + MySqlHelper.EscapeString(SampleID) + "','') ");


        string assayNo = "";
        string pName = "";
        string pno = "";
        string Gender = "";

        foreach (DataRow drr in dt.Rows)
        {
            // Assays are joined two wide in row order; pName and pno keep the last row's values.
            assayNo = assayNo + (drr["AssayNo"].ToString() ).PadLeft(2, ' ');
            pName = drr["pname"].ToString();
            pno = drr["PatientID"].ToString();
            // An empty Gender gives a blank. The last row's
            // first letter is used.
            Gender = drr["Gender"].ToString().PadRight(1).Substring(0, 1);
            }

        // Set before the write so the next 06 or 15 reply is treated as an answer to this order.
        isTransfer = true;

        // Each N becomes a space and the first character S; after four spaces and E comes the
        // gender letter, then 00000, the name left-aligned in 20 characters and the assays. For
        // example, Gender "Female" contributes F.
        sendMsg = "S" + Data.Replace("N", " ").Substring(1) + "    E" + Gender + "00000" + pName.PadRight(20, ' ') + assayNo;

        // This local log shadows the field and records each order under the Order prefix.
        DataLog vallavex = new DataLog();

        vallavex.strPrefix ="Order";

        vallavex.GeneralLog("order");

        vallavex.GeneralLog(sendMsg);

        GlobalData.DisplayDataReading(sendMsg);
        byte[] buff = Util.HexStringToByteArray("02 " + Util.ConvertToHex(sendMsg) + " 03");
        // The framed order is written last, after logging and display.
        port.Write(buff, 0, buff.Length);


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
