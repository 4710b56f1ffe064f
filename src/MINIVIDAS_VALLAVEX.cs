/*
 * Reads result messages from a serial instrument through the shared GlobalData port and stores
 * them as Mac_Observation records. It collects and frames data the same way as MINIVIDAS_Evmeria:
 * chunks become hex text, each chunk is ACKed, and a transmission runs from ENQ to EOT. In Insert,
 * the parameter comes from rt fields, and td fields are parsed as the record date. The loop here
 * covers every '|' field, including the last one.
 */
using System;
using MySql.Data.MySqlClient;
using System.Net.Sockets;
using System.IO.Ports;

public class MINIVIDAS_VALLAVEX
{
    SerialPort port = new SerialPort();
    String msg = "";
    string Machine = "";
    Mac_Observation objMac = new Mac_Observation();
    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        // Data arrives on the shared port that GlobalData opened with DTR enabled.
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            if (port.IsOpen)
            {
                int bytes = port.BytesToRead;
                byte[] buffer = new byte[bytes];
                port.Read(buffer, 0, bytes);
                string str = Util.ByteArrayToHexString(buffer).Trim();
                GlobalData.DisplayData(str);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(str));
                SendACK();
                // Chunks are joined with spaces, and text that does not begin with ENQ (hex 05) is
                // dropped until an ENQ chunk arrives.
                msg = msg.Trim() + " " + str.Trim();
                msg = msg.Trim();
                if (!msg.StartsWith("05"))
                {
                    msg = "";
                }
                // A transmission is complete when the text starts with ENQ (05) and ends with EOT
                // (04).
                if (msg.StartsWith("05") && msg.EndsWith("04"))
                {
                    Insert(msg);
                }


            }
        }
        catch (Exception ex)
        {
            new DataLog { strPrefix = "Exception" }.GeneralLog(ex.Message);
        }
    }
    public void Insert(string Data)
    {
        string Reading = "";
        string LabNo = "";
        string Para = "";
        // msg is cleared before parsing, so a parse error cannot leave old data that blocks the
        // next transmission.
        msg = "";
        try
        {
            // Removes the hex text of framing codes (05, 04, FD, 02, 03, 1E) before converting the
            // rest back to ASCII.
            Data = Data.Replace("05", "").Replace("04", "").Replace("FD", "").Trim();
            Data = Data.Replace("02", "").Replace("03", "").Replace("04", "").Replace("1E", "").Trim();
            Data = Util.HexString2Ascii(Data.Trim());

            string[] alist = Data.Split('|');

            {
                Mac_Observation objMac = new Mac_Observation();
                // Visits every '|' field, including the last one.
                for (int i = 0; i <= alist.Length - 1; i++)
                {
                    if (alist[i].Contains("ci"))
                    {
                        LabNo = alist[i].Replace("ci", "").Trim();
                    }
                    else if (alist[i].Contains("td"))
                    {
                        string DateTime = "";
                        try
                        {
                            // The text after the td tag is parsed as a date. If parsing fails, the
                            // current time is used, so dtentry always gets a value.
                            DateTime = alist[i].Replace("td", "").Trim();
                            DateTime = System.Convert.ToDateTime(DateTime).ToString("yyyyMMddHHmmss");
                            if (string.IsNullOrEmpty(DateTime)) DateTime = System.DateTime.Now.ToString("yyyyMMddHHmmss");
                        }
                        catch (Exception ex)
                        {
                            GlobalData.DisplayData(ex.Message);
                            DateTime = System.DateTime.Now.ToString("yyyyMMddHHmmss");
                        }
                        objMac.dtentry = DateTime;
                    }
                    else if (alist[i].Contains("rt"))
                    {//rt
                        // The rt field names the parameter for the readings that follow it.
                        Para = alist[i].Replace("rt", "").Trim();
                    }
                    else if (alist[i].Contains("qn"))
                    {//qn
                        // Removes unit strings and the qn tag. For example, "qn 4.5 pg/ml" becomes
                        // "4.5", because "pg/ml" is removed whole.
                        Reading = alist[i].Replace("UA", "").Replace("nmol", "").Replace("ng", "").Replace("nmol/l", "").Replace("qn", "").Replace("ng/dl", "").Replace("ug", "").Replace("uUI/ml", "").Replace("3 IS", "").Trim().Replace("ng/ml", "").Trim().Replace("ug/dl", "").Trim().Replace("pmol/l", "").Replace("pg/ml", "").Replace("kUI/l", "").Replace("U/ml", "").Replace("mUI/ml", "").Replace("nmol/l", "").Replace("×\u001Cd", "").Replace("uUI", "").Trim();
                        
                    }
                    // A comparison sign is joined to the value after it, so "> 200 /ml" becomes
                    // ">200"; a sign with nothing after it is kept as it is.
                    if (Reading.Contains(">") | Reading.Contains("<"))
                    {
                        string Sign = Reading.Split(' ')[0].Trim();
                        Reading = Reading.Split(' ').Length > 1 ? Sign + Reading.Split(' ')[1].Trim() : Sign;
                    }
                    else if (Reading != "")
                    {
                        Reading = Reading.Split(' ')[0].Replace("UA", "").Replace("nmol", "").Replace("ng", "").Replace("nmol/l", "").Replace("qn", "").Replace("ng/dl", "").Replace("ug", "").Replace("uUI/ml", "").Replace("3 IS", "").Trim().Replace("ng/ml", "").Trim().Replace("ug/dl", "").Trim().Replace("pmol/l", "").Replace("pg/ml", "").Replace("kUI/l", "").Replace("U/ml", "").Replace("mUI/ml", "").Replace("nmol/l", "").Replace("×\u001Cd", "").Replace("uUI", "").Trim();
                    }

                    // The record uses the latest lab number, parameter and td date. Reading is
                    // then cleared so the next field does not store it again.
                    if (Reading != "")
                    {
                        objMac.LabNo = LabNo.Trim();
                        objMac.Machine = Machine.Trim();
                        objMac.Param = Machine + "_" + Para.Trim();
                        objMac.Suffix = "";
                        objMac.Reading = Reading.Trim();
                        objMac.AddRecord();
                        Reading = "";
                    }
                }

                // All records from one transmission are inserted together.
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                    objMac.dtRecord.Clear();
                }
            }
        }

        catch (Exception ex)
        {
            new DataLog { strPrefix = "Exception" }.GeneralLog(ex.Message);
        }
    }

    private void SendACK()
    {
        // Writes the single byte 06 (ACK) after each received chunk.
        byte[] data = Util.HexStringToByteArray("06");
        port.Write(data, 0, data.Length);
    }


}
