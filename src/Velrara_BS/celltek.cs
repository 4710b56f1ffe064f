using System;
using System.Linq;
using System.IO.Ports;
namespace Velrara_BS
{
    public class celltek
    {
         SerialPort port = new SerialPort();
         string msg = "";
         string Machine = "";
         public string RacNo;
        public int Prefix;
        public string Pos;
        string sendData = "";
         bool isTransfer = false;
        int startIndex = 0;
        string _RequestCode = "";
         public void load()
         {
             GlobalData.OpenPort();
             port = GlobalData.comPort;
             port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
             Machine = Util.getApp("Machine");
             // Shows the configured machine name with a fixed label in the display.
             GlobalData.DisplayData(Machine.ToString()+" - OM \t RPS - CALLARO");
         }
         void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
         {
             if (port.IsOpen)
             {
                 int byteCount = port.BytesToRead;
                 byte[] buffer = new byte[byteCount];
                 port.Read(buffer, 0, byteCount);

                 string strData = Util.ByteArrayToHexString(buffer).Trim();
                 DataLog dl = new DataLog();
                 dl.GeneralLog(strData);

                 GlobalData.DisplayData(strData);

                 GlobalData.DisplayDataReading(Util.HexString2Ascii(strData));
                 msg = msg.Trim() + " " + strData.Trim();
                 msg = msg.Trim();
                 
                 DataLog dlLog = new DataLog();
                  if (!msg.StartsWith("01"))
                 {
                     msg = "";
                 }

                 // The length test keeps a short buffer that happens to end in "04" from being
                 // taken as a full report; it counts characters of the buffered hex text.
                 if (msg.StartsWith("01") && msg.EndsWith("04") && msg.Length > 200)
                 {
                     dlLog.strPrefix = "insertdataif";
                     dlLog.GeneralLog(msg);
                     string dataString = msg;
                     msg = "";
                           Insert(dataString);
                    }
             }
         }
         public void Insert(string Data)
         {
             DataLog dl = new DataLog();
             Mac_Observation mac = new Mac_Observation();
             Machine = Util.getApp("Machine");
             try
             {
                 dl.strPrefix = "IN";
                 dl.GeneralLog(Data.ToString());

                 Data = Data.Replace("05", "").Replace("04", "");
                 Data = Util.HexString2Ascii(Data);

            
                 string patientId = "";
                 string param = "";
                 string reading = "";


                 string[] displayData = System.Text.RegularExpressions.Regex.Split(Data, "\r\n"); ; 
                 
                 for (int i = 8; i < 43; i++)
                 {

                     if (displayData[i].Contains("Patient ID:"))
                     {
                         // "Patient ID:" is 11 characters long, so Substring(11) keeps only the
                         // text after the label.
                         patientId = displayData[i].Substring(11).Trim();
                     }
                   
                    if (patientId != "" && i>20)
                     {
                       
                         // Column 0 is the parameter name and column 2 the value, so a line with
                         // fewer than two tabs throws and the whole report is dropped, with only
                         // the exception message logged.
                         param = displayData[i].Split('\t')[0].Trim();

                         reading = displayData[i].Split('\t')[2].Trim();
                         
                         mac.Machine = Machine.Trim();
                         mac.LabNo = patientId.Trim();
                         mac.Param = Machine + "_" + param.Trim();
                         mac.Reading = reading.Trim();
                         mac.Suffix = "";

                         GlobalData.DisplayDataReading(patientId + "=> " + param + "= " + reading);
                         mac.AddRecord();
                     }

                        
                 }
                 if (mac.dtRecord.Rows.Count > 0)
                 {
                     mac.Insert();
                 }

             }
             catch (Exception ex)
             {
                 DataLog dLog = new DataLog();
                 dLog.strPrefix = "Exception";
                 dLog.GeneralLog(ex.Message);
             }
         }
    }
}
