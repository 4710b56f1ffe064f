/*
 * Bridges a serial analyser and the database. Received bytes become spaced hex text that builds up
 * in msg until the buffer starts with 02 and ends with 03. A complete frame beginning 02 44 20
 * holds results: Insert parses it and saves readings through Mac_Observation. A frame beginning 02
 * 52 20 makes sendOrder look up the sample's assays and write an order frame back. While that
 * order is pending, isTransfer makes a lone 15 reply resend sendMsg and a lone 06 reply send the
 * closing SE frame. load must run before any data arrives.
 */
using DataServer;
using System;
using System.IO.Ports;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;
using System.Linq;
using System.Text;
using System.Data.Common;
using System.Data;

public class AU400_LIFE
{

    /// <summary>
    /// load replaces this with GlobalData.comPort, and every later read and write goes through that
    /// port.
    /// </summary>
    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    /// <summary>
    /// Holds hex text across DataReceived events until a whole frame is present; Insert, sendOrder
    /// and the handler reset it to empty.
    /// </summary>
    string msg = "";
    
    string Machine = "";

    /// <summary>
    /// Set when sendOrder writes an order and cleared when a 06 reply arrives; while it is true,
    /// single-byte replies are handled before frame parsing.
    /// </summary>
    bool isTransfer = false;

    System.Text.StringBuilder sbOrder;

    #region "Load Data"
    /// <summary>
    /// Machine is set before the handler is attached because Insert and sendOrder both use it once
    /// data flows.
    /// </summary>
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
            // Reads only what is buffered at this moment, so one frame may arrive over several
            // events and is joined in msg below.
            port.Read(buffer, 0, bytes);
            string Data = Util.ByteArrayToHexString(buffer).Trim();
            GlobalData.DisplayData(Data);

            GlobalData.DisplayDataReading(Util.HexString2Ascii(Data));

            msg = msg.Trim() + " " + Data.Trim();
            msg = msg.Trim();

            // A buffer not opening with 02 is discarded, so a mid-frame chunk with nothing
            // buffered, or a lone 06 or 15, leaves msg empty.
            if ( !msg.StartsWith("02") )
                msg = "";

            if (isTransfer)
            {
                // Data is compared whole, so the reply must arrive as its own chunk to be
                // recognised; an empty sendMsg lets the NAK fall through with msg already cleared.
                if (Data == "15") //Nack
                {
                    msg = "";
                     //Send the Order again
                    if (sendMsg != "")
                    {
                        // Resends the stored order with the same 02 and 03 framing; isTransfer
                        // stays true so the next reply is judged the same way.
                        byte[] buff = Util.HexStringToByteArray("02 " + Util.ConvertToHex(sendMsg) + " 03");
                        port.Write(buff, 0, buff.Length);
                        return;
                    }
                }
                else if (Data == "06")
                {
                    //send end of transmission
                    byte[] buff = Util.HexStringToByteArray("02 " + Util.ConvertToHex("SE") + " 03");
                    // After the SE frame is written the exchange ends, and later 06 or 15 bytes
                    // follow the normal frame path.
                    port.Write(buff, 0, buff.Length);
                    isTransfer = false;
                    return;
                }

            }

            if (msg.StartsWith("02") && msg.EndsWith("03"))
            {
                if (msg.StartsWith("02 44 20") && msg.EndsWith("03"))
                {
                    //Send ACK
                    try
                    {
                        // Insert runs before the ACK, so a parsing or database exception skips the
                        // ACK and is only shown on screen.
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
                        // sendOrder writes the order frame before this ACK byte; if it throws, no
                        // ACK is sent.
                        sendOrder(msg);
                        SendACK();
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayDataReading(ex.Message);
                        //Nothing
                    }
                }
                else
                {
                    // Complete frames of any other kind are dropped but still acknowledged.
                    msg = "";
                    SendACK();

                }
            }
            else
            {
                // Reached whenever msg is incomplete or was just discarded, so each partial chunk
                // and each stray byte is acknowledged.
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
        // Cleared first so the next chunk starts a fresh frame even if parsing below throws.
        msg = "";
        Data = Data.Replace("02 44 42 03", "").Replace("02 44 45 03", "").Trim();
        // Each 03 ends a frame; the piece after the final 03 is the last element and is skipped by
        // the Length - 1 bound.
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
                // Characters 13 to 32, trimmed, are the lab number; it stays on ob for every
                // record of this frame.
                string ResultID = Data.Substring(13, 20).Trim();
                ob.LabNo = ResultID;

                // From character 64 the text is a run of 10-character records: two characters of
                // code, six of reading, two not read.
                string readData = Data.Substring(64);
                // An incomplete tail ends the loop. For example, 25 characters give records at 0
                // and 10, and the 5 left at 20 are ignored.
                for (int i = 10, j = 0; j < readData.Length; j = j + i)
                {
                    if (j + i > readData.Length)
                        break;
                    string drData = readData.Substring(j, i);
                    // The whole record, code included, is searched for these characters; any hit
                    // stores the code with an _ST suffix instead of the bare code.
                    if (drData.Contains("F") || drData.Contains("#") || drData.Contains("$") || drData.Contains("%")
                            || drData.Contains("&") || drData.Contains("?") || drData.Contains("@") || drData.Contains("D")
                            || drData.Contains("fh") || drData.Contains("Fx") || drData.Contains("h") || drData.Contains("i")
                            || drData.Contains("J") || drData.Contains("l") ||  drData.Contains("G"))
                    {
                        ob.Param = drData.Substring(0, 2) + "_ST";
                        // Whitespace inside the reading is removed as well, so "1 2.3" becomes
                        // "12.3".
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
        }

        // The database is written once per call, and only when at least one record was added.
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
    /// Keeps the last order text so that a 15 reply can resend it unchanged.
    /// </summary>
    string sendMsg = "";

    private void sendOrder(string Data)
    {

        Data = Data.Replace("02", "").Replace("03", "").Trim();
        Data = Util.HexString2Ascii(Data);
        
        msg = "";

        // The sample ID is everything from character 13 onward, trimmed.
        string SampleID = Data.Substring(13).Trim();

        // Both values are escaped before being placed in the CALL text; a null Machine is sent as
        // empty.
        DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine ?? "") + "','" + MySqlHelper.EscapeString(SampleID) + "','') ");


        string assayNo = "";
        string pName = "";
        foreach (DataRow drr in dt.Rows)
        {
            // Assay numbers are joined in row order, each padded to at least two characters: 5 and
            // 12 give " 512". Longer values are not cut, and pName keeps the last row's value.
            assayNo = assayNo + (drr["AssayNo"].ToString() ).PadLeft(2, ' ');
            pName = drr["pname"].ToString();
        }

        // Set before writing so that the instrument's 06 or 15 reply is matched to this order.
        isTransfer = true;

        // The request with its first character replaced by S, then four spaces, EM00000, the name
        // right-aligned in 20 characters and the assays. With no rows, the name field is 20 spaces
        // and no assays follow.
        sendMsg = "S" + Data.Substring(1) + "    EM00000" + pName.PadLeft(20, ' ') + assayNo;

        GlobalData.DisplayDataReading(sendMsg);
        byte[] buff = Util.HexStringToByteArray("02 " + Util.ConvertToHex(sendMsg) + " 03");
        port.Write(buff, 0, buff.Length);


    }


    /// <summary>
    /// Writes the single byte 06 and shows ACK on screen.
    /// </summary>
    private void SendACK()
    {
        GlobalData.DisplayData("ACK");
        byte[] buff = Util.HexStringToByteArray("06");
        port.Write(buff, 0, buff.Length);
    }
    #endregion
}
