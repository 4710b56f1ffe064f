/*
 * Receives instrument messages on the shared serial port and gathers their frames in MsgData from
 * an opening 05 chunk to a closing 04 chunk, acknowledging each step with 06. Insert then strips
 * the framing, joins the frames and reads sample numbers from O| records and readings from R|
 * records into Mac_Observation rows. load must be called first, because it opens the port and
 * attaches the handler.
 */
using System.IO.Ports;
using System;
using System.Linq;
using System.Text.RegularExpressions;
public class XS800i_ASTM
{
    public string RacNo;
    public string Pos;
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    string sendData = "";
    bool isTransfer = false;
    string _RequestCode = "";
    int Prefix = 1;
    string MsgData = "";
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
        if (!port.IsOpen) return;
        int intReadByte = port.BytesToRead;
        byte[] data = new byte[intReadByte];
        port.Read(data, 0, intReadByte);

        string sTemp = Util.ByteArrayToHexString(data).Trim();
        GlobalData.DisplayData(sTemp);
        msg = msg.Trim() + " " + sTemp.Trim();
        msg = msg.Trim();
        dlMsgLog.GeneralLog(Util.HexString2Ascii(sTemp));

        // Three cases get an ACK: a buffer exactly "05", a frame running from 02 to 0D 0A, and
        // anything starting with 04. A buffer containing 06 clears both buffers. Otherwise msg
        // keeps growing across events.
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
        }else if( msg.StartsWith("04"))
        {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.Contains("06"))
        {
            msg = "";
            MsgData = "";
        }
       

        MsgData = MsgData.Trim();
        // Data received before a 05 opener is thrown away here, so an exchange must begin with 05
        // to be kept.
        if (!MsgData.StartsWith("05"))
        {
            MsgData = "";
            msg = "";
        }
        if (MsgData.StartsWith("05") && MsgData.EndsWith("04") )
        {
            GlobalData.DisplayDataReading(Util.HexString2Ascii(MsgData));
            Insert(MsgData);
            MsgData = "";
            msg = "";
        }
      
    }

    public void Insert(string Data)
    {
        try
        {
            MsgData = "";
            MsgData = "";
            msg = "";
            // The 05 and 04 tokens are removed before decoding. The CRLF split then gives one
            // piece per frame, and the last piece is skipped. Each piece loses its first two and
            // last three characters: a 20-character piece keeps indices 2 through 16.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] arrResult = Regex.Split(Data, "\r\n");
            Data = "";
          
            for (int i = 0; i < arrResult.Length - 1; i++)
            {
                Data += arrResult[i].Substring(2, arrResult[i].Length-5);

            }
            // Splitting the joined text on CR gives one record per element, and the final element
            // is skipped.
            arrResult = Data.Split('\r');
            string sample_no = "";
            string result = "";
            string analyte = "";
            Mac_Observation Mac_Obj = new Mac_Observation();
            for (int i = 0; i < arrResult.Length - 1; i++)
            {
                if (arrResult[i].StartsWith("O|"))
                {
                    // The sample number is the third caret component of field 3 of an O record. It
                    // applies to the R records that follow it.
                    sample_no = arrResult[i].Split('|')[3].Split('^')[2].Trim();
                }
                else if (arrResult[i].StartsWith("R|"))
                {
                    // The analyte is the fifth caret component of field 2 and the reading is field
                    // 3. Only readings shorter than 8 characters become rows.
                    analyte = arrResult[i].Split('|')[2].Split('^')[4].Trim();

                    result = arrResult[i].Split('|')[3].Trim();
                   
                   Mac_Obj.LabNo = sample_no;
                    Mac_Obj.Machine = Machine;
                    Mac_Obj.Param = Machine + "_" + analyte;
                    Mac_Obj.Suffix = "";
                    Mac_Obj.Reading = result;
                    if(result.Length<8)
                     Mac_Obj.AddRecord();
                }

            }
            if (Mac_Obj.dtRecord.Rows.Count > 0)
            {
                Mac_Obj.Insert();
                // Rows are cleared after being written, since Mac_Obj's table would otherwise
                // still hold them.
                Mac_Obj.dtRecord.Clear();
            }
        }
        catch (Exception aa)
        {
            GlobalData.DisplayDataReading(aa.Message);
        }
    }

    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] buf1 = Util.HexStringToByteArray("06");
        port.Write(buf1, 0, buf1.Length);

    }
}
