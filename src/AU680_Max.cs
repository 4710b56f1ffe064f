/*
 * Serves an analyser on the shared serial port in two directions: it stores result buffers and
 * answers order requests. Received hex is collected until a buffer runs from 02 to 03. Buffers
 * starting 02 44 20 go to Insert, buffers starting 02 52 20 go to sendOrder, and other complete
 * buffers are dropped with an ACK. sendOrder looks up the tests for the lab number, writes a
 * framed order and sets isTransfer. While that is set, a 15 resends the order and a 06 sends a
 * closing SE frame. load must run first to open the port and hook the handler.
 */
using DataServer;
using System;




using System.Text;


using System.Net.Sockets;

using System.Text.RegularExpressions;

using System.IO.Ports;

public class AU680_Max
{
    SerialPort port = new SerialPort();

    System.Data.DataTable dtRef = null;

    string msg = "";
    string Machine = "";
    /// <summary>
    /// Set after an order is written; while true, a chunk that is exactly 15 or 06 is taken as the
    /// reply to that order.
    /// </summary>
    bool isTransfer = false;
    int _starIndex = 0;
    string Pos = "";
    string RacNo = "";
    string sequenceNo = "";
    int preFix = 1;
    /// <summary>
    /// Last order text, kept so that a 15 reply can send it again framed as 02 … 03.
    /// </summary>
    string sendMsg = "";
    StringBuilder sbOrder = null;
    public void load()
    {

        Machine = Util.getApp("Machine");

        GlobalData.OpenPort();
        port = GlobalData.comPort;

        port.DataReceived += port_DataReceived;

    }

    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {


            int Bytes = port.BytesToRead;
            byte[] RXBuffer = new byte[Bytes];

            port.Read(RXBuffer, 0, Bytes);
            string message = Util.ByteArrayToHexString(RXBuffer).Trim();
            GlobalData.DisplayData(message);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(message));

            msg = msg.Trim() + " " + message.Trim();

            msg = msg.Trim();

            if (!msg.StartsWith("02"))
                msg = "";


            if (isTransfer == true)
            {
                // Matches only when the whole chunk read is 15; a chunk holding more bytes falls
                // through to frame handling.
                if (message == "15")
                {
                    msg = "";
                    if (sendMsg != "")
                    {
                        byte[] data = Util.HexStringToByteArray("02 " + Util.ConvertToHex(sendMsg) + " 03");
                        port.Write(data, 0, data.Length);
                        return;
                    }

                }
                else if (message == "06")
                {
                    byte[] data = Util.HexStringToByteArray("02 " + Util.ConvertToHex("SE") + " 03");
                    port.Write(data, 0, data.Length);
                    // The exchange ends after the SE frame, so later 06 or 15 chunks are handled
                    // as ordinary data.
                    isTransfer = false;
                    return;
                }
            }

            if (msg.StartsWith("02") && msg.EndsWith("03"))
            {
                if (msg.StartsWith("02 44 20") && msg.EndsWith("03"))
                {
                    SendACK();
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
                    SendACK();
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
                SendACK();



        }
    }




    public void Insert(string Data)
    {

         msg = "";
        // These two short frames are removed before splitting, so they never reach the field
        // parser.
        Data = Data.Replace("02 44 42 03", "").Replace("02 44 45 03","").Trim();

        string[] datarray = Regex.Split(Data, "03");
        Data = "";
        Mac_Observation Observe = new Mac_Observation();
        Observe.Machine = Machine;

        for (int x = 0; x < datarray.Length - 1; x++)
        {

            Data = datarray[x].Replace("02", "").Trim();


            Data = Util.HexString2Ascii(Data);


            if (Data.Length > 50)
            {
                // In this layout the lab number spans 22 characters from offset 13, and each field
                // is 11 characters: a 3-character code, then the reading from offset 3.
                string LabNo = Data.Substring(13, 22).Trim();

                Observe.LabNo = LabNo;
                string ParameterReading = Data.Substring(64);


                for (int i = 11, j = 0; j < ParameterReading.Length; j = j + i)
                {
                    if (!(j + i > ParameterReading.Length))
                    {
                        string s = ParameterReading.Substring(j, i);

                        Observe.Param = Machine+"_" + s.Substring(0, 3);
                        Observe.Reading = Regex.Replace(s.Substring(3, 6).Trim(), @"\s", "");
                        Observe.AddRecord();

                    }
                }


            }

        }

        if (Observe.dtRecord.Rows.Count > 0)
        {

            Observe.Insert();
        }
    }

    private void sendOrder(string Data)
    { 

        string UnOrN = "";
        // The 02 and 03 markers are removed before decoding; characters from offset 13 of the
        // decoded text form the lab number.
        Data = Data.Replace("02", "").Replace("03", "").Trim();


        Data = Util.HexString2Ascii(Data);


        msg = "";
       string labno = Data.Substring(13).Trim();

       // A lab number ending in U puts U in place of each N in the reply; otherwise each N becomes
       // a space.
       if (labno.EndsWith("U"))
       {

           UnOrN = "U";

       }
       else
       {

           UnOrN = " ";
       }

       System.Data.DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + SqlEscape(Machine) + "','" + SqlEscape(labno) + "','') ");
       string sAssay = "";

       String PatientID = "";
       String Pname = "";

       string gender = "";
       int age = 0;
       string DOB ="";
       int curDate = 0;

       // Each row adds its assay number padded to 3 characters, and patient fields come from the
       // last row. With no rows, the order carries no assays, an empty gender, age 000 and a blank
       // 20-character name.
       foreach (System.Data.DataRow dr in dt.Rows)
       {

           sAssay = sAssay + dr["AssayNo"].ToString().PadLeft(3, ' ');
           Pname = dr["pname"].ToString();
           PatientID = dr["PatientID"].ToString();
           gender = dr["Gender"].ToString();
           if (gender == "Male")
               gender = "M";
           else if (gender == "Female")
               gender = "F";
           else
               gender = " ";

           DOB =dr["Age"].ToString().Replace("-", ",");
           age = Util.GetInt(dr["Age"].ToString().Replace("-", ""));

           curDate = Util.GetInt(DateTime.Now.ToString("yyyyMMdd"));

           // Subtracting two yyyyMMdd numbers and dividing by 10000 gives whole years. A birthday
           // not yet reached this year keeps the difference below the next multiple of 10000; for
           // example, 339695 gives 33.
           age = (curDate - age) / 10000;

       }
        isTransfer = true;
        // The order is built from S, then the decoded request from its second character with N
        // replaced, four spaces, E, gender, a 3-digit age, 00, the name padded to 20 characters,
        // and the assay codes.
        sendMsg = "S" + Data.Replace("N", UnOrN).Substring(1) + "    E" + gender + age.ToString().PadLeft(3, '0') + "00" + Pname.PadRight(20, ' ') + sAssay;
       GlobalData.DisplayDataReading(sendMsg);

        byte[] data = Util.HexStringToByteArray("02 " + Util.ConvertToHex(sendMsg) + " 03");
        port.Write(data, 0, data.Length);


    }

    private void SendACK()
    {

        byte[] DataAck = Util.HexStringToByteArray("06");

        port.Write(DataAck, 0, DataAck.Length);

    }

    /// <summary>
    /// Escapes text for the MySQL string literals built in sendOrder; null becomes an empty string.
    /// </summary>
    private static string SqlEscape(string value)
    {
        return value == null ? "" : MySql.Data.MySqlClient.MySqlHelper.EscapeString(value);
    }
}
