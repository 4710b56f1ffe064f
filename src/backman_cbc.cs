using System;
using System.Text;
using System.Net.Sockets;
using System.IO.Ports;
using System.Data;


public class backman_cbc
{
    #region Package Arrangement
    public string RacNo;
    public int Prefix;
    public string Pos;
    #endregion

    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    string sendData = "";
    bool isTransfer = false;
    int startIndex = 0;

    #region StartUp Events

    public void load()
    {
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        Machine = Util.getApp("Machine");
    }

    #endregion

    #region Serial Port Events

    string _RequestCode = "";

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int bytes = port.BytesToRead;
            byte[] k = new byte[bytes];
            port.Read(k, 0, bytes);
            string readBuffer = Util.ByteArrayToHexString(k).Trim();
            DataLog dl = new DataLog();

            dl.GeneralLog(readBuffer);
            GlobalData.DisplayData(readBuffer);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(readBuffer));

            msg = msg.Trim() + " " + readBuffer.Trim();

            msg = msg.Trim();

            // When a transfer is marked and the chunk is exactly an ACK, the first such ACK sends
            // sendData once as a single STX to ETX frame with checksum and CR LF. Setting
            // startIndex keeps it from being sent again.
            if (isTransfer && readBuffer == "06")
            {
                DataLog dl1 = new DataLog();
                dl1.strPrefix = "1234";
                if (startIndex == 0)
                {
                    String frame = (char)(2) + sendData + (char)(3) + Util.computeCheckSum(sendData) + "\r\n";
                    dl1.GeneralLog(frame);
                    startIndex = 1;

                    byte[] buffer = Encoding.ASCII.GetBytes(frame);
                    port.Write(buffer, 0, buffer.Length);
                    return;
                }
            }
            // Text that did not open with SOH is dropped, so a report is only collected from its
            // start.
            if (!msg.StartsWith("01"))
            {
                msg = "";
            }

            if (msg.StartsWith("01") && msg.EndsWith("04"))
            {
                // msg is cleared before Insert runs, so the next chunk starts a new report.
                string strMsg = msg;
                msg = "";
                Insert(strMsg);
            }
        }
    }

    #endregion

    #region Record Insert

    public void Insert(string Data)
    {
        DataLog dl = new DataLog();

        
        Mac_Observation objObs = new Mac_Observation();
        Machine = Util.getApp("Machine");
        try
        {
            dl.strPrefix = "IN";
            dl.GeneralLog(Data.ToString());

            // ENQ and EOT pairs are removed before the ASCII conversion, and double quotes are
            // stripped after it.
            Data = Data.Replace("05", "").Replace("04", "");

            Data = Util.HexString2Ascii(Data);


            Data = Data.Replace("\"", "");
            string[] LineData = Data.Split('\r');
            // The lab number is the ten characters after the first two of the 46th line. For
            // example, XX1234567890 gives 1234567890. A shorter report throws, and the catch only
            // logs it.
            string LabNo = LineData[45].Substring(2, 10).Trim();
            int inx = 1;
            if (LabNo != "")
            {
                objObs.LabNo = LabNo;
                objObs.Machine = Machine;

                // Lines 3 to 22 each hold a value in characters 3 to 7. Parameters are numbered by
                // line, so if line 4 is blank, line 5 is still stored as _3.
                for (int i = 2; i < 22; i++)
                {
                    // Each value is five characters starting at the third, with lowercase l
                    // removed. For example, AB12.3l gives 12.3. It is then rounded to two
                    // decimals.
                    string result = LineData[i].Substring(2, 5).Replace("l", "").Trim();
                    if (result != "")
                    {
                        objObs.Reading = Util.GetString(Math.Round(Util.GetDouble(result), 2));
                      
                        objObs.Param = Machine + "_"+inx.ToString();
                        objObs.AddRecord();
                    }
                    inx++;

                }
            }

            // All values of the report are written in one Insert call.
            if (objObs.dtRecord.Rows.Count > 0)
            {
                objObs.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog dl1 = new DataLog();
            dl1.strPrefix = "Exception";
            dl1.GeneralLog(ex.Message);
        }

    }

    #endregion

}
