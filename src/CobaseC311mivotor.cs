/*
 * Links a serial-port analyzer to MySQL: result records it sends are stored, and each query it
 * sends is answered with an order. port_DataReceived on the shared port gathers hex text in msg
 * and MsgData, acknowledges ENQ and whole frames, and passes a message from ENQ to EOT to Insert.
 * For a query record Insert first copies the sample's test rows from a SQL view into MySQL through
 * Mac_data, then calls SendMachineParam, which fills sendData and writes ENQ. Each later ACK sends
 * up to 240 characters as one frame, and the ACK after the last is answered with EOT.
 */
using DataServer;
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Data.Sql;
using System.Data.OleDb;
using System.Data;
using System.Timers;
using System.Text.RegularExpressions;
using MySql.Data;
using MySql.Data.Types;
using MySql.Data.MySqlClient;


public class CobaseC311mivotor
{
    
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    string sendData = "";
    bool isTransfer = false;
    string _RequestCode = "";
    int Prefix = 1;
    string MsgData = "";
    public string RacNo;
    public string Pos;
    /// <summary>
    /// Opened, closed and disposed inside Mac_data, which replaces it on every call.
    /// </summary>
    MySqlConnection _objCon = Util.GetMySqlCon();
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
        #region Data Reception
        if (port.IsOpen)
        {
            Int32 length = port.BytesToRead;
            byte[] buffer = new byte[length];
            port.Read(buffer, 0, length);
            
            string curData = Util.ByteArrayToHexString(buffer).Trim();
            msg =msg.Trim()+" "+ curData.Trim();
            msg = msg.Trim();

            GlobalData.DisplayData(curData);
            dlMsgLog.GeneralLog("Cobasc311:".PadLeft(15, ' ') + Util.HexString2Ascii(curData));
            // A lone 05 is ENQ, 02 through 0D 0A is a whole frame, and a buffer starting with 04
            // is EOT; ENQ and frames are acknowledged, EOT is not. A buffer holding 06 clears both
            // buffers.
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
            if (isTransfer)
            {
                if (curData == "06")
                {
                    // sendData is cut down as each frame is written; when it is empty the next ACK
                    // is answered with EOT and the send ends.
                    if (sendData.Length == 0)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] orderByte = Util.HexStringToByteArray("04");
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(orderByte, 0, orderByte.Length);
                        isTransfer = false;
                    }
                    else if (sendData.Length > 240)
                    {
                        // Over 240 characters, the first 240 go in a frame closed by ETB (char 23)
                        // and the rest waits for the next ACK. Example: 300 characters go out as
                        // 240 with ETB, then 60 with ETX.
                        string tempData = Prefix + sendData.Substring(0, 240);
                        Prefix = Prefix + 1; if (Prefix > 7) { Prefix = 0; }
                        sendData = sendData.Substring(240);

                        tempData = Convert.ToChar(2).ToString() + tempData + Convert.ToChar(23).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + tempData + Convert.ToChar(23).ToString()) + "\r\n";
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + tempData);
                        GlobalData.DisplayDataReading(tempData);
                        byte[] orderByte = System.Text.Encoding.ASCII.GetBytes(tempData);
                        port.Write(orderByte, 0, orderByte.Length);

                    }
                    else
                    {

                        string tempData = Prefix + sendData;
                        Prefix = Prefix + 1; if (Prefix > 7) { Prefix = 0; }
                        // The checksum is computed over STX, frame number, text and ETX.
                        tempData = Convert.ToChar(2).ToString() + tempData  + Convert.ToChar(3).ToString() + Util.computeCheckSum(Convert.ToChar(2).ToString() + tempData  + Convert.ToChar(3).ToString()) + "\r\n";

                        GlobalData.DisplayDataReading(tempData);
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + tempData);
                        byte[] orderByte = System.Text.Encoding.ASCII.GetBytes(tempData);
                        port.Write(orderByte, 0, orderByte.Length);
                        sendData = "";
                    }
                }
                else
                {
                    // Any other reply gets EOT and ends the send; the order left in sendData is
                    // dropped.
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                    byte[] orderByte = Util.HexStringToByteArray("04");
                    port.Write(orderByte, 0, orderByte.Length);
                    isTransfer = false;
                    sendData = ""; Prefix = 1;
                }
            }

            // MsgData survives only while it starts with ENQ; anything else clears both buffers.
            if (!MsgData.StartsWith("05"))
            {
                MsgData = "";
                msg = "";
            }

            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                // The raw hex message is logged under the hex prefix before parsing, so it is kept
                // even if Insert fails.
                DataLog dlLog = new DataLog();
                dlLog.strPrefix = "hex";
                dlLog.GeneralLog(MsgData);
                Insert(MsgData);
                MsgData = "";
                msg = "";
            }
        }
        #endregion
    }
    public void Insert(string Data)
    {
        try
        {
            MsgData = "";
            // Strips the ENQ and EOT markers and converts the hex back to text.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] line = Regex.Split(Data, "\r\n");
            Data = "";
            // Each element is one frame minus CR LF; the first two and last three characters are
            // cut off, and the empty element after the final CR LF is skipped. Example: a
            // 30-character frame keeps characters 2 to 26.
            for (int i = 0; i < line.Length - 1; i++)
            {
                Data +=line[i].Substring(2, line[i].Length - 5);
            }
            // Records end with \r, so joining frames and splitting on \r gives whole records, even
            // ones cut across frames.
            line = Data.Split('\r');


            string RequestCode = "";
            Mac_Observation objObservation = new Mac_Observation();
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i].StartsWith("O|"))
                {
                    // The whole of field 2 is taken as the request code for the R records after
                    // it.
                    RequestCode = line[i].Split('|')[2].Trim();
                }
                else if (line[i].StartsWith("R|"))
                {
                    // Example: R|1|^^^123/1|4.2/x gives assay 123 and value 4.2, stored as
                    // <Machine>_123.
                    string assayNo = line[i].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                    string val = line[i].Split('|')[3].Split('/')[0].Trim();
                    string unit = line[i].Split('|')[6].Trim();
                    objObservation.LabNo = RequestCode;
                    objObservation.Machine = Machine;
                    objObservation.Param = Machine + "_" + assayNo;
                    objObservation.Suffix = "";
                    objObservation.Reading = val;
                    unit = ""; 
                    objObservation.AddRecord();
                }
                else if (line[i].StartsWith("Q|"))
                {
                    // Example: Q|1|^^12345U^0^R01^3 gives request code 12345U, rack R01 and
                    // position 3.
                    RequestCode = line[i].Split('|')[2].Split('^')[2].Trim();
                    RacNo = line[i].Split('|')[2].Split('^')[4].Trim();
                    Pos = line[i].Split('|')[2].Split('^')[5].Trim();
                    // Mac_data runs first, so its insert_mac_data calls finish before
                    // SendMachineParam runs select_MachineOrder.
                    Mac_data(RequestCode);  // MacDataInsert
                    SendMachineParam(RequestCode); // ORDER
                    // Records after the query are not read; readings already gathered are still
                    // stored below.
                    break;
                }
            }
            if (objObservation.dtRecord.Rows.Count > 0)
            {
                objObservation.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog dlog = new DataLog();
            dlog.strPrefix = "Errorinsert";
            dlog.GeneralLog(ex.ToString());
        }
    }
    /// <summary>
    /// Builds the order for one request code and starts its send by writing ENQ; sendData, Prefix
    /// and isTransfer set here drive the frames that port_DataReceived sends on each ACK.
    /// </summary>
    public void SendMachineParam(string RequestCode)
    {
        string Sampletype = "S1";
        string NUM = "1";

        _RequestCode = RequestCode.Trim();

        // U is checked before H, so 12345U gives S2 and 2, 12345H gives S4 and 4, a code with both
        // gives S2, and any other gives S1 and 1.
        if (_RequestCode.Contains("U"))
        {
            Sampletype = "S2";
            NUM = "2";
        }
        else if (_RequestCode.Contains("H"))
        {
            Sampletype = "S4";
            NUM = "4";
        }

        // The procedure gets the trimmed code, while the O record below pads the code as received.
        DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine) + "','" + MySqlHelper.EscapeString(_RequestCode) + "','') ");


        StringBuilder sb = new StringBuilder();
        StringBuilder sb1 = new StringBuilder();

        string Pname = "";
        string patientId = "";
        string Age= "";
        string Gender= "";

        // Assays are joined with \ between them and the patient fields come from the last row.
        // Example: AssayNo 10 and 20 give ^^^10^\^^^20^.
        for (int i = 0; i < dt.Rows.Count; i++)
        {
            if (!(dt.Rows.Count - 1 == i))
            {
                sb1.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^\\");
            }
            else
            {
                sb1.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "^");
            }
            Pname = dt.Rows[i]["Pname"].ToString();
            patientId = dt.Rows[i]["PatientID"].ToString();
            Age = dt.Rows[i]["Age"].ToString();
            Gender = dt.Rows[i]["Gender"].ToString();
        }



        //Order Test

        sb.Append("H|\\^&*|||PowerLink||||||TSDWN^REPLY|||\r");
        sb.Append("P|1|||||||||||||||||||||||||||||||||\r");

        // The request code is padded to 22 characters; rack and position come from the query, and
        // the sample type and NUM from the code's letters.
        sb.Append("O|1|" + RequestCode.PadLeft(22, ' ') + "|0^" + RacNo + "^" + Pos + "^^"+Sampletype+"^SC|" + sb1.ToString() + "|R||||||A||||"+NUM+"||||||||||O|||||\r");


        sb.Append("C|1|L|" + Pname.Trim() + "^" + patientId + "^" + Age + "^" + Gender + "^|G\r");

        sb.Append("L|1|N\r");

        sendData = sb.ToString();
        DataLog dlog = new DataLog();
        dlog.strPrefix = "Order";
        dlog.GeneralLog(sendData);

        // Set before ENQ is written so the analyzer's ACK is handled as the cue for the first
        // frame.
        Prefix = 1;
        isTransfer = true;

        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] orderByte = Util.HexStringToByteArray("05");
        port.Write(orderByte, 0, orderByte.Length);

        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));

    }
    /// <summary>
    /// Copies the request's rows from the SQL view into MySQL, one insert_mac_data call per row; ^
    /// is removed from the barcode and quotes are doubled for the view query.
    /// </summary>
    private void Mac_data(string barcode)
    {
        string Barcode = barcode.Replace("^", "");
        DataLog dlog = new DataLog();
        dlog.strPrefix = "MacDataError";
        DataTable dtRecord = new DataTable();
        string exeQry = " SELECT * FROM Vw_TestDetail_CallaRo WHERE ReqNo='" + Barcode.Trim().Replace("'", "''") + "' ;";
        try
        {
            dtRecord = Sql_Util.getDT(exeQry);
        }
        catch (Exception ex1)
        {
            // After a failed view query dtRecord stays empty, so the not-found message below is
            // shown.
            dlog.GeneralLog("Vw_TestDetail_CallaRoError :" + ex1.Message);
        }
        if (dtRecord.Rows.Count > 0)
        {
            try
            {
                _objCon = Util.GetMySqlCon();
                _objCon.Open();
                string sqlQry = "insert_mac_data";
                // One command is reused for all rows; its parameters are cleared after each row so
                // the next row's ten do not add to them.
                MySqlCommand cmd = new MySqlCommand(sqlQry, _objCon);
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                // A row is deleted once its insert is done. If an insert throws, the error is
                // logged, the row is dropped and the loop keeps going.
                do
                {
                    // The loop always reads row 0, because Delete plus AcceptChanges removes the
                    // row just handled, so three rows take three passes.
                    DataRow dr = dtRecord.Rows[0];
                    string strdtEntry = System.DateTime.Now.ToString("yyyyMMddHHmmss").ToString();
                    cmd.Parameters.Add(new MySqlParameter("@_LabNo", dr["ReqNo"].ToString()));
                    cmd.Parameters.Add(new MySqlParameter("@_dtEntry", strdtEntry));
                    cmd.Parameters.Add(new MySqlParameter("@_PatientName", dr["PatName"].ToString()));
                    cmd.Parameters.Add(new MySqlParameter("@_Age", dr["Age"].ToString()));
                    cmd.Parameters.Add(new MySqlParameter("@_Gender", dr["PatSex"].ToString()));
                    cmd.Parameters.Add(new MySqlParameter("@_IPOP", dr["IPOP"].ToString()));
                    cmd.Parameters.Add(new MySqlParameter("@_TestCode", dr["TestCode"].ToString()));
                    cmd.Parameters.Add(new MySqlParameter("@_InvestigationName", dr["TestName"].ToString()));
                    cmd.Parameters.Add(new MySqlParameter("@_LabObservation_ID", dr["ParamCode"].ToString()));
                    cmd.Parameters.Add(new MySqlParameter("@_LabObservationName", dr["ParamName"].ToString()));
                    try
                    {
                        cmd.ExecuteNonQuery();

                        GlobalData.DisplayData("Macdata_Insert: " + dr["ReqNo"].ToString() + ": " + dr["ParamName"].ToString());
                        cmd.Parameters.Clear();
                        dr.Delete();
                        dtRecord.AcceptChanges();
                    }
                    catch (Exception exe23)
                    {

                        dlog.GeneralLog("Macdata InsertError:" + exe23.Message);
                        cmd.Parameters.Clear();
                        dr.Delete();
                        dtRecord.AcceptChanges();
                    }
                }
                while (dtRecord.Rows.Count > 0);
            }
            catch (Exception ex)
            {
                dlog.GeneralLog((ex.InnerException ?? ex).ToString());
            }
            finally
            {
                // The connection is disposed here; each call opens a new one.
                _objCon.Close();
                _objCon.Dispose();
            }
        }
        else { GlobalData.DisplayData("VwTestDetail_labNoNotFoundSql" + Barcode); }
    }
    /// <summary>
    /// Writes one 06 byte, sent after ENQ and after each complete frame.
    /// </summary>
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] ACK = Util.HexStringToByteArray("06");
        port.Write(ACK, 0, ACK.Length);
    }
}
