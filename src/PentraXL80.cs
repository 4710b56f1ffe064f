/*
 * Handles the receive side of a serial link. The instrument opens with ENQ (05), sends frames that
 * start with STX (02) and end with CR LF, and closes with EOT (04). port_DataReceived acknowledges
 * the ENQ and each complete frame, adds them to MsgData, and passes MsgData to Insert once it runs
 * from 05 to 04. Insert strips each frame's envelope, joins the record text back together, and
 * turns the O| and R| records into Mac_Observation rows. msg holds the chunks of the current
 * frame, and MsgData holds the whole session.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;

public class PentraXL80
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    public string RacNo;
    public string Pos;
    string MsgData = "";

    /// <summary>
    /// Trace log of both directions; SendACK also writes its replies here.
    /// </summary>
    DataLog dlMsgLog = new DataLog();

    public DataLog DlMsgLog
    {
        get { return dlMsgLog; }
        set { dlMsgLog = value; }
    }
    
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        GlobalData.DtrEnable = true;
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;
        int n = port.BytesToRead;
        byte[] buf = new byte[n];
        port.Read(buf, 0, n);
        string s = Util.ByteArrayToHexString(buf).Trim();
        msg = msg.Trim() + " " + s.Trim();
        msg = msg.Trim();


        GlobalData.DisplayData(s);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(s));

        DlMsgLog.GeneralLog(DateTime.Now + " " + "PentraXL80:".PadLeft(15, ' ') + Util.HexString2Ascii(s));

        // A chunk that is exactly ENQ opens a session; it is added to the session buffer and
        // acknowledged.
        if (s == "05")
        {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
        {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("04"))
        {

            MsgData = MsgData + " " + msg;
            msg = "";
        }
        else if (msg.Contains("06"))
        {
            msg = "";
            MsgData = "";
        }
       
        MsgData = MsgData.Trim();
        // A session buffer that does not begin with ENQ is cleared, so frames received without a
        // preceding ENQ are dropped.
        if (!MsgData.StartsWith("05"))
        {
            MsgData = "";
            msg = "";
        }
        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
        {

            DataLog dd = new DataLog();
            Insert(MsgData);
            msg = "";
        }
    }


    public void Insert(string Data)
    {

        try
        {
            MsgData = "";
            msg = "";
            // Session markers are removed before the hex is decoded; the STX and the trailer of
            // each frame are removed by position below.
            Data = Data.Replace("05", "").Replace("04", "").Trim();

            Data = Util.HexString2Ascii(Data);

            string[] arrResult = Regex.Split(Data, "\r\n");



            Data = "";

            // Each frame loses its first two and last three characters, so STX 1 R|… ETX A B
            // becomes R|…. The last piece, after the final CR LF, is skipped.
            for (int i = 0; i < arrResult.Length - 1; i++)
            {
                Data = Data + arrResult[i].Substring(2, arrResult[i].Length - 5);
            }

            // The joined text is split on CR into records.
            arrResult = Data.Split('\r');

            string BarcodeNo = "", Value = "", Param = "";

            Mac_Observation objObs = new Mac_Observation();



            for (int i = 0; i < arrResult.Length; i++)
            {


                if ((arrResult[i]).StartsWith("O|"))
                {
                    // The barcode is field 2, cut at the first ^ when one is present. It applies
                    // to every following R| record until the next O|.
                    BarcodeNo = arrResult[i].Split('|')[2].Trim();
                    if (BarcodeNo.Contains("^"))
                        BarcodeNo = arrResult[i].Split('|')[2].Split('^')[0].Trim();
                    DataLog dd = new DataLog();
                    dd.strPrefix = "BarcodeDetails";
                    dd.GeneralLog(DateTime.Now + " =>  " + BarcodeNo);
                }
                else if ((arrResult[i]).StartsWith("R|"))
                {
                    string TrRes = "";
                    try
                    {
                        // Field 12 of the result record is used as the entry time. A blank or
                        // missing field falls back to the current time as yyyyMMddHHmmss.
                        TrRes = (arrResult[i]).Split('|')[12].Trim();

                        if (string.IsNullOrEmpty(TrRes))
                            TrRes = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    catch (Exception eee) { GlobalData.DisplayData(eee.Message);   TrRes = DateTime.Now.ToString("yyyyMMddHHmmss"); }
                    objObs.dtentry = TrRes;

                    // The parameter is the fourth ^-part of field 2 and the value is field 3.
                    Param = (arrResult[i]).Split('|')[2].Split('^')[3].Trim();
                    Value = (arrResult[i]).Split('|')[3].Trim();


                    objObs.LabNo = BarcodeNo;

                    objObs.Machine = Machine;
                    objObs.Param = Machine + "_" + Param;
                    objObs.Suffix = "";
                    objObs.Reading = Value;


                    objObs.AddRecord();
                }
            }
            if (objObs.dtRecord.Rows.Count > 0)
            {
                objObs.Insert();

            }
        }
        catch (Exception eee) {
            DataLog dd = new DataLog();
            dd.strPrefix = "Error";
            dd.GeneralLog(eee.GetBaseException().ToString()); }

    }

    void SendACK()
    {
        DlMsgLog.GeneralLog(DateTime.Now + " " + "Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] array = Util.HexStringToByteArray("06");
        port.Write(array, 0, array.Length);
    }
}
