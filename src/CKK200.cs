/*
 * Reads a serial instrument's output, shows each chunk on the display as hex and as ASCII, answers
 * every chunk with a single 06 byte, and adds the hex text to the msg buffer until a whole frame
 * has arrived. Insert then turns that frame into one observation row per text line and saves the
 * rows through Mac_Observation. The handler and Insert share msg, and Insert empties it before it
 * parses.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.IO.Ports;
using System.Net.Sockets;

public class CKK200
{

    SerialPort port = new SerialPort();

    DataTable dtRef = null;
    string msg = "";
    string Machine = "";

    Mac_Observation objMac = new Mac_Observation();

    public void load()
    {

        Machine = Util.getApp("Machine");

        // The DTR flag is set before OpenPort runs, and the handler is attached only after port
        // points at GlobalData.comPort.
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);


    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            if (!port.IsOpen) return;

            int t = port.BytesToRead;
            byte[] Rec = new byte[t];
            port.Read(Rec, 0, t);
            string strRec = Util.ByteArrayToHexString(Rec).Trim();
            GlobalData.DisplayData(strRec);
         
            GlobalData.DisplayDataReading(Util.HexString2Ascii(strRec));
             
                        SendACK();

            msg = msg.Trim() + " " + strRec.Trim();
            msg = msg.Trim();
            // A buffer that does not begin with 7E is thrown away, so bytes that arrive before a
            // frame start are never kept in front of it.
            if (!msg.StartsWith("7E"))
                msg = "";

            if (msg.StartsWith("7E") && msg.EndsWith("40"))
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
        msg = "";
        try
        {



            Data = Data.Replace("05", "").Replace("04", "");

            Data = Util.HexString2Ascii(Data.Trim());

            string[] v = Data.Split('\n');

            string LabNo = "";
            string Param = "";
            string Reading = "";

            Mac_Observation obj = new Mac_Observation();
            // The lab number is field 5 of the first line, split on backticks. Each line except
            // the last gives one row: the name is field 2 and the value is field 3. For example,
            // fields "..`..`GLU^`5.6" give Param Machine_GLU and Reading 5.6.
            LabNo = v[0].Split('`')[5].Trim();

            for (int i = 0; i < v.Length - 1; i++)
            {
                
                Param = v[i].Split('`')[2].ToString().Trim().Replace("^", "").Trim();
                Reading = v[i].Split('`')[3].Trim();

              

                obj.LabNo = LabNo;
                obj.Machine = Machine;
                obj.Param = Machine + "_" + Param;
                obj.Suffix = "";
                obj.Reading = Reading;

                obj.AddRecord();
            }
            if (obj.dtRecord.Rows.Count > 0)
            {

                obj.Insert();

            }

        }

        catch (Exception ex)
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "Exception";
            dl.GeneralLog(ex.Message);
        }
    }




    void SendACK()
    {
        Byte[] SendBytes = Util.HexStringToByteArray("06"); // ACK

        port.Write(SendBytes, 0, SendBytes.Length);
    }

}
