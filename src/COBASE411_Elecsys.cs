/*
 * Runs a serial host link for an analyser using ASCII control-byte handshakes. Incoming bytes are
 * logged, acknowledged and collected as hex text until an ENQ-to-EOT exchange is complete, and
 * that exchange is then parsed into results or a query. A query record makes SendOrder build an
 * order message, send ENQ and set the transfer state. Each ACK that follows is handled by
 * port_DataReceived, which sends the next framed record, and the ACK after the last record gets
 * EOT. The fields isTransfer, _starIndex, preFix and sbOrder carry that transfer from one serial
 * event to the next.
 */
using DataServer;
using System.IO.Ports;
using System;
using System.Data;
using System.Text;
using MySql.Data.MySqlClient;
    

public class COBASE411_Elecsys
{
    SerialPort port = new SerialPort();
    /// <summary>
    /// Received data as hex text, kept across DataReceived events until a whole ENQ-to-EOT exchange
    /// has arrived.
    /// </summary>
    string msg = "";
    
    String Machine = "";

    /// <summary>
    /// True from the ENQ sent by SendOrder until EOT ends the transfer; while it is set, incoming
    /// ACKs drive the sending of order frames.
    /// </summary>
    bool isTransfer = false;
    /// <summary>
    /// Index into the lines of sbOrder of the next record to send.
    /// </summary>
    int _starIndex = 0;
    DataLog dlMsgLog = new DataLog();

    /// <summary>
    /// Sequence, rack and position from the last query record, written into the order record by
    /// SendOrder.
    /// </summary>
    string Pos = "";
    string RacNo = "";
    string sequenceNo = "";
    /// <summary>
    /// Frame number put before each sent record; it counts 1 to 7 and then wraps to 0.
    /// </summary>
    int  preFix=1;
    

    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";

        GlobalData.OpenPort();
        // Uses the port opened by GlobalData, so OpenPort must be called before comPort is read.
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

    }

    /// <summary>
    /// Order message built by SendOrder; its lines are sent one per frame during the transfer.
    /// </summary>
    StringBuilder sbOrder;

    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;

        // Reads only the bytes available at this event, so one message may arrive across several
        // events.
        int dataLength = port.BytesToRead;        //bytes to read
        byte[] data = new byte[dataLength];       //buffer
        port.Read(data, 0, dataLength);            // read data from port to buffer

        string strHexString = Util.ByteArrayToHexString(data).Trim();

        GlobalData.DisplayData(strHexString);              // displauy HexString
        GlobalData.DisplayDataReading(Util.HexString2Ascii(strHexString));
        dlMsgLog.GeneralLog("COBAS:".PadLeft(15, ' ') + Util.HexString2Ascii(strHexString));

        // Any reply other than ACK ends the order transfer; an ENQ is then handled as incoming data.
        if (isTransfer && strHexString != "06")
        {
            isTransfer = false;
            _starIndex = 0;
            preFix = 1;
            // An ENQ is not answered with EOT: with isTransfer now cleared it falls through to the
            // receive branch below, which acknowledges it and starts buffering.
            if (!strHexString.StartsWith("05"))
            {
                byte[] E = Util.HexStringToByteArray("04");
                port.Write(E, 0, E.Length);
                dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                return;
            }
        }

        if (isTransfer)
        {

            if (strHexString == "06")
            {
                // Each record ends in CR LF, so splitting on LF leaves the CR on each record and
                // an empty string at the end; four records give five entries.
                string[] data2Send = sbOrder.ToString().Split('\n');

                // After the ACK that follows the fourth record, _starIndex is 4 and the length is
                // 5, so EOT closes the transfer and the state is reset.
                if (_starIndex == data2Send.Length - 1)
                {
                    isTransfer = false;
                    _starIndex = 0;
                    preFix = 1;
                    byte[] A = Util.HexStringToByteArray("04");
                    port.Write(A, 0, A.Length);
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));

                }
                else
                {

                    string temp = preFix.ToString() + data2Send[_starIndex];

                    // Frame layout is STX, frame number, record with its CR, ETX, checksum of
                    // frame number plus record, then CR LF.
                    temp = Convert.ToChar(02) + "" + preFix.ToString() + "" + data2Send[_starIndex] + "" + Convert.ToChar(03) + "" + Util.computeCheckSum_Elecsys(preFix.ToString() + data2Send[_starIndex]) + "\r" + "\n";
                    _starIndex++;
                    preFix++;

                    if (preFix > 7)
                    {
                        preFix = 0;
                    }

                    GlobalData.DisplayDataReading(temp);
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + temp);
                    byte[] a;
                    a = System.Text.Encoding.ASCII.GetBytes(temp);
                    port.Write(a, 0, a.Length);
                }
            }
        }
        else
        {          
                // Every chunk is acknowledged as soon as it arrives, before it is known whether
                // the message is complete.
                SendACK();
                msg = msg.Trim() + " " + strHexString.Trim();
                msg = msg.Trim();

                // Data not beginning with ENQ is dropped, so buffering only starts at an ENQ; once
                // the buffer also ends with EOT, the exchange is parsed.
                if (!msg.StartsWith("05")) msg = "";
                if (msg.StartsWith("05") && msg.EndsWith("04"))
                {
                    Insert(msg);
                }
        }
    }

    public void Insert(String Data)
    {
        // Clears the receive buffer first, so the next exchange starts empty even if parsing
        // fails.
        msg = "";
        try
        {

            // Removes the ENQ, STX, ETX, EOT and LF hex pairs before converting to text, then
            // splits on CR, so records and checksum tails become separate entries.
            Data = Data.Replace("05", "").Replace("02", "").Replace("03", "").Replace("04", "").Replace("0A", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] Message = Data.Split('\r');


            string LabNo;
            string Assay;
            string Result;
            string EntryDate = "";

            LabNo = "";
            Mac_Observation mo = new Mac_Observation();
            for (int i = 0; i < Message.Length - 1; i++)
            {
                Assay = "";
                Result = "";

                // Entries shorter than two characters are skipped; for the others the leading
                // character is dropped before the record type is checked, and entries of no known
                // type match nothing.
                if (Message[i].Length < 2)
                {

                }
                else
                    if (Message[i].Substring(1).StartsWith("O|"))
                    {
                        // Field 2 of the order record sets the lab number used by the result
                        // records that follow it.
                        LabNo = Message[i].Split('|')[2].Trim();
                        try
                        {
                            // Field 22 is the entry date; if it is empty or the record has too few
                            // fields, the current time is used instead.
                            EntryDate = Message[i].Split('|')[22].Trim();


                            if (string.IsNullOrEmpty(EntryDate))
                                EntryDate = System.DateTime.Now.ToString("yyyyMMddHHmmss");

                        }
                        catch (Exception ex)
                        {
                            GlobalData.DisplayData(ex.Message);
                            EntryDate = System.DateTime.Now.ToString("yyyyMMddHHmmss");
                        }


                    }
                    else
                        if (Message[i].Substring(1).StartsWith("R|"))
                        {

                            // Assay code is component 3 of field 2; the result is field 3, or its
                            // component 1 when that field has components.
                            Assay = Message[i].Split('|')[2].Split('^')[3].Trim();


                            if (!Message[i].Split('|')[3].Contains("^")) Result = Message[i].Split('|')[3].Trim();
                            else Result = Message[i].Split('|')[3].Split('^')[1].Trim();

                            mo.LabNo = LabNo;
                            mo.Param = Machine + "_" + Assay;
                            mo.Machine = Machine;
                            mo.Reading = Result;
                            mo.dtentry = EntryDate;

                            // Results are kept only after an order record has set a lab number and
                            // when the reading is not "----"; one Mac_Observation gathers every
                            // record.
                            if (LabNo != "")
                            {
                                if (mo.Reading != "----") mo.AddRecord();
                            }
                        }
                        else
                            if (Message[i].Substring(1).StartsWith("Q|"))
                            {
                                // Components 1 to 4 of query field 2 give lab number, sequence,
                                // rack and position.
                                LabNo = Message[i].Substring(1).Split('|')[2].Split('^')[1].ToString();
                                sequenceNo = Message[i].Substring(1).Split('|')[2].Split('^')[2].ToString();
                                RacNo = Message[i].Substring(1).Split('|')[2].Split('^')[3].ToString();
                                Pos = Message[i].Substring(1).Split('|')[2].Split('^')[4].ToString();

                                if (LabNo != "")
                                    SendOrder(LabNo);

                            }
            }

            if (mo.dtRecord.Rows.Count > 0)
            {
                mo.Insert();
            }
            
        }
        catch (Exception ex)
        {
            // A parse error such as a missing field ends this exchange, and results added before
            // it are not stored because mo.Insert is not reached.
            DataLog dlMsg = new DataLog();
            dlMsg.GeneralLog(ex.Message);
        }
    }

    /// <summary>
    /// Looks up the ordered assays for the lab number and builds header, patient, order and
    /// terminator records, then sends ENQ; the records go out later, one per ACK.
    /// </summary>
    private void SendOrder(string LabNo)
    {
        DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + Machine + "','" + MySqlHelper.EscapeString(LabNo) + "','') ");

        string Assay = "";

        foreach (DataRow dr in dt.Rows)
        {
            Assay = Assay + "^^^" + dr["AssayNo"].ToString() + "^\\";
        }

        // For assays 10 and 20 the loop builds ^^^10^\^^^20^\ and this drops the final backslash;
        // with no rows the field stays empty.
        if (Assay != "") Assay = Assay.Substring(0, Assay.Length - 1);

        sbOrder = new StringBuilder();
        sbOrder.Append("H|\\^&||||||||||P||\r\n");
        sbOrder.Append("P|1\r\n");
        sbOrder.Append("O|1|" + LabNo + "|" + sequenceNo + "^" + RacNo + "^" + Pos + "^^SAMPLE^NORMAL|" + Assay + "|R||||||A||||||||||||||Q\r\n");
        sbOrder.Append("L|1|N\r\n");

        DataLog dl = new DataLog();
        dl.strPrefix = "Orderlist";
        dl.GeneralLog(sbOrder.ToString());           
        byte[] data = Util.HexStringToByteArray("05");
        port.Write(data, 0, data.Length);
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
        // isTransfer is set after ENQ so the next ACK sends record 0; preFix is reset only when a
        // transfer ends.
        isTransfer = true;
        _starIndex = 0;
    }

    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] data = Util.HexStringToByteArray("06");
        port.Write(data, 0, data.Length);
    }
}
