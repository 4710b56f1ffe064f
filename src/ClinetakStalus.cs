/*
 * Listens on the serial port shared through GlobalData and acknowledges each chunk it receives
 * with 0x06. It gathers the chunks as hex until the text starts with 0x30, 0x35 or 0x00 and ends
 * with CR. Insert then reads that comma-separated message into observations for the configured
 * machine.
 */
using System;
using System.Net.Sockets;
using MySql.Data.MySqlClient;
using System.IO.Ports;

public class ClinetakStalus
{
    private SerialPort port = new SerialPort();
    private string msg = "";
    private string Machine = "";
    private string LabNo = "";
    private string Param = "";
    private string Reading = "";
    private Mac_Observation objObservation = new Mac_Observation();

    public void load()
    {
        Machine = Util.getApp("Machine");
        // The port is opened and owned by GlobalData; this class only attaches its handler to it.
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;
        // Reads only what is buffered now, so one message can span several events; msg joins them.
        int count = port.BytesToRead;
        byte[] bytes = new byte[count];
        port.Read(bytes, 0, count);
        string hexstr = Util.ByteArrayToHexString(bytes).Trim();
        GlobalData.DisplayData(hexstr);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(hexstr));
        // The ACK goes out for every chunk, before the message is checked for completeness.
        SendACK();
        msg = msg.Trim() + " " + hexstr.Trim();
        msg = msg.Trim();

        if (msg.StartsWith("30") && msg.EndsWith("0D"))
        { Insert(msg); msg = ""; }
        else if (msg.StartsWith("35") && msg.EndsWith("0D"))
        { Insert(msg); msg = ""; }
        else if (msg.StartsWith("00") && msg.EndsWith("0D"))
        { Insert(msg); msg = ""; } 
    }

    public void Insert(string Data)
    {
        msg = "";
        try
        {
            Data = Data.Trim();
            string _Data = Util.HexString2Ascii(Data.ToString());
            LabNo = _Data.Split(',')[5].Trim();
            objObservation.Machine = Machine;
            objObservation.LabNo = LabNo;
            // The first 61 chars are skipped. The rest is read in steps of three: name, reading,
            // then one skipped item. "GLU,5.4 umol/L,N,CRE,80,H" stores GLU=5.4 and CRE=80.
            _Data = _Data.Substring(61);
            string[] Data1 = _Data.Split(',');

            // Messages whose lab number (item 5) is empty or contains "NULL" add no records.
            if (!LabNo.Contains("NULL") && LabNo != "")
            {
                for (int i = 0; i < Data1.Length - 1; i++)
                {
                    Param = Data1[i].Trim();
                    Reading = Data1[i + 1].Replace("umol/L", "").Trim();
                    objObservation.Param = Machine + "_" + Param;
                    objObservation.Reading = Reading;
                    if (Param != "") objObservation.AddRecord();
                    i += 2;
                }
            }
            if (objObservation.dtRecord.Rows.Count > 0)
            {
                objObservation.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog objLog = new DataLog();
            objLog.GeneralLog(ex.Message);
        }
    }

    private void SendACK()
    {
        byte[] dd = Util.HexStringToByteArray("06");
        port.Write(dd, 0, dd.Length);
    }
}
