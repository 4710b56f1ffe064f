/*
 * Reads a fixed-layout result block from the shared serial port and stores it through
 * Mac_Observation. port_DataReceived acknowledges each chunk and collects hex text. A block framed
 * by STX and ETX is dropped when shorter than 600 characters and passed to Insert when longer.
 * Insert decodes it and uses a field layout from DataLog.ReadParam, one row per field with
 * position, length and divisor, to cut out the lab number and every reading.
 */
using System;
using System.Data;
using System.IO.Ports;
using System.Text;

public class XS1000i_arg
    {
        SerialPort port = new SerialPort();
        DataTable dtRef = null;
        string msg = "";
        string Machine = "";
        Mac_Observation objMac = new Mac_Observation();

        public void load()
        {
            Machine = Util.getApp("Machine");
            GlobalData.DtrEnable = true;
            GlobalData.OpenPort();
            port = GlobalData.comPort;

            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

        }
        void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (port.IsOpen)
                {
                    int iBytesToRead = port.BytesToRead;
                    byte[] arrByte = new byte[iBytesToRead];
                    port.Read(arrByte, 0, iBytesToRead);

                    string strHex = Util.ByteArrayToHexString(arrByte).Trim();
                    GlobalData.DisplayData(strHex);
                    GlobalData.DisplayDataReading(Util.HexString2Ascii(strHex));
                    SendACK();

                    msg = msg.Trim() + " " + strHex.Trim();
                    msg = msg.Trim();

                    // At exactly 600 characters neither test passes, so the text keeps growing.
                    if (msg.StartsWith("02") && msg.EndsWith("03") && msg.Length < 600)
                    {
                        msg = "";
                    }
                    if (msg.StartsWith("02") && msg.EndsWith("03") && msg.Length > 600)
                    {
                        Insert(msg);
                    }
                }
            }
            catch (Exception ex)
            {
                DataLog d = new DataLog();
                d.strPrefix = "Exception";
                d.GeneralLog(ex.Message);
            }
        }
        public void Insert(string Data)
        {
            msg = "";
            try
            {
                // The 05 and 03 codes are removed from the hex text before decoding, and every '*'
                // in the decoded text becomes '0'.
                Data = Data.Replace("05", "").Replace("03", "");
                Data = Util.HexString2Ascii(Data.Trim());
                Data = Data.Replace("*", "0");
                // Layout table filled by ReadParam; strIndex and strLength locate a field in the
                // decoded text, and strDecimal is its divisor.
                DataTable dtFrame = new DataTable();
                dtFrame.Columns.Add("Machine_Param");
                dtFrame.Columns.Add("strIndex");
                dtFrame.Columns.Add("strLength");
                dtFrame.Columns.Add("strDecimal");
                dtFrame.Columns.Add("strMul");
                dtFrame.AcceptChanges();
                DataLog dLog = new DataLog();
                dtFrame = dLog.ReadParam( dtFrame).Copy();
                objMac = new Mac_Observation();
                string LabNo = "";
                foreach (DataRow dr in dtFrame.Rows)
                {
                    // The row named labno, compared without tabs and case, gives the lab number;
                    // only the first such row counts.
                    if (Util.GetString(dr["Machine_Param"]).Replace("\t", "").ToLower() == "labno")
                    {
                        LabNo = Data.Substring(Util.GetInt(dr["strIndex"]), Util.GetInt(dr["strLength"])).Trim();
                        break;
                    }
                }
                try
                {
                    LabNo = Util.GetString(LabNo);
                }
                catch (Exception ex)
                {
                    if (string.IsNullOrEmpty(ex.Message))
                    { }
                }
                // Without a lab number, no readings are taken.
                if (LabNo != "")
                {
                    try
                    {

                        foreach (DataRow dr in dtFrame.Rows)
                        {


                            if (Util.GetString(dr["Machine_Param"]).Replace("\t", "").ToLower() != "labno")
                            {

                                string strReading = Data.Substring(Util.GetInt(dr["strIndex"]), Util.GetInt(dr["strLength"])).Trim();
                                // Each reading is parsed and divided by the row's divisor: text
                                // "01234" with strDecimal 10 gives 123.4.
                                strReading = Util.GetString((Util.GetFloat(strReading) / Util.GetFloat(dr["strDecimal"]))).Trim();
                                objMac.LabNo = LabNo;
                                objMac.Machine = Machine;
                                // The parameter name uses the layout name as stored, tabs
                                // included.
                                objMac.Param = Machine + "_" + Util.GetString(dr["Machine_Param"]);
                                objMac.Reading = strReading;
                                objMac.AddRecord();
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // A field that reaches past the end of the data throws here; readings
                        // added before it are still inserted below.
                        DataLog d = new DataLog();
                        d.strPrefix = "Exception";
                        d.GeneralLog(ex.Message);
                    }

                }

                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                }
                // Rows are cleared after the insert.
                objMac.dtRecord.Clear();

            }
            catch (Exception ex)
            {
                // On a failure outside the field loop, the rows collected so far are still
                // inserted.
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                }
                DataLog d = new DataLog();
                d.GeneralLog(ex.Message);
            }
        }

        private void SendACK()
        {
            byte[] arr = Util.HexStringToByteArray("06");
            port.Write(arr, 0, arr.Length);
        }

    }
