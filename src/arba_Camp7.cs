/*
 * Collects single-line records from an instrument on the shared serial port and shows the parsed
 * row in a mapping window rather than saving it. port_DataReceived gathers hex text, and once the
 * text ends in 0A 0D it passes it to Insert if it begins with a 31, 30 or 00 byte, or discards it
 * otherwise. Insert reads the sample ID, assay number and result from space-separated fields and
 * builds one Mac_Observation row. load must run first to set DTR, open the port and subscribe the
 * handler.
 */
using System;
using System.Data;
using System.IO.Ports;
public class Arba_Camp7
{
    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    string msg = "";
    string Machine = "";
    Mac_Observation objMac = new Mac_Observation();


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


            // There is no start check: text is kept across events until it ends in 0A 0D, and only
            // then is its first byte tested.
            if ((msg.StartsWith("31")) && (msg.EndsWith("0A 0D")))
            {
                Insert(msg);
                msg = "";
            }
            else if ((msg.StartsWith("30")) && (msg.EndsWith("0A 0D")))
            {
                Insert(msg);
                msg = "";
            }
            else if ((msg.StartsWith("00")) && (msg.EndsWith("0A 0D")))
            {
                Insert(msg);
                msg = "";
            }
            else if (msg.EndsWith("0A 0D"))
            {
                msg = "";
            }
        }
        catch (Exception Ex)
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "Exception";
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
            // Removing the 0D and 0A pairs before conversion leaves the record as one line in
            // arrdata[0].
            Data = Data.Replace("0D", "").Replace("0A", "").Trim();
            Data = Util.HexString2Ascii(Data.Trim());
            string[] arrdata = Data.Split('\n');
            string strSampleID = "";
            string strResult = "";
            string strAssayNo = "";

            Mac_Observation objObservation = new Mac_Observation();
            // Field 0 without ci is the sample ID; field 2 without rn is the assay number.
            strSampleID = arrdata[0].Split(' ')[0].Replace("ci", "").Trim();
            strAssayNo = arrdata[0].Split(' ')[2].Replace("rn", "").Trim();
            // Field 5 is read first here, and field 4 only when field 5 is empty once the qn tag
            // and unit text are removed.
            strResult = arrdata[0].Split(' ')[5].Replace("qn", "").Replace("uUI/ml", "").Replace("3 IS", "").
                Trim().Replace("ng/ml", "").Trim().Replace("ug/dl", "").Trim().Replace("pmol/l", "").Replace("pg/ml", "").Replace("kUI/l", "")
                .Replace("u/ml", "").Replace("muI/ml", "").Trim();
            if (strResult == "") strResult = arrdata[0].Split(' ')[4].Replace("qn", "").Replace("uUI/ml", "").Replace("3 IS", "").
                Trim().Replace("ng/ml", "").Trim().Replace("ug/dl", "").Trim().Replace("pmol/l", "").Replace("pg/ml", "").Replace("kUI/l", "").Replace("u/ml", "").Replace("muI/ml", "").Trim();

            objObservation.LabNo = strSampleID;
            objObservation.Machine = Machine;
            objObservation.Param = Machine + "_" + strAssayNo;
            objObservation.Suffix = "";
            objObservation.Reading = strResult;
            objObservation.AddRecord();

            if (objObservation.dtRecord.Rows.Count > 0)
            {

                // DataReceived runs on a worker thread, so the window is built through Invoke on
                // txtAsciiData's thread and given a copy of the table; objObservation.Insert is
                // not called.
                GlobalData.txtAsciiData.Invoke(new EventHandler(delegate
                {
                    DataServer.win_Map_Barcode StockDetail = new DataServer.win_Map_Barcode();
                    StockDetail.dtRecord = objObservation.dtRecord.Copy();
                    StockDetail.Show();
                }));
            }
        }
        catch (Exception Ex)
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "Exception";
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
