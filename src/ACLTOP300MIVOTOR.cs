/*
 * Serves a serial host exchange with the instrument in which the raw hex of each chunk is
 * displayed, ENQ is recognised only when a chunk is that single byte, and EOT is acknowledged too.
 * Insert cuts the frames itself by splitting on CR LF. A query record first copies request details
 * through Mac_data, which reads a view via Sql_Util and writes each row through the
 * insert_mac_data procedure on _objCon. SendMachineParam then builds the order and starts it with
 * ENQ. Its frames and the final EOT are sent by port_DataReceived on later ACKs. load must run
 * before any traffic.
 */
using DataServer;
using System;
using System.IO.Ports;
using System.Data.Common;
using System.Data;
using Newtonsoft.Json;
using System.Text.RegularExpressions;

public class ACLTOP300MIVOTOR
{
    private SerialPort port = new SerialPort();
    private string msg = "";
    private string Machine = "";
    private string sendData = "";
    private Boolean isTransfer = false;
    private String _RequestCode = "";
    private Int32 Prefix = 1;
    private String MsgData = "";
    public String RacNo = "";
    public String Pos = "";
    private DataLog dlMsgLog = new DataLog();
    private string header = "";
    /// <summary>
    /// One MySQL connection made when the object is built; only Mac_data uses it, opening it for
    /// each request code that has rows and closing and disposing it in its finally block.
    /// </summary>
    private MySql.Data.MySqlClient.MySqlConnection _objCon = Util.GetMySqlCon();

    /// <summary>
    /// Reads the Machine setting, sets the trace log prefix, opens the shared GlobalData port and
    /// attaches the receive handler.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");

        dlMsgLog.strPrefix = "Trace";

        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    /// <summary>
    /// Same receive state machine as in the other serial classes; the differences are noted at each
    /// step.
    /// </summary>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            Int32 iBytes = port.BytesToRead;
            byte[] bytResponse = new byte[iBytes];
            port.Read(bytResponse, 0, iBytes);
            string hexString = Util.ByteArrayToHexString(bytResponse).Trim();
            msg = msg.Trim() + " " + hexString.Trim();
            msg = msg.Trim();
            // Shows the raw hex of every chunk before any parsing.
            GlobalData.DisplayData(hexString);

            dlMsgLog.GeneralLog("ACLTOP300:".PadLeft(15, ' ') + Util.HexString2Ascii(hexString));

            // Tests this chunk rather than msg, so ENQ counts only when it arrives as a chunk of
            // its own.
            if (hexString == "05")
            {
                MsgData += " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
            {
                MsgData += " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.StartsWith("04"))
            {
                // EOT is answered with ACK here as well.
                MsgData += " " + msg;
                msg = "";
                SendACK();
            }
            else if (msg.Contains("06"))
            {
                msg = "";
                MsgData = "";
            }

            MsgData = MsgData.Trim();

            if (isTransfer)
            {
                // While transferring, a chunk that is exactly ACK sends the next frame, and after
                // the last frame it sends EOT.
                if (hexString == "06")
                {
                    if (sendData.Length == 0)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] Et = Util.HexStringToByteArray("04");
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(Et, 0, Et.Length);
                        isTransfer = false;
                    }
                    else
                    {
                        // Example: 600 characters of order text give frames of 240 (ETB), 240
                        // (ETB) and 120 (ETX) characters, numbered 1, 2 and 3.
                        if (sendData.Length > 240)
                        {
                            string tmpData = Prefix + sendData.Substring(0, 240);
                            Prefix = Prefix + 1;
                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }
                            sendData = sendData.Substring(240);

                            // The checksum covers STX, the frame number, the text and ETB, and is
                            // followed by CR LF.
                            tmpData = Convert.ToChar(0x02) + tmpData + Convert.ToChar(0x17) + Util.computeCheckSum(Convert.ToChar(0x02) + tmpData + Convert.ToChar(0x17)) + "\r\n";

                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + tmpData);
                            GlobalData.DisplayDataReading(tmpData);
                            Byte[] byteData = System.Text.Encoding.ASCII.GetBytes(tmpData);
                            port.Write(byteData, 0, byteData.Length);
                        }
                        else
                        {
                            string tmpData1 = Prefix + sendData;
                            Prefix = Prefix + 1;
                            if (Prefix > 7)
                            {
                                Prefix = 0;
                            }

                            tmpData1 = Convert.ToChar(0x02) + tmpData1 + Convert.ToChar(0x03) + Util.computeCheckSum(Convert.ToChar(0x02) + tmpData1 + Convert.ToChar(0x03)) + "\r\n";
                            GlobalData.DisplayDataReading(tmpData1);
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + tmpData1);
                            Byte[] byteData1 = System.Text.Encoding.ASCII.GetBytes(tmpData1);
                            port.Write(byteData1, 0, byteData1.Length);
                            // isTransfer stays on so the next ACK sends EOT.
                            sendData = "";
                        }
                    }
                }
                else
                {
                    // Any other chunk during a transfer ends it with EOT and resets Prefix to 1.
                    byte[] Et = Util.HexStringToByteArray("04");
                    port.Write(Et, 0, Et.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                }
            }

            // Everything not begun by ENQ is discarded.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }

            // msg is cleared here too, so nothing left over carries into the next message.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
                MsgData = "";
                msg = "";
            }
        }
    }
    /// <summary>
    /// Decodes a finished message and either stores its results or answers a query; any exception,
    /// including a frame too short to cut, is logged under InsertException and the message is
    /// dropped.
    /// </summary>
    public void Insert(string Data)
    {
        msg = "";
        try
        {
            Data = Data.Replace("05", "").Replace("04", "");
            Data = Util.HexString2Ascii(Data.Trim());
            // Each CR LF ends one frame; the piece after the final CR LF holds no frame and is
            // skipped by the loop bound.
            string[] strSpl = Regex.Split(Data, "\r\n");
            Data = "";
            for (int z = 0; z < strSpl.Length - 1; z++)
            {
                // Drops the first two characters (STX and the one after it) and the last three
                // (the end marker and two checksum characters), then joins the frame texts.
                // Example: a 9-character frame of STX, "1", "R|1", CR, ETX, "41" yields "R|1" plus
                // CR. A frame under 5 characters throws, which the catch below handles.
                Data += strSpl[z].Substring(2, strSpl[z].Length - 5);
            }
            string[] strArr = Data.Split('\r');
            string LabNo = "";
            Mac_Observation objObs = new Mac_Observation();

            for (int i = 0; i < strArr.Length - 1; i++)
            {
                if (strArr[i].StartsWith("O|"))
                {
                    LabNo = (strArr[i].Split('|')[2]).Trim();
                }
                else if (strArr[i].StartsWith("Q|"))
                {
                    LabNo = (strArr[i].Split('|')[2]).Trim();
                    // Mac_data runs before SendMachineParam, so request details are copied before
                    // the order is sent; both receive the unsplit code list.
                    Mac_data(LabNo);
                    SendMachineParam(LabNo);
                    break;
                }
                else if (strArr[i].StartsWith("R|"))
                {
                    // Example: "R|1|^^^PT|14.2|s" gives Param Machine + "_PT_s" and reading
                    // "14.2".
                    string AssayNo = strArr[i].Split('|')[2].ToString().Trim().Replace("^", "").Trim() + "_" + strArr[i].Split('|')[4].ToString();
                    string AssayReading = strArr[i].Split('|')[3].Trim();
                    objObs.LabNo = LabNo;
                    objObs.Machine = Machine;
                    objObs.Param = Machine + "_" + AssayNo;
                    objObs.Suffix = "";
                    objObs.Reading = AssayReading;
                    objObs.AddRecord();
                }
            }

            // The write happens only when at least one R record was parsed.
            if (objObs.dtRecord.Rows.Count > 0)
            {
                objObs.Insert();
            }
        }
        catch (Exception InsertApi)
        {
            DataLog objdlInsertErrors = new DataLog();
            objdlInsertErrors.strPrefix = "InsertException";
            objdlInsertErrors.GeneralLog(InsertApi.GetBaseException().ToString());
        }
    }
    /// <summary>
    /// Builds the H record, a P/O pair for each '@'-separated code and the L record, then writes
    /// ENQ to start sending. An exception anywhere is shown through GlobalData.DisplayDataReading,
    /// and if it comes before isTransfer is set, no ENQ is sent.
    /// </summary>
    public void SendMachineParam(string RequestCode)
    {
        try
        {
            string[] strBarcode = RequestCode.Replace("^", "").Split('@');

            System.Text.StringBuilder sbOrder = new System.Text.StringBuilder();
            _RequestCode = RequestCode;
            sbOrder.Append("H|@^\\|||LIS-HOST|||||ACL-TOP-1||P|1394-97|\r");
            int iPindex = 1;
            for (int i = 0; i < strBarcode.Length; i++)
            {
                RequestCode = strBarcode[i];

                System.Text.StringBuilder sbAssay = new System.Text.StringBuilder();

                // One CALL is made per code, with the code escaped for MySQL.
                DataTable dtRequestInfo = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(RequestCode) + "','') ");
                string PatientName = "";
                string PatientId = "";
                string Age = "";
                string Gender = "";
                for (int j = 0; j < dtRequestInfo.Rows.Count; j++)
                {

                    // '@' separates assays, with none after the last; no rows leaves both the
                    // assay field and the patient name empty.
                    if (dtRequestInfo.Rows.Count - 1 != j)
                    {
                        sbAssay.Append("^^^" + dtRequestInfo.Rows[j]["AssayNo"].ToString() + "@");
                    }
                    else
                    {
                        sbAssay.Append("^^^" + dtRequestInfo.Rows[j]["AssayNo"].ToString());
                    }
                    // The last row's name is used with all spaces removed, e.g. "A B" becomes
                    // "AB".
                    PatientName = dtRequestInfo.Rows[j]["Pname"].ToString().Replace(" ", "").Trim();
                    PatientId = dtRequestInfo.Rows[j]["PatientID"].ToString();
                    Age = dtRequestInfo.Rows[j]["Age"].ToString();
                    Gender = dtRequestInfo.Rows[j]["Gender"].ToString();
                }

                sbOrder.Append("P|" + iPindex + "||||^" + PatientName + "||||||||\r");
                // The field after the assay list holds "R", while the other order builders leave
                // it empty.
                sbOrder.Append("O|1" + "|" + RequestCode + "||" + sbAssay.ToString() + "|R||||||||||P||||||||||Q" + "\r");

                iPindex += 1;
            }
            sbOrder.Append("L|1" + "|F\r");

            sendData = sbOrder.ToString();
            DataLog objOrder = new DataLog();

            objOrder.strPrefix = "Order";
            objOrder.GeneralLog(sendData);

            // Prefix, sendData and isTransfer are set before ENQ, so the instrument's ACK is
            // handled as the start of this transfer.
            Prefix = 1;
            isTransfer = true;
            GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));

            byte[] Et = Util.HexStringToByteArray("05");
            port.Write(Et, 0, Et.Length);

            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
        }
        catch (Exception sendArray)
        {
            GlobalData.DisplayDataReading(sendArray.Message);
        }
    }
    /// <summary>
    /// Writes one ACK byte and logs it as sent by the host.
    /// </summary>
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] Et = Util.HexStringToByteArray("06");
        port.Write(Et, 0, Et.Length);
    }
    /// <summary>
    /// For each code in the list, after removing '^' and splitting on '@', reads matching rows from
    /// Vw_TestDetail_CallaRo and passes each row to insert_mac_data; failures are logged under
    /// MacDataError and do not stop the remaining codes.
    /// </summary>
    private void Mac_data(string barcode)
    {
        string[] reqSpl = barcode.Replace("^", "").Split('@');
        DataLog macdata = new DataLog();
        macdata.strPrefix = "MacDataError";
        for (int i = 0; i < reqSpl.Length; i++)
        {
            DataTable macDT = new DataTable();

            // Single quotes in the code are doubled so the value stays inside the quoted literal.
            string Query = " SELECT * FROM Vw_TestDetail_CallaRo WHERE ReqNo='" + reqSpl[i].Trim().Replace("'", "''") + "' ;";
            try
            {
                // If the read fails, macDT stays the empty table created above, so the code is
                // skipped.
                macDT = Sql_Util.getDT(Query);
            }
            catch (Exception macSqlExcep)
            {
                macdata.GeneralLog("Vw_TestDetail_CallaRoError :" + macSqlExcep.Message);
            }

            if (macDT.Rows.Count > 0)
            {
                try
                {
                    _objCon.Open();
                    string sInsertProcedure = "insert_mac_data";

                    MySql.Data.MySqlClient.MySqlCommand objCommand = new MySql.Data.MySqlClient.MySqlCommand(sInsertProcedure, _objCon);
                    objCommand.CommandType = CommandType.StoredProcedure;
                    // Rows are consumed from the front: after each attempt the first row is
                    // deleted and AcceptChanges removes it, so the loop ends when the table is
                    // empty. Example: 3 rows mean 3 executions.
                    do
                    {
                        DataRow drMac = macDT.Rows[0];
                        // Entry time as 14 local digits, from year down to seconds.
                        string dateTime = DateTime.Now.ToString("yyyyMMddHHmmss").ToString();
                        objCommand.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_LabNo", drMac["ReqNo"].ToString()));
                        objCommand.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_dtEntry", dateTime));
                        objCommand.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_PatientName", drMac["PatName"].ToString()));
                        objCommand.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Age", drMac["Age"].ToString()));
                        objCommand.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_Gender", drMac["PatSex"].ToString()));
                        objCommand.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_IPOP", drMac["IPOP"].ToString()));
                        objCommand.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_TestCode", drMac["TestCode"].ToString()));
                        objCommand.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_InvestigationName", drMac["TestName"].ToString()));
                        objCommand.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_LabObservation_ID", drMac["ParamCode"].ToString()));
                        objCommand.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@_LabObservationName", drMac["ParamName"].ToString()));

                        try
                        {
                            objCommand.ExecuteNonQuery();
                            GlobalData.DisplayData("Macdata Insert: " + drMac["ReqNo"].ToString() + ": " + drMac["ParamName"].ToString());
                             // The same command object is reused for every row, so its parameters
                             // are cleared before the next row adds its own.
                             objCommand.Parameters.Clear();
                            drMac.Delete();
                            macDT.AcceptChanges();
                        }
                        catch (Exception MakDataInsertException)
                        {

                            // A failed row is logged and still removed, so one bad row cannot
                            // repeat forever.
                            macdata.GeneralLog("Macdata InsertError:" + MakDataInsertException.Message);
                            objCommand.Parameters.Clear();
                            drMac.Delete();
                            macDT.AcceptChanges();
                        }
                    } while (macDT.Rows.Count > 0);
                }
                catch (Exception ex)
                {
                    macdata.GeneralLog((ex.InnerException ?? ex).ToString());
                }
                finally
                {
                    // Runs whether or not the inserts succeeded, so the connection is not left
                    // open after this code.
                    _objCon.Close();
                    _objCon.Dispose();
                }
            }
        }
    }
}
