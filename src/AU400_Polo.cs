/*
 * Talks to an analyzer over the shared serial port using text framed from STX to ETX. Each chunk
 * is read as hex text and added to msg until a frame is complete. Result frames go to Insert,
 * which cuts fixed-position fields into Mac_Observation rows. Query frames go to sendOrder, which
 * replies with an order frame and sets isTransfer. While isTransfer is set, a NAK resends that
 * order, and an ACK sends a closing frame and ends the transfer. load must run first to attach the
 * handler.
 */
using DataServer;
using System;
using System.Text;
using System.IO.Ports;
using System.Data;
using MySql.Data.MySqlClient;

public class AU400_Polo
{
    private StringBuilder sbOrder;
    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    string msg = "";              //hold the value
    string Machine = "";
    bool isTransfer = false;
    int _starIndex = 0;
    string Pos = "";
    string RacNo = "";
    string sequenceNo = "";
    int preFix = 1;
    string sendMsg = "";
    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int i = port.BytesToRead;
            Byte[] b = new Byte[i];
            port.Read(b, 0, i);
            String ss = Util.ByteArrayToHexString(b).Trim();

            GlobalData.DisplayData(ss);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(ss));
            msg = msg.Trim() + " " + ss.Trim();
            msg = msg.Trim();
            // Only data starting with STX is kept; stray bytes such as a lone ACK empty the
            // buffer.
            if (!msg.StartsWith("02")) { msg = ""; }


            if (isTransfer)
            {
                // A lone NAK resends the stored order frame; if none is stored, handling falls
                // through to the frame checks.
                if (ss == "15")
                {
                    msg = "";
                    if (sendMsg != "")
                    {
                        byte[] Data = Util.HexStringToByteArray("02 " + Util.ConvertToHex(sendMsg) + " 03");
                        port.Write(Data, 0, Data.Length);
                        return;
                    }
                }
                else if (ss == "06")
                {
                    // A lone ACK confirms the order; a closing frame with the text SE is sent and
                    // the transfer ends.
                    byte[] Data = Util.HexStringToByteArray("02 " + Util.ConvertToHex("SE") + " 03");
                    port.Write(Data, 0, Data.Length);
                    isTransfer = false;
                    return;
                }
            }


            if (msg.StartsWith("02") && msg.EndsWith("03"))//result reading
            {
                // Complete frames are sorted by the bytes after STX: 44 20 marks results, 52 20
                // marks a query that sendOrder answers without an ACK, and any other complete
                // frame is only acknowledged.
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
                    // The ACK is sent even when Insert throws; the error is only displayed.
                    SendACK();
                }
                else if (msg.StartsWith("02 52 20") && msg.EndsWith("03"))//Query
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
                    SendACK();
                }
            }
            else
            {
                // Incomplete data is acknowledged chunk by chunk while msg keeps building up.
                SendACK();
            }
        }
    }
    public void Insert(string Data)
    {
        msg = "";
        StringBuilder strBuild = new StringBuilder();
        strBuild.Append("02 44 42 03 ");
        strBuild.Append("02 44 20 30 30 32 39 30 31 20 45 30 30 31 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 31 30 30 30 30 31 37 38 20 20 20 20 45 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 30 39 37 20 20 20 31 36 30 20 20 30 39 38 20 20 34 2E 31 33 20 20 30 39 39 20 20 20 31 33 32 70 20 03 ");

        strBuild.Append("02 44 45 03 ");
        // The two fixed four-byte frames are removed, and the remaining hex text is split at each
        // ETX; the piece after the last ETX is skipped.
        Data = Data.Replace("02 44 42 03", "").Replace("02 44 45 03", "").Trim();
        string[] Temp = System.Text.RegularExpressions.Regex.Split(Data, "03");
        Data = "";
        Mac_Observation MO = new Mac_Observation();
        MO.Machine = Machine;
        for (int t = 0; t < Temp.Length - 1; t++)
        {
            Data = Temp[t].Replace("02", "").Trim();
            Data = Util.HexString2Ascii(Data);
            // Only frames over 50 characters are parsed: the lab number is characters 13 to 38,
            // and results start at character 64.
            if (Data.Length > 50)
            {
                string LabNo = Data.Substring(13, 26).Trim();
                MO.LabNo = LabNo;
                string resultstr = Data.Substring(64);
                int blockLength = 10;

                // Results are 10-character blocks: characters 0 to 4 are the parameter code and 6
                // to 9 the reading with whitespace removed. A trailing block shorter than 10 is
                // ignored, so 25 result characters give blocks at 0 and 10 only.
                for (int i = 0; i < resultstr.Length; i += blockLength)
                {
                    if (i + blockLength <= resultstr.Length)
                    {
                        string s = resultstr.Substring(i, blockLength);
                        MO.Param = s.Substring(0, 5);
                        MO.Reading = System.Text.RegularExpressions.Regex.Replace(s.Substring(6, 4).Trim(), @"\s", "");
                        MO.AddRecord();
                    }
                }
            }
        }

        if (MO.dtRecord.Rows.Count > 0)
        {
            MO.Insert();
        }
    }
    /// <summary>
    /// Answers a query frame: the barcode is the text from character 13 on, and the assays found
    /// for it become the order.
    /// </summary>
    private void sendOrder(string Data)
    {
        Data = Data.Replace("02", "").Replace("03", "").Trim();
        Data = Util.HexString2Ascii(Data);
        msg = "";
        string Barcode = Data.Substring(13).Trim();

        DataTable dtGetData = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + MySqlHelper.EscapeString(Barcode) + "','') ");
        string Code = "";
        string PatientID = "";
        //fill the param code in variables and send to machine
        foreach (DataRow dr in dtGetData.Rows)
        {
            // Each assay number is right-aligned in two characters, so 5 and 12 give " 512"; the
            // patient ID comes from the last row.
            Code = Code + dr["AssayNo"].ToString().PadLeft(2, ' ');
            string pname = dr["pname"].ToString();
            PatientID = dr["PatientID"].ToString();
        }

        isTransfer = true;
        // The reply is the query text with its first character replaced by S, followed by fixed
        // text, the padded patient ID and the codes; it is kept in sendMsg so that a NAK can
        // resend it.
        sendMsg = "S" + Data.Substring(1) + "    EM00000" + PatientID.PadLeft(20, ' ') + "" + Code;
        GlobalData.DisplayDataReading(sendMsg);
        byte[] Data1 = Util.HexStringToByteArray("02 " + Util.ConvertToHex(sendMsg) + " 03");
        port.Write(Data1, 0, Data1.Length);
    }
    private void SendACK()
    {
        Byte[] b = Util.HexStringToByteArray("06");
        port.Write(b, 0, b.Length);
    }
}
