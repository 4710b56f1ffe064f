/*
 * Collects serial chunks into one hex-text frame that begins with 02 and ends with 03, then reads
 * a line-oriented report out of it. load sets GlobalData.DtrEnable, opens the shared port and
 * hooks port_DataReceived, which acknowledges each chunk and passes a complete frame to Insert.
 * Insert converts the frame to text, takes the lab number from the third line and turns later
 * lines into parameter and reading records stored through objObs.
 */
using System;
using System.IO.Ports;
using System.Data;

public class ClinicAdventos_Evmeria 
{
    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    string msg = "";
    string Machine = "";
    Mac_Observation objMac = new Mac_Observation();
    public void load() 
    {
        Machine = Util.getApp("Machine");
        GlobalData.DtrEnable = true;

        GlobalData.OpenPort();
        port = GlobalData.comPort;

        port.DataReceived +=new SerialDataReceivedEventHandler(port_DataReceived);            
    }

    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            if (port.IsOpen)
            {
                int count = port.BytesToRead;

                byte[] bbInput = new byte[count];


                port.Read(bbInput, 0, count);

                string Data = Util.ByteArrayToHexString(bbInput).Trim();
                GlobalData.DisplayData(Data);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(Data));

                SendACK();

                msg = msg.Trim() + " " + Data.Trim();
                msg = msg.Trim();

                // A chunk that does not continue a frame starting with 02 empties the buffer.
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
        catch (Exception) { 
        
        }
    }

    public void Insert(String Data)
    {
        msg = "";
        try
        {
            
            objMac.Machine = Machine;
            Data = Util.HexString2Ascii(Data.Trim());
            String[] sample = Data.Split((char)0x0D);
            String[] samp = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");

            string LabNo = "";

            Mac_Observation objObs = new Mac_Observation();

            string readValue = "";

            for (int j = 1; j < samp.Length-1; j++)
            {
                LabNo = samp[2].Replace("ID=", "").Replace(")", "").Trim();
                objMac.LabNo = LabNo;
                //remove header tag
                if (j > 3)
                {
                    objObs.LabNo = LabNo;
                    objObs.Machine = Machine;
                    objObs.Param = Machine + "_" + samp[j].Substring(0, 4).Trim();
                    objObs.Suffix = "";

                    // The value starts at character 11, unit texts are stripped, and the final
                    // Replace removes every remaining capital L, e.g. ' 100 mg/dl' becomes '100'.
                    // A line shorter than 11 characters throws, the catch logs it, and no record
                    // from that frame is stored.
                    readValue = samp[j].Substring(11).Replace("RB", "").Replace("WB", "").Replace("\r", "").Replace("umol/l", "").Replace("g/l", "").Replace("Ery/ul", "").Replace("mg/dl", "").Replace("C/ul", "").Replace("umol/L", "").Replace("mmol/L", "").Replace("Ery/uL", "").Replace("g/L", "").Replace("Leu/uL", "").Replace("E.U./d", "").Replace("L", "").Trim();

                    if (readValue == "neg")
                    {
                        readValue = "Negative";
                    }
                    else if (readValue == "norm")
                    {
                        readValue = "Normal";
                    }
                    else if (readValue == "pos")
                    {
                        readValue = "Positive";
                    }
                    objObs.Reading = readValue;
                    if (LabNo != "")
                    {
                        if (objObs.Reading != "") objObs.AddRecord();
                    }
                }
            }

            if(objObs.dtRecord.Rows.Count>0){
                objObs.Insert();
            }

        }
        catch (Exception ex)
        {
            new DataLog() { strPrefix = "Exception" }.GeneralLog(ex.ToString());
        }
    }

    private void SendACK()
    {
        
        byte[] response = Util.HexStringToByteArray("06");

        port.Write(response, 0, response.Length);

    }

}
