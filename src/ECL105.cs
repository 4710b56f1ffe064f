/*
 * Reads bytes from the shared serial port, shows and acknowledges each chunk, and gathers the hex
 * text in msg until a transfer runs from 05 to 04. Insert converts the transfer to text lines
 * split on LF and reads records separated by '|'. An O record sets the lab number, and each R
 * record with a non-empty value becomes a reading for that lab number. All rows are written
 * together after parsing. load must run before data arrives.
 */
using System;
using System.Data;
using System.IO.Ports;
using MySql.Data.MySqlClient;
using System.Resources;
using Image = System.Drawing.Image;
public class ECL105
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
            // Any buffer not starting with 05 is discarded, including bytes that come before a
            // transfer.
            if (!msg.StartsWith("05"))
            {
                msg = "";
            }
            if ((msg.StartsWith("05") && msg.EndsWith("04")))
            {
                Insert(msg);
            }
        }
        catch (Exception ex)
        {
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
            // Only the 05 and 04 markers are removed. Frame bytes inside the text remain and are
            // handled by the field tests below.
            Data = Data.Replace("05", "").Replace("04", "");
            Data = Util.HexString2Ascii(Data.Trim());
            string[] strArr1 = Data.Split('\n');

            string LabNo = "";
            string strParam = "";
            string strParam1 = "";
            Mac_Observation objMacObservation = new Mac_Observation();
            // The piece after the last LF is not parsed.
            for (int i = 0; i < strArr1.Length - 1; i++)
            {
                // Testing that field 0 ends with "O" accepts a prefix before it. Example: STX
                // "2O|1|S1" has field 0 STX "2O", so the lab number is "S1".
                if (strArr1[i].Contains("O|") && strArr1[i].Split('|')[0].EndsWith("O"))
                {
                    LabNo = strArr1[i].Split('|')[2].Trim();
                }
                else if (strArr1[i].Contains("R|"))
                {
                    // Example: "R|1|^^^GLU|5.5" gives the parameter "1_GLU" and the reading "5.5",
                    // with carets removed from both.
                    strParam = strArr1[i].Split('|')[1].ToString().Trim().Replace("^", "").Trim() + "_" + strArr1[i].Split('|')[2].ToString().Trim().Replace("^", "").Trim();
                    strParam1 = strArr1[i].Split('|')[3].ToString().Trim().Replace("^", "").Trim();
                    // Result records with an empty value are skipped.
                    if (strParam1 != "")
                    {
                        objMacObservation.LabNo = LabNo;
                        objMacObservation.Machine = Machine;
                        objMacObservation.Param = Machine + "_" + strParam;
                        objMacObservation.Suffix = "";
                        objMacObservation.Reading = strParam1;
                        objMacObservation.AddRecord();
                    }
                }
            }
            if (objMacObservation.dtRecord.Rows.Count > 0)
            {
                objMacObservation.Insert();
            }
        }
        catch (Exception ax)
        {
            DataLog obj = new DataLog();
            obj.strPrefix = "Exception";
            obj.GeneralLog(ax.Message);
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
