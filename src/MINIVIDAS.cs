/*
 * Receives result frames on the shared serial port, acknowledges each chunk, and stores readings
 * taken from '|'-separated fields. port_DataReceived collects chunks as hex text in msg until it
 * starts with 05 and ends with 04. Insert then strips frame bytes, converts the text to ASCII and
 * walks the fields. Insert clears msg first, so the next frame starts fresh.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using System.IO.Ports;

public class MINIVIDAS
{
    #region DeviceConnection
    private SerialPort port = new SerialPort();

    private string msg = "";
    private string Machine = "";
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
                int numBytesRead = port.BytesToRead;
                Byte[] recievedData = new Byte[numBytesRead];

                port.Read(recievedData, 0, numBytesRead);
                string tex = Util.ByteArrayToHexString(recievedData).Trim();
                GlobalData.DisplayData(tex);
                SendACK();
                msg = msg.Trim() + " " + tex.Trim();
                msg = msg.Trim();

                // Anything not opening with 05 is discarded, so partial data before a frame start
                // is not kept.
                if (!msg.StartsWith("05"))
                {
                    msg = "";
                }
                if (msg.StartsWith("05") && msg.EndsWith("04"))
                {
                    GlobalData.DisplayDataReading(Util.HexString2Ascii(msg));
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
        string qn = "";
        string ci = "";
        string observationname = "";
        msg = "";
        try
        {
            // Frame and separator hex pairs are removed before ASCII conversion; rewriting 2F as
            // 7C turns those bytes into extra split points for the '|' split below.
            Data = Data.Replace("05", "").Replace("04", "").Replace("FD", "").Trim();
            Data = Data.Replace("02", "").Replace("03", "").Replace("04", "").Replace("1E", "").Replace("2F", "7C").Trim();
            Data = Util.HexString2Ascii(Data.Trim());

            string[] data = Data.Split('|');
            Mac_Observation objMac = new Mac_Observation();
            // Fields are read in order: a ci field sets the lab number, an rt field the test name
            // and a qn field the value. A value is therefore stored with whichever ci and rt came
            // before it. Contains is tested in that order, so a field holding both ci and qn
            // counts as ci.
            for (int i = 0; i <= data.Length - 1; i++)
            {
                if (data[i].Contains("ci"))
                {
                    ci = data[i].Replace("ci", "").Trim();
                }
                else if (data[i].Contains("rt"))
                {
                    observationname = data[i].Replace("rt", "").Trim();
                }
                else if (data[i].Contains("qn"))
                {
                    // Units are removed by plain substring replacement. For example, "qn12.3
                    // ng/ml" loses "ng" and then "qn", leaving "12.3 /ml", which the space split
                    // below cuts to "12.3".
                    qn = data[i].Replace("UA", "").Replace("nmol", "").Replace("ng", "").Replace("nmol/l", "").Replace("qn", "").Replace("ng/dl", "").Replace("ug", "").Replace("uUI/ml", "").Replace("3 IS", "").Trim().Replace("ng/ml", "").Trim().Replace("ug/dl", "").Trim().Replace("pmol/l", "").Replace("pg/ml", "").Replace("kUI/l", "").Replace("U/ml", "").Replace("mUI/ml", "").Replace("nmol/l", "").Replace("×\u001Cd", "").Replace("uUI", "").Trim();
                }
                // A value with < or > keeps its first two space-separated pieces joined, e.g. "<
                // 0.5" becomes "<0.5"; any other value keeps only its first piece.
                if (qn.Contains(">") | qn.Contains("<"))
                {
                    string[] parts = qn.Split(' ');
                    string v = parts[0].Trim();
                    qn = v + (parts.Length > 1 ? parts[1].Trim() : "");
                }
                else if (qn != "")
                {
                    qn = qn.Split(' ')[0].Replace("UA", "").Replace("nmol", "").Replace("ng", "").Replace("nmol/l", "").Replace("qn", "").Replace("ng/dl", "").Replace("ug", "").Replace("uUI/ml", "").Replace("3 IS", "").Trim().Replace("ng/ml", "").Trim().Replace("ug/dl", "").Trim().Replace("pmol/l", "").Replace("pg/ml", "").Replace("kUI/l", "").Replace("U/ml", "").Replace("mUI/ml", "").Replace("nmol/l", "").Replace("×\u001Cd", "").Replace("uUI", "").Trim();
                }

                if (qn != "")
                {
                    objMac.LabNo = ci.Trim();
                    objMac.Machine = Machine.Trim();
                    objMac.Param = Machine + "_" + observationname.Trim();
                    objMac.Suffix = "";
                    objMac.Reading = qn.Trim();
                    objMac.AddRecord();
                    // Cleared after each stored value; otherwise every later field would add the
                    // same reading again.
                    qn = "";
                }
            }
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
                objMac.dtRecord.Clear();
            }
        }
        catch (Exception Ex)
        {
            new DataLog { strPrefix = "Exception" }.GeneralLog(Ex.Message);
        }
    }

    private void SendACK()
    {
        Byte[] value = Util.HexStringToByteArray("06");

        port.Write(value, 0, value.Length);
    }
    #endregion
}
