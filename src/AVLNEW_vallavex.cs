/*
 * Receives framed records over the shared serial port, acknowledging every chunk, and hands a
 * frame that starts with byte 05 and ends with 04 to Insert. Insert reads the pipe-separated
 * lines: a P record supplies the order id, and each R record supplies a parameter and a value.
 * With a usable id the rows are inserted directly; otherwise a copy is shown in a win_Map_Barcode
 * window on the UI thread. The field k carries that choice from the P record to the R records and
 * the final step.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using DataServer;

public class AVLNEW_vallavex
{
    SerialPort port = new SerialPort();

    string msg = "";
    String Machine = "";
    String LabNo = "";
    String Param = "";
    String Reading = "";
    String str = "";
    int k = 0;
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
        if (port.IsOpen)
        {
            int n = port.BytesToRead;
            byte[] buf = new byte[n];
            port.Read(buf, 0, n);
            string s = Util.ByteArrayToHexString(buf).Trim();
            GlobalData.DisplayData(s);

            SendACK();

            msg = msg.Trim() + " " + s.Trim();
            msg = msg.Trim();

            // Anything not starting with 05 is dropped at once, so a frame's first chunk must
            // carry that byte.
            if (!msg.StartsWith("05"))
            {
                msg = "";
            }
            if (msg.StartsWith("05") && msg.EndsWith("04"))
            {
                // Unlike the raw hex, the text form is displayed only once the whole frame has
                // arrived.
                GlobalData.DisplayData(Util.HexString2Ascii(msg));
                Insert(msg);
                msg = "";
            }
        }
    }
    public void Insert(string Data)
    {
        try
        {
            msg = "";

            // Every occurrence of the text 05 and 04 in the hex string is removed before
            // conversion, not only the framing bytes.
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);
            string[] splitMsg = Data.Split('\n');
            string orderId = "";
            Mac_Observation objObservation = new Mac_Observation();
            // Splitting on \n alone leaves any \r at line ends, and the loop skips the last
            // element. The record type is read after each line's first two characters, so a
            // shorter line throws and the frame ends in the catch with nothing saved.
            for (int i = 0; i < splitMsg.Length - 1; i++)
            {
                if (splitMsg[i].Substring(2).StartsWith("O|"))
                {

                    str = splitMsg[i].Split('|')[10].Trim();
                }
                if (splitMsg[i].Substring(2).StartsWith("P|"))
                {
                    // k persists across calls and is reset only after records are handled, so a P
                    // line with more than 15 characters and a non-empty id marks the sample as identified.
                    k = splitMsg[i].Length;
                    if (k > 15)
                    {
                        // A P line longer than 15 characters whose field 3 is 12-345 gives the id
                        // 12345. An empty result sets k back to 0, so the frame is handled as
                        // having no id.
                        orderId = splitMsg[i].Split('|')[3].Replace("?.....", "").Replace("-", "").Trim();
                        if (orderId == "")
                        {
                            k = 0;
                        }
                    }
                }
                if (k > 15)
                {
                    if (splitMsg[i].Substring(2).StartsWith("R|"))
                    {
                        // For a record R|1|^^^GLU|5.6 the parameter is GLU and the value is 5.6.
                        string param = splitMsg[i].Split('|')[2].Split('^')[3].Trim();
                        string val = splitMsg[i].Split('|')[3].Replace("?.....", "").Trim();

                        objObservation.LabNo = orderId.Trim();
                        objObservation.Machine = Machine.Trim();
                        objObservation.Param =  Machine + "_" + param.Trim();
                        objObservation.Suffix = "";
                        objObservation.Reading = val.Trim();
                        // With an id, a row is added only when both the id and the reading are
                        // non-empty.
                        if (orderId != "")
                        {
                            if (objObservation.Reading != "")
                            {
                                objObservation.AddRecord();
                            }
                        }
                    }
                }

                else if (splitMsg[i].Substring(2).StartsWith("R|"))
                {
                    string param = splitMsg[i].Split('|')[2].Split('^')[3].Trim();
                    string val = splitMsg[i].Split('|')[3].Replace("?.....", "").Replace("-", "").Trim();

                    objObservation.LabNo = orderId.Trim();
                    objObservation.Machine = Machine.Trim();
                    objObservation.Param = Machine + "_" + param.Trim();
                    objObservation.Suffix = "";
                    objObservation.Reading = val.Trim();
                    objObservation.AddRecord();
                    
                }
            }
            // Frames with an id are inserted at once; other frames go to the win_Map_Barcode
            // window as a table copy. k is reset in both cases.
            if (objObservation.dtRecord.Rows.Count > 0)
            {if (k > 15)
            {
                objObservation.Insert();
                k = 0;
            }else
                    {
                GlobalData.txtAsciiData.Invoke(new EventHandler(delegate
                {
                    win_Map_Barcode w = new win_Map_Barcode();
                    w.dtRecord = objObservation.dtRecord.Copy();

                    w.Show();
                }));
                k = 0;
            }
            }

        }
        catch (Exception ex)
        {
            DataLog _DataLog = new DataLog();
            _DataLog.strPrefix = "_Exception" + "INSERT";
            _DataLog.GeneralLog(ex.ToString());
        }
    }

    private void SendACK()
    {
        byte[] ACK = Util.HexStringToByteArray("06"); //ACK-Hex value
        port.Write(ACK, 0, ACK.Length);

    }
}
