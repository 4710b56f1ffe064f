/*
 * Reads urine analyser results from the shared serial port. The handler acknowledges every read,
 * keeps text only from an STX start, and passes it to Insert once it ends with ETX. Insert splits
 * the text on ETX and decodes each block to lines. After each ID line it records one reading per
 * line through the objObservation field until a parameter containing SG, then saves all rows with
 * one Insert call.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using DataServer;
using System.IO.Ports;

public class UroErba
{

    #region Extra Methods
    private SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    string LabNo = "";
    string Param = "";
    string Reading = "";
    Mac_Observation objObservation = new Mac_Observation();
    #endregion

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
            int numBytes1 = port.BytesToRead;
            byte[] buff = new byte[numBytes1];
            port.Read(buff, 0, numBytes1);
            string strM = Util.ByteArrayToHexString(buff).Trim();
            GlobalData.DisplayData(strM);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(strM));
            SendACK();
            msg = msg.Trim() + " " + strM.Trim();
            msg = msg.Trim();
            // Reads that do not start a buffer with 02 are discarded.
            if (!msg.StartsWith("02"))
            {
                msg = "";
            }
            if (msg.StartsWith("02") && msg.EndsWith("03"))
            {
                Insert(msg);
                msg = "";
            }
        }
    }
    public void Insert(string Data)
    {
        msg = "";
        try
        {
            // Splits the hex text at every occurrence of 03, then removes 02 and 03 from each
            // piece before decoding.
            string[] data = System.Text.RegularExpressions.Regex.Split(Data, "03");
            for (int i = 0; i < data.Length; i++)
            {
                int flag = 0;
                string sdata = Util.HexString2Ascii(data[i].Replace("02", "").Replace("03", ""));
                string[] _sdata = sdata.Split('\n');
                for (int y = 0; y < _sdata.Length - 1; y++)
                {
                    // Results are read only after an ID line in this block has set flag and a lab
                    // number is known.
                    if (flag == 1 && objObservation.LabNo != "")
                    {
                        objObservation.Param = _sdata[y].Length >= 5 ? _sdata[y].Substring(0, 5).Trim() : _sdata[y].Trim();
                        // Lines of 11 characters or fewer are skipped. Longer lines take the
                        // parameter from the first five characters without '*' and the reading
                        // from index 6, with NORM, POS and NEG turned into words.
                        if (_sdata[y].Length > 11)
                        {
                            string tempReading = _sdata[y].Substring(6).Trim();
                            if (tempReading.Contains("NORM"))
                            {
                                objObservation.Reading = "NORMAL";
                            }
                            else if (tempReading.Contains("POS"))
                            {
                                objObservation.Reading = "POSITIVE";
                            }
                            else if (tempReading.Contains("NEG"))
                            {
                                objObservation.Reading = "NEGATIVE";
                            }
                            else
                            {
                                objObservation.Reading = tempReading.Trim();
                            }

                            objObservation.Machine = Machine;
                            objObservation.Param = Machine + "_" + _sdata[y].Substring(0, 5).Replace("*","").Trim();
                            objObservation.dtentry = DateTime.Now.ToString("yyyyMMddHHmmss");
                            objObservation.AddRecord();
                            // Reaching a parameter containing SG ends the scan of this block.
                            if (objObservation.Param.Contains("SG"))
                            { 
                                break;
                            }
                        }
                    }

                    if (_sdata[y].Contains("ID:"))
                    {
                        objObservation.LabNo = _sdata[y].Replace("ID:", "").Trim();
                        flag = 1;
                        y = y + 3;
                    }

                }
            }
            // objObservation is a field, so clearing dtRecord after saving keeps one call's rows
            // out of the next; LabNo carries over.
            if (objObservation.dtRecord.Rows.Count > 0)
            {
                objObservation.Insert();
                objObservation.dtRecord.Clear();
            }
        }
        catch (Exception ex)
        {
            DataLog dl = new DataLog();
            dl.GeneralLog(ex.GetBaseException().ToString());
            GlobalData.DisplayDataReading(ex.GetBaseException().ToString());
        }
    }

    private void SendACK()
    {

        byte[] buff = Util.HexStringToByteArray("06");
        port.Write(buff, 0, buff.Length);
    }
}
