/*
 * Collects a serial electrolyte report in the msg buffer. After a 500 ms pause with no further
 * bytes, it parses the buffer if it starts with a fixed hex prefix. Insert turns the report into
 * rows for Na, K, Ca and Cl and opens a win_Map_Barcode window with a copy of them on the UI
 * thread.
 */
using MySql.Data.MySqlClient;
using System;
using System.IO.Ports;
using System.Net.Sockets;

public class CkkElectrolyte
{

    SerialPort port = new SerialPort();


    string msg = "";
    string Machine = "";
    string LabNo = "";
    string Param = "";
    string Reading = "";

    Mac_Observation objObs = new Mac_Observation();


    public void load()
    {

        Machine = Util.getApp("Machine");

        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;

        int t = port.BytesToRead;
        byte[] Rec = new byte[t];
        port.Read(Rec, 0, t);
        string strRec = Util.ByteArrayToHexString(Rec).Trim();
        GlobalData.DisplayData(strRec);
       
        GlobalData.DisplayDataReading(Util.HexString2Ascii(strRec));


        msg = msg.Trim() + " " + strRec.Trim();
        msg = msg.Trim();


        // A report comes in several chunks; it is parsed once no more bytes follow a short pause.
        System.Threading.Thread.Sleep(500);
        if (port.BytesToRead > 0) return;

        // Only a buffer that starts with this prefix is parsed, and it is cleared afterwards.
        if (msg.StartsWith("1B 21 00 06 50 06 41 06 54 49 45 4E 54"))
        {
            Insert(msg);
            msg = "";
        }
    }

    public void Insert(string Data)
    {

      



        msg = "";
        try
        {


            // These hex pairs are removed before the text is converted to ASCII, and the report is
            // then split into lines on NUL characters.
            Data = Data.Replace("1B", "").Replace("06", "").Replace("0A", "").Replace("09", "");

            Data = Util.HexString2Ascii(Data.Trim());

            Mac_Observation obj = new Mac_Observation();

            
            string LabNo = "";
            string Param = "";
            string Reading = "";

            string[] v = Data.Split('\0');

             

            // The lab number is v[1] with the label text and '!' removed.
            LabNo = v[1].Replace("PATIENT ID:", "").Replace("!", "").Trim();

            // Lines from index 6 to the second-to-last are searched. Each name takes its value
            // from a different space-separated token: Na 2, K 3, Ca 1, Cl 2. For example, "Na =
            // 140!" gives Reading 140.
            for (int i = 6; i <= v.Length - 2; i++)
            {

                if (v[i].Contains("Na"))
                {
                    Param = v[i].Split(' ')[0].Replace("\0", "").Trim();
                    Reading = v[i].Split(' ')[2].Replace("!","").Trim();

                    
                   
                obj.LabNo = LabNo;
                obj.Param = Machine + "_" + Param;
                obj.Machine = Machine;
                obj.Reading = Reading;

           }

                if (v[i].Contains("K"))
                {
                    Param = v[i].Split(' ')[0].Replace("\0", "").Trim();
                    Reading = v[i].Split(' ')[3].Replace("!", "").Trim();

                    
                    obj.LabNo = LabNo;
                    obj.Param = Machine + "_" + Param;
                    obj.Machine = Machine;
                    obj.Reading = Reading;

                }

                if (v[i].Contains("Ca"))
                {
                    // Removing '!', '=' and 'i' from the first token turns "iCa=" into Ca.
                    Param = v[i].Split(' ')[0].Replace("!", "").Replace("=", "").Replace("i", "").Trim();
                    Reading = v[i].Split(' ')[1].Replace("!", "").Trim();

                

                    obj.LabNo = LabNo;
                    obj.Param = Machine + "_" + Param;
                    obj.Machine = Machine;
                    obj.Reading = Reading;

                }

                if (v[i].Contains("Cl"))
                {
                    Param = v[i].Split(' ')[0].Replace("!", "").Replace("=", "").Replace("i","").Trim();
                    Reading = v[i].Split(' ')[2].Replace("!", "").Trim();

                    obj.LabNo = LabNo;
                    obj.Param = Machine + "_" + Param;
                    obj.Machine = Machine;
                    obj.Reading = Reading;

                }
                // A row is added only when a name is set and the value is not "----". Clearing
                // Param afterwards stops a later line with no match from adding the same values
                // again. If one line matches several names, the last check wins.
                if (obj.Param != "")
                {
                    if (obj.Reading != "----")
                    {
                        obj.AddRecord();
                        obj.Param = "";
                    }
                }

            }

            if (obj.dtRecord.Rows.Count > 0)
            {
                // The rows are not saved here. A copy goes to the window, which is created through
                // Invoke on txtAsciiData so that it is built on that control's UI thread.
                GlobalData.txtAsciiData.Invoke(new EventHandler(delegate
                {
                    DataServer.win_Map_Barcode f1 = new DataServer.win_Map_Barcode();
                    f1.dtRecord = obj.dtRecord.Copy();
                    f1.Show();


                }));
            }

        }

        catch (Exception ex)
        {
            DataLog dl = new DataLog();
            dl.GeneralLog(ex.Message);
        }
    }





    void SendACK()
    {
        Byte[] SendBytes = Util.HexStringToByteArray("06"); // ACK

        port.Write(SendBytes, 0, SendBytes.Length);
    }




}
