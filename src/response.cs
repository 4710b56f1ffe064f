/*
 * Serial bytes from the port are shown as hex and ASCII, acknowledged and gathered as hex text
 * until a chunk starting with "05" and ending with "04" is complete. Each such message is turned
 * back into ASCII and split into lines, and the observation lines are stored as records for the
 * machine. load must run first, since it reads the machine name and attaches the handler.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO.Ports;
using System.Net.Sockets;

public class response
{
    SerialPort port = new SerialPort();

    DataTable dtRef = null;
       
    string msg = "";
    string Machine = "";
    Mac_Observation objMac = new Mac_Observation();

    /// <summary>
    /// Insert("") only clears the buffer, because an empty string adds no records.
    /// </summary>
    public void load() {
        Machine = Util.getApp("Machine");
        Insert("");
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
            // Reads just the bytes buffered now; a message can span several events, so the text is
            // carried over in msg.
            int rs = port.BytesToRead;
            byte[] readBuffer = new byte[rs];
            port.Read(readBuffer, 0, rs);
            string strdata = Util.ByteArrayToHexString(readBuffer).Trim();



            GlobalData.DisplayData(strdata);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(strdata));

            // An ACK goes out for each chunk read, not only for complete messages.
            SendACK();

            msg = msg.Trim() + " " + strdata.Trim();
            msg = msg.Trim();

            // Text buffered before a "05" start is dropped.
            if (!msg.StartsWith("05"))
                msg = "";

            if (msg.StartsWith("05") && msg.EndsWith("04"))
            {
                Insert(msg);
            }

        }
        catch (Exception ex)
        {
            new DataLog() { strPrefix = "Exception" }.GeneralLog(ex.Message);
        }
    }


    public void Insert(string Data)
    {


        msg = "";
        try
        {
            // Every "05" and "04" in the hex text is removed before it is turned into ASCII.
            Data = Data.Replace("05", "").Replace("04", "");
            Data = Util.HexString2Ascii(Data.Trim());


            string[] splitdata = Data.Split('\n');
            string labno = "";
            string val = "";
            string analyte = "";
            Mac_Observation objMac = new Mac_Observation();

            for (int i = 0; i < splitdata.Length; i++)
            {
                if (splitdata[i].Contains("O|"))
                {
                    // The lab number is the first nine characters of the fourth field. A shorter
                    // field is taken whole.
                    string specimen = splitdata[i].Split('|')[3];
                    labno = specimen.Substring(0, Math.Min(9, specimen.Length)).Trim();
                }
                else if (splitdata[i].Contains("R|"))
                {
                    // For "R|1|^^^^GLU|5.2" this gives analyte "GLU", value "5.2" and Param
                    // Machine + "_GLU".
                    analyte = splitdata[i].Split('|')[2].Split('^')[4].Trim();
                    val = splitdata[i].Split('|')[3].Trim();

                    objMac.LabNo = labno;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + analyte;
                    objMac.Suffix = "";
                    objMac.Reading = val;

                    // labno carries over to later R lines until the next O line; results seen
                    // before any O line, or with an empty value, are skipped.
                    if (labno != "")
                    {
                        if (objMac.Reading != "")
                            objMac.AddRecord();
                    }


                }
            }
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
        }
        catch (Exception ex)
        {
            new DataLog() { strPrefix = "Exception" }.GeneralLog(ex.Message);
        }


    }
    private void SendACK()
    {
        // Sends the single byte 0x06.
        byte[] buffer1 = Util.HexStringToByteArray("06");
        port.Write(buffer1, 0, buffer1.Length);
    }
}
