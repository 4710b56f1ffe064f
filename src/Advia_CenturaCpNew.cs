/*
 * Connects to an analyzer on the shared serial port, storing the DOSE results it reports and
 * answering its queries with test orders. Incoming bytes collect as hex text in msg. Outside a
 * transfer each chunk is ACKed, and a session holding ENQ and EOT is reduced to ASCII and passed
 * to Insert. Insert writes results through Mac_Observation and, on a Q record, calls
 * sendMachineParam, which puts H, P, O and L records in sendData, writes ENQ and sets isTransfer.
 * Each exact ACK then sends the next record as a numbered frame, tracked by startIndex and preFix,
 * and EOT follows the last.
 */
using DataServer;
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Data;
using MySql.Data.MySqlClient;


public class Advia_CenturaCpNew
{

    public string RacNo;
    public string Pos;
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    int preFix = 1;
    string sendData = "";
    bool isTransfer = false;
    int startIndex = 0;
    private int _testCount = 0;
    private string _RequestCode = "";
    public void load()
    {
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        Machine = Util.getApp("Machine");
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            // Only the bytes available now are read, so a session arrives over several calls.
            int bufferSize = port.BytesToRead;

            byte[] readBuffer = new byte[bufferSize];

            port.Read(readBuffer, 0, bufferSize);

            string readString = Util.ByteArrayToHexString(readBuffer).Trim();

            DataLog dl = new DataLog();
            dl.GeneralLog(readString);


            GlobalData.DisplayData(readString);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(readString));

            msg = msg.Trim() + " " + readString.Trim().TrimStart();
            msg = msg.Trim().TrimStart();


            // Only a chunk that is exactly one ACK advances the transfer; an ACK mixed with other
            // bytes takes the else branch and is itself answered with ACK.
            if (isTransfer && readString =="06")
            {
                DataLog dl1 = new DataLog();
                dl1.strPrefix = "1234";

                // Records end with CR LF, so four records split into five items, the last empty;
                // four ACKs send frames and the fifth sends EOT.
                string[] order = sendData.Split('\n');
                string str;
                // After EOT, all transfer state is reset for the next order.
                if (startIndex == order.Length - 1)
                {
                    msg = "";
                    str = Convert.ToChar(0x04).ToString();
                    isTransfer = false;
                    startIndex = 0;
                    preFix = 1;
                }
                else
                {
                    msg = "";

                    str = preFix + order[startIndex];
                    // The checksum covers the frame number, text and ETX, without STX.
                    str = Convert.ToChar(0x02).ToString() + preFix + order[startIndex] +
                          Convert.ToChar(0x03) + Util.computeCheckSum(preFix + order[startIndex] + Convert.ToChar(0x03)) + "\r\n";
                    startIndex++;
                    preFix++;
                    // Frame numbers run 1 to 7, then wrap to 0.
                    if (preFix > 7)
                    {
                        preFix = 0;
                    }
                }

                dl1.GeneralLog(str);

                byte[] writeBuffer = Encoding.ASCII.GetBytes(str);
                port.Write(writeBuffer, 0, writeBuffer.Length);
            }
            else
            {

                // Every chunk outside a transfer is acknowledged at once.
                SendACK();

                // Accumulation is kept only while it begins with ENQ.
                if (msg.StartsWith("05") == false)
                {
                    msg = "";
                }
                if (msg.Contains("05") && msg.Contains("04"))
                {
                    // "05 02 31 04" becomes "\r\n053104\r\n" after these steps, so each session
                    // sits on its own line as compact hex.
                    msg = msg.Replace("05", "\r\n05");
                    msg = msg.Replace("04", "04\r\n");
                    msg = msg.Replace("02", "");
                    msg = msg.Replace(" ", "");

                    string[] sem = msg.Split('\n');

                    for (int i = 0; i < sem.Length; i++)
                    {
                        string str = "";
                        if (sem[i].StartsWith("05"))
                        {
                            // Pairs after the leading ENQ are collected up to EOT; "053104\r"
                            // yields "31".
                            for (int j = 2; j <= sem[i].Length - 2; j = j + 2)
                            {
                                if (sem[i].Substring(j, 2) == "04")
                                {
                                    j = sem[i].Length;
                                    break;
                                }
                                str += sem[i].Substring(j, 2);
                                
                            }

                            str = Util.HexString2Ascii(str);

                            Insert(str);
                        }
                        // Text after an EOT in the same chunk is not kept.
                        msg = "";
                    }

                }
            }
        }
    }

    /// <summary>
    /// Parses one session's records, storing DOSE results for the current lab number and sending an
    /// order as soon as a Q record supplies a code.
    /// </summary>
    public void Insert(String Data)
    {
        string LabNo = "";

        string[] sem = Data.Split('\n');

        _RequestCode = "";

        Mac_Observation objMac = new Mac_Observation();
        for (int i = 0; i < sem.Length; i++)
        {

            try
            {
                // Substring(1) skips the frame-number digit; an empty line throws there and is
                // skipped by the catch.
                if (sem[i].Substring(1).StartsWith("Q|"))
                {
                    _RequestCode = sem[i].Split('|')[2].Split('^')[1].Trim();
                }
                else if (sem[i].Substring(1).StartsWith("O|"))
                {
                    LabNo = sem[i].Split('|')[2].Trim();
                }
                else if (sem[i].Substring(1).StartsWith("R|") && sem[i].Contains("DOSE"))
                {
                    // An R record arriving before any O record has no LabNo and is dropped.
                    if (LabNo != "")
                    {
                        string Suffix = "";
                        string TestName = "";
                        string machineNO = "";

                        // For "^^^TSH/", component 3 is "TSH/", and removing the slashes gives
                        // "TSH".
                        TestName = sem[i].Split('|')[2].Split('^')[3].Trim();
                        TestName = TestName.Replace("//not", "");
                        TestName = TestName.Replace("//", "");
                        TestName = TestName.Replace("/", "");


                        string value = sem[i].Split('|')[3];
                        value = value.Replace("//not", "");

                        // machineNO is empty, so only records with an empty test name are skipped.
                        if (machineNO != TestName)
                        {
                            objMac.LabNo = LabNo;
                            objMac.Param = Machine + "_" + TestName;
                            objMac.Machine = Machine;
                            objMac.Reading = value;
                            objMac.Suffix = Suffix;
                            objMac.AddRecord();
                        }


                    }
                }

                // The first Q record sends the order and ends the loop; results gathered so far
                // are still written below.
                if (_RequestCode != "")
                {
                    sendMachineParam(_RequestCode);
                    break;
                }
            }
            catch (Exception)
            {

            }
        }

        if (objMac.dtRecord.Rows.Count > 0)
        {
            objMac.Insert();
        }
            
    }

    /// <summary>
    /// Queues one O record per assay returned by select_MachineOrder, or one with assay 0 when
    /// there are none, then writes ENQ.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {

        string Suffix = "";
        _RequestCode = RequestCode;

        
        byte[] c;


        StringBuilder sbdt = new StringBuilder();
        // Values are escaped by SqlValue before they go into the CALL text.
        sbdt.Append("CALL select_MachineOrder('" + SqlValue(Machine) + "','" + SqlValue(_RequestCode) + "','" + SqlValue(Suffix) + "')  ");
        DataTable dt = Util_local.getDT(sbdt.ToString());
         new DataLog() { strPrefix= "query" }.GeneralLog(sbdt.ToString());

        StringBuilder sbOrder = new StringBuilder();
        if (dt.Rows.Count > 0)
        {
            sbdt = new StringBuilder();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                if (dt.Rows.Count - 1 == i)
                    sbdt.Append("O|" + (i + 1) + "|" + _RequestCode + "||^^^" + dt.Rows[i]["AssayNo"].ToString() + "^^|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||||A|Hep|lipemic||serum||||||||||Q\r\n");
                else
                    sbdt.Append("O|" + (i + 1) + "|" + _RequestCode + "||^^^" + dt.Rows[i]["AssayNo"].ToString() + "^^|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||||A|Hep|lipemic||serum||||||||||Q\r\n");


            }
        }
        else
        {
            sbdt = new StringBuilder();
            sbdt.Append("O|1|" + _RequestCode + "||^^^0^^|||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||||A|Hep|lipemic||serum||||||||||Q\r\n");
        }


        sbOrder.Append("H|\\^&||||||||||P|1\r\n");
        // The code fills both the second and third fields of the P record.
        sbOrder.Append("P|1|" + _RequestCode + "|" + RequestCode + "||||18000101||||||||||||||||||\r\n");
        sbOrder.Append(sbdt.ToString());
        sbdt = new StringBuilder();
        sbOrder.Append("L|1|N\r\n");
        sendData = sbOrder.ToString();
        new DataLog() { strPrefix = "1234" }.GeneralLog("[ENQ]");
        c = Util.HexStringToByteArray("05");

        port.Write(c, 0, c.Length);

        // The next exact ACK sends the H record as frame 1.
        isTransfer = true;
    }

    //发送ACK
    private void SendACK()
    {
        byte[] txdata = Util.HexStringToByteArray("06");
        port.Write(txdata, 0, txdata.Length);
    }

    /// <summary>
    /// Null becomes an empty string; other values are escaped with MySqlHelper.EscapeString.
    /// </summary>
    private static string SqlValue(string value)
    {
        return value == null ? "" : MySqlHelper.EscapeString(value);
    }
}
