/*
 * Runs a serial-line conversation: bytes on the shared port are gathered as hex text until a frame
 * from hex 02 to hex 03 is complete. The frame is acknowledged with byte 06, and its ASCII form is
 * dispatched on the character after the start byte. 'R' frames are answered and stored through
 * Insert, which parses each frame into Mac_Observation rows. 'I' frames are answered with an order
 * list built by getOrderString from a stored procedure. Replies are framed as start byte, body,
 * Util.computeCheckSum of the body and end byte, and msg holds the partial frame between events.
 */
using DataServer;
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.Ports;
using System.Data;
using MySql.Data.MySqlClient;

public class Dimensionexl200 {
    SerialPort port = new SerialPort();
    string msg = "", Machine = "";
    Mac_Observation objMac = new Mac_Observation();
    string RequestCode = "";

    /// <summary>
    /// Must run before data arrives: it reads the Machine name used in every stored parameter,
    /// opens GlobalData's port and attaches the handler to it.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();

        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
                       if (port.IsOpen)
            {
              
                int bytes = port.BytesToRead;

                byte[] buffer = new byte[bytes];
                port.Read(buffer, 0, bytes);

                // Each chunk is appended as hex text with a space separator, so a frame split over
                // several events is rebuilt in msg.
                string recievedData = Util.ByteArrayToHexString(buffer).Trim();
                msg = msg.Trim() + " " + recievedData.Trim();
                msg = msg.Trim();
                // Accumulated text that does not begin with hex 02 is discarded, so a chunk that
                // arrives after a lost start byte is dropped rather than kept.
                if (!msg.StartsWith("02"))
                {
                    msg = "";
                }

                if (msg.StartsWith("02") && msg.EndsWith("03"))
                {
                    GlobalData.DisplayData(msg);
                    SendACK();

                   // Hex 1C (character 28) becomes 0A before conversion, so fields come out
                   // newline-separated; a converted frame shorter than two characters throws in
                   // the checks below and lands in the catch.
                   String returnData = Util.HexString2Ascii(msg.Replace("1C", "0A"));
                    GlobalData.DisplayDataReading(returnData);

                    // Default reply body, sent unchanged by the 'P' branch.
                    String strAck = "N" + (Convert.ToChar(28)).ToString();

                    if (returnData.Substring(1, 1) == "M")
                    {
                        String strTopEject = "1";


                        if (returnData.Substring(2, 1) == "R")
                        {
                            strTopEject = "-1";
                        }
                    }
                    else if (returnData.Substring(1, 1) == "P")
                    {

                        strAck = (Convert.ToChar(2)).ToString() + strAck + Util.computeCheckSum(strAck) + (Convert.ToChar(3)).ToString();
                        byte[] data = System.Text.Encoding.ASCII.GetBytes(strAck);
                        port.Write(data, 0, data.Length);
                        GlobalData.DisplayDataReading(strAck);



                    }
                    else if (returnData.Substring(1, 1) == "R")
                    {

                        // 'R' and 'C' frames get this same reply body; only 'R' frames are stored.
                        strAck = "M" + (Convert.ToChar(28)).ToString() + "A" + (Convert.ToChar(28)).ToString() + (Convert.ToChar(28)).ToString();

                        strAck = (Convert.ToChar(2)).ToString() + strAck + Util.computeCheckSum(strAck) + (Convert.ToChar(3)).ToString();
                        byte[] data = System.Text.Encoding.ASCII.GetBytes(strAck);
                        port.Write(data, 0, data.Length);
                        GlobalData.DisplayDataReading(strAck);
                        // Insert receives the hex text, not the converted string, and clears msg
                        // itself.
                        Insert(msg);
                        msg = "";
                    }
                    else if (returnData.Substring(1, 1) == "C")
                    {

                        strAck = "M" + (Convert.ToChar(28)).ToString() + "A" + (Convert.ToChar(28)).ToString() + (Convert.ToChar(28)).ToString();

                        strAck = (Convert.ToChar(2)).ToString() + strAck + Util.computeCheckSum(strAck) + (Convert.ToChar(3)).ToString();
                        byte[] data = System.Text.Encoding.ASCII.GetBytes(strAck);
                        port.Write(data, 0, data.Length);
                        GlobalData.DisplayDataReading(strAck);

                    }
                    else if (returnData.Substring(1, 1) == "I")
                    {



                        // The second field of a query is the sample code. Its text after '-' is
                        // the config key for the assay count; a code without '-' uses the default count.
                        RequestCode = returnData.Split('\n')[1];
                        // Machine and the request code are escaped with MySqlHelper.EscapeString
                        // before being placed in the CALL text.
                        strAck = getOrderString(Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine) + "','" + MySqlHelper.EscapeString(RequestCode) + "','') "), RequestCode);

                        strAck = (Convert.ToChar(2)).ToString() + strAck + Util.computeCheckSum(strAck) + (Convert.ToChar(3)).ToString();
                        byte[] data = System.Text.Encoding.ASCII.GetBytes(strAck);
                        port.Write(data, 0, data.Length);
                        GlobalData.DisplayDataReading(strAck);

                    }

                    // Every complete frame is cleared here, including types with no branch, so the
                    // next frame starts fresh.
                    msg = "";


                }
            }
        }
        catch (Exception exe)
        {
            // An exception drops the partial frame as well as the one being handled.
            msg = "";
            GlobalData.DisplayDataReading(exe.Message);
        }
    }
    /// <summary>
    /// Sorts the array in place into ascending character order and returns the same array: for each
    /// position i it swaps with any earlier element larger than it. For example c, a, b becomes a,
    /// c, b at i = 1 and a, b, c at i = 2.
    /// </summary>
    public char[] bsortfunction(char[] letters)
    {
        char temp;
        for (int i = 0; i < letters.Length; i++)
        {
            for (int j = 0; j < i; j++)
            {
                if (letters[i] < letters[j])
                {
                    temp = letters[i];
                    letters[i] = letters[j];
                    letters[j] = temp;
                }
            }
        }
        return letters;
    }
    /// <summary>
    /// Builds the reply to an 'I' frame: with no order rows it is N and character 28; otherwise a D
    /// record carrying the request code, the assay count, the row count and each row's AssayNo,
    /// every field followed by character 28. Only the text between the first and second '-' is the
    /// config key, so code 12-X-Y with two rows sends the value of key X, then 2, then both assay
    /// numbers.
    /// </summary>
    private string getOrderString(DataTable dt, string reqCode)
    {
        string strassaycount = "";
        string[] codeParts = reqCode.Split('-');
        strassaycount = codeParts.Length > 1 ? Util.getApp(codeParts[1]) : null;
        if (strassaycount == null)
        {
            strassaycount = "1";
        }
        String strSend = "N" + (Convert.ToChar(28)).ToString();
        if (dt.Rows.Count > 0)
        {
            strSend = "D" + (Convert.ToChar(28)).ToString() + "0" + (Convert.ToChar(28)).ToString() + "0" + (Convert.ToChar(28)).ToString()
                + "A" + (Convert.ToChar(28)).ToString() + (Convert.ToChar(28)).ToString()
                + reqCode + (Convert.ToChar(28)).ToString()
                + strassaycount + (Convert.ToChar(28)).ToString()
                + (Convert.ToChar(28)).ToString() + "0" + (Convert.ToChar(28)).ToString()
                + "1" + (Convert.ToChar(28)).ToString() + "**" + (Convert.ToChar(28)).ToString()
                + "1" + (Convert.ToChar(28)).ToString()
                + dt.Rows.Count + (Convert.ToChar(28)).ToString();


            foreach (DataRow dr in dt.Rows)
            {
                strSend = strSend + dr["AssayNo"].ToString() + (Convert.ToChar(28)).ToString();
            }
        }

        return strSend;
    }

    /// <summary>
    /// Splits the hex text on 03 and treats each piece as one frame; the first empty piece, such as
    /// the one after the final 03, ends the method.
    /// </summary>
    public void Insert(string Data)
    {
        msg = "";
        string[] Data2 = Regex.Split(Data, "03");


        foreach (var item in Data2)
        {
            if (string.IsNullOrEmpty(item)) return;

            Data = item;
            msg = "";
            // A fresh Mac_Observation per piece, so the rows of one frame are inserted together
            // and never mixed with another frame's.
            Mac_Observation objMac = new Mac_Observation();
            try
            {


                Data = Data.Replace("1C", "0A");
                Data = Util.HexString2Ascii(Data.Trim());
                string[] Data3 = Data.Split((Convert.ToChar(10)));
                string LabNo = Data3[3];

                // Results sit in groups of four fields starting at field 11, name at i and value
                // at i + 1; the loop visits 11, 15, 19 and so on while i is below Length - 2, and
                // skips empty names and the text mg/dl.
                for (int i = 11; i < Data3.Length - 2; i += 4)
                {
                    if (Data3[i] != "" && Data3[i] != "mg/dl")
                    {
                        string TestName = Data3[i];
                        string Result = Data3[i + 1];

                        objMac.LabNo = LabNo;
                        objMac.Machine = Machine;
                        // Param joins machine and test name with '_', so machine M1 and test GLU
                        // give M1_GLU.
                        objMac.Param = Machine + "_" + TestName;
                        objMac.Suffix = "";
                        objMac.Reading = Result;
                        objMac.AddRecord();
                    }


                }


                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                }



            }
            catch (Exception ex)
            {
                // An error in one piece is shown and the loop moves on to the next piece.
                GlobalData.DisplayDataReading(ex.Message.ToString());


            }
        }

    }

    /// <summary>
    /// Writes the single byte decoded from hex 06.
    /// </summary>
    private void SendACK()
    {
        byte[] b = Util.HexStringToByteArray("06");
        port.Write(b, 0, b.Length);
    }
}
