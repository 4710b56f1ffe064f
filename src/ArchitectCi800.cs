/*
 * Runs a serial link to an analyser using ASTM-style framing. Received bytes become hex text in
 * port_DataReceived and are gathered in MsgData from ENQ (05) to EOT (04); Insert then unwraps the
 * frames and reads order, result and query records. Results become Mac_Observation rows, and a
 * query makes SendMachineParam build an order in sendData and send ENQ. The same receive handler
 * then runs the outgoing transfer: each ACK (06) from the instrument releases the next record of
 * sendData as a numbered frame, and after the last one EOT ends it. load must run first, since it
 * binds the shared GlobalData port and the handler.
 */
using System;
using System.Data;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

public class ArchitectCi800
{
    SerialPort port = new SerialPort();
    /// <summary>
    /// Hex text of bytes received since the last recognised frame boundary, space separated, e.g.
    /// "02 31 48".
    /// </summary>
    string msg = "";
    private string Machine = "";
    string sendData = "";
    /// <summary>
    /// True while an order built by SendMachineParam is being sent; incoming ACKs are then read as
    /// requests for the next frame.
    /// </summary>
    bool isTransfer = false;
    string _RequestCode = "";
    /// <summary>
    /// ASTM frame number for the next outgoing frame; it starts at 1 and wraps from 7 to 0.
    /// </summary>
    int Prefix = 1;
    /// <summary>
    /// The whole incoming message as hex text, collected from ENQ through EOT before Insert parses
    /// it.
    /// </summary>
    string MsgData = "";
    /// <summary>
    /// Index of the next record of sendData (split on '\n') to send.
    /// </summary>
    int strIndex = 0;
    public string RacNo;
    public string Pos;
    DataLog dlMsgLog = new DataLog();
    
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        // port is replaced by the shared GlobalData.comPort, so the SerialPort built in the field
        // initialiser is not the one used.
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            // Reads only what is buffered at this moment, so a frame can arrive over several
            // events; msg accumulates the pieces.
            int bytes = port.BytesToRead;

            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);



            string hexString = Util.ByteArrayToHexString(buffer).Trim();
            GlobalData.DisplayData(hexString);
            // Appending and then trimming leaves one space between chunks and none at the ends, so
            // the StartsWith and EndsWith tests below see text such as "02 ... 0D 0A".
            msg = msg.Trim() + " " + hexString.Trim();
            msg = msg.Trim();

            dlMsgLog.GeneralLog("Architect :".PadLeft(15, ' ') + Util.HexString2Ascii(hexString));

            // Each branch that appends to MsgData also sends an ACK: a lone ENQ, a complete frame
            // (STX ... CR LF), an ENQ and frame in one read, or EOT. A chunk that matches no
            // branch stays in msg and is tested again once the next read is appended.
            if (hexString == "05")
            {
                hexString = "";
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
            else if (msg.StartsWith("05 02") && msg.EndsWith("0D 0A"))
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
            else if (msg.Contains("06"))
            {
                msg = "";
                MsgData = "";
            }

            MsgData = MsgData.Trim();


            // During an outgoing transfer, an ACK sends the next frame; any other reply aborts
            // with EOT and resets the transfer state.
            if (isTransfer)
            {
                if (hexString == "06")
                {
                    // sendData ends with "L|1|N\r" and no '\n', so Split('\n') gives exactly one
                    // element per record; strIndex reaches Length only after the terminator record
                    // has been sent, and only then is EOT written.
                    if (sendData.Split('\n').Length == strIndex)
                    {
                        GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                        byte[] endbuffer = Util.HexStringToByteArray("04");
                        Prefix = 1;
                        strIndex = 0;
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                        port.Write(endbuffer, 0, endbuffer.Length);
                        isTransfer = false;
                        sendData = "";
                    }
                    else
                    {
                        // The frame text is the frame number followed by one record, e.g. Prefix 1
                        // and record "H|\^&...\r" give "1H|\^&...\r"; the record keeps the '\r'
                        // left over from splitting on '\n'.
                        string DataBlock = Prefix + "" + sendData.Split('\n')[strIndex];
                        Prefix++;
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }
                        strIndex++;


                        // Wraps the text as STX + text + ETX, then appends the checksum that
                        // Util.computeCheckSum returns for that STX..ETX span, then CR LF.
                        DataBlock = Convert.ToChar(2) + DataBlock + Convert.ToChar(3) + Util.computeCheckSum(Convert.ToChar(2) + DataBlock + Convert.ToChar(3)) + "" + "\r\n";
                        GlobalData.DisplayDataReading(DataBlock);
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + DataBlock);
                        byte[] buffer1 = System.Text.Encoding.ASCII.GetBytes(DataBlock);
                        port.Write(buffer1, 0, buffer1.Length);
                    }
                }
                else
                {
                    byte[] EOTbuffer = Util.HexStringToByteArray("04");
                    port.Write(EOTbuffer, 0, EOTbuffer.Length);
                    isTransfer = false;
                    sendData = "";
                    Prefix = 1;
                    strIndex = 0;
                }
            }

            // Anything that does not begin with ENQ is dropped, so bytes between messages never
            // reach Insert.
            if (!MsgData.StartsWith("05")) { MsgData = ""; msg = ""; }

            if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
            {
                DataLog dl1 = new DataLog();
                dl1.strPrefix = "Hex";
                dl1.GeneralLog(MsgData);
                GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
                Insert(MsgData);
                msg = "";
            }
        }


    }

    /// <summary>
    /// Turns a collected hex message into records. It removes the ENQ and EOT codes, converts to
    /// ASCII, strips each frame's envelope, joins the frames, and splits the result on CR. Records
    /// are read in order, so the LabNo from an O record applies to the R records that follow it.
    /// </summary>
    public void Insert(string Data)
    {
        try
        {
            // Cleared first, so the receive handler starts a new message even if parsing throws.
            MsgData = "";
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] Lines = Regex.Split(Data, "\r\n");
            Data = "";
            // The piece after the final CR LF is skipped. Substring(2, Length - 5) drops the two
            // leading characters (STX and frame number) and the last three (ETX and two checksum
            // characters); e.g. "<STX>2R|1<ETX>A7" (8 characters) keeps "R|1".
            for (int i = 0; i < Lines.Length - 1; i++)
            {
                Data += Lines[i].Substring(2, Lines[i].Length - 5);
            }


            Lines = Data.Split('\r');

            string LabNo = "";
            Mac_Observation objObs = new Mac_Observation();
            for (int i = 0; i < Lines.Length; i++)
            {
                if (Lines[i].StartsWith("O|"))
                {
                    LabNo = Lines[i].Split('|')[2].Trim();
                    continue;
                }

                // Only result records whose third field ends in "F" are stored. The test name is
                // the fourth ^-component of that field before any '/', and the reading is the
                // fourth field before any '/'.
                if (Lines[i].StartsWith("R|") && Lines[i].Split('|')[2].EndsWith("F"))
                {
                    string ColDateTime = "";
                    try
                    {
                        // Field 12 is taken as the collection time; if it is blank or the record
                        // is too short, the current time in yyyyMMddHHmmss is used instead.
                        ColDateTime = Lines[i].Split('|')[12].Trim();
                        if (String.IsNullOrEmpty(ColDateTime)) ColDateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayData(ex.Message);
                        ColDateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    //dtentry to Column DateTime.
                    objObs.dtentry = ColDateTime;

                    string Disc = Lines[i].Split('|')[2].Split('^')[3].Split('/')[0].Trim();
                    string Reading = Lines[i].Split('|')[3].Split('/')[0].Trim();
                    objObs.LabNo = LabNo;
                    objObs.Machine = Machine;
                    objObs.Param = Machine + "_" + Disc;
                    objObs.Suffix = "";
                    objObs.Reading = Reading;
                    objObs.AddRecord();
                }

                // A query record takes the sample id from the second ^-component of its third
                // field, answers with an order, and stops parsing the rest.
                if (Lines[i].StartsWith("Q|"))
                {
                    LabNo = Lines[i].Split('|')[2].Split('^')[1].Trim();

                    SendMachineParam(LabNo);
                    break;
                }
            }

            // Results parsed before a query record are still saved.
            if (objObs.dtRecord.Rows.Count > 0)
            {
                objObs.Insert();
                objObs.dtRecord.Clear();
            }
        }
        catch (Exception ex)
        {

            // Any failure, such as a record with too few fields, is logged and the message is
            // dropped; MsgData has already been cleared.
            new DataLog { strPrefix = "Error" }.GeneralLog(ex.GetBaseException().ToString());
        }

    }

    /// <summary>
    /// Builds an order for RequestCode from the GlobalData.getOrder rows and starts the transfer by
    /// storing the text in sendData, resetting Prefix and sending ENQ. The frames themselves go out
    /// from port_DataReceived as the instrument sends ACKs.
    /// </summary>
    public void SendMachineParam(string RequestCode)
    {
        try
        {
            _RequestCode = RequestCode;

            DataTable dt = GlobalData.getOrder(RequestCode);

            StringBuilder sb = new StringBuilder();
            StringBuilder sbt = new StringBuilder();
            string PatientName = "";
            string PatientID = "";
            string Age = "";
            string Gender = "";


            int tSeqNo = 1;
            StringBuilder OrdeSB = new StringBuilder();
            for (int i = 0; i < dt.Rows.Count; i++)
            {

                sbt.Append("^^^" + dt.Rows[i]["AssayNo"].ToString() + "\\");
                if (sbt.ToString() == "^^^") { sbt.Append("^^^0"); }


                // Closes an O record at rows 10, 20, ... and at the last row. With 3 rows, one
                // record holds all three tests; with 12 rows, the first record holds rows 0 to 10
                // and the second holds row 11.
                if (i > 0 || dt.Rows.Count - 1 == i)
                {
                    if (i % 10 == 0 || dt.Rows.Count - 1 == i)
                    {


                        // The trailing '\' is trimmed, and the order time is set two hours before
                        // now.
                        OrdeSB.Append("O|" + tSeqNo + "|" + RequestCode + "||" + sbt.ToString().Trim('\\') + "|||" + DateTime.Now.AddHours(-2).ToString("yyyyMMddHHmmss") + "||||A|Hep|lipemic||serum||||||||||Q\r\n");
                        tSeqNo++;
                        sbt = new StringBuilder();
                    }
                }

                // The patient fields are overwritten on each row, so the values from the last row
                // are sent.
                PatientName = dt.Rows[i]["Pname"].ToString().Replace(" ", "");
                PatientID = dt.Rows[i]["PatientID"].ToString();
                Age = dt.Rows[i]["Age"].ToString();
                Gender = dt.Rows[i]["Gender"].ToString();
            }

            // With no order rows, a single O record with the empty test "^^^" is still sent.
            if (OrdeSB.ToString() == "")
            {

                OrdeSB.Append("O|" + tSeqNo + "|" + RequestCode + "||" + sbt.Append("^^^") + "|||" + DateTime.Now.AddHours(-2).ToString("yyyyMMddHHmmss") + "||||A|Hep|lipemic||serum||||||||||Q\r\n");

            }

            // Every record ends in CR LF except the terminator, which ends in CR only; the
            // transfer in port_DataReceived splits at LF to send one record per frame.
            sb.Append("H|\\^&||||||||||P|1\r\n");
            sb.Append("P|1|" + RequestCode + "|" + RequestCode + "|" + PatientID + "|" + PatientName + "||18000101||||||||||||||||||\r\n");
            sb.Append(OrdeSB.ToString());
            sb.Append("L|1|N\r");


            sendData = sb.ToString();
            new DataLog() { strPrefix = "Order" }.GeneralLog(sendData);
            Prefix = 1;
            isTransfer = true;
            GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
            byte[] buffer = Util.HexStringToByteArray("05");
            port.Write(buffer, 0, buffer.Length);
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
        }
        catch (Exception ex)
        {
            GlobalData.DisplayDataReading(ex.Message);
        }

    }

    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] myBuffer = Util.HexStringToByteArray("06");
        port.Write(myBuffer, 0, myBuffer.Length);
    }
}
