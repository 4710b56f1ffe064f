/*
 * Reads comma-separated result lines from the shared serial port, acknowledges each chunk and
 * stores one reading per message. load turns on DTR through GlobalData and then opens the port and
 * attaches the handler. The handler gathers hex text in msg until it starts with 30 and ends with
 * 0D 0A, then calls Insert.
 */
using System;
using System.IO.Ports;
using System.Data;

public class Star_Fax_3300
{
    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    string msg = "";
    string Machine = "";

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
            if (!port.IsOpen)
                return;

            int BytesToReadCount = port.BytesToRead;
            byte[] bytes = new byte[BytesToReadCount];
            port.Read(bytes, 0, BytesToReadCount);

            String strData = Util.ByteArrayToHexString(bytes).Trim();
            GlobalData.DisplayData(strData);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(strData));
            SendACK();
            msg = msg.Trim() + " " + strData.Trim();
            msg = msg.Trim();

            if (msg.StartsWith("30") && msg.EndsWith("0D 0A"))
            {
                Insert(msg);
                msg = "";
            }
        }
        catch (Exception ex)
        {
            DataLog dlExpLog = new DataLog();
            dlExpLog.strPrefix = "Exception";
            dlExpLog.GeneralLog(ex.Message);
        }
    }

    public void Insert(string Data)
    {
        msg = "";
        try
        {
            // Only the text before the first carriage return is used, because the carriage-return
            // split replaces the newline split. Fields 7, 8 and 5 give the lab number, the test
            // code and the reading; fewer than nine fields throws, which is logged and stores
            // nothing.
            Data = Util.HexString2Ascii(Data.Trim());
            string[] strReader = Data.Split('\n');
            strReader = Data.Split('\r');
            string lblNo = "";
            string Reading = "";
            string TestCode = "";
            Mac_Observation objObservation = new Mac_Observation();

            lblNo = strReader[0].Split(',')[7].Trim();
            // Removes numbered prefixes such as 12) from the code. Two-digit forms go before
            // one-digit ones, so 12) is not cut down to 1 by removing 2); for example, 12)ABC
            // becomes ABC.
            TestCode = strReader[0].Split(',')[8].Replace("10)", "").Replace("12)", "").Replace("14)", "").Replace("16)", "").Replace("18)", "").Replace("20)", "").Replace("22)", "").Replace("24)", "").Replace("26)", "").Replace("28)", "").Replace("30)", "").Replace("32)", "").Replace("34)", "").Replace("36)", "").Replace("11)", "").Replace("13)", "").Replace("15)", "").Replace("17)", "").Replace("19)", "").Replace("21)", "").Replace("23)", "").Replace("25)", "").Replace("27)", "").Replace("29)", "").Replace("31)", "").Replace("33)", "").Replace("35)", "").Replace("2)", "").Replace("4)", "").Replace("6)", "").Replace("8)", "").Replace("3)", "").Replace("5)", "").Replace("7)", "").Replace("9)", "").Trim();
            // Unit and label text is stripped, so "2.5 ng/ml" becomes "2.5". A record is added
            // even when the reading ends up empty.
            Reading = strReader[0].Split(',')[5].Replace("qn", "").Replace("uUI/ml", "").Replace("3 IS", "").Trim().Replace("ng/ml", "").Trim().Replace("ug/dl", "").Trim().Replace("pmol/l", "").Trim();
            objObservation.Machine = Machine;
            objObservation.LabNo = lblNo;
            objObservation.Param = Machine + "_" + TestCode;
            objObservation.Reading = Reading;
            objObservation.AddRecord();

            if (objObservation.dtRecord.Rows.Count > 0)
            {
                objObservation.Insert();
            }
        }

        catch (Exception ex)
        {
            DataLog dExp = new DataLog();
            dExp.GeneralLog(ex.Message);
        }
    }

    private void SendACK()
    {
        Byte[] sendBytes = Util.HexStringToByteArray("06");
        port.Write(sendBytes, 0, sendBytes.Length);
    }
}
