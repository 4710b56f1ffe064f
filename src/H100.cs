/*
 * Reads result blocks from a serial instrument. Each received chunk is answered with 06 and
 * appended as hex to msg. A block starting with 02 and ending with 03 goes to Insert. Insert
 * converts it to text lines, takes the lab number from a line containing "ID:", and reads a
 * parameter code and first value from each later line. Exceptions in both methods are discarded
 * without logging.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Data;

public class H100
{

    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";

    DataTable dtRef = null;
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
                int n = port.BytesToRead;
                byte[] b = new byte[n];
                port.Read(b, 0, n);
                String indata = Util.ByteArrayToHexString(b).Trim();
                GlobalData.DisplayData(indata);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(indata));
                SendACK();
                msg = msg.Trim() + " " + indata.Trim();
                msg = msg.Trim();

                // A block is only collected from its start; data before 02 is thrown away.
                if (!msg.StartsWith("02"))
                {
                    msg = "";
                }

                if (msg.StartsWith("02") && msg.EndsWith("03"))
                {
                    Insert(msg);
                }
            }



        }
        catch (Exception)
        {
        }

    }

    public void Insert(string Data)
    {
      
            msg = "";
        try
        {
            objMac.Machine = Machine;
            // Removes 05, 04 and 03 from the hex; the leading 02 stays and ends up in the first
            // line, which the loop skips.
            Data = Data.Replace("05", "").Replace("04", "").Replace("03", "");
            Data = Util.HexString2Ascii(Data.Trim());
            // The '\n' split and the "\r\n" split give matching indexes when every line ends in CR
            // LF; data keeps a trailing '\r' that the Trim on the reading removes.
            string[] data = (Data.Split('\n'));
            string[] arrData = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");

            String Labno = "";
            string Reading = "";

            Mac_Observation objRecord = new Mac_Observation();
            for (int q = 1; q < arrData.Length - 1; q++)
            {
                if (arrData[q].Contains("ID:"))
                {
                    Labno = arrData[q].Replace("ID:", "").Trim();
                    objMac.LabNo = Labno;
                }
                else
                {
                    
                        if (q > 3 && data[q].Length >= 4)
                        {
                            objRecord.LabNo = Labno;
                            objRecord.Machine = Machine;
                            // Param is characters 1 to 3, and the reading is the first word from
                            // character 4; " GLU 100 mg/dl" gives GLU and 100.
                            objRecord.Param = Machine + "_" + data[q].Substring(1, 3).Trim();
                            
                            objRecord.Suffix = "";
                             Reading = data[q].Substring(4).Trim().Split(' ')[0].Replace("mg/dl", "").Replace("umol/L", "").Replace("mmol/L", "").Replace("Ery/uL", "").Replace("g/L", "").Replace("Leu/uL", "").Trim();
                             // The short form Neg is stored as Negative.
                             if (Reading == "Neg")
                             {
                                 Reading = "Negative";

                             }
                             objRecord.Reading = Reading;
                             objRecord.AddRecord();
                        }
                   
                }
            }

            // Results are saved only if at least one result line was found.
            if (objRecord.dtRecord.Rows.Count > 0)
            {
                objRecord.Insert();
            }
           
        }
        catch (Exception)
        {
        }
    }

    private void SendACK()
    {
        byte[] b;

        b = Util.HexStringToByteArray("06");

        port.Write(b, 0, b.Length);
    }

}
