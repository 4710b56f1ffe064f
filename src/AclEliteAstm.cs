/*
 * Reads ASTM-style messages from an instrument over the shared serial port and answers every
 * received chunk with ACK. Once a message from ENQ to EOT has built up in msg, Insert stores its
 * result records through Mac_Observation.
 */
using System;
using System.IO.Ports;

public class AclEliteAstm {
    private SerialPort port = new SerialPort();
    private string msg =  "";
    private string Machine = "";
    Mac_Observation objObs = new Mac_Observation();
    public void load() {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }   
    /// <summary>
    /// Sends ACK for every chunk, whatever it holds, before checking it; chunks that arrive without
    /// a preceding ENQ are discarded.
    /// </summary>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e) {
        if (!port.IsOpen) return;
        Int32 iBytes = port.BytesToRead;
        byte[] bytResponse = new byte[iBytes];
        port.Read(bytResponse, 0, iBytes);
        string hexString = Util.ByteArrayToHexString(bytResponse).Trim();
        GlobalData.DisplayData(hexString);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(hexString));
        SendACK();
        msg = msg.Trim() + " " + hexString.Trim();
        msg = msg.Trim();
        if (!msg.StartsWith("05")) {
            msg = "";
        }
        if (msg.StartsWith("05") && msg.EndsWith("04")) {
            Insert(msg);
            msg = "";
        }
    }    
    public void Insert(string Data) {
        try {
            msg = "";
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] strArr = Data.Split('\n');
            string LabNo = "";
            string AssayReading = "";
            string AssayNo = "";
            Mac_Observation objObs = new Mac_Observation();
            // Only lines 2 to 20 are read; the piece after the last line feed is not a line.
            for (int i = 2; i < 21 && i < strArr.Length - 1; i++) {
                // Substring(2) skips STX and the frame number at the start of each line; a line
                // under 2 characters throws, and the catch drops the message.
                if (strArr[i].Substring(2).StartsWith("O|"))
                {
                    // Only the part of field 2 before the first '^' is used, with hyphens removed,
                    // e.g. "12-34^X" gives "1234".
                    LabNo = strArr[i].Split('|')[2].Split('^')[0].Replace("-", "").Trim();
                }
                if (strArr[i].Substring(2).StartsWith("R|"))
                {
                    AssayNo = strArr[i].Split('|')[2].Replace("^", "").Trim();
                    AssayReading = strArr[i].Split('|')[3];
                    objObs.LabNo = LabNo;
                    objObs.Machine = Machine;
                    objObs.Param = Machine + "_" + AssayNo;
                    objObs.Suffix = "";
                    objObs.Reading = AssayReading;
                    // Results without a lab number or with an empty reading are not stored.
                    if (LabNo != "")
                    {
                        if (objObs.Reading != "")
                        {
                            objObs.AddRecord();
                        }
                    }
                }
            }
            if (objObs.dtRecord.Rows.Count > 0) {
                objObs.Insert();
                objObs.dtRecord.Clear();
            }
        }
        catch (Exception InsertApi)
        {
            // Errors are only displayed; the message is not retried.
            GlobalData.DisplayDataReading(InsertApi.Message.ToString());
        }
    }    
    private void SendACK() {
        byte[] Et = Util.HexStringToByteArray("06");
        port.Write(Et, 0, Et.Length);
    }
}
