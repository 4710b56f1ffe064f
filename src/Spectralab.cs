/*
 * Reads result lines from the shared serial port and acknowledges every chunk. Once a line opening
 * with byte 30, 31 or 32 and ending in CR LF is gathered, it parses the first line's
 * space-separated tokens into one reading. The rows are not written to the database here. Instead
 * they are passed to a win_Map_Barcode form on the UI thread. load must run first to open the port
 * and attach the handler.
 */
using System;
using System.IO.Ports;

public class Spectralab
{
    SerialPort port = new SerialPort();
    String msg = "";
    string Machine = "";
    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {

        if (port.IsOpen)
        {

            int dataLength = port.BytesToRead;
            byte[] data = new byte[dataLength];
            port.Read(data, 0, dataLength);
            string hexData = Util.ByteArrayToHexString(data).Trim();
            GlobalData.DisplayData(hexData);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(hexData));
            // Each chunk is acknowledged with 06 before it is examined.
            SendACK();
            msg = msg.Trim() + " " + hexData.Trim();
            msg = msg.Trim();

            // Complete lines opening with 30, 31 or 32 go to Insert, which clears msg. Any other
            // complete line is discarded, and an unfinished line keeps accumulating.
            if (msg.StartsWith("32") && msg.EndsWith("0D 0A"))
            {
                Insert(msg);
            }
            else if (msg.StartsWith("31") && msg.EndsWith("0D 0A"))
            {
                Insert(msg);

            }
            else if (msg.StartsWith("30") && msg.EndsWith("0D 0A"))
            {
                Insert(msg);
            }
            else if (msg.StartsWith("00") && msg.EndsWith("0D 0A"))
            {
                msg = "";
            }
            else if (msg.EndsWith("0D 0A"))
            {
                msg = "";
            }
        }

    }
    public void Insert(string Data)
    {
        msg = "";
        try
        {

            Data = Util.HexString2Ascii(Data);
            // Only the first CR-separated line is used.
            string[] str = Data.Split('\r');
            // The line is split on single spaces, so each padding space makes an empty token. The
            // token positions below count those empty tokens.
            string requestCode = str[0].Split(' ')[0].Trim();
            string subString = "";
            string Values = "";
            Mac_Observation objMac = new Mac_Observation();
            if (requestCode != "")
            {
                subString = str[0].Split(' ')[1].Trim();

                // Token 1 is the test name, and the token that holds the value depends on the
                // first name fragment it contains. The fragments are checked in this order: RA 20,
                // CRP 19, URIC 14, BILI 18, UREA 18, NAC 19, ALP 19, CREAT 17, GLUCOUSE 13. A name
                // that matches none of them gives no row.
                if (subString.Contains("RA"))
                {
                    Values = str[0].Split(' ')[20].Trim();

                    objMac.LabNo = requestCode;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + subString;
                    objMac.Reading = (Values.Trim());
                    objMac.AddRecord();
                }
                else if (subString.Contains("CRP"))
                {
                    Values = str[0].Split(' ')[19].Trim();

                    objMac.LabNo = requestCode;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + subString;
                    objMac.Reading = (Values.Trim());

                    objMac.AddRecord();

                }
                else if (subString.Contains("URIC"))
                {
                    Values = str[0].Split(' ')[14].Trim();

                    objMac.LabNo = requestCode;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + subString;
                    objMac.Reading = (Values.Trim());

                    objMac.AddRecord();

                }
                else if (subString.Contains("BILI"))
                {
                    Values = str[0].Split(' ')[18].Trim();

                    objMac.LabNo = requestCode;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + subString;
                    objMac.Reading = (Values.Trim());

                    objMac.AddRecord();

                }
                else if (subString.Contains("UREA"))
                {
                    Values = str[0].Split(' ')[18].Trim();

                    objMac.LabNo = requestCode;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + subString;
                    objMac.Reading = (Values.Trim());

                    objMac.AddRecord();

                }
                else if (subString.Contains("NAC"))
                {
                    Values = str[0].Split(' ')[19].Trim();

                    objMac.LabNo = requestCode;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + subString;
                    objMac.Reading = (Values.Trim());

                    objMac.AddRecord();

                }
                else if (subString.Contains("ALP"))
                {
                    Values = str[0].Split(' ')[19].Trim();
                    objMac.LabNo = requestCode;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + subString;
                    objMac.Reading = (Values.Trim());

                    objMac.AddRecord();

                }
                else if (subString.Contains("CREAT"))
                {
                    Values = str[0].Split(' ')[17].Trim();
                    objMac.LabNo = requestCode;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + subString;
                    objMac.Reading = (Values.Trim());

                    objMac.AddRecord();

                }
                else if (subString.Contains("GLUCOUSE"))
                {
                    Values = str[0].Split(' ')[13].Trim();
                    objMac.LabNo = requestCode;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + subString;
                    objMac.Reading = (Values.Trim());

                    objMac.AddRecord();

                }


            }
            // DataReceived runs off the UI thread, so the form is created through Invoke on a UI
            // control, and it receives a copy of the rows.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                GlobalData.txtAsciiData.Invoke(new EventHandler(delegate
                {
                    DataServer.win_Map_Barcode frmMap = new DataServer.win_Map_Barcode();
                    frmMap.dtRecord = objMac.dtRecord.Copy();
                    frmMap.Show();
                }));
            }

        }
        catch (Exception ex)
        {
            // A line with too few tokens throws before this point and is only logged, so nothing
            // is shown.
            DataLog dl = new DataLog();
            dl.GeneralLog(ex.Message);
        }

    }
    private void SendACK()
    {
        byte[] buff = Util.HexStringToByteArray("06");
        port.Write(buff, 0, buff.Length);

    }
}
