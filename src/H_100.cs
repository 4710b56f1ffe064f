/*
 * Reads results from a serial analyser, acknowledging each chunk and storing the parsed values.
 * load opens the shared port through GlobalData with DTR enabled and subscribes to DataReceived.
 * The handler turns the bytes read into hex text, sends an ACK, and collects chunks into a message
 * that must begin with 02; once it ends with 03 it is passed to Insert. Insert converts the
 * message back to text, takes the lab number from an "ID:" line and reads a parameter code and
 * value from each later line, then stores them in one batch.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Data;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

public class H_100
{
    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    string msg = "";

    string Machine = "";

    Mac_Observation objMac = new Mac_Observation();
    public void load()
    {
        Machine = Util.getApp("Machine");
        // DTR is set before OpenPort so the port opens with it enabled.
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            if (port.IsOpen)
            {
                int bytes = port.BytesToRead;
                byte[] buffer1 = new byte[bytes];
                port.Read(buffer1, 0, bytes);

                string hexvalue = Util.ByteArrayToHexString(buffer1).Trim();

                GlobalData.DisplayData(hexvalue);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(hexvalue));
                // An ACK byte 06 is sent after every chunk, whether or not the message is
                // complete.
                SendACK();

                msg = msg.Trim() + " " + hexvalue.Trim();
                msg = msg.Trim();
                // Text that does not start with 02 is dropped, so bytes arriving before a start
                // marker are lost.
                if (!msg.StartsWith("02")) msg = "";
                if (msg.StartsWith("02") && msg.EndsWith("03"))
                {
                    Insert(msg);

                }
            }
        }
        catch (System.Exception ex)
        {
        }
    }

    public void Insert(string Data)
    {
        msg = "";
        try
        {
            objMac.Machine = Machine;
            // The 05, 04 and 03 markers are removed as hex text before conversion back to
            // characters.
            Data = Data.Replace("05", "").Replace("04", "").Replace("03", "");
            Data = Util.HexString2Ascii(Data.Trim());
            string[] result = Data.Split('\n');
            string[] results = Regex.Split(Data, "\r\n");


            string LabNo = "";
            string Reading = "";
            Mac_Observation objObservation = new Mac_Observation();

            for (int i = 1; i < results.Length - 1; i++)
            {
                if (results[i].Contains("ID:"))
                {
                    LabNo = results[i].Replace("ID:", "").Replace("-","").Trim();
                    objMac.LabNo = LabNo;
                    // Adding 2 and then the loop's own increment skip the two lines after the
                    // "ID:" line.
                    i = i + 2;
                    continue;
                }


                // Lines are read from result, split on '\n', using an index from results, split on
                // CRLF; the two line up while every line ends in CRLF, and the leftover '\r' is
                // removed by Trim.
                if (i > 3 && result[i].Length >= 4)
                {
                    objObservation.LabNo = LabNo;
                    objObservation.Machine = Machine;
                    objObservation.Param = Machine + "_" + result[i].Substring(1, 3).Trim();
                    objObservation.Suffix = "";
                    // For line " GLU Neg", characters 1 to 3 give "GLU" and the rest gives "Neg",
                    // stored as "Negative"; unit text is removed only when attached to the value,
                    // since the split keeps just the first word.
                    Reading = result[i].Substring(4).Trim().Split(' ')[0].Replace("mg/dl", "").Replace("umol/L", "").Replace("mmol/L", "").Replace("Ery/uL", "").Replace("g/L", "").Replace("Leu/uL", "").Trim();
                    if (Reading == "Neg")
                    {
                        Reading = "Negative";
                    }
                    objObservation.Reading = Reading;
                    objObservation.AddRecord();
                }

            }
            if (objObservation.dtRecord.Rows.Count > 0)
            {
                objObservation.Insert();
            }
        }
        catch (System.Exception ex)
        {
            DataLog objlog = new DataLog();
            objlog.strPrefix = "error";
            objlog.GeneralLog(ex.ToString());
        }
    }

    private void SendACK()
    {
        byte[] data = Util.HexStringToByteArray("06");
        port.Write(data, 0, data.Length);
    }

}
