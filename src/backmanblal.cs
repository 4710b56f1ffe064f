/*
 * Receives ASTM-style results from an analyser over the shared serial port, acknowledging every
 * chunk. Each result record is stored under the lab number of the order record before it.
 * port_DataReceived appends each chunk's hex text to msg and keeps it only when it starts with 05
 * (ENQ). On a trailing 04 (EOT), it passes msg to Insert. Insert converts the text to ASCII,
 * splits it into lines and parses records from the third line on.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.IO.Ports;
using System.Data;

public class backmanblal
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    string LabNo = "";
    string Param = "";
    string Reading = "";

    Mac_Observation objObs = new Mac_Observation();


    DataLog dd = new DataLog();

    #region Start Up Events

    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();

        port = GlobalData.comPort;


        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);


    }


    #endregion

    #region Serial Port Comm

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int bytes = port.BytesToRead;
            byte[] k = new byte[bytes];
            port.Read(k, 0, bytes);
            string readBuffer = Util.ByteArrayToHexString(k).Trim();
            GlobalData.DisplayData(readBuffer);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(readBuffer));


            SendACK();
            msg = msg.Trim() + " " + readBuffer.Trim();

            msg = msg.Trim();



            if (!msg.StartsWith("05"))
            {
                msg = "";
            }
            // msg is cleared after Insert as well as inside it, so the next transmission starts
            // from empty text.
            if (msg.StartsWith("05") && msg.EndsWith("04"))
            {
                Insert(msg);
                msg = "";
               
            }
        }
    }

    #endregion

    #region DbSetUP

    public void Insert(string Data)
    {
      
        try
        {
            msg = "";
            // ENQ and EOT pairs are removed from the hex text before it is turned into ASCII.
            Data = Data.Replace("05", "").Replace("04", "").Trim();

            Data = Util.HexString2Ascii(Data);

            string LabNo = "";
            // Lines are split on CR LF. The loop below skips the first two lines and the final
            // element.
            string[] LineData = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");

            Mac_Observation objObs = new Mac_Observation();

           

           for (int i = 2; i < LineData.Length - 1; i++)
            {
                // Substring(2) skips two leading characters of each line before the record type is
                // checked.
                if (LineData[i].Substring(2).StartsWith("O|"))
                {
                    // The sample number is the third field of the O line that matched.
                    LabNo = LineData[i].Split('|')[2].Trim();
                }
                else if (LineData[i].Substring(2).StartsWith("R|"))
                {
                    string Param, reading;
                    // Lines holding user488 take the parameter code as the fourth caret component
                    // of the third field and keep the raw reading. Other lines use ! as the
                    // component separator.
                    if(LineData[i].Contains("user488"))
                    {

                        Param = LineData[i].Split('|')[2].Split('^')[3];

                        reading = LineData[i].Split('|')[3];


                    }
                    else
                    {
                        Param = LineData[i].Split('|')[2].Split('!')[3].Trim();
                                                               
                        reading = LineData[i].Split('|')[3].Trim();
                        // Only the part of the reading before the first ! is kept. For example,
                        // 5.2!N gives 5.2.
                        if(reading.Contains("!"))
                        {
                            reading = reading.Split('!')[0].Trim();
                        }
                        // Absolute counts and @PCT are truncated, not rounded, to two decimals.
                        // For example, 0.567 becomes 0.56, and the placeholder ..... is left as it
                        // is.
                        if (Param.Contains("NE#") || Param.Contains("@PCT") || Param.Contains("LY#") || Param.Contains("MO#")
                            || Param.Contains("EO#") || Param.Contains("BA#") || Param.Contains("NRBC#"))
                        {
                            if (reading != ".....")
                                reading = Util.GetString(TruncateFunction( Util.GetDecimal(reading), 2));
                        }
                    }

                   
                    objObs.LabNo = LabNo.Trim();
                    objObs.Machine = Machine.Trim();
                    objObs.Param = Machine + "_" + Param;
                    objObs.Suffix = "";
                    objObs.Reading = reading;

                    // A row is added only after a lab number has been seen and when the reading is
                    // not --.--.
                    if (LabNo != "")
                    {
                        if (objObs.Reading != "--.--")
                        {

                            objObs.AddRecord();
                        }
                    }


                }


            }


           // Rows from the whole transmission are inserted together, the lab number is logged, and
           // the table is cleared for the next call.
           if (objObs.dtRecord.Rows.Count > 0)
           {
                objObs.Insert();
                dd.strPrefix = "BarcodeDetails";
                dd.GeneralLog(DateTime.Now.ToString("dd:MM:yyyy:HH:mm:ss") + " =>  " + LabNo);
                objObs.dtRecord.Clear();
           }

        }
        catch (Exception ex)
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "Error";
            dl.GeneralLog(ex.GetBaseException().ToString());
           
        }
    }
    #endregion

    private void SendACK()
    {
        byte[] ACK = Util.HexStringToByteArray("06");
        port.Write(ACK, 0, ACK.Length);
    }

    /// <summary>
    /// Scales by 10 to the power of digits, drops the fraction with the cast to int, and scales
    /// back. For example, 3.149 with two digits gives 314 / 100 = 3.14. Negative values move toward
    /// zero, so -3.149 gives -3.14.
    /// </summary>
    public decimal TruncateFunction(decimal number, int digits)
    {
        decimal fpOne = (decimal)Math.Pow(10, digits);
        int i1 = (int)(fpOne * number);
        return ((decimal)i1 / fpOne);
    }

 }
