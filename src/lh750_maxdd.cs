using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;

public class lh750_maxdd
{
    SerialPort port = new SerialPort();
    public string RacNo;
    public string Pos;
    string msg = "";
    string Machine = "";
    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();

        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);

            string data = Util.ByteArrayToHexString(buffer).Trim();
            DataLog log = new DataLog();
            log.strPrefix = "RECEIVE";
            log.GeneralLog(data + "->");
            GlobalData.DisplayData(data);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(data));

            msg = msg.Trim() + " " + data.Trim();
            msg = msg.Trim();
            // Any buffer that does not open with 30 is cleared, so a frame is caught only when a
            // chunk begins with 30. This handler writes no reply to the port.
            if (!msg.StartsWith("30"))
            {
                msg = "";

            }
            if (msg.StartsWith("30") && msg.EndsWith("03"))
            {
                log.strPrefix = "";
                log.GeneralLog(msg + "->Lenght:" + msg.Length);
                // A frame that ends with 03 but is 2000 characters or shorter keeps accumulating.
                // Before Insert, the text is copied and msg is cleared so later chunks begin
                // fresh.
                if (msg.Length > 2000)
                {
                    string msg1 = msg;
                    msg = "";
                    Insert(msg1);
                }
            }
        }
    }

    public void Insert(string Data)
    {

        string strResult = Util.HexString2Ascii(Data);
        Mac_Observation objAnalizerResult = new Mac_Observation();
        // Drops the first two tokens, the block headers "02 30 31 " to "02 30 35 ", and every 0A
        // and 2D token.
        Data = Data.Substring(6);
        Data = Data.Replace("02 30 31 ", "").Replace("02 30 32 ", "").Replace("02 30 33 ", "").Replace("02 30 34 ", "").Replace("02 30 35 ", "").Replace("0A ", "").Replace("2D ", "");
       
        string[] List = Data.Split(' ');
        Data = "";
        // Stopping at List.Length - 2 leaves out the last two tokens. Each 03 token cuts 14
        // characters: itself and the four tokens before it.
        for (int j = 0; j < List.Length - 2; j++)
        {
            Data = Data + " " + List[j];
            Data = Data.Trim();
            if (List[j] == "03")
            {
                Data = Data.Substring(0, Data.Length - 14);
            }
        }
       
        string RealData = Util.HexString2Ascii(Data);
        string[] arrStr = RealData.Split('\r');

        string PatientID = "";
        try
        {
            objAnalizerResult.LabNo = "";
            PatientID = "";

            for (int j = 10; j <= arrStr.Length - 1; j++)
            {
                if (!arrStr[j].Contains("ID1STATUS P"))
                {
                    if (arrStr[j].Contains("ID1 "))
                    {
                        // Takes the second word of an ID1 line as the lab number, set on the
                        // single object that later records reuse.
                        PatientID = objAnalizerResult.LabNo = arrStr[j].ToString().Split(' ')[1].Trim();
                    }
                    else if (arrStr[j].StartsWith("WBC"))
                    {
                        // The WBC block is read as ten lines from the WBC line; a line without a
                        // space has no reading.
                        for (int i = j; i < j + 10 && i < arrStr.Length; i++)
                        {
                            string Param = arrStr[i].ToString().Split(' ')[0].Trim();
                            string Result = arrStr[i].Contains(" ") ? arrStr[i].ToString().Split(' ')[1].Trim() : "";
                            objAnalizerResult.Param = Machine + "_" + Param;
                            objAnalizerResult.Machine = Machine;
                            objAnalizerResult.Reading = Result.Trim();
                            if (Result != "")
                            {
                                objAnalizerResult.AddRecord();
                                Param = "";
                                Result = "";
                            }

                        }
                    }
                    
                }
                if (arrStr[j].Contains("Y#"))
                {
                    // From a Y# line, up to 14 lines are read, bounded by the array, and lines of
                    // six characters or fewer are skipped. With Machine "M1", "RBC 4.50" gives
                    // Param "M1_RBC" and Reading "4.50", while "MCV 9" is too short and is
                    // skipped.
                    for (int i = j; i < j + 14 && i < arrStr.Length; i++)
                    {
                        if (arrStr[i].Length > 6)
                        {
                            string Param = arrStr[i].ToString().Split(' ')[0].Trim();
                            string Result = "";
                            if (arrStr[i].Contains(" "))
                                Result = arrStr[i].ToString().Split(' ')[1].Trim();
                            else
                                Result = "";

                            objAnalizerResult.Param = Machine + "_" + Param;
                            objAnalizerResult.Machine = Machine;
                            objAnalizerResult.Reading = Result.Trim();
                            if (Result != "")
                            {
                                objAnalizerResult.AddRecord();
                                Param = "";
                                Result = "";
                            }

                        }
                    }
                }

                

            }
            // The collected rows are written once and then cleared. The catch also clears them and
            // logs the full exception text.
            if (objAnalizerResult.dtRecord.Rows.Count > 0)
            {
                objAnalizerResult.Insert();
                objAnalizerResult.dtRecord.Clear();
            }

        }
        catch (Exception ex)
        {
            new DataLog { strPrefix = "ERROR" }.GeneralLog(ex.ToString());
            objAnalizerResult.dtRecord.Clear();
        }
    }
    void SendACK()
    {
        byte[] hexdata = Util.HexStringToByteArray("06");
        port.Write(hexdata, 0, hexdata.Length);
    }
    string sendData = "";
    bool isTransfer = false;
    int startIndex = 0;

}
