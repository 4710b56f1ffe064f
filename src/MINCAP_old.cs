/*
 * Reads result frames from an analyser on the shared serial port and stores one HbA1c reading per
 * record. Every received chunk is acknowledged at once. load opens the port and subscribes
 * port_DataReceived, which appends each chunk as hex text to msg until the buffer starts with 02
 * and ends with 04. Insert then parses that text and clears msg, so the next frame starts from an
 * empty buffer. Readings go through the shared objMac, which AddRecord fills and Insert writes
 * out.
 */
using System;
using System.Data;
using Newtonsoft.Json;
using System.IO.Ports;
using System.Text.RegularExpressions;

public class MINCAP_old
{
    #region DeviceConnection
    private SerialPort port = new SerialPort();
    private DataTable dtRef = null;
    private DataTable dt = new DataTable();
    private string msg = "";
    private string Machine = "";

    double[] points = new double[250];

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
                // Reads only the bytes available right now; a frame usually spans several events,
                // so the hex text is gathered in msg instead of being parsed per chunk.
                int numBytesRead = port.BytesToRead;
                Byte[] recievedData = new Byte[numBytesRead];

                port.Read(recievedData, 0, numBytesRead);
                string devicedata = Util.ByteArrayToHexString(recievedData).Trim();
                GlobalData.DisplayData(devicedata);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(devicedata));
                SendACK();
                msg = msg.Trim() + " " + devicedata.Trim();
                msg = msg.Trim();

                // Text that does not open with 02 is dropped, so stray bytes before a frame start
                // never reach Insert.
                if (!msg.StartsWith("02"))
                {
                    msg = "";
                }
                if (msg.StartsWith("02") && msg.EndsWith("04"))
                {
                    Insert(msg);
                }
            }
        }
        catch (Exception Ex)
        {
            new DataLog { strPrefix = "Exception" }.GeneralLog(Ex.Message);
        }
    }

    public void Insert(string Data)
    {
        msg = "";
        try
        {
            // Each piece between 03 markers is one record; a piece of 50 ASCII characters or fewer
            // is skipped.
            string[] arrj = Regex.Split(Data, "03");
            Data = "";

            Mac_Observation objMacLocal = new Mac_Observation();
            objMacLocal.Machine = Machine;

            for (int i = 0; i < arrj.Length; i++)
            {
                Data = arrj[i].Replace("02", "").Trim();
                Data = Util.HexString2Ascii(Data);

                if (Data.Length > 50)
                {
                    string LabNo = Data.Substring(5, 10).Trim();

                    objMac.Machine = Machine;
                    string assayno = "HBA1C";
                    // The reading is characters 365 to 370 with leading zeros removed, e.g.
                    // "005.6" becomes "5.6". A record longer than 50 but shorter than 371
                    // characters throws here; the catch then writes any rows objMac still holds
                    // and logs the error.
                    string Reading = Data.Substring(365, 6).Trim().TrimStart(new Char[] { '0' });

                    objMac.LabNo = LabNo;
                    objMac.Param = Machine + "_" + assayno;
                    objMac.dtentry = DateTime.Now.ToString("yyyyMMddHHmmss");
                    objMac.Reading = Reading;
                    objMac.AddRecord();
                    if (objMac.dtRecord.Rows.Count > 0)
                    {
                        objMac.Insert();
                    }
                }


            }
            return;
        }
        catch (Exception Ex)
        {
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
            DataLog dlExcep = new DataLog();
            dlExcep.GeneralLog(Ex.Message);
        }
    }

    private void SendACK()
    {
        Byte[] value = Util.HexStringToByteArray("06");

        port.Write(value, 0, value.Length);
    }
    #endregion
}
