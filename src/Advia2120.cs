using System;
using System.IO.Ports;
using System.Data;
using System.Timers;

using System.Text;


public class Advia2120
{
    SerialPort port = new SerialPort();
    private string msg = "";
    private string Machine = "";
    public string RacNo;
    public string Pos;
    DateTime dtLastData = DateTime.Now;


    DataLog dlMsgLog = new DataLog();
    /// <summary>
    /// Sequence character code from 48 ('0') to 90 ('Z'); after 90 it wraps to 48, and sendInitial
    /// resets it.
    /// </summary>
    int MT = 48;

    public void load()
    { 
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DtrEnable = true;
        port.RtsEnable = true;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        sendInitial();



        // Fires every 10 seconds; time_Elapsed resends the initial frame when more than 5 seconds
        // have passed since the last received data.
        Timer Timer1 = new Timer();
        Timer1.Interval = Util.GetInt(10000);
        Timer1.Elapsed += new ElapsedEventHandler(time_Elapsed);
        Timer1.Enabled = true;
        Timer1.Start();
    }
    void time_Elapsed(object sender, ElapsedEventArgs e)
    {
        TimeSpan ts = DateTime.Now.Subtract(dtLastData);
        if (ts.TotalSeconds > 5)
        {
            sendInitial();
        }
    }    

    public void sendInitial()
    {
        MT = 48;
        string Data = Convert.ToChar(MT) + "I \r\n";
        // The check character covers the text without STX and ETX, which are added afterwards.
        Data += CalculateLRC(Data);

        byte[] arrByte1 = System.Text.Encoding.ASCII.GetBytes(Convert.ToChar(2) + Data + Convert.ToChar(3));

        port.Write(arrByte1, 0, arrByte1.Length);
        GlobalData.DisplayData(Data);

        DataLog dlWriteLog = new DataLog();
        dlWriteLog.strPrefix = "Out";
        dlWriteLog.GeneralLog(Data);
    }

    /// <summary>
    /// XORs every ASCII byte of the text. Example: "AB" gives 0x41 ^ 0x42 = 0x03, and an empty text
    /// gives character 0.
    /// </summary>
    public static char CalculateLRC(string toEncode)
    {

        byte[] arr = System.Text.Encoding.ASCII.GetBytes(toEncode);

        byte LRC = 0;
        for (int i = 0; i < arr.Length; i++)
        {
            LRC ^= arr[i];
        }

        return Convert.ToChar(LRC);
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
       
        DataLog dlWriteLog = new DataLog();
        dlWriteLog.strPrefix = "CODE";

        dtLastData = DateTime.Now;
        int NoD = port.BytesToRead;
        byte[] buffer = new byte[NoD];
        port.Read(buffer, 0, NoD);
        string m = Util.ByteArrayToHexString(buffer).Trim();

        dlWriteLog.GeneralLog(m);

        
        // A chunk that decodes to exactly the current sequence character is the analyser's
        // acknowledgement, so MT advances and an S frame follows; with MT at 90 the next frame
        // uses 48.
        if (Util.HexString2Ascii(m) == Convert.ToChar(MT).ToString())
        {
            GlobalData.DisplayDataReading(Util.HexString2Ascii(m));
            msg = "";
            MT++;
            if (MT > 90) MT = 48;
            string Data = Convert.ToChar(MT) + "S \r\n";
            Data += CalculateLRC(Data);

            byte[] arrByte1 = System.Text.Encoding.ASCII.GetBytes(Convert.ToChar(2) + Data + Convert.ToChar(3));

            port.Write(arrByte1, 0, arrByte1.Length);
            GlobalData.DisplayData(Data);

            DataLog dl = new DataLog();
            dl.strPrefix = "Out";
            dl.GeneralLog(Data);
        }
        else
        {
            msg = msg.Trim() + " " + m.Trim();
            msg = msg.Trim();

            // Text not begun by STX is dropped; a frame is complete when its last byte is ETX.
            if (msg.StartsWith("02") == false) msg = "";

            if (msg.StartsWith("02") && msg.EndsWith("03"))
            {


                DataLog dlin = new DataLog();
                dlin.GeneralLog(Util.HexString2Ascii(msg));


                GlobalData.DisplayDataReading(Util.HexString2Ascii(msg));

                // Acknowledges by sending back the frame's second character, its sequence
                // character.
                byte[] arrByte2 = System.Text.Encoding.ASCII.GetBytes(Util.HexString2Ascii(msg).Substring(1, 1));
                port.Write(arrByte2, 0, arrByte2.Length);
                GlobalData.DisplayData(Util.HexString2Ascii(msg).Substring(1, 1));

                // The third character is the command: R is answered with a Z frame and then
                // parsed, S with the next S frame, and other commands get only the echo.
                if (Util.HexString2Ascii(msg).Substring(2, 1) == "R")
                {
                    MT++;
                    if (MT > 90) MT = 48;
                    string Data = Convert.ToChar(MT) + "Z                 0\r\n";
                    Data += CalculateLRC(Data);
                    GlobalData.DisplayData(Data);

                    arrByte2 = System.Text.Encoding.ASCII.GetBytes(Convert.ToChar(2) + Data + Convert.ToChar(3));
                    port.Write(arrByte2, 0, arrByte2.Length);

                    Insert(msg);
                }
                else if (Util.HexString2Ascii(msg).Substring(2, 1) == "S")
                {
                    MT++;
                    if (MT > 90) MT = 48;
                    string Data = Convert.ToChar(MT) + "S \r\n";
                    Data += CalculateLRC(Data);
                    GlobalData.DisplayData(Data);

                    arrByte2 = System.Text.Encoding.ASCII.GetBytes(Convert.ToChar(2) + Data + Convert.ToChar(3));
                    port.Write(arrByte2, 0, arrByte2.Length);
                }

                msg = "";

            }
        }
    }

    private void Insert(string Data)
    {
        try
        {          
            // The lab number is the 14 characters from position 4; the results are the line after
            // the first LF.
            Data = Util.HexString2Ascii(Data);
            string LabNo = Data.Substring(4, 14);
                        
            Data = Data.Split('\n')[1];
            // After the flag text is removed, results are 9-character groups: a 3-character test
            // code, a 5-character value and one unread character. A trailing group shorter than 9
            // is skipped.
            Data = replace_Flag(Data);

            Mac_Observation Mac_Obj = new Mac_Observation();
            for (int j = 0; j < Data.Length; j += 9)
            {
                if (j + 9 > Data.Length) { }
                else
                {
                    string Value = Data.Substring(j, 9);
                    Mac_Obj.LabNo = replace_zero(LabNo);
                    Mac_Obj.Machine = Machine;
                    Mac_Obj.Param = Machine + "_" + Value.Substring(0, 3).Trim();

                    int t = Util.GetInt(Value.Substring(0, 3).Trim());
                    Mac_Obj.Suffix = "";
                    // Codes 20 to 24 pass through a decimal parse. Code 1 is multiplied by the PLT
                    // setting, so 25 with a setting of 10 gives 250. A 3-character code-10 value
                    // passes through a double parse, and other values are stored trimmed.
                    if (t == 20 || t == 21 || t == 22 || t == 23 || t == 24)
                        Mac_Obj.Reading = Util.GetString(Util.GetDecimal(Value.Substring(3, 5))).Trim();
                    else if (t == 1)
                        Mac_Obj.Reading = Util.GetString(Util.GetDouble(Value.Substring(3, 5).Trim()) * Util.GetDouble(Util.getApp("PLT")));
                    else if (t == 10)
                    {
                        int Len = Value.Substring(3, 5).Trim().Length;
                        if (Len == 3)
                            Mac_Obj.Reading = Util.GetString(Util.GetDouble(Value.Substring(3, 5).Trim()));
                        else
                            Mac_Obj.Reading = Value.Substring(3, 5).Trim();
                    }
                    else
                        Mac_Obj.Reading = Value.Substring(3, 5).Trim();
                    
                    Mac_Obj.AddRecord();                    
                }
            }
            // A parse error anywhere logs with the Error prefix, and no row of the frame is
            // written.
            if (Mac_Obj.dtRecord.Rows.Count > 0)
                Mac_Obj.Insert();
        }
        catch (Exception ex)
        {
            DataLog dlWriteLog = new DataLog();
            dlWriteLog.strPrefix = "Error";
            dlWriteLog.GeneralLog(ex.ToString());
        }
    }

    /// <summary>
    /// Each '|' toggles copying off or on, so only text outside pipe pairs is kept: "12|H|34" gives
    /// "1234".
    /// </summary>
    private String replace_Flag(String str)
    {
        String str1 = "";
        bool flag = true;
        for (int i = 0; i < str.Length; i++)
        {
            if (str[i].ToString() == "|" & flag == true)
            {
                flag = false;
            }
            else if (str[i].ToString() == "|" && flag == false)
            {
                flag = true;
            }
            else if (flag == true)
            {
                str1 += str[i].ToString();
            }
        }
        return str1;
    }

    /// <summary>
    /// Strips leading zeros: "000123" gives "123", and an all-zero text gives "".
    /// </summary>
    private String replace_zero(String str)
    {

        for (; str.StartsWith("0");)
        {
            str = str.Substring(1);
        }
        return str;
    }
}
