/*
 * Gathers hex chunks from the shared serial port in msg until the buffer starts with the pair 05
 * and ends with 04, then parses that message in Insert. Each chunk is shown, logged as text and
 * answered with one 06 byte. Insert turns the message into text lines, tracks the current lab
 * number from order lines, adds one row per result line, and writes all rows at once. Each Insert
 * call builds its own observation object, so no rows carry over between messages.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;

public class Koni
{

    private SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";

    string sendData = "";
    Boolean isTransfer = false;
    Int32 startIndex = 0;
    public string RacNo;
    private string _RequestCode = "";
    public Int32 Prefix;
    public string Pos;

    public void load()
    {
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        Machine = Util.getApp("Machine");        
    }

    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            if (port.IsOpen == false) return;

            int BytesToRead = port.BytesToRead;
            byte[] Data1 = new byte[BytesToRead];
            port.Read(Data1, 0, BytesToRead);

            string strReceived = Util.ByteArrayToHexString(Data1).Trim();
            GlobalData.DisplayData(strReceived);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(strReceived));

            DataLog objlog = new DataLog();
            objlog.GeneralLog(Util.HexString2Ascii(strReceived));
           
            SendACK();

            msg = msg.Trim() + " " + strReceived.Trim();
            msg = msg.Trim();
            // A buffer not starting with the pair 05 is cleared, so chunks received before a 05
            // are dropped.
            if (msg.StartsWith("05") == false) msg = "";
            // Example: chunks "05 02 48" and "0D 0A 03 04" join to "05 02 48 0D 0A 03 04", which
            // both starts with 05 and ends with 04, so the whole buffer is parsed and msg is
            // emptied.
            if (msg.StartsWith("05") && msg.EndsWith("04"))
            {
                Insert(msg);
                msg = "";
            }
        }
        catch (Exception ex)
        {
            // Failures in reading, logging or parsing are logged with the "Exception" prefix
            // rather than thrown out of the event handler.
            DataLog Data = new DataLog();
            Data.strPrefix = "Exception";
            Data.GeneralLog(ex.Message);
        }
    }

    public void Insert(string Data)
    {
        StringBuilder str = new StringBuilder();

        DataLog Data1 = new DataLog();
        Mac_Observation objObservation = new Mac_Observation();

        // Machine is read again on each call, so the parameter prefix follows the current setting.
        Machine = Util.getApp("Machine");
        objObservation.Machine = Machine;
        try
        {
            Data1.strPrefix = "IN";
            Data1.GeneralLog(Data.ToString());

            // Every 05, 04, 02 and 03 pair is removed anywhere in the hex text, not only at the
            // ends, before conversion to text.
            Data = Data.Replace("05", "").Replace("04", "").Replace("02", "").Replace("03", "");
            Data = Util.HexString2Ascii(Data);

            string Result = "";
            string Param = "";

            string LabNo = "";
            // Lines are split on carriage return plus line feed; the loop starts at index 1, so
            // the first line is never read as a record.
            string[] strdata = Regex.Split(Data.ToString(), "\r\n");
            for (Int32 jj = 1; jj < strdata.Length; jj++)
            {
                // An order record, whose first | field holds "O", sets the lab number from the
                // first ^ part of its third | field. Every result record after it uses that number
                // until the next order record.
                if (strdata[jj].Split(new Char[] { '|' })[0].Contains("O"))
                {
                    LabNo = strdata[jj].Split(new Char[] { '|' })[2].Split(new Char[] { '^' })[0].Trim();
                }
                else if (strdata[jj].Split(new Char[] { '|' })[0].Contains("R"))
                {
                    // Example: the line "R|1|^^^WBC|7.2" gives Param "WBC" from the fourth ^ part
                    // of field 2 and Result "7.2" from field 3. The name is stored as Machine +
                    // "_WBC" with any spaces removed.
                    Param = strdata[jj].Split(new Char[] { '|' })[2].Split(new Char[] { '^' })[3].Trim();
                    Result = strdata[jj].Split(new Char[] { '|' })[3].Trim();

                    objObservation.Param = Machine + "_" + Param.Replace(" ", "");
                    objObservation.Reading = Result;
                    objObservation.LabNo = LabNo;

                    // A result line seen before any order line has no lab number and adds no row.
                    if (LabNo != "") objObservation.AddRecord();
                }
            }
            // All rows of the message are written in one call, and only when at least one was
            // added.
            if (objObservation.dtRecord.Rows.Count > 0) objObservation.Insert();
        }
        catch (Exception)
        {
        }
    }


    private void SendACK()
    {
        byte[] Data1 = Util.HexStringToByteArray("06");
        port.Write(Data1, 0, Data1.Length);
    }

}
