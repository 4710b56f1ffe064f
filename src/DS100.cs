/*
 * Reads bytes from the shared serial port, shows and acknowledges each chunk, and gathers the hex
 * text in msg until a block runs from 02 to 03. Insert converts the block to text lines and reads
 * a lab number from a "No." line. Each other line becomes a parameter name and a reading, which is
 * either TRACE, NEGATIVE or POSITIVE from its sign marks, or the line's remaining text. The rows
 * are written through one Mac_Observation after the whole block is parsed. load must run before
 * data arrives.
 */
using System;
using System.IO.Ports;
using MySql.Data.MySqlClient;
using System.Resources;
using Image = System.Drawing.Image;
public class DS100
{
    #region " Declaration "
    SerialPort port = new SerialPort();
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
            if (!port.IsOpen) return;
            int Bytes = port.BytesToRead;
            byte[] comBuffer = new byte[Bytes];
            port.Read(comBuffer, 0, Bytes);
            string Data = Util.ByteArrayToHexString(comBuffer).Trim();

            GlobalData.DisplayData(Data);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(Data));
            SendACK();

            msg = msg.Trim() + " " + Data.Trim();
            msg = msg.Trim();
            // Bytes received before a 02 start are discarded together with any partial buffer.
            if (!msg.StartsWith("02"))
            {
                msg = "";
            }
            if ((msg.StartsWith("02") && msg.EndsWith("03")))
            {
                Insert(msg);
            }

        }
        catch (Exception ex)
        {
            // Errors while reading are written to the general log and not shown on screen.
            DataLog obj = new DataLog();
            obj.strPrefix = "Exception";
            obj.GeneralLog(ex.Message);
        }
    }
    #endregion " Port Data Received "

    #region " Insert "
    public void Insert(string Data)
    {
        msg = "";
        try
        {
            // Here 02 is removed instead of 03, so the trailing 03 byte stays in the converted
            // text.
            Data = Data.Replace("05", "").Replace("04", "").Replace("02", "");
            Data = Util.HexString2Ascii(Data.Trim());
            string[] strArr1 = Data.Split('\n');

            string strLabNo = "";
            string strParam = "";
            string strReading = "";
            string strParam1 = "";
            Mac_Observation objMacObservation = new Mac_Observation();
            // Parsing skips the first two lines and the last two lines of the block.
            for (int i = 2; i < strArr1.Length - 2; i++)
            {
                if (strArr1[i].Contains("No."))
                {
                    // The lab number is the third word when splitting on single spaces. Runs of
                    // spaces create empty words, so the exact spacing changes which word this is.
                    strLabNo = strArr1[i].Split(' ')[2].Trim();
                }

                // WBC lines carry their name in the second word, and all other lines in the first.
                if (strArr1[i].Contains("WBC"))
                {
                    strParam1 = strArr1[i].Split(' ')[1].Trim();
                }
                else
                {
                    strParam1 = strArr1[i].Split(' ')[0].Trim();
                }

                // "+-" is tested first because such a line also contains both "-" and "+".
                // Example: "PRO +-" gives TRACE, not NEGATIVE.
                if (!string.IsNullOrEmpty(strParam1) && strArr1[i].Contains("+-"))
                {
                    strReading = "TRACE";
                }
                else if (!string.IsNullOrEmpty(strParam1) && strArr1[i].Contains("-"))
                {
                    strReading = "NEGATIVE";
                }
                else if (!string.IsNullOrEmpty(strParam1) && strArr1[i].Contains("+"))
                {
                    strReading = "POSITIVE";
                }
                else if (!string.IsNullOrEmpty(strParam1))
                {
                    // Every occurrence of the name is removed, and what is left of the line is the
                    // reading.
                    strReading = strArr1[i].Replace(strParam1, "").Trim();
                }

                objMacObservation.Machine = Machine;
                objMacObservation.LabNo = strLabNo;
                objMacObservation.Param = Machine + "_" + strParam1;
                objMacObservation.Reading = strReading;
                // strReading is not reset between lines, so a line without a name is skipped
                // rather than repeating the previous reading.
                if (!string.IsNullOrEmpty(strReading) && !string.IsNullOrEmpty(strParam1)) objMacObservation.AddRecord();
            }
            if (objMacObservation.dtRecord.Rows.Count > 0)
            {
                objMacObservation.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog obj = new DataLog();
            obj.strPrefix = "_Exception";
            obj.GeneralLog(ex.Message);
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
