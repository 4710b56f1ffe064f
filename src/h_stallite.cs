/*
 * Reads framed records from a serial instrument and stores their results. load sets DTR through
 * GlobalData before opening the shared port, then attaches the data handler. Each chunk is
 * answered with 06 and added as hex text to msg, which is dropped unless it begins with 05. Once
 * it also ends with 04, Insert converts it to text. "O|" lines set the lab number and "R|" lines
 * give a parameter and reading, which are collected and inserted together. Exceptions in the
 * handler and in Insert are logged under separate prefixes.
 */
using System;

public class H_stallite
{

    System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();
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

        port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(port_DataReceived);
    }

    private void port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        try
        {
            if (!port.IsOpen)
            {
                return;
            }
            int numBytes = port.BytesToRead;
            byte[] buffBytes = new byte[numBytes];
            port.Read(buffBytes, 0, numBytes);
            string strASTM = Util.ByteArrayToHexString(buffBytes).Trim();
            GlobalData.DisplayData(strASTM);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(strASTM));
            SendACK();
            msg = msg.Trim() + " " + strASTM.Trim();
            msg = msg.Trim();
            if (!msg.StartsWith("05"))
                msg = "";            
            // Insert clears msg, so the buffer is empty again after every complete message.
            if (msg.StartsWith("05") && msg.EndsWith("04"))
            {
                Insert(msg);
            }
        }
        catch (Exception exp)
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "Exceptionport";
            dl.GeneralLog(exp.Message);
        }
    }

    public void Insert(string Data)
    {
        msg = "";
        try
        {
            // The 05 and 04 tokens are removed while the data is hex text, before it is converted
            // to characters.
            Data =  Data.Replace("05", "").Replace("04", "");
            Data =Util.HexString2Ascii(Data.Trim());
            // The loop stops before the last piece, so any text after the final newline is
            // ignored.
            string[] line = Data.Split('\n');
            string LabNo = "", Param = "", Reading = "";
            // A new collector is built for each message; the field of the same name is not used
            // here.
            Mac_Observation objMac = new Mac_Observation();

            for (int i = 0; i < line.Length - 1; i++)
            {
                // The "O|" test runs first, so a line that contains both markers is taken as an
                // order line.
                if (line[i].Contains("O|"))
                {
                    // For "O|1|L123|..." the split gives "O", "1", "L123", so LabNo is "L123".
                    LabNo = line[i].Split('|')[2].Trim();
                }
                else if (line[i].Contains("R|"))
                {
                    // For "R|1|^^^GLU|5.4|..." Param becomes "GLU" with the carets removed and
                    // Reading becomes "5.4". With Machine "M", the stored parameter is "M_GLU".
                    Param = line[i].Split('|')[2].Replace("^","").Trim();
                    Reading = line[i].Split('|')[3].Trim();
                    objMac.LabNo = LabNo;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + Param;
                    objMac.Suffix = "";
                    objMac.Reading = Reading;
                    // A result is recorded only when an order line has already set a lab number
                    // and the reading is not empty.
                    if (LabNo != "")
                    {
                        if (objMac.Reading  != "")
                            objMac.AddRecord();
                    }
                }
            }
            // Nothing is written when no result qualified.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();


            }
        }
        catch (Exception exg)
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "Exceptioninsert";
            dl.GeneralLog(exg.Message);
        }
    }

    private void SendACK()
    {
        byte[] b = Util.HexStringToByteArray("06");
        port.Write(b, 0, b.Length);
    }
}
