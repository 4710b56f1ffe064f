/*
 * Reads result messages from a serial-connected analyser, acknowledges each received chunk and
 * stores the results as observations. load attaches port_DataReceived to the shared port from
 * GlobalData, and load has to run before any data can arrive. The handler collects hex text in msg
 * until a complete message is buffered. Insert then turns it into text lines, takes the lab number
 * and ten fixed result lines, and passes each parameter and reading to the shared Mac_Observation
 * before saving them as one batch.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Data.SqlClient;
 
public class URIT
{
    private SerialPort port = new SerialPort();
    /// <summary>
    /// Hex text collected across DataReceived events; it is cleared after each complete message or
    /// when it does not start with "02".
    /// </summary>
    private string msg = "";
    private string Machine = "";
    private string LabNo = "";
    private string Param = "";
    private string Reading = "";
    /// <summary>
    /// One instance serves every message, so LabNo, Param and its other properties keep their last
    /// values between calls until they are set again.
    /// </summary>
    private Mac_Observation objObservation = new Mac_Observation();

    #region Functions
    public void load()
    {
        Machine = Util.getApp("Machine");
        // OpenPort has to run before comPort is read, so that the handler is attached to the port
        // that was just opened.
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];

            // Reads only the bytes buffered at this moment; a message can span several events,
            // which is why the text is appended to msg below.
            port.Read(buffer, 0, bytes);
            string data = Util.ByteArrayToHexString(buffer).Trim();
            GlobalData.DisplayData(data);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(data));
            // Every chunk is acknowledged as soon as it is read, before it is known whether the
            // message is complete.
            SendACK();
            msg = msg.Trim() + " " + data.Trim();
            msg = msg.Trim();
            // Anything that does not begin with the "02" token is dropped, so stray bytes between
            // messages are not kept.
            if (!msg.StartsWith("02"))
                msg = "";
            // A message counts as complete only when the hex text ends with "0D 0A 03"; it is then
            // handed to Insert and the buffer is reset.
            if (msg.StartsWith("02") && msg.EndsWith("0D 0A 03"))
            {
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
            string m = Util.HexString2Ascii(Data.ToString());
            // Unit text is removed so that only the value remains. "g/L" is removed after "mg/L".
            m = m.Replace("\n", "").Replace("mg/L", "").Replace("mg/dL", "").Replace("g/L", "").Replace("Leu/uL", "").Replace("mmol/L", "")
                .Replace("Cell/uL", "").Replace("umol/L", "").Replace("mg/mmol", "").Trim();                                    
            string[] split = m.Split(new char[1] { '\r' });
            

            LabNo = split[0].Replace("ID:", "").Replace("-", "").Replace("+", "").Replace("\u0002", "").Trim();
            
            for (int i = 4; i <= 13; i++)
            {
                if (i == 4)
                {
                    Param = split[i].Substring(1, 4).Replace("*", "").TrimEnd();
                    Reading = split[i].Substring(5, split[i].Length - 5).Trim();
                    if (Reading == "-")
                        Reading = "Negative";
                }
                else if (i == 5)
                {
                    Param = split[i].Substring(1, 4).Replace("*", "").TrimEnd();
                    Reading = split[i].Substring(5, split[i].Length - 5).Trim();
                    if (Reading == "-")
                        Reading = "Negative";
                }
                else if (i == 6)
                {
                    Param = split[i].Substring(1, 4).Replace("*", "").TrimEnd();
                    Reading = split[i].Substring(5, split[i].Length - 5).Trim();
                    if (Reading == "-")
                        Reading = "Negative";
                }
                else if (i == 7)
                {
                    Param = split[i].Substring(1, 4).Replace("*", "").TrimEnd();
                    Reading = split[i].Substring(5, split[i].Length - 5).Trim();
                    if (Reading == "-")
                        Reading = "Negative";

                }
                else if (i == 8)
                {
                    Param = split[i].Substring(1, 4).Replace("*", "").TrimEnd();
                    Reading = split[i].Substring(5, split[i].Length - 5).Trim();
                }
                else if (i == 9)
                {
                    Param = split[i].Substring(1, 4).Replace("*", "").TrimEnd();
                    Reading = split[i].Substring(5, split[i].Length - 5).Trim();
                    if (Reading == "-")
                        Reading = "Negative";
                }
                else if (i == 10)
                {
                    Param = split[i].Substring(1, 4).Replace("*", "").TrimEnd();
                    Reading = split[i].Substring(5, split[i].Length - 5).Trim();
                    if (Reading == "-")
                        Reading = "Negative";
                }
                else if (i == 11)
                {
                    Param = split[i].Substring(1, 4).Replace("*", "").TrimEnd();
                    Reading = split[i].Substring(5, split[i].Length - 5).Trim();
                    if (Reading == "-")
                        Reading = "Negative";
                    
                }
                else if (i == 12)
                {
                    Param = split[i].Substring(1, 4).Replace("*", "").TrimEnd();
                    Reading = split[i].Substring(5, split[i].Length - 5).Trim();
                }
                else if (i == 13)
                {
                    Param = split[i].Substring(1, 4).Replace("*", "").TrimEnd();
                    Reading = split[i].Substring(5, split[i].Length - 5).Trim();
                }
                // Lines with an empty name or reading are skipped; the stored name is prefixed
                // with the machine name, so "XYZ" on machine M becomes "M_XYZ".
                if (Reading != "" && Param != "")
                {
                    objObservation.LabNo = LabNo;
                    objObservation.Machine = Machine;
                    objObservation.Param = Machine + "_" + Param;
                    objObservation.Suffix = "";
                    objObservation.Reading = Reading;
                    objObservation.AddRecord();

                }
            }
            // The batch is written only when at least one row was added.
            if (objObservation.dtRecord.Rows.Count > 0)
            objObservation.Insert();
            



        }
        catch (Exception ex)
        {
            // A parse or save failure ends the handling of this message: the base exception is
            // logged and shown, and this call does not insert the rows added before the failure.
            DataLog objLog = new DataLog();
            objLog.GeneralLog(ex.GetBaseException().ToString());
            GlobalData.DisplayDataReading(ex.GetBaseException().ToString());
        }
    }

    private void SendACK()
    {
        // The acknowledgement is the single byte given by the hex text "06".
        byte[] ACK = Util.HexStringToByteArray("06");
        port.Write(ACK, 0, ACK.Length);
    }

    #endregion
}
