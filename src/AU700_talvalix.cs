/*
 * Runs the same serial framing as AU700, with three additions: a QC result branch, patient sex and
 * age in results and orders, and a timed export of stored readings. Hex text collects in msg until
 * it runs from 02 to 03. The frame is then logged, acknowledged and routed by prefix to QCDATA,
 * Insert or SendOrder. SendOrder sets isTransfer, so the device's next lone 15 resends sendMsg and
 * a lone 06 closes the exchange with SE. A timer started in load calls ResultStnc, which copies
 * unsynced mac_observation rows to v_biochemistryEI.
 */
using System;
using System.Data;
using System.IO.Ports;
using System.Text.RegularExpressions;

using System.Windows.Forms;
using System.Text;
using System.Threading;
using System.Timers;

public class AU700_talvalix
{
    SerialPort port = new SerialPort();

    string msg = "";
    string Machine = "";
    /// <summary>
    /// Set between writing an order and the device's 06 reply; while it is set, a lone 15 resends
    /// sendMsg.
    /// </summary>
    bool isTransfer = false;
    string sendMsg = "";
    /// <summary>
    /// Patient name from the last order lookup; SendOrder resets it at the start of each call.
    /// </summary>
    string Pname = "";

    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);


        // The interval is the SyncInterval setting in milliseconds. Elapsed runs on a pool thread
        // independently of serial events, so exports can run alongside frame handling.
        System.Timers.Timer pollTimer = new System.Timers.Timer();
        pollTimer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        pollTimer.Elapsed += new ElapsedEventHandler(time_Elapsed);
        pollTimer.Enabled = true;
        pollTimer.Start();

    }

    private void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        ResultStnc();
    }

    public static bool isNumeric(string s)
    {
        int n;
        return int.TryParse(s, out n);
    }

    /// <summary>
    /// Each mac_observation row for this machine with isSync 0 whose Reading parses as a decimal
    /// becomes one v_biochemistryEI row, with the machine prefix removed from its parameter id
    /// (A_012 becomes 012). Every fetched row is then marked isSync 1, so non-numeric readings are
    /// marked without being exported. The whole pass sits in one try, so an exception skips the
    /// remaining rows, which are picked up again on the next tick.
    /// </summary>
    private void ResultStnc()
    {
        try
        {
            DataTable dtdata = new DataTable();
            dtdata = Util.getDT("SELECT * FROM mac_observation WHERE `isSync`=0  and Machine_Id='" + Util.getApp("Machine") + "' ");
            if (dtdata.Rows.Count > 0)
            {
                foreach (DataRow dr in dtdata.Rows)
                {
                    decimal result;
                    bool isResult = decimal.TryParse(dr["Reading"].ToString(), out result);
                    if (isResult)
                    {
                        string query1 = "insert into v_biochemistryEI (EquipmentID,[Sample No],EquipmnetTestID,[Equipment Result],CREATEDATE,Moddate,STATUS,BLOCKED,USERID,WORKSTATIONID,SH4B60CEVTO18LZNPFW)";
                        string values = " Values(" + Util.GetInt(Util.getApp("equipmentID")) + ",'" + dr["Labno"].ToString().Replace("'", "''") + "','" + dr["Machine_ParamID"].ToString().Replace(Util.getApp("Machine") + "_", "").Replace("'", "''") + "'," + Util.GetFloat(dr["Reading"].ToString()) + ",'" + dr["dtEntry"] + "','" + dr["dtEntry"] + "',0,0,1,1,1);";
                        string Query = query1 + values;
                        Sql_Util.exeQuery(Query);
                        DataLog DL = new DataLog();
                        DL.strPrefix = "ResultSync";
                        DL.GeneralLog(dr["Labno"] + " :" + dr["Machine_ParamID"] + " : " + dr["Reading"]);
                    }


                    // The row is matched on lab number, parameter and reading together, so every
                    // row sharing all three is marked by one update.
                    Util.exeQuery("Update mac_observation set issync=1 where labno='" + dr["labno"].ToString().Replace("\\", "\\\\").Replace("'", "''") + "' and Machine_ParamID='" + dr["Machine_ParamID"].ToString().Replace("\\", "\\\\").Replace("'", "''") + "' and Reading ='" + dr["Reading"].ToString().Replace("\\", "\\\\").Replace("'", "''") + "' ");

                }
            }
        }
        catch (Exception ex)
        {
            DataLog DL = new DataLog();
            DL.strPrefix = "ResultSendError";
            DL.GeneralLog(ex.ToString());
        }
    }
    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {

        if (port.IsOpen)
        {
            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);

            string data = Util.ByteArrayToHexString(buffer).Trim();


            GlobalData.DisplayData(data);
            GlobalData.DisplayData(Util.HexString2Ascii(data));
            msg = msg.Trim() + " " + data.Trim();
            msg = msg.Trim();
            if (!(msg.StartsWith("02")))
            {
                msg = "";
            }
            if (isTransfer)
            {
                if (data == "15")
                {
                    msg = "";

                    if (sendMsg != "")
                    {
                        byte[] toSend = Util.HexStringToByteArray("02 " + Util.ConvertToHex(sendMsg) + " 03");
                        port.Write(toSend, 0, toSend.Length);
                        return;
                    }
                }
                else if (data == "06")
                {
                    byte[] toSend = Util.HexStringToByteArray("02 " + Util.ConvertToHex("SE") + " 03");
                    port.Write(toSend, 0, toSend.Length);

                    isTransfer = false;
                    return;
                }
            }

            // Every complete frame is logged under Hexa both as hex and decoded, then acknowledged
            // before any parsing, so a parse error does not hold back the 06.
            if (msg.StartsWith("02") && msg.EndsWith("03"))
            {
                DataLog DL = new DataLog();
                DL.strPrefix = "Hexa";
                DL.GeneralLog(msg);
                DL.GeneralLog(Util.HexString2Ascii(msg));
                GlobalData.DisplayDataReading(Util.HexString2Ascii(msg));
                SendACK();
                // This is a separate if, not part of the chain below. After QCDATA runs, a QC
                // frame matches neither prefix there and falls into the final else, which clears
                // msg again.
                if (msg.StartsWith("02 44 51") && msg.EndsWith("03"))
                {
                    try
                    {
                        QCDATA(msg);
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayDataReading(ex.Message);
                    }
                }
                if (msg.StartsWith("02 44 20") && msg.EndsWith("03"))
                {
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
                    try
                    {
                        SendOrder(msg);
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayDataReading(ex.Message);
                    }
                }
                else
                {
                    msg = "";
                }
            }
        }
    }

    /// <summary>
    /// Parses QC results the same way Insert parses patient results: it splits at each 03 and skips
    /// the text after the last one. Each decoded frame longer than 30 characters gives a lab number
    /// (20 characters from index 13). Its results start at index 78, in 11-character blocks of a
    /// 3-character code and a 6-character reading with whitespace removed; a partial last block is
    /// ignored.
    /// </summary>
    public void QCDATA(string Data)
    {

        msg = "";
        Data = Data.Replace("02 44 42 03", "").Replace("02 44 45 03", "").Trim();
        string[] strarray = Regex.Split(Data, "03");

        Data = "";
        Mac_Observation observationT = new Mac_Observation();
        observationT.Machine = Machine;

        for (int i = 0; i < strarray.Length - 1; i++)
        {
            Data = strarray[i].Replace("02", "").Trim();
            Data = Util.HexString2Ascii(Data);
            if (Data.Length > 30)
            {
                string labno = Data.Substring(13, 20).Trim();
                observationT.LabNo = labno;

                string rdata = Data.Substring(78);

                for (int j = 11, k = 0; k < rdata.Length; k += j)
                {
                    if (k + j <= rdata.Length)
                    {

                        string sResult = rdata.Substring(k, j);


                        observationT.Param = Machine + "_" + sResult.Substring(0, 3);
                        observationT.Reading = Regex.Replace(sResult.Substring(3, 6).Trim(), @"\s", "");
                        observationT.AddRecord();
                    }
                }
            }

        }
        if (observationT.dtRecord.Rows.Count > 0)
        {
            observationT.Insert();
        }
    }

    /// <summary>
    /// Each decoded frame longer than 50 characters gives a lab number (index 13–34), sex (index
    /// 38), age (index 39–41) and results from index 104, in 11-character blocks. Every block is
    /// stored as machine_code, and blocks whose code contains 020 may add a computed second row.
    /// All rows are inserted together after the last frame, then cleared.
    /// </summary>
    public void Insert(string Data)
    {
        msg = "";
        Data = Data.Replace("02 44 42 03", "").Replace("02 44 45 03", "").Trim();
        string[] strarray = Regex.Split(Data, "03");

        Data = "";
        Mac_Observation observationT = new Mac_Observation();
        observationT.Machine = Machine;

        for (int i = 0; i < strarray.Length - 1; i++)
        {
            Data = strarray[i].Replace("02", "").Trim();
            Data = Util.HexString2Ascii(Data);
            if (Data.Length > 50)
            {

                string GenderofPatient = Data.Substring(38, 1).Trim();
                string ageofPatient = Data.Substring(39, 3).Trim();

                string labno = Data.Substring(13, 22).Trim();
                observationT.LabNo = labno;
                string rdata = Data.Substring(104);
                // Only whole blocks are read: with a 30-character tail, blocks start at 0 and 11
                // and the last 8 characters are skipped.
                for (int j = 11, k = 0; k < rdata.Length; k += j)
                {
                    if (k + j <= rdata.Length)
                    {
                        string sResult = rdata.Substring(k, j);
                        string paramName = "";
                        string paramResult = "";
                        paramName = sResult.Substring(0, 3);
                        paramResult = Regex.Replace(sResult.Substring(3, 6).Trim(), @"\s", "");
                        observationT.Param = Machine + "_" + paramName;
                        observationT.Reading = paramResult.Trim();
                        observationT.AddRecord();

                        if (paramName.Contains("020"))
                        {
                            if (GenderofPatient != "" && ageofPatient != "" && paramResult != "")
                            {

                                paramResult = Regex.Replace(sResult.Substring(3, 6).Trim(), @"\s", "");


                                // With reading 1.0 and age 50, the value is 186 × 1 × 50^-0.203 ≈
                                // 186 × 0.452 ≈ 84.1, stored as 84 for M. For F it is further
                                // multiplied by 0.742, giving 62.4, stored as 62. Both store the
                                // result under code 1111.
                                if (GenderofPatient.Contains("F"))
                                {
                                    double femaleValue = 186 * (Math.Pow(Util.GetDouble(paramResult), -1.154)) * (Math.Pow(Util.GetDouble(ageofPatient), -0.203)) * 0.742;                              
                                    paramResult = Math.Round(Util.GetDouble(femaleValue), 0).ToString(); 
                                    paramName = "1111";
                                }
                                else if (GenderofPatient.Contains("M"))
                                {
                                    double maleValue = 186 * (Math.Pow(Util.GetDouble(paramResult), -1.154)) * (Math.Pow(Util.GetDouble(ageofPatient), -0.203));
                                    paramResult = Math.Round(Util.GetDouble(maleValue), 0).ToString();
                                    paramName = "1111";
                                }

                                // If sex contains neither F nor M, paramName and paramResult keep
                                // their values, so this row repeats the original code and reading.
                                observationT.Param = Machine + "_" + paramName;
                                observationT.Reading = paramResult.Trim();
                                observationT.AddRecord();
                            }
                        }



                    }
                }
            }
        }
        if (observationT.dtRecord.Rows.Count > 0)
        {
            observationT.Insert();
            observationT.dtRecord.Clear();
        }
    }
    /// <summary>
    /// Passes the sample ID (decoded text from index 13, trimmed) and the equipmentID setting to
    /// eisampledetails. The returned rows supply the assay codes, patient details and sample type
    /// for the reply frame. Errors, including a non-integer equipmentID, are caught and only shown
    /// here. The handler's catch therefore does not see them, and isTransfer stays unchanged if the
    /// failure comes before it is set.
    /// </summary>
    void SendOrder(string Data)
    {

        try
        {
            int equipID = int.Parse(Util.getApp("equipmentID"));
            Data = Data.Replace("02", "").Replace("03", "").Trim();
            Data = Util.HexString2Ascii(Data);
            msg = "";
            string head25 = Data.Substring(0, 25);
            string sID = Data.Substring(13).Trim();

            DataTable dt = Sql_Util_local.getDT(("exec eisampledetails @sample='" + sID.Replace("'", "''") + "',@equipid=" + equipID + "") + "");
            string assayNo = "";string pId="";
            string Gender = "";
            string PatientAge = "";
            string uVal = "";
            Pname = "";
            StringBuilder sbData = new StringBuilder();
            foreach (DataRow dr in dt.Rows)
            {

                // Codes are left-padded to 3 characters and concatenated, so 5 and 12 give "  5
                // 12". Name, reg code, sex, age and sample type all come from the last row.
                assayNo += dr["EquipmentTestCode"].ToString().PadLeft(3, ' ');
                Pname = dr["PatientName"].ToString();
                pId = dr["RegCode"].ToString();
                // PadRight(1) keeps Substring from failing on an empty value: empty becomes a
                // single space, and Male becomes M.
                Gender = dr["Gender"].ToString().Trim().PadRight(1).Substring(0, 1);
                PatientAge = dr["Age"].ToString();               
                sbData.Append(dr["TestComponentname"].ToString() + "|testCode : " + dr["EquipmentTestCode"] + "\r\n");
                

                // The comparison is lower-cased, so Urine and URINE also select U; any other type
                // gives a space. With no rows uVal stays empty, and Replace then removes each N
                // from the header slice instead of substituting it.
                if (dr["SampleType"].ToString().ToLower() == "urine")
                {
                    uVal = "U";
                }
                else
                {
                    uVal = " ";
                }
            }
            isTransfer = true;
            string pad1 = Pname.PadRight(20, ' ');
            // The name field is held at exactly 20 characters and truncated if longer; the reg
            // code is padded to 40 but never cut.
            if (pad1.Length >20) pad1 = pad1.Substring(0, 20);
            string pad2 = pId.PadRight(40, ' ');

            // Age is zero-padded to 3 characters, so 7 becomes 007 and 45 becomes 045. The header
            // from the query is echoed with N replaced by uVal, followed by the untrimmed ID field
            // from index 13.
            sendMsg = "S" + Data.Substring(1, 12).Replace("N", uVal) + Data.Substring(13) + "    E" + Gender + PatientAge.PadLeft(3, '0') + "00" + pad1 + pad2 + assayNo;
            DataLog dL = new DataLog();
            dL.strPrefix = "OrderDetails";
            dL.GeneralLog("BarcodeNo:" + sID + " => Pname:" + pad1 + " => PnameLength:" + pad1.Length + ":" + "=> Regcode:" + pad2 + ":" + "=> Reglength:" + pad2.Length + " => AssayNo:"+ assayNo + " => Testnaame:" + sbData);
            GlobalData.DisplayDataReading(Util.HexString2Ascii("02") + sendMsg + Util.HexString2Ascii("03"));
            byte[] b = Util.HexStringToByteArray("02 " + Util.ConvertToHex(sendMsg) + " 03");
            port.Write(b, 0, b.Length);
        }
        catch (Exception ex)
        {
            GlobalData.DisplayDataReading("SendOrderError" + "	" + ex.ToString());
        }

    }
    void SendACK()
    {
        GlobalData.DisplayDataReading(Util.HexString2Ascii("06"));
        byte[] b = Util.HexStringToByteArray("06");
        port.Write(b, 0, b.Length);
    }
}
