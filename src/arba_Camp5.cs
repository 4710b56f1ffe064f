/*
 * Collects single-line records from an instrument on the shared serial port and, instead of saving
 * them, opens a mapping window with the parsed row. port_DataReceived keeps hex text that begins
 * with a 30 or 31 byte. It passes that text to Insert when it ends in 0A 0D, or, for a 31 record,
 * when the chunk just read contained FF. Insert pulls the sample ID, assay and result from
 * space-separated fields and builds one Mac_Observation row. load must run first to set DTR, open
 * the port and subscribe the handler.
 */
using System;
using System.Data;
using System.IO.Ports;
public class Arba_Camp5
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
            // FF bytes are removed from the buffer; the "31 ... FF" branch looks for one in what
            // was just read.
            msg = msg.Trim().Replace("FF", "");
            // Leading byte pairs that cannot begin a record are dropped so the buffer resynchronises.
            while (msg.Length > 0 && !msg.StartsWith("30") && !msg.StartsWith("31"))
            {
                // Each pass removes one leading pair and its space, and text with no space left
                // becomes empty; for 41 30 ..., the 41 is dropped and the loop stops at 30.
                int sp = msg.IndexOf(' ');
                msg = sp < 0 ? "" : msg.Substring(sp + 1);
            }


            // Both start bytes share the CR LF end test, and the last branch lets a 31 record
            // finish on an FF chunk even without 0A 0D.
            if ((msg.StartsWith("30")) && (msg.EndsWith("0A 0D")))
            {
                Insert(msg);
                msg = "";
            }
            else if ((msg.StartsWith("31")) && (msg.EndsWith("0A 0D")))
            {
                Insert(msg);
                msg = "";
            }
            else if ((msg.StartsWith("31")) && (strData.Contains("FF")))
            {
                Insert(msg);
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
            // The 0D and 0A pairs are removed before conversion, so arrdata[0] holds the whole
            // record.
            Data = Data.Replace("0D", "").Replace("0A", "").Trim();
            Data = Util.HexString2Ascii(Data.Trim());
            string[] arrdata = Data.Split('\n');
            string strSampleID = "";
            string strResult = "";
            string strAssayNo = "";

            Mac_Observation objObservation = new Mac_Observation();
            // Field 0, with ci and NUL characters removed, is the sample ID; field 2, without rn,
            // is the assay number.
            strSampleID = arrdata[0].Split(' ')[0].Replace("ci", "").Replace("\0", "").Trim();
            strAssayNo = arrdata[0].Split(' ')[2].Replace("rn", "").Trim();
            // The result is field 4 with its qn tag and unit text removed; if that leaves nothing,
            // fields 5 and then 6 are tried.
            strResult = arrdata[0].Split(' ')[4].Replace("qn", "").Replace("uUI/ml", "").Replace("3 IS", "").Trim().
                Replace("ng/ml", "").Trim().Replace("ug/dl","").Trim().Replace("pmol/l", "").Replace("pg/ml","").Replace("kUI/l","").Replace("u/ml","")
                .Replace("muI/ml","").Trim();
            if (strResult == "") strResult = arrdata[0].Split(' ')[5].Replace("qn", "").Replace("uUI/ml", "").Replace("3 IS", "").Trim().Replace("ng/ml", "").
                Trim().Replace("ug/dl", "").Trim().Replace("pmol/l", "").Replace("pg/ml", "").Replace("kUI/l", "").Replace("u/ml", "").Replace("muI/ml", "").Trim();
            if (strResult == "") strResult = arrdata[0].Split(' ')[6].Replace("qn", "").Replace("uUI/ml", "").Replace("3 IS", "").Trim().Replace("ng/ml", "").
                Trim().Replace("ug/dl", "").Trim().Replace("pmol/l", "").Replace("pg/ml", "").Replace("kUI/l", "").Replace("u/ml", "").Replace("muI/ml", "").Trim();
            objObservation.LabNo = strSampleID;
            objObservation.Machine = Machine;
            objObservation.Param = Machine + "_" + strAssayNo;
            objObservation.Suffix = "";
            objObservation.Reading = strResult;
            objObservation.AddRecord();

            if (objObservation.dtRecord.Rows.Count > 0)
            {

                // DataReceived runs on a worker thread, so the window is created through Invoke
                // and given its own copy of the table; objObservation.Insert is not called here.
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
