/*
 * Reads records that start with a 2A byte from an instrument on the shared serial port and stores
 * the sample, assay and value from each. port_DataReceived gathers hex text and passes it to
 * Insert when it ends in 1C or grows past 25 characters. Insert splits the converted text on
 * spaces and adds one Mac_Observation row. load must run first to set DTR, open the port and
 * subscribe the handler.
 */
using System;
using System.IO.Ports;

public class Arba_5
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    Mac_Observation objMac = new Mac_Observation();
    /// <summary>
    /// Kept as a field, so the same instance receives the record from every message.
    /// </summary>
    Mac_Observation objObservation = new Mac_Observation();
    public void load()
    {
        #region Load
        Machine = Util.getApp("Machine");
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        #endregion
    }

    #region SerialData
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            if (!port.IsOpen) return;
            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);
            string strData = Util.ByteArrayToHexString(buffer).Trim();

            GlobalData.DisplayData(strData);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(strData));
            msg = msg.Trim() + " " + strData.Trim();
            msg = msg.Trim();
            // Text that does not begin with the 2A pair is dropped, so collection restarts at the
            // next record start.
            if (!msg.StartsWith("2A")) msg = "";
            if ((msg.StartsWith("2A")) && (msg.EndsWith("1C")))
            {
                Insert(msg);
                msg = "";
            }
            else if ((msg.StartsWith("2A")) && (msg.Length > 25))
            {
                Insert(msg);
                msg = "";

            }



        }
        catch (Exception Ex)
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "Exception1";
            dl.GeneralLog(Ex.Message);
        }
    }
    #endregion

    public void Insert(string Data)
    {
        #region Insert
        msg = "";
        try
        {

            Data = Util.HexString2Ascii(Data.Trim());
            string[] ArrData = Data.Split(new char[] { ' ' });
            string SampleNo = "";
            string Assay = "";
            string Value = "";

            DataLog dl = new DataLog();
            dl.strPrefix = "Index";

            // Because of the break, only i = 0 runs: tokens 0, 1 and 2 give the sample, assay and
            // value, and the Index log records token 0 only.
            for (int i = 0; i <= 3; i++)
            {
                dl.GeneralLog(i + "=>" + ArrData[i]);
                SampleNo = ArrData[i].Replace("*", "").Trim();
                Assay = ArrData[i + 1].Trim();
                Value = ArrData[i + 2].Trim();
                break;
            }
            // Asterisks and leading zeros are removed: a first token of *00123 gives LabNo 123.
            string strWorkNo = SampleNo.TrimStart(new char[] { '0' }).Replace("*", "");

            objObservation.LabNo = strWorkNo.TrimStart(new char[] { '0' });
            objObservation.Machine = Machine;
            objObservation.Param = Machine + "_" + Assay.Trim();
            objObservation.Suffix = "";
            objObservation.Reading = Value.Trim();
            objObservation.AddRecord();

            if (objObservation.dtRecord.Rows.Count > 0)
            {
                objObservation.Insert();
            }


        }
        catch (Exception Ex)
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "Exception2";
            dl.GeneralLog(Ex.Message);
        }
        #endregion
    }
    private void SendACK()
    {
        byte[] value = Util.HexStringToByteArray("06");
        port.Write(value, 0, value.Length);
    }

}
