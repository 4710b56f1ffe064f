/*
 * Reads a serial analyzer that sends a block framed by STX (02) and ETX (03), and turns it into
 * numbered readings for one lab number. The receive handler buffers hex text and passes each
 * complete block to Insert, which reads the values from fixed line and column positions. When
 * isTransfer is set and an ACK arrives, the handler also sends sendData once inside an STX/ETX
 * frame.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
public class PentraDx120_arch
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
    String _RequestCode = "";
    public void load()
    {
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        Machine = Util.getApp("Machine");
    }
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int n = port.BytesToRead;
            byte[] buf = new byte[n];
            port.Read(buf, 0, n);
            string s = Util.ByteArrayToHexString(buf).Trim();
            DataLog dd = new DataLog();
            dd.GeneralLog(s);
            GlobalData.DisplayData(s);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(s));
            msg = msg.Trim() + " " + s.Trim();
            msg = msg.Trim();
            // startIndex becomes 1 after the first send, so later ACKs do not resend the data and
            // go on to the frame check below.
            if (isTransfer && s == "06")
            {
                DataLog dd1 = new DataLog();
                dd1.strPrefix = "1234";
                if (startIndex == 0)
                {
                    // The frame is STX, the text, ETX, a checksum computed over the text alone,
                    // then CR LF.
                    string m_strMsg = Convert.ToChar(2).ToString() + sendData + Convert.ToChar(3).ToString() + Util.computeCheckSum(sendData) + "\r\n";
                    dd1.GeneralLog(m_strMsg);
                    startIndex = 1;
                    byte[] arr = System.Text.Encoding.ASCII.GetBytes(m_strMsg);
                    port.Write(arr, 0, arr.Length);
                    return;
                }
            }

            // Anything not opened by STX is dropped.
            if (!msg.StartsWith("02"))
            {
                msg = "";
            }
            if (msg.StartsWith("02") && msg.EndsWith("03"))
            {
                // The buffer is copied and cleared before Insert, so bytes that arrive next start
                // a new block.
                string rav = msg;
                msg = "";
                Insert(rav);

            }
        }
    }
    public void Insert(string Data)
    {
        DataLog dd = new DataLog();
        Mac_Observation objObs = new Mac_Observation();
        Machine = Util.getApp("Machine");
        try
        {
            dd.strPrefix = "IN";
            dd.GeneralLog(Data.ToString());

            Data = Data.Replace("05", "").Replace("04", "");
            Data = Util.HexString2Ascii(Data);
            Data = Data.Replace("\"", "");
            // Quotes are removed and the block is split on CR, so every position used below is a
            // line index.
            string[] arrResult1 = Data.Split('\r');

            string BarcodeNo = arrResult1[51].Substring(2, 10).Trim();

            int index1 = 1;
            if (BarcodeNo != "")
            {
                objObs.LabNo = BarcodeNo;
                objObs.Machine = Machine;
                for (int index = 2; index < 28; index++)
                {
                    string str2 = arrResult1[index].Substring(2, 5).Split(' ')[0].Replace("S", "").Trim();
                    if (str2 != "")
                    {
                        // A reading that contains a minus sign is logged under WrongReadingDetails
                        // and stored as an empty value.
                        if (str2.Contains("-"))
                        {
                            dd.strPrefix = "WrongReadingDetails";
                            dd.GeneralLog(DateTime.Now + "  BarcodeNo : " + BarcodeNo + "\t" + Machine + "_" + index1 + "\t Reading: " + str2.Trim());
                            objObs.Reading = "";
                        }
                        else
                        {
                            objObs.Reading = Util.GetString(Math.Round(Util.GetDouble(str2), 1));
                        }

                        objObs.Param = Machine + "_" + index1.ToString();
                        objObs.AddRecord();
                        index1++;
                    }
                }
            }
            if (objObs.dtRecord.Rows.Count > 0)
            {
                objObs.Insert();
                // The rows are cleared after Insert.
                objObs.dtRecord.Clear();
            }
        }
        catch (Exception ex)
        {
            DataLog dd1 = new DataLog();
            dd1.strPrefix = "insertexception";
            dd1.GeneralLog(ex.ToString());
        }
    }
}
