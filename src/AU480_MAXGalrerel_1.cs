/*
 * Drives a serial exchange with an analyser. load attaches port_DataReceived to the shared port,
 * and the handler gathers incoming bytes as hex text in msg until it holds a frame that starts
 * with 02 and ends with 03. Result frames go to Insert, which cuts each record into 11-character
 * result blocks and stores them through Mac_Observation. Request frames go to sendOrder, which
 * looks up the sample's tests and writes an order frame. sendOrder keeps the order in sendMsg and
 * sets isTransfer, so the handler can resend it on a 15 reply or close the exchange with an SE
 * frame on a 06 reply.
 */
using DataServer;
using System;
using System.Data;
using System.IO.Ports;
using System.Text.RegularExpressions;

using System.Windows.Forms;
using System.Text;

public class AU480_MAXGalrerel_1
{
    SerialPort port = new SerialPort();
    DataTable dtRef = null;

    /// <summary>
    /// Hex text of the frame being assembled across DataReceived calls; emptied whenever it does
    /// not begin with 02, and after a complete frame by Insert, sendOrder or the fallback branch.
    /// </summary>
    string msg = "";
    string Machine = "";
    /// <summary>
    /// Set by sendOrder once an order is built and cleared on a 06 reply; while set, a lone 15 or
    /// 06 chunk is read as the reply to that order.
    /// </summary>
    bool isTransfer = false;
    int _starIndex = 0;

    string Pos = "";
    string RacNo = "";
    string sequenceNo = "";
    int preFix = 1;
    /// <summary>
    /// Unframed body of the last order, kept so a 15 reply can resend it unchanged.
    /// </summary>
    string sendMsg = "";

    StringBuilder sbOrder;
    /// <summary>
    /// Must run before data is expected: it reads the Machine setting used in parameter names and
    /// order lookups, then attaches the handler to the port opened by GlobalData.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
    }

    /// <summary>
    /// A frame can arrive split over several calls, so each chunk is appended to msg before any
    /// frame check runs.
    /// </summary>
    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);

            string data = Util.ByteArrayToHexString(buffer).Trim();

            GlobalData.DisplayData(data);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(data));

            // Appending and trimming keeps one space between hex tokens, so prefixes such as 02 44
            // 20 can be matched as text.
            msg = msg.Trim() + " " + data.Trim();
            msg = msg.Trim();
            // Text that does not open a frame is dropped, so a reply chunk such as a lone 06 never
            // stays in the buffer.
            if (!(msg.StartsWith("02")))
            {
                msg = "";
            }
            if (isTransfer)
            {
                // The reply is compared with this chunk alone, so it only matches when the reply
                // byte arrives in its own read.
                if (data == "15")
                {
                    msg = "";
                    if (sendMsg != "")
                    {
                        byte[] toSend = Util.HexStringToByteArray("02 " + Util.ConvertToHex(sendMsg) + " 03");
                        port.Write(toSend, 0, toSend.Length);
                        return;
                    }
                }
                else if (data == "06")
                {
                    // A 06 means the order was taken; an SE frame ends the order exchange and
                    // isTransfer is cleared.
                    byte[] toSend = Util.HexStringToByteArray("02 " + Util.ConvertToHex("SE") + " 03");
                    port.Write(toSend, 0, toSend.Length);
                    isTransfer = false;
                    return;
                }
            }
            // The 06 acknowledgement goes out for every complete frame before it is parsed,
            // including frame types that are then discarded.
            if (msg.StartsWith("02") && msg.EndsWith("03"))
            {
                SendACK();
                if (msg.StartsWith("02 44 20") && msg.EndsWith("03"))
                {
                    try
                    {
                        Insert(msg);
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayDataReading(ex.Message);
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
                    }
                }
                else
                {
                    msg = "";
                }
            }
        }
    }

    /// <summary>
    /// Expects hex text holding one or more 02…03 records; the 02 44 42 03 and 02 44 45 03 frames
    /// are removed first so only result records remain.
    /// </summary>
    public void Insert(string Data)
    {
        msg = "";
        Data = Data.Replace("02 44 42 03", "").Replace("02 44 45 03", "").Trim();
        // Splitting on 03 yields one piece per record plus the remainder after the last 03, which
        // the loop skips.
        string[] strarray = Regex.Split(Data, "03");

        Data = "";
        Mac_Observation observationT = new Mac_Observation();
        observationT.Machine = Machine;

        for (int i = 0; i < strarray.Length - 1; i++)
        {
            Data = strarray[i].Replace("02", "").Trim();
            Data = Util.HexString2Ascii(Data);
            // Records of 50 characters or fewer are ignored; from longer ones the lab number is
            // characters 13 to 34 and results start at character 64.
            if (Data.Length > 50)
            {
                string labno = Data.Substring(13, 22).Trim();
                observationT.LabNo = labno;

                string rdata = Data.Substring(64);

                // Each result is an 11-character block: characters 0–2 are the test code and 3–8
                // the reading, with whitespace removed. With 25 result characters, blocks at 0 and
                // 11 are read and the last 3 characters are ignored.
                for (int j = 11, k = 0; k < rdata.Length; k += j)
                {
                    if (k + j <= rdata.Length)
                    {

                        string sResult = rdata.Substring(k, j);


                        observationT.Param = Machine + "_" + sResult.Substring(0, 3);
                        observationT.Reading = Regex.Replace(sResult.Substring(3, 6).Trim(), @"\s", "");
                        observationT.AddRecord();
                    }
                }
            }
        }
        // Rows are written in one call, and only if at least one block was read.
        if (observationT.dtRecord.Rows.Count > 0)
        {
            observationT.Insert();
            observationT.dtRecord.Clear();
        }
    }
    /// <summary>
    /// Exceptions thrown here are logged by this method's own catch and never reach
    /// port_DataReceived.
    /// </summary>
    void sendOrder(string Data)
    {

        try
        {
            string uVal = "";
            Data = Data.Replace("02", "").Replace("03", "").Trim();
            Data = Util.HexString2Ascii(Data);
            msg = "";
            // The sample ID starts at character 13; all three header slices are taken before its
            // length is known, so the request needs at least 25 characters.
            string head25 = Data.Substring(0, 25);
            string head24 = Data.Substring(0, 24);
            string head23 = Data.Substring(0, 23);
            string sID = Data.Substring(13).Trim();

            // A trailing U on the ID turns every N in header characters 1–12 into U; otherwise
            // each N becomes a space.
            if (sID.EndsWith("U"))
            {
                uVal = "U";
            }
            else
            {
                uVal = " ";
            }
            DataTable dtT = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + sID.Replace("\\", "\\\\").Replace("'", "''") + "','') ");

            string assayNo = "";
            string Pname = "";
            string pId = "";
            string sex = "";
            int Age = 0;
            // Each row adds one left-padded 3-character assay number; name, gender and age come
            // from the last row. With no rows the name is blank, gender empty and age 000.
            foreach (DataRow dr in dtT.Rows)
            {
                assayNo += dr["AssayNo"].ToString().PadLeft(3, ' ');
                Pname = dr["pname"].ToString();
                pId = dr["PatientID"].ToString();
                sex = dr["Gender"].ToString();
                if (sex == "Male")
                {
                    sex = "M";
                }
                else if (sex == "Female")
                {
                    sex = "F";
                }
                else
                {
                    sex = " ";
                }
                string age = dr["Age"].ToString().Replace("-", ",");

                // Age holds a yyyyMMdd value once dashes are removed; today's yyyyMMdd minus it,
                // divided by 10000, gives completed years, e.g. a difference of 339999 gives 33.
                int iAge = Util.GetInt(dr["Age"].ToString().Replace("-", ""));
                Int32 iCurrent = Util.GetInt(DateTime.Now.ToString("yyyyMMdd"));
                Age = (iCurrent - iAge) / 10000;
            }
            // Set before the write so a 15 or 06 arriving right after it is handled as the reply
            // to this order.
            isTransfer = true;

            // The ID length decides how much header after character 13 is kept: 12 characters for
            // an 8-character ID, 10 for a 10-character ID, 11 otherwise.
            if (sID.Length == 8)
            {
                sendMsg = "S" + head25.Substring(1, 12).Replace("N", uVal) + head25.Substring(13) + sID + "    E" + sex + Age.ToString().PadLeft(3, '0') + "00" + Pname.PadRight(20, ' ') + assayNo;
            }
            else if (sID.Length == 10)
            {

                sendMsg = "S" + head23.Substring(1, 12).Replace("N", uVal) + head23.Substring(13) + sID + "    E" + sex + Age.ToString().PadLeft(3, '0') + "00" + Pname.PadRight(20, ' ') + assayNo;
            }
            else
            {
                sendMsg = "S" + head24.Substring(1, 12).Replace("N", uVal) + head24.Substring(13) + sID + "    E" + sex + Age.ToString().PadLeft(3, '0') + "00" + Pname.PadRight(20, ' ') + assayNo;
            }
            GlobalData.DisplayDataReading(sendMsg);
            byte[] b = Util.HexStringToByteArray("02 " + Util.ConvertToHex(sendMsg) + " 03");
            port.Write(b, 0, b.Length);
        }
        catch (Exception ex)
        {
            GlobalData.DisplayDataReading("OrderSendErrror" + "	" + ex.ToString());
        }

    }
    void SendACK()
    {
        byte[] b = Util.HexStringToByteArray("06");
        port.Write(b, 0, b.Length);
    }
}
