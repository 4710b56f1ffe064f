/*
 * Reads urine analyser reports from the shared serial port and stores one reading per result line.
 * The handler acknowledges every read and keeps only buffers that start with '~' (7E). It passes a
 * buffer ending in 7E 0D 0A to Insert. Insert decodes the buffer into lines, builds rows in a
 * local DataTable and turns dipstick results into words. On the line carrying OP and LOT, it fills
 * in the lab number and saves the rows gathered so far through Mac_Observation, so one buffer can
 * hold several samples.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Data;
using System.Text.RegularExpressions;
using DataServer;
using System.IO.Ports;

public class Uro720Pune
{
    #region Extra Methods
    private SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    Mac_Observation objMac = new Mac_Observation();
    #endregion

    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    /// <summary>
    /// An ACK is sent for every chunk, before any check of its content.
    /// </summary>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            if (port.IsOpen)
            {
                int numBytes1 = port.BytesToRead;
                byte[] buff = new byte[numBytes1];
                port.Read(buff, 0, numBytes1);
                string strM = Util.ByteArrayToHexString(buff).Trim();
                GlobalData.DisplayData(strM);

                SendACK();
                msg = msg.Trim() + " " + strM.Trim();
                msg = msg.Trim();

                // Text that does not start with 7E is dropped, so a report is only picked up from
                // its first byte.
                if (!msg.StartsWith("7E"))
                {
                    msg = "";
                }
                if (msg.StartsWith("7E") && msg.EndsWith("7E 0D 0A"))
                {
                    DataLog dlSection = new DataLog();
                    dlSection.strPrefix = "InsertSectionData";
                    dlSection.GeneralLog(msg);
                    GlobalData.DisplayDataReading(Util.HexString2Ascii(msg));

                    Insert(msg);
                    msg = "";
                }

            }
        }
        catch (Exception ex)
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "PortExceptionSection";
            dl.GeneralLog(ex.ToString());
        }
    }

    public void Insert(string Data)
    {
        msg = "";
   
        try
        {
            // Every occurrence of 0F is removed from the hex text before decoding.
            Data = Data.Replace("0F","").Trim();
            objMac.Machine = Machine;
            Data = Util.HexString2Ascii(Data.Trim());
            
            string[] sdata = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");

            string LabNo = "";
            Mac_Observation objenq = new Mac_Observation();

            DataLog dlLog = new DataLog();
            dlLog.strPrefix = "UROLOG";
            dlLog.GeneralLog(Data);

            // Rows collect here across lines and are saved only at an OP/LOT line; rows gathered
            // after the last such line are not saved by this call.
            DataTable dt = new DataTable();

            dt.Columns.Add("LabNo");
            dt.Columns.Add("Machine");
            dt.Columns.Add("Param");
            dt.Columns.Add("Suffix");
            dt.Columns.Add("Reading");
            dt.Columns.Add("Result");
            dt.Columns.Add("EntryDate");
            dt.AcceptChanges();

            string ValTmp = "";
            string strDT = "";
            for (int i = 0; i < sdata.Length - 1; i++)
            {
                if (i >= 0 && sdata[i] != "")
                {
                    DataRow drr = dt.NewRow();
                    // The first four characters name the parameter, and the text from index 7 is
                    // the value with units and RB/WB removed. A non-empty line shorter than 7
                    // characters throws, and the outer catch logs it and stops parsing the
                    // remaining lines.
                    string param1 = sdata[i].Substring(0, 4).Trim();
                    drr["Param"] = Machine + "_" + param1.Trim();
                    drr["Suffix"] = "";
                    ValTmp = sdata[i].Substring(7).Replace("RB", "").Replace("WB", "").Replace("\r", "").Replace("umol/l", "").Replace("g/l", "").Replace("Ery/ul", "").Replace("mg/dl", "").Replace("C/ul", "").Replace("umol/L", "").Replace("mmol/L", "").Replace("Ery/uL", "").Replace("g/L", "").Replace("Leu/uL", "").Replace(")", "").Trim();
                    try
                    {
                        // A line that starts but does not end with '~' is parsed as a date. strDT
                        // lives outside the loop, so once set it applies to every later row; a
                        // parse failure sets it to the current time.
                        if (sdata[i].StartsWith("~") && !sdata[i].EndsWith("~"))
                        {
                            strDT = Convert.ToDateTime(sdata[i].Trim().Replace("~", "")).ToString("yyyyMMddHHmmss");
                        }
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayData(ex.Message);
                        strDT = System.DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    if (string.IsNullOrEmpty(strDT)) strDT = System.DateTime.Now.ToString("yyyyMMddHHmmss");
                        
                    drr["EntryDate"] = strDT;
                    
                    if (param1.Contains("BLD") | param1.Contains("BIL") | param1.Contains("PRO") | param1.Contains("GLU") | param1.Contains("URO") | param1.Contains("KET") | param1.Contains("NIT") | param1.Contains("LEU"))
                    {
                        // The checks run in order, so a value holding both '+' and '-' becomes
                        // TRACE before the single-sign cases are tried.
                        if (ValTmp.Contains("+") && ValTmp.Contains("-"))
                        {
                            ValTmp = "TRACE";
                        }
                        else if (ValTmp.Contains("-"))
                        {
                            ValTmp = "NEGATIVE";
                        }
                        else if (ValTmp.Contains("+"))
                        {
                            // The value is padded or cut to five characters and trimmed, e.g.
                            // "+++" gives "POSITIVE +++".
                            ValTmp = "POSITIVE " + ValTmp.PadRight(5).Substring(0,5).Replace("+","+").Trim();
                        }
                        else if (ValTmp.Contains("norm"))
                        {
                            ValTmp = "NORMAL";
                        }
                        else if (ValTmp.Contains("pos"))
                        {
                            ValTmp = "POSITIVE";
                        }
                        else if (ValTmp.Contains("neg"))
                        {
                            ValTmp = "NEGATIVE";
                        }
                    }
                    else if (param1.Contains("pH") | param1.Contains("S.G"))
                    {
                        ValTmp = ValTmp.Trim();
                    }
                    drr["Reading"] = ValTmp.Trim();
                    drr["Machine"] = Machine;
                    // The ID line gives the lab number, e.g. "ID(12345)" gives "12345"; only that
                    // row gets it here, and the others are filled in at the OP/LOT line.
                    if (sdata[i].Contains("ID"))
                    {
                        LabNo = sdata[i].Replace("ID(", "").Replace(")", "").Trim();
                        drr["LabNo"] = LabNo;

                    }

                    // Rows with an empty reading are dropped.
                    if (drr["Reading"].ToString() != "")
                    {
                        dt.Rows.Add(drr);
                        ValTmp = "";

                    }
                    // Only rows without a lab number are filled in. After saving, the table is
                    // emptied and LabNo reset, ready for the next sample in the same buffer.
                    if (sdata[i].Contains("OP") && sdata[i].Contains("LOT"))
                    {
                        foreach (DataRow dr in dt.Rows)
                        {
                            if (dr["LabNo"].ToString() == "")
                            {
                                dr["LabNo"] = LabNo;
                            }
                        }

                        objenq.dtRecord = dt.Copy();
                        if (objenq.dtRecord.Rows.Count > 0)
                        {

                            objenq.Insert();
                            objenq.dtRecord.Clear();
                            dt.Clear();
                        }
                        DataLog dlLogs = new DataLog();
                        dlLogs.strPrefix = "BarcodeDetails";
                        dlLogs.GeneralLog(System.DateTime.Now.ToString("dd:MM:yyyy:HH:mm:ss") + " =>  " + LabNo);
                        LabNo = "";
                    }
                }

            }
        }
        catch (Exception ex)
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "Innsert_section";
            dl.GeneralLog(ex.ToString());
        }
    }

    private void SendACK()
    {
        byte[] buff = Util.HexStringToByteArray("06");
        port.Write(buff, 0, buff.Length);
    }
}
