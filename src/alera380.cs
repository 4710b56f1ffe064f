/*
 * Receives report-style results over the shared serial port and stores them as observations. load
 * opens the port and subscribes port_DataReceived, which acknowledges each chunk with byte 06,
 * appends its hex text to msg, and calls Insert once the buffer starts with byte 01 and ends with
 * byte 04. Insert takes the lab number from a 'Patient ID:' line and reads results in fixed
 * columns from the line starting with WBC onward.
 */
using System;
using System.Web;
using System.Data.SqlClient;

using System.IO.Ports;
using System.Data.OleDb;

using System.Xml.XPath;
using System.Xml.Xsl;


using System.Windows.Forms;


using System.IO.Ports;
using System.Timers;




/// <summary>
/// Summary description for alera380
/// </summary>
public class alera380
{
    SerialPort port = new SerialPort();

    String msg = "";
    String Machine = "";
    #region Connection

    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);


    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen)
            return;
        int bytes = port.BytesToRead;
        byte[] comBuffer = new byte[bytes];
        port.Read(comBuffer, 0, bytes);
        string hex = Util.ByteArrayToHexString(comBuffer).Trim();
        GlobalData.DisplayData(hex);

        GlobalData.DisplayDataReading(Util.HexString2Ascii(hex));
        SendACK();
        msg = msg.Trim() + " " + hex.Trim();
        msg = msg.Trim();

        // A buffer not starting with 01 is dropped. Example: '01 50' then '41 04' form '01 50 41
        // 04', which is complete.
        if (!msg.StartsWith("01"))
            msg = "";


        if (msg.StartsWith("01") && msg.EndsWith("04"))
        {
            Insert(msg);
        }



    }
    #endregion


    public void Insert(string Data)
    {
        msg = "";
        try
        {
            // Each 02 and 09 token is removed from the hex text before conversion to ASCII.
            Data = Data.Replace("02", "").Replace("09", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] Datas = Data.Split('\n');
            string _LabNo = "";
            string TestCode = "";
            string Result = "";
            #region alera380


            Mac_Observation objMac = new Mac_Observation();

            for (int i = 0; i < Datas.Length; i++)
            {
                // The lab number has to come from a line above the WBC line; results read while it
                // is still empty are not added.
                if (Datas[i].Contains("Patient ID:"))
                {
                    _LabNo = Datas[i].Replace("Patient ID:", "").Trim();
                }
                if (Datas[i].StartsWith("WBC"))
                {

                    // Each line from the WBC line up to index 42 of the whole split is read as a
                    // result. A line shorter than the columns read throws, which ends the parse
                    // with nothing saved.
                    for (int j = i; j < 43; j++)
                    {

                        // The test code is the first four characters without '+' or '-'. A
                        // four-character code takes its reading from columns 5 to 8, a shorter one
                        // from columns 4 to 7. Example: 'WBC  7.2 ' gives code 'WBC' and reading
                        // '7.2'.
                        TestCode = Datas[j].Substring(0, 4).Replace("+", "").Replace("-", "").Trim();

                        if (TestCode.Length > 3)
                        {
                            Result = Datas[j].Substring(5, 4).Trim();
                        }
                        else
                        {
                            Result = Datas[j].Substring(4, 4).Trim();
                        }
                        objMac.LabNo = _LabNo;
                        objMac.Machine = Machine;
                        objMac.Param = Machine + "_" + TestCode;
                        objMac.Suffix = "";
                        objMac.Reading = Result;

                        // A record is added only when both the lab number and the reading are
                        // non-empty.
                        if (_LabNo != "")
                        {
                            if (objMac.Reading != "")
                                objMac.AddRecord();
                        }
                    }

                }

            }
            if (objMac.dtRecord.Rows.Count > 0)
                objMac.Insert();
            #endregion
        }
        catch (Exception ex)
        {
            // Errors are logged without a prefix.
            DataLog objLog = new DataLog();
            objLog.GeneralLog(ex.Message);
        }

    }
    public void MYTAS(string Data)
    {

    }
    /// <summary>
    /// Writes the single byte 06 to the port.
    /// </summary>
    private void SendACK()
    {
        byte[] buffer = Util.HexStringToByteArray("06");
        port.Write(buffer, 0, buffer.Length);
    }
}
