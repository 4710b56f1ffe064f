/*
 * Runs the serial conversation with the analyzer named by the "Machine" setting: load must be
 * called first to take the shared GlobalData port and attach the receive handler. Incoming bytes
 * are turned into hex text and built up in msg until an STX…ETX frame is complete. Result frames
 * are parsed into observation rows and stored, and order requests trigger a database lookup and a
 * framed order reply. Between events, isTransfer and sendMsg hold that reply, so a NAK resends it
 * and an ACK closes the exchange with an "SE" frame.
 */
using DataServer;
using System;
using System.Text;
using System.IO.Ports;
using System.Data;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;

public class AU400_Latest
{
    private StringBuilder sbOrder;

    /// <summary>
    /// load replaces this instance with GlobalData.comPort, so every read and write goes to the
    /// shared port.
    /// </summary>
    SerialPort port = new SerialPort();
    private DataTable dtRef = null;

    /// <summary>
    /// Hex text of the inbound frame built so far; it is cleared when it does not start with "02"
    /// or once a frame is handled.
    /// </summary>
    string msg = "";
    string Machine = "";
    /// <summary>
    /// True from the moment an order is written until the machine ACKs it; while true, single-byte
    /// ACK/NAK replies are handled before the frame logic.
    /// </summary>
    private bool isTransfer = false;

    int _starIndex = 0;

    string Pos = "";
    string RacNo = "";
    string sequenceNo = "";
    int preFix = 1;

    /// <summary>
    /// Last order text sent, kept so that a NAK can resend it unchanged.
    /// </summary>
    string sendMsg = "";

    public void load()
    {
        Machine = Util.getApp("Machine");


        GlobalData.OpenPort();
        port = GlobalData.comPort;

        // The handler is attached after port is reassigned, so it listens on the shared port.
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            // One event may deliver only part of a frame, which is why chunks are appended to msg
            // rather than handled alone.
            int numberOfByte = port.BytesToRead;
            byte[] data = new byte[numberOfByte];

            port.Read(data, 0, numberOfByte); // read data to byte[]

            string value = Util.ByteArrayToHexString(data).Trim(); //convert byte[] to string

            GlobalData.DisplayData(value);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(value)); // display data to textbox

            msg = msg.Trim() + " " + value.Trim();// concat data to msg string
            msg = msg.Trim();

            // A reply such as a lone "06" or "15" does not start with STX, so msg ends up empty
            // while value still holds the byte.
            if (!msg.ToString().StartsWith("02"))
            {
                msg = "";
            }

            if (isTransfer)
            {
                // This compares value, not msg, so the ACK or NAK must arrive alone in one event
                // to be recognised.
                if (value == "15")// receive NAK from machine then send again 
                {
                    msg = "";
                    if (sendMsg != "")// if have content send again
                    {
                        byte[] dataSend = Util.HexStringToByteArray("02 " + Util.ConvertToHex(sendMsg) + " 03");// convert String to byte[] with header(STX) and footer(ETX)
                        port.Write(dataSend, 0, dataSend.Length);

                        return;
                    }
                }
                else if (value == "06")// receive ACK from machine
                {
                    //send End data
                    byte[] dataSend = Util.HexStringToByteArray("02 " + Util.ConvertToHex("SE") + " 03");// convert String to byte[] with header(STX) and footer(ETX)
                    port.Write(dataSend, 0, dataSend.Length);

                    // Clearing the flag ends the exchange, so later ACK bytes no longer trigger
                    // another "SE" frame.
                    isTransfer = false;

                    return;
                    
                }
            }

            // The check covers the whole accumulation, so a chunk holding several result frames is
            // passed to Insert together.
            if (msg.StartsWith("02") && msg.EndsWith("03"))
            {
                if (msg.StartsWith("02 44 20") && msg.EndsWith("03"))// receive result from machine
                {
                    // The ACK goes out before parsing, so a parse or database error is still
                    // acknowledged and is only shown as text.
                    SendACK();
                    try
                    {
                        Insert(msg); //Set result to Database with msg (result)
                    }
                    catch (Exception er)
                    {
                        GlobalData.DisplayDataReading(er.Message);
                    }
                }
                else if (msg.StartsWith("02 52 20") && msg.EndsWith("03") ) // machine request order
                {
                    SendACK();
                    try
                    {
                        sendOrder(msg); // Send Order 
                    }
                    catch (Exception er)
                    {
                        GlobalData.DisplayDataReading(er.Message);
                    }
                }
                else
                {
                    msg = "";

                    SendACK();// send command to machine
                }
            }
            else
            {
                // Partial frames are also acknowledged; msg keeps its content so the next chunk is
                // appended to it.
                SendACK();// send command to machine
            }
        }
    }

    public void Insert(string Data)
    {
        StringBuilder xData = new StringBuilder();

        xData.Append("02 44 42 03"); //Star 

        xData.Append("02 44 20 30 30 30 32 30"); // line 1 Data Begin
        xData.Append("31 20 30 30 31 31 20 20"); // Postion 
        xData.Append("20 20 20 20 20 20 20 42"); // Id 

        xData.Append("43 31 35 30 36 31 31 31 39 41 20 20 20 20 45 30"); //Date
        xData.Append("20 20 20 20 20 20 20 20"); // name patient
        xData.Append("20 20 20 20 20 20 20 20"); // Spec
        xData.Append("20 20 20 20 20 20 20 20"); // ID HIS
        xData.Append("20 20 20 20 20 20 20 20"); // Fee Burden 
        xData.Append("20 20 20 20 20 20 20 20"); // Class Patient
        xData.Append("20 20 20 20 20 20 20 20"); // Fee Payment
        xData.Append("20 20 20 20 20 20 20 20"); // Age Patient
        xData.Append("20 20 20 20 20 20 20 20"); // Sex

        xData.Append("20 30 39 20 20 20 20 20"); // 09
        xData.Append("32 2E 39 38 4C 72 31 36"); // AP

        xData.Append("20 20 20 20 20 38 35 2E"); // 85.0
        xData.Append("30 72 20 30 33 20 20 20"); // CAL1
        xData.Append("20 20 30 2E 39 31 72 20"); // 0.91
        xData.Append("30 34 20 20 20 20 20 33"); // CAL2
        xData.Append("2E 38 38 72 20 31 35 20"); // 3.88
        xData.Append("20 20 20 20 31 33 2E 36"); // 13.6
        xData.Append("72 20 31 34 20 20 20 20"); // ALB
        xData.Append("20 36 2E 31 37 4C 72 31"); // 6.17
        xData.Append("34 20 20 20 20 32 36 2E"); // ALP
        xData.Append("30 39 72 20 30 32 20 20"); // 26.0 
        xData.Append("20 20 32 39 2E 35 38 72"); // A/G
        xData.Append("20 03"); // End Frame

        xData.Append("02 44 45 03"); // Close


        msg = "";
        // After the block markers are removed, splitting on "03" gives one element per frame, and
        // the loop bound skips the trailing piece after the final ETX.
        Data = Data.Replace("02 44 42 03", "").Replace("02 44 45 03", "").Trim();
        string[] line = System.Text.RegularExpressions.Regex.Split(Data, "03");

        Data = "";

        // One observation object is shared by all frames in the block, with Machine set once.
        Mac_Observation obj = new Mac_Observation();
        obj.Machine = Machine;
        for (int i = 0; i < line.Length - 1; i++)
        {
            Data = line[i].Replace("02", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string tempData = Data;

            

            if (tempData.Substring(33, 1).ToString() == "E")
            {
                string Remark = tempData.Substring(99);
            }

            if (Data.Length > 50)
            {
                // Characters 13 to 32 of the decoded frame hold the lab number, and results start
                // at character 104.
                string LabNo = Data.Substring(13, 20).Trim();

                obj.LabNo = LabNo;

                string result = Data.Substring(104);

                do
                {
                    // Each result is a 10-character group, for example "  9 12.5  ": the code "9"
                    // becomes Machine + "_009" and the reading is "12.5".
                    obj.Param = Machine + "_" + result.Substring(0, 3).Trim().PadLeft(3, '0');
                    obj.Reading = result.Substring(3, 5).Trim();

                    obj.AddRecord();

                    // A group of 10 characters or fewer is the last one, which ends the loop.
                    if (result.Length > 10)
                    {
                        result = result.Substring(10);
                    }
                    else { result = ""; }

                } while (result.Length > 0);
            }
            // Frames that yield no rows skip the database insert.
            if (obj.dtRecord.Rows.Count > 0)
            {
                obj.Insert();
            }

        }
    }

    void sendOrder(string Data)
    {
        Data = Data.Replace("02", "").Replace("03", "").Trim();
        Data = Util.HexString2Ascii(Data); // convert hexstring to string

        msg = "";
        // Position is characters 3 to 6 and specimen number is characters 7 to 26 of the decoded
        // request.
        string Pos = Data.Substring(3, 4).Trim();
        string SpecNo = Data.Substring(7, 20).Trim();

        DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + EscapeSql(Machine) + "','" + EscapeSql(SpecNo) + "','') "); // get List AssayNo + EM00000 + PID + Name

        string OrderCode = "";
        string PID = "";// Patient ID
        string PName = "";// Patient Name

        foreach (DataRow dr in dt.Rows)
        {
            // Every returned row adds a 3-digit code, while name and ID come from the last row;
            // for example, AssayNo 9 and 14 give "009014", and no rows gives an empty code list
            // with blank fields.
            OrderCode += dr["AssayNo"].ToString().PadLeft(3,'0');
            PName = dr["pname"].ToString();
            PID = dr["PatientID"].ToString();
        }

        // The flag is set before the write so that the machine's ACK or NAK is routed to the
        // resend/end logic.
        isTransfer = true;

        // PadLeft right-aligns each field to 20 characters but never truncates longer values; Pos
        // is trimmed, so its width follows the request.
        sendMsg = "S  " + Pos + SpecNo.PadLeft(20, ' ') + "    EM00000" + PName.PadLeft(20, ' ') + PID.PadLeft(20, ' ') + "".PadLeft(20, ' ') + OrderCode;

        GlobalData.DisplayDataReading(sendMsg); // show content to textbox

        byte[] data = Util.HexStringToByteArray("02 " + Util.ConvertToHex(sendMsg) + " 03");// convert String to byte[] with header(STX) and footer(ETX)
        port.Write(data, 0, data.Length);
    }

    static string EscapeSql(string value)
    {
        // Null becomes an empty string so the query text is still built.
        return value == null ? "" : MySqlHelper.EscapeString(value);
    }

    void SendACK()
    {
        // A single ACK byte (06) with no STX/ETX framing.
        byte[] data = Util.HexStringToByteArray("06");
        port.Write(data, 0, data.Length);
    }
}
