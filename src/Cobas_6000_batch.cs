/*
 * Sends a queue of single-test orders held in dtList and also receives results. sendMachineParam
 * turns the first row into order text and writes ENQ. port_DataReceived sends the order frame by
 * frame on each ACK. Once the final frame is acknowledged, it removes that row, marks it sent in
 * mac_batch_list, writes EOT, and then writes ENQ for the next row until the queue is empty.
 * Outside a transfer, incoming chunks are acknowledged and gathered in msg, and a complete
 * transmission from 05 to 04 is parsed by Insert. Query records there only record the rack and
 * position.
 */
using DataServer;
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.IO.Ports;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;

public class Cobas_6000_batch
{
    SerialPort port = new SerialPort();

    /// <summary>
    /// Gathers incoming hex text. sendMachineParam refuses to start a transfer while this is not
    /// empty.
    /// </summary>
    public string msg = "";
    string Machine = "", sendData = "";
    public bool isTransfer = false;
    private string _RequestCode = "";
    public string RacNo, Pos;
    private int Prefix = 1;

    /// <summary>
    /// Pending orders, one test per row. sendMachineParam reads the columns id, LabNo and
    /// Machine_Param, and row 0 is always the order in flight.
    /// </summary>
    public DataTable dtList;
    /// <summary>
    /// id of the row being sent, used to mark it sent once its final frame is acknowledged.
    /// </summary>
    private string SeqID = "0";
    private string rec_msg = "" ;

    public void load() {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        dtList = new DataTable();
    }

    // Handles the "DataReceived" event of the port.
    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;

        int dataLength = port.BytesToRead;
        Byte[] msgByte = new byte[dataLength];
        port.Read(msgByte, 0, dataLength);
        rec_msg = Util.ByteArrayToHexString(msgByte).Trim();

        msg = msg.Trim() + " " + rec_msg.Trim();
        msg = msg.Trim();

        try {
            // While a transfer runs, every chunk is treated as an answer to the host. msg is
            // cleared and the handler returns before any ACK or parsing.
            if (isTransfer) {
                if (rec_msg == "06") {
                    if (sendData.Length == 0) {
                        // The finished order is row 0; it is removed and its id marked sent with
                        // the current time.
                        if (dtList.Rows.Count>0) {
                            dtList.Rows[0].Delete();
                            dtList.AcceptChanges();
                            Util_local.exeQuery("update mac_batch_list set isSent=1,dtSent=now() where id='" + MySqlHelper.EscapeString(SeqID ?? "") + "'");
                        }
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        Byte[] txByte = Util.HexStringToByteArray("04");
                        port.Write(txByte, 0, txByte.Length);
                        if (dtList.Rows.Count == 0) {
                            isTransfer = false;
                        } else {
                            txByte = Util.HexStringToByteArray("05");
                            port.Write(txByte, 0, txByte.Length);
                            sendMachineParam(dtList.Rows[0]);
                        }
                    } else if (sendData.Length > 240) {
                        // Orders longer than 240 characters are split into ETB-ended frames of 240
                        // characters.
                        string buff = Prefix + sendData.Substring(0, 240);
                        Prefix++;
                        // Frame numbers go 1 to 7, then 0.
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }
                        sendData = sendData.Substring(240);
                        // Here the checksum is computed over buff and ETB, without STX.
                        buff = Convert.ToChar(2).ToString() + buff + Convert.ToChar(0x17).ToString() + Util.computeCheckSum(buff + Convert.ToChar(0x17).ToString()) + "\r\n";
                        GlobalData.DisplayDataReading(buff);
                        byte[] txByte = System.Text.Encoding.ASCII.GetBytes(buff);
                        port.Write(txByte, 0, txByte.Length);
                    } else {
                        string buff = Prefix + sendData;
                        Prefix++;
                        if (Prefix > 7) {
                            Prefix = 0;
                        }
                        // The final frame ends with ETX; the checksum again leaves out STX.
                        buff = Convert.ToChar(2).ToString() + buff + Convert.ToChar(3).ToString() + Util.computeCheckSum(buff + Convert.ToChar(3).ToString()) + "\r\n";
                        GlobalData.DisplayDataReading(buff);
                        byte[] txByte = System.Text.Encoding.ASCII.GetBytes(buff);
                        port.Write(txByte, 0, txByte.Length);
                        sendData = "";
                    }
                } else {
                    // Any answer other than ACK ends the transfer with EOT. The current row stays
                    // at the head of dtList.
                    Byte[] txByte = Util.HexStringToByteArray("04");
                    port.Write(txByte, 0, txByte.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                }
                msg = "";
                return;
            }
            // Outside a transfer, every chunk except an ACK is acknowledged.
            if (rec_msg != "06") SendACK();
            if (!msg.StartsWith("05")) msg = "";
            // A buffer framed by 05 and 04 is a full transmission and is parsed; Insert clears
            // msg.
            if (msg.StartsWith("05") && msg.EndsWith("04")) {
                GlobalData.DisplayData(Util.HexString2Ascii(msg));
                Insert(msg);
            }
        } catch (Exception ex) { }
    }

    public void Insert(string Data) {

        try {
            msg = "";
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] temp = Regex.Split(Data, "\r\n");
            Data = "";
            for (int loop = 0; loop < temp.Length - 1; loop++) {
                // Each CR LF piece is STX, number, text, end byte and two checksum characters, so
                // Substring(2, Length - 5) keeps the text.
                Data += temp[loop].Substring(2, temp[loop].Length - 5);
            }
            temp = Data.Split('\r');
            string labNo = "", reading = "", par = "";
            Mac_Observation obs = new Mac_Observation();
            for (int loop = 0; loop < temp.Length; loop++) {
                if (temp[loop].StartsWith("O|")) {
                    labNo = temp[loop].Split('|')[2].Trim();
                } else if (temp[loop].StartsWith("R|")) {
                    // Reading and parameter are taken as in the other readers, but here no flag
                    // prefix is added to the reading.
                    par = temp[loop].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                    reading = temp[loop].Split('|')[3].Split('/')[0].Trim();
                    obs.LabNo = labNo;
                    obs.Machine = Machine;
                    obs.Param = Machine + "_" + par;
                    obs.Suffix = "";
                    obs.Reading = reading;
                    obs.AddRecord();
                } else if (temp[loop].StartsWith("Q|")) {
                    // The query only sets RacNo and Pos for later orders; no reply is started
                    // here.
                    labNo = temp[loop].Split('|')[2].Split('^')[2].Trim();
                    RacNo = temp[loop].Split('|')[2].Split('^')[4].Trim();
                    Pos = temp[loop].Split('|')[2].Split('^')[5].Trim();
                    break;
                }
            }
            // Rows are saved only if at least one result record was found.
            if (obs.dtRecord.Rows.Count>0) obs.Insert();
        } catch (Exception ex) { new DataLog() { strPrefix = "Error" }.GeneralLog(ex.ToString()); }
    }

    public void sendMachineParam(DataRow dr) {
        try {
            StringBuilder sbOut = new StringBuilder();
            string Name = "";
            string IC = dr["LabNo"].ToString();
            string par = "^^^" + dr["Machine_Param"].ToString() + "^";
            SeqID = dr["id"].ToString();
            sbOut.Append("H|\\^&*|||CALLARO||||||TSDWN^BATCH|||" + Convert.ToChar(0x0D) + "");
            sbOut.Append("P|1|||||||||||||||||||||||||||||||||" + Convert.ToChar(0x0D) + "");
            // LabNo, held in IC, fills the sample field, and the row's Machine_Param is the single
            // test.
            sbOut.Append("O|1|" + IC + "|0^" + RacNo + "^" + Pos + "^^S1^SC|" + par + "|R||||||A||||1||||||||||O|||||" + Convert.ToChar(0x0D) + "");
            // Name stays empty, so the comment record carries only the fixed parts C2 to C5.
            sbOut.Append("C|1|L|" + Name.Trim() + "^C2^C3^C4^C5" + Convert.ToChar(0x0D) + "");
            sbOut.Append("L|1|N" + Convert.ToChar(0x0D) + "");

            sendData = sbOut.ToString();
            DataLog dl = new DataLog() { strPrefix = "Order" };
            dl.GeneralLog(sendData);
            Prefix = 1;
            // ENQ is written only when no transfer is running; in the follow-on case the handler
            // has already sent it.
            if (!isTransfer) {
                isTransfer = true;
                GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
                Byte[] txByte = Util.HexStringToByteArray("05");
                // A transmission from the analyzer is still being gathered, so the start is
                // refused. The catch clears isTransfer and rethrows to the caller.
                if (msg !="") {
                    throw new Exception("Currently message is under processing.");
                }
                port.Write(txByte, 0, txByte.Length);
            }
        } catch (Exception ex) {
            isTransfer = false;
            throw ex;
        }
        
    }

    private void SendACK()
    {
        Byte[] txByte = Util.HexStringToByteArray("06");
        port.Write(txByte, 0, txByte.Length);
    }
}
