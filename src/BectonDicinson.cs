/*
 * Links to an instrument over the shared serial port with the ENQ/STX/ACK/EOT handshake, storing
 * results and answering queries. port_DataReceived collects a session from ENQ to EOT,
 * acknowledging ENQ, each frame ended by CR LF, and EOT. Insert then strips the frame wrappers and
 * reads Q, O and R records into BectionDicion_observation rows. A Q record leads to
 * sendMachineParam, which puts one record per line in sendData, sets isTransfer and sends ENQ.
 * Each later ACK sends the next line as a frame and, after the last one, EOT; strIndex and Prefix
 * track the transfer and are reset when it ends or is cut off.
 */
using DataServer;
using System;
using System.Windows.Forms;
using System.Data;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Diagnostics;
using MySql.Data.MySqlClient;

public class BectonDicinson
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
    /// <summary>
    /// Index of the next sendData line to send; when it equals the line count, every line has gone
    /// out.
    /// </summary>
    int strIndex = 0;
    DataLog dlMsgLog = new DataLog();
    public void load()
    {
       
        Machine = Util.getApp("Machine"); 
        dlMsgLog.strPrefix = "Trace";
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;

        int bytesLength = port.BytesToRead;
        byte[] ba = new byte[bytesLength];
        port.Read(ba, 0, bytesLength);
        string strBA = Util.ByteArrayToHexString(ba).Trim();
       
        msg = msg.Trim() + " " + strBA.Trim();
        msg = msg.Trim();
        dlMsgLog.GeneralLog("BectonDicinson:".PadLeft(15, ' ') + Util.HexString2Ascii(strBA));

        // The whole pending text, not just this chunk, has to be exactly ENQ.
        if (msg == "05")
        {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else
            if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
            {
                MsgData = MsgData + " " + msg;
                msg = "";
                SendACK();
            }
            else
                if (msg.StartsWith("04"))
                {
                    // EOT is added to the session and also acknowledged.
                    MsgData = MsgData + " " + msg;
                    msg = "";
                    SendACK();
                }
                else
                {

                    // An ACK in the pending text discards both buffers.
                    if (msg.Contains("06"))
                    {
                        msg = "";
                        MsgData = "";
                    }
                }

        MsgData = MsgData.Trim();
        

        //Transfer data
        if (isTransfer)
        {
            // Each ACK sends the next line; any other chunk during a transfer sends EOT and resets
            // all transfer state.
            if (strBA == "06")
            {

                // Lines are counted by splitting sendData on LF. A found order gives 4 lines (H,
                // P, O, L), so the fifth ACK sends EOT; a missing order gives 2 lines.
                if (sendData.Split('\n').Length == strIndex)
                {
                    GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                    byte[] sendBA = Util.HexStringToByteArray("04");
                    Prefix = 1;
                    strIndex = 0;
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                    port.Write(sendBA, 0, sendBA.Length);
                    isTransfer = false;
                    sendData = "";
                }
                else
                {

                    // Each frame carries one record, still ending in its CR, after the frame
                    // number; the LF served only as the split point.
                    string strTempData = Prefix + sendData.Split('\n')[strIndex];

                    Prefix++;
                    if (Prefix > 7)
                        Prefix = 0;

                    strIndex++;
                    // Every frame here ends with ETX, since each one holds a whole record.
                    strTempData = Convert.ToChar(2).ToString() + strTempData + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + strTempData + Convert.ToChar(3).ToString()) + "\r\n";
                    GlobalData.DisplayDataReading(strTempData);
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + strTempData);
                    byte[] sendBA = System.Text.Encoding.ASCII.GetBytes(strTempData);
                    port.Write(sendBA, 0, sendBA.Length);

                }
            }
            else
            {
                byte[] sendBA = Util.HexStringToByteArray("04");
                port.Write(sendBA, 0, sendBA.Length);
                isTransfer = false;
                sendData = "";
                Prefix = 1;
                strIndex = 0;
            }

        }

        // Anything not opened by ENQ is dropped, pending frame text included.
        if (!MsgData.StartsWith("05"))
        {
            MsgData = "";
            msg = "";
        }
        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
        {

            GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
            Insert(MsgData);
            // Cleared after Insert so the next session starts empty.
            MsgData = "";
        }
    }
    public void Insert(string Data)
    {
        try
        {
            // Unwrapping as in the other serial handlers: the ENQ and EOT codes are removed, each
            // CR LF piece loses STX and the frame number in front and ETX or ETB plus checksum
            // behind, and the pieces are joined.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] vData = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < vData.Length - 1; i++)
            {
                Data += vData[i].Substring(2, vData[i].Length - 5);
            }
            vData = Data.Split('\r');
            BectionDicion_observation objMac = new BectionDicion_observation();
            string LabNo = "", param = "", resultParam = "", reading = "", mic = "";
            // The last CR-separated piece is not examined.
            for (int i = 0; i < vData.Length - 1; i++)
            {
                if (vData[i].StartsWith("Q|"))
                {
                    // The query's request code is the second component of field 2; the order is
                    // sent and parsing stops.
                    LabNo = vData[i].Split('|')[2].Split('^')[1].Trim();
                    sendMachineParam(LabNo);
                    break;
                }
                else
                    if (vData[i].StartsWith("O|"))
                    {
                        // Field 2 of the O record holds the lab number in component 0 and a name
                        // in component 2 (L1^x^T1 gives L1 and T1); it is stored as a Type 1 row
                        // with that name as its reading.
                        LabNo = vData[i].Split('|')[2].Split('^')[0].Trim();
                        param = vData[i].Split('|')[2].Split('^')[2].Trim();
                        int z = 1;
                        objMac.Type = z.ToString();
                        objMac.ParamName = param.ToString();
                        objMac.LabNo = LabNo.Trim();
                        objMac.Machine = Machine.Trim();
                        objMac.Param =Machine+ "_" + param.Trim();
                        objMac.Reading = param.Trim();
                        objMac.AddRecord();
                    }
                    else
                        if (vData[i].StartsWith("R|"))
                        {
                            {
                                // Only R records with MIC anywhere in the line are stored, as Type
                                // 2 rows whose ParamName is the name from the last O record.
                                if (vData[i].Contains("MIC"))
                                {
                                    // Field 2 component 5 names the result, and field 3 components
                                    // 1 and 3 give reading and mic; a field 3 of ^S^^2 gives
                                    // reading S and mic 2.
                                    resultParam = vData[i].Split('|')[2].Split('^')[5].Trim();
                                    reading = vData[i].Split('|')[3].Split('^')[1].Trim();
                                    mic = vData[i].Split('|')[3].Split('^')[3].Trim();
                                    objMac.LabNo = LabNo.Trim();
                                    objMac.Machine = Machine.Trim();
                                    objMac.Param = Machine + "_" + resultParam.Trim();
                                    objMac.Reading = reading.Trim();
                                    objMac.ParamName = param.Trim();
                                    objMac.mic = mic.Trim();
                                    int z = 2;
                                    objMac.Type = z.ToString();
                                    objMac.AddRecord();


                                }
                            }
                        }

            }
            // Only sessions that produced rows write to the database.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }

        }
        catch (Exception ex)
        {
            DataLog objLog = new DataLog();
            objLog.strPrefix = "Exception";
            objLog.GeneralLog(ex.GetBaseException().ToString());
        }
    }


    public void sendMachineParam(string RequestCode)
    {

        string patientname = "";
        string age = "";
        string Gender = "";
        string PatientID = "";
        DataTable dtorder = Util_local.getDT("CALL select_MachineOrder('" + EscapeSql(Machine) + "','" + EscapeSql(RequestCode) + "','') ");


        StringBuilder message = new StringBuilder();
        if (dtorder.Rows.Count != 0)
        {
            // Each row overwrites the patient values, so the last row's values are the ones sent.
            for (int h = 0; h < dtorder.Rows.Count; h++)
            {

                // Spaces are removed from the name and dashes from the age text, so a value
                // 2001-02-03 becomes 20010203.
                patientname = dtorder.Rows[h]["Pname"].ToString().Trim().Replace(" ", "");
                PatientID = dtorder.Rows[h]["PatientID"].ToString();
                age = dtorder.Rows[h]["Age"].ToString().Replace("-", "");
                Gender = dtorder.Rows[h]["Gender"].ToString();

            }
            // The fixed fallbacks apply only when age and gender are both empty.
            if (string.IsNullOrEmpty(age) && string.IsNullOrEmpty(Gender))
            {
                age = "19901029";
                Gender = "M";
            }
            // Records end in CR LF and the last one in CR only, so splitting on LF in
            // port_DataReceived yields one record per frame.
            message.Append("H|\\^&|||LIS|||||||P|1|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
            message.Append("P|1||" + RequestCode + "||" + patientname + "||" + age.ToString() + "|" + Gender + "||||||||||||||||||||||||ER|TORBENIA Labs\r\n");
            // The request code fills both components of field 2; the specimen text is the same for
            // every order, and the order time is the current time.
            message.Append("O|1|" + RequestCode + "^" + RequestCode + "|||||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||||||||URINE^Clean Catch|\r\n");

            message.Append("L|1|F\r");
            sendData = message.ToString();
        }
        else
        {
            message = new StringBuilder();
            message.Append("H|\\^&|||LIS|||||||P|1|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
            message.Append("L|1|I\r");
            sendData = message.ToString();
        }
        DataLog dltemp = new DataLog();
        dltemp.strPrefix = "Order";
        dltemp.GeneralLog(sendData);
        // isTransfer is set before ENQ is written, so the ACK to the ENQ sends the first line;
        // strIndex is already 0 from the last reset.
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
        byte[] sendBA = Util.HexStringToByteArray("05");
        port.Write(sendBA, 0, sendBA.Length);
    }

    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] sendBA = Util.HexStringToByteArray("06");
        port.Write(sendBA, 0, sendBA.Length);
    }

    private static string EscapeSql(string value)
    {
        return value == null ? "" : MySqlHelper.EscapeString(value);
    }
}
