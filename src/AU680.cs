using DataServer;
using System;
using System.IO.Ports;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;
using System.Linq;
using System.Text;
using System.Data.Common;
using System.Data;

public class AU680
{

    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    /// <summary>
    /// Carries hex text across events until a frame completes; it is reset when a frame is consumed
    /// or dropped.
    /// </summary>
    string msg = "";
    
    string Machine = "";

    /// <summary>
    /// Set once an order is written and cleared on a 06 reply; while it is true, single-byte
    /// replies are handled before frames.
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
            // Reads only what is buffered now, so frames arriving in pieces are joined in msg.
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
                // Matches only when the reply is the whole chunk; with no stored order, the NAK
                // falls through with msg cleared.
                if (Data == "15") //Nack
                {
                    msg = "";
                    //Send the Order again
                    if (sendMsg != "")
                    {
                        // Resends the stored order in the same framing, leaving isTransfer set for
                        // the next reply.
                        byte[] buff = Util.HexStringToByteArray("02 " + Util.ConvertToHex(sendMsg) + " 03");
                        port.Write(buff, 0, buff.Length);
                        return;
                    }
                }
                else if (Data == "06")
                {
                    //send end of transmission
                    byte[] buff = Util.HexStringToByteArray("02 " + Util.ConvertToHex("SE") + " 03");
                    // Closes the exchange with SE; clearing isTransfer returns later replies to
                    // normal handling.
                    port.Write(buff, 0, buff.Length);
                    isTransfer = false;
                    return;
                }

            }

            if (msg.StartsWith("02") && msg.EndsWith("03"))
            {

                if (msg.StartsWith("02 44 20") && msg.EndsWith("03"))
                {
                    // The ACK goes out before parsing, so the instrument is answered even if
                    // Insert fails.
                    SendACK();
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
                    // The ACK byte is written before the order frame that sendOrder produces.
                    SendACK();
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
                    // Other complete frames are dropped but acknowledged.
                    msg = "";
                    SendACK();

                }
            }
            else
            {
                // Every partial or discarded buffer is also acknowledged.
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
        // Cleared first so the next event starts a new frame however parsing ends.
        msg = "";
        Data = Data.Replace("02 44 42 03", "").Replace("02 44 45 03", "").Trim();
        // Each 03 ends a frame; the piece after the last one is skipped by the Length - 1 bound.
        string[] str = Regex.Split(Data, "03");
        Data = "";
        Mac_Observation ob = new Mac_Observation();
        ob.Machine = Machine;
        for (int k = 0; k < str.Length - 1; k++)
        {
            Data = str[k].Replace("02", "").Trim();
            Data = Util.HexString2Ascii(Data);

            // Frames of at least 64 characters are parsed; at exactly 64 the result section is
            // empty and no record is added.
            if (Data.Length >= 64)
            {
                // Characters 13 to 32, trimmed, give the lab number for this frame's records.
                string ResultID = Data.Substring(13, 20).Trim();
                ob.LabNo = ResultID;

                // From character 64, results are 10-character records: two characters of code, six
                // of reading.
                string readData = Data.Substring(64);
                // An incomplete tail ends the loop, so 25 characters yield two records and drop
                // five.
                for (int i = 10, j = 0; j < readData.Length; j = j + i)
                {
                    if (j + i > readData.Length)
                        break;
                    string drData = readData.Substring(j, i);
                    // Machine "M1" and code "05" are stored as "M1_05".
                    ob.Param = Machine + "_" + drData.Substring(0, 2);
                    ob.Reading = System.Text.RegularExpressions.Regex.Replace(drData.Substring(2, 6).Trim(), @"\s", "");
                    ob.AddRecord();
                }
            }
        }

        // Nothing is written when no record was added.
        if (ob.dtRecord.Rows.Count > 0)
        {
            ob.Insert();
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
    /// Last order text, kept for a resend on 15.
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
        string pno = "";
        foreach (DataRow drr in dt.Rows)
        {
           
            // Assays are joined in row order, two wide each; pno keeps the last row's PatientID.
            assayNo = assayNo + (drr["AssayNo"].ToString()).PadLeft(2, ' ');
            string pName = drr["pname"].ToString();
            pno = drr["PatientID"].ToString();
            }

        isTransfer = true;

        // The first request character becomes S, followed by four spaces, E, six spaces, the
        // patient ID left-aligned in 20 characters, then the assays. With no rows, the ID field is
        // 20 spaces.
        sendMsg = "S" + Data.Substring(1) + "    E      " + pno.PadRight(20,' ') + assayNo;

        GlobalData.DisplayDataReading(sendMsg);
        byte[] buff = Util.HexStringToByteArray("02 " + Util.ConvertToHex(sendMsg) + " 03");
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
