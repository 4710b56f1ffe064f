/*
 * Gathers a serial printout from an analyzer as hex text. Once enough has arrived, it turns the
 * printout into ASCII lines and picks the patient ID and the result lines after the ANALYZE SAMPLE
 * heading, until four rows are held. It then opens a mapping window with the parsed rows. load
 * first calls Insert with empty data, then opens the shared port and wires port_DataReceived,
 * which builds msg and calls Insert. Insert clears msg, so the next printout starts fresh. Rows
 * are stored directly only when parsing fails after some rows were read.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Windows;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace DataServer
{
    public class NuLYTE
    {
        #region Connection
        SerialPort port = new SerialPort();
        string msg = "";
        string Machine = "";
        Mac_Observation objMac = new Mac_Observation();
        DataLog dlMsgLog = new DataLog();
        public void load()
        {
            // With empty data no result lines are parsed; the call empties msg and adds no rows.
            Insert("");
            Machine = Util.getApp("Machine");
            dlMsgLog.strPrefix = "CHECK";
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }
        #endregion
        #region port DataReceived
        int i = 0;
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (port.IsOpen)
                {
                    int byteCount = port.BytesToRead;
                    byte[] buffer = new byte[byteCount];
                    port.Read(buffer, 0, byteCount);
                    string hexData = Util.ByteArrayToHexString(buffer).Trim();
                    dlMsgLog.GeneralLog("" + hexData);
                    // While msg already holds a frame that starts with 1B 21 00 and ends with 30
                    // 30 30 30 35 36 0A, new chunks are only logged, not shown or appended; Insert
                    // clears msg and ends this state.
                    if (!(msg.StartsWith("1B 21 00") && msg.EndsWith("30 30 30 30 35 36 0A")))
                    {

                        GlobalData.DisplayData(hexData);
                        GlobalData.DisplayDataReading(Util.HexString2Ascii(hexData));
                        msg = msg.Trim() + " " + hexData.Trim();
                        msg = msg.Trim();
                        DataLog DL = new DataLog();
                        DL.strPrefix = "StartUP"; DL.GeneralLog(msg); DL.GeneralLog(msg.Length + ""); DL.GeneralLog("NEXT");
                        // Below 210 hex characters, about 70 bytes, nothing is parsed and the text
                        // stays buffered.
                        if (msg.Length >= 210)
                        {
                            // A printout whose ASCII contains SENSACORE is logged raw and
                            // discarded.
                            if (Util.HexString2Ascii(msg).Contains("SENSACORE"))
                            {
                                DataLog RAW = new DataLog();
                                RAW.strPrefix = "RAWDATA";
                                RAW.GeneralLog(msg);
                                msg = "";
                            }
                            else
                            {
                                #region 5 Param
                                if (msg.StartsWith("1B") && msg.EndsWith("30 30 35 36 0A") && msg.Length > 210)
                                {
                                    dlMsgLog.GeneralLog("1B and lenght >210");
                                    Insert(msg);
                                }
                                #endregion
                                #region 4 Param
                                // This test covers the one above. Because Insert clears msg, a
                                // buffer already passed on there fails StartsWith here, so each
                                // buffer is inserted at most once. Any buffer that starts with 1B
                                // and is longer than 210 characters reaches Insert.
                                if (msg.StartsWith("1B") && msg.Length > 210)
                                {
                                    dlMsgLog.GeneralLog("1B and lenght >210");
                                    Insert(msg);
                                }
                                #endregion

                            }

                        }





                    }
                }
            }
            catch (Exception ex)
            {
                DataLog dl = new DataLog();
                dl.strPrefix = "Exception";
                dl.GeneralLog(ex.GetBaseException().ToString());

            }
        }
        #endregion
        #region Save
        public void Insert(string Data)
        {
            StringBuilder fsb = new StringBuilder("");           
            DataLog D = new DataLog();
            D.strPrefix = "Insert function Data";
            D.GeneralLog(Data);
            msg = "";
            try
            {
                Data = Util.HexString2Ascii(Data);
                // The escape sequences ESC ! NUL and ESC ! are removed before the text is split on
                // line feeds.
                Data = Data.Replace("\x1B!" + "\x0" + "", "").Replace("\x1B!" + "", "");
                var lines = System.Text.RegularExpressions.Regex.Split(Data, "\n");
                Data = "";
                string labno = "";
                int start = 150;
                int IsStart = 0;
                objMac = new Mac_Observation();
                // The last piece after the final line feed is never parsed.
                for (int i = 0; i <= lines.Length - 2; i++)
                {
                    if (lines[i].Contains("PATIENT ID"))
                    {
                        // The lab number is whatever follows " PATIENT ID:" on its line.
                        labno = lines[i].Replace(" PATIENT ID:", "").Trim();
                        continue;
                    }
                    if (lines[i].Contains("ANALYZE SAMPLE"))
                    {
                        i++;
                        start = i;
                        IsStart = 1;
                        continue;
                    }
                    if (i >= start && IsStart == 1)
                    {
                        if (lines[i].Contains("*"))
                        {
                            // The four-row limit is checked before each line, so a starred line
                            // holding several results can still take the total past four.
                            if (objMac.dtRecord.Rows.Count >= 4)
                            {
                                break;
                            }
                            var d = lines[i].Split('*');
                            for (int k = 0; k < d.Length; k++)
                            {
                                // Each result is read by position: the first five characters,
                                // minus "=", are the parameter, and the rest is the reading with
                                // units and LOW or HIGH flags removed. A piece shorter than five
                                // characters throws and goes to the catch.
                                string Param = d[k].Substring(0, 5).Replace("=", "").Trim();
                                objMac.Machine = Machine;
                                objMac.LabNo = labno;
                                objMac.Param = Machine + "_" + Param;
                                objMac.Reading = d[k].Substring(5, d[k].Length - 5).Replace("mgdL", "").Replace("mmolL", "").Replace("LOW", "").Replace("HIGH", "").Trim();
                                objMac.AddRecord();
                            }
                        }
                        else
                        {
                           
                            if (objMac.dtRecord.Rows.Count >= 4)
                            {
                                break;
                            }
                            string Param = lines[i].Substring(0, 5).Replace("=", "").Trim();
                            objMac.Machine = Machine;
                            objMac.LabNo = labno;
                            objMac.Param = Machine + "_" + Param;
                            objMac.Reading = lines[i].Substring(5, lines[i].Length - 5).Replace("mgdL", "").Replace("mmolL", "").Replace("LOW", "").Replace("mmol/L", "").Replace("mg/dL", "").Replace("HIGH", "").Trim();

                            objMac.AddRecord();
                        }
                    }
                }
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    // The window is created through txtAsciiData.Invoke, so it runs on that
                    // control's UI thread. It receives a copy of the rows, since objMac is
                    // replaced on the next Insert.
                    GlobalData.txtAsciiData.Invoke(new EventHandler(delegate
                    {
                        DataLog DL = new DataLog();
                        DL.strPrefix = "Insert"; DL.GeneralLog("DATA is coorect");
                        DataServer.win_Map_Barcode obj = new DataServer.win_Map_Barcode();                        
                        obj.dtRecord = objMac.dtRecord.Copy();
                        obj.Show();
                    }));
                }


            }

            catch (Exception ex)
            {
                DataLog D2 = new DataLog();
                // Only on failure are rows stored directly, and only the rows objMac holds at that
                // point.
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                    D2.GeneralLog("INSERT");
                }
                D2.strPrefix = "Ex";
                D2.GeneralLog(ex.Message);
            }

        }
        #endregion
    }
}
