using DataServer;
using System.IO.Ports;
using System;
using System.Text;
using System.Data;
using System.Globalization;
using MySql.Data.MySqlClient;

public class XPandPlustellevik
{
    /// <summary>
    /// load replaces this instance with the shared GlobalData.comPort, and every later read and
    /// write goes through that port.
    /// </summary>
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    Mac_Observation objMac = new Mac_Observation();
    string RequestCode = "";
    /// <summary>
    /// Must run before any data can be handled, since the handler is attached only here and Machine
    /// is used in the queries and parameter names.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    /// <summary>
    /// A frame may arrive spread over several events, so msg holds the partial frame between calls
    /// until both its start and end bytes are present.
    /// </summary>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            if (port.IsOpen)
            {
                int intReadByte = port.BytesToRead;
                byte[] data = new byte[intReadByte];
                port.Read(data, 0, intReadByte);


                // Each chunk is appended as hex text: a chunk of "02 4D" followed by "1C 03" gives
                // "02 4D 1C 03". A buffer not starting with 02 is dropped, which discards bytes
                // that come before a frame start.
                string sTemp = Util.ByteArrayToHexString(data).Trim();
                msg = msg.Trim() + " " + sTemp.Trim();
                msg = msg.Trim();
                if (!msg.StartsWith("02"))
                {
                   msg = "";
                }

              
                // The ACK goes out before the content is examined, so every complete frame is
                // acknowledged, whatever its type letter.
                if (msg.StartsWith("02") && msg.EndsWith("03") )
                {
                    GlobalData.DisplayData(msg);
                    SendACK();
                    // Turning 1C into 0A makes the decoded text split on '\n'. Index 0 holds the
                    // frame's start character, so Substring(1, 1) is the type letter and
                    // Substring(2, 1) the character after it.
                    string str1 = Util.HexString2Ascii(msg.Replace("1C", "0A"));
                    GlobalData.DisplayDataReading(str1);
                    // The default body, N and a separator, is sent as it stands by the P branch.
                    string sendDat = "N" + Convert.ToChar(28);
                    if (str1.Substring(1, 1) == "M")
                    {
                        // isSent becomes -1 when the third character is R, and 1 otherwise.
                        string flag = "1";
                        if (str1.Substring(2, 1) == "R")
                            flag = "-1";
                         Util_local.exeQuery("update mac_batch_list set isSent="+flag+",dtSent=now() where macno='" + MySqlHelper.EscapeString(RequestCode) + "' ");
                    }
                    else if (str1.Substring(1, 1) == "P")
                    {
                        // Each reply is framed as 0x02, then the body, then the checksum of the
                        // body alone, then 0x03.
                        sendDat = Convert.ToChar(0x02) + sendDat + Util.computeCheckSum(sendDat) + Convert.ToChar(0x03);
                        byte[] sendData = Encoding.ASCII.GetBytes(sendDat);
                        port.Write(sendData, 0, sendData.Length);
                        GlobalData.DisplayDataReading(sendDat);
                    }
                    else if (str1.Substring(1, 1) == "R")
                    {
                        sendDat = "M" + Convert.ToChar(28) + "A" + Convert.ToChar(28) + Convert.ToChar(28);
                        sendDat = Convert.ToChar(0x02) + sendDat + Util.computeCheckSum(sendDat) + Convert.ToChar(0x03);
                        byte[] sendData1 = Encoding.ASCII.GetBytes(sendDat);
                        port.Write(sendData1, 0, sendData1.Length);
                        GlobalData.DisplayDataReading(sendDat);

                        // Insert receives the whole hex frame, not the decoded text, and clears
                        // msg itself.
                        this.Insert(msg);
                    }
                    else if (str1.Substring(1, 1) == "C")
                    {
                        sendDat = "M" + Convert.ToChar(28) + "A" + Convert.ToChar(28) + Convert.ToChar(28);
                        sendDat = Convert.ToChar(0x02) + sendDat + Util.computeCheckSum(sendDat) + Convert.ToChar(0x03);
                        byte[] sendData2 = Encoding.ASCII.GetBytes(sendDat);
                        port.Write(sendData2, 0, sendData2.Length);
                        GlobalData.DisplayDataReading(sendDat);
                    }
                    else if (str1.Substring(1, 1) == "I")
                    {
                        RequestCode = str1.Split('\n')[1];
                        sendDat = getOrderString(Util_local.getDT("CALL select_MachineOrder('"+MySqlHelper.EscapeString(Machine)+"','"+MySqlHelper.EscapeString(RequestCode)+"','') "),RequestCode);
                            sendDat = Convert.ToChar(0x02) + sendDat + Util.computeCheckSum(sendDat) + Convert.ToChar(0x03);
                        byte[] sendData3 = Encoding.ASCII.GetBytes(sendDat);
                        port.Write(sendData3, 0, sendData3.Length);
                        GlobalData.DisplayDataReading(sendDat);
                    }
                    // The buffer is cleared after every complete frame, including frames with an
                    // unmatched type letter.
                    msg = "";
                }
            }
        }
        catch (Exception ex)
        {
          // Clearing msg on any error means the next frame is assembled from scratch.
          msg = "";
          new DataLog(){strPrefix="Exception"}.GeneralLog(ex.Message);
        }
    }
    /// <summary>
    /// With no rows the reply is N and a separator. Otherwise a fixed header carries PName from the
    /// first row, the request code r and the row count, followed by each AssayNo with its own
    /// separator. Two rows with assays 5 and 7 end in "2", sep, "5", sep, "7", sep.
    /// </summary>
    string getOrderString(DataTable dt,string r)
    {
        string sendString = "N" + Convert.ToChar(28);
        if (dt.Rows.Count > 0)
        {
            string pname = dt.Rows[0]["PName"].ToString();
            sendString = "D" + Convert.ToChar(28) + "0" + Convert.ToChar(28) + "0" + Convert.ToChar(28) + "A" + Convert.ToChar(28) + pname + Convert.ToChar(28)
                            + r + Convert.ToChar(28) + "2" + Convert.ToChar(28) + Convert.ToChar(28) + "0" + Convert.ToChar(28) + "1"
                            + Convert.ToChar(28) + "**" + Convert.ToChar(28) + "1" + Convert.ToChar(28) + dt.Rows.Count + Convert.ToChar(28);
            foreach (DataRow dr in dt.Rows)
            {
                sendString = sendString + dr["AssayNo"].ToString() + Convert.ToChar(28);
            }
        }
        return sendString;

    }
    /// <summary>
    /// Lab number and timestamp sit at decoded fields 3 and 7. The timestamp is stored in
    /// ssmmHHddMMyy order and is reordered into yyyyMMddHHmmss.
    /// </summary>
    public void Insert(string Data)
    {
        msg = "";
        string ibct = "";
        string iron = "";
        string Mac_Suffix = "";
        Mac_Observation Mac_Obj = new Mac_Observation();
        try
        {

            Data = Data.Replace("1C", "0A");
            Data = Util.HexString2Ascii(Data.Trim());

            string[] arrResult = Data.Split('\n');

            string labNo = arrResult[3];

            string datetime = arrResult[7];

            datetime =DateTime.ParseExact(datetime, "ssmmHHddMMyy",CultureInfo.InvariantCulture).ToString("yyyyMMddHHmmss");
            

            // Results start at field 11 in groups of four, holding analyte name and then result.
            // The loop stops two fields before the end, and empty or "mg/dl" names are skipped.
            for (int i = 11; i < arrResult.Length - 2; i += 4)
            {
                if (arrResult[i] != "" && arrResult[i]!="mg/dl")
                {
                    try
                    {
                        if (string.IsNullOrEmpty(datetime))
                            datetime = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    catch (Exception mEx)
                    {

                        GlobalData.DisplayData(mEx.Message);
                        datetime = DateTime.Now.ToString("yyyyMMddHHmmss");

                    }
                    // One Mac_Obj is reused, and each AddRecord appends the current field values
                    // to dtRecord as a row.
                    Mac_Obj.dtentry = DateTime.Now.ToString("yyyyMMddHHmmss");
                    string analyte = arrResult[i];
                    string result = arrResult[i + 1];
                    Mac_Obj.LabNo = labNo.Trim();
                    Mac_Obj.Machine = Machine.Trim();
                    Mac_Obj.Param = Machine + "_" + analyte.Trim();
                    Mac_Obj.Suffix = "";
                    Mac_Obj.Reading = result.Trim();
                    Mac_Obj.AddRecord();


                    if (analyte == "IBCT") ibct = result.Trim();
                    if (analyte == "IRON") iron = result.Trim();
                    // A BUN result is stored a second time, under the Machine_BUNOFUREA1 parameter
                    // with the same reading.
                    if (analyte == "BUN")
                    {
                        Mac_Obj.LabNo = labNo.Trim();
                        Mac_Obj.Machine = Machine.Trim();
                        Mac_Obj.Suffix = "";
                        Mac_Obj.Param = Machine + "_BUNOFUREA1";
                        Mac_Obj.Reading = result.Trim();
                        Mac_Obj.AddRecord();
                    }
                    if (ibct != "" && iron != "")
                    {
                        ibct = "";
                        iron = "";
                    }

                }
            }

            // An exception inside the loop skips this write, so a frame is either stored in full
            // or not at all.
            if (Mac_Obj.dtRecord.Rows.Count > 0)
            {
                Mac_Obj.Insert();
            }
        }
        catch (Exception txtEx)
        {
            new DataLog(){strPrefix="_Exception"}.GeneralLog(msg);
            GlobalData.DisplayDataReading(txtEx.Message.ToString());
        }
    }
    /// <summary>
    /// Sends the single byte 06 as the acknowledgment.
    /// </summary>
    private void SendACK()
    {
        byte[] buf1 = Util.HexStringToByteArray("06");
        port.Write(buf1, 0, buf1.Length);
    }

}
