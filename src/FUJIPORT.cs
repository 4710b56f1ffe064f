/*
 * Reads result blocks from a serial instrument. Every received chunk is answered with 06 and
 * appended as hex to msg. Data not starting with 02 is discarded, and once msg starts with 02 and
 * ends with 03 it goes to Insert. Insert turns selected byte sequences into '|' and '='
 * separators, converts to text and stores each "P=" item against the last lab number seen.
 */
using System;
using System.Linq;
using System.IO.Ports;

public class FUJIPORT
{

    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    string Param = "";
    string Reading = "";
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
                if (!port.IsOpen)
                    return;

                int n = port.BytesToRead;
                byte[] b = new byte[n];
                port.Read(b, 0, n);
                String indata = Util.ByteArrayToHexString(b).Trim();

                GlobalData.DisplayData(indata);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(indata));

                // Every chunk is acknowledged as soon as it is read, whether or not it completes a
                // block.
                SendACK();

                msg = msg.Trim() + " " + indata.Trim();
                msg = msg.Trim();

                // A block is only collected from its start; stray data before 02 is thrown away.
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

        catch (Exception ex)
        {
            new DataLog() { strPrefix = "portexceptionsection" }.GeneralLog(ex.ToString());
        }

    }

    public void Insert(string Data)
    {
        msg = "";

        try
        {

            // Works on the hex text: control codes and space bytes (20) are removed, certain
            // sequences become 7C, the '|' split on below, and 3C and 3E become 3D, the '=' the
            // parser looks for.
            Data = Data.Replace("05", "").Replace("02", "").Replace("03", "").Replace("04", "").Replace("0A", "").Replace("20","").Replace("55 2F 6C","7C").Replace("6D 67 2F 64 6C","7C").Replace("67 2F 64 6C","7C").Trim();
            Data = Util.HexString2Ascii(Data.Replace("6D 45 71 2F 6C","7C").Replace("3C","3D").Replace("3E","3D").Trim());


            String[] data = (Data.Split('|'));
            string Labno = "";
            Machine = Util.getApp("Machine");
            Mac_Observation objMac = new Mac_Observation();
            // The part after the last separator is never read.
            for (int i = 0; i < data.Length-1; i++)
            {
                if(data[i].Contains(":"))
                {
                    // An item containing ':' sets the lab number to the item minus its first
                    // character.
                    Labno = data[i].Substring(1).Trim();
                }

                if (data[i].Contains("P=") && data[i].Length > 5)
                {
                    // Param is the text between the first '1' and '='; for example "01TP=7.2"
                    // gives "TP" and, after unit strings are removed, reading "7.2".
                    Param = data[i].Split('1')[1].Split('=')[0].Trim();
                    Reading = data[i].Split('=')[1].Replace("mg/dl", "").Replace("C/ul", "").Replace("mEq/l", "").Replace("umol/L", "").Replace("mmol/L", "").Replace("Ery/uL", "").Replace("g/L", "").Trim();

                    objMac.LabNo = Labno.Trim();
                    objMac.Machine = Machine.Trim();
                    objMac.Param = Machine + "_" + Param.Trim();
                    objMac.Suffix = "";
                    objMac.Reading = Reading.Trim();
                    // Results seen before any lab number, or with an empty reading, are not added.
                    if (Labno != "")
                    {
                        if(objMac.Reading!="") objMac.AddRecord();
                    }
                }
            }

            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
                objMac.dtRecord.Clear();
            }
        }
        catch (Exception ex)
        {
            // Any error is logged by message only and the block is dropped; msg was already
            // cleared at the start.
            new DataLog() { strPrefix = "Data_insert" }.GeneralLog(ex.Message.ToString());
        }


    }



    private void SendACK()
    {
        byte[] b;

        b = Util.HexStringToByteArray("06");

        port.Write(b, 0, b.Length);
    }

}
