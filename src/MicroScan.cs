/*
 * Receives framed result messages on the shared serial port and stores them as rows through
 * Mac_Observation_Vitek. port_DataReceived acknowledges every chunk and gathers hex text in msg
 * until it starts with 05 and ends with 04. It then logs the hex and ASCII forms and calls Insert.
 * Insert handles each piece between 04 markers on its own. A first pass finds the lab number,
 * observation ID and name and picks a record type; a second pass turns the CRLF-separated records
 * into rows. Earlier rows for the lab number are deactivated before the new ones are inserted.
 */
using System;
using Newtonsoft.Json;
using System.IO.Ports;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;

public class MicroScan
{
    #region DeviceConnection
    private SerialPort port = new SerialPort();

    private string msg = "";
    private string Machine = "";
    private DataLog dlMsgLog = new DataLog();

    public string RacNo;
    public string Pos;
    public void load()
    {

        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            // The 100 ms pause lets more of the message reach the buffer before BytesToRead is
            // sampled, so fewer partial chunks are handled.
            System.Threading.Thread.Sleep(100);
            int numBytesRead = port.BytesToRead;
            Byte[] recievedData = new Byte[numBytesRead];

            port.Read(recievedData, 0, numBytesRead);
           
            SendACK();
            string tex = Util.ByteArrayToHexString(recievedData).Trim();
            
            msg = msg.Trim() + " " + tex.Trim();
            msg = msg.Trim();

            if (!msg.StartsWith("05"))
            {
                msg = "";
            }
            if (msg.StartsWith("05") && msg.EndsWith("04"))
            {
                new DataLog { strPrefix = "Hex" }.GeneralLog(msg);
                new DataLog { strPrefix = "MicroScan" }.GeneralLog(Util.HexString2Ascii(msg));
                GlobalData.DisplayData(Util.HexString2Ascii(msg));
                dlMsgLog.GeneralLog("MicroScan:".PadLeft(15, ' ') + Util.HexString2Ascii(msg));
                Insert(msg);
                msg = "";
            }
        }
    }

    public void Insert(string Data)
    {
        msg = "";
        try
        {
            string[] arrj = Regex.Split(Data, "04");
            Data = "";
            for (int i = 0; i < arrj.Length; i++)
            {
                Data = arrj[i];
                Data = Data.Replace("05", "").Replace("04", "").Trim();
                Data = Data.Replace("02 ", "").Replace(" 03", "").Trim();
                Data = Data.Replace("1D ", "").Replace(" 1E", "").Trim();

                string labNo = "";
                string ObservationID = "";
                string ObservationName = "";

                Data = Util.HexString2Ascii(Data);
                string[] arrl = Regex.Split(Data, "\r\n");
                Mac_Observation_Vitek objMac = new Mac_Observation_Vitek();
                // type starts as 1 and becomes 3 when a B record is seen; it decides in the second
                // pass whether plain records become rows.
                string type = "1";
                for (int j = 0; j < arrl.Length; j++)
                {
                    string rec = arrl[j];
                    if (rec.Length < 2) continue;
                    string subStringrec = rec.Substring(2);
                    if (rec.StartsWith("B"))
                    {
                        ObservationID = rec.Split(',')[7].Replace("\"", "").Trim();
                        type = "3";
                    }
                    else if (rec.StartsWith("R"))
                    {
                        labNo = rec.Split(',')[3].Replace("\"", "").Trim();
                    }
                    // The first R record supplies the lab number (field 3) and observation name
                    // (field 12) and ends this pass, so a B record after it is not seen.
                    if (rec.StartsWith("R"))
                    {
                        ObservationName = rec.Split(',')[12].Replace("\"", "").Trim();
                        break;
                    }
                }

                for (int j = 0; j < arrl.Length; j++)
                {
                    string rec = arrl[j];
                    if (rec.Length < 2) continue;
                    string subStringrec = rec.Substring(2);
                    string firstTwoStrings = rec.Substring(0, 2).Trim();

                    // An a1 record opens a five-record block: itself as Param, then name, reading,
                    // interpretation and a compare value. The record before it prefixes the name
                    // with + for ad or # for ae. A non-empty compare value that differs adds a
                    // leading * to the interpretation, e.g. "S" against "R" gives "*S". An a1
                    // record that comes first, or has fewer than four records after it, throws;
                    // the catch logs it and the rest of the message is dropped.
                    if (firstTwoStrings == "a1")
                    {
                        type = "2";
                        string prefix = "";
                        if (arrl[j - 1].Substring(0, 2) == "ad")
                        {
                            prefix = "+";
                        }
                        else if (arrl[j - 1].Substring(0, 2) == "ae")
                        {
                            prefix = "#";
                        }
                        int index = 1;

                        objMac.LabNo = labNo;
                        objMac.ObservationName = ObservationName;
                        objMac.Machine = Machine;
                        objMac.Param = subStringrec;
                        objMac.ParamName = arrl[j + index].Substring(2);
                        if (prefix != "")
                        {
                            objMac.ParamName = prefix + objMac.ParamName;
                        }
                        objMac.Reading = arrl[j + index + 1].Substring(2);
                        objMac.Interpretation = arrl[j + index + 2].Substring(2);
                        if (arrl[j + index + 3].Substring(2) != "")
                        {
                            if (objMac.Interpretation != arrl[j + index + 3].Substring(2))
                            {
                                objMac.Interpretation = "*" + objMac.Interpretation;
                            }
                        }
                        objMac.Type = type;
                        objMac.dtrun = "";
                        objMac.AddRecord();
                    }
                    else if (type == "1")
                    {
                        objMac.LabNo = labNo;
                        objMac.ObservationName = ObservationName;
                        objMac.Machine = Machine;
                        objMac.Param = firstTwoStrings.Trim();
                        objMac.Reading = subStringrec.Trim();
                        objMac.Type = type;
                        objMac.dtrun = "";
                        objMac.AddRecord();
                    }

                    new DataLog { strPrefix = "MicroScan_reading" }.GeneralLog(firstTwoStrings + " " + subStringrec);
                }
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    // Earlier rows for this lab number get isactive=0 before the new set is
                    // inserted.
                    Util.exeQuery("update mac_observation_vitek set isactive=0 where LabNo='" + MySqlHelper.EscapeString(labNo) + "'");
                    objMac.Insert();
                }
            }
        }
        catch (Exception Ex)
        {
            new DataLog { strPrefix = "micro_scan_error" }.GeneralLog(Ex.GetBaseException().ToString());
        }
    }

    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        Byte[] value = Util.HexStringToByteArray("06");

        port.Write(value, 0, value.Length);
    }
    #endregion
}
