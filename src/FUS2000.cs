/*
 * Exchanges framed records with a serial instrument. port_DataReceived accumulates incoming bytes
 * as hex in msg and acknowledges each 05, each frame ending in 0D 0A and each 04. These pieces are
 * moved into MsgData, and a complete message from 05 to 04 goes to Insert, after which MsgData is
 * cleared. Insert unwraps the frames and stores each R record's reading against the lab number
 * from the preceding O record. While isTransfer is set, each 06 reply sends the next numbered line
 * of sendData, and 04 closes the transfer.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Data;
using System.Text.RegularExpressions;

public class FUS2000
{
    
    public string RacNo;
    public string Pos;
    
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    string sendData = "";
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// Frame number written after STX; counts 1 to 7, then wraps to 0.
    /// </summary>
    int Prefix = 1;
    string MsgData = "";
    
    /// <summary>
    /// Position of the next sendData line; once it equals the line count the next 06 sends 04.
    /// </summary>
    int strIndex = 0;
    
	DataLog dlMsgLog= new DataLog();
	

    public void load()
    {

        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen)
            return;

        int n = port.BytesToRead;
        byte[] b = new byte[n];

        port.Read(b, 0, n);
        String indata = Util.ByteArrayToHexString(b).Trim();

       
        // Chunks of one piece may arrive across several events, so hex is appended until a
        // complete piece is recognised.
        msg = msg.Trim() + " " + indata.Trim();
        msg = msg.Trim();
		dlMsgLog.GeneralLog("FUS2000:".PadLeft(15, ' ') + Util.HexString2Ascii(indata));
        // A lone 05, a frame ending in 0D 0A, or a 04 is moved into MsgData and answered with 06.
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
            SendACK();
        }
        else if (msg.Contains("06"))
        {
            // An incoming 06 discards any partial data.
            msg = "";
            MsgData = "";
        }
        MsgData = MsgData.Trim();
        // During a transfer only an exact 06 advances to the next frame; anything else ends it
        // with 04.
        if (isTransfer)
        {
            byte[] c;
            if (indata == "06")
            {
                if (sendData.Split('\n').Length == strIndex)
                {
                    string eBuf = Util.HexString2Ascii("04");
                    GlobalData.DisplayDataReading(eBuf);
                    c = Util.HexStringToByteArray("04");
                    Prefix = 1;
                    strIndex = 0;
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + eBuf);
                    port.Write(c, 0, c.Length);
                    isTransfer = false;
                    sendData = "";
                }
                else
                {
                    // Prefix 3 and "O|1|..." produce "3O|1|...", then Prefix becomes 4.
                    string str = Prefix + sendData.Split('\n')[strIndex];
                    Prefix = Prefix + 1;
                    if (Prefix > 7)
                        Prefix = 0;
                    strIndex++;
                    // Frames are STX, text, ETX, the computed checksum over STX through ETX, then
                    // CR LF.
                    str = Convert.ToChar(2).ToString() + str + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + str + Convert.ToChar(3).ToString()) + "\r\n";

                    GlobalData.DisplayDataReading(str);
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + str);
                    c = System.Text.Encoding.ASCII.GetBytes(str);

                    port.Write(c, 0, c.Length);
                }
            }
            else
            {
                c = Util.HexStringToByteArray("04");
                port.Write(c, 0, c.Length);
                isTransfer = false;
                sendData = "";
                Prefix = 1;
            }
        } if (!MsgData.StartsWith("05"))
        {
            // MsgData is only kept while it begins with 05.
            MsgData = "";
            msg = "";
        }

        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
        {
            DataLog dlog = new DataLog() { strPrefix = "Hex" };
            dlog.GeneralLog(MsgData);
            GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
            Insert(MsgData);
            // Cleared so the next message starts fresh.
            MsgData = "";

        }


    }

    public void Insert(string Data)
    {
         
        try
        {
            msg = "";
            // Removes the 05 and 04 codes from the hex before converting it to text.
            Data = Data.Replace("05","").Replace("04","").Trim();
           
                Data = Util.HexString2Ascii(Data);

                string[] arrData = Regex.Split(Data, "\r\n");
                Data = "";



                // The empty part after the last CR LF is skipped; each frame drops two leading
                // characters (STX and frame number) and three trailing ones (ETX and two checksum
                // characters).
                for (int i = 0; i < arrData.Length - 1; i++)
                {
                    Data = Data + arrData[i].Substring(2, arrData[i].Length - 5);
                }


                // The frame texts are rejoined and split into records at CR.
                arrData = Data.Split('\r');
                string labno = "";
                string param = "";
                string reading = "";
                Mac_Observation objMac = new Mac_Observation();

                for (int i = 0; i < arrData.Length; i++)
                {

                    if (arrData[i].StartsWith("O|"))
                    {
                        // Here the lab number is the fourth field of the O record.
                        labno = arrData[i].Split('|')[3].Trim();
                    }
                    if (arrData[i].StartsWith("R|"))
                    {

                        // Param is the third field of the R record and the raw value is the
                        // fourth.
                        param = arrData[i].Split('|')[2].Trim();
                        string str1;
                        str1 = arrData[i].Split('|')[3];

                        // Longer prefixes are tested first because "*^" also matches "*^^";
                        // "^^12.5" splits into "", "", "12.5" and gives "12.5", while "*^5" gives
                        // "5".
                        if(str1.StartsWith("*^^"))
                        {
                            reading = (str1.Split('^')[2].Trim());
                        }
                        else if (str1.StartsWith("*^"))
                        {
                            reading = (str1.Split('^')[1].Trim());
                        }
                        else if (str1.StartsWith("^^"))
                        {
                            reading = (str1.Split('^')[2].Trim());
                        }
                        else if (str1.StartsWith("^"))
                        {
                            reading = (str1.Split('^')[1].Trim());
                        }
                        else
                        {
                            reading = str1.Trim();
                        }


                        objMac.LabNo = labno;
                        objMac.Machine = Machine;
                        objMac.Param = Machine + "_" + param;

                        objMac.Suffix = "";

                        objMac.Reading = reading;
                        // Results are only added once an O record has supplied a lab number.
                        if (labno != "")
                        {
                            if(objMac.Reading!=" ") objMac.AddRecord();
                        }

                    }

                }
                if (objMac.dtRecord.Rows.Count > 0)
                    objMac.Insert();
         }catch(Exception ex)
        {
            // Errors are logged with the default prefix; none of the message's results are saved,
            // since saving happens last.
            DataLog dlog=new DataLog();
            dlog.GeneralLog(ex.GetBaseException().ToString());
        }

    }

    private void SendACK()
    {
        byte[] b;

        b = Util.HexStringToByteArray("06");

        port.Write(b, 0, b.Length);
    }

}
