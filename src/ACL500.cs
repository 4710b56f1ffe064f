/*
 * Runs the host side of an ASTM-style serial exchange with an instrument. Incoming bytes are kept
 * as space-separated hex text and each complete frame is acknowledged. Once a full ENQ…EOT message
 * is held, its result records are stored through Mac_Observation. A query record in that message
 * makes sendMachineParam build an order from the database, set sendData and isTransfer, and write
 * ENQ. Each later lone ACK makes port_DataReceived send the next frame, and EOT once sendData is
 * empty. load must run first, and msg, MsgData, sendData, isTransfer and Prefix carry the state
 * between serial events.
 */
using DataServer;
using System;
using System.IO.Ports;
using System.Data;
using System.Data.Common;

public class ACL500 {
    private SerialPort port = new SerialPort();
    /// <summary>
    /// Hex text received since the last recognised piece; bytes arrive in arbitrary chunks, so a
    /// frame is built up here until it matches one of the cases in port_DataReceived.
    /// </summary>
    private string msg = "";
    private string Machine = "";
    /// <summary>
    /// Order text not yet sent; each ACK during a transfer takes up to 240 characters off its
    /// front.
    /// </summary>
    private string sendData = "";
    /// <summary>
    /// True from the ENQ written by sendMachineParam until EOT ends the transfer; while set, each
    /// received chunk is read as the reply to the last thing sent.
    /// </summary>
    private Boolean isTransfer = false;
    private String _RequestCode = "";
    /// <summary>
    /// Frame number put in front of each outgoing frame: it starts at 1, counts to 7, then wraps to
    /// 0, so the sequence runs 1…7, 0, 1.
    /// </summary>
    private Int32 Prefix = 1;
    /// <summary>
    /// The incoming message so far, as hex text that must begin with the ENQ token "05"; completed
    /// frames are appended to it.
    /// </summary>
    private String MsgData = "";
    public String RacNo = "";
    public String Pos = "";
    private DataLog dlMsgLog = new DataLog();
    private string header = "";

    /// <summary>
    /// Must be called before any traffic: until it runs, port is a fresh SerialPort that is not
    /// open, and Machine, which prefixes stored parameter names and goes into the order query, is
    /// empty.
    /// </summary>
    public void load() {

        Machine = Util.getApp("Machine");

        dlMsgLog.strPrefix = "Trace";

        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }   
    /// <summary>
    /// SerialPort raises this on a secondary thread for each batch of bytes; a batch may hold part
    /// of a frame, a whole frame or a single control byte.
    /// </summary>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e) {

        if (port.IsOpen) {
            Int32 iBytes = port.BytesToRead;
            byte[] bytResponse = new byte[iBytes];
            port.Read(bytResponse, 0, iBytes);
            string hexString = Util.ByteArrayToHexString(bytResponse).Trim();
            // Example: chunks "02 31 48" and "7C 0D 0A" join to "02 31 48 7C 0D 0A", which then
            // matches the complete-frame case below.
            msg = msg.Trim() + " " + hexString.Trim();
            msg = msg.Trim();
            dlMsgLog.GeneralLog("ACL500:".PadLeft(15, ' ') + Util.HexString2Ascii(hexString));
            
            // A lone ENQ opens a message; it is kept at the head of MsgData because the checks at
            // the end require MsgData to start with "05".
            if (msg == "05") {
                MsgData += " " + msg;
                msg = "";
                SendACK();
            } else if (msg.StartsWith("02") && msg.EndsWith("0D 0A")) {
                MsgData += " " + msg;
                msg = "";
                SendACK();
            } else if (msg.StartsWith("04")) {
                MsgData += " " + msg;
                msg = "";
            } else if (msg.Contains("06")) {
                msg = "";
                MsgData = "";
            }

            MsgData = MsgData.Trim();

            if (isTransfer) {
                // Only a chunk that is exactly one ACK moves the transfer forward; any other reply
                // ends it in the else branch.
                if (hexString == "06") {
                    // Once the last frame has been acknowledged, EOT closes the transfer and
                    // clears isTransfer.
                    if (sendData.Length == 0) {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] Et = Util.HexStringToByteArray("04");
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(Et, 0, Et.Length);
                        isTransfer = false;
                    } else {
                        // Worked example: 500 characters go out as frame 1 with 240 characters and
                        // ETB (0x17), frame 2 with 240 and ETB, then frame 3 with the last 20 and
                        // ETX (0x03); the ACK after frame 3 finds sendData empty and sends EOT.
                        if (sendData.Length > 240) {
                            string tmpData = Prefix + sendData.Substring(0, 240);
                            Prefix = Prefix + 1;
                            if (Prefix > 7) {
                                Prefix = 0;
                            }
                            sendData = sendData.Substring(240);
                            
                            // Frame layout: STX, frame number, text, ETB, then the value
                            // Util.computeCheckSum returns over those same characters, then CR LF.
                            tmpData = Convert.ToChar(0x02) + tmpData + Convert.ToChar(0x17) + Util.computeCheckSum(Convert.ToChar(0x02) + tmpData + Convert.ToChar(0x17))+ "\r\n";
                            
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + tmpData);
                            GlobalData.DisplayDataReading(tmpData);
                            Byte[] byteData = System.Text.Encoding.ASCII.GetBytes(tmpData);
                            port.Write(byteData, 0, byteData.Length);
                        } else {
                            string tmpData1 = Prefix + sendData;
                            Prefix = Prefix + 1;
                            if (Prefix > 7) {
                                Prefix = 0;
                            }

                            tmpData1 = Convert.ToChar(0x02) + tmpData1 + Convert.ToChar(0x03) +  Util.computeCheckSum(Convert.ToChar(0x02) + tmpData1 + Convert.ToChar(0x03)) + "\r\n";
                            GlobalData.DisplayDataReading(tmpData1);
                            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + tmpData1);
                            Byte[] byteData1 = System.Text.Encoding.ASCII.GetBytes(tmpData1);
                            port.Write(byteData1, 0, byteData1.Length);
                            // isTransfer stays set, so the next ACK takes the empty-sendData
                            // branch and sends EOT.
                            sendData = "";
                        }
                    }
                } else {
                    // A reply other than a lone ACK aborts: EOT is sent and all transfer state is
                    // reset, so the next order starts again at frame 1.
                    byte[] Et = Util.HexStringToByteArray("04");
                    port.Write(Et, 0, Et.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                }
            }

            // Anything not preceded by ENQ is thrown away, so stray bytes between messages never
            // reach Insert.
            if (!MsgData.StartsWith("05")) {
                MsgData = "";
                msg = "";
            }

            // A full message from ENQ to EOT goes to Insert; if Insert starts an order, the new
            // isTransfer value is first tested on the next event.
            if (MsgData.StartsWith("05") && MsgData.EndsWith("04")) {
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
                MsgData = "";
            }
        }
    }
    /// <summary>
    /// Walks the records in order, so each result takes the lab number of the last O record before
    /// it.
    /// </summary>
    public void Insert(string Data) {
        msg = "";
        try {
            Data = Data.Replace("05", "").Replace("04", "");
            // The ASCII text passes through Util.StripAstmFraming before it is split into records
            // on CR.
            Data = Util.HexString2Ascii(Data.Trim());
            Data = Util.StripAstmFraming(Data);
            string[] strArr = Data.Split('\r');
            string LabNo = "";
            Mac_Observation objObs = new Mac_Observation();
            
            // The piece after the final CR is not a record, so the loop stops one short.
            for (int i = 0; i < strArr.Length - 1; i++) {
                if (strArr[i].StartsWith("O|")) {
                    LabNo = (strArr[i].Split('|')[2]).Trim();
                } else if (strArr[i].StartsWith("Q|")) {
                    LabNo = (strArr[i].Split('|')[2]).Trim();
                    sendMachineParam(LabNo);
                    break;
                } else if (strArr[i].StartsWith("R|")) {
                    // Example: "R|1|^^^PT|12.5|sec" splits to [R, 1, ^^^PT, 12.5, sec], giving
                    // AssayNo "PT_sec", reading "12.5" and Param Machine + "_PT_sec".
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
            
            // Rows were added one per result record; the database write happens once, and only
            // when there is at least one.
            if (objObs.dtRecord.Rows.Count > 0) {
                objObs.Insert();
            }
            
        } catch (Exception InsertApi) {
            DataLog objdlInsertErrors = new DataLog();
            objdlInsertErrors.strPrefix = "Exception";
            objdlInsertErrors.GeneralLog(InsertApi.GetBaseException().ToString());
        }
    }
    /// <summary>
    /// Builds a full order message (H, one P and O pair per code, L) and starts it by writing ENQ;
    /// the frames follow from port_DataReceived as ACKs arrive. Example: "^A1@B2" becomes codes A1
    /// and B2, giving P|1 and P|2 records.
    /// </summary>
    public void sendMachineParam(string RequestCode) {
        string[] strBarcode = RequestCode.Replace("^", "").Split('@');
        
        System.Text.StringBuilder sbOrder = new System.Text.StringBuilder();
        _RequestCode = RequestCode;
        sbOrder.Append("H|@^\\|||Linkpro|||||ACLTOP1||P|1394-97|\r");
        int iPindex = 1;
        for (int i = 0; i < strBarcode.Length; i++) {
            RequestCode = strBarcode[i];

            System.Text.StringBuilder sbAssay = new System.Text.StringBuilder();
            string PatientName = "";

            // The code is escaped for MySQL before it goes into the CALL text; Machine is inserted
            // as read from the app setting.
            DataTable dtRequestInfo = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(RequestCode) + "','') ");

            for (int j = 0; j < dtRequestInfo.Rows.Count; j++) {

                // Assay codes are joined with '@', with none after the last, e.g. rows PT and APTT
                // give "^^^PT@^^^APTT"; with no rows the assay field is empty.
                if (dtRequestInfo.Rows.Count - 1 != j) {
                    sbAssay.Append("^^^" + dtRequestInfo.Rows[j]["AssayNo"].ToString() + "@");
                } else {
                    sbAssay.Append("^^^" + dtRequestInfo.Rows[j]["AssayNo"].ToString());
                }

                // Each row overwrites the name, so the last row's patient name is used, with
                // spaces turned into hyphens.
                PatientName = dtRequestInfo.Rows[j]["Pname"].ToString().Replace(" ", "-").Trim();
                string PatientId = dtRequestInfo.Rows[j]["PatientID"].ToString();
                string Age = dtRequestInfo.Rows[j]["Age"].ToString();
                string Gender = dtRequestInfo.Rows[j]["Gender"].ToString();
            }


            sbOrder.Append("P|" + iPindex + "||||^" + PatientName + "||||||||\r");
            sbOrder.Append("O|1" + "|" + RequestCode + "||" + sbAssay.ToString() + "|||||||||||P||||||||||Q" + "\r");

            iPindex += 1;
        }
        sbOrder.Append("L|1" + "|F\r");

        sendData = sbOrder.ToString();
        DataLog objOrder = new DataLog();
        
        objOrder.strPrefix = "Order";
        objOrder.GeneralLog(sendData);
        
        // sendData, Prefix and isTransfer are all set before ENQ is written, so the instrument's
        // ACK is handled against this order's state.
        Prefix = 1;
        
        isTransfer = true;
        
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        
        byte[] Et = Util.HexStringToByteArray("05");
        port.Write(Et, 0, Et.Length);
        
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
    }      
    /// <summary>
    /// Writes one ACK byte to the instrument and logs it as sent by the host.
    /// </summary>
    private void SendACK() {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        
        byte[] Et = Util.HexStringToByteArray("06");
        port.Write(Et, 0, Et.Length);
    }
}
