/*
 * Runs a host link on the shared serial port. Incoming bytes become hex text, and a message is
 * gathered from ENQ (05) to EOT (04), with each part acknowledged. The finished message goes to
 * Insert, which stores result frames as observation rows. A frame whose third character is Q
 * instead sends its listed sample ids to sendMachineParam. That method queues one order record per
 * id in sendData and sends ENQ; port_DataReceived answers each later ACK (06) from the machine
 * with the next numbered frame, then EOT.
 */
using DataServer;
using MySql.Data.MySqlClient;
using System;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;


public class Advia1800_bi
{
    /// <summary>
    /// Replaced in load by GlobalData.comPort, so load must run before any member writes to the
    /// port.
    /// </summary>
    SerialPort port = new SerialPort();
    private string msg = "";
    private string Machine = "";
    public string RacNo;
    public string Pos;
    /// <summary>
    /// Newline-ended order records waiting to go out; strIndex counts how many have been sent.
    /// </summary>
    string sendData = "";
    bool isTransfer = false;
    string _RequestCode ="";
    /// <summary>
    /// Frame number put before each sent record; it runs 1 to 7, then 0, then 1 again.
    /// </summary>
    int Prefix = 1;

    /// <summary>
    /// Hex text of the whole incoming message since its ENQ; a complete one starts with 05 and ends
    /// with 04.
    /// </summary>
    string MsgData = "";
    int strIndex = 0;

    DataLog dlMsgLog = new DataLog();

    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";      
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen == false) return;
        int NoD = port.BytesToRead;
        byte[] buffer = new byte[NoD];
        // Reads only what is buffered now, so a frame may arrive over several calls; msg keeps the
        // pieces until a case below matches.
        port.Read(buffer, 0, NoD);
        string m = Util.ByteArrayToHexString(buffer).Trim();
        msg = msg.Trim() + " " + m.Trim();
        msg = msg.Trim();

        dlMsgLog.GeneralLog("Advia1800:".PadLeft(15, ' ') + Util.HexString2Ascii(m));
        // A lone ENQ opens a message, and a frame counts as complete when it starts with STX (02)
        // and ends with CR LF; each is acknowledged at once. EOT closes the message without an
        // ACK, and a chunk containing 06 drops whatever was gathered.
        if (msg == "05")
        {            
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
        {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("04"))
        {   
            MsgData = MsgData + " " + msg;
            msg = "";
        }
       else if (msg.Contains("06"))
        {
            msg = "";
            MsgData = "";
        }
       MsgData = MsgData.Trim();

       // While the host is sending orders, a chunk of exactly one ACK moves the transfer on;
       // anything else ends it with EOT and resets the counters.
       if (isTransfer)
       {
           if (m == "06")
           {
               // sendData ends with a newline, so Split gives one more item than there are
               // records: "A\nB\n" splits into three items, so EOT goes out once strIndex reaches
               // 2.
               if (sendData.Split('\n').Length - 1 == strIndex)
               {
                   GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                   byte[] arrByte1 = Util.HexStringToByteArray("04");
                   Prefix = 1;
                   strIndex = 0;
                   dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                   port.Write(arrByte1, 0, arrByte1.Length);
                   isTransfer = false;
                   sendData = "";
               }
               else
               {
                   // Example: with Prefix 1 a record goes out as STX, "1", the record and ETX,
                   // then the checksum computed over that text and CR LF.
                   string ss = Prefix + sendData.Split('\n')[strIndex];
                   Prefix++;
                   if (Prefix > 7) Prefix = 0;
                   strIndex++;
                   ss = Convert.ToChar(2) + ss + Convert.ToChar(3);
                   ss = ss + Util.computeCheckSum(ss) + "\r\n";
                   GlobalData.DisplayDataReading(ss);
                   dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + ss);
                   byte[] arrByte1 = System.Text.Encoding.ASCII.GetBytes(ss);
                   port.Write(arrByte1, 0, arrByte1.Length);
               }
           }
           else
           {
               byte[] arrByte1 = Util.HexStringToByteArray("04");
               port.Write(arrByte1, 0, arrByte1.Length);
               isTransfer = false;
               sendData = "";
               Prefix = 1;
               strIndex = 0;
           }
       }


       // Anything not begun by an ENQ is discarded, so a frame arriving without a preceding ENQ
       // never reaches Insert.
       if (MsgData.StartsWith("05") == false)
       {
           MsgData = "";
           msg = "";
       }

       if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
       {
           GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
           Insert(MsgData);
        }

    }

    public void Insert(string Data)
    {
        DataLog dlMsgData = new DataLog();
        Mac_Observation Mac_Obj = new Mac_Observation();
        try
        {
            // Clears the shared buffer first, so the next message starts empty even if parsing
            // fails.
            MsgData = "";
            dlMsgData.strPrefix = "IN";
            dlMsgData.GeneralLog(Data.ToString());

            // Removes every 05 and 04 byte from the hex text before decoding, then splits the text
            // into frames at CR LF.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] msg1 = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            for (int j = 0; j < msg1.Length; j++)
            {
                try
                {
                Data = msg1[j];
                if (Data.Length > 10)
                {
                    // A request frame lists its sample ids from character 11, separated by spaces;
                    // the remaining frames of the message are not read.
                    if (msg1[j].Substring(2, 1) == "Q")
                    {
                        string RequestCode = msg1[j].Substring(11).Trim();
                        sendMachineParam(RequestCode);

                        break;
                    }

                    // Characters 6 and 7, plus whether character 19 is a digit, pick the layout.
                    // With a digit, the lab number is the 13 characters from 27, and results start
                    // at 97 for type 1 or at 47 otherwise. Without one, the lab number starts at
                    // 21 and results at 91.
                    int RepType = Util.GetInt(Data.Substring(6, 2));
                    string LabNo = "";
                    string AssayType = "";
                    string Results = "";

                    if (Util.isNumeric(Data[19].ToString()) == true)
                    {
                        AssayType = Data[19].ToString();
                        LabNo = Data.Substring(27, 13).Trim();
                        if (RepType == 1)
                            Results = Data.Substring(97, Data.Length - 97);
                        else
                            Results = Data.Substring(47, Data.Length - 47);

                        Results = Results.Substring(0, Results.Length - 4);                        
                    }
                    else
                    {
                        AssayType = Data[19].ToString();
                        LabNo = Data.Substring(21, 13).Trim();
                        Results = Data.Substring(91, Data.Length - 91);
                        Results = Results.Substring(0, Results.Length - 4);
                    }

                    Mac_Obj.LabNo = LabNo;
                    Mac_Obj.Machine = Machine;

                    // Each result takes 19 characters: a three-character test code, then an
                    // 11-character reading from position 4 with flag letters removed or blanked. A
                    // 38-character results text yields two results; a piece under 15 characters
                    // throws, and the catch drops that frame's rows.
                    do
                    {
                        string t = Machine + "_" + Results.Substring(0, 3).Trim();
                        string r = Results.Substring(4, 11).Replace("l", "").Replace("s", "").Replace("h", "").Replace("R", " ").Replace("H", " ").Replace("L", " ").Replace("S", " ").Replace("/"," ").Replace("C"," ").Replace("d","").Trim();

                        Mac_Obj.Param = t;
                        Mac_Obj.Reading = r;
                        if (Results.Length > 19)
                            Results = Results.Substring(19, Results.Length - 19);
                        else
                            Results = "";

                        if (Mac_Obj.Reading != "" && Mac_Obj.Reading != "////////C")
                        {
                            Mac_Obj.AddRecord();
                        }

                    } while (Results.Length > 0);
                }
                // Rows are written and cleared once per frame, because Mac_Obj is reused for every
                // frame of the message.
                if (Mac_Obj.dtRecord.Rows.Count > 0)
                {
                    Mac_Obj.Insert();
                    Mac_Obj.dtRecord.Clear();
                }
                }
                catch (Exception ex)
                {
                    Mac_Obj.dtRecord.Clear();
                    GlobalData.DisplayDataReading(ex.ToString());
                }
            }
        }
        catch (Exception ex)
        {
            GlobalData.DisplayDataReading(ex.ToString());
        }
    }

    public void sendMachineParam(string RequestCode)
    {
        try
        {
            string[] TID = RequestCode.Split(' ');
            string Testlist = "";
            Prefix = 1;
            _RequestCode = RequestCode;
            foreach (string i in TID)
            {
                if (i != "" && i.Length > 5)
                {
                    // Each returned row is one assay ordered for the id; name and gender come from
                    // the last row read, and an empty gender becomes M.
                    System.Data.DataTable Dt_Order = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine) + "','" + MySqlHelper.EscapeString(i) + "','') ");
                    int OrderCount = Dt_Order.Rows.Count;
                    if (OrderCount > 0)
                    {
                        // Example: two rows give "002", and assay numbers 5 and 12 give "  5M
                        // 12M".
                        string OrderCount_ = OrderCount.ToString().PadLeft(3, '0');
                        StringBuilder sbData = new StringBuilder();
                        StringBuilder sbOrder = new StringBuilder();
                        string pName = "";
                        string pPatientID = "";
                        string pGender = "";

                        for (int r = 0; r < Dt_Order.Rows.Count; r++)
                        {
                            if (!(Dt_Order.Rows.Count - 1 == r)) sbOrder.Append(Dt_Order.Rows[r]["AssayNo"].ToString().PadLeft(3, ' ') + "M"); else sbOrder.Append(Dt_Order.Rows[r]["AssayNo"].ToString().PadLeft(3, ' ') + "M");

                            pName = Dt_Order.Rows[r]["Pname"].ToString().Replace(" ", "");
                            if (pName.Trim().Length > 16)
                            {
                                pName = pName.Substring(0, 16).Trim();
                            }
                            pPatientID = Dt_Order.Rows[r]["PatientID"].ToString();
                            pGender = Dt_Order.Rows[r]["Gender"].ToString();
                            pGender = pGender.Length > 0 ? pGender.Substring(0, 1).Trim() : "";
                            if (pGender == "")
                            {
                                pGender = "M";
                            }
                        }

                        // Appends rather than replaces, so several ids in one request become
                        // several records; sendData is emptied only when a transfer ends.
                        sendData = sendData + "O 0101" + OrderCount_ + "N0" + i.PadRight(13, ' ') + "".PadRight(7, ' ') + pName.PadRight(16, ' ') + "".PadRight(16, ' ') + pGender + "".PadLeft(3, ' ') + "".PadRight(8, ' ') + " 1.011" + sbOrder.ToString() + " \n";
                        isTransfer = true;

                        DataLog dlWriteLog = new DataLog();
                        dlWriteLog.strPrefix = "Order";
                        dlWriteLog.GeneralLog(sendData);
                    }
                    else
                    {
                        GlobalData.DisplayDataReading(i + " No Record Found TotalTest : " + OrderCount);
                    }
                }
            }
            
            // ENQ is sent even when no record was built. In that case sendData holds no record,
            // so the reply ACK is answered with EOT at once.
            isTransfer = true;
            GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
            byte[] arrByte1 = Util.HexStringToByteArray("05");
            port.Write(arrByte1, 0, arrByte1.Length);
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
            
        }
        catch (Exception ex)
        {
            GlobalData.DisplayDataReading(ex.Message);
        }
    }
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] arrByte1 = Util.HexStringToByteArray("06");
        port.Write(arrByte1, 0, arrByte1.Length);
    }
}
