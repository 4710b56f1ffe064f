/*
 * Receives results from an analyser over the shared serial port, with DTR enabled before the port
 * opens. Each chunk is acknowledged and appended to a hex buffer, which is kept only while it
 * begins with 05. Once the buffer also ends with 04, Insert decodes it into lines, pairs each R|
 * record with the latest O| record's lab number, and saves the readings in one batch. Exceptions
 * in both steps are written to the log instead of reaching the caller.
 */
using System;



using System.Linq;



using System.Net.Sockets;


using System.IO.Ports;

public class AutoQuant200i
{
    SerialPort port = new SerialPort();

    System.Data.DataTable dtRef = null;

    string msg = "";
    string Machine = "";
    Mac_Observation objMac = new Mac_Observation();
    public void load()
    {

        Machine = Util.getApp("Machine");
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;

        port.DataReceived += port_DataReceived;

    }

    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            if (!port.IsOpen) return;

            int Bytes = port.BytesToRead;
            byte[] RXBuffer = new byte[Bytes];

            port.Read(RXBuffer, 0, Bytes);
            string message = Util.ByteArrayToHexString(RXBuffer).Trim();
            GlobalData.DisplayData(message);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(message));
            SendACK();
            msg = msg.Trim() + " " + message.Trim();

            msg = msg.Trim();

            // The buffer must begin with ENQ (05); parsing only starts once it ends with EOT (04).
            if (!msg.StartsWith("05"))
                msg = "";

            if (msg.StartsWith("05")
                && msg.EndsWith("04"))
            {
                Insert(msg);
            }
        }
        catch (Exception ex)
        {

            DataLog dl = new DataLog();
            dl.strPrefix = "Exception";
            dl.GeneralLog(ex.Message);

        }
    }




    public void Insert(string Data)
    {

        DataLog dlc = new DataLog();
        dlc.strPrefix = "DATA RECEIVE";
        dlc.GeneralLog(Data);
        msg = "";
        try
        {

            // Dropping 05 and 04 and turning each 02 into 0D makes every frame start on a new line
            // once decoded, so splitting on carriage return yields one record per piece.
            Data = Data.Replace("05", "").Replace("04", "").Replace("02", "0D");

            Data = Util.HexString2Ascii(Data.Trim());


            string[] arrayData = Data.Split('\r');

            string LabNo ="";

            string Param="";
            string Result="";

            Mac_Observation Observe =new Mac_Observation();

            // The last split piece is skipped because it follows the final carriage return.
            for (int j = 0; j < arrayData.Length - 1; j++)
            {
                if (arrayData[j].Contains("O|"))
                {

                    // The lab number is the third field of the O record, up to its first ^.
                    LabNo = arrayData[j].Split('|')[2].Trim().Split('^')[0].Trim();

                }
                else if (arrayData[j].Contains("R|"))
                {

                    // The test code is the fourth ^-part of the third field, and the reading is
                    // the fourth field. An R record that comes before any O record gets an empty
                    // lab number.
                    Param = arrayData[j].Split('|')[2].ToString().Split('^')[3].Trim();
                    Result = arrayData[j].Split('|')[3].Trim();
                   

                    Observe.LabNo = LabNo;
                    Observe.Machine = Machine;
                    Observe.Param = Machine + "_" + Param;
                    Observe.Suffix = "";

                    Observe.Reading = Result;
                    Observe.AddRecord();

                }

            }

            if (Observe.dtRecord.Rows.Count > 0)
            {

                Observe.Insert();
            }

        }

        catch (Exception ex)
        {

            DataLog dl = new DataLog();
            dl.strPrefix = "Exception";
            dl.GeneralLog(ex.Message);

        }


    }





    private void SendACK()
    {

        byte[] DataAck = Util.HexStringToByteArray("06");

        port.Write(DataAck, 0, DataAck.Length);

    }
}
