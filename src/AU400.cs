/*
 * Reads fixed-position result messages from the shared serial port and stores them through
 * Mac_Observation. port_received collects hex text until it starts with 02 and ends with 03.
 * Insert then decodes it to ASCII, takes the lab number and a run of ten-character result slots,
 * and names each result Machine_1, Machine_2 and so on by position.
 */
using System;
using System.Data;
using System.IO.Ports;

public class AU400
{
    SerialPort Port = new SerialPort();
    string Machine = "";
    string msg = "";
    DataTable dt = new DataTable();
    DataLog dl = new DataLog();
    Mac_Observation objmac = new Mac_Observation();
    string Labno = "";
    string Param = "";
    string Reading = "";
    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        Port = GlobalData.comPort;
        Port.DataReceived += new SerialDataReceivedEventHandler(port_received);
    }
    void port_received(object sender, SerialDataReceivedEventArgs e)
    {
        if (Port.IsOpen == false) return;
        int iBytesToRead = Port.BytesToRead;
        byte[] arrByte = new byte[iBytesToRead];
        Port.Read(arrByte, 0, iBytesToRead);
        string strHex = Util.ByteArrayToHexString(arrByte).Trim();
        GlobalData.DisplayData(strHex);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(strHex));
        msg += strHex.Trim();
        // Text that does not start with STX is discarded, so a chunk arriving before the frame
        // start is lost.
        if (!msg.StartsWith("02")) { msg = ""; return; }
        try
        {
            if (msg.StartsWith("02") && msg.EndsWith("03"))
            {
                Insert(msg);
                msg = "";
            }
        }
        catch (Exception ex)
        {
            dl.strPrefix = "EROR";
            dl.GeneralLog(ex.ToString());
        }

    }

    public void Insert(string Data)
    {
        try
        {
            string data1 = Util.HexString2Ascii(Data);
            string data2 = Util.HexString2Ascii(Data);
            // The lab number is the four characters from offset 14; results start at offset 111.
            Labno = data2.Substring(14, 4).Trim();
            string code = data2.Substring(111);
            int temp = 1;
            objmac.LabNo = Labno;
            objmac.Machine = Machine;
            // With i += 9 plus the loop step, each slot is ten characters, and the reading is the
            // slot up to its last space: "    12.5 N" gives "12.5". A slot with no space throws
            // and is logged, and the insert is skipped.
            for (int i = 0; i < code.Length - 4; i++)
            {
                string value = code.ToString().Substring(i, Math.Min(10, code.Length - i));

                int in1 = value.LastIndexOf(' ');
                Reading = value.Substring(0, in1);

                Param = Machine + "_" + temp;
                objmac.Param = Param;
                objmac.Reading = Reading.Trim();
                objmac.AddRecord();
                temp += 1;
                i += 9;
            }
            if (objmac.dtRecord.Rows.Count > 0)
            {
                objmac.Insert();
            }
        }
        catch (Exception ex)
        {
            dl.strPrefix = "ERORData";
            dl.GeneralLog(ex.ToString());
        }

    }

}
