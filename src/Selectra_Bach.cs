/*
 * Drives a two-way serial link with the instrument using ASTM-style framing. The device sends ENQ
 * (05), STX-framed lines ending in CR LF, and EOT (04), and each is answered with ACK (06). A
 * complete session is decoded into H/P/O/R/Q records and the results become Mac_Observation rows.
 * A Q query makes sendMachineParam build an order from the database and send it back frame by
 * frame, with each frame released by the device's ACK. msg holds the current frame's bytes,
 * MsgData the whole session, and sendData, Prefix and isTransfer the outgoing order.
 */
using DataServer;
using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Data;
using System.Text;
using System.Data.OleDb;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;

public class Selectra_Bach
{
    SerialPort port = new SerialPort();
    String msg = "";
    string Machine = "";
    string sendData = "";
    /// <summary>
    /// Set while an order is being sent. While it is set, port_DataReceived answers each device ACK
    /// with the next frame.
    /// </summary>
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// Frame number of the next outgoing frame. It runs from 1 to 7 and then 0, and is reset to 1
    /// for each new order.
    /// </summary>
    int Prefix = 1;
    public string RacNo;
    public string Pos;
    /// <summary>
    /// Hex text of the whole incoming session, from ENQ to EOT.
    /// </summary>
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

        if (port.IsOpen)
        {

            int dataLength = port.BytesToRead;
            byte[] data = new byte[dataLength];
            port.Read(data, 0, dataLength);
            string hexData = Util.ByteArrayToHexString(data).Trim();

            msg = msg.Trim() + " " + hexData.Trim();
            msg = msg.Trim();
            dlMsgLog.GeneralLog("Selectra:".PadLeft(15, ' ') + Util.HexString2Ascii(hexData));
            // A session starts only when a read yields the byte 05 on its own. ENQ, complete
            // frames and EOT are each appended to MsgData and acknowledged.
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
            else if(msg.Contains("06")){
                msg = "";
                MsgData = "";
            }
            MsgData = MsgData.Trim();

            if (isTransfer)
            {
                // Only a read that is exactly 06 releases the next frame; any other reply aborts
                // the transfer with EOT.
                if (hexData == "06")
                {
                    if (sendData.Length == 0)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] finalData = Util.HexStringToByteArray("04");
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(finalData, 0, finalData.Length);
                        isTransfer = false;
                    }
                    else
                    {
                        // Text over 240 characters is sent in 240-character pieces ending in ETB
                        // (23), and the last piece ends in ETX (3). Example: 500 characters go as
                        // frames 1 and 2 of 240 characters with ETB, then frame 3 of 20 characters
                        // with ETX, and the next ACK brings EOT.
                        if (sendData.Length > 240)
                        {
                            String subData = Prefix + sendData.Substring(0, 240);
                            Prefix++;
                            // After frame 7 the number wraps to 0, giving 1 to 7, then 0, 1 and so
                            // on.
                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }
                            sendData = sendData.Substring(240);
                            // Frame layout is STX, number, text, ETB, a checksum from
                            // Util.computeCheckSum over STX through ETB, then CR LF.
                            subData = Convert.ToChar(2).ToString() + subData + Convert.ToChar(23).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + subData + Convert.ToChar(23).ToString()) + "\r\n";
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + subData);
                            GlobalData.DisplayDataReading(subData);
                            byte[] finalData = System.Text.Encoding.ASCII.GetBytes(subData);
                            port.Write(finalData, 0, finalData.Length);
                        }
                        else
                        {
                            string subData = Prefix + sendData;
                            Prefix++;
                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }

                            subData = Convert.ToChar(2).ToString() + subData + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + subData + Convert.ToChar(3).ToString()) + "\r\n";
                            GlobalData.DisplayDataReading(subData);
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + subData);
                            byte[] finalData = System.Text.Encoding.ASCII.GetBytes(subData);
                            port.Write(finalData, 0, finalData.Length);
                            sendData = "";

                        }

                    }


                }
                else
                {
                    byte[] finalData1 = Util.HexStringToByteArray("04");
                    port.Write(finalData1, 0, finalData1.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                }
            }
            // Anything gathered without a leading ENQ is dropped, including a partial frame still
            // held in msg.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }

            // ENQ at the start and EOT at the end mark a full session, which is handed to Insert.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
            }
        }
    }
    public void Insert(string Data)
    {
        try
        {
            MsgData = "";
            // Drops the 05 and 04 bytes from the hex text before decoding.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] str1 = Regex.Split(Data, "\r\n");
            Data = "";

            // The last split part is the text after the final CR LF and is skipped. Each frame
            // loses two characters at the front (STX and the frame number) and three at the end
            // (ETX or ETB plus two checksum characters). The records split across frames are thus
            // rejoined into one text.
            for (int j = 0; j < str1.Length - 1; j++)
            {

                Data += str1[j].Substring(2, str1[j].Length - 5);

            }
            // Records are separated by CR. The loop keeps field 2 of the latest O record as the
            // lab number for the R records that follow it.
            str1 = Data.Split('\r');
            string requestCode = "";
            Mac_Observation objMac = new Mac_Observation();
            for (int i = 0; i < str1.Length; i++)
            {
                if (str1[i].StartsWith("O|"))
                {
                    requestCode = str1[i].Split('|')[2].Trim();
                }
                else if (str1[i].StartsWith("R|"))
                {

                    // The assay number is component 3 of field 2, up to '/'; for example "^^^25/x"
                    // gives 25. The value is field 3, up to '/'.
                    string AssayNo = str1[i].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                    string Values = str1[i].Split('|')[3].Split('/')[0].Trim();
                    string validate = str1[i].Split('|')[6].Trim();
                    // A flag field of LL or HH prefixes the reading with < or >; any other flag is
                    // dropped.
                    if (validate == "LL")
                    {
                        validate = "<";
                    }
                    else if (validate == "HH")
                    {
                        validate = ">";
                    }
                    else
                    {
                        validate = "";
                    }



                    objMac.LabNo = requestCode;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + AssayNo.Trim();
                    objMac.Suffix = "";
                    objMac.Reading = validate + Values.Trim();
                    objMac.AddRecord();

                }
                else if (str1[i].StartsWith("Q|"))
                {
                    // A query takes its code from component 1 of field 2, sends the order, and
                    // ends parsing of this session.
                    requestCode = str1[i].Split('|')[2].Split('^')[1].Trim();
                    sendMachineParam(requestCode);
                    break;

                }
            }
            
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                }
            
        }
        catch (Exception ex)
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "Error";
            dl.GeneralLog(ex.GetBaseException().ToString());
        }


    }
    public void sendMachineParam(string RequestCode)
    {
        _RequestCode = RequestCode;
        // Both strings are escaped with MySqlHelper.EscapeString before they go into the procedure
        // call text.
        DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine ?? "") + "','" + MySqlHelper.EscapeString(RequestCode ?? "") + "','') ");
        StringBuilder sb = new StringBuilder();
        StringBuilder sb1 = new StringBuilder();
        string PName = "";
        string patientId = "";
        string Age = "";
        string Gender = "";
        // Builds the test field as ^^^ plus AssayNo for each row, separated by backslashes with
        // none after the last. Patient details come from the last row. With no rows, the order is
        // still sent with an empty test field and blank patient fields.
        for (int i = 0; i < dt.Rows.Count; i++)
        {
            if (dt.Rows.Count - 1 != i)
            {
                sb1.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "\\");
            }
            else 
            {
                sb1.Append("^^^" + dt.Rows[i]["AssayNo"].ToString());
            }
            PName = dt.Rows[i]["Pname"].ToString();
            patientId = dt.Rows[i]["PatientID"].ToString();
            Age = dt.Rows[i]["Age"].ToString();
            Gender = dt.Rows[i]["Gender"].ToString();
        }

        sb.Append("H|\\^&||||||||||||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r");
        string birthDate = "";
        int ageYears;
        // The birth date is estimated from the first run of digits in Age. For example, "45 Y"
        // gives today minus 45 years as yyyyMMdd; with no digits the date stays empty.
        if (int.TryParse(Regex.Match(Age, @"\d+").Value, out ageYears))
        {
            birthDate = DateTime.Now.AddYears(-ageYears).ToString("yyyyMMdd");
        }
        // Sex is F or M by its first letter, and U otherwise.
        string sex = Gender.Trim().ToUpper().StartsWith("F") ? "F" : (Gender.Trim().ToUpper().StartsWith("M") ? "M" : "U");
        sb.Append("P|1|" + RequestCode + "|" + RequestCode + "||" + PName + "||" + birthDate + "|" + sex + "||||MNY\r");
       
            sb.Append("O|1|" + RequestCode + "||" + sb1.ToString() + "|R|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||||N||||||||||||||Q\r");
       
        sb.Append("L|1|F\r");
        sendData = sb.ToString();
        new DataLog(){strPrefix="Order"}.GeneralLog(sendData);
        // Starts the transfer. The order text waits in sendData and only ENQ is sent now; the
        // frames follow as the device answers with ACK.
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] buff1 = Util.HexStringToByteArray("05");
        port.Write(buff1, 0, buff1.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }
    private void SendACK()
    {
            
             dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] buff = Util.HexStringToByteArray("06");
        port.Write(buff, 0, buff.Length);

    }
}
