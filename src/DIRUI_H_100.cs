/*
 * Reads raw bytes from the shared serial port, shows them as hex and as text, acknowledges every
 * chunk with 06, and builds up the hex text in msg until it holds a block that starts with 02 and
 * ends with 03. Insert turns that block back into text and parses the lines after an "ID:" line.
 * Each line becomes a parameter name and a reading, which go to the database through a
 * Mac_Observation. load must run first, because it opens the port and attaches the receive
 * handler.
 */
using System;
using System.Data;
using System.IO.Ports;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;
using System.Resources;
using Image = System.Drawing.Image;
public class DIRUI_H_100
{
    #region " Declaration "
    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    string msg = "";
    string Machine = "";
    Mac_Observation objMac = new Mac_Observation();
    #endregion " Declaration "
    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += port_DataReceived;
    }
    #region " Port Data Received "
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            if (port.IsOpen)
            {
                int Bytes = port.BytesToRead;
                byte[] comBuffer = new byte[Bytes];
                port.Read(comBuffer, 0, Bytes);
                string Data = Util.ByteArrayToHexString(comBuffer).Trim();

                GlobalData.DisplayData(Data);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(Data));
                // The acknowledgement goes out for every chunk, before anyone knows whether the
                // block is complete.
                SendACK();

                msg = msg.Trim() + " " + Data.Trim();
                msg = msg.Trim();
                // A buffer that doesn't begin with 02 is thrown away, so bytes that come before a
                // block start are dropped.
                if (!msg.StartsWith("02"))
                {
                    msg = "";
                }
                // Insert clears msg, so the next chunk starts a new block.
                if ((msg.StartsWith("02") && msg.EndsWith("03")))
                {
                    Insert(msg);
                }
            }
        }
        catch (Exception ex)
        {
        }
    }
    #endregion " Port Data Received "

    #region " Insert "
    public void Insert(string Data)
    {
        msg = "";
        try
        {
            objMac.Machine = Machine;
            
            // The control codes are removed as text from the hex string, before it is converted to
            // characters.
            Data = Data.Replace("05", "").Replace("04", "").Replace("03", "");
            Data = Util.HexString2Ascii(Data.Trim());
            string[] strArr1 = Data.Split('\n');

            string[] strArr;
            string LabNo = "";
            string strParam = "";
            Mac_Observation objMacObservation = new Mac_Observation();
            strArr = Regex.Split(Data, "\r\n");
            // The first line and the last two lines are never parsed. After an "ID:" line, i is
            // moved on by two and then the loop adds one more, so parsing resumes three lines
            // later.
            for (int i = 1; i < strArr.Length - 2; i++)
            {
                if (strArr[i].Contains("ID:"))
                {
                    LabNo = strArr[i].Replace("ID:", "").Trim();
                    objMac.LabNo = LabNo;
                    i = i + 2;
                }
                else if (i > 3)
                {
                    objMacObservation.LabNo = LabNo;
                    objMacObservation.Machine = Machine;
                    // strArr1 is split on '\n' and strArr on "\r\n". The same index points to the
                    // same line only while every line ends in CR LF.
                    objMacObservation.Param = Machine + "_" + strArr1[i].Substring(1, 3).Trim();
                    objMacObservation.Suffix = "";
                    // Example: the line "xGLU 5.5mmol/L" gives the name "GLU" from characters 1 to
                    // 3, and the first word after character 4 with its unit removed, "5.5".
                    strParam = strArr1[i].Substring(4).Trim().Split(' ')[0].Replace("mg/dl", "").Replace("umol/L", "").Replace("mmol/L", "").Replace("Ery/uL", "").Replace("g/L", "").Replace("Leu/uL", "").Trim();
                    if (strParam == "Neg") strParam = "Negative";
                    objMacObservation.Reading = strParam;
                    objMacObservation.AddRecord();
                }
            }
            if (objMacObservation.dtRecord.Rows.Count > 0)
            {
                objMacObservation.Insert();
            }
        }
        catch (Exception ax)
        {
            // msg was already cleared, so a block that fails to parse is not tried again.
            GlobalData.DisplayData("Result block not stored: " + ax.Message);
        }
    }
    #endregion " Insert "

    #region " Send ACK "
    private void SendACK()
    {
        byte[] temp = Util.HexStringToByteArray("06");
        port.Write(temp, 0, temp.Length);
    }
    #endregion " Send ACK "
}
