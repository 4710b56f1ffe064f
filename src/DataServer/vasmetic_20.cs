/*
 * Buffers ASCII text from the serial port and cuts it into fixed 26-character records. Each record
 * that contains "=" is stored as an "A1c" observation. The handler appends each converted chunk to
 * msg and replaces msg with whatever Insert returns. Text beyond one record, or a partial record,
 * therefore waits for later chunks.
 */
using System;
using System.IO.Ports;

namespace DataServer
{
  public class Vasmetic_20
  {
    SerialPort port = new SerialPort();

    string msg = "";
    string Machine = "";
    Mac_Observation objmac = new Mac_Observation();
    public void load()
    {
      Machine = Util.getApp("Machine");
      GlobalData.DtrEnable = true;
      GlobalData.OpenPort();
      port = GlobalData.comPort;

      port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

      DataLog objLog = new DataLog();
      objLog.strPrefix = "Robin";
      objLog.GeneralLog("Start");


    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {

      if (port.IsOpen == false)
        return;

      int nread = port.BytesToRead;
      byte[] RecData = (new byte[nread]);
      port.Read(RecData, 0, nread);
      string Readings_ = Util.ByteArrayToHexString(RecData).Trim();

      GlobalData.DisplayData(Readings_);
      GlobalData.DisplayDataReading(Util.HexString2Ascii(Readings_));

      msg = msg + Util.HexString2Ascii(Readings_);
      msg = Insert(msg);


    }


    /// <summary>
    /// Only the first 26 characters are parsed per call. For example, 30 buffered characters yield
    /// one record and a returned 4-character remainder, while 20 characters are returned unchanged.
    /// </summary>
    public string Insert(string Data)
    {
      string tempData = Data;
      if (tempData.Length >= 26)
      {
        Data = tempData.Substring(26);
        tempData = tempData.Substring(0, 26);

      }
      else if (tempData.Length == 26)
        Data = "";
      // A 26-character record without "=" is dropped, because only the remainder is returned.
      if (tempData.Length == 26 && tempData.Contains("="))
      {
        Mac_Observation objmac = new Mac_Observation();
        objmac.Machine = Machine;
        objmac.Param = "A1c";
        // Characters 5 to 14 hold the lab number, with underscores and spaces removed; characters
        // 16 to 23 hold the reading.
        objmac.LabNo = tempData.Substring(5, 10).Replace("_", "").Replace(" ", "");
        objmac.Reading = tempData.Substring(16, 8);
        objmac.AddRecord();
        objmac.Insert();
      }
      return Data;
    }

    private void SendACK()
    {
      byte[] data = Util.HexStringToByteArray("06");
      port.Write(data, 0, data.Length);
    }

  }
}
