/*
 * Exchanges data with an instrument over the shared serial port. load attaches a handler to
 * GlobalData.comPort; the handler gathers incoming bytes as hex text in msg, acknowledges each
 * read with byte 06, and hands the text to Insert once it starts with 05 and ends with 04. Insert
 * splits the message on '|' into observation records and stores them under its LabNo.
 * sendMachineParam goes the other way: it builds an order message from GlobalData.getOrder rows
 * and opens the exchange by writing 05. load must run first, because until then port is a fresh,
 * unopened SerialPort.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;

public class BDBA
{
    public string RacNo;
    public string Pos;
    SerialPort port = new SerialPort();
    /// <summary>
    /// Holds hex text joined across DataReceived events until a whole message has arrived.
    /// </summary>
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
        // The pause lets more of the message arrive before reading; a message split across events
        // is still joined through msg.
        System.Threading.Thread.Sleep(100);
        int size = port.BytesToRead;
        byte[] buffer = new byte[size];
        port.Read(buffer, 0, size);
        // Every chunk is acknowledged, including chunks that are discarded just below.
        SendACK();

        string receiveData = Util.ByteArrayToHexString(buffer).Trim();
        msg = msg.Trim() + " " + receiveData.Trim();
        msg = msg.Trim();
        // Text that does not begin with 05 is dropped, so a message whose start was missed is
        // never stored.
        if (!msg.StartsWith("05")) {
            msg = "";
        }

        if (msg.StartsWith("05") && msg.EndsWith("04"))
        {
            new DataLog() { strPrefix = "vitek" }.GeneralLog(Util.HexString2Ascii(msg));
            GlobalData.DisplayData(Util.HexString2Ascii(msg));
            Insert(msg);
            msg = "";
        }
    }

    public void Insert(string Data)
    {
        try
        {
            MsgData = "";

            string Spliter = "05,04,02,03,1D,1E";

            // 05 and 04 are removed wherever they appear; 02 and 1D only when followed by a space,
            // and 03 and 1E only when preceded by one.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Data.Replace("02 ", "").Replace(" 03", "").Trim();
            Data = Data.Replace("1D ", "").Replace(" 1E", "").Trim();
            string LabNo = "";
            string ObservationName = "";

            Data = Util.HexString2Ascii(Data);
            string[] strData = Data.Split('|');
            Mac_Observation_Vitek Obj = new Mac_Observation_Vitek();
            string Type = "1";
            // The first pass only collects LabNo from a 'pi' field and ObservationName from the
            // first 'o1' field, then stops, so a 'pi' after that 'o1' is ignored.
            for (int i = 0; i < strData.Length; i++)
            {
                string str = strData[i];
                // A '|'-separated field shorter than two characters, such as an empty trailing
                // field, carries no tag and is skipped.
                if (str.Length < 2) continue;
                string x = str.Substring(0, 2).Trim();
                string y = str.Substring(2);
                if (x == "pi")
                {
                    LabNo = y;
                }

                if (x == "o1")
                {
                    ObservationName = y;
                    break;
                }
            }


            // Until the first 'a1' field, each field becomes a type 1 record with its
            // two-character tag as Param and the rest as Reading, so 'pi123' gives Param 'pi' and
            // Reading '123'. From the first 'a1' on, Type stays 2 and only 'a1' fields add
            // records.
            for (int i = 0; i < strData.Length; i++)
            {
                string str = strData[i];
                if (str.Length < 2) continue;
                string x = str.Substring(0, 2).Trim();
                string y = str.Substring(2);


                if (x == "a1")
                {
                    Type = "2";
                    string szSign = "";
                    // The field just before 'a1' can prefix the drug name: 'ad' adds '+', 'ae'
                    // adds '#'.
                    if (strData[i - 1].StartsWith("ad"))
                        szSign = "+";
                    else if (strData[i - 1].StartsWith("ae"))
                        szSign = "#";
                   
                    int s = 1;

                    Obj.LabNo = LabNo;
                    Obj.ObservationName = ObservationName;
                    Obj.Machine = Machine;
                    Obj.Param = y;
                    // The three fields after "a1" are read by position as drug name, reading and
                    // interpretation, and the fourth is compared with the interpretation; fields
                    // missing past the end of the message are read as empty.
                    Obj.ParamName = Util.FieldValue(strData, i + s);
                    if (szSign != "")
                        Obj.ParamName = szSign + Obj.ParamName;
                    Obj.Reading = Util.FieldValue(strData, i + s + 1);
                    Obj.Interpretation = Util.FieldValue(strData, i + s + 2);
                    // Example: if 'AMP', '<=2', 'S', 'R' follow 'a1X', the result is ParamName
                    // 'AMP' and Reading '<=2'; because 'R' differs from 'S', Interpretation
                    // becomes '*S'.
                    if (Util.FieldValue(strData, i + s + 3) != "" && Obj.Interpretation != Util.FieldValue(strData, i + s + 3))
                        Obj.Interpretation = "*" + Obj.Interpretation;
                    Obj.Type = Type;
                    Obj.dtrun = "";
                    Obj.AddRecord();
                }
                else
                {
                    if (Type == "1") 
                    {
                        Obj.LabNo = LabNo;
                        Obj.ObservationName = ObservationName;
                        Obj.Machine = Machine;
                        Obj.Param = x.Trim();
                        Obj.Reading = y.Trim();
                        Obj.Type = Type;
                        Obj.dtrun = "";
                        Obj.AddRecord();
                    }
                }

                DataLog dl = new DataLog();
                dl.strPrefix = "vitek_reading";
                dl.GeneralLog(x + " " + y);
            }
            // Older rows for the LabNo are deactivated only when this message produced records. If
            // it produced none, the stored results stay as they are.
            if (Obj.dtRecord.Rows.Count>0)
            {
                Util.exeQuery("update mac_observation_vitek set isactive=0 where LabNo='" + MySqlHelper.EscapeString(LabNo) + "'");
                Obj.Insert();
            }
        
        }
        catch (Exception e) 
        {
            // Any failure in parsing or the database calls is logged and swallowed, and the caller
            // still clears msg.
            DataLog dl = new DataLog();
            dl.strPrefix = "vitek_error";
            dl.GeneralLog(e.GetBaseException().ToString());
        }
    }


    public void sendMachineParam(string RequestCode)
    {
        string strRefNo = "";
        _RequestCode = RequestCode;
        DataTable dtOrder = GlobalData.getOrder(RequestCode);
        StringBuilder sbOrder = new StringBuilder();
        StringBuilder sbobs = new StringBuilder();
        string PName = "";
        string PatientId = "";
        string Age = "";
        string Gender = "";
        // Each row adds '^^^AssayNo^', with backslashes between rows, so assays 10 and 20 give
        // '^^^10^\^^^20^'. The patient fields keep the last row's values; with no rows, they and
        // the assay list stay empty.
        for (int i = 0; i < dtOrder.Rows.Count; i++)
        {
            if (dtOrder.Rows.Count - 1 != i)
                sbobs.Append("^^^" + dtOrder.Rows[i]["AssayNo"].ToString() + "^\\");
            else
                sbobs.Append("^^^" + dtOrder.Rows[i]["AssayNo"].ToString() + "^");
            PName = dtOrder.Rows[i]["Pname"].ToString();
            PatientId = dtOrder.Rows[i]["PatientID"].ToString();
            Age = dtOrder.Rows[i]["Age"].ToString();
            Gender = dtOrder.Rows[i]["Gender"].ToString();


        }

        sbOrder.Append("H|\\^&*|||PowerLink||||||TSDWN^REPLY|||\r");
        sbOrder.Append("P|1|||||||||||||||||||||||||||||||||\r");
        // RequestCode is right-aligned in 22 characters. RacNo and Pos must be set beforehand to
        // fill the rack and position parts.
        sbOrder.Append("O|1|" + RequestCode.PadLeft(22, ' ') + "|0^" + RacNo + "^" + Pos + "^^S1^SC|" + sbobs.ToString() + "|R||||||A||||1||||||||||O|||||\r");
        sbOrder.Append("C|1|L|" + PName.Trim() + "^" + PatientId + "^" + Age + "^" + Gender + "^|G\r");
        sbOrder.Append("L|1|N\r");
        sendData = sbOrder.ToString();

        new DataLog() { strPrefix = "Order" }.GeneralLog(sendData);

        // Only the opening 05 byte is written here. The built message stays in sendData, with
        // isTransfer set and Prefix reset to 1.
        Prefix = 1;
        isTransfer = true;

        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] byts3 = Util.HexStringToByteArray("05");
        port.Write(byts3, 0, byts3.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + (Util.HexString2Ascii("05")));
    }

    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + (Util.HexString2Ascii("06")));
        byte[] byts3 = Util.HexStringToByteArray("06");
        port.Write(byts3, 0, byts3.Length);
    }

}
