/*
 * Reads fixed-layout result blocks from an analyzer on the shared serial port. port_DataReceived
 * acknowledges every read, gathers hex text from STX until the text ends with ETX, and passes it
 * to Insert. Insert cuts the sample number and each result out of the decoded text at positions
 * listed by DataLog.ReadParam. It hands the collected rows to a win_Map_Barcode form on the UI
 * thread.
 */
using System;
using System.Data;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
 
namespace DataServer
{
    public class KX21
    {
        SerialPort port = new SerialPort();
        String msg = "";
        string Machine = "";
        public void load()
        {
            Machine = Util.getApp("Machine");
            // DTR is set on the shared port settings before OpenPort opens it.
            GlobalData.DtrEnable = true;
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += port_DataReceived;
        }

        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (port.IsOpen)
                {
                    int bytes = port.BytesToRead;
                    byte[] comBuffer = new byte[bytes];
                    port.Read(comBuffer, 0, bytes);
                    string tmp = Util.ByteArrayToHexString(comBuffer).Trim();

                    GlobalData.DisplayData(tmp);
                    GlobalData.DisplayDataReading(Util.HexString2Ascii(tmp));

                    // ACK is written for every read, including partial ones, before the text is
                    // examined.
                    SendACK();
                    msg = msg.Trim() + " " + tmp.Trim();
                    msg = msg.Trim();
                    // Text not starting with STX is thrown away, so gathering only resumes at the
                    // next STX.
                    if (!msg.StartsWith("02"))
                    {
                        msg = "";
                    }
                    if (msg.StartsWith("02") && msg.EndsWith("03"))
                    {
                        Insert(msg);

                    }
                }
            }
            catch (Exception ex)
            {
                new DataLog() { strPrefix = "Exception" }.GeneralLog(ex.Message);
            }
        }
        /// <summary>
        /// Shared with the catch block of Insert, which stores any rows already collected.
        /// </summary>
        Mac_Observation objMac = new Mac_Observation();

        public void Insert(string Data)
        {
            msg = "";
            try
            {
                // After the STX and ETX codes are removed the text is decoded, and '*' characters
                // become '0' before the number slices are read.
                Data = Data.Replace("02", "").Replace("03", "");
                Data = Util.HexString2Ascii(Data.Trim());
                Data = Data.Replace("*", "0");

                DataTable dt = new DataTable();
                dt.Columns.Add("Machine_Param");
                dt.Columns.Add("strIndex");
                dt.Columns.Add("strLength");
                dt.Columns.Add("strDecimal");
                dt.AcceptChanges();
                DataLog dl = new DataLog();
                // ReadParam is handed an empty table with Machine_Param, strIndex, strLength and
                // strDecimal columns; its result tells where each value sits in the decoded text.
                dt = dl.ReadParam(dt).Copy();

                objMac = new Mac_Observation();
                DataTable dtParam=dt;

                string LabNo = "";

                foreach (DataRow dr in dtParam.Rows)
                {
                    // The labno row, matched after removing tabs and lower-casing, gives the start
                    // and length of the sample number.
                    if (Util.GetString(dr["Machine_Param"]).Replace("\t", "").ToLower() == "labno")
                    {
                        LabNo = Data.Substring(Util.GetInt(dr["strIndex"]), Util.GetInt(dr["strLength"]));
                        break;
                    }
                }

                try
                {
                    LabNo = Util.GetString(LabNo);

                    // Without a sample number no results are read.
                    if (LabNo != "")
                    {
                         
                            foreach (DataRow dr in dtParam.Rows)
                            {
                                if (Util.GetString(dr["Machine_Param"]).ToLower() != "labno")
                                {
                                    string strResult = "";

                                    strResult = Data.Substring(Util.GetInt(dr["strIndex"]), Util.GetInt(dr["strLength"]));
                                    // Each slice is read as a number and divided by strDecimal:
                                    // with strDecimal 10, a slice 01234 gives 123.4.
                                    strResult = Util.GetString(Util.GetFloat(strResult) / Util.GetFloat(dr["strDecimal"]));

                                    objMac.LabNo = LabNo;
                                    objMac.Machine = Util.getApp("Machine");
                                    objMac.Param = Util.getApp("Machine") + "_" + Util.GetString(dr["Machine_Param"]);
                                    objMac.Reading = strResult;
                                    // Every result is stamped with the current time rather than a
                                    // time from the instrument.
                                    objMac.dtentry = DateTime.Now.ToString("yyyyMMddHHmmss");
                                    objMac.AddRecord();
                                }
                            }
                        

                    }
                }
                catch (Exception ex)
                {
                    new DataLog() { strPrefix = "Exception" }.GeneralLog(ex.Message);
                }

                if (objMac.dtRecord.Rows.Count > 0)
                {
                    // The form is created through txtAsciiData.Invoke because this code runs on
                    // the serial port's event thread; it receives a copy of the rows.
                    GlobalData.txtAsciiData.Invoke(new EventHandler(delegate (Object o, EventArgs a)
                    {
                        win_Map_Barcode ff = new win_Map_Barcode();
                        ff.dtRecord = objMac.dtRecord.Copy();

                        ff.Show();
                    }));
                }
            }
            catch (Exception ex)
            {
                // On failure, rows already collected are stored with objMac.Insert instead of
                // being shown in the form.
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    objMac.Insert();
                }

                DataLog dl = new DataLog();
                dl.GeneralLog(ex.Message);

            }
        }

        /// <summary>
        /// Writes one ACK byte without logging it.
        /// </summary>
        private void SendACK()
        {
            byte[] data = Util.HexStringToByteArray("06");
            port.Write(data, 0, data.Length);
        }

    }
}
