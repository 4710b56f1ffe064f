/*
 * Receives results over the shared serial port and stores at most one reading per frame. load
 * opens the port and subscribes port_DataReceived, which acknowledges every chunk with byte 06 and
 * appends its hex text to msg. The buffer goes to Insert once it starts with byte 02 and ends with
 * byte 03. Insert splits the ASCII text on spaces and reads the lab number and the value from
 * fixed positions.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Data;
using System.Text;
using System.Windows.Forms;

public class Alliphax
{
    #region Connection

    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";

    Mac_Observation objMac = new Mac_Observation();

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
                byte[] comBuffer = new byte[bytes];
                port.Read(comBuffer, 0, bytes);
                string hex = Util.ByteArrayToHexString(comBuffer).Trim();
                GlobalData.DisplayData(hex);

                GlobalData.DisplayDataReading(Util.HexString2Ascii(hex));
                SendACK();
                msg = msg.Trim() + " " + hex.Trim();
                msg = msg.Trim();

                // A lone '02' is kept as a frame start; any other buffer that does not begin with
                // the 02 token is dropped.
                if (!msg.StartsWith("02 ") && msg != "02")
                {
                    msg = "";
                }


                // Matching ' 03' with its space needs at least two tokens, so a buffer holding
                // only '02' never counts as complete.
                if (msg.StartsWith("02 ") && msg.EndsWith(" 03"))
                {
                    Insert(msg);

                }
            }
        }
        catch (Exception ex)
        {
            // Failures empty the buffer, so the next frame is built from scratch.
            new DataLog { strPrefix = "Exception" }.GeneralLog(ex.Message);
            msg = "";
        }

    }


    #endregion



    public void Insert(string Data)
    {
        msg = "";
        try
        {
            string LabNo1 = "";
            Data = Util.HexString2Ascii(Data.Trim());
            string[] Result1 = Data.Split(' ');
            // The parameter number stays 1, so every record is named Machine + '_1'.
            int count = 1;
            Mac_Observation objMac = new Mac_Observation();
            // Only text whose first space-separated token contains 'R' is parsed; the lab number
            // is that token from character 4 on.
            if (Result1[0].Contains("R"))
            {
                LabNo1 = Result1[0].Substring(4).Trim();

                if (LabNo1 != "")
                {

                    try
                    {
                        objMac.LabNo = LabNo1;
                        objMac.Machine = Machine;
                        objMac.Param = Machine + "_" + count.ToString();
                        // Characters 7 to 9 of token 7 hold the value; too few tokens or
                        // characters throw, the inner catch logs it, and no row is saved.
                        string TestValue = Result1[7].Substring(7, 3).Trim();

                        string Value = "";
                        if (TestValue != "")
                        {
                            // The value is rounded to one decimal, and a one-character result such
                            // as 5 is padded to '05'. An empty value is still added with an empty
                            // reading.
                            Value = Util.GetString(Math.Round(Util.GetDouble(TestValue), 1));
                            if (Value.Length < 2)
                            {
                                Value = "0" + Value;
                            }
                        }
                        objMac.Reading = Value;
                        objMac.Suffix = "";
                        objMac.AddRecord();
                    }
                    catch (Exception ex)
                    {
                        DataLog objLog = new DataLog { strPrefix = "Error" };
                        objLog.GeneralLog(ex.GetBaseException().ToString());
                    }

                }
            }
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }


        }
        catch (Exception ex)
        {
            // Failures in parsing or saving are logged under 'Error' with the base exception text.
            DataLog objLog = new DataLog();
            objLog.strPrefix = "Error";
            objLog.GeneralLog(ex.GetBaseException().ToString());
        }

    }
    private void SendACK()
    {
        byte[] buffer = Util.HexStringToByteArray("06");
        port.Write(buffer, 0, buffer.Length);
    }
}
