/*
 * Receives a framed serial message, acknowledges each chunk and parses the completed message as
 * pipe-delimited text lines. The handler buffers hex chunks in msg from a leading 05 to a trailing
 * 04. Insert converts the message to ASCII and splits it on CRLF. It takes the lab number from
 * order lines and the parameter and reading from result lines, then saves all collected rows in
 * one call.
 */
using System;
using System.IO.Ports;
using Newtonsoft.Json;

namespace DataServer
{
  public class Vesmetic
  {
    SerialPort port = new SerialPort();
    /// <summary>
    /// Hex chunk buffer shared by the handler and Insert; both clear it after a complete message.
    /// </summary>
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

    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
     
      #region Try Catch

      try
      {
        if (port.IsOpen == false)
          return;

        int nread = port.BytesToRead;
        byte[] RecData = (new byte[nread]);
        port.Read(RecData, 0, nread);
        string Readings_ = Util.ByteArrayToHexString(RecData).Trim();
        GlobalData.DisplayData(Readings_);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(Readings_));
        SendACK();

        msg = msg.Trim() + " " + Readings_.Trim();
        msg = msg.Trim();
        if (msg.StartsWith("05") == false)
          msg = "";

        if (msg.StartsWith("05") && msg.EndsWith("04"))
        {
          Insert(msg);
          msg = "";
        }
      }
      catch (Exception ex)
      {
        DataLog objlog = new DataLog();
        objlog.strPrefix = "Exception";
        objlog.GeneralLog(ex.Message);
      }

      #endregion


    }

    private void SendACK()
    {
      byte[] data = Util.HexStringToByteArray("06");
      port.Write(data, 0, data.Length);
    }

    public void Insert(string Data)
    {
      msg = "";
      try
      {
        Data = Data.Replace("05", "").Replace("02", "").Replace("03", "").Replace("04", "").Trim();
        Data = Util.HexString2Ascii(Data);
        string[] Buffer = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");

        string labno = "", param = "", reading = "";
        int len = Buffer.Length;
        Mac_Observation objmac = new Mac_Observation();
        for (int i = 0; i < len; i++)
        {
          // The first pipe field identifies the line: a digit followed by 'O' sets the lab number,
          // and a digit followed by 'R' adds a result.
          string Identifier = Buffer[i].Split('|')[0].ToString();

          if (Identifier.Length == 2 && char.IsDigit(Identifier[0]) && Identifier[1] == 'O')
          {
            labno = Buffer[i].Split('|')[2].ToString();
            // LabNo stays set on the shared object, so each later R line uses it until another O
            // line replaces it.
            objmac.LabNo = labno;

          }
          if (Identifier.Length == 2 && char.IsDigit(Identifier[0]) && Identifier[1] == 'R')
          {
            // The test name is the fifth '^' part of field 2, with Machine prefixed; for example,
            // "1R|1|^^^^GLU|5.4" gives param Machine_GLU and reading "5.4".
            param =Machine+"_"+ Buffer[i].Split('|')[2].ToString().Split('^')[4].ToString();
            reading = Buffer[i].Split('|')[3].ToString();
            objmac.Machine = Machine;
            objmac.Param = param;
            objmac.Suffix = "";
            objmac.Reading = reading;
            // Results are recorded only while LabNo holds a non-empty value.
            if (objmac.LabNo != "")
              objmac.AddRecord();
          }
        }

        // A line with too few fields makes the Split indexing throw; the exception is logged, and
        // nothing from the message is saved.
        if (objmac.dtRecord.Rows.Count > 0)
        {
            objmac.Insert();
        }
      }
      catch (Exception ex)
      {
        DataLog objlog = new DataLog();
        objlog.GeneralLog(ex.Message);
      }
    }
  }
}
