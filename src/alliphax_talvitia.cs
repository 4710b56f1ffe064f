/*
 * Receives result messages from an instrument on the shared serial port and saves one reading per
 * message. port_DataReceived displays and acknowledges every chunk as it arrives, collects hex
 * text that begins with 02, and hands it to Insert once it ends with 03. Insert converts the
 * message to text split on spaces, takes the sample ID and the reading, and stores them through
 * Mac_Observation. load must run first to set DTR, open the port and subscribe the handler.
 */
using System;
using System.IO.Ports;
using System.Text;

public class Alliphax_talvitia
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    Mac_Observation objMac = new Mac_Observation();

    public void load()
    {
        #region Load
        Machine = Util.getApp("Machine");
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        #endregion
    }

    #region SerialData
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            if (port.IsOpen)
            {
                int bytes = port.BytesToRead;
                byte[] buffer = new byte[bytes];
                port.Read(buffer, 0, bytes);
                string strData = Util.ByteArrayToHexString(buffer).Trim();

                GlobalData.DisplayData(strData);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(strData));
                // Every received chunk is acknowledged at once, before the buffer is checked for a
                // complete message.
                SendACK();
                msg = msg.Trim() + " " + strData.Trim();
                msg = msg.Trim();

                // A buffer that does not start with the 02 pair is discarded, so collection only
                // begins at the start of a message.
                if (!msg.StartsWith("02 ") && msg != "02")
                {
                    msg = "";
                }
                // The spaces in both tests make them match whole hex pairs at each end.
                if ((msg.StartsWith("02 ")) && (msg.EndsWith(" 03")))
                {
                    Insert(msg);
                }

            }
        }
        catch (Exception Ex)
        {
            new DataLog { strPrefix = "Exception" }.GeneralLog(Ex.Message);
            // After a failure, the partial message is discarded.
            msg = "";
        }
    }
    #endregion
    public void Insert(string Data)
    {
        #region Insert
        // msg is cleared before parsing, so the next message starts empty even if parsing fails.
        msg = "";
        try
        {
            string strSampleID = "";

            Data = Util.HexString2Ascii(Data.Trim());
            string[] strArr = Data.Split(new char[] { ' ' });

            // i stays 1, so every reading is stored under Param Machine_1.
            int i = 1;
            Mac_Observation objObservation = new Mac_Observation();
            string Reading = "";    
            if (strArr[0].Contains("R"))
            {
                #region R
                // The first token must contain R; its characters from index 4 onward form the
                // sample ID.
                strSampleID = strArr[0].Substring(4).Trim();
                if (strSampleID != "")
                {
                    try
                    {

                        objObservation.LabNo = strSampleID;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + i;
                        // Where the reading sits depends on the sample ID: with a 13-character ID
                        // it is characters 7 to 9 of the third token, otherwise of the fourth.
                        if (strSampleID.Length == 13)
                        {
                            Reading = strArr[2].Substring(7, 3).Trim();
                        }
                        else
                        {
                            Reading = strArr[3].Substring(7, 3).Trim();
                        }
                        
                        string Result = "";
                        if (Reading != "")
                        {
                            // The reading is rounded to one decimal, and a one-character result
                            // such as 5 is padded to 05; an empty reading is stored as an empty
                            // string.
                            Result =Util.GetString(Math.Round(Util.GetDouble(Reading),1));
                            if (Result.Length < 2) Result = "0" + Result;
                        }
                        objObservation.Reading = Result;
                        objObservation.Suffix = "";
                        objObservation.AddRecord();

                    }
                    catch (Exception Ex)
                    {
                        DataLog dl = new DataLog();
                        dl.strPrefix = "Error";
                        dl.GeneralLog(Ex.GetBaseException().ToString());
                    }
                }
                #endregion

            }
            if (objObservation.dtRecord.Rows.Count > 0)
            {
                objObservation.Insert();
            }

        }
        catch (Exception Ex)
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "Error";
            dl.GeneralLog(Ex.GetBaseException().ToString());
        }
        #endregion
    }
    private void SendACK()
    {
        byte[] value = Util.HexStringToByteArray("06");
        port.Write(value, 0, value.Length);
    }

}
