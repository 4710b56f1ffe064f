/*
 * Talks to a serial-connected analyser in both directions: it receives result frames and stores
 * them as observations, and while isTransfer is set it sends the lines of sendData one frame at a
 * time, each after the device replies "06". port_DataReceived picks the mode for each chunk. In
 * receive mode it acknowledges the chunk, buffers hex text in msg, splits a completed buffer into
 * frames and passes each decoded frame to Insert. Insert reads the lab number and result lines and
 * saves them through a new Mac_Observation for every frame.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
 
public class URIT500B
{
    private SerialPort port = new SerialPort();
    private string msg = "";
    private string Machine = "";
    /// <summary>
    /// Frame number written before each sent line; it runs from 1 to 7 and then wraps to 0.
    /// </summary>
    private int preFix = 1;
    private string sendData = "";
    private Boolean isTransfer = false;
    /// <summary>
    /// Index of the next line in the '\n'-split sendData; it is reset to 0 when the transfer ends.
    /// </summary>
    private int startIndex = 0;

    public string RacNo;
    public string Pos;
    

    private int _testCount = 0;

    private string _RequestCode = "";

    #region Functions
    public void load()
    {
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        Machine = Util.getApp("Machine");
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            if (port.IsOpen)
            {
                int bytes = port.BytesToRead;
                byte[] buffer = new byte[bytes];
               

                port.Read(buffer, 0, bytes);
                string data = Util.ByteArrayToHexString(buffer).Trim();
                DataLog objLog = new DataLog();
                objLog.GeneralLog(data);
                GlobalData.DisplayData(Util.HexString2Ascii(data));
                msg = msg.Trim() + " " + data.Trim();
                msg = msg.Trim();
                // Only a chunk that is exactly "06" moves a transfer forward; any other chunk,
                // even during a transfer, goes to the receive branch.
                if (isTransfer && data == "06")
                {

                    DataLog objLog1 = new DataLog();
                    objLog1.strPrefix = "1234";
                    string[] arr = sendData.Split(new char[1] { '\n' });
                    string tosend;
                    // The element after the last '\n' ends the transfer instead of being sent. For
                    // "A\nB\n" the array is "A", "B", "": A and B go out as frames 1 and 2, and
                    // the third "06" sends character 4 and resets the state.
                    if (startIndex == arr.Length - 1)
                    {
                        msg = "";
                        tosend = Convert.ToChar(4).ToString();                        
                        isTransfer = false;
                        startIndex = 0;
                        preFix = 1;
                    }
                    else
                    {
                        msg = "";
                        tosend = preFix.ToString() + arr[startIndex];
                        // Frame layout: character 2, the frame number, the line, character 3, the
                        // checksum from Util.computeCheckSum over number plus line, then CR LF.
                        tosend = Convert.ToChar(2).ToString() + preFix.ToString() + arr[startIndex] + Convert.ToChar(3).ToString() + Util.computeCheckSum(preFix.ToString() + arr[startIndex]) + "\r\n";
                        startIndex++;
                        preFix++;
                        // After 7 the number becomes 8 and is set to 0 here, so the sequence runs
                        // 1 to 7, then 0, then 1 again.
                        if (preFix > 7)
                            preFix = 0;
                    }


                    objLog1.GeneralLog(tosend);
                    GlobalData.DisplayDataReading(tosend);
                    byte[] writeBytes = System.Text.Encoding.ASCII.GetBytes(tosend);
                    port.Write(writeBytes, 0, writeBytes.Length);
                }
                else
                {
                    SendACK();
                    if (!msg.StartsWith("02"))
                        msg = "";

                    // A buffer ending in "03" can hold several frames. A line break is added
                    // before each "02" and after each "03", "0A" pairs and spaces are removed, and
                    // the split on '\n' leaves one frame per piece.
                    if (msg.StartsWith("02") && msg.EndsWith("03"))
                    {
                        string msg1 = Util.HexString2Ascii(msg);

                        msg = msg.Replace("02", "\r\n02");
                        msg = msg.Replace("03", "03\r\n");
                        msg = msg.Replace("0A", "");
                        msg = msg.Replace(" ", "");
                        string[] ab = msg.Split(new char[1] { '\n' });

                        for (int i = 0; i < ab.Length; i++)
                        {
                            string message = "";
                            if (ab[i].StartsWith("02"))
                            {
                                // Walks the hex pairs after the leading "02" and stops at the
                                // first "03"; the bound j <= Length - 2 keeps Substring(j, 2)
                                // inside the piece.
                                for (int j = 2; j <= ab[i].Length - 2; j = j + 2)
                                {
                                    if (ab[i].Substring(j, 2) == "03")
                                        j = ab[i].Length;
                                    else
                                        message = message + ab[i].Substring(j,2);
                                }
                                message=Util.HexString2Ascii(message);
                                Insert(message);
                            }
                        }
                        
                        msg = "";
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Clearing the buffer on error drops the failed message, so it is not joined to the
            // next one.
            msg = "";
            DataLog objLog = new DataLog();
            objLog.strPrefix = "error";
            objLog.GeneralLog(ex.GetBaseException().ToString());
        }
    }

    public void Insert(string Data)
    {
        string labNo = "";
        Data = Data.Replace("0.2 mg/dL", "");
        string[] Dataarr = Data.Split(new char[1] { '\r' });
        
        string suffix = "";
        string preParam = "";        
        _RequestCode = "";

        try
        {
            if (Dataarr[1].Split(new char[1] { ':' }).Length > 1)
                labNo = Dataarr[1].Split(new char[1] { ':' })[1].Trim();
        }
        catch {}

        Mac_Observation objObservation = new Mac_Observation();

        // Each line has its own try block, so a short or malformed line is logged and the loop
        // moves on to the next one.
        for (int i = 4; i < Dataarr.Length; i++)
        {
            try
            {

                Machine = Util.getApp("Machine");                
                if (!string.IsNullOrEmpty(Dataarr[i]) && labNo != "")
                {
                    suffix = "";
                    // Only the part before the first '-' is kept, so "123-2" becomes "123".
                    if (labNo.Split(new char[1] { '-' }).Length > 1)
                    { 
                        labNo = labNo.Split(new char[1] { '-' })[0];              
                    }
                    string param = Dataarr[i].Substring(1, 4).Trim();
                    string reading = "";
                    // For "UBG" the reading is the third space-separated token; for any other
                    // parameter, characters 4 to 14 are trimmed and the first token is kept.
                    if (param == "UBG")
                    { reading = Dataarr[i].Split(new char[1] { ' ' })[2]; }
                    else
                    {
                        reading = Dataarr[i].Substring(4, 11).Trim();
                        reading = reading.Split(new char[1] { ' ' })[0];
                    }
                    // Word readings are matched without regard to case: "ne" becomes "Negative",
                    // "small" "1+", "middle" "2+" and "large" "3+".
                    if (reading.Trim().ToLower() == "ne")
                        reading = "Negative";
                    else if (reading.Trim().ToLower() == "small")
                        reading = "1+";
                    else if (reading.Trim().ToLower() == "middle")
                        reading = "2+";
                    else if (reading.Trim().ToLower() == "large")
                        reading = "3+";
                    if (preParam != param)
                    {
                        preParam = Machine + "_" + param;
                        if (labNo == "")
                            return;
                        objObservation.LabNo = labNo;                        
                        objObservation.Param = Machine + "_" + param;
                        objObservation.Machine = Machine;
                        objObservation.Reading = reading;
                        objObservation.Suffix = suffix;

                        objObservation.AddRecord();
                    }
                    else
                    {                                                
                        preParam = "";

                    }
                }
            }
            catch (Exception ex)
            {
                msg = "";
                DataLog objLog = new DataLog();
                objLog.strPrefix = "error";
                objLog.GeneralLog(ex.GetBaseException().ToString());
            }
        }

        // Called even when no row was added.
        objObservation.Insert();
    }

    private void SendACK()
    {
        byte[] ACK = Util.HexStringToByteArray("06");
        port.Write(ACK, 0, ACK.Length);
    }

    #endregion
}
