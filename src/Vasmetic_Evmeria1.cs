/*
 * Reads fixed-width result lines from the shared serial port and saves each one at once as a
 * single reading under the parameter Machine_A1c, with no reply to the analyser.
 */
using System;
using System.Net.Sockets;
using DataServer;
using System.IO.Ports;

public class Vasmetic_Evmeria1
{


    #region Extra Methods
    private SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    Mac_Observation objmac = new Mac_Observation();
    #endregion

    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        DataLog log = new DataLog();
        log.strPrefix = "StartLog";
        log.GeneralLog("Start");
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int numBytes = port.BytesToRead;
            byte[] buff = new byte[numBytes];
            port.Read(buff, 0, numBytes);
            string strM = Util.ByteArrayToHexString(buff).Trim();
            GlobalData.DisplayData(strM);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(strM));
            msg = msg.Trim() + " " + strM.Trim();
            msg = msg.Trim();

            // The decoded buffer is split on '\r'. A piece of exactly 24 characters is a full
            // result and is inserted at once, a shorter piece is kept as the unfinished tail, and
            // longer pieces are ignored.
            string[] data = Util.HexString2Ascii(msg).Split('\r');
            string msgBackup = msg;
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i].Length == 24)
                {

                    Insert(data[i]);
                    msgBackup = "";
                }
                else if (data[i].Length < 24)
                {
                    msgBackup = data[i];
                }
            }
            // The kept tail, or nothing if a full line came last, goes through Util.ConvertToHex
            // and is stored as msg for the next read to extend.
            msg = Util.ConvertToHex(msgBackup);
        }
    }

    /// <summary>
    /// Data is one 24-character line. Characters 5 to 17 give the lab number with '=' and '.'
    /// removed, and the characters from index 20 give the reading, saved with the current time.
    /// </summary>
    public void Insert(string Data)
    {
        try
        {

            Mac_Observation objenq = new Mac_Observation();
            objenq.Machine = Machine;
            objenq.Param = Machine + "_A1c";
            objenq.LabNo = Data.Substring(5, 13).Replace("=", "").Replace(".", "").Trim();
            objenq.Reading = Data.Substring(20).Trim();
            objenq.dtentry = System.DateTime.Now.ToString("yyyyMMddHHmmss");
            objenq.AddRecord();
            objenq.Insert();
        }
        catch (Exception ex)
        {
            DataLog log = new DataLog();
            log.strPrefix = "EXceptionInsert";
            log.GeneralLog(ex.ToString());
            GlobalData.DisplayDataReading(ex.ToString());

        }
    }

    private void SendACK()
    {
        byte[] buff = Util.HexStringToByteArray("06");
        port.Write(buff, 0, buff.Length);
    }
}
